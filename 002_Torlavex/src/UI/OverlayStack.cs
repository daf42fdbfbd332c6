/*
 * Keeps the floating elements of one region from overlapping. Entries registered through Add are
 * kept sorted by growth side and Order, and obstacles are named rectangle callbacks read afresh
 * whenever they are needed. Place re-walks the stack only when a hash of everything the walk reads
 * has changed. Each walk measures the shown entries, then lays out the Down stack from the Area's
 * top and the Up stack from its bottom, over and over. After each layout the lowest-priority entry
 * involved in a conflict collapses, moves to its Aside column, or waits hidden. The final forms
 * are written through SetForm, and positions and widths through Apply and ApplyWidth as inline
 * styles relative to each element's parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// The floating children of one unit's overlay, as one stack: each grows
    /// from its end of a declared Area and steps out of the way when the
    /// growing ends would meet. The one about to overlap collapses to its
    /// one-line form, moves to its second column, or, if neither is possible,
    /// waits hidden, and the next one in order gets the space.
    /// </summary>
    public sealed class OverlayStack
    {
        /// <summary>Which end of the Area an entry anchors to.</summary>
        public enum Grow { Down, Up }

        /// <summary>
        /// How an entry sits in its span: filling it, at its start, centred
        /// (on its anchor if it has one), or at its end.
        /// </summary>
        public enum Fit { Fill, Start, Center, End }

        /// <summary>
        /// The column an entry is laid out in, read afresh every layout.
        /// </summary>
        public readonly struct Span
        {
            /// <summary>
            /// Anchor is an x position that a Center fit centres on; Layout clamps the result so
            /// the entry stays inside the span.
            /// </summary>
            public readonly float Left, Width; public readonly Fit Fit; public readonly float? Anchor;
            /// <summary>
            /// Width is clamped at zero, so Between with right left of left gives an empty span,
            /// not a negative one.
            /// </summary>
            public Span(float left, float width, Fit fit, float? anchor = null) { Left = left; Width = Mathf.Max(0f, width); Fit = fit; Anchor = anchor; }
            /// <summary>The span from <paramref name="left"/> to <paramref name="right"/>.</summary>
            public static Span Between(float left, float right, Fit fit) => new(left, right - left, fit);
        }

        /// <summary>
        /// One registered element with its layout rules. Collapsed, Waiting, Moved and Placed are
        /// written only by the stack.
        /// </summary>
        public sealed class Entry
        {
            public string Name;
            public VisualElement Element;
            public Grow Grow;
            /// <summary>
            /// Order sets the placing order within a side: earlier entries are placed first, and
            /// later ones grow past them. A lower Priority gives way first, and among equal
            /// priorities the higher Order does.
            /// </summary>
            public int Order, Priority;
            /// <summary>
            /// A callback, so the column is read again on every walk and in the signature.
            /// </summary>
            public Func<Span> Span;
            /// <summary>How to put it in its one-line form; pass false for it back. Omit it if it has no collapsed form.</summary>
            public Action<bool> Collapse;
            /// <summary>
            /// An entry that is Required and has no collapse or move left is never chosen to wait.
            /// </summary>
            public bool Required;
            /// <summary>The space kept from the stack's own entries it grows past.</summary>
            public float Gap;
            /// <summary>The space kept from obstacles and from the Area's edge.</summary>
            public float ObstacleGap;
            /// <summary>The tallest height it may take with its top edge at the given one.</summary>
            public Func<float, float> TallestAt;
            /// <summary>Obstacles it may overlap because it stands on them.</summary>
            public string[] Under;
            /// <summary>Rectangles it is placed against with no gap.</summary>
            public string[] Attached;
            /// <summary>Obstacles it may be drawn over without that counting as a conflict.</summary>
            public Func<string[]> Over;
            /// <summary>Its drawn scale.</summary>
            public Func<float> Scale;
            /// <summary>Whether the element supplies its own placement, so the stack leaves it alone.</summary>
            public Func<bool> OwnerPlaces;
            /// <summary>The column the entry moves to when it cannot stay, or null.</summary>
            public Func<Span?> Aside;

            /// <summary>Whether the stack places it: shown, and not placed by itself.</summary>
            internal bool InStack =>
                Owned(Element) && OwnerPlaces?.Invoke() != true;

            /// <summary>
            /// Changed only through SetForm, which also toggles the stack-collapsed class and calls
            /// Collapse.
            /// </summary>
            public bool Collapsed { get; internal set; }
            /// <summary>Held hidden until there is room for it.</summary>
            public bool Waiting { get; internal set; }
            /// <summary>Standing in its Aside column instead of its Span.</summary>
            public bool Moved { get; internal set; }
            /// <summary>Where it was last placed, or an empty rectangle.</summary>
            public Rect Placed { get; internal set; }

            /// <summary>
            /// The drawn height learnt for each form, with the drawn width it was measured at.
            /// These stay NaN until measured, and HeightOf uses them only as a last resort once the
            /// width has moved by more than a point plus a pixel.
            /// </summary>
            internal float FullHeight = float.NaN, ShortHeight = float.NaN, FullWidth = float.NaN, ShortWidth = float.NaN;
            /// <summary>
            /// Taken at Add from an inline pixel maxWidth, in unscaled points; infinite when there
            /// is none.
            /// </summary>
            internal float OwnMax = float.PositiveInfinity;

            /// <summary>The element's drawn scale, never below 0.01.</summary>
            internal float DrawnScale => Scale != null ? Mathf.Max(0.01f, Scale()) : 1f;
            /// <summary>
            /// Set to InStack at the start of every walk; Describe lists only these entries.
            /// </summary>
            internal bool Shows;
        }

        /// <summary>
        /// Re-sorted after every Add, so Layout places Down entries before Up entries and each side
        /// in Order.
        /// </summary>
        private readonly List<Entry> entries = new();
        private readonly List<Obstacle> obstacles = new();
        /// <summary>
        /// Rect returns null while the obstacle is absent. Side names the stack that grows past it;
        /// the other stack conflicts with it.
        /// </summary>
        private sealed class Obstacle { public string Name; public Func<Rect?> Rect; public Grow Side; }
        /// <summary>The overlap, in points, below which two rectangles do not meet.</summary>
        public const float Tolerance = 1.5f;
        /// <summary>The slot it grows in.</summary>
        public Rect Area;
        /// <summary>
        /// Starts false, so Place does nothing until Active is set.
        /// </summary>
        private bool active;
        /// <summary>Whether the stack is covered: every shown entry then waits hidden.</summary>
        public bool Covered;
        /// <summary>
        /// Whether the stack places at all. Turning it off gives every entry
        /// back its full, visible form.
        /// </summary>
        public bool Active
        {
            get => active;
            set
            {
                // Setting the same value again does nothing, so the entries' forms are not reset.
                if (active == value)
                    return;
                active = value;
                // Forces the next Place to walk even if nothing it measures has changed.
                lastSignature = long.MinValue;
                // Only forms are restored; Placed and Moved keep their last values.
                if (!active)
                    foreach (var s in entries)
                        SetForm(s, false, false);
            }
        }
        /// <summary>
        /// Marks that no walk has been recorded yet.
        /// </summary>
        private long lastSignature = long.MinValue;
        public readonly string Name;
        /// <summary>
        /// The root's panel gates Place and supplies the pixel size.
        /// </summary>
        public OverlayStack(string name, VisualElement root) { Name = name; this.root = root; }

        public IReadOnlyList<Entry> Entries => entries;
        private readonly VisualElement root;
        /// <summary>
        /// Guards re-entry: a Place call made during PlaceNow, for example from a Collapse
        /// callback, returns at once.
        /// </summary>
        private bool placing;
        /// <summary>A panel pixel in points.</summary>
        private float Pixel => 1f / Mathf.Max(0.01f, root?.panel?.scaledPixelsPerPoint ?? 1f);

        public Entry Add(string name, VisualElement element, Grow grow, int order, int priority,
                         Func<Span> span, Action<bool> collapse = null, bool required = false,
                         float gap = 4, float obstacleGap = 0, Func<float, float> tallestAt = null,
                         string[] under = null, string[] attached = null)
        {
            // Names are not checked for repeats; only elements are.
            if (element == null)
                throw new ArgumentNullException(nameof(element), $"OverlayStack {Name}: {name} has no element");
            if (entries.Any(e => e.Element == element))
                throw new InvalidOperationException($"OverlayStack {Name}: {name} is registered twice");
            var entry = new Entry
            {
                Name = name, Element = element, Grow = grow, Order = order, Priority = priority,
                Span = span, Collapse = collapse, Required = required,
                Gap = gap, ObstacleGap = obstacleGap, TallestAt = tallestAt, Under = under, Attached = attached,
            };
            // Only an inline maxWidth in pixels counts; a percentage, a keyword or a value from a
            // stylesheet leaves OwnMax infinite.
            var maxWidth = element.style.maxWidth;
            if (maxWidth.keyword == StyleKeyword.Undefined && maxWidth.value.unit == LengthUnit.Pixel && maxWidth.value.value > 0)
                entry.OwnMax = maxWidth.value.value;
            entries.Add(entry);
            // Down sorts before Up by enum value. List.Sort is not stable, so entries with the
            // same side and Order have no fixed order between them.
            entries.Sort((a, b) => a.Grow != b.Grow ? a.Grow.CompareTo(b.Grow) : a.Order.CompareTo(b.Order));
            // Absolute, so the left, top and bottom that Apply writes position the element.
            element.style.position = Position.Absolute;
            return entry;
        }

        public void AddObstacle(string name, Grow side, Func<Rect?> rect) =>
            obstacles.Add(new Obstacle { Name = name, Side = side, Rect = rect });

        /// <summary>
        /// Whether the box meets any registered obstacle by more than
        /// <paramref name="slack"/> in each direction.
        /// </summary>
        public bool MeetsObstacle(Rect box, float slack = Tolerance)
        {
            // Uses the caller's slack, unlike Layout, which always uses Tolerance.
            foreach (var o in obstacles)
            {
                var rect = o.Rect();
                if (rect is { } r && Meet(box, r, slack))
                    return true;
            }
            return false;
        }

        /// <summary>The lowest bottom among the obstacles it meets above <paramref name="split"/>, and the highest top among those below it. Null where no obstacle does.</summary>
        public (float? below, float? above) MetEdges(Rect box, float split, float slack = Tolerance)
        {
            // Example: with split 300, obstacles spanning y 0-120 and 0-80 both have centres above
            // it, so below is 120.
            float? below = null, above = null;
            foreach (var o in obstacles)
            {
                var rect = o.Rect();
                if (rect is not { } r || !Meet(box, r, slack))
                    continue;
                // Obstacles are sorted by their centre, so an obstacle straddling the split counts
                // on only one side.
                if (r.center.y < split)
                    below = Mathf.Max(below ?? r.yMax, r.yMax);
                else
                    above = Mathf.Min(above ?? r.yMin, r.yMin);
            }
            return (below, above);
        }

        /// <summary>The smallest top among the obstacles with one of these names that stand over a box's horizontal span, below the box's top.</summary>
        public float? TopUnder(string[] names, Rect box)
        {
            // Across uses the fixed Tolerance for the horizontal test.
            float? top = null;
            foreach (var o in obstacles)
                if (Array.IndexOf(names, o.Name) >= 0 && o.Rect() is { } r && Across(r, box.xMin, box.width) && r.yMin > box.yMin)
                    top = Mathf.Min(top ?? r.yMin, r.yMin);
            return top;
        }

        /// <summary>
        /// Two rectangles overlapping by more than <paramref name="slack"/> in
        /// each direction; rectangles that only touch along an edge or a
        /// corner do not meet.
        /// </summary>
        public static bool Meet(Rect a, Rect b, float slack = Tolerance) =>
            Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin) > slack &&
            Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin) > slack;

        /// <summary>The drawn edges of a visible element, or null if none.</summary>
        public static Rect? BoxOf(VisualElement element)
        {
            // A detached or invisible element has no box.
            if (element?.panel == null || !InterfaceOverflow.IsVisible(element))
                return null;
            var box = element.worldBound;
            // Before the first real layout every element of a panel is 0x0.
            return box.width > .5f && box.height > .5f && !float.IsNaN(box.width) ? box : null;
        }

        /// <summary>Re-walks the stack when anything it reads has changed since the last walk.</summary>
        public void Place()
        {
            // An empty Area or a missing panel skips the walk without clearing anything.
            if (!active || placing || root?.panel == null || Area.width <= 0 || Area.height <= 0)
                return;
            // An unchanged signature means the last walk's result still holds.
            if (Signature() == lastSignature)
                return;
            placing = true;
            // The finally block clears the flag even if the walk throws; the signature is then not
            // recorded, so the next call tries again.
            try { PlaceNow(); }
            finally { placing = false; }
            // Computed again after the walk because the walk changes forms. Once the UI relayouts
            // the new form, its size changes the hash and the next Place re-measures it.
            lastSignature = Signature();
        }

        /// <summary>
        /// Everything the walk reads, rounded to what it decides at: the
        /// area, the obstacles, each entry's size, form, columns, and whether
        /// it is shown.
        /// </summary>
        private long Signature()
        {
            // The hash is an ordinary multiply-and-add mix; unchecked lets it wrap instead of
            // throwing.
            long hash = 17;
            // Example: 10.05 and 10.1 both round to 40 quarter points. NaN and infinity mix as one
            // fixed value, so an unmeasured height hashes the same each time.
            void Mix(double value) => hash = unchecked(hash * 31 +
                // A quarter of a point, so float noise in measurements does
                // not re-walk every frame.
                (double.IsNaN(value) || double.IsInfinity(value) ? -7 : (long)Math.Round(value * 4)));
            void MixRect(Rect r)
            {
                Mix(r.xMin); Mix(r.yMin); Mix(r.width); Mix(r.height);
            }
            MixRect(Area);
            Mix(Covered ? 1 : 0);
            // An absent obstacle mixes -1, so one appearing or vanishing changes the hash.
            foreach (var o in obstacles)
                if (o.Rect() is { } r)
                    MixRect(r);
                else
                    Mix(-1);
            // An entry the stack does not place adds only its 0, so its size changes do not
            // trigger a walk.
            foreach (var s in entries)
            {
                var live = s.InStack;
                Mix(live ? 1 : 0);
                if (!live)
                    continue;
                Mix(s.Element.layout.width); Mix(s.Element.layout.height); Mix(s.DrawnScale);
                Mix(s.Collapsed ? 1 : 0); Mix(s.Waiting ? 1 : 0); Mix(s.Moved ? 1 : 0);
                if (s.Aside?.Invoke() is { } a) { Mix(a.Left); Mix(a.Width); }
                // Only the number of Over names is mixed, not the names themselves.
                Mix(s.Over?.Invoke()?.Length ?? -1);
                var span = s.Span();
                Mix(span.Left); Mix(span.Width); Mix((int)span.Fit); Mix(span.Anchor ?? float.NaN);
            }
            return hash;
        }

        private void PlaceNow()
        {
            // Entries the stack places this walk, in the sorted order.
            var live = new List<Entry>();
            foreach (var s in entries)
            {
                s.Shows = s.InStack;
                if (!s.Shows)
                {
                    // A hidden entry loses its placement and goes back to its full, visible form,
                    // so it reappears normally.
                    s.Placed = default;
                    s.Moved = false;
                    if (s.Waiting || s.Collapsed)
                        SetForm(s, false, false);
                    continue;
                }
                // Measured in the drawn frame; a fresh element's height still
                // reads NaN before its first layout.
                var height = s.Element.layout.height * s.DrawnScale;
                var drawnWidth = s.Element.layout.width * s.DrawnScale;
                // The measurement is filed under the form the entry had during the last layout,
                // which is the form set by the previous walk.
                if (!float.IsNaN(height) && height > 0)
                {
                    // Kept per form, together with the width it was measured at.
                    if (s.Collapsed) { s.ShortHeight = height; s.ShortWidth = drawnWidth; }
                    else { s.FullHeight = height; s.FullWidth = drawnWidth; }
                }
                live.Add(s);
            }
            // A covered stack hides every shown entry but keeps its collapse. It returns before
            // any position is written.
            if (Covered)
            {
                foreach (var s in live)
                {
                    SetForm(s, s.Collapsed, true);
                    s.Placed = default;
                }
                return;
            }
            // Read once per walk; obstacles that are absent are dropped.
            var obstacleBoxes = obstacles
                .Select(o => (o, rect: o.Rect()))
                .Where(x => x.rect != null)
                .Select(x => (x.o.Side, x.rect.Value, x.o.Name)).ToList();
            // These start empty on every walk, so each walk decides from scratch and not from the
            // previous walk's forms.
            var collapsed = new HashSet<Entry>();
            var moved = new HashSet<Entry>();
            var waiting = new HashSet<Entry>();
            // Each entry may collapse once and move once within a walk.
            bool CanCollapse(Entry e) => e.Collapse != null && !collapsed.Contains(e);
            bool CanMove(Entry e) => e.Aside != null && !moved.Contains(e) && e.Aside().HasValue;
            Dictionary<Entry, Rect> placedBoxes = null;
            var lines = new List<string>();
            // Each entry can take at most three steps (collapse, move, wait), so this bound covers
            // every step plus a final layout.
            for (var guard = 0; guard <= live.Count * 3; guard++)
            {
                placedBoxes = Layout(live, collapsed, moved, waiting, obstacleBoxes, out var conflicts);
                if (conflicts.Count == 0)
                    break;
                foreach (var s in conflicts)
                    lines.Add(Why(s, placedBoxes, obstacles));
                // The conflicted entries and every entry before them in their stack.
                var involved = new HashSet<Entry>();
                foreach (var c in conflicts)
                    foreach (var s in live)
                        if (s.Grow == c.Grow && s.Order <= c.Order && !waiting.Contains(s))
                            involved.Add(s);
                // Example: involved priorities 5, 5 and 2 pick the priority-2 entry. With no
                // candidate the loop stops and the conflicts stay as laid out.
                var next = involved.Where(e => CanCollapse(e) || CanMove(e) || !e.Required)
                    .OrderBy(e => e.Priority).ThenByDescending(e => e.Order).FirstOrDefault();
                if (next == null)
                    break;
                // Collapse first, then move aside, and only then wait.
                if (CanCollapse(next))
                    collapsed.Add(next);
                else if (CanMove(next))
                    moved.Add(next);
                else
                    waiting.Add(next);
            }
            // The entries that give way in this pass and did not already.
            var shown = live
                .Where(s => collapsed.Contains(s) && !s.Collapsed
                            || waiting.Contains(s) && !s.Waiting
                            || moved.Contains(s) && !waiting.Contains(s) && !s.Moved)
                .Select(s => moved.Contains(s) && !waiting.Contains(s) ? s.Name + " (to its second column)" : s.Name)
                .ToList();
            if (shown.Count > 0)
                Debug.Log($"OverlayStack {Name}: {string.Join(", ", shown)} gave way in {Area}: {string.Join("; ", lines.Distinct().Take(6))}");
            foreach (var s in live)
            {
                SetForm(s, collapsed.Contains(s), waiting.Contains(s));
                // Set after SetForm, so a waiting entry is never marked Moved.
                s.Moved = moved.Contains(s) && !s.Waiting;
                if (s.Waiting || placedBoxes == null || !placedBoxes.TryGetValue(s, out var box))
                {
                    s.Placed = default;
                    // A waiting entry's width still follows its span.
                    if (s.Waiting)
                        ApplyWidth(s, WidthIn(s, s.Span()), s.Span());
                    continue;
                }
                s.Placed = box;
                // The column is taken again through ColumnOf, so an Aside that has turned null
                // since the layout falls back to the Span.
                Apply(s, box, ColumnOf(s, s.Moved));
            }
        }

        /// <summary>Grows the Down stack from the Area's top, then the Up stack
        /// from its bottom, past the obstacles and entries already placed on
        /// the same side, and reports every entry that leaves the Area or
        /// crosses something on the other side.</summary>
        private Dictionary<Entry, Rect> Layout(List<Entry> live, HashSet<Entry> collapsed,
                                               HashSet<Entry> moved, HashSet<Entry> waiting,
                                               List<(Grow side, Rect box, string name)> obstacleBoxes, out List<Entry> conflicts)
        {
            var placed = new Dictionary<Entry, Rect>();
            conflicts = new List<Entry>();
            foreach (var grow in new[] { Grow.Down, Grow.Up })
            {
                // Same-side obstacles count as solid and are pushed past with ObstacleGap. Each
                // placed entry is added after them as non-solid, carrying its name.
                var drawn = obstacleBoxes.Where(o => o.side == grow).Select(o => (o.box, solid: true, o.name)).ToList();
                foreach (var s in live.Where(e => e.Grow == grow && !waiting.Contains(e)))
                {
                    var span = ColumnOf(s, moved.Contains(s));
                    var width = WidthIn(s, span);
                    // Example: a span from 100 with width 200, an entry width of 80 and an anchor
                    // at 120 give 120 - 40 = 80, clamped up to 100.
                    var left = span.Fit switch
                    {
                        Fit.Center => span.Anchor is float a ? Mathf.Clamp(a - width / 2, span.Left, span.Left + span.Width - width)
                                                             : span.Left + (span.Width - width) / 2,
                        Fit.End => span.Left + span.Width - width,
                        _ => span.Left,
                    };
                    var height = HeightOf(s, collapsed.Contains(s), width, Pixel);
                    // Down starts at the top edge plus ObstacleGap; Up starts y at the bottom
                    // edge, and y stays the bottom of the box.
                    var y = grow == Grow.Down ? Area.yMin + s.ObstacleGap : Area.yMax - s.ObstacleGap;
                    foreach (var (box, solid, name) in drawn)
                    {
                        // Only boxes that share more than the tolerance horizontally push the
                        // entry.
                        if (!Across(box, left, width))
                            continue;
                        // An entry that stands on a named obstacle starts at that obstacle's near
                        // edge, overlapping it, instead of clearing it.
                        if (solid && s.Under != null && Array.IndexOf(s.Under, name) >= 0)
                            y = grow == Grow.Down ? Mathf.Max(y, box.yMin) : Mathf.Min(y, box.yMax);
                        else
                        {
                            // Attached names take no gap; other obstacles keep ObstacleGap and
                            // other entries keep Gap. Example: Area top 0, ObstacleGap 8, obstacle
                            // at y 0-40 gives y = max(8, 48) = 48.
                            var gap = name != null && s.Attached != null && Array.IndexOf(s.Attached, name) >= 0 ? 0
                                : solid ? s.ObstacleGap : s.Gap;
                            if (grow == Grow.Down) y = Mathf.Max(y, box.yMax + gap);
                            else y = Mathf.Min(y, box.yMin - gap);
                        }
                    }
                    // TallestAt is only applied to the Down stack.
                    if (grow == Grow.Down && s.TallestAt != null)
                        height = Mathf.Min(height, s.TallestAt(y));
                    var box2 = grow == Grow.Down ? new Rect(left, y, width, height) : new Rect(left, y - height, width, height);
                    placed[s] = box2;
                    drawn.Add((box2, false, s.Name));
                }
            }
            // Same-side overlap is not checked, since growth already clears those boxes. Crossing
            // the Area is allowed up to half a point.
            foreach (var (s, b) in placed)
                if (b.yMin < Area.yMin - .5f || b.yMax > Area.yMax + .5f ||
                    obstacleBoxes.Any(o => o.side != s.Grow && Overlaps(o.box, b) && !StandsOver(s, o.name)) ||
                    placed.Any(p => p.Key.Grow != s.Grow && Overlaps(p.Value, b)))
                    conflicts.Add(s);
            return placed;
        }

        /// <summary>
        /// Why an entry is in conflict: not placed, past the Area's edge, or
        /// crossing an obstacle or entry on the other side.
        /// </summary>
        private string Why(Entry entry, Dictionary<Entry, Rect> placed, List<Obstacle> all)
        {
            // Runs the same tests as Layout's conflict check, in the same order, to name the first
            // one that applies.
            if (!placed.TryGetValue(entry, out var b))
                return $"{entry.Name} not placed";
            if (b.yMin < Area.yMin - .5f || b.yMax > Area.yMax + .5f)
                return $"{entry.Name} {b} (full {entry.FullHeight:0}, short {entry.ShortHeight:0}) crosses the region's edge";
            foreach (var o in all)
                if (o.Side != entry.Grow && o.Rect() is { } r && Overlaps(r, b) && !StandsOver(entry, o.Name))
                    return $"{entry.Name} {b} (full {entry.FullHeight:0}) crosses {o.Name} {r}";
            foreach (var (p, r) in placed)
                if (p.Grow != entry.Grow && Overlaps(r, b))
                    return $"{entry.Name} {b} (full {entry.FullHeight:0}) crosses {p.Name} {r}";
            return $"{entry.Name} {b}";
        }

        /// <summary>Whether the entry may be drawn over the named obstacle.</summary>
        private static bool StandsOver(Entry entry, string obstacle) =>
            obstacle != null && entry.Over?.Invoke() is { } over && Array.IndexOf(over, obstacle) >= 0;

        /// <summary>The column an entry is laid out in - its Aside while it is standing in it, its Span otherwise.</summary>
        private static Span ColumnOf(Entry s, bool moved) => moved && s.Aside?.Invoke() is { } a ? a : s.Span();

        /// <summary>
        /// The width an entry takes in a span: the whole span when it fills
        /// it, otherwise its drawn width, capped by the span and its own
        /// maximum width.
        /// </summary>
        private static float WidthIn(Entry entry, Span span)
        {
            // Example: span 300, OwnMax 200 and scale 1.5 give a widest of 300. A layout width of
            // 150 is drawn at 225, so the entry takes 225; an unmeasured width takes the widest.
            if (span.Fit == Fit.Fill)
                return span.Width;
            var scale = entry.DrawnScale;
            var widest = Mathf.Min(span.Width, entry.OwnMax * scale);
            var drawnWidth = entry.Element.layout.width * scale;
            return float.IsNaN(drawnWidth) || drawnWidth <= 0 ? widest : Mathf.Min(drawnWidth, widest);
        }

        /// <summary>
        /// The height of an entry's form, from the heights it learnt at this
        /// width; a collapsed entry without a learnt short height is given at
        /// most 32 points.
        /// </summary>
        private static float HeightOf(Entry entry, bool collapsed, float width, float pixel)
        {
            // Example: at width 200 with a 0.5-point pixel, a height measured at width 200.8 is
            // still fresh, since the difference of 0.8 is within 1.5.
            bool Fresh(float measured) => !float.IsNaN(measured) && Mathf.Abs(measured - width) <= 1f + pixel;
            var full = !float.IsNaN(entry.FullHeight) && Fresh(entry.FullWidth) ? entry.FullHeight : float.NaN;
            var shortHeight = !float.IsNaN(entry.ShortHeight) && Fresh(entry.ShortWidth) ? entry.ShortHeight : float.NaN;
            // Full form: the full height, else the short one, else the full height learnt at
            // another width, else 0. An unmeasured entry is placed with no height until it is laid
            // out.
            if (!collapsed)
                return !float.IsNaN(full) ? full : !float.IsNaN(shortHeight) ? shortHeight : float.IsNaN(entry.FullHeight) ? 0f : entry.FullHeight;
            // A collapsed entry without a fresh short height takes the short height learnt at
            // another width, else its full height capped at 32, or 0 when no height is known.
            return !float.IsNaN(shortHeight) ? shortHeight : !float.IsNaN(entry.ShortHeight) ? entry.ShortHeight
                : Mathf.Min(!float.IsNaN(full) ? full : float.IsNaN(entry.FullHeight) ? 0f : entry.FullHeight, 32f);
        }

        /// <summary>
        /// Whether the box shares more than the tolerance horizontally with the band from x to x +
        /// width.
        /// </summary>
        private static bool Across(Rect box, float x, float width) =>
            Mathf.Min(box.xMax, x + width) - Mathf.Max(box.xMin, x) > Tolerance;

        /// <summary>
        /// Two rectangles overlapping by more than the tolerance in each
        /// direction.
        /// </summary>
        private static bool Overlaps(Rect a, Rect b) =>
            Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin) > Tolerance &&
            Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin) > Tolerance;

        /// <summary>Whether the element is in a panel and neither it nor any of its ancestors is hidden.</summary>
        private static bool Owned(VisualElement element)
        {
            // The "hidden" class and display None are checked on the element and on every
            // ancestor.
            if (element?.panel == null || element.ClassListContains("hidden"))
                return false;
            for (var e = element; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None || e.ClassListContains("hidden"))
                    return false;
            return element.style.display != DisplayStyle.None;
        }

        private void SetForm(Entry entry, bool collapsed, bool waiting)
        {
            // The class and the callback run only on a change, so Collapse fires once for each
            // switch.
            if (entry.Collapsed != collapsed)
            {
                entry.Collapsed = collapsed;
                entry.Element.EnableInClassList("stack-collapsed", collapsed);
                entry.Collapse?.Invoke(collapsed);
            }
            if (entry.Waiting != waiting)
            {
                entry.Waiting = waiting;
                // StyleKeyword.Null drops the inline value, so visibility falls back to the
                // stylesheet.
                entry.Element.style.visibility = waiting ? Visibility.Hidden : StyleKeyword.Null;
            }
        }

        private static void Apply(Entry entry, Rect box, Span span)
        {
            // Positions are written relative to the element's parent.
            var element = entry.Element;
            // Without a parent the offset is zero, so the world box is written as it stands.
            var offset = element.parent?.worldBound ?? Rect.zero;
            // The parent has not been laid out yet, so nothing is written this time.
            if (float.IsNaN(offset.width))
                return;
            var style = element.style;
            var scale = entry.DrawnScale;
            // With scale s, the drawn box is s times the layout box. This term moves the layout
            // left so that the drawn left edge lands on box.xMin; example: a width of 150 at 1.5
            // adds 25.
            Set(style, "left", box.xMin - offset.xMin + box.width * (scale - 1) / (2 * scale));
            if (entry.Grow == Grow.Down)
            {
                Set(style, "top", box.yMin - offset.yMin);
                // Down entries are anchored by their top, and Up entries by their bottom; the
                // other edge is cleared so the two do not fight.
                if (style.bottom.keyword != StyleKeyword.Auto)
                    style.bottom = StyleKeyword.Auto;
            }
            else
            {
                Set(style, "bottom", offset.yMax - box.yMax);
                if (style.top.keyword != StyleKeyword.Auto)
                    style.top = StyleKeyword.Auto;
            }
            // The right edge and any translate are cleared, so they do not stretch or shift the
            // placed box.
            if (style.right.keyword != StyleKeyword.Auto)
                style.right = StyleKeyword.Auto;
            if (style.translate.value.x.value != 0 || style.translate.value.y.value != 0)
                style.translate = new Translate(0, 0);
            ApplyWidth(entry, box.width, span);
        }

        /// <summary>
        /// The width an entry is drawn at: a filling entry gets the width it
        /// was placed at, any other the span's width as its maximum, capped
        /// by its own maximum width.
        /// </summary>
        private static void ApplyWidth(Entry entry, float width, Span span)
        {
            // Example: a fill width of 300 at scale 1.5 is declared as 200.
            var scale = entry.DrawnScale;
            // The declared width is laid out unscaled - the scale multiplies afterwards.
            if (span.Fit != Fit.Fill)
            {
                // A non-filling entry keeps its own width and is only capped. OwnMax is already
                // unscaled, so it is not divided.
                Set(entry.Element.style, "maxWidth", Mathf.Min(span.Width / scale, entry.OwnMax));
                return;
            }
            Set(entry.Element.style, "width", width / scale);
        }

        /// <summary>
        /// Writes a pixel length to one of the style's properties, unless it
        /// already holds that length to within a quarter of a point.
        /// </summary>
        private static void Set(IStyle style, string property, float value)
        {
            // A NaN value is never written, so the style keeps its last value.
            if (float.IsNaN(value))
                return;
            var current = property switch
            {
                "left" => style.left,
                "top" => style.top,
                "bottom" => style.bottom,
                "width" => style.width,
                _ => style.maxWidth,
            };
            // Skips a write when the style already holds a pixel length within a quarter point, so
            // settled walks do not dirty the style.
            if (current.keyword == StyleKeyword.Undefined && Mathf.Abs(current.value.value - value) < .25f && current.value.unit == LengthUnit.Pixel)
                return;
            switch (property)
            {
                case "left":
                    style.left = value;
                    return;
                case "top":
                    style.top = value;
                    return;
                case "bottom":
                    style.bottom = value;
                    return;
                case "width":
                    style.width = value;
                    return;
                // Any other property name falls through to maxWidth, matching the read above.
                default:
                    style.maxWidth = value;
                    return;
            }
        }

        /// <summary>A one-line account of where each shown entry stands.</summary>
        public string Describe() =>
            Name + ": " + string.Join("; ", entries.Where(e => e.Shows).Select(e =>
                e.Name + " " +
                (e.Waiting ? "waiting" : $"[{e.Placed.xMin:0},{e.Placed.yMin:0} {e.Placed.width:0}×{e.Placed.height:0}]") +
                (e.Collapsed ? " one line" : "")));
    }
}
