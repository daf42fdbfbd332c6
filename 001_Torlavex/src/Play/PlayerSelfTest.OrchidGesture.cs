/*
 * Drives a scripted drag for the player's self-test, either as one finger's touch events or as
 * left-button mouse state events, along straight segments from a start point through optional
 * waypoints to an end point. Both branches keep the same order: an optional clip before the press,
 * the press, two frames, a clip while held, one queued move per step with the caller's callback
 * and a clip, then the release. A latch appended to the caller's callback records whether the
 * session ever reported an owned hold during the moves. That result is logged with the
 * controller's orchid status, and then the method waits, bounded in real time, for pending
 * placements to drain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;
namespace Torlavex.Play
{
    /// <summary>
    /// Runs the player's own controls against a live world: look, keys, the same <c>command</c>
    /// envelopes the Claude pane posts (refresh, a photo, an edit), and a couple of browser-
    /// interface bugs that only show up in use. The player's version of the iOS app's
    /// browser-interface self-test, and like it the place for new gesture checks, so a
    /// change to the input path ships with a check for it.
    ///
    /// It writes what it finds to <c>player/self-test.log</c> and, when the player editing
    /// tool is up, a full-size corroboration to <c>player/editing/self-test.png</c>, and
    /// hands both to the builder: the log there, the shot as a picture in the session.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // A short travel with pauses either side, so each stage reads as its own event
        // in a capture instead of one drag.
        /// <summary>
        /// An orchid needs its base pressed, a touch drag can start a frame before the screen
        /// reads as down, and the input system reports position from the stroke's first event:
        /// the growth lands where the stroke began, not where the reading first says so.
        /// </summary>
        private IEnumerator OrchidGesture(bool touch, Vector2 from, Vector2 to, int steps = 10,
            Action<int> during = null,
            Func<Vector2?, bool, int, IEnumerator> clip = null, Vector2[] via = null)
        {
            int idSteps = steps;
            var controller = bootstrap.Controller;
            // The whole route, every pair of points joined straight: a corner is the same turn
            // of a stroke whether it is one gesture or several.
            var path = new List<Vector2> { from };
            if (via != null) path.AddRange(via);
            path.Add(to);
            // Each segment gets idSteps moves, so two via points with the default 10 give 30
            // moves. A steps of zero or less leaves both loops empty, and the drag goes straight
            // from press to release.
            int idStepsTotal = idSteps * (path.Count - 1);
            bool ownedHeld = false;
            // Combining onto a null during yields just this latch, so during is never null from
            // here on. Once ownedHeld is set, no later step clears it.
            during += step => { if (controller.OrchidHoldNow is { Pressed: true }) ownedHeld = true; };
            if (touch)
            {
                // The touches, not the mouse: a drag the mouse path makes passes in every mode
                // and proves nothing, and the orchid verdict is the drag's own two-line readback.
                // Place needs the grab's own stroke.
                int fingerId = NextInterfaceTouch();
                // The clip is given the pointer position, whether the pointer is down, and a
                // count. The flag is false here because the press has not been sent yet.
                if (clip != null) yield return clip(from, false, 3);
                yield return TouchEvent(fingerId, from, TouchPhase.Began);
                yield return Frames(2);
                if (clip != null) yield return clip(from, true, 3);
                int at = 1;
                while (at <= idStepsTotal)
                {
                    // Step at lies in segment (at-1)/idSteps at fraction ((at-1)%idSteps)/idSteps,
                    // so each segment's first move sits on its start point and no move lands on
                    // to. For example, from (0,0) to (100,0) with 10 steps moves through
                    // x=0,10,...,90, and only the Ended event supplies x=100.
                    var eased = path[(at - 1) / idSteps]
                        + (path[(at - 1) / idSteps + 1] - path[(at - 1) / idSteps]) * ((float)((at - 1) % idSteps) / idSteps);
                    yield return TouchEvent(fingerId, eased, TouchPhase.Moved);
                    yield return Frames(1);
                    // The callback runs after a frame has passed for this move, so the latch
                    // samples the session once per step.
                    during?.Invoke(at);
                    if (clip != null) yield return clip(eased, true, 1);
                    at++;
                }
                if (clip != null) yield return clip(to, true, 2);
                yield return TouchEvent(fingerId, to, TouchPhase.Ended);
            }
            else
            {
                // This mirrors the touch branch. The pointer is first moved to from with no button
                // down, and every later state holds the left button until the release.
                yield return MoveMouse(from);
                if (clip != null) yield return clip(from, false, 3);
                InputSystem.QueueStateEvent(mouse, new MouseState { position = from }.WithButton(MouseButton.Left, true), -1);
                yield return Frames(2);
                if (clip != null) yield return clip(from, true, 3);
                int at = 1;
                while (at <= idStepsTotal)
                {
                    var eased = path[(at - 1) / idSteps]
                        + (path[(at - 1) / idSteps + 1] - path[(at - 1) / idSteps]) * ((float)((at - 1) % idSteps) / idSteps);
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = eased }.WithButton(MouseButton.Left, true), -1);
                    yield return Frames(1);
                    during?.Invoke(at);
                    if (clip != null) yield return clip(eased, true, 1);
                    at++;
                }
                if (clip != null) yield return clip(to, true, 2);
                // A state with no button set is the release.
                InputSystem.QueueStateEvent(mouse, new MouseState { position = to }, -1);
            }
            // These frames let the release be handled before the status is read for the log.
            yield return Frames(3);
            if (clip != null) yield return clip(to, false, 8);
            Debug.Log($"SelfTest: orchid place: a gesture from {from} to {to}: {(ownedHeld ? "held a host" : "held nothing")}, then \"{controller.OrchidStatus(touch)}\"");
            // An attached orchid's placement does not land until its floret spring has drawn it in.
            float settled = Time.realtimeSinceStartup + 15f;
            while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < settled)
                yield return null;
            yield return Frames(4);
        }
    }
}
