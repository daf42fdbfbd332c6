/*
 * Walks a laid-out UI Toolkit tree and returns readable descriptions of layout defects. Find
 * visits every text element and measures its string with the element's own resolved style. It
 * compares that size, and the element's world box, against its content box, its button, any
 * clipping parent and any vertical scroll viewport. CutByCorners, OutsideSafeArea and OffScreen
 * visit every element that MustStayInside picks, cut its box down to the part actually shown
 * through ShownPart, and then test that part. Every check reads layout results, so the tree must
 * already be laid out; the only shared state is the reflected ShouldClip method and the WordBreaks
 * switch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>Reports what a laid-out screen draws outside its box: text that does not fit,
    /// buttons that are cut off, and controls outside the safe area, the screen or its
    /// rounded corners.</summary>
    public static class InterfaceOverflow
    {
        /// <summary>What a measurement can be off by, in points, before it is reported.</summary>
        private const float Tolerance = 1.5f;

        /// <summary>How far, in points, a single word may be wider than its box before it is
        /// reported.</summary>
        private const float WordTolerance = 0.1f;

        /// <summary>Set as a label's userData: the widest text the label will be given to show,
        /// which is checked against the label's box as well.</summary>
        public sealed class WidestText
        {
            /// <summary>
            /// Find measures this as one unwrapped line with the label's own style, and only for a
            /// label that neither wraps nor uses an ellipsis.
            /// </summary>
            public string Text;
        }

        /// <summary>Extra width, in points, given to wrapping text when it is measured.</summary>
        private const float WrapSlack = 0.5f;

        /// <summary>
        /// One reported defect, with both sizes in points. For the text kinds, Needed is the
        /// measured text size and Available is the content box. For the button kinds, both are
        /// world-box sizes: the label or button against its button, clipping parent or viewport.
        /// </summary>
        public sealed class Problem
        {
            public string Element;
            public string Text;
            public string Kind;
            public Vector2 Needed;
            public Vector2 Available;

            /// <summary>
            /// Both sizes are rounded to whole points, so a text needing 101.6 in a 100-wide box
            /// reads as needing 102 and having 100.
            /// </summary>
            public override string ToString()
            {
                return $"{Kind}: \"{Text}\" in {Element} needs {Needed.x:0}×{Needed.y:0}, has {Available.x:0}×{Available.y:0}";
            }
        }

        /// <summary>
        /// Returns an empty list, never null, when the root is null or not on a panel. A label can
        /// add several problems of different kinds, but at most one from the width, widest-text and
        /// height checks together.
        /// </summary>
        public static List<Problem> Find(VisualElement root)
        {
            var problems = new List<Problem>();
            // Without a panel the tree has not been laid out, so none of the rects below can be
            // measured against.
            if (root?.panel == null) return problems;

            // The root's world box stands for the screen; labels wholly outside it are skipped
            // below.
            Rect screen = root.worldBound;
            root.Query<TextElement>().ForEach(text =>
            {
                // Empty strings are never measured, and neither are labels hidden by display,
                // visibility or a near-zero combined opacity.
                if (string.IsNullOrEmpty(text.text) || !Visible(text)) return;

                // contentRect leaves out padding and border, so the text is compared with the room
                // its glyphs actually get.
                Rect box = text.contentRect;
                if (box.width <= 0f || box.height <= 0f) return; // not laid out yet

                // worldBound is in the same panel coordinates as the root's box, so the two can be
                // compared directly.
                Rect shown = text.worldBound;
                // A label that does not overlap the screen is not shown and is not measured.
                if (!screen.Overlaps(shown)) return;

                var style = text.resolvedStyle;
                bool overflows = style.textOverflow == TextOverflow.Ellipsis; // an ellipsis is the design
                // Normal and PreWrap wrap; every other setting keeps the text on one line.
                WhiteSpace whiteSpace = style.whiteSpace;
                bool wraps = whiteSpace == WhiteSpace.Normal
                             || whiteSpace == WhiteSpace.PreWrap;

                // Wrapping text is given a fixed width of the box plus WrapSlack with its height
                // left free, so needed.y is the wrapped height; a 200-wide box lays the text out
                // in 200.5. Single-line text is measured with both sizes free, so needed.x is its
                // full one-line width.
                Vector2 needed = text.MeasureTextSize(
                    text.text,
                    wraps ? box.width + WrapSlack : 0f,
                    wraps ? VisualElement.MeasureMode.Exactly : VisualElement.MeasureMode.Undefined,
                    0f,
                    VisualElement.MeasureMode.Undefined);

                // Only single-line text without an ellipsis is checked for width, because wrapped
                // text is laid out in the width it was given. With Tolerance at 1.5, a 100-wide
                // box accepts up to 101.5: a width of 101.4 passes and 101.6 is reported.
                if (!overflows && !wraps && needed.x > box.width + Tolerance)
                    problems.Add(new Problem
                    {
                        Kind = "text wider than its box",
                        Element = Describe(text),
                        Text = text.text,
                        Needed = needed,
                        Available = box.size,
                    });
                else
                {
                    // A label that does not wrap is also checked against the widest text it is
                    // given to show.
                    bool widestReported = false;
                    // Reached only when the current text already fits, so a label that fails on
                    // its current text is never also reported for its widest text.
                    if (!overflows && !wraps && text.userData is WidestText share)
                    {
                        var longest = text.MeasureTextSize(
                            share.Text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined);
                        if (longest.x > box.width + Tolerance)
                        {
                            problems.Add(new Problem
                            {
                                Kind = "widest text wider than its box",
                                Element = Describe(text),
                                Text = share.Text,
                                Needed = longest,
                                Available = box.size,
                            });
                            // Setting this skips the height checks, which keeps a label to one
                            // width-or-height report.
                            widestReported = true;
                        }
                    }

                    if (!widestReported)
                    {
                        // Text taller than its box is reported here for single-line and wrapping
                        // text alike, when the label's own overflow clips it. The next branch is
                        // tried only when the label does not clip.
                        if (!overflows && needed.y > box.height + Tolerance && Clips(text))
                        {
                            // Text taller than its box is reported when the label itself clips.
                            problems.Add(new Problem
                            {
                                Kind = "text taller than its box",
                                Element = Describe(text),
                                Text = text.text,
                                Needed = needed,
                                Available = box.size,
                            });
                        }
                        else if (!overflows && wraps && needed.y > box.height + Tolerance
                                 && ClippingParent(text) != null)
                        {
                            // Wrapping text taller than its box is reported when a parent
                            // clips it.
                            problems.Add(new Problem
                            {
                                Kind = "text taller than its box",
                                Element = Describe(text),
                                Text = text.text,
                                Needed = needed,
                                Available = box.size,
                            });
                        }
                    }
                }

                // A word of wrapping text that is wider than the box on its own would be broken
                // inside the word; the measurement above cannot see that.
                if (WordBreaks && wraps && !overflows)
                {
                    // Splitting with a null separator array breaks at any white space and drops
                    // empty entries, so runs of spaces add no empty words.
                    foreach (string word in text.text.Split(
                                 (char[])null, System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Paths are left out: they may break at a separator.
                        if (word.IndexOfAny(PathSeparators) >= 0) continue;

                        Vector2 alone = text.MeasureTextSize(
                            word, 0f, VisualElement.MeasureMode.Undefined,
                            0f, VisualElement.MeasureMode.Undefined);
                        // Words use the tighter WordTolerance: in a 60-wide box, a word measuring
                        // 60.2 is reported and one measuring 60.05 is not. The break stops after
                        // the first such word.
                        if (alone.x > box.width + WordTolerance)
                        {
                            problems.Add(new Problem
                            {
                                Kind = "word wider than its box",
                                Element = Describe(text),
                                Text = word,
                                Needed = alone,
                                Available = box.size,
                            });
                            break;
                        }
                    }
                }

                // A label inside a button that is not placed absolutely has to stay within the
                // button's box.
                var button = text as Button ?? text.GetFirstAncestorOfType<Button>();
                // A button on its own is skipped, because then button equals text. So is a label
                // that is absolutely placed itself or has an absolutely placed ancestor below the
                // button. Otherwise the label's world box must sit inside the button's world box,
                // give or take Tolerance on each side.
                if (button != null && button != text && !Placed(text, button)
                    && !Inside(shown, button.worldBound))
                    problems.Add(new Problem
                    {
                        Kind = "text outside its button",
                        Element = Describe(text),
                        Text = text.text,
                        Needed = shown.size,
                        Available = button.worldBound.size,
                    });

                // A button that a clipping parent cuts off cannot be seen or pressed in full.
                if (text is Button)
                {
                    // The search returns null when a scroll view or its viewport comes before any
                    // clipping parent, so a button that is merely scrolled away is not reported
                    // here.
                    var clip = ClippingParent(text);
                    if (clip != null && !Inside(shown, clip.worldBound))
                        problems.Add(new Problem
                        {
                            Kind = "button cut off by its parent",
                            Element = Describe(text),
                            Text = text.text,
                            Needed = shown.size,
                            Available = clip.worldBound.size,
                        });
                }

                // A button in a vertical scroll view is checked against the sides of the
                // viewport it scrolls behind.
                if (text is Button)
                {
                    // Only the nearest scroll view counts, and only when its mode is Vertical.
                    var page = text.GetFirstAncestorOfType<ScrollView>();
                    if (page != null && page.mode == ScrollViewMode.Vertical)
                    {
                        // The viewport's world box is the visible window of the page, not the
                        // taller scrolled content.
                        Rect shelf = page.contentViewport.worldBound;
                        // Only the left and right edges are tested; the top and bottom are where
                        // the page scrolls buttons out of view.
                        if (shown.xMin < shelf.xMin - Tolerance || shown.xMax > shelf.xMax + Tolerance)
                            problems.Add(new Problem
                            {
                                Kind = "button past the side of a scrolling page",
                                Element = Describe(text),
                                Text = text.text,
                                Needed = shown.size,
                                Available = shelf.size,
                            });
                    }
                }
            });

            return problems;
        }
        /// <summary>Controls the screen has to keep visible: the listed panels, the two notices,
        /// text with something to read, buttons, and input controls.</summary>
        private static bool MustStayInside(VisualElement element)
        {
            // A panel is recognised by any class in SafePanelClasses or by either of the two
            // names, and it counts even when it has no text of its own.
            bool panel = SafePanelClasses.Any(element.ClassListContains)
                         || element.name == "action-toast" || element.name == "failure-notice";
            if (panel) return true;

            // A text element counts only when it has non-blank text, except a button, which counts
            // even when blank. Any other element counts only when it is one of the listed input
            // controls, and sliders only for float or int values.
            return element is TextElement t
                ? !string.IsNullOrWhiteSpace(t.text) || element is Button
                : element is Toggle || element is BaseSlider<float> || element is BaseSlider<int>
                  || element is DropdownField || element is TextField;
        }

        /// <summary>
        /// Used by the three area checks: it adds up to 24 characters of the element's text to
        /// Describe's path. A 30-character label shows its first 24 characters followed by an
        /// ellipsis.
        /// </summary>
        private static string Named(VisualElement element)
        {
            string classes = Describe(element);
            return classes + (element is TextElement t && !string.IsNullOrEmpty(t.text)
                ? " \"" + (t.text.Length > 24 ? t.text.Substring(0, 24) + "…" : t.text) + "\""
                : "");
        }

        /// <summary>Every control the screen has to keep visible whose shown part reaches into
        /// a rounded screen corner of the given radius.</summary>
        public static List<string> CutByCorners(VisualElement root, float radius, float pixelsPerPoint,
                                                System.Func<VisualElement, bool> exempt = null)
        {
            // Returns an empty list for a detached root. It does the same for a radius that is
            // zero, negative or NaN, because !(radius > 0f) is true for NaN.
            var problems = new List<string>();
            if (root?.panel == null || !(radius > 0f)) return problems;

            Rect screen = root.worldBound;

            // Two thirds of a pixel, in points, and never less than a quarter point.
            float slack = Mathf.Max(0.25f, pixelsPerPoint > 0f ? 2f / (3f * pixelsPerPoint) : 0f);

            root.Query<VisualElement>().ForEach(element =>
            {
                // Both filters run before any geometry, so hidden controls and the ones the caller
                // exempts are never reported.
                if (!MustStayInside(element) || !Visible(element)) return;
                if (exempt != null && exempt(element)) return;

                // Only what the screen shows of the control is checked.
                Rect box = Shown(element, screen);
                // A control whose shown part is half a point or less in either direction is
                // treated as not shown.
                if (box.width <= 0.5f || box.height <= 0.5f) return;

                // The shown box is handed to ScreenCorners.Cut together with the screen rect and
                // the radius, and the result is read as a depth in points.
                float cut = ScreenCorners.Cut(box, screen, radius);
                // The slack is two thirds of a pixel, in points. At 2 pixels per point it is 2/6 ≈
                // 0.33, so a control must reach more than 1.33 points into a corner to be
                // reported. At 4 pixels per point it would be 0.17 but is raised to 0.25, and a
                // pixelsPerPoint of 0 or less also gives 0.25.
                if (cut > 1f + slack)
                    problems.Add($"{Named(element)} at {box.xMin:0}–{box.xMax:0} × {box.yMin:0}–{box.yMax:0}, {cut:0.#} pt into a {radius:0.#} pt corner");
            });

            return problems;
        }

        /// <summary>Every control the screen has to keep visible whose shown part falls outside
        /// the safe area.</summary>
        public static List<string> OutsideSafeArea(VisualElement root, Rect safe,
                                                   System.Func<VisualElement, bool> exempt = null)
        {
            // The safe rect has to be in the same world coordinates as the elements. A control is
            // reported when its shown part crosses any side by more than Tolerance: with safe.xMin
            // at 44, a box starting at 42.6 passes and one starting at 42.4 is reported.
            var problems = new List<string>();
            if (root?.panel == null) return problems;

            Rect screen = root.worldBound;
            root.Query<VisualElement>().ForEach(element =>
            {
                if (!MustStayInside(element) || !Visible(element)) return;
                if (exempt != null && exempt(element)) return;

                // The box is cut to the screen and to every scroll viewport and clipping parent
                // first, so a control scrolled out of sight is not blamed for lying outside the
                // safe area.
                Rect box = Shown(element, screen);
                if (box.width <= 0.5f || box.height <= 0.5f) return;

                if (box.xMin < safe.xMin - Tolerance || box.yMin < safe.yMin - Tolerance
                    || box.xMax > safe.xMax + Tolerance || box.yMax > safe.yMax + Tolerance)
                {
                    // A control inside a scroll view is reported with what the viewport shows.
                    var page = element.GetFirstAncestorOfType<ScrollView>();
                    // Only the vertical extent of the viewport is added, to show where the page
                    // was scrolled when the control was found.
                    problems.Add($"{Named(element)} at {box.xMin:0}–{box.xMax:0} × {box.yMin:0}–{box.yMax:0}"
                                 + (page != null
                                     ? $" (in a scroll view showing {page.contentViewport.worldBound.yMin:0}–{page.contentViewport.worldBound.yMax:0})"
                                     : ""));
                }
            });

            return problems;
        }

        /// <summary>Every control the screen has to keep visible that is partly outside the
        /// given screen rectangle, by more than the slack.</summary>
        public static List<string> OffScreen(VisualElement root, Rect screen, float slack)
        {
            // Here the caller supplies the screen rect, and the root itself is skipped. Passing
            // the root as stopAt means the root's own clipping never hides a control from this
            // check.
            var problems = new List<string>();
            if (root?.panel == null) return problems;

            // Nothing cuts a box below the screen: only scroll views and clipping parents
            // cut what is shown.
            Rect everywhere = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);

            root.Query<VisualElement>().ForEach(element =>
            {
                if (element == root || !MustStayInside(element) || !Visible(element)) return;

                Rect shown = ShownPart(element, element.worldBound, everywhere, root);
                // Controls whose shown part does not overlap the screen at all are skipped, so
                // only controls that are partly on screen are reported.
                if (shown.width <= 0.5f || shown.height <= 0.5f || !screen.Overlaps(shown)) return;

                // The slack applies on every side. With a slack of 2 and a screen 1080 wide from
                // 0, a control reaching 1081.5 passes and one reaching 1082.5 is reported.
                if (shown.xMin < screen.xMin - slack || shown.yMin < screen.yMin - slack
                    || shown.xMax > screen.xMax + slack || shown.yMax > screen.yMax + slack)
                    problems.Add($"{Named(element)} at {shown.xMin:0.#}–{shown.xMax:0.#} × {shown.yMin:0.#}–{shown.yMax:0.#}");
            });
            return problems;
        }

        /// <summary>What the screen shows of an element: its own box, cut against the screen
        /// and then against every scroll viewport and clipping parent above it.</summary>
        private static Rect Shown(VisualElement element, Rect screen)
            => ShownPart(element, element.worldBound, screen);

        /// <summary>The part of <paramref name="box"/> that the screen and every scroll viewport
        /// and clipping parent above the element show, up to <paramref name="stopAt"/>.</summary>
        public static Rect ShownPart(VisualElement element, Rect box, Rect screen, VisualElement stopAt = null)
        {
            // Intersects a with v. When they do not overlap, the Max calls hold xMax at xMin (and
            // yMax at yMin), so the result has zero size instead of a negative one. For a from 0
            // to 50 and v from 60 to 100, xMin is 60 and xMax is max(60, 50) = 60.
            static Rect Cut(Rect a, Rect v)
            {
                float xMin = Mathf.Max(a.xMin, v.xMin), yMin = Mathf.Max(a.yMin, v.yMin);
                return Rect.MinMaxRect(xMin, yMin,
                    Mathf.Max(xMin, Mathf.Min(a.xMax, v.xMax)), Mathf.Max(yMin, Mathf.Min(a.yMax, v.yMax)));
            }

            box = Cut(box, screen);
            // Walks up until stopAt, the top of the tree, or a box that has shrunk to nothing;
            // stopAt itself is never applied.
            for (var parent = element.parent; parent != null && parent != stopAt && box.width > 0f && box.height > 0f; parent = parent.parent)
            {
                // A scroll view cuts by its viewport, not its own box, and is never tested with
                // Clips.
                if (parent is ScrollView sv) box = Cut(box, sv.contentViewport.worldBound);
                else if (Clips(parent)) box = Cut(box, parent.worldBound);
            }
            return box;
        }

        /// <summary>The first parent that hides what lies outside its box, or null when there is
        /// none or a scroll view comes first.</summary>
        private static VisualElement ClippingParent(VisualElement element)
        {
            // Meeting either a ScrollView or an element with the viewport class ends the search,
            // whichever comes first.
            for (var parent = element.parent; parent != null; parent = parent.parent)
            {
                // Scrolling past a viewport's edge is not a cut.
                if (parent is ScrollView || parent.ClassListContains(ScrollView.viewportUssClassName))
                    return null;
                if (Clips(parent)) return parent;
            }
            return null;
        }

        // An overflow set inline is read from its value; otherwise the engine's private
        // ShouldClip, found by reflection, is asked.
        public static bool CanReadOverflow => ShouldClip != null && ShouldClip.ReturnType == typeof(bool);

        /// <summary>
        /// element.style is the inline style, so the first branch sees only an overflow that was
        /// set in code.
        /// </summary>
        private static bool Clips(VisualElement element)
        {
            var overflow = element.style.overflow;
            // StyleKeyword.Undefined on an inline value means a real value was set, so that value
            // is used: any setting other than Visible clips.
            if (overflow.keyword == StyleKeyword.Undefined)
                return overflow.value != Overflow.Visible;
            // An overflow coming from style sheets or defaults is left to the engine's ShouldClip.
            // If that method was not found with a bool return, the element is treated as not
            // clipping.
            return CanReadOverflow && (bool)ShouldClip.Invoke(element, null);
        }

        /// <summary>Whether a label is taken out of the flow, by its own style or that of a
        /// parent below the button, and so placed inside the button on purpose.</summary>
        private static bool Placed(VisualElement element, VisualElement button)
        {
            // The walk stops before the button, so the button's own position is never counted.
            for (var p = element; p != null && p != button; p = p.parent)
                if (p.resolvedStyle.position == Position.Absolute) return true;
            return false;
        }

        /// <summary>
        /// Tolerance lets the inner rect stick out by up to 1.5 points on each side; a label ending
        /// at 201.4 still fits a button ending at 200.
        /// </summary>
        private static bool Inside(Rect inner, Rect outer)
        {
            return inner.xMin >= outer.xMin - Tolerance
                   && inner.xMax <= outer.xMax + Tolerance
                   && inner.yMin >= outer.yMin - Tolerance
                   && inner.yMax <= outer.yMax + Tolerance;
        }

        /// <summary>Whether words wider than their box are reported, set by the
        /// -checkWordBreaks launch argument.</summary>
        public static bool WordBreaks = LaunchArguments.Has("-checkWordBreaks");

        /// <summary>The separators of a path, so a path that may break at them is not reported
        /// as a word that was broken apart.</summary>
        private static readonly char[] PathSeparators = { '/', '\\' };

        /// <summary>Classes of the panels that have to stay visible.</summary>
        public static readonly string[] SafePanelClasses =
        {
            "fr-popup", "fr-hold-menu", "filter-menu", "fr-graphics", "sounds-panel", "dev-popover",
            "dev-panel", "debug-messages-panel", "help-dialog", "missions-dialog", "inventory-dialog",
            "confirm-dialog", "datafiles-dialog", "feedback-dialog",
        };

        /// <summary>The engine's answer to whether an element clips, searched for by name
        /// because it is not public; <see cref="CanReadOverflow"/> tells whether it was
        /// found.</summary>
        private static readonly MethodInfo ShouldClip =
            typeof(VisualElement).GetMethod("ShouldClip",
                BindingFlags.Instance | BindingFlags.NonPublic, null,
                System.Type.EmptyTypes, null);

        /// <summary>Whether an element is shown: neither it nor any ancestor is hidden, and
        /// their opacities together are above 0.05.</summary>
        public static bool IsVisible(VisualElement element) => Visible(element);

        /// <summary>
        /// Walks from the element to the root. display None or visibility Hidden anywhere on the
        /// way hides it. Opacities multiply, and the test is strict, so 0.5 × 0.5 × 0.2 = 0.05
        /// counts as hidden.
        /// </summary>
        private static bool Visible(VisualElement element)
        {
            float dim = 1f;
            while (element != null)
            {
                var style = element.resolvedStyle;
                if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden) return false;
                dim *= style.opacity;
                element = element.parent;
            }
            return dim > 0.05f;
        }

        /// <summary>
        /// Builds a short path for reports from each element's type name, its #name when set, and
        /// its classes in brackets, such as VisualElement[card] &gt; Label#title[heading].
        /// </summary>
        internal static string Describe(VisualElement element)
        {
            static string One(VisualElement e)
            {
                // Classes starting with unity- belong to the built-in controls and are left out of
                // the brackets.
                string classes = string.Join(" ", e.GetClasses().Where(c => !c.StartsWith("unity-")));
                return e.GetType().Name
                       + (string.IsNullOrEmpty(e.name) ? "" : "#" + e.name)
                       + $"[{classes}]";
            }

            // The nearest ancestor with a class of its own is named along with the element.
            var parent = element.parent;
            // Ancestors with no classes, or only unity- classes, are passed over; when none is
            // left, the element is named on its own.
            while (parent != null && !parent.GetClasses().Any(c => !c.StartsWith("unity-")))
                parent = parent.parent;
            return parent != null ? One(parent) + " > " + One(element) : One(element);
        }
    }
}
