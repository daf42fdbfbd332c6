/*
 * How a pressed control shows it is held, and how a held, stepping button lets go of its pointer.
 * Releasing ends the hold where the pointer was lifted; cancelling also clears the pressed look.
 * Once the capture is gone the lift that follows is not taken as a click.
 */
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public static class SteppedPress
    {
        /// <summary>Shows the control pressed, or not.</summary>
        public static void SetPressed(this VisualElement element, bool pressed) => element.EnableInClassList("pressed", pressed);

        public static void ReleaseStepped(this Button button, int pointerId)
        {
            if (button.HasPointerCapture(pointerId)) button.ReleasePointer(pointerId);
        }

        public static void CancelSteppedPointer(this Button button, int pointerId)
        {
            button.ReleaseStepped(pointerId);
            button.CancelSteppedPressGuards();
        }

        /// <summary>Clears the pressed look a press left.</summary>
        public static void CancelSteppedPressGuards(this Button button) => button.SetPressed(false);
    }
}
