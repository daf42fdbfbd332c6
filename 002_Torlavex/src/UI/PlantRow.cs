/*
 * A row of round buttons a pitch apart, dressed as a plant: each disc wears two leaves from the
 * plant art (UI/PlantArt), the gap pictures cycling from the row's first gap through at most
 * maxLeaves of them, and the row ends in a plant end on each side. Skipped buttons are hidden and
 * the rest close up, so the first shown button always stands at the row's left.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed class PlantRow : VisualElement
    {
        /// <summary>The gap pictures of the plant art, in the order a row cycles them.</summary>
        public static readonly int[] Gaps = { 0, 1, 2, 3, 4 };

        readonly float diameter, pitch;
        readonly int firstGap, maxLeaves;
        readonly List<RoundButton> buttons = new List<RoundButton>();
        readonly HashSet<RoundButton> skipped = new HashSet<RoundButton>();
        readonly VisualElement endLeft, endRight;
        bool leavesShown = true;

        public PlantRow(string name, float diameter, float pitch, int firstGap = 0, int maxLeaves = int.MaxValue)
        {
            this.name = name;
            this.diameter = diameter;
            this.pitch = pitch;
            this.firstGap = firstGap;
            this.maxLeaves = Mathf.Max(1, maxLeaves);
            AddToClassList("plant-row");
            style.position = Position.Absolute;
            pickingMode = PickingMode.Ignore;
            endLeft = End("end-left", "plant-end-left");
            endRight = End("end-right", "plant-end-right");
        }

        /// <summary>The row's buttons in order, skipped ones included.</summary>
        public List<RoundButton> Buttons => buttons;

        public int Count => buttons.Count;

        /// <summary>Adds a button at the row's end and lays the row again.</summary>
        public RoundButton AddButton(RoundButton button)
        {
            buttons.Add(button);
            button.style.position = Position.Absolute;
            Insert(IndexOf(endRight), button);
            Lay();
            return button;
        }

        /// <summary>A disc of the row's size wearing the icon.</summary>
        public RoundButton AddButton(string name, VisualElement icon)
        {
            var button = new RoundButton(name, diameter);
            button.SetIcon(icon, 24f);
            return AddButton(button);
        }

        /// <summary>Hides a button (or shows it again); the shown ones close up.</summary>
        public void Skip(RoundButton button, bool skip)
        {
            if (skip) skipped.Add(button); else skipped.Remove(button);
            button.style.display = skip ? DisplayStyle.None : DisplayStyle.Flex;
            Lay();
        }

        /// <summary>Shows or hides every disc's leaves and the row's ends.</summary>
        public void ShowLeaves(bool show)
        {
            leavesShown = show;
            foreach (var button in buttons) button.ShowLeaves(show);
            endLeft.style.display = endRight.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>Places the shown buttons a pitch apart from the left, gives each its
        /// leaves, and puts the ends at the row's two edges.</summary>
        void Lay()
        {
            int shown = 0;
            float touch = diameter;
            foreach (var button in buttons)
            {
                if (skipped.Contains(button)) continue;
                int gap = Gaps[(firstGap + shown) % Mathf.Min(maxLeaves, Gaps.Length)];
                button.style.left = shown * pitch;
                button.style.top = 0f;
                button.SetLeaves(Art("front-" + gap + "-l"), Art("front-" + gap + "-r"), pitch);
                button.ShowLeaves(leavesShown);
                touch = Mathf.Max(touch, button.Touch);
                shown++;
            }
            float width = shown == 0 ? 0f : (shown - 1) * pitch + touch;
            style.width = width;
            style.height = touch;
            // The ends stand inside the row's box, at its two edges.
            Place(endLeft, 0f, touch);
            Place(endRight, Mathf.Max(0f, width - pitch * 0.25f), touch);
        }

        VisualElement End(string picture, string side)
        {
            var end = new VisualElement { pickingMode = PickingMode.Ignore };
            end.AddToClassList("plant-end");
            end.AddToClassList(side);
            end.style.position = Position.Absolute;
            if (Art(picture) is { } art) end.style.backgroundImage = new StyleBackground(art);
            Add(end);
            return end;
        }

        void Place(VisualElement end, float left, float height)
        {
            end.style.left = left;
            end.style.top = 0f;
            end.style.width = pitch * 0.25f;
            end.style.height = height;
        }

        static Texture2D Art(string picture) => Resources.Load<Texture2D>("UI/PlantArt/" + picture);
    }
}
