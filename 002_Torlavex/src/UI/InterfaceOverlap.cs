/*
 * Walks a laid-out UI Toolkit tree for what a player sees and presses: shown words and controls
 * that take taps (Items), and reports the pairs of them that lie over one another (Find). Words
 * are measured as the band their glyphs take, not the label's box. What a cover (a dialog's
 * backdrop) hides, what is placed from the world, and the pouch's waiting row are left out.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>Finds shown words and controls that overlap one another.</summary>
    public static class InterfaceOverlap
    {
        /// <summary>How far, in points, two boxes may share an edge before it counts.</summary>
        const float Slack = 1f;

        /// <summary>A shown control or run of words, with the box it takes on screen.</summary>
        public sealed class Item
        {
            public VisualElement Element;
            public Rect Rect;
            public override string ToString() => Describe(Element) + " " + Rect;
        }

        /// <summary>Two items that lie over one another.</summary>
        public sealed class Problem
        {
            public Item A, B;
            public override string ToString()
            {
                Rect a = A.Rect, b = B.Rect;
                float w = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin), h = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
                return $"{Describe(A.Element)} {a} overlaps {Describe(B.Element)} {b} by {w:0.#}×{h:0.#}";
            }
        }

        /// <summary>Every shown item under the root, in drawing order; none before the last shown
        /// cover unless it holds or is held by that cover.</summary>
        public static List<Item> Items(VisualElement root)
        {
            var items = new List<Item>();
            if (root?.panel == null) return items;
            Rect screen = root.worldBound;
            VisualElement cover = null;
            root.Query<VisualElement>().ForEach(e =>
            {
                if (!InterfaceOverflow.IsVisible(e) || IsUnplaced(e) || InBackRow(e)) return;
                if (IsCover(e) && e.worldBound.width > 0f)
                {
                    cover = e;
                    items.RemoveAll(i => !i.Element.Contains(e) && !e.Contains(i.Element));
                }
                bool words = e is TextElement t && !(e is Button) && !string.IsNullOrWhiteSpace(t.text);
                if (!words && !TakesTaps(e)) return;
                Rect r = InterfaceOverflow.ShownPart(e, words ? Words((TextElement)e) : e.worldBound, screen);
                if (r.width > 0.5f && r.height > 0.5f) items.Add(new Item { Element = e, Rect = r });
            });
            return items;
        }

        /// <summary>Every pair of items that share more than the slack on both axes, leaving out
        /// an item and what it holds, and what is placed on its parent's contents.</summary>
        public static List<Problem> Find(VisualElement root)
        {
            var items = Items(root);
            var problems = new List<Problem>();
            for (int i = 0; i < items.Count; i++)
                for (int j = i + 1; j < items.Count; j++)
                {
                    Item a = items[i], b = items[j];
                    if (a.Element.Contains(b.Element) || b.Element.Contains(a.Element)
                        || OnParentOf(a.Element, b.Element) || OnParentOf(b.Element, a.Element)) continue;
                    if (Depth(a.Rect, b.Rect, out _) > Slack) problems.Add(new Problem { A = a, B = b });
                }
            return problems;
        }

        /// <summary>The band the words take inside the label, after its alignment, in world
        /// coordinates.</summary>
        public static Rect Words(TextElement text)
        {
            Rect box = text.contentRect;
            var style = text.resolvedStyle;
            bool wraps = style.whiteSpace == WhiteSpace.Normal || style.whiteSpace == WhiteSpace.PreWrap;
            Vector2 size = text.MeasureTextSize(text.text ?? "", wraps ? box.width : 0f,
                wraps ? VisualElement.MeasureMode.Exactly : VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined);
            if (wraps) size.x = Mathf.Min(size.x, box.width);
            // TextAnchor runs upper, middle, lower rows of left, centre, right.
            int align = (int)style.unityTextAlign;
            float x = box.x + (box.width - size.x) * (align % 3) / 2f;
            float y = box.y + (box.height - size.y) * (align / 3) / 2f;
            return text.LocalToWorld(new Rect(x, y, size.x, size.y));
        }

        /// <summary>Null when a tap where the strip lies over the target still reaches the target,
        /// or they share no more than the rise; else why the target is not reached there.</summary>
        public static string ReachRefusal(VisualElement target, Rect targetRect, VisualElement strip, Rect stripRect, float rise)
        {
            if (Depth(targetRect, stripRect, out Rect shared) <= rise) return null;
            var under = target.panel?.Pick(shared.center);
            if (under != null && (under == target || target.Contains(under))) return null;
            return $"{(under == null ? "nothing" : Describe(under))} takes a tap at {shared.center}, where {Describe(strip)} lies {shared.width:0.#}×{shared.height:0.#} pt over it";
        }

        /// <summary>Whether the element takes taps: a control, or an element marked pickable.</summary>
        public static bool TakesTaps(VisualElement e)
            => e is Button || e is Toggle || e is TextField || e is Slider || e is SliderInt || e is DropdownField
               || e.ClassListContains("pickable");

        /// <summary>Whether the element is placed from the world (the job bars and their notes)
        /// rather than by layout.</summary>
        public static bool IsUnplaced(VisualElement e) => Up(e).Any(a => a.ClassListContains("job-bars"));

        /// <summary>Whether the element is a dialog's backdrop, which hides what is drawn before it.</summary>
        public static bool IsCover(VisualElement e)
            => e.GetClasses().Any(c => c.StartsWith("backdrop") && c != "backdrop-none");

        /// <summary>Whether the element lies in the pouch's waiting row, drawn behind the front one.</summary>
        public static bool InBackRow(VisualElement e) => Up(e).Any(a => a.ClassListContains(PouchRows.BackClass));

        /// <summary>Whether the element is a control in a bar, smaller than a touch target.</summary>
        public static bool InBarSmall(VisualElement e)
        {
            if (!TakesTaps(e) || !Up(e).Any(a => a.GetClasses().Any(c => c == "topbar" || c.EndsWith("-bar")))) return false;
            float touch = SizeRules.Now.Touch;
            return e.worldBound.width < touch || e.worldBound.height < touch;
        }

        /// <summary>A short path naming the element and its nearest parent with a class.</summary>
        public static string Describe(VisualElement e) => InterfaceOverflow.Describe(e);

        // An element placed on its parent's contents ("on-parent") may lie over them.
        static bool OnParentOf(VisualElement a, VisualElement b)
            => Up(a).Any(e => e.ClassListContains("on-parent") && e.parent != null && e.parent.Contains(b));

        static IEnumerable<VisualElement> Up(VisualElement e)
        {
            for (; e != null; e = e.parent) yield return e;
        }

        // The smaller of the two depths the boxes share, and the shared box.
        static float Depth(Rect a, Rect b, out Rect shared)
        {
            shared = Rect.MinMaxRect(Mathf.Max(a.xMin, b.xMin), Mathf.Max(a.yMin, b.yMin), Mathf.Min(a.xMax, b.xMax), Mathf.Min(a.yMax, b.yMax));
            return Mathf.Min(shared.width, shared.height);
        }
    }
}
