/*
 * Provides a UI Toolkit element that draws one named action icon as its background image. It asks
 * IconSet for a bitmap matched to its current physical pixel width, and redraws whenever the name,
 * the gray state or the laid-out size changes. Each redraw raises Changed so that listeners can
 * react.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// An action icon picked by name, redrawn through IconSet at the element's pixel width.
    public sealed class ActionIcon : VisualElement
    {
        /// The action icon names.
        public static readonly string[] Names =
        {
            "collect", "fertilize", "raze", "fence-around", "fence-line", "delete", "shoo",
            "move", "follow", "deselect", "brush", "revolver"
        };

        public const int Size = 32;

        string icon;
        bool gray;
        float pixels;
        public event Action<ActionIcon> Changed;

        /// <summary>
        /// Show runs here before any layout has happened, so the first image is requested at a
        /// pixel width of 0. The GeometryChangedEvent that follows supplies the real width.
        /// </summary>
        public ActionIcon(string icon)
        {
            this.icon = icon;
            AddToClassList("verb-icon");
            // Pointer events pass through this icon to whatever element lies beneath it.
            pickingMode = PickingMode.Ignore;
            Show();
            RegisterCallback<GeometryChangedEvent>(Resized);
        }

        /// Set the icon by name.
        public string Icon
        {
            get => icon;
            // The equality check skips a redraw, and the Changed event, when the same name is
            // assigned again.
            set { if (icon != value) { icon = value; Show(); } }
        }

        public bool Gray
        {
            get => gray;
            set { if (gray != value) { gray = value; Show(); } }
        }

        public float Pixels => pixels;

        void Resized(GeometryChangedEvent e)
        {
            // Before the element is attached to a panel there is no scale, so it falls back to 1.
            float Ppp = panel?.scaledPixelsPerPoint ?? 1f;
            // For example, a width of 24 points at a scale of 1.5 gives 36 physical pixels.
            float P = Mathf.Round(e.newRect.width * Ppp);
            if (Mathf.Approximately(P, pixels)) return;
            pixels = P;
            Show();
        }

        void Show()
        {
            style.backgroundImage = IconSet.Action(icon, gray, pixels);
            Changed?.Invoke(this);
        }
    }
}
