/*
 * Runs the first-person walk checks as one coroutine that steers the player by queueing Input
 * System keyboard states and samples the camera while the keys are held. Each block places the eye
 * with StandAt or FaceWall, waits a few frames, holds keys for a CameraWindow through During while
 * a callback reads camera.Walk and the eye's position, then queues an empty keyboard state so no
 * key carries into the next block. When a window reports TooSlow, its checks are logged as
 * inconclusive with the window's Why rather than passed or failed. Footstep counting is switched
 * to silent near the start and restored at the end, and several blocks briefly subscribe to
 * camera.FootDown and must unsubscribe before the next block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Every later block reuses the open spot found first, so the test ends at once if none
        /// exists; all other missing preconditions skip only their own block.
        /// </summary>
        private IEnumerator GroundWalkTest()
        {
            var camera = bootstrap.CameraController;
            var controller = bootstrap.Controller;
            // Starts from ResetControls and calls it again at the very end, so the keyboard and
            // camera modes begin and end in the same state.
            yield return ResetControls();

            // --- the ground walk (CameraControl/GroundWalk.cs) ---

            var spot = WalkSpot(9f, null);
            Check(spot.HasValue, "found a place with 9 m of free walk ahead");
            // Check has already logged the failure; yield break ends the whole coroutine because
            // every later block stands at this spot.
            if (spot == null) yield break;
            var open = spot.Value;

            // Footfalls are counted while silent, so the test plays no sound.
            var steps = bootstrap.Footsteps;
            // Restored to false near the end, just before the final ResetControls; the only
            // earlier exit happens before this line.
            if (steps != null) steps.CountSilent = true;

            StandAt(open, 3f);
            yield return Frames(3);
            // Three frames give the camera time to settle into walking before the mode is read.
            Check(camera.Walking, "at the zoom floor the eye walks");

            // W ramps in across its hold and coasts to a stop after the release.
            {
                // Two separate tracks: this one samples only while W is held, the next only during
                // the 0.4 s after the release, so ramp and coast are measured apart.
                var track = new TargetTrack(camera);
                var window = new CameraWindow(WallStartMeters);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
                yield return During(window, track.Sample);
                var coast = new TargetTrack(camera);
                var stop = new CameraWindow(0.4f);
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return During(stop, coast.Sample);

                // Index 0 of speeds is the first moving interval; first is the earliest speed over
                // 0.05 m/s and full the earliest over 3.8 m/s, which is 95 % of a 4 m/s run.
                List<float> speeds = track.Speeds();
                int first = speeds.FindIndex(s => s > 0.05f);
                int full = speeds.FindIndex(s => s > 3.8f);
                // Sums Item1 of the samples after the first moving one, up to and including the
                // one after full, as the seconds the ramp took; e.g. first 2 and full 6 sum
                // samples 3 to 7. If either index is missing or full comes before first the result
                // is NaN, and every comparison with NaN is false, so the ramp check fails instead
                // of throwing.
                float rampSeconds = first >= 0 && full >= first
                    ? track.Samples.Skip(first + 1).Take(full - first + 1).Sum(s => s.Item1)
                    : float.NaN;
                float steady = track.SteadySpeed().Item1;
                // Averaging only the second half of the hold keeps the ramp out of the running
                // speed; an empty list gives 0, which fails the 3.8–4.2 range.
                List<float> later = speeds.Skip(speeds.Count / 2).ToList();
                float holding = later.Count > 0 ? later.Average() : 0f;
                // Coast length is the straight distance from the first to the last coast sample,
                // so fewer than two samples give 0 and fail the 0.12 m floor.
                float length = coast.Samples.Count <= 1 ? 0f
                    : Vector2.Distance(coast.Samples[0].Item2, coast.Samples[coast.Samples.Count - 1].Item2);
                // Skip with a negative count skips nothing, so with fewer than three coast speeds
                // all of them are tested, and an empty list passes All.
                bool stopped = coast.Speeds().Skip(coast.Speeds().Count - 3).All(s => s < 0.01f);
                Debug.Log($"SelfTest: W at eye level: first frame {Num(first >= 0 ? speeds[first] : 0f, "0.0")} m/s, " +
                    $"full speed after {Num(rampSeconds, "0.00")} s, then {Num(holding, "0.0")} m/s; " +
                    $"after the release it coasts {Num(length, "0.00")} m ({window}; {stop}).");
                string ramp = $"W ramps up: the first moving frame at {Num(first >= 0 ? speeds[first] : 0f, "0.0")} " +
                    $"m/s, 95 % of the run after {Num(rampSeconds, "0.00")} s (expected 0.1–0.25 s)";
                string runs = $"then runs at {Num(holding, "0.0")} m/s (expected 3.8–4.2)";
                string coasts = $"and a release stops it within 0.4 s after {Num(length, "0.00")} m " +
                    $"(expected 0.12–0.4 m)";
                // A slow hold window makes both the ramp and the run inconclusive, and a slow
                // coast window does the same for the coast, since a stretched frame would distort
                // every timed figure.
                if (window.TooSlow)
                {
                    Inconclusive(ramp, window.Why);
                    Inconclusive(runs, window.Why);
                }
                else
                {
                    // The first moving frame must stay under 2.4 m/s, so a walk that jumps
                    // straight to full speed fails even if the timing fits.
                    Check(first >= 0 && speeds[first] < 2.4f
                        && rampSeconds >= 0.1f && rampSeconds <= 0.25f, ramp);
                    Check(holding >= 3.8f && holding <= 4.2f, runs);
                }
                if (stop.TooSlow) Inconclusive(coasts, stop.Why);
                else Check(stopped && length >= 0.12f && length <= 0.4f, coasts);
                // Logged only: SteadySpeed covers the whole hold including the ramp, so it is
                // expected to read below the second-half average.
                Debug.Log($"SelfTest: (steady speed over the whole hold {Num(steady, "0.0")} m/s, with the ramp)");
            }

            // --- Space with nothing selected jumps ---
            {
                StandAt(open, 3f);
                yield return Frames(3);
                var (ox, oz) = SiteFrame.FromUnity(camera.Target);
                // The eye's standing height is the feet height plus ClickRiseRatio; rise, peak and
                // the later eye checks are all measured from this baseline.
                float stand = camera.StandFeet(ox, oz) + ClickRiseRatio;
                float rest = camera.transform.position.y;
                // The clearance figure is only logged, as a reference for where the jump starts.
                float clearance = EyeLevel.HighestGround(camera.GroundY, ox, oz) + 1.4f;
                Debug.Log($"SelfTest: the jump's spot: the eye rests {Num(rest - stand, "0.00")} m above its " +
                    $"standing height, the clearance floor {Num(clearance - stand, "0.00")} m.");

                float peak = float.MinValue, dip = 0f, air = 0f;
                bool landed = false;
                var window = new CameraWindow(1.4f);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Space));
                // Airtime is counted as a fixed step per airborne sample, the frame time at the
                // press clamped to 0.05 s; e.g. at 60 frames a second 42 airborne samples add up
                // to about 0.70 s.
                float pending = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                bool released = false;
                yield return During(window, () =>
                {
                    float rise = camera.transform.position.y - stand;
                    // peak is tracked only while airborne, and landing is declared only on a
                    // grounded sample after some air was counted, so standing before takeoff never
                    // counts as a landing.
                    if (camera.Walk.Airborne)
                    {
                        peak = Mathf.Max(peak, rise);
                        air += pending;
                    }
                    else if (air > 0f)
                    {
                        landed = true;
                        // dip starts at 0 and only goes down, so it holds how far the eye sank
                        // below its resting height after touchdown; the check negates it to get a
                        // positive depth.
                        dip = Mathf.Min(dip, camera.transform.position.y - rest);
                    }
                    // Space is released on the first airborne sample, so it is held only until
                    // takeoff.
                    if (!released && camera.Walk.Airborne)
                    {
                        InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                        released = true;
                    }
                });

                // Expected airtime is 2 × JumpSpeed / 20; e.g. a JumpSpeed of 7 gives 0.70 s, and
                // the counted air must land within 0.06 s of it.
                float flight = 2f * GroundWalk.JumpSpeed / 20f;
                string rises = $"Space with nothing selected jumps: the eye rises {Num(peak, "0.00")} m " +
                    $"(expected {Num(1.35f, "0.00")} ± 0.06)";
                string lasts = $"the jump lasts {Num(air, "0.00")} s of camera time (expected {Num(flight, "0.00")} ± 0.06)";
                string lands = $"the landing dips the eye {Num(-dip, "0.00")} m (expected 0.04–0.1) and it lands";
                if (window.TooSlow)
                {
                    Inconclusive(rises, window.Why);
                    Inconclusive(lasts, window.Why);
                    Inconclusive(lands, window.Why);
                }
                else
                {
                    Check(Mathf.Abs(peak - 1.35f) <= 0.06f, rises);
                    Check(Mathf.Abs(air - flight) <= 0.06f, lasts);
                    Check(landed && -dip >= 0.04f && -dip <= 0.1f, lands);
                }
            }

            // --- a hop over a rock wall ---
            var wallFound = WallApproach();
            // WallApproach returns null both when the site has no rock wall and when no wall has
            // free ground on both sides; either way only this block is skipped.
            if (wallFound == null) Skip("a hop over a rock wall", "this site's walls have no free ground on both sides, or it has none");
            else
            {
                (Vector2 near, Vector2 outward, float thick, float height) wall = wallFound.Value;
                // Signed distance from the wall's near face along outward: positive on the
                // approach side, negative once past the near face; past the far side it is below
                // minus thick.
                float ToWall() => Vector2.Dot(FlatXZ(camera.Target) - wall.near, wall.outward);

                Debug.Log($"SelfTest: rock wall at ({Num(wall.near.x, "0.0")}, {Num(wall.near.y, "0.0")}), " +
                    $"{Num(wall.thick, "0.00")} m thick, its stones {Num(wall.height, "0.00")} m above the approach.");
                FaceWall(wall, 4f);
                yield return Frames(3);

                // W is held for WeatherHoldSeconds against the wall; the walk is expected to halt
                // 0.35 ± 0.05 m short of the near face rather than stop at the face.
                var window = new CameraWindow(WeatherHoldSeconds);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
                yield return During(window, null);
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(3);

                string stops = $"W stops {Num(ToWall(), "0.00")} m before the wall (expected {Num(0.35f, "0.00")} ± 0.05)";
                if (window.TooSlow) Inconclusive(stops, window.Why);
                else Check(Mathf.Abs(ToWall() - 0.35f) <= 0.05f, stops);

                bool crossed = false;
                bool onWall = false;

                // Local coroutine that reuses the face-the-wall setup so it can run unfilmed,
                // filmed or recorded; crossed and onWall are set through the closure and never
                // cleared, so later runs can only set them again.
                IEnumerator Hop(bool filming)
                {
                    FaceWall(wall, 4f);
                    yield return Frames(3);
                    var film = filming ? new FilmFrames(this, CaptureDirectory, "wall-hop") : null;
                    film?.Begin();
                    var hopWindow = new CameraWindow(2.4f);
                    bool spaced = false;
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
                    yield return During(hopWindow, () =>
                    {
                        // Space is added once, at 1 m or less from the near face, while W stays
                        // held so the hop keeps moving forward.
                        if (!spaced && ToWall() <= 1f)
                        {
                            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W, Key.Space));
                            spaced = true;
                        }
                        if (camera.Walk.OnLedge) onWall = true;
                        // Crossing counts only when the eye is wholly past the far side, i.e. more
                        // than thick past the near face.
                        if (-ToWall() > wall.thick) crossed = true;
                    });
                    InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                    yield return Frames(3);
                    film?.End();
                }

                // Only this first unfilmed hop feeds the check; the filmed and recorded runs below
                // only produce captures.
                yield return Hop(false);
                string across = $"W with Space hops over the wall: the eye ends {Num(-ToWall() - wall.thick, "0.00")} m past its far side" +
                    (onWall ? ", after a step on its top" : "");
                Check(crossed, across);

                if (CaptureDirectory != null)
                {
                    yield return Hop(true);
                    Debug.Log($"SelfTest: filmed a hop over the wall ({Path.Combine(CaptureDirectory, "wall-hop")}).");
                    // RecordHop is handed a fresh Hop(false) enumerator, so the recorded hop
                    // repeats the whole approach from FaceWall.
                    if (LaunchArguments.Has("-groundWalkSound"))
                        yield return RecordHop(Hop(false), "wall-hop");
                }
            }

            // --- a timed jump onto a drawn top (World/StandTops.cs) ---
            var top = TopApproach(false);
            // LastBaked is tested before the approach, so the skip message tells a site with no
            // tops apart from one whose tops lack room.
            if (StandTops.LastBaked == null)
                Skip("a jump onto a drawn top", "this site has no baked tops (World/StandTops.cs: no structure or prop with a top)");
            else if (top == null)
                Skip("a jump onto a drawn top", "no top 0.3 to 1.25 m up has 3.2 m of free ground before its edge, 3 m of top behind it and 5 m along it");
            else
            {
                (Vector2 edge, Vector2 outward, Vector2 reach, float rise, float depth, int side) ledge = top.Value;
                float OutsideEdge() => Vector2.Dot(FlatXZ(camera.Target) - ledge.edge, ledge.outward);
                // Position along the edge, projected on outward turned a quarter turn; only its
                // change over the strafe is used.
                float Along() => Vector2.Dot(FlatXZ(camera.Target), new Vector2(-ledge.outward.y, ledge.outward.x));

                Debug.Log($"SelfTest: a drawn top at ({Num(ledge.edge.x, "0.0")}, {Num(ledge.edge.y, "0.0")}), " +
                    $"{Num(ledge.rise, "0.00")} m above the approach; the walk along it goes " +
                    $"{(ledge.side > 0 ? "left" : "right")} of the view.");

                Vector2 approach = ledge.edge + ledge.outward * TopApproachMeters;
                // The approach's feet height is the baseline for every eye height on the top, and
                // it is read before the camera moves.
                float standing = camera.StandFeet(approach.x, approach.y);
                var film = CaptureDirectory != null ? new FilmFrames(this, CaptureDirectory, "stand-on") : null;
                Footfall? landing = null;
                bool jumped = false;
                // Keeps only the first footfall after Space goes down, so steps on the approach
                // are ignored; unsubscribed once the landing checks are done.
                void OnLanding(Footfall footfall)
                {
                    if (jumped && landing == null) landing = footfall;
                }
                camera.FootDown += OnLanding;
                // A thickness of 0 is passed because a drawn top is approached by its edge alone.
                FaceWall((ledge.edge, ledge.outward, 0f, ledge.rise), TopApproachMeters);
                yield return Frames(3);
                film?.Begin();

                // Space goes down where the flight at 4 m/s lands the feet 0.6 m past the edge.
                float flight = (GroundWalk.JumpSpeed + Mathf.Sqrt(Mathf.Max(0f,
                    GroundWalk.JumpSpeed * GroundWalk.JumpSpeed - SwayPopLimit * ledge.rise))) / 20f;
                // Distance before the edge at which to press; e.g. a flight of 0.5 s at 4 m/s
                // covers 2 m, so Space goes down 1.4 m out and the feet land 0.6 m past the edge.
                float pressAt = 4f * flight - 0.6f;
                bool onTop = false;
                var window = new CameraWindow(2.4f);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
                yield return During(window, () =>
                {
                    if (!jumped)
                    {
                        if (OutsideEdge() <= pressAt)
                        {
                            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W, Key.Space));
                            jumped = true;
                        }
                    }
                    else if (!onTop && landing != null && !camera.Walk.Airborne)
                    {
                        onTop = camera.Walk.OnLedge;
                        InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                    }
                });
                // Queued again in case no landing happened inside the window and W was still held.
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(6);

                float eye = camera.transform.position.y - (standing + ClickRiseRatio);
                // Expected eye height is the top's height under the current position minus the
                // approach's feet height, so a top that is not flat is measured where the eye
                // actually stands.
                float expected = TopAt(FlatXZ(camera.Target)) - standing;
                string lands = $"W with a timed Space lands on the drawn top and the eye stands the top's " +
                    $"rise above the approach's eye (the feet {Num(-OutsideEdge(), "0.00")} m past its " +
                    $"edge, the eye {Num(eye, "0.00")} m up, expected {Num(expected, "0.00")} ± 0.15)";
                string heardAs = "the landing sounds as a drawn top (" +
                    (landing is { } landed ? (landed.OnTop ? "a top" : landed.OnWall ? "a wall" : "the ground") : "no landing") + ")";
                if (window.TooSlow)
                {
                    Inconclusive(lands, window.Why);
                    Inconclusive(heardAs, window.Why);
                }
                else
                {
                    Check(onTop && camera.Walk.OnLedge && OutsideEdge() < 0f && Mathf.Abs(eye - expected) <= 0.15f, lands);
                    Check(landing is { OnTop: true, OnWall: false }, heardAs);
                }
                camera.FootDown -= OnLanding;

                // A strafe along the top stays on it.
                float alongView = Along();
                bool stayed = true;
                float lowest = float.MaxValue;
                var walking = new CameraWindow(1.4f);
                // The side chosen by TopApproach picks A or D so that the strafe runs along the
                // top rather than off it.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(ledge.side > 0 ? Key.A : Key.D));
                yield return During(walking, () =>
                {
                    if (!camera.Walk.OnLedge) stayed = false;
                    // The lowest eye height over the strafe, measured from the approach's standing
                    // eye, must stay at least 0.15 m up, so a momentary drop toward the ground
                    // fails.
                    lowest = Mathf.Min(lowest, camera.transform.position.y - (standing + ClickRiseRatio));
                });
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(6);
                float tops = Mathf.Abs(Along() - alongView);
                string strafe = $"a strafe walks 3 m or more along the top and stays on it, " +
                    $"the eye never under 0.15 m above the approach's eye (walked {Num(tops, "0.00")} m, the eye never under {Num(lowest, "0.00")} m)";
                if (walking.TooSlow) Inconclusive(strafe, walking.Why);
                else Check(stayed && camera.Walk.OnLedge && tops >= 3f && lowest >= 0.15f, strafe);

                // S back off the edge drops the eye to the ground.
                var back = new CameraWindow(HighlightPeriod);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.S));
                yield return During(back, null);
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(8);
                var (sx, sz) = SiteFrame.FromUnity(camera.Target);
                // Compared with the standing eye at the spot reached, not at the approach, so it
                // checks the settled height wherever the drop landed.
                float above = camera.transform.position.y - (camera.StandFeet(sx, sz) + ClickRiseRatio);
                string down = $"S off the edge drops the eye to the ground at its standing eye height, within 0.15 m " +
                    $"(it is {Num(OutsideEdge(), "0.00")} m outside the edge, {Num(above, "0.00")} m above that height)";
                if (back.TooSlow) Inconclusive(down, back.Why);
                else Check(!camera.Walk.OffGround && OutsideEdge() > 0f && Mathf.Abs(above) <= 0.15f, down);

                // --- a standing jump onto a rock wall's top ---
                var ontoFound = TopApproach(true);
                if (ontoFound == null)
                    Skip("a standing jump lands on a rock wall's top", "no rock wall 0.3 to 1.25 m up has 3.2 m of free ground before a 2 m stretch of it");
                else
                {
                    (Vector2 near, Vector2 outward, Vector2 reach, float height, float thick, int side) onto = ontoFound.Value;
                    float OutsideFace() => Vector2.Dot(FlatXZ(camera.Target) - onto.near, onto.outward);

                    // One metre beyond the far face; the height of the ground there is only
                    // logged.
                    Vector2 farSide = onto.near - onto.outward * (onto.thick + 1f);
                    Debug.Log($"SelfTest: a rock wall to land on at ({Num(onto.near.x, "0.0")}, {Num(onto.near.y, "0.0")}), " +
                        $"{Num(onto.thick, "0.00")} m thick, its stones {Num(onto.height, "0.00")} m above the approach, " +
                        $"its far side {Num(camera.StandFeet(farSide.x, farSide.y) - camera.StandFeet(onto.near.x + onto.outward.x * TopApproachMeters, onto.near.y + onto.outward.y * TopApproachMeters), "0.00")} m above it.");
                    FaceWall((onto.near, onto.outward, onto.thick, onto.height), WallStartMeters);
                    yield return Frames(3);

                    bool wallJumped = false, onWall = false;
                    Footfall? wallLanding = null;
                    void OnWallLanding(Footfall footfall)
                    {
                        if (wallJumped && wallLanding == null) wallLanding = footfall;
                    }
                    camera.FootDown += OnWallLanding;
                    var jump = new CameraWindow(2.4f);
                    float wallAir = 0f;
                    yield return During(jump, () =>
                    {
                        // W and Space go down together on the first sample, making a standing jump
                        // steered forward.
                        if (!wallJumped)
                        {
                            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W, Key.Space));
                            wallJumped = true;
                        }
                        else if (camera.Walk.Airborne) wallAir += Time.unscaledDeltaTime;
                        else if (wallAir > 0f)
                        {
                            onWall = camera.Walk.OnLedge;
                            wallAir = 0f;
                            InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                        }
                    });
                    InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                    // Twenty frames let the eye settle on the stones before its height is read.
                    yield return Frames(20);
                    camera.FootDown -= OnWallLanding;

                    // The wall's eye height is measured from the standing eye at the approach
                    // point, the same baseline as the drawn-top checks.
                    Vector2 across = onto.near + onto.outward * TopApproachMeters;
                    float rises = camera.transform.position.y - (camera.StandFeet(across.x, across.y) + ClickRiseRatio);
                    string sounds = wallLanding is { } heard
                        ? (heard.OnWall ? "a wall" : heard.OnTop ? "a top" : "the ground")
                        : "nothing";
                    string landsOnWall = $"a standing jump steered by W lands on the rock wall's top, the eye the " +
                        $"stones' height up, and the landing sounds as a wall (the feet {Num(-OutsideFace(), "0.00")} m " +
                        $"past its near face, expected 0 to {Num(onto.thick + 0.2f, "0.00")}; " +
                        $"the eye {Num(rises, "0.00")} m up, expected {Num(onto.height, "0.00")} ± 0.15; " +
                        $"the landing sounds as {sounds})";
                    if (jump.TooSlow) Inconclusive(landsOnWall, jump.Why);
                    else Check(onWall && camera.Walk.OnLedge && -OutsideFace() >= -0.05f && -OutsideFace() <= onto.thick + 0.2f
                        && Mathf.Abs(rises - onto.height) <= 0.15f && wallLanding is { OnWall: true },
                        landsOnWall);

                    // W on over the far side drops to the ground past it.
                    var beyond = new CameraWindow(HighlightPeriod);
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
                    // W is held for HighlightPeriod to walk on across the top and off the far
                    // side.
                    yield return During(beyond, null);
                    InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                    yield return Frames(8);
                    string off = $"W off the wall's far side drops to the ground past it " +
                        $"({Num(-OutsideFace() - onto.thick, "0.00")} m past)";
                    if (beyond.TooSlow) Inconclusive(off, beyond.Why);
                    else Check(!camera.Walk.OffGround && -OutsideFace() > onto.thick, off);
                }
                // The film begun before the jump onto the drawn top ends only here, so one capture
                // covers the top, the strafe, the drop and the wall.
                film?.End();
                if (film != null)
                    Debug.Log($"SelfTest: filmed the jump onto the top, the walk along it, the drop, and the wall " +
                        $"({Path.Combine(CaptureDirectory, "stand-on")}).");
            }

            // --- the ground walk as sound (Footsteps.cs) ---
            if (steps == null) Check(false, "the site has footsteps (SiteBootstrap.Footsteps)");
            else
            {
                StandAt(open, 3f);
                yield return Frames(3);

                // Counts are copied before the run so that only the footfalls of this run are
                // compared, per surface index.
                int[] before = steps.Counts.ToArray();
                Footfall? last = null;
                Vector3 eyeAtStep = Vector3.zero;
                // Keeps the last footfall and where the eye was when it fired, for the placement
                // check after the run.
                void OnStep(Footfall footfall)
                {
                    last = footfall;
                    eyeAtStep = camera.transform.position;
                }
                camera.FootDown += OnStep;
                var run = new CameraWindow(2f);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
                yield return During(run, null);
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                camera.FootDown -= OnStep;
                yield return Frames(3);

                int[] counted = steps.Counts.Select((c, i) => c - before[i]).ToArray();
                int total = counted.Sum();
                // Each index of Counts is read as a Footsteps.Surface value, and surfaces with no
                // new footfall are dropped from the message.
                string surfaces = string.Join(", ", counted.Select((c, i) => c > 0 ? $"{(Footsteps.Surface)i} {c}" : null)
                    .Where(s => s != null));
                // A 2 s run at 4 m/s covers 8 m, so the expected count is 8 divided by the step
                // length at 4 m/s; e.g. 0.8 m steps give 10 footfalls.
                float expectedSteps = 8f / GroundWalk.StepLength(4f);
                string footfalls = $"a 2 s run has {total} footfalls ({surfaces}; expected about {Num(expectedSteps, "0")})";
                if (run.TooSlow) Inconclusive(footfalls, run.Why);
                else Check(Mathf.Abs(total - expectedSteps) <= WeatherHoldSeconds, footfalls);

                if (last is { } lastStep)
                {
                    // The footfall plays at its own Unity position; the vector from it to the eye
                    // must rise by about ClickRiseRatio and lie under 0.5 m to the side.
                    Vector3 from = eyeAtStep - lastStep.Unity;
                    float aside = new Vector2(from.x, from.z).magnitude;
                    Check(Mathf.Abs(from.y - ClickRiseRatio) < 0.15f && aside < 0.5f,
                        $"a footfall plays at the foot, {Num(from.y, "0.00")} m under the eye and {Num(aside, "0.00")} m to the side");
                }
                Debug.Log($"SelfTest: the footfalls' surface here: {steps.Last?.Item2}.");
            }

            // --- W's and Shift + W's steps against the gait table (Gait.cs) ---
            if (steps != null)
            {
                // Runs once for W and once for Shift + W; the sprint needs an 18 m spot of its own
                // and is skipped alone if none exists.
                foreach (bool sprint in new[] { false, true })
                {
                    var from = open;
                    if (sprint)
                    {
                        var far = WalkSpot(18f, null);
                        if (far == null)
                        {
                            Skip("Shift + W's steps follow the gait table", "this site has no 18 m of free walk");
                            continue;
                        }
                        from = far.Value;
                    }
                    StandAt(from, 3f);
                    yield return Frames(3);

                    var window = new CameraWindow(sprint ? 1.4f : 1.8f);
                    var heard = new List<(float seconds, Vector2 foot)>();
                    // Each footfall is stamped with the window's elapsed time and its flat foot
                    // position.
                    void OnGaitStep(Footfall footfall) => heard.Add((window.Elapsed, footfall.Flat));
                    camera.FootDown += OnGaitStep;
                    var track = new TargetTrack(camera);
                    InputSystem.QueueStateEvent(keyboard, sprint
                        ? new KeyboardState(Key.W, Key.LeftShift) : new KeyboardState(Key.W));
                    yield return During(window, track.Sample);
                    InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                    camera.FootDown -= OnGaitStep;
                    yield return Frames(3);

                    string what = sprint ? "Shift + W" : "W";
                    // Footfalls in the first 0.5 s are dropped so the ramp does not shorten the
                    // measured stride or period.
                    var steady = heard.Where(h => h.seconds >= 0.5f).ToList();
                    if (window.TooSlow)
                    {
                        Inconclusive($"{what}'s steps follow the gait table", window.Why);
                        continue;
                    }
                    Check(steady.Count >= 3, $"{what} takes 3 or more steady steps ({steady.Count} of {heard.Count} in {Num(window.Elapsed, "0.00")} s)");
                    // The 3-step check is logged on its own, while the rate and length need only
                    // two steady steps to compute one interval.
                    if (steady.Count < 2) continue;

                    // Mean interval over the steady steps; e.g. footfalls at 0.6, 1.1 and 1.6 s
                    // give (1.6 − 0.6) / 2 = 0.5 s, i.e. 2 a second.
                    float period = (steady[steady.Count - 1].seconds - steady[0].seconds) / (steady.Count - 1);
                    float stride = Enumerable.Range(1, steady.Count - 1)
                        .Average(i => Vector2.Distance(steady[i].foot, steady[i - 1].foot));
                    // The speed fed to the gait table is derived from the measured stride and
                    // period, so each check compares the table with what the walk actually did at
                    // that speed.
                    float speed = stride / period;
                    float cadence = Gait.Cadence(speed);
                    Debug.Log($"SelfTest: {what} at {Num(speed, "0.0")} m/s: {steady.Count} steps, one every {Num(period, "0.000")} s " +
                        $"({Num(1f / period, "0.00")} a second, {Num(stride, "0.00")} m each); " +
                        $"the gait table has {Num(cadence, "0.00")} a second and {Num(Gait.StepLength(speed), "0.00")} m. " +
                        $"Footfalls at {string.Join(", ", heard.Select(h => Num(h.seconds, "0.000")))} s of camera time ({window}).");
                    Check(Mathf.Abs(1f / period - cadence) <= 0.1f * cadence,
                        $"{what} steps at the gait table's rate, within 10 % ({Num(1f / period, "0.00")} a second at {Num(speed, "0.0")} m/s, table {Num(cadence, "0.00")})");
                    Check(Mathf.Abs(stride - Gait.StepLength(speed)) <= 0.1f * Gait.StepLength(speed),
                        $"{what} steps the gait table's length, within 10 % ({Num(stride, "0.00")} m, table {Num(Gait.StepLength(speed), "0.00")} m)");
                }
            }

            // --- the footfalls' surfaces ---
            if (steps != null)
            {
                // The surface checks run only after AwaitPlacedGazebo has finished.
                yield return AwaitPlacedGazebo();
                SurfaceChecks(steps);
                yield return SurfaceWalk(steps, Footsteps.Surface.Grass, "grass");
                yield return SurfaceWalk(steps, Footsteps.Surface.Dirt, "bare ground");
            }

            // --- Z looks up to the orbit's floor ---
            {
                // The open spot's Vector2 holds site x and z; the camera is framed 4 m above the
                // ground there, facing the spot's stored direction.
                float x = open.Item1.x;
                float z = open.Item1.y;
                camera.Frame(SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + 4f, z), 12f, 0.1f, open.Item2);
                yield return Frames(3);

                // The pitch floor expected at 12 m, found through EyeLevel.Weight.
                float orbitFloor = EyeLevel.PitchFloor(EyeLevel.Weight(12f));
                Vector3? atFloor = null;
                float moved = 0f;
                float lowest = float.MaxValue;
                var window = new CameraWindow(1.8f);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Z));
                yield return During(window, () =>
                {
                    Vector3 position = camera.transform.position;
                    // Records where the eye was on the first sample with pitch at the floor, then
                    // tracks the furthest it moves after that and its lowest height above the
                    // ground.
                    if (atFloor == null && camera.Pitch <= orbitFloor + 0.001f) atFloor = position;
                    if (atFloor is { } reached) moved = Mathf.Max(moved, Vector3.Distance(reached, position));
                    var (px, pz) = SiteFrame.FromUnity(position);
                    lowest = Mathf.Min(lowest, position.y - bootstrap.GroundY(px, pz));
                });
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(2);

                string looks = $"at 12 m ({Num(EyeLevel.FloorHeight(12f), "0.0")} m above flat ground) Z looks up to " +
                    $"{Num(-camera.Pitch * Mathf.Rad2Deg, "0")}° (expected 35°)";
                string holds = $"and past the orbit's floor the camera moves {Num(moved, "0.000")} m, " +
                    $"{Num(lowest, "0.0")} m above the ground at its lowest (expected under 0.02 m)";
                if (window.TooSlow)
                {
                    Inconclusive(looks, window.Why);
                    Inconclusive(holds, window.Why);
                }
                else
                {
                    // −0.61 rad is the expected pitch, about 35° of look-up, matching the message;
                    // a negative pitch reads as looking up.
                    Check(Mathf.Abs(camera.Pitch - -0.61f) < 0.01f, looks);
                    // The camera must reach the floor, then move less than 0.02 m and never come
                    // closer than 1.39 m to the ground.
                    Check(atFloor.HasValue && moved < 0.02f && lowest >= 1.39f, holds);
                }

                camera.Frame(SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + 4f, z), 20f, 0.4f, open.Item2);
                yield return Frames(3);
                var high = new CameraWindow(1f);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Z));
                yield return During(high, null);
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(2);

                float floor = EyeLevel.PitchFloor(EyeLevel.Weight(20f));
                // Which result is expected depends on whether FreeFlight reports flight controls
                // at 20 m: flight must pass the floor by more than 0.05 rad, otherwise pitch must
                // sit within 0.01 rad of it.
                bool flying = camera.FreeFlight();
                string past = $"at 20 m ({Num(EyeLevel.FloorHeight(20f), "0.0")} m) Z " +
                    (flying ? "looks up past the orbit's floor (the flight controls)" : "stops at the orbit's floor as before") +
                    $" ({Num(camera.Pitch, "0.00")} rad, floor {Num(floor, "0.00")})";
                if (high.TooSlow) Inconclusive(past, high.Why);
                else Check(flying ? camera.Pitch < floor - 0.05f : Mathf.Abs(camera.Pitch - floor) < 0.01f, past);
            }

            // --- Space with a hex selected goes to it ---
            float FromOpen(SiteData.Cell cell) => Vector2.Distance(new Vector2(cell.x, cell.z), open.Item1);
            // Picks the nearest cell without a pasture whose centre lies more than 3 m from the
            // open spot, so selecting it gives Space somewhere to go.
            SiteData.Cell second = bootstrap.Site.cells
                .Where(c => c.pasture == null)
                .OrderBy(c => FromOpen(c))
                .FirstOrDefault(c => FromOpen(c) > 3f);
            if (second == null) Skip("Space with a hex selected", "no second hex");
            else
            {
                StandAt(open, 3f);
                controller.ApplySelection(new[] { second.index }, SiteController.SelectOp.Replace, true);
                yield return Frames(3);
                yield return Press(Key.Space);
                // Read right after the press: the camera must be landing or gliding toward the
                // cell, and not airborne from a jump.
                Check(!camera.Walk.Airborne && (camera.Landing || camera.Gliding),
                    $"with a hex selected Space goes to it, and does not jump (landing {camera.Landing}, gliding {camera.Gliding})");
                // Waits up to 3 s for that move to finish so it does not carry into the in-play
                // jump check.
                yield return WaitFor(() => !camera.Landing && !camera.Gliding, 3f);
            }

            yield return SpaceJumpInPlay(open);
            // Silent counting is switched back off before the controls are reset.
            if (steps != null) steps.CountSilent = false;
            yield return ResetControls();
        }
    }
}
