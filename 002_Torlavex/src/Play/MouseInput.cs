/*
 * The mouse the site reads: the current mouse device, or null on a device without one.
 */
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
    public static class MouseInput
    {
        public static Mouse Current => Mouse.current;
    }
}
