/*
 * Drives the eye-level camera with queued keyboard state to check that both footbridge rails block
 * it and that walking over the deck keeps a steady eye height. It loads the site's footbridges,
 * takes the first, and builds a local frame, with axis along the bridge from From to To and side
 * across it, so every camera position is measured as a distance along and a distance across. Three
 * rail walks (right, left, right sprinting) each teleport the camera beside the bridge, hold keys
 * for a fixed real-time span, and record the closest approach and the slide. A deck walk then
 * checks the crossing, eye height and smoothness. All input goes through the shared keyboard
 * device, and every walk ends by queuing an empty KeyboardState so no key stays held into the next
 * one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using static Torlavex.CameraControl.EyeLevel;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // Footbridges
        //
        // Both rails of a footbridge are obstacles of the eye-level camera. Walking into either rail
        // at 45 degrees, sprinting too, must stop outside the rail and slide along it. Walking across
        // the bridge, the eye must stay 1.5 m above the deck, without jumps.

        private IEnumerator RailTest()
        {
            var camera = bootstrap.CameraController;
            var bridges = SiteGardenFeatures.LoadFootbridges(bootstrap.Site.siteId);
            Check(bridges.Count > 0,
                "the site has a footbridge (" + bootstrap.Site.siteId + ")");
            if (bridges.Count == 0)
                yield break;
            var bridge = bridges[0];
            var axis = (bridge.To - bridge.From).normalized;
            // Axis turned a quarter turn counter-clockwise in the ground plane, so for axis (1, 0)
            // side is (0, 1) and Across is positive on that side.
            var side = new Vector2(-axis.y, axis.x);
            var length = Vector2.Distance(bridge.From, bridge.To);
            // Rail line half a width in from the axis, less 5 cm; for a 2 m wide bridge that is
            // 0.95 m.
            float rail = bridge.Width / 2f - 0.05f;

            float Along(Vector2 at) => Vector2.Dot(at - bridge.From, axis);
            float Across(Vector2 at) => Vector2.Dot(at - bridge.From, side);
            Vector2 Position() { var (x, z) = SiteFrame.FromUnity(camera.transform.position); return new Vector2(x, z); }
            void Place(Vector2 at, Vector2 facing) => camera.FrameEye(SiteFrame.ToUnity(at.x, camera.GroundY(at.x, at.y) + EyeHeight, at.y), 0f, Mathf.Atan2(-facing.x, -facing.y));
            // Both ends (the ring's first corner and the one halfway round) must lie within 1 cm of the rail line; the absolute value lets the rail on
            // either side match, so exactly two hits are expected.
            bool IsRail(Obstacle obstacle) =>
                Mathf.Abs(Mathf.Abs(Across(obstacle.Ring[0])) - rail) < 0.01f &&
                Mathf.Abs(Mathf.Abs(Across(obstacle.Ring[obstacle.Ring.Length / 2])) - rail) < 0.01f;

            int obstacles = camera.Obstacles.Count(IsRail);
            Check(obstacles == 2,
                $"the eye-level camera has both footbridge rails as obstacles " +
                $"({obstacles}, of {camera.Obstacles.Count} obstacles)");

            // Walk into a rail at 45 degrees, from the right, from the left and sprinting: the closest
            // the eye gets to the bridge's axis must stay outside the rail, and the walk must slide.
            foreach (var (direction, sprint) in new[] { (1f, false), (-1f, false), (1f, true) })
            {
                string name = (direction > 0f ? "right" : "left") + (sprint ? " (sprinting)" : "");
                // Start a third of the way along and outside the bridge edge on the chosen side,
                // ClickRiseRatio beyond it.
                var start = bridge.From + axis * (length / 3f) + side * direction * (bridge.Width / 2f + ClickRiseRatio);
                // Axis and side are unit and perpendicular, so equal parts give a heading 45
                // degrees between straight along the bridge and straight at its axis.
                Place(start, (axis - side * direction).normalized);
                yield return Frames(5);

                var track = new CameraTrack(camera);
                float closest = float.MaxValue;
                bool inside = false;
                InputSystem.QueueStateEvent(keyboard,
                    sprint ? new KeyboardState(Key.W, Key.LeftShift) : new KeyboardState(Key.W));
                // Sprint holds for 1 s of real time, a walk for 2 s.
                float until = Time.realtimeSinceStartup + (sprint ? 1f : 2f);
                while (Time.realtimeSinceStartup < until)
                {
                    yield return null;
                    track.Sample();
                    var at = Position();
                    float along = Along(at);
                    // Frames within 0.1 m of either end are ignored, so standing beyond the
                    // bridge's ends cannot count as inside the rails.
                    if (along > 0.1f && along < length - 0.1f)
                    {
                        // Multiplying by direction makes the distance on the approach side
                        // positive for both sides, so closest is how near the eye came to the axis
                        // from that side.
                        closest = Mathf.Min(closest, Across(at) * direction);
                        inside |= Across(at) * direction < rail;
                    }
                }
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                yield return Frames(2);

                // Only the first, right-hand walking run is photographed; the heading
                // -side*direction points from the start side back toward the axis.
                if (direction > 0f && !sprint)
                {
                    camera.Frame(camera.Target, 3f, 0.04f, Heading(Vector3.zero, new Vector3(-side.x * direction, 0f, -side.y * direction)));
                    yield return Frames(3);
                    yield return Snapshot("eye-rail-contact");
                }

                // Slide is measured along the axis from the start, which sits at length/3.
                float slid = Along(Position()) - Along(start);
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "SelfTest: rail walk {0}: closest {1:0.00} m from the bridge's axis (rail at {2:0.00} m), slid {3:0.00} m along it; {4}.",
                    name, closest, rail, slid, track));
                // The eye must keep a 0.2 m margin outside the rail; with the rail at 0.95 m,
                // closest must exceed 1.15 m.
                Check(!inside && closest > rail + 0.2f,
                    string.Format("walking into the {0} rail stops outside it (closest {1:0.00} m from the axis; the rail is at {2:0.00} m)",
                        name, closest, rail));
                Check(slid > WallStartMeters,
                    string.Format("walking into the rail at 45° slides along it ({0:0.00} m)", slid));
                Check(track.Smooth, string.Format("the walk along the rail has no jumps ({0})", track));
            }

            // Walk across the bridge on its deck, pausing in the middle for a snapshot.
            Place(bridge.From - axis * WeatherHoldSeconds, axis);
            yield return Frames(5);

            var deckTrack = new CameraTrack(camera);
            // Eye height is taken against the walk surface, which covers the deck, while
            // aboveGround is taken against bootstrap.GroundY alone.
            var surface = DrawnGround.OnWalkSurfaces(bootstrap.GroundY);
            float lowest = float.MaxValue;
            float highest = float.MinValue;
            float aboveGround = 0f;
            float offAxis = 0f;
            int onDeck = 0;
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
            float deadline = Time.realtimeSinceStartup + 5f;
            bool paused = false;
            while (Time.realtimeSinceStartup < deadline)
            {
                yield return null;
                deckTrack.Sample();
                var at = Position();
                float along = Along(at);
                // Only frames at least 0.5 m from both ends and within the deck's half width count
                // as on the deck.
                if (along < 0.5f || along > length - 0.5f || Mathf.Abs(Across(at)) > bridge.Width / 2f)
                    continue;
                onDeck++;
                float eye = camera.transform.position.y - surface(at.x, at.y);
                lowest = Mathf.Min(lowest, eye);
                highest = Mathf.Max(highest, eye);
                offAxis = Mathf.Max(offAxis, Mathf.Abs(Across(at)));
                aboveGround = Mathf.Max(aboveGround, camera.transform.position.y - bootstrap.GroundY(at.x, at.y));
                // Pause just once, on the first deck frame past a third of the length.
                if (paused || !(along > length / 3f))
                    continue;
                paused = true;
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                float pausedAt = Time.realtimeSinceStartup;
                yield return Snapshot("eye-deck-middle");
                // The deadline moves forward by the time the snapshot took, so the walk still gets
                // its full 5 s of movement.
                deadline += Time.realtimeSinceStartup - pausedAt;
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
            }
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return Frames(2);

            float ended = Along(Position());
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "SelfTest: deck walk: {0} frames on the deck; eye {1:0.00}–{2:0.00} m above the deck, up to {3:0.00} m above the ground under it; at most {4:0.00} m off the axis; ended {5:0.00} m along ({6:0.00} m long); {7}.",
                onDeck, lowest, highest, aboveGround, offAxis, ended, length, deckTrack));
            // Ending beyond length means the camera reached past the far end; more than 20 deck
            // frames shows it walked over the deck itself.
            Check(onDeck > 20 && ended > length,
                string.Format("the walk crosses the bridge on its deck ({0} frames on the deck, ended {1:0.00} m along a {2:0.00} m bridge)",
                    onDeck, ended, length));
            // The eye must stay between 1.4 m and 1.65 m above the deck, a band around 1.5 m.
            Check(lowest > 1.4f && highest < 1.65f,
                string.Format("on the deck the eye is 1.5 m above the deck ({0:0.00}–{1:0.00} m)", lowest, highest));
            Check(deckTrack.Smooth, string.Format("the walk over the bridge has no jumps ({0})", deckTrack));
        }
    }
}
