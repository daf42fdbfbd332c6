/*
 * Runs the gazebo part of the player self-test as coroutines. GazeboTest walks the eye-level
 * camera toward the placed gazebo from the front and from behind, checking where the rails stop it
 * and how high the eye sits on the floor, then hands over to GazeboRoofTest. GazeboRoofTest plays
 * the recorded scenes once to measure them, then checks the jump, zoom, footstep and zoom-out
 * results. The small nested classes carry each stage's shared state into the tracking callbacks
 * that During calls each frame. With -gazeboBefore the roof is removed and the floor is made path,
 * and results are logged rather than checked.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.World;
using Torlavex.World.Buildings;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // the gazebo, in eye level walking: jumps under the roof and in its middle, the running jump at its entrance,
        // the zoom stopping at its roof, the footfalls on its floor and the zoom out once outside
        private IEnumerator GazeboRoofTest()
        {
            var run = new GazeboRun();
            run.owner = this;
            run.camera = bootstrap.CameraController;
            string siteId = bootstrap.Site.siteId;
            yield return AwaitPlacedGazebo();

            var placed = PlacedGazebo();
            // On a site without a placed gazebo this check fails only for the backyard; on any
            // other site it passes and the roof test ends.
            if (placed.HasValue)
            {
                run.gazebo = placed.GetValueOrDefault();
            }
            else
            {
                Check(siteId != "backyard", "the backyard has its placed gazebo, the site item the authority places (tf-l00uh)");
                yield break;
            }
            yield return ResetControls();

            // The run's fields must all be filled before PlayScenes, PlaceAt and the trackers read
            // them.
            run.before = LaunchArguments.Has("-gazeboBefore");
            run.roof = run.gazebo.Item3.Roof;
            run.floorRing = run.gazebo.Item3.Floor;
            run.centre = run.gazebo.Item1;
            run.facing = run.gazebo.Item2;
            run.footsteps = bootstrap.Footsteps;
            // CountSilent is switched on for the whole test and switched back off at the end; the
            // early exit above returns before it is set, so nothing is left on.
            if (run.footsteps != null)
            {
                run.footsteps.CountSilent = true;
            }
            if (run.before)
            {
                // Baseline mode: with the camera's roof list empty and the floor ring rebuilt as
                // Path walk surface, the same scenes show how things behave with no roof and no
                // wooden floor.
                run.camera.Roofs = new List<EyeLevel.Roof>();
                DrawnGround.Walk = WalkSurfaces.Build(SiteRoad.Load(siteId), SiteGardenFeatures.LoadFootbridges(siteId), bootstrap.GroundY, new (Vector3[], WalkMaterial)[]
                {
                    (run.floorRing.Select(run.FloorPoint).ToArray(), WalkMaterial.Path)
                });
            }
            else
            {
                Check(run.camera.Roofs.Contains(run.roof), string.Format("the camera has the gazebo's roof ({0} roof(s))", run.camera.Roofs.Count));
            }
            // The mouse is parked at the screen centre, for example (960, 540) on a 1920×1080
            // screen.
            run.mouseAt = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            var scenes = new GazeboScenes();
            // This pass fills scenes with the jump, zoom and walk measurements used below; the
            // filmed replay near the end makes the same call with true.
            yield return run.PlayScenes(scenes, false);

            run.tag = run.before ? "before: " : "";
            string jumpText = run.Tagged("a jump in the entrance stops the head at the roof (rose " + Num(scenes.JumpLift, "0.00") + " m where the roof leaves " + Num(scenes.JumpRoom, "0.00") + " m, the jump alone " + Num(1.35f, "0.00") + " m; worst " + Num(scenes.JumpWorst, "0.00") + " m into the roof)");
            if (run.before)
            {
                Debug.Log("SelfTest: " + jumpText + ".");
            }
            else if (scenes.JumpSlow)
            {
                Inconclusive(jumpText, "the frames were too long to judge");
            }
            else
            {
                // The rise must land within 0.1 m below to 0.02 m above the room the roof leaves:
                // with 0.80 m of room, 0.70 to 0.82 m passes.
                Check(scenes.JumpLift <= scenes.JumpRoom + 0.02f && scenes.JumpLift >= scenes.JumpRoom - 0.1f, jumpText);
                // More than five frames must be measured under the roof, or a worst value of zero
                // would prove nothing.
                Check(scenes.JumpFrames > 5 && scenes.JumpWorst <= 0.01f, string.Format("the camera stays below the roof's underside through the jump ({0} frames measured under the roof, worst {1} m into it)", scenes.JumpFrames, Num(scenes.JumpWorst, "0.00")));
                Check(!run.camera.Walk.Airborne, "the jump under the roof lands");
            }

            var middle = new MiddleJump();
            middle.run = run;
            // Six frames let the camera settle at the centre before the jump is queued.
            run.PlaceAt(run.centre, run.facing, 3f, 0.04f);
            yield return Frames(6);

            middle.lift = 0f;
            var window = new CameraWindow(0.9f);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Space));
            // Both lift and released are reset here because TrackJump reads and updates this
            // object on every frame of the 0.9 s window.
            middle.released = false;
            yield return During(window, middle.TrackJump);

            string fullText = run.Tagged("a jump in the middle of the gazebo is the full jump (rose " + Num(middle.lift, "0.00") + " m, expected " + Num(1.35f, "0.00") + " ± 0.06)");
            // Unlike the entrance jump, a slow window is reported as inconclusive even in baseline
            // mode, because TooSlow is tested first.
            if (window.TooSlow)
            {
                Inconclusive(fullText, window.Why);
            }
            else if (run.before)
            {
                Debug.Log("SelfTest: " + fullText + ".");
            }
            else
            {
                // The middle jump must rise 1.29 to 1.41 m, the full 1.35 m jump within 0.06 m.
                Check(Mathf.Abs(middle.lift - 1.35f) <= 0.06f, fullText);
            }
            yield return Frames(4);

            var entrance = new EntranceRun();
            entrance.run = run;
            // The rim is the largest FromCentre value over the roof ring, so the start is 4 m
            // beyond the roof's farthest point: a 2.5 m rim starts the run 6.5 m out along the
            // facing.
            entrance.rim = run.roof.Ring.Max(run.FromCentre);
            Vector2 start = run.centre + run.facing * (entrance.rim + 4f);
            // The camera faces from the start back toward the centre, so holding W runs into the
            // entrance.
            run.PlaceAt(start, run.centre - start, 3f, 0.04f);
            yield return Frames(6);

            entrance.lastY = run.camera.transform.position.y;
            entrance.worstStep = 0f;
            // Negative infinity lets the first measured frame set the worst value; if no frame is
            // measured it stays there, and measured > 5 still fails the check.
            entrance.worstInto = float.NegativeInfinity;
            entrance.measured = 0;
            entrance.jerks = 0;
            entrance.jumped = false;
            window = new CameraWindow(2.4f);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
            yield return During(window, entrance.TrackRunningJump);

            // A default keyboard state releases W; without it the walk would carry on into the
            // next placement.
            InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
            yield return Frames(6);

            string runText = run.Tagged(string.Format("a running jump at the gazebo's entrance does not move the head in a jerk or into the roof ({0} jerks, the largest step {1} m; {2} frames under the roof, worst {3} m into it)", entrance.jerks, Num(entrance.worstStep, "0.00"), entrance.measured, Num(entrance.worstInto, "0.00")));
            if (window.TooSlow)
            {
                Inconclusive(runText, window.Why);
            }
            else if (run.before)
            {
                Debug.Log("SelfTest: " + runText + ".");
            }
            else
            {
                // All four must hold: a jump happened, no jerk was counted, more than five frames
                // were under the roof, and the head was never more than 0.01 m into it.
                Check(entrance.jumped && entrance.jerks == 0 && entrance.measured > 5 && entrance.worstInto <= 0.01f, runText);
            }

            string zoomText = run.Tagged("the wheel inside the gazebo zooms out to the roof's limit and no further (zoomed to " + Num(scenes.ZoomDistance, "0.00") + " m, limit " + Num(EyeLevel.RoofDistance, "0.00") + " m)");
            if (run.before)
            {
                Debug.Log("SelfTest: " + zoomText + ".");
            }
            else if (scenes.ZoomSlow)
            {
                Inconclusive(zoomText, "the frames were too long to judge");
            }
            else
            {
                Check(scenes.ZoomFrames > 20 && scenes.ZoomWorst <= 0.01f, string.Format("the wheel inside the gazebo never puts the camera into the roof ({0} frames measured under the roof, worst {1} m into it)", scenes.ZoomFrames, Num(scenes.ZoomWorst, "0.00")));
                // The zoom must get past 3.5 m and stop no more than 0.06 m beyond the roof's
                // limit.
                Check(scenes.ZoomDistance > 3.5f && scenes.ZoomDistance <= EyeLevel.RoofDistance + 0.06f, zoomText);
            }

            // Each step pairs a surface with whether it fell on the gazebo's floor; the lawn steps
            // are kept only for the log text.
            List<Footsteps.Surface> onFloor = scenes.Steps.Where(s => s.Item2).Select(s => s.Item1).ToList();
            string steps = string.Join(", ", scenes.Steps.Select(s => (s.Item2 ? "floor " : "lawn ") + s.Item1.ToString()));
            string floorText = run.Tagged(string.Format("W in through the entrance sounds as wood on the gazebo's floor ({0} footfalls on it, all {1}; {2})", onFloor.Count, onFloor.Count > 0 ? onFloor[0].ToString() : "none", steps));
            // Only here does a slow walk stay unjudged outside baseline mode, since baseline
            // results are logged whatever the frame times.
            if (scenes.WalkSlow && !run.before)
            {
                Inconclusive(floorText, "the frames were too long to judge");
            }
            else if (run.before)
            {
                Debug.Log("SelfTest: " + floorText + ".");
            }
            else
            {
                // At least two floor footfalls are needed, and every one must be Wood; in baseline
                // mode the floor is Path and this is only logged.
                Check(onFloor.Count >= 2 && onFloor.All(s => s == Footsteps.Surface.Wood), floorText);
            }

            // Six metres along the facing takes the target out past the roof before the wheel is
            // turned.
            Vector2 ahead = run.centre + run.facing * 6f;
            run.PlaceAt(ahead, run.facing, 3f, 0.04f);
            yield return Frames(6);

            // In baseline mode the camera has no roofs, so this check passes without testing
            // anything.
            Check(run.before || run.camera.RoofOver() == null, "6 m in front of the gazebo the target is out from under its roof");
            window = new CameraWindow(3f);
            yield return During(window, run.WheelOut);

            string overviewText = run.Tagged("after the player leaves the gazebo the wheel zooms out to the overview (to " + Num(run.camera.Distance, "0") + " m, expected over 20 m)");
            if (window.TooSlow)
            {
                Inconclusive(overviewText, window.Why);
            }
            else if (run.before)
            {
                Debug.Log("SelfTest: " + overviewText + ".");
            }
            else
            {
                Check(run.camera.Distance > 20f, overviewText);
            }

            // Filming replays the scenes into a fresh GazeboScenes, so the measurements judged
            // above are left as they were.
            if (CaptureDirectory != null)
            {
                yield return run.PlayScenes(new GazeboScenes(), true);
                Debug.Log("SelfTest: filmed the gazebo scenes (" + Path.Combine(CaptureDirectory, run.before ? "gazebo-before" : "gazebo-after") + ").");
                if (LaunchArguments.Has("-gazeboSound"))
                {
                    yield return RecordHop(run.PlayScenes(new GazeboScenes(), false), run.before ? "gazebo-before" : "gazebo-after");
                }
            }
            if (run.footsteps != null)
            {
                run.footsteps.CountSilent = false;
            }
        }

        // walking into the placed gazebo from the path and from behind, then its roof
        private IEnumerator GazeboTest()
        {
            var walk = new RoomWalk();
            walk.camera = bootstrap.CameraController;
            yield return AwaitPlacedGazebo();

            // PlacedGazebo is called again just below; the result checked here is not reused.
            Check(PlacedGazebo().HasValue, "the site has a placed gazebo (" + bootstrap.Site.siteId + "; the backyard's is a site item, tf-l00uh)");
            var placed = PlacedGazebo();
            if (!placed.HasValue)
            {
                yield break;
            }
            var gazebo = placed.GetValueOrDefault();
            walk.centre = gazebo.Item1;
            Vector2 facing = gazebo.Item2;
            var design = PropDesigns.OctagonGazebo;
            // An obstacle blocking the middle of the floor would stop the walk short and spoil the
            // distance checks below.
            Check(!walk.camera.Obstacles.Any(walk.EnclosesCentre), "nothing blocks the eye-level camera in the middle of the gazebo's floor");
            // stand gives the eye-level standing height at an x, z point, and is used below to
            // measure the floor's height.
            walk.stand = walk.camera.StandFeet;

            foreach (bool fromPath in new[] { true, false })
            {
                var pass = new FloorSamples();
                pass.room = walk;
                // The front pass starts 4.5 m out along the facing and the back pass 4 m behind
                // it, both turned toward the centre and framed 4 m above the ground.
                Vector2 start = walk.centre + facing * (fromPath ? 4.5f : -4f);
                walk.camera.Frame(SiteFrame.ToUnity(start.x, bootstrap.GroundY(start.x, start.y) + 4f, start.y), 3f, 0.04f, FacingYaw(walk.centre - start));
                yield return Frames(5);

                pass.track = new CameraTrack(walk.camera);
                // Sentinels: closest and lowest start at the float maximum and highest at its
                // minimum, so the first tracked frame replaces each of them.
                pass.closest = float.MaxValue;
                pass.lowest = float.MaxValue;
                pass.highest = float.MinValue;
                pass.onFloor = 0;
                var window = new CameraWindow(2f);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
                yield return During(window, pass.Sample);

                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(3);

                float ended = Vector2.Distance(walk.CameraAt(), walk.centre);
                // The floor's height is the standing height at the centre minus the ground height
                // there; it should match the design's FloorHeight.
                float floor = walk.stand(walk.centre.x, walk.centre.y) - bootstrap.GroundY(walk.centre.x, walk.centre.y);
                string floorFrames = pass.onFloor > 0 ? string.Format(CultureInfo.InvariantCulture, "{0} frames on the floor, eye {1:0.00}-{2:0.00} m above it", pass.onFloor, pass.lowest, pass.highest) : "no frame on the floor";
                Debug.Log(string.Format(CultureInfo.InvariantCulture, "SelfTest: gazebo walk from the {0}: closest {1:0.00} m from its middle, ended {2:0.00} m; {3}; floor {4:0.000} m up; {5}.", fromPath ? "path" : "back", pass.closest, ended, floorFrames, floor, pass.track));
                string claim = fromPath ? "walking in from the path enters the gazebo and stops at its back rail" : "walking in from behind stops at the gazebo's rails";
                if (window.TooSlow)
                {
                    Inconclusive(claim, window.Why);
                    // A slow pass skips its checks, including the smoothness check, and goes on to
                    // the next pass.
                    continue;
                }

                // The front pass must end between 0.1 m short of FallFrameMedianLimit and 0.05 m
                // beyond it.
                float railStop = FallFrameMedianLimit;
                // From behind, the closest approach must fall between 1.98 and 2.13 m from the
                // middle, against the rail at 2.03 m.
                float backRail = 2.03f;
                if (fromPath)
                {
                    // The camera is turned back along the facing before the inside snapshot is
                    // taken.
                    walk.camera.Frame(walk.camera.Target, 3f, 0.04f, FacingYaw(facing));
                    yield return Frames(3);
                    yield return Snapshot("eye-gazebo-inside");

                    Check(pass.closest < 0.5f && ended > railStop - 0.1f && ended < railStop + 0.05f, string.Format("{0} (closest {1:0.00} m, ended {2:0.00} m from its middle; the rail stops it at {3:0.00} m)", claim, pass.closest, ended, railStop));
                    // More than five floor frames are needed, with the eye between 1.4 and 1.65 m
                    // above the floor on every one of them.
                    Check(pass.onFloor > 5 && pass.lowest > 1.4f && pass.highest < 1.65f, string.Format("on the gazebo's floor the eye is 1.5 m above it ({0:0.00}-{1:0.00} m, {2} frames)", pass.lowest, pass.highest, pass.onFloor));
                    Check(Mathf.Abs(floor - design.FloorHeight) < 0.03f, string.Format("the eye stands on the gazebo's floor, {0:0.000} m up ({1:0.000} m)", design.FloorHeight, floor));
                }
                else
                {
                    yield return Snapshot("eye-gazebo-back");
                    Check(pass.closest > backRail - 0.05f && pass.closest < backRail + 0.1f, string.Format("{0} (closest {1:0.00} m from its middle; the rail stops it at {2:0.00} m)", claim, pass.closest, backRail));
                }
                // Both passes must also be smooth by the camera track's own measure.
                Check(pass.track.Smooth, string.Format("the gazebo walk has no jumps ({0})", pass.track));
            }
            // The roof test runs only after both walks and reuses the same placed gazebo.
            yield return GazeboRoofTest();
        }

        private sealed partial class GazeboRun
        {
            /// <summary>
            /// The shared state of one roof test, which PlayScenes, PlaceAt and the trackers read.
            /// </summary>
            public PlayerSelfTest owner;

            public CameraControl.SiteCameraController camera;

            /// <summary>
            /// Centre, facing and the gazebo's walk parts; the roof and floor are taken from the
            /// parts.
            /// </summary>
            public (Vector2, Vector2, DecorWalk.Parts) gazebo;

            public Vector2 centre;

            public Vector2 facing;

            public Vector2[] floorRing;

            public EyeLevel.Roof roof;

            public bool before;

            public Footsteps footsteps;

            public Vector2 mouseAt;

            /// <summary>
            /// The prefix given to every result text; it is "before: " in baseline mode and empty
            /// otherwise.
            /// </summary>
            public string tag;

            internal string Tagged(string text) => tag + text;

            internal float FromCentre(Vector2 p) => Vector2.Distance(p, centre);

            // A floor corner on the ground, as a walk floor takes it: site x, height, site z.
            internal Vector3 FloorPoint(Vector2 p) => new Vector3(p.x, owner.bootstrap.GroundY(p.x, p.y), p.y);

            internal void PlaceAt(Vector2 at, Vector2 toward, float distance, float pitch) =>
                camera.Frame(SiteFrame.ToUnity(at.x, owner.bootstrap.GroundY(at.x, at.y) + 4f, at.y), distance, pitch, FacingYaw(toward));

            // One notch of the wheel out, at the parked mouse.
            internal void WheelOut() => InputSystem.QueueStateEvent(owner.mouse, new MouseState { position = mouseAt, scroll = new Vector2(0f, -1f) });

            Vector2 At() => owner.FlatXZ(camera.transform.position);

            // How far the eye is into the roof over it (negative below), or null outside it.
            internal float? IntoRoof() => camera.RoofOver() is { } over ? camera.transform.position.y - over.Underside(At()) : null;

            /// <summary>
            /// The jump in the entrance, the wheel inside and the walk in through the entrance, each
            /// measured into scenes; filmed into the capture folder when film is set.
            /// </summary>
            internal IEnumerator PlayScenes(GazeboScenes scenes, bool film)
            {
                var frames = film ? new FilmFrames(owner, CaptureDirectory, before ? "gazebo-before" : "gazebo-after") : null;
                frames?.Begin();
                float rim = roof.Ring.Max(FromCentre);
                Vector2 entrance = centre + facing * (rim - 0.3f);
                PlaceAt(entrance, centre - entrance, 3f, 0.04f);
                yield return Frames(6);
                float rest = camera.transform.position.y;
                scenes.JumpRoom = roof.Underside(At()) - rest;
                InputSystem.QueueStateEvent(owner.keyboard, new KeyboardState(Key.Space));
                var window = new CameraWindow(1.2f);
                yield return During(window, () =>
                {
                    InputSystem.QueueStateEvent(owner.keyboard, default(KeyboardState));
                    scenes.JumpLift = Mathf.Max(scenes.JumpLift, camera.transform.position.y - rest);
                    if (IntoRoof() is float into) { scenes.JumpFrames++; scenes.JumpWorst = Mathf.Max(scenes.JumpWorst, into); }
                });
                scenes.JumpSlow = window.TooSlow;

                PlaceAt(centre, facing, 3f, 0.04f);
                yield return Frames(6);
                window = new CameraWindow(2f);
                yield return During(window, () =>
                {
                    WheelOut();
                    if (IntoRoof() is float into) { scenes.ZoomFrames++; scenes.ZoomWorst = Mathf.Max(scenes.ZoomWorst, into); }
                });
                InputSystem.QueueStateEvent(owner.mouse, new MouseState { position = mouseAt });
                scenes.ZoomDistance = camera.Distance;
                scenes.ZoomSlow = window.TooSlow;

                Vector2 start = centre + facing * (rim + 3f);
                PlaceAt(start, centre - start, 3f, 0.04f);
                yield return Frames(6);
                int heard = footsteps != null ? footsteps.Counts.Sum() : 0;
                InputSystem.QueueStateEvent(owner.keyboard, new KeyboardState(Key.W));
                window = new CameraWindow(2.5f);
                yield return During(window, () =>
                {
                    int now = footsteps != null ? footsteps.Counts.Sum() : 0;
                    if (now > heard && footsteps.Last is { } last)
                        scenes.Steps.Add((last.Item2, EyeLevel.Inside(floorRing, last.Item1.Point)));
                    heard = now;
                });
                InputSystem.QueueStateEvent(owner.keyboard, default(KeyboardState));
                scenes.WalkSlow = window.TooSlow;
                yield return Frames(6);
                frames?.End();
            }
        }

        private sealed partial class MiddleJump
        {
            public GazeboRun run;

            /// <summary>
            /// The greatest rise TrackJump records during the middle jump window.
            /// </summary>
            public float lift;

            public bool released;

            // Lets go of Space once the jump is queued, and keeps the highest rise of the feet over the floor.
            internal void TrackJump()
            {
                if (!released)
                {
                    InputSystem.QueueStateEvent(run.owner.keyboard, default(KeyboardState));
                    released = true;
                }
                var walk = run.camera.Walk;
                var (x, z) = SiteFrame.FromUnity(run.camera.transform.position);
                if (walk.Airborne) lift = Mathf.Max(lift, walk.Feet - run.camera.StandFeet(x, z));
            }
        }

        private sealed partial class EntranceRun
        {
            public GazeboRun run;

            /// <summary>
            /// The roof ring's farthest distance from the centre; the running jump starts 4 m
            /// beyond it.
            /// </summary>
            public float rim;

            /// <summary>
            /// The camera height on the previous frame; steps between frames are judged against it.
            /// </summary>
            public float lastY;

            /// <summary>
            /// The largest height step seen in one frame; it is reported with the jerk count.
            /// </summary>
            public float worstStep;

            /// <summary>
            /// How far the head went into the roof at worst; zero or less means it stayed below.
            /// </summary>
            public float worstInto;

            /// <summary>
            /// The number of frames measured under the roof; the check needs more than five.
            /// </summary>
            public int measured;

            public int jerks;

            public bool jumped;

            // Jumps once the run reaches the roof's rim, and counts the head's steps and how far it goes into the roof.
            internal void TrackRunningJump()
            {
                var (x, z) = SiteFrame.FromUnity(run.camera.transform.position);
                if (!jumped && run.FromCentre(new Vector2(x, z)) < rim)
                {
                    InputSystem.QueueStateEvent(run.owner.keyboard, new KeyboardState(Key.W, Key.Space));
                    jumped = true;
                }
                float y = run.camera.transform.position.y;
                float step = Mathf.Abs(y - lastY);
                worstStep = Mathf.Max(worstStep, step);
                if (step > 0.25f) jerks++;
                lastY = y;
                if (run.IntoRoof() is float into)
                {
                    measured++;
                    worstInto = Mathf.Max(worstInto, into);
                }
            }
        }
    }
}
