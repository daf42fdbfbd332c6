/*
 * Reads touchscreen contacts in two ways. Pressed and Read poll Touchscreen.current each frame and
 * give only id and position. ReadEvents uses Enhanced Touch once EnableEvents has run, adding
 * start time, lift time and start position. EventTime gives the time of the last recorded input
 * update, for comparing with those timestamps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem.LowLevel;

namespace Torlavex.Touch {
    /// <summary>
    /// Timing fields and DownPosition are null for polled reads; LiftedAt is set only for ended or
    /// canceled contacts.
    /// </summary>
    public readonly struct TouchPoint {
        public readonly int Id;
        public readonly Vector2 Position;
        public readonly float? DownAt;
        public readonly float? LiftedAt;
        public readonly Vector2? DownPosition;

        public TouchPoint(int id, Vector2 position, float? downAt = null, float? liftedAt = null,
                          Vector2? downPosition = null) {
            Id = id;
            Position = position;
            DownAt = downAt;
            LiftedAt = liftedAt;
            DownPosition = downPosition;
        }

        public bool Lifted => LiftedAt != null;
    }

    public static class TouchReader {
        /// <summary>
        /// Runs at play start so that, if statics survive between sessions, the handler is unhooked
        /// and the clock cleared.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetEventClock() {
            if (eventsEnabled) InputSystem.onAfterUpdate -= NoteInputUpdate;
            eventsEnabled = false;
            inputUpdatedAt = -1;
        }

        private static bool eventsEnabled;

        /// <summary>
        /// True when a touch began this frame at a position blocked returns false for; blocked sees
        /// only newly pressed touches, and the scan stops at the first accepted one.
        /// </summary>
        public static bool Pressed(Func<Vector2, bool> blocked) {
            var screen = Touchscreen.current;
            if (screen == null) return false;
            foreach (TouchControl touch in screen.touches) {
                if (touch.press.wasPressedThisFrame
                    && !blocked(touch.position.ReadValue()))
                    return true;
            }
            return false;
        }

        public static List<TouchPoint> Read() {
            var points = new List<TouchPoint>();
            var screen = Touchscreen.current;
            if (screen == null) return points;
            foreach (TouchControl touch in screen.touches) {
                if (!touch.press.isPressed) continue;
                points.Add(new TouchPoint(
                    touch.touchId.ReadValue(), touch.position.ReadValue()));
            }
            return points;
        }

        public static void EnableEvents() {
            EnhancedTouchSupport.Enable();
            // The flag keeps the update handler from being added twice on repeated calls.
            if (eventsEnabled) return;
            eventsEnabled = true;
            InputSystem.onAfterUpdate += NoteInputUpdate;
        }

        private static void NoteInputUpdate() {
            var type = InputState.currentUpdateType;
            // Editor and before-render updates are ignored, so only dynamic, fixed or manual
            // updates set the clock.
            if (type == InputUpdateType.Editor || type == InputUpdateType.BeforeRender) return;
            inputUpdatedAt = InputState.currentTime;
        }

        private static double inputUpdatedAt = -1;

        public static float EventTime {
            // Until an update is recorded, the -1 sentinel falls back to the current input time.
            get { return (float)(inputUpdatedAt >= 0 ? inputUpdatedAt : InputState.currentTime); }
        }

        public static List<TouchPoint> ReadEvents() {
            var points = new List<TouchPoint>();
            foreach (var t in UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches) {
                var finger = t.finger;
                var latest = finger?.lastTouch ?? default;
                // The finger's last touch is preferred when it has the same touch id, giving the
                // newest phase and position; a null finger yields default, which is not valid.
                var current = latest.valid && latest.touchId == t.touchId ? latest : t;
                var phase = current.phase;
                if (phase == UnityEngine.InputSystem.TouchPhase.None) continue;
                var lifted = phase == UnityEngine.InputSystem.TouchPhase.Ended
                    || phase == UnityEngine.InputSystem.TouchPhase.Canceled;
                points.Add(new TouchPoint(
                    current.touchId, current.screenPosition, (float)current.startTime,
                    lifted ? (float)current.time : (float?)null, current.startScreenPosition));
            }
            return points;
        }
    }
}
