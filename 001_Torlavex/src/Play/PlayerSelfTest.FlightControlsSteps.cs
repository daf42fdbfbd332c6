/*
 * Runs the flight-camera self-test as a coroutine of simulated keyboard states and wheel steps,
 * each followed by pass, fail or inconclusive checks. It first finds a walkable spot and an open
 * column for the wheel, then runs a jump and take-off while recording every frame's heights. It
 * then tests looking up and down with the wheel, levelling toward the steepest nearby rise, and
 * the old controls. When CaptureDirectory is set, it also writes a launch CSV, films each section
 * and photographs eight flight views. The local flag `released` and ReleaseSpace are shared by
 * every Space press, so `released` is reset before each window that queues Space.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Torlavex.CameraControl;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The flight controls, exercised with key presses in the running game: a first Space jumps, a second
        /// takes off; looking up and down in the air, with the wheel climbing and descending; levelling toward
        /// rising land; the old controls, where a second Space only jumps and the wheel zooms; and, when
        /// captures are kept, snapshots of the flight view at several distances.
        /// </summary>
        private IEnumerator FlightControlsSteps()
        {
            var camera = bootstrap.CameraController;
            // Layouts where FreeFlight() is false are reported as skipped, and the whole sequence
            // ends here.
            if (!camera.FreeFlight())
            {
                Skip("the flight controls", "this layout keeps its own controls (touch)");
                yield break;
            }
            // Both helpers sample the terrain through bootstrap.GroundY. GroundUnderTarget reads
            // the camera's target afresh at each call, so it follows the orbit as it moves.
            float GroundAt(Vector2 column) => bootstrap.GroundY(column.x, column.y);
            float GroundUnderTarget() => GroundAt(FlatXZ(camera.Target));

            (Vector2 Column, float Heading)? found = null;
            float walkSeconds = 0f;
            // The three (range, wanted) pairs are tried in order, and the first range for which
            // WalkSpot finds a spot also sets how long the run lasts. If none is found,
            // walkSeconds keeps the last pair's value, but the method returns at the check below.
            foreach (var (range, wanted) in new (float range, float wanted)[]
            {
                (14f, 0.6f), (FootstepsWalkSeconds, 0.45f), (9f, DecorFarMostInOneBin),
            })
            {
                found = WalkSpot(range, null);
                walkSeconds = wanted;
                if (found.HasValue) break;
            }
            Check(found.HasValue, "found a place with 9 m or more of free walk ahead");
            if (!found.HasValue) yield break;
            var spot = found.Value;
            StandAt(spot, 3f);
            yield return Frames(3);

            var open = new List<Vector2>();
            // The check demands exactly one open column but only stops on none; with more, it
            // fails and the test carries on with the first.
            yield return FindOpenWorld(open, new (float, float)[] { (0.5f, 0.5f), (0.5f, 0.45f), (0.45f, 0.5f), (GrassStreakRows, 0.5f), (0.5f, GrassStreakRows), (CloseLookDown, 0.5f), (0.6f, 0.5f) });
            Check(open.Count == 1, "found open world for the wheel");
            if (open.Count == 0) yield break;
            var column = open[0];

            // ---- flying: a first press jumps, a second takes off ---------------------------------------------
            var film = CaptureDirectory != null ? new FilmFrames(this, CaptureDirectory, "flight-launch") : null;
            Check(camera.Walking, "at the zoom floor the eye walks");
            float sittingAt = camera.HeightAboveGround;
            film?.Begin();
            yield return Frames(10);

            // Plain W for one window, then Shift+W for walkSeconds, gives the eye a running start
            // so the launch can be measured carrying it forward.
            var window = new CameraWindow(WallStartMeters);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
            yield return During(window, null);
            window = new CameraWindow(walkSeconds);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.LeftShift, Key.W));
            yield return During(window, null);

            bool released = false;
            // Queues the given state, which is the held keys without Space, only on the first call
            // per window. Space is therefore down for a single callback, a tap rather than a hold.
            void ReleaseSpace(KeyboardState held)
            {
                if (released) return;
                released = true;
                InputSystem.QueueStateEvent(keyboard, held);
            }

            window = new CameraWindow(SwayCalmLevel);
            released = false;
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.LeftShift, Key.W, Key.Space));
            // First Space: the jump. jumpedTo is read after this window ends.
            yield return During(window, () => ReleaseSpace(new KeyboardState(Key.LeftShift, Key.W)));

            // every frame's view is recorded from here on: the eye, the ground under it and under the target
            float jumpedTo = camera.HeightAboveGround;
            Vector2 launchedFrom = FlatXZ(camera.transform.position);
            float eye = camera.transform.position.y;
            // Row 0 is the state before the second press. Ground under the eye is the eye height
            // minus HeightAboveGround.
            var rows = new List<(float Time, float Eye, float GroundUnderEye, float GroundUnderTarget)>
            {
                (0f, eye, eye - jumpedTo, GroundUnderTarget()),
            };
            int launchedIn = -1;
            // Height of the eye over the ground under the target, so the terrain's own slope is
            // removed. For example, eye 120 m over ground at 110 m gives 10.
            float Rise(int row) => rows[row].Eye - rows[row].GroundUnderTarget;
            void RecordLaunch()
            {
                ReleaseSpace(new KeyboardState(Key.LeftShift, Key.W));
                float y = camera.transform.position.y;
                // Times accumulate Time.deltaTime from zero, so each row's time counts game
                // seconds since the second press.
                rows.Add((rows[rows.Count - 1].Time + Time.deltaTime, y, y - camera.HeightAboveGround, GroundUnderTarget()));
                // Keeps the index of the first row in which the camera reports Launching. It stays
                // -1 if it never does.
                if (launchedIn < 0 && camera.Launching) launchedIn = rows.Count - 1;
            }

            window = new CameraWindow(1.3f);
            released = false;
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.LeftShift, Key.W, Key.Space));
            // Second Space, with RecordLaunch adding one row per callback for 1.3 s.
            yield return During(window, RecordLaunch);

            float aboveEye = camera.HeightAboveGround;
            float aboveTarget = camera.transform.position.y - GroundUnderTarget();
            // Forward distance covered along the spot's heading. Sideways drift is dropped by the
            // dot product, so a move of (3, 4) against a forward of (0, 1) counts as 4 m.
            float carried = Vector2.Dot(FlatXZ(camera.transform.position) - launchedFrom, GroundWalk.ForwardOf(spot.Heading));
            // The rate window starts at the row before the launch. If no launch was seen, Max
            // clamps the index to row 0.
            float start = rows[Mathf.Max(0, launchedIn - 1)].Time;
            string directory = CaptureDirectory;
            if (directory != null)
            {
                var lines = new List<string> { "seconds,eye_y,ground_under_eye,ground_under_target,rise" };
                for (int row = 0; row < rows.Count; row++)
                {
                    // Columns follow the header order. Rise is recomputed from the row, not
                    // stored.
                    lines.Add(string.Join(",", Num(rows[row].Time, "0.000"), Num(rows[row].Eye, "0.00"), Num(rows[row].GroundUnderEye, "0.00"), Num(rows[row].GroundUnderTarget, "0.00"), Num(Rise(row), "0.00")));
                }
                Directory.CreateDirectory(directory);
                File.WriteAllLines(Path.Combine(directory, "flight-launch.csv"), lines);
            }

            // the rate of the rise over each recorded frame within the first second of the launch
            float fastest = 0f, slowest = 0f, jolt = 0f, previous = 0f;
            for (int row = 1; row < rows.Count; row++)
            {
                if (rows[row].Time - start > 1f) break;
                float step = rows[row].Time - rows[row - 1].Time;
                // Frames with a near-zero time step are skipped so the division cannot blow up.
                if (step < 0.0001f) continue;
                // For example, a rise going from 10.0 to 10.2 m over 0.02 s gives a rate of 10
                // m/s.
                float rate = (Rise(row) - Rise(row - 1)) / step;
                fastest = Mathf.Max(fastest, rate);
                slowest = Mathf.Min(slowest, rate);
                if (row > 1) jolt = Mathf.Max(jolt, Mathf.Abs(rate - previous));
                previous = rate;
            }

            string jumped = "the first Space jumps (" + Num(sittingAt, "0.0") + " m → " + Num(jumpedTo, "0.0") + " m above the ground 0.3 s later)";
            string tookOff = string.Format("the second Space takes off (launching after {0} frames; ends \"{1}\")", launchedIn, camera.LaunchEnd);
            string rose = "the launch rises to " + Num(aboveTarget, "0.0") + " m above the ground under the target, which the orbit flies over (expected about 10 m; " + Num(aboveEye, "0.0") + " m above the ground under the eye)";
            string smooth = "the rise is one motion: above the ground's own rise and fall, speeds from " + Num(slowest, "0.0") + " to " + Num(fastest, "0.0") + " m/s, and at most " + Num(jolt, "0.0") + " m/s apart from one frame to the next " + string.Format("({0} frames)", rows.Count - 1);
            string ahead = "the run carries into the flight: " + Num(carried, "0.0") + " m ahead during the launch";
            // A window that ran too slowly makes all five launch results inconclusive, each
            // carrying the window's reason, instead of judging them.
            if (window.TooSlow)
            {
                foreach (string row in new[] { jumped, tookOff, rose, smooth, ahead })
                    Inconclusive(row, window.Why);
            }
            else
            {
                Check(jumpedTo > sittingAt + 0.2f, jumped);
                // The launch must begin within three recorded rows of the press, be over by the
                // end of the window and end with LaunchEnd equal to "flying".
                Check(launchedIn >= 0 && launchedIn <= 3 && !camera.Launching && camera.LaunchEnd == "flying", tookOff);
                Check(aboveTarget > 8.5f && aboveTarget < GrassStreakMostSmear, rose);
                Check(slowest > -3f && fastest < SkyDayTurnSeconds && jolt < 10f, smooth);
                Check(carried > 3f, ahead);
            }
            // All keys are released, and the camera settles for a CloseLookDown window before
            // levelling.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return During(new CameraWindow(CloseLookDown), null);

            yield return FlightLevel(camera, "level, after the launch,", Key.W, 2f, false, null);
            yield return Frames(10);
            film?.End(); film = null;

            // ---- the looking around ---------------------------------------------------------------------------
            film = CaptureDirectory != null ? new FilmFrames(this, CaptureDirectory, "flight-look-scroll") : null;
            film?.Begin();
            window = new CameraWindow(2f);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Z));
            yield return During(window, null);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return Frames(2);
            // A negative pitch looks up, so the reading is negated for display. The target of
            // -0.61 rad is about 35°.
            string up = "in the air (" + Num(camera.HeightAboveGround, "0.0") + " m above the ground) Z looks up to " + Num(-camera.Pitch * Mathf.Rad2Deg, "0") + "° (expected 35°)";
            if (window.TooSlow) Inconclusive(up, window.Why); else Check(Mathf.Abs(camera.Pitch - -0.61f) < 0.01f, up);
            float before = camera.HeightAboveGround;
            // With the view up, five forward wheel steps must raise the eye by more than 1 m, and
            // five back must lower it by more than 1 m, while the pitch stays put.
            yield return FlightWheel(column, 1f, 5);
            float towards = camera.HeightAboveGround;
            Check(towards > before + 1f, "with the view up the wheel forward climbs (" + Num(before, "0.0") + " m → " + Num(towards, "0.0") + " m above the ground)");
            yield return FlightWheel(column, -1f, 5);
            float away = camera.HeightAboveGround;
            Check(away < towards - 1f, "with the view up the wheel back descends (" + Num(towards, "0.0") + " m → " + Num(away, "0.0") + " m)");
            Check(Mathf.Abs(camera.Pitch - -0.61f) < 0.01f, "and the view keeps looking up (" + Num(-camera.Pitch * Mathf.Rad2Deg, "0") + "°)");
            yield return FlightLevel(camera, "up", Key.S, 1f, false, null);

            window = new CameraWindow(WeatherHoldSeconds);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.X));
            yield return During(window, null);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return Frames(2);
            string below = "X looks down again (" + Num(camera.Pitch * Mathf.Rad2Deg, "0") + "° below level)";
            // A positive pitch is below level. Anything past 0.04 rad counts as looking down
            // again.
            if (window.TooSlow) Inconclusive(below, window.Why); else Check(camera.Pitch > 0.04f, below);
            before = camera.HeightAboveGround;
            // With the view down the signs reverse: three forward steps must descend by 0.5 m, and
            // six back must climb by 1 m.
            yield return FlightWheel(column, 1f, 3);
            towards = camera.HeightAboveGround;
            Check(towards < before - 0.5f, "with the view down the wheel forward descends (" + Num(before, "0.0") + " m → " + Num(towards, "0.0") + " m)");
            yield return FlightWheel(column, -1f, 6);
            away = camera.HeightAboveGround;
            Check(away > towards + 1f, "with the view down the wheel back climbs (" + Num(towards, "0.0") + " m → " + Num(away, "0.0") + " m)");
            yield return FlightLevel(camera, "down", Key.W, 1f, false, null);
            yield return Frames(10);
            film?.End(); film = null;

            // ---- levelling toward the land that rises most around the spot -----------------------------------
            float slope = float.MinValue;
            float slopeHeading = spot.Heading;
            // Sixteen headings, 22.5° apart, are sampled every 50 m from 50 to 400 m out. Each
            // heading scores the largest ground gain over the spot, and the heading with the
            // highest score wins. Ties keep the earlier heading, and if all the land falls away,
            // the smallest fall is chosen.
            for (int direction = 0; direction < 16; direction++)
            {
                float heading = direction * Mathf.PI / 8f;
                float rise = float.MinValue;
                for (float reach = 50f; reach <= 400f; reach += 50f)
                    rise = Mathf.Max(rise, GroundAt(spot.Column + GroundWalk.ForwardOf(heading) * reach) - GroundAt(spot.Column));
                if (rise > slope)
                {
                    slope = rise;
                    slopeHeading = heading;
                }
            }
            // Puts the orbit 4 m over the spot, facing the chosen heading at a pitch of 0.04, so
            // the level flight heads straight at the rise.
            camera.Frame(SiteFrame.ToUnity(spot.Column.x, GroundAt(spot.Column) + 4f, spot.Column.y), EyeLevel.LaunchDistance(0.04f), 0.04f, slopeHeading);
            yield return Frames(30);

            film = CaptureDirectory != null ? new FilmFrames(this, CaptureDirectory, "flight-slope") : null;
            film?.Begin();
            yield return FlightLevel(camera, "level, toward land that rises " + Num(slope, "0.0") + " m,", Key.W, 3f, false, "flight-slope");
            // The return pass uses S with FlightLevel's flag set, under its own capture name.
            yield return FlightLevel(camera, "level, back the same way,", Key.S, 1f, true, "flight-slope-fast");
            yield return Frames(10);
            film?.End(); film = null;

            // ---- the old controls: a second Space only jumps, and the wheel zooms ----------------------------
            FlightControls.Old = true;
            StandAt(spot, 3f);
            yield return Frames(3);
            film = CaptureDirectory != null ? new FilmFrames(this, CaptureDirectory, "flight-old") : null;
            film?.Begin();
            // Under the old scheme FreeFlight() must report false, and the eye must still walk.
            Check(!camera.FreeFlight() && camera.Walking, "with the old controls chosen the eye walks at the zoom floor");
            float standing = camera.HeightAboveGround;
            window = new CameraWindow(0.6f);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
            yield return During(window, null);

            window = new CameraWindow(SwayCalmLevel);
            released = false;
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W, Key.Space));
            yield return During(window, () => ReleaseSpace(new KeyboardState(Key.W)));

            // launched latches any frame of Launching, and highest keeps the peak height over the
            // one-second window.
            bool launched = false;
            float highest = camera.HeightAboveGround;
            void WatchSecondSpace()
            {
                ReleaseSpace(new KeyboardState(Key.W));
                launched |= camera.Launching;
                highest = Mathf.Max(highest, camera.HeightAboveGround);
            }
            window = new CameraWindow(1f);
            released = false;
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W, Key.Space));
            yield return During(window, WatchSecondSpace);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return Frames(5);
            string onlyJumps = string.Format("the second Space only jumps ({0} m standing, {1} m at the highest, walking {2})", Num(standing, "0.0"), Num(highest, "0.0"), camera.Walking);
            if (window.TooSlow) Inconclusive(onlyJumps, window.Why);
            else Check(!launched && highest > standing + 0.2f && highest < standing + 3f && camera.Walking, onlyJumps);

            // The orbit is reframed at OfflineStartSeconds distance, at a pitch of 0.5, to test
            // the look-up limit.
            camera.Frame(SiteFrame.ToUnity(spot.Column.x, bootstrap.GroundY(spot.Column.x, spot.Column.y) + 4f, spot.Column.y), OfflineStartSeconds, 0.5f, spot.Heading);
            yield return Frames(3);
            window = new CameraWindow(ClickRiseRatio);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Z));
            yield return During(window, null);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return Frames(2);
            // The expected pitch floor comes from EyeLevel.LookUpFloor at the same distance, and Z
            // must stop within 0.01 rad of it.
            float floor = EyeLevel.LookUpFloor(OfflineStartSeconds);
            string stopped = "at 60 m Z stops at the orbit's floor (" + Num(camera.Pitch, "0.00") + " rad, floor " + Num(floor, "0.00") + ")";
            if (window.TooSlow) Inconclusive(stopped, window.Why); else Check(Mathf.Abs(camera.Pitch - floor) < 0.01f, stopped);
            float distance = camera.Distance;
            yield return FlightWheel(column, 1f, 5);
            // Five forward steps must shrink the distance below WallStartMeters times the starting
            // distance. The pitch may sit at most DecorFarMostChanged under PitchFloor.
            Check(camera.Distance < distance * WallStartMeters && camera.Pitch >= camera.PitchFloor - DecorFarMostChanged,
                "the wheel forward zooms in, with the view still down (" + Num(distance, "0.0") + " m → " + Num(camera.Distance, "0.0") + " m, pitch " + Num(camera.Pitch, "0.00") + ")");
            yield return Frames(10);
            film?.End(); film = null;

            // ---- the flight view at several distances, photographed when captures are kept -------------------
            FlightControls.Old = false;
            if (CaptureDirectory == null) yield break;
            yield return Frames(2);
            // Four distances times two pitches make eight snapshots. Each is reframed over the
            // spot and given 30 frames to settle before its height and pitch are logged.
            foreach (float viewDistance in new float[] { LevelColourPlantElevation, WatchSeconds, LabelCalmLimit, 1500f })
            {
                foreach (var (pitch, name) in new (float pitch, string name)[] { (0f, "level"), (-0.61f, "up") })
                {
                    camera.Frame(SiteFrame.ToUnity(spot.Column.x, bootstrap.GroundY(spot.Column.x, spot.Column.y) + 4f, spot.Column.y), viewDistance, pitch, spot.Heading);
                    yield return Frames(30);
                    Debug.Log("SelfTest: flight view at " + Num(viewDistance, "0") + " m, " + name + ": " + Num(camera.HeightAboveGround, "0.0") + " m above the ground, pitch " + Num(camera.Pitch, "0.00") + ".");
                    yield return Snapshot("flight-view-" + Num(viewDistance, "0") + "m-" + name);
                }
            }
        }
    }
}
