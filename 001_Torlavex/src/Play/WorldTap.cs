/*
 * Finds open ground on screen and simulates a visitor's press there. OpenFieldPoint searches
 * outward from a screen point for a spot with no interface over it and a field cell under it. Tap
 * takes such a window position and delivers a pointer down and up to the UI Toolkit panel. It then
 * clicks the world only when the site's interface reports nothing at that point.
 */
using Torlavex;
using Torlavex.Live;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    internal static class WorldTap
    {
        /// <summary>
        /// A screen point near the middle that is open ground: the middle
        /// itself, then rings of eight points around it, each one kept only
        /// when it lies on the screen and in the camera's view, has no
        /// interface over it and has a field cell under it.
        /// </summary>
        internal static Vector2? OpenFieldPoint(SiteBootstrap bootstrap, Vector2 middle)
        {
            Camera eye = bootstrap.CameraController.GetComponent<Camera>();
            // Ring 0 is the middle alone, and each later ring tries eight points 45 degrees apart,
            // so the first hit is the nearest ring. Offsets are ring × 6% of the screen's width
            // and height: on 1920×1080, ring 1 straight right is 115.2 pixels out, and ring 8
            // reaches 48% of each size.
            for (int ring = 0; ring <= 8; ring++)
                for (int north = 0; north < (ring == 0 ? 1 : 8); north++)
                {
                    float round = north * Mathf.PI / 4;
                    Vector2 candidate = middle
                        + new Vector2(Mathf.Cos(round) * UnityEngine.Screen.width,
                            Mathf.Sin(round) * UnityEngine.Screen.height) * (ring * 0.06f);
                    // The bounds check and the interface check use the candidate itself, while the
                    // camera's pixel rectangle and the field cell lookup use the converted point.
                    Vector2 ray = FixedCanvas.Pointer(candidate);
                    if (candidate.x < 0 || candidate.y < 0 || candidate.x >= UnityEngine.Screen.width
                        || candidate.y >= UnityEngine.Screen.height)
                    {
                        continue;
                    }
                    if (eye.pixelRect.Contains(ray) && !bootstrap.Interface.InterfaceAt(candidate)
                        && bootstrap.Controller.CellAt(ray) != null)
                    {
                        return candidate;
                    }
                }
            // Null means all 65 candidates failed.
            return null;
        }

        /// <summary>
        /// One press where a visitor puts his finger: the panel receives a
        /// pointer down and up where it lands, and when no interface lies
        /// under it the world is clicked there too.
        /// </summary>
        /// <param name="bootstrap">The running site, which lays the panel out.</param>
        /// <param name="window">Where his finger is, from the window's corner.</param>
        /// <returns>
        /// Whether the press went to the world rather than the interface.
        /// </returns>
        internal static bool Tap(SiteBootstrap bootstrap, Vector2 window)
        {
            IPanel panel = bootstrap.Interface.InterfaceRoot.panel;
            // The vertical axis is flipped against the screen height before conversion to panel
            // space: at a height of 1080, window y 100 becomes 980.
            Vector2 panelPosition = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(window.x, UnityEngine.Screen.height - window.y));
            VisualElement picked = panel.Pick(panelPosition);
            // With nothing picked, the press goes to the panel's root, so the down and up events
            // always have a receiver, and both land at the same local point.
            VisualElement receiver = picked ?? panel.visualTree;
            Vector2 local = receiver.WorldToLocal(panelPosition);
            InterfaceClick.Pointer(receiver, EventType.MouseDown, local);
            InterfaceClick.Pointer(receiver, EventType.MouseUp, local);
            // Whether the world is clicked depends on InterfaceAt, not on what the panel picked,
            // so the panel gets the press either way.
            bool onInterface = bootstrap.Interface.InterfaceAt(window);
            UnityEngine.Debug.Log($"World tap: at window {window}, panel {panelPosition}: the panel picks "
                + (picked == null ? "nothing (the press goes to its root)" : picked.GetType().Name + "#" + picked.name)
                + $"; InterfaceAt {onInterface}"
                + (onInterface ? ", so the field gets no click" : ", so the field clicks there"));
            if (!onInterface)
                bootstrap.Controller.ClickWorldForTest(window);
            return !onInterface;
        }
    }
}
