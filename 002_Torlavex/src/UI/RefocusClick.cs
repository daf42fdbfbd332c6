/*
 * Ignores the click that brings an unfocused game window back to the front. On load it hooks the
 * Input System event stream and the application focus signal, and both feed one shared filter.
 * When focus returns, the filter is told whether a button was already held, judged by the device
 * state and, on macOS, by the system's own button state. Each later mouse event that carries
 * button state asks the filter whether to ignore it. While it says yes, every button value in the
 * event is written back as zero.
 */
using System;
using System.Runtime.InteropServices;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace Torlavex.UI
{
    // A click that only brings an unfocused game back to the front is ignored: mouse button
    // presses and releases are rewritten to "not pressed" until that press is released.
    public static class RefocusClick
    {
        /// <summary>
        /// The one filter shared by both handlers; its state links what OnFocusChanged reports to
        /// what OnEvent rewrites.
        /// </summary>
        static readonly RefocusClickFilter filter = new RefocusClickFilter();
        static bool installed;

        // Whether the system reports a mouse button as held; tests can replace it.
        public static Func<bool> SystemButtonHeld = MacButtonHeld;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            // installed stops a second subscription, which would run each handler twice per event;
            // with FieldHooks.TouchOnly set nothing is hooked.
            if (installed || FieldHooks.TouchOnly) return;
            installed = true;
            InputSystem.onEvent += OnEvent;
            Application.focusChanged += OnFocusChanged;
        }

        public static bool Ignoring => filter.Ignoring;

        static void OnFocusChanged(bool focused)
        {
            // Both checks return before the filter hears of the change, so it keeps whatever state
            // it had.
            if (SharedScreen.IgnoreFocus || FieldHooks.TouchOnly) return;
            var held = false;
            // On losing focus held stays false, so the filter hears of the loss with no button
            // down.
            if (focused)
            {
                // Already down before the window came back: the system state is checked as well
                // as the device state read right now.
                var mouse = Mouse.current;
                // The system is asked first, so the answer stands even with no current mouse;
                // OR-ing keeps a press from either source.
                held = SystemButtonHeld();
                if (mouse != null)
                    foreach (var button in ButtonList(mouse))
                        held |= button.isPressed;
            }
            // Real time since startup is used, so a paused or slowed game does not change the
            // filter's timing.
            filter.FocusChanged(focused, held, Time.realtimeSinceStartupAsDouble);
            if (focused && held)
                Debug.Log("Focus returned with a mouse button down: the game ignores it until release.");
        }

        static void OnEvent(InputEventPtr inputEvent, InputDevice device)
        {
            if (FieldHooks.TouchOnly || !(device is Mouse mouse)) return;
            // Only full and delta state events carry control values; every other event type passes
            // untouched.
            if (!inputEvent.IsA<StateEvent>() && !inputEvent.IsA<DeltaStateEvent>()) return;
            var anyButtons = false;
            var pressed = false;
            foreach (var button in ButtonList(mouse))
            {
                // This is false when the event holds no state for this button, as in a delta event
                // covering other controls, and such buttons are skipped.
                if (!button.ReadValueFromEvent(inputEvent, out float value)) continue;
                anyButtons = true;
                // A button counts as pressed at or above its own press point.
                pressed |= value >= button.pressPointOrDefault;
            }
            // Events without button state are left alone.
            if (!anyButtons) return;
            var wasIgnoring = filter.Ignoring;
            // While ignoring, an event without a press still asks the platform whether a button is held.
            if (wasIgnoring && !pressed) pressed = SystemButtonHeld();
            // A false answer lets the event through unchanged.
            if (!filter.Ignore(pressed, Time.realtimeSinceStartupAsDouble))
            {
                if (wasIgnoring) Debug.Log("Refocusing click released: mouse buttons work again.");
                return;
            }
            if (!wasIgnoring) Debug.Log("Ignoring the refocusing click.");
            // Only buttons present in the event are rewritten; 0 is below every press point, so
            // the game reads them all as released.
            foreach (var button in ButtonList(mouse))
                if (button.ReadValueFromEvent(inputEvent, out float _))
                    button.WriteValueIntoEvent(0f, inputEvent);
        }

        static ButtonControl[] buttons;
        static Mouse listedMouse;
        /// <summary>
        /// The array is rebuilt only when a different Mouse arrives, so the per-event path
        /// allocates nothing.
        /// </summary>
        static ButtonControl[] ButtonList(Mouse mouse)
        {
            if (mouse != listedMouse)
            {
                listedMouse = mouse;
                buttons = new[]
                {
                    mouse.leftButton, mouse.rightButton, mouse.middleButton,
                    mouse.forwardButton, mouse.backButton
                };
            }
            return buttons;
        }

        // 0 left, 1 right, 2 middle. If CoreGraphics cannot be called, it is not asked again.
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool CGEventSourceButtonState(int stateId, uint button);
        static bool macUnavailable;

        static bool MacButtonHeld()
        {
            // Off macOS, and for good after one failed native call, the answer is always false.
            if (macUnavailable || Application.platform != RuntimePlatform.OSXEditor
                               && Application.platform != RuntimePlatform.OSXPlayer)
                return false;
            try
            {
                const uint hidSystemState = 1; // kCGEventSourceStateHIDSystemState
                // Only buttons 0 to 2 are asked; forward and back are not.
                for (uint button = 0; button < 3; button++)
                    if (CGEventSourceButtonState((int)hidSystemState, button)) return true;
                return false;
            }
            catch (Exception exception) when (
                exception is DllNotFoundException or EntryPointNotFoundException)
            {
                // Set before logging, so the warning prints once.
                macUnavailable = true;
                Debug.LogWarning(
                    "Cannot read the macOS mouse buttons (" + exception.Message + "); "
                    + "the refocusing click uses the Input System only.");
                return false;
            }
        }
    }
}
