/*
 * Scrolls an element into view through each enclosing ScrollView, then explains why it might still
 * not be seen. WhyNotShown runs its checks in order: the element has a panel, it lies inside the
 * panel, and it lies inside each ancestor scroll viewport. It then samples the nine Grid points of
 * the element's box and picks what lies under each point on its own panel and on the other given
 * panels. DrawsOver, DrawsAt and Draws decide whether a picked element really paints over it. Any
 * opacity under 0.05 on the element or any ancestor counts as drawing nothing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// Tells why an element that is in the layout may still not be seen.
    /// There are three ways: off the panel, outside a scroll view's view,
    /// or under another element that is drawn over it.
    public static class ShotListShows
    {
        /// Scroll the element into its scroll view, then into every scroll
        /// view above that one. Says which views moved and from where to
        /// where, or nothing when none moved.
        public static string ScrollIntoView(VisualElement element)
        {
            List<string> scrolled = new List<string>();
            ScrollView view = element.GetFirstAncestorOfType<ScrollView>();
            while (view != null)
            {
                Vector2 before = view.scrollOffset;
                view.ScrollTo(element);
                // Only moves longer than half a pixel are reported, because the squared length
                // must exceed 0.25; a shift of (0.3, 0.3) has a squared length of 0.18 and is left
                // out.
                if ((view.scrollOffset - before).sqrMagnitude > 0.25f)
                {
                    scrolled.Add(ShotRecord.ElementName(view) + " from " + Point(before) + " to " + Point(view.scrollOffset));
                }
                // The search starts at this view's parent, so the loop climbs outward, and each
                // outer view also scrolls toward the same element.
                view = view.GetFirstAncestorOfType<ScrollView>();
            }
            // The leading space lets callers append the result straight onto a sentence; with no
            // moves the result is empty.
            return scrolled.Count == 0 ? "" : " (scrolled " + string.Join(", ", scrolled) + ")";
        }

        /// What stops an element from being seen: off the panel, outside a
        /// scroll view's view, or covered by something drawn over it. Null
        /// when none of those happens.
        public static string WhyNotShown(VisualElement element, IEnumerable<IPanel> drawnOver)
        {
            // A null element also gets this answer.
            if (element?.panel == null)
            {
                return "it is on no panel";
            }
            Rect box = element.worldBound;
            Rect panel = element.panel.visualTree.worldBound;
            // Inside allows one pixel of slack, so rounding at the panel's edge is not reported as
            // being outside.
            if (!Inside(box, panel))
            {
                return "part of it is outside the panel: its box is " + Box(box) + ", the panel " + Box(panel);
            }
            // Every enclosing scroll view is checked, innermost first, against the box read above.
            // The first viewport that does not hold the box decides the message.
            for (ScrollView view = element.GetFirstAncestorOfType<ScrollView>(); view != null; view = view.GetFirstAncestorOfType<ScrollView>())
            {
                if (!Inside(box, view.contentViewport.worldBound))
                {
                    return "part of it is outside the view of its scroll view " + ShotRecord.ElementName(view) + ", after the scroll: its box is " + Box(box) + ", the view " + Box(view.contentViewport.worldBound) + ", scrolled to " + Point(view.scrollOffset);
                }
            }
            // Nine points over the box, not just the center: a label sitting
            // across only an edge or corner is missed by the center alone,
            // and "4 of its 9 points are covered" says how buried it is.
            List<IPanel> other = (drawnOver ?? System.Linq.Enumerable.Empty<IPanel>()).Where(p => p != null && p != element.panel).Distinct().ToList();
            // One list is reused for every pick, so it is cleared before each PickAll.
            int covered = 0;
            string first = null;
            List<VisualElement> overlap = new List<VisualElement>();
            foreach (Vector2 point in Grid(box))
            {
                overlap.Clear();
                element.panel.PickAll(point, overlap);
                // DrawsOver rejects the element itself, its ancestors and its descendants, so only
                // siblings painted later in some shared ancestor count. DrawsAt rejects
                // transparent or empty hits.
                VisualElement over = overlap.FirstOrDefault(e => DrawsOver(e, element) && DrawsAt(e, point));
                // On every other panel, anything below the root and its
                // direct children counts as over the element.
                foreach (IPanel p in other)
                {
                    // Once a point is covered on the element's own panel, the other panels are not
                    // picked for it.
                    if (over != null) break;
                    overlap.Clear();
                    p.PickAll(point, overlap);
                    // The root of the other panel and its direct children are skipped. Everything
                    // deeper that draws at the point counts, whatever its order.
                    over = overlap.FirstOrDefault(e => e != p.visualTree && e.hierarchy.parent != p.visualTree && DrawsAt(e, point));
                }
                if (over != null)
                {
                    covered++;
                    if (first == null) first = ShotRecord.ElementName(over);
                }
            }
            if (covered != 0)
            {
                // The named element is the cover of the first covered point in row order, starting
                // at the top-left third.
                return string.Format("{0} of its 9 points are covered, the first by {1}", covered, first);
            }
            return null;
        }

        /// Whether anything the element drew would appear at the point: drawn
        /// itself or by a shown child below it, in a hierarchy not too faint
        /// to matter. `holds` is whether a child counts; by default, whether
        /// its box contains the point.
        public static bool DrawsAt(VisualElement element, Vector2 point, System.Func<VisualElement, bool> holds = null)
        {
            // By default a child counts only if its box holds the point.
            holds ??= child => child.worldBound.Contains(point);
            bool visible(VisualElement at)
            {
                foreach (var child in at.hierarchy.Children())
                {
                    IResolvedStyle style = child.resolvedStyle;
                    // A child that is hidden, not displayed or nearly transparent is skipped
                    // together with everything below it.
                    if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden || style.opacity < 0.05f)
                    {
                        continue;
                    }
                    // This recurses: a child counts when it holds the point and either paints
                    // itself or has a shown descendant that does.
                    if (holds(child) && (Draws(child) || visible(child)))
                    {
                        return true;
                    }
                }
                return false;
            }
            if (!Draws(element) && !visible(element))
            {
                return false;
            }
            // Opacity below 0.05 on the element or on any ancestor hides whatever it or its
            // children draw.
            VisualElement faint = element;
            while (faint != null)
            {
                if (faint.resolvedStyle.opacity < 0.05f)
                {
                    return false;
                }
                faint = faint.hierarchy.parent;
            }
            return true;
        }

        /// Whether an element draws anything of its own: a background image,
        /// a filled background, text, an image, or a painter, in a hierarchy
        /// not too faint to matter.
        public static bool Draws(VisualElement element)
        {
            VisualElement faint = element;
            while (faint != null)
            {
                if (faint.resolvedStyle.opacity < 0.05f)
                {
                    return false;
                }
                faint = faint.hierarchy.parent;
            }
            IResolvedStyle style = element.resolvedStyle;
            Background image = style.backgroundImage;
            // A background counts when its colour has alpha above 0.05 or when any image source is
            // set.
            bool drawsBackground = style.backgroundColor.a > 0.05f
                || image.texture != null || image.sprite != null || image.renderTexture != null || image.vectorImage != null;
            if (drawsBackground)
            {
                return true;
            }
            // A text element with empty text draws nothing, unless it has a background.
            if (element is TextElement text)
            {
                return !string.IsNullOrEmpty(text.text);
            }
            if (element is Image picture)
            {
                return picture.image != null || picture.sprite != null || picture.vectorImage != null;
            }
            // Any other element draws only when a generateVisualContent callback is set.
            return element.generateVisualContent != null;
        }

        /// Whether `over` paints above `under`: false when either is missing
        /// or when one holds the other.
        public static bool DrawsOver(VisualElement over, VisualElement under)
        {
            if (over == null || under == null)
            {
                return false;
            }
            // The under element sits at index 0, followed by its parent and so on up to the root.
            List<VisualElement> underPath = new List<VisualElement>();
            for (VisualElement e = under; e != null; e = e.hierarchy.parent)
            {
                underPath.Add(e);
            }
            // `over`'s path up to the deepest common ancestor, and the child of
            // that ancestor on each side: those two children are the ones whose
            // positions in that ancestor's list decide who is on top.
            VisualElement overChild = null;
            for (VisualElement e = over; e != null; e = e.hierarchy.parent)
            {
                int at = underPath.IndexOf(e);
                if (at >= 0)
                {
                    // When at is 0, over's chain reaches under, so under holds over. When
                    // overChild is null, over itself lies on under's path, so over holds under.
                    // Neither case counts as drawing over.
                    if (at == 0 || overChild == null)
                    {
                        return false;
                    }
                    // Later children draw on top of earlier ones. For example, with the ancestor's
                    // children [A, B], over under B at index 1 and under under A at index 0, the
                    // result is true.
                    return e.hierarchy.IndexOf(overChild) > e.hierarchy.IndexOf(underPath[at - 1]);
                }
                overChild = e;
            }
            // No shared ancestor means the two are in separate trees, and this gives no order
            // between them.
            return false;
        }

        /// 1px of slack on every side of the clip.
        private const float Slack = 1f;

        /// <summary>
        /// Example: a box starting at x 99.5 with the clip starting at x 100 still counts as
        /// inside, since the bound is 99.
        /// </summary>
        public static bool Inside(Rect box, Rect clip)
        {
            return box.xMin >= clip.xMin - Slack && box.yMin >= clip.yMin - Slack
                && box.xMax <= clip.xMax + Slack && box.yMax <= clip.yMax + Slack;
        }

        /// Nine points at the centers of the box's thirds, row by row.
        public static IEnumerable<Vector2> Grid(Rect box)
        {
            for (int j = 0; j < 3; j++)
            {
                for (int i = 0; i < 3; i++)
                {
                    // Each point sits at 1/6, 3/6 and 5/6 of the box on each axis; a box from 0 to
                    // 60 gives x values of 10, 30 and 50.
                    yield return new Vector2(Mathf.Lerp(box.xMin, box.xMax, (2 * i + 1) / 6f),
                                             Mathf.Lerp(box.yMin, box.yMax, (2 * j + 1) / 6f));
                }
            }
        }

        private static string Box(Rect r)
        {
            return string.Format("{0:0},{1:0} to {2:0},{3:0}", r.xMin, r.yMin, r.xMax, r.yMax);
        }

        /// "x,y", or y alone when x is 0.
        private static string Point(Vector2 p)
        {
            // Values are rounded to whole pixels; an offset of (0, 240.4) prints as "240".
            return p.x == 0f ? string.Format("{0:0}", p.y) : string.Format("{0:0},{1:0}", p.x, p.y);
        }
    }
}
