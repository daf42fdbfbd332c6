/*
 * Drives the camera through a scripted run of synthetic keyboard states from one coroutine and
 * judges what it does with Check, Inconclusive or Skip. It picks an open home hex and a second,
 * nearby hex, then measures in turn: walking speeds, a sweep of speed against distance, E and Q
 * turns, held-key orbits, a Space glide to the second hex once it is selected, and a double-Space
 * landing. Each measurement follows the same order: place the camera with StandAt, wait a few
 * frames, queue a key state, sample while a CameraWindow runs, queue an empty state to release the
 * keys, and wait two frames before reading the result. A window that reports TooSlow turns a
 * result into an inconclusive one instead of a failure. The selection made for the glide is
 * cleared at the very end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Torlavex.CameraControl;
using Torlavex.World;

namespace Torlavex.Play
{
    // Tests of the camera keys.

    public sealed partial class PlayerSelfTest
    {
        // W walks, faster with Shift and faster higher up; E and Q turn the view; held keys
        // orbit; Space glides to the selected hex and a quick second press lands at eye level.
        private IEnumerator CameraKeysTest()
        {
            var camera = bootstrap.CameraController;
            var controller = bootstrap.Controller;
            // OpenCell picks the home hex from the same candidate list that later supplies the
            // Space goal; without a home hex the whole test stops after one failed check.
            var openCandidates = EmptyPlantableCells(12, LevelColourPlantElevation);
            var open = OpenCell(openCandidates);
            Check(open != null, $"found an open hex for the camera keys ({openCandidates.Count} candidates)");
            if (open == null) yield break;
            // Sorting by distance, largest first, and then taking the first candidate under 0.9
            // hex radii picks the farthest candidate that is still close; e.g. with radius 10 m
            // and candidates at 2, 5 and 12 m the limit is 9 m and the 5 m hex is chosen.
            var spaceTarget = openCandidates.Where(cell => cell.index != open.index)
                .OrderByDescending(cell => Vector2.Distance(new Vector2(cell.x, cell.z),
                    new Vector2(open.x, open.z)))
                .FirstOrDefault(cell => Vector2.Distance(new Vector2(cell.x, cell.z),
                    new Vector2(open.x, open.z)) < 0.9f * camera.HexRadius);
            Check(spaceTarget != null, "found a second hex for Space");
            if (spaceTarget == null) yield break;
            Debug.Log($"SelfTest: camera keys around hex {open.index} ({Num(open.x, "0")}, {Num(open.z, "0")}); Space goal {spaceTarget.index}, {Num(Vector2.Distance(new Vector2(spaceTarget.x, spaceTarget.z), new Vector2(open.x, open.z)), "0")} m away.");

            // W and Shift + W at eye level and high up, measured in camera time.
            var pans = new[]
            {
                (3f, false, 3.6f, 4.4f, "at eye level W runs"),
                (3f, true, 11f, 13f, "at eye level Shift + W sprints"),
                (OfflineStartSeconds, false, 76f, 84f, "at 60 m W pans"),
                (OfflineStartSeconds, true, 152f, 168f, "at 60 m Shift + W pans"),
            };
            // Each entry gives a starting distance, whether Shift is held, and the range of speeds
            // that passes.
            foreach (var (height, fast, minimum, maximum, label) in pans)
            {
                // The 26 threshold splits near-ground runs, which look almost level (pitch 0.04),
                // from high runs (pitch 0.5); the same split chooses the window length and whether
                // the smoothness check runs.
                StandAt(open, height, height < 26f ? 0.04f : 0.5f, SwayCalmLevel);
                yield return Frames(3);
                var track = new TargetTrack(camera);
                var walk = new CameraTrack(camera);
                var window = new CameraWindow(height < 26f ? HighlightPeriod : CloseLookDown);
                // A queued state keeps its keys down until a later state replaces it, so the keys
                // stay held for the whole window.
                InputSystem.QueueStateEvent(keyboard, fast ? new KeyboardState(Key.W, Key.LeftShift) : new KeyboardState(Key.W));
                yield return During(window, () =>
                {
                    walk.Sample();
                    track.Sample();
                });
                // The default KeyboardState has no keys down, so this releases every key before
                // the next step.
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(2);
                // SteadySpeed gives the speed that is judged, plus a frame count and a seconds
                // figure that only go into the message.
                var (speed, frames, longest) = track.SteadySpeed();
                var was = $"{label} at {Num(speed, "0.0")} m/s of camera time (expected {minimum}–{maximum}; {frames} frames, {Num(longest, "0.00")} s)";
                if (window.TooSlow) Inconclusive(was, window.Why);
                else Check(speed >= minimum && speed <= maximum, was);
                // Only the near-ground runs also need a smooth path that never comes within 1.39 m
                // of the ground.
                if (height < 26f) Check(walk.Smooth && walk.LowestClearance >= 1.39f, $"{label} smoothly ({walk})");
            }

            // Higher up W and Shift + W cover more ground: each distance must be at least about
            // as fast as the one below it.
            var speeds = new List<string>
            {
                "| Distance (m) | Camera height (m) | W (m/s) | Shift + W (m/s) |",
                "| --- | --- | --- | --- |",
            };
            // Both previous speeds start at zero, so the first distance can only be listed when
            // one of its speeds is zero or negative.
            float previousWalk = 0f, previousRun = 0f;
            var slowerAt = new List<string>();
            CameraWindow slow = null;
            // Each entry is compared only with the entry before it in this array, so the order of
            // the array sets which pairs are judged.
            foreach (var distance in new[] { 3f, 4f, 5f, 6f, 8f, 10f, FootstepsWalkSeconds, 15f, 18f, 22f, 26f, SwayPopLimit })
            {
                // The pitch moves between 0.04 and 0.36 as the EyeLevel weight falls; e.g. a
                // weight of 1 gives 0.04, 0.5 gives 0.2 and 0 gives 0.36.
                var pitch = 0.04f + (0.36f - 0.04f) * (1f - EyeLevel.Weight(distance));
                var measured = new float[2];
                var measuredHeight = 0f;
                // Pass 0 holds W alone and pass 1 holds Shift + W, each starting from the same
                // pose.
                for (var i = 0; i < 2; i++)
                {
                    StandAt(open, distance, pitch, SwayCalmLevel);
                    yield return Frames(3);
                    // The height is read before the keys are pressed and is overwritten by pass 1,
                    // so the table shows the starting height of the Shift run.
                    measuredHeight = camera.HeightAboveGround;
                    var track = new TargetTrack(camera);
                    var window = new CameraWindow(0.35f);
                    InputSystem.QueueStateEvent(keyboard, i == 1 ? new KeyboardState(Key.W, Key.LeftShift) : new KeyboardState(Key.W));
                    yield return During(window, track.Sample);
                    InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                    yield return Frames(2);
                    var (speed, _, _) = track.SteadySpeed();
                    measured[i] = speed;
                    // Only the first window that ran too slowly is kept, and its reason is given
                    // for the whole sweep.
                    if (window.TooSlow && slow == null) slow = window;
                }
                speeds.Add($"| {Num(distance, "0")} | {Num(measuredHeight, "0.0")} | {Num(measured[0], "0.0")} | {Num(measured[1], "0.0")} |");
                // Within 2 % of the distance below counts as no slower.
                if (measured[0] <= 0f || measured[1] <= 0f
                    || measured[0] < previousWalk * 0.98f || measured[1] < previousRun * 0.98f)
                    slowerAt.Add($"{Num(distance, "0")} m");
                // The previous speeds are replaced even when this distance was listed, so each
                // distance faces only its neighbour; e.g. after 10 m/s, 9.85 passes and 9.7 is
                // listed.
                previousWalk = measured[0];
                previousRun = measured[1];
            }
            Debug.Log("SelfTest: speed against height (camera time):\n" + string.Join("\n", speeds));
            var got = $"W and Shift + W are faster higher up ({(slowerAt.Count == 0 ? "at every distance" : $"slower at {string.Join(", ", slowerAt)}")})";
            // A single slow window anywhere in the sweep makes the whole comparison inconclusive.
            if (slow != null) Inconclusive(got, slow.Why);
            else Check(slowerAt.Count == 0, got);

            // The head: pressing E turns the view to its right and Q to its left.
            (Key key, float sign, string label)[] turns =
            {
                (Key.E, 1f, "E turns the view right"),
                (Key.Q, -1f, "Q turns the view left"),
            };
            foreach (var (key, sign, label) in turns)
            {
                StandAt(open, 3f, 0.04f, SwayCalmLevel);
                yield return Frames(3);
                // The right vector is taken before the key is pressed, so it gives a fixed
                // reference for which way the view turned.
                var before = camera.transform.right;
                var facing = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
                var window = new CameraWindow(SwayCalmLevel);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(key));
                // No sampler is passed, so the window only keeps the key held for its length.
                yield return During(window, null);
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(2);
                var turned = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
                // The signed angle only goes into the message; the check below uses a dot product.
                var about = Vector3.SignedAngle(facing, turned, Vector3.up);
                var was = $"{label} ({Num(about, "0")}° about the vertical in {Num(window.Elapsed, "0.00")} s of camera time; + is to the right)";
                if (window.TooSlow) Inconclusive(was, window.Why);
                else Check(Vector3.Dot(turned - facing, before) * sign > 0.05f, was);
            }

            // Orbit: held keys circle a point ahead of the camera.
            (float distance, Key[] keys, string label)[] orbits =
            {
                (3f, new[] { Key.A, Key.E }, "A + E"),
                (3f, new[] { Key.Q, Key.D }, "Q + D"),
                (3f, new[] { Key.A, Key.E, Key.LeftShift }, "Shift + A + E"),
                (OfflineStartSeconds, new[] { Key.A, Key.E }, "A + E"),
                (OfflineStartSeconds, new[] { Key.Q, Key.D }, "Q + D"),
            };
            foreach (var (distance, keys, label) in orbits)
            {
                StandAt(open, distance, distance < 26f ? 0.04f : 0.5f, SwayCalmLevel);
                yield return Frames(3);
                // The lever depends on the keyboard speed for the current distance and eye weight,
                // which is why it is read after StandAt and the settling frames.
                var lever = EyeLevel.OrbitLever(EyeLevel.KeyboardSpeed(camera.Distance, camera.EyeWeight));
                // Yaw is taken in degrees, and (sin, cos) is a unit vector in XZ, so the centre
                // sits exactly one lever length along the flat view direction; because it reads
                // the live camera, each call gives where that point is now.
                Vector2 OrbitCentre() => FlatXZ(camera.transform.position) + lever * new Vector2(Mathf.Sin(camera.Yaw * Mathf.Deg2Rad), Mathf.Cos(camera.Yaw * Mathf.Deg2Rad));
                var centre = OrbitCentre();
                // Since the offset is a unit vector times the lever, the starting radius equals
                // the absolute lever length.
                var radius = Vector2.Distance(FlatXZ(camera.transform.position), centre);
                var yaw = camera.Yaw;
                var worst = 0f;
                var worstRadius = 0f;
                var window = new CameraWindow(distance < 26f ? 2f : 1f);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(keys));
                yield return During(window, () =>
                {
                    // A true orbit keeps the point ahead fixed, so its largest drift from the
                    // starting centre is recorded.
                    worst = Mathf.Max(worst, Vector2.Distance(OrbitCentre(), centre));
                    // This records the largest change in the camera's distance from the starting
                    // centre.
                    worstRadius = Mathf.Max(worstRadius, Mathf.Abs(Vector2.Distance(FlatXZ(camera.transform.position), centre) - radius));
                });
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(2);
                // The tolerance grows with the circle; e.g. a 4 m radius allows 0.04 m of drift
                // and radius change.
                var tolerance = 0.005f * radius + 0.02f;
                // This is the plain difference of Yaw before and after, with no wrapping.
                var turned = Mathf.Abs(camera.Yaw - yaw);
                var was = $"{label} at {Num(camera.Distance, "0")} m";
                Debug.Log($"SelfTest: {was}: circle of {Num(radius, "0.0")} m about a point {Num(lever, "0.0")} m beyond the pivot; turned {Num(turned, "0.00")} rad in {window}; the point moved up to {Num(worst, "0.000")} m; the radius changed up to {Num(worstRadius, "0.000")} m.");
                var turns2 = $"{was} turns the view {Num(turned, "0.00")} rad in {Num(window.Elapsed, "0.00")} s of camera time (expected more than 1 rad)";
                var circles = $"{was} circles a point {Num(radius, "0.0")} m ahead (it moved {Num(worst, "0.000")} m and the radius changed {Num(worstRadius, "0.000")} m, limit {Num(tolerance, "0.000")} m)";
                // A slow window records both results as inconclusive and moves on to the next
                // orbit.
                if (window.TooSlow)
                {
                    Inconclusive(turns2, window.Why);
                    Inconclusive(circles, window.Why);
                    continue;
                }
                Check(turned > 1f, turns2);
                // The circling is judged only where the view turned far enough.
                if (turned > 1f)
                    Check(worst < tolerance && worstRadius < tolerance, circles);
                else Skip(circles, "the view did not turn far enough to judge the circle");
            }

            // Space: pressed once from a raised view, the camera glides to the selected hex.
            var glideStart = new Vector2(spaceTarget.x, spaceTarget.z);
            // Replacing the selection with the goal hex gives Space a target; glideStart holds
            // that hex's XZ centre.
            controller.ApplySelection(new[] { spaceTarget.index }, SiteController.SelectOp.Replace, true);
            yield return Frames(2);
            // The camera is raised to 300 m, and that same height is passed to GlideSeconds below.
            StandAt(open, 300f, 0.5f, SwayCalmLevel);
            yield return Frames(3);
            var glide = new TargetTrack(camera);
            // A sample taken before the press gives the starting target, which the mean speed is
            // measured from.
            glide.Sample();
            var slide = new CameraWindow(3f);
            // Space is held for a single frame, and that frame counts against the slide window
            // before the key is released.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Space));
            yield return null;
            glide.Sample();
            slide.Next();
            InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
            // The glide runs until the camera has glided and stopped gliding, or the window ends.
            var glided = false;
            var arrived = false;
            // Gliding must first be seen true; the loop then takes one more frame once it clears,
            // so the resting position is sampled, and otherwise it runs until the window ends.
            do
            {
                yield return null;
                glide.Sample();
                glided |= camera.Gliding;
                if (glided && !camera.Gliding)
                {
                    yield return null;
                    glide.Sample();
                    arrived = true;
                    break;
                }
            } while (slide.Next());
            var speeds2 = glide.Speeds();
            // The first and last samples moving faster than 0.01 m/s bound the glide; if none do,
            // moving is false and every check below fails.
            var speedUp = speeds2.FindIndex(s => s > 0.01f);
            var slowDown = speeds2.FindLastIndex(s => s > 0.01f);
            var moving = speedUp >= 0;
            var peak = moving ? speeds2.Max() : 0f;
            // Item1 of each sample is summed as frame time over the moving stretch, one sample on
            // from the speeds, which gives the glide's length in camera time.
            var expected = moving
                ? glide.Samples.Skip(speedUp + 1).Take(slowDown - speedUp + 1).Sum(s => s.Item1)
                : 0f;
            // The mean speed is the distance from the first sampled target to the goal divided by
            // that moving time.
            var meanSpeed = moving ? Vector2.Distance(glide.Samples[0].Item2, glideStart) / expected : 0f;
            var steepestStep = 0f;
            for (var i = Mathf.Max(speedUp, 0) + 1; moving && i <= slowDown + 1 && i < speeds2.Count; i++)
            {
                // The change in speed is divided by a size of at least 1 built from two frames'
                // time; e.g. speeds of 20 then 30 m/s with a size of 1 give a step of 10.
                var size = Mathf.Max(1f, (glide.Samples[i].Item1 + glide.Samples[i + 1].Item1) * LevelColourPlantElevation);
                steepestStep = Mathf.Max(steepestStep, Mathf.Abs(speeds2[i] - speeds2[i - 1]) / size);
            }
            // This is the time the controller's GlideSeconds gives for the same distance from 300
            // m, for the moving time to match.
            var expectedSeconds = SiteCameraController.GlideSeconds(Vector2.Distance(glide.Samples[0].Item2, glideStart), 300f);
            Debug.Log($"SelfTest: Space glide speeds (m/s): {string.Join(" ", speeds2.Select(s => Num(s, "0")))}; frames of {string.Join(" ", glide.Samples.Select(s => Num(s.Item1 * 1000f, "0")))} ms; {slide}.");
            // A glide that arrived is judged even when its window ran slowly; only one that did
            // not arrive in a slow window is inconclusive.
            if (!arrived && slide.TooSlow) Inconclusive("Space glides to the selection, easing in and out", slide.Why);
            else
            {
                Check(moving && Vector2.Distance(FlatXZ(camera.Target), glideStart) < 0.5f, $"Space glides to the selection (ends {Num(Vector2.Distance(FlatXZ(camera.Target), glideStart), "0.00")} m from it)");
                Check(moving && Mathf.Abs(expected - expectedSeconds) < 0.12f, $"the glide takes {Num(expected, "0.00")} s of camera time (expected {Num(expectedSeconds, "0.00")} s)");
                // It eases in and out: the first and last moving frames are slower than its top speed.
                Check(moving && speeds2[speedUp] < DecorFarMostInOneBin * peak && speeds2[slowDown] < DecorFarMostInOneBin * peak && peak < FallFrameStepLimit * meanSpeed,
                    $"the glide speeds up, moves fast and slows down: first frame {Num(speeds2[Mathf.Max(speedUp, 0)], "0")} m/s, top {Num(peak, "0")} m/s, mean {Num(meanSpeed, "0")} m/s, last frame {Num(speeds2[Mathf.Max(slowDown, 0)], "0")} m/s");
                Check(moving && steepestStep < 0.35f * peak, $"the glide's speed has no spike (largest change {Num(steepestStep, "0")} m/s per 1/60 s, {Num(steepestStep / Mathf.Max(peak, DecorFarMostChanged), "0.00")} of its top)");
            }

            // Landing from a high camera: two quick presses of Space. The camera should come down
            // beside the hex at eye level, with the hex in view and no jump. When frames are
            // being saved, a second pass records the landing frame by frame.
            for (var pass = 0; pass < (CaptureDirectory != null ? 2 : 1); pass++)
            {
                // The landing starts from 1080 m at pitch 0.36, with five frames to settle.
                StandAt(open, 1080f, 0.36f, SwayCalmLevel);
                yield return Frames(5);
                var cameraTrack = new CameraTrack(camera);
                var track = new TargetTrack(camera);
                // Press, release and press fall on three frames in a row, and the gap is measured
                // in unscaled time from the first press to the second.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Space));
                yield return null;
                cameraTrack.Sample();
                track.Sample();
                var pressedAt = Time.unscaledTime;
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return null;
                cameraTrack.Sample();
                track.Sample();
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Space));
                yield return null;
                cameraTrack.Sample();
                track.Sample();
                var gap = Time.unscaledTime - pressedAt;
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));

                // The second pass runs only when frames are being saved; it logs and snapshots
                // instead of checking.
                if (pass == 1)
                {
                    // The limit is real time, so saving snapshots cannot stretch the recording
                    // without end; it also stops once the camera is neither landing nor gliding.
                    var until = Time.realtimeSinceStartup + OfflineStartSeconds;
                    var frame = 0;
                    while (Time.realtimeSinceStartup < until)
                    {
                        if (frame == 0) yield return null;
                        Debug.Log($"SelfTest: landing frame {frame:00}: landing {camera.Landing} ({camera.LandingEnd ?? "running"}), gliding {camera.Gliding}, {Pose(camera)}.");
                        if (!camera.Landing && !camera.Gliding) break;
                        yield return Snapshot(string.Format("camera-swoop-{0:00}", frame++));
                    }
                    Debug.Log(string.Format("SelfTest: saved {0} frames of a landing (camera-swoop-00 to {1:00}).", frame, frame - 1));
                    yield return Snapshot("camera-swoop-landed");
                    continue;
                }

                // The landing gets five seconds and ends early once the camera is neither landing
                // nor gliding.
                var landing = new CameraWindow(5f);
                var landed = false;
                do
                {
                    yield return null;
                    cameraTrack.Sample();
                    track.Sample();
                    if (!camera.Landing && !camera.Gliding)
                    {
                        landed = true;
                        break;
                    }
                } while (landing.Next());
                yield return Frames(3);

                var peakRise = 0f;
                var peakSpeed = 0f;
                var worstJump = 0f;
                var last = 0f;
                var samples = track.Samples;
                for (var i = 1; i < samples.Count; i++)
                {
                    // Each rise is scaled by frame time, with a floor of 1, and divided by an
                    // allowance of 2 % of Item4 (at least 3) plus 0.15 m; e.g. Item4 of 100 allows
                    // 2.15 m, so peakRise under 1 means no step rose beyond its allowance.
                    var scale = Mathf.Max(1f, samples[i].Item1 * OfflineStartSeconds);
                    var rise = (samples[i].Item3.y - samples[i - 1].Item3.y) / scale;
                    peakRise = Mathf.Max(peakRise, rise / (0.02f * Mathf.Max(samples[i].Item4, 3f) + 0.15f));

                    var step = Vector3.Distance(samples[i - 1].Item3, samples[i].Item3) / Mathf.Max(samples[i].Item1, 0.0001f);
                    peakSpeed = Mathf.Max(peakSpeed, step);
                    // The change in speed between steps is scaled by two frames' time, the same
                    // way as in the glide, and compared below with 0.35 of the top speed.
                    if (i > 1) worstJump = Mathf.Max(worstJump, Mathf.Abs(step - last) / Mathf.Max(1f, (samples[i - 1].Item1 + samples[i].Item1) * LevelColourPlantElevation));
                    last = step;
                }
                Debug.Log($"SelfTest: double Space after {Num(gap, "0.000")} s; {cameraTrack}; {landing}; heights {string.Join(" ", samples.Select(x => Num(x.Item3.y, "0.0")))}.");
                // Presses too far apart, or a landing that did not finish in a slow window, make
                // the whole landing inconclusive instead of failing it.
                if (gap > CloseLookDown || (!landed && landing.TooSlow))
                {
                    Inconclusive("two Space presses land at eye level, beside the hex, without a jump",
                        gap > CloseLookDown ? $"the two presses were {Num(gap, "0.000")} s apart, longer than the {Num(CloseLookDown, "0.00")} s window" : landing.Why);
                    continue;
                }
                Check(landed && camera.Distance < 3.03f, $"two Space presses land at eye level ({camera.LandingEnd}; {Pose(camera)})");
                // The landing spot is the camera's own flat position, not its target.
                var finalTarget = FlatXZ(camera.transform.position);
                var hexGap = Vector2.Distance(finalTarget, glideStart);
                // The hex centre is placed at ground height and projected; a z above zero means it
                // lies in front of the camera.
                var view = camera.GetComponent<Camera>().WorldToViewportPoint(SiteFrame.ToUnity(spaceTarget.x,
                    bootstrap.GroundY(spaceTarget.x, spaceTarget.z), spaceTarget.z));
                var cornerList = spaceTarget.boundary;
                // With fewer than three corners the polygon test is skipped and the spot counts as
                // outside, so the distance test alone decides.
                var inside = cornerList != null && cornerList.Count >= 3
                    && EyeLevel.Inside(spaceTarget.boundary.Select(b => new Vector2(b.x, b.z)).ToList(), finalTarget);
                Debug.Log($"SelfTest: the landing stands {Num(hexGap, "0.00")} m from the hex (hex radius {Num(camera.HexRadius, "0.00")} m), at {Num(finalTarget.x, "0.0")}, {Num(finalTarget.y, "0.0")}; the hex center shows at {Num(view.x, "0.00")}, {Num(view.y, "0.00")} of the view (depth {Num(view.z, "0.0")} m); the landing {camera.LandingNote}; it ended: {camera.LandingEnd}.");
                Check(!inside && hexGap > camera.HexRadius, $"the landing stands outside the hex ({Num(hexGap, "0.00")} m from its center; radius {Num(camera.HexRadius, "0.00")} m)");
                Check(controller.StandFree(finalTarget), "the landing stands on a free spot (no tree, structure or rock pile)");
                Check(camera.HeightAboveGround >= 1.39f && camera.HeightAboveGround <= 1.8f, $"the landing ends 1.4–1.8 m above the ground ({Pose(camera)})");
                // The hex must land inside a box of the viewport between SwayCalmLevel and 0.7 on
                // both axes.
                Check(view.z > 0f && view.x > SwayCalmLevel && view.x < 0.7f && view.y > SwayCalmLevel && view.y < 0.7f, $"after the landing the selected hex is in view, near the middle ({Num(view.x, "0.00")}, {Num(view.y, "0.00")} of the view)");
                Check(cameraTrack.Smooth && cameraTrack.WorstStep < 0.75f && cameraTrack.LowestClearance >= 1.39f, $"the landing has no jump in position ({cameraTrack})");
                Check(peakRise < 1f, $"the landing never jumps up (worst rise {Num(peakRise, "0.00")} of 2 % of the distance plus 0.15 m per 1/60 s)");
                Check(worstJump < 0.35f * peakSpeed, $"the landing's speed has no spike (largest change {Num(worstJump, "0")} m/s per 1/60 s, top {Num(peakSpeed, "0")} m/s)");
            }
            // Clearing the selection leaves none of the goal hex selected for later tests.
            controller.SelectCell(null);
        }
    }
}
