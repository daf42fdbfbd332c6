/*
 * Turns a screen's UI Toolkit panels into a check bundle. ParseSaveName validates a picture name.
 * ViewportId and BundleName build the folder name, and Meta describes the viewport. Walk projects
 * the element trees to picture pixels and numbers the elements it keeps, and Write puts everything
 * on disk. Walk works in two passes. Visit first builds an Entry tree per root, recording drawing
 * order, opacity, world-marker inheritance and the last cover seen. Emit then assigns ids in that
 * order and turns each kept, uncovered entry into a node through Node, which shares one groups
 * dictionary per Walk. Write needs a finished Tree, since it reads its Json and LocalMap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// The interface-check export. A bundle is a picture, its meta, the layout tree of the
    /// screen's elements and, beside them, the local id map and an optional mutation report.
    /// </summary>
    public static class UiCheckExport
    {
        /// <summary>
        /// Written into both the meta and the layout tree, so both files carry the same contract
        /// number.
        /// </summary>
        public const int SchemaVersion = 1;

        /// <summary>
        /// The view a state is judged in: width, height and usable-area insets, in physical pixels.
        /// </summary>
        public sealed class Viewport
        {
            /// <summary>
            /// Width and Height are in physical pixels and are copied into the meta unchanged.
            /// </summary>
            public int Width;
            public int Height;
            /// <summary>The usable area, inside the edges the device cuts into (physical pixels).</summary>
            public Rect Safe;
            /// <summary>
            /// Physical pixels to what the screen measures in: pixels divided by this gives points.
            /// 1 by default.
            /// </summary>
            public float Scale = 1f;

            /// <summary>Published in the bundle's meta.</summary>
            public string InputMode = "desktop_mouse";
            /// <summary>
            /// Copied unchanged into the meta's "platform" field.
            /// </summary>
            public string Platform = "unity-desktop";

            /// <summary>Where a device's edges would cut the screen (physical pixels).</summary>
            public readonly List<Rect> Cutouts = new List<Rect>();
            /// <summary>Where a recognised gesture starts and ends (physical pixels).</summary>
            public readonly List<Rect> Gestures = new List<Rect>();
        }

        /// <summary>The layout tree as it was written, and each retained node's id by its VisualElement.</summary>
        public sealed class Tree
        {
            /// <summary>
            /// Json is what Write saves as layout_tree.json. LocalMap pairs each node id with the
            /// element's Path. Neither is set until Walk finishes.
            /// </summary>
            public JObject Json;
            public JArray LocalMap;
            /// <summary>
            /// Only elements that became nodes have an entry, so a missing key means the element
            /// was dropped or covered.
            /// </summary>
            public readonly Dictionary<VisualElement, string> Ids = new Dictionary<VisualElement, string>();
        }

        /// <summary>The backdrops a picture may be named for.</summary>
        public static readonly string[] Backdrops =
            { "bright", "dark", "busy", "opaque" };
        /// <summary>
        /// One or more runs of lower-case letters and digits joined by single hyphens: "main-menu"
        /// matches, while "Main", "a--b", "-a" and an empty part do not.
        /// </summary>
        static readonly Regex Part = new Regex("^[a-z0-9]+(-[a-z0-9]+)*$");
        /// <summary>
        /// Roles a node inside an "on-parent" panel is allowed to overlap; Node copies them into
        /// allow_overlap_roles.
        /// </summary>
        static readonly string[] OnContents = { "button", "label", "icon", "badge", "slot" };
        /// <summary>
        /// Class names, or class suffixes after "-" or "--", that GroupKey strips, so "slot" and
        /// "slot--selected" end up with the same key.
        /// </summary>
        static readonly string[] StateWords =
        {
            "selected", "hover", "active", "focus", "checked", "disabled", "pressed", "open",
            "on", "off", "lit", "dim", "first", "last", "empty"
        };
        /// <summary>
        /// Roles a node under an interactive ancestor is allowed to overlap, chosen first in Node's
        /// rule order.
        /// </summary>
        static readonly string[] PartRoles = { "label", "icon", "badge", "separator", "container", "slot" };

        /// <summary>
        /// A picture's name: SCREEN__STATE__BACKDROP, optionally followed by __TAG. False with why in
        /// <paramref name="why"/> when the name is not of that form or names an unknown backdrop.
        /// </summary>
        public static bool ParseSaveName(string save, out string screen, out string state,
                                         out string backdrop, out string why)
        {
            // Every out value is cleared first, so a false return never leaves partial results.
            screen = state = backdrop = why = null;
            // A null name, or one with no "__", fails with why left null.
            if (save == null || !save.Contains("__")) return false;
            // "inventory__open__dark__v2" splits into four parts. "a____b" yields an empty part,
            // which the Part test then rejects.
            var parts = save.Split(new[] { "__" }, StringSplitOptions.None);
            // Exactly three or four parts are accepted, each of which must match Part.
            if (parts.Length < 3 || parts.Length > 4
                || parts.Any(p => !Part.IsMatch(p)))
            {
                why = "a bundle's picture is named SCREEN__STATE__BACKDROP or SCREEN__STATE__BACKDROP__TAG, " +
                      "each part lower-case letters, digits and hyphens; not \"" + save + "\"";
                return false;
            }
            // Part has already forced lower case, so this exact lookup sees the backdrop as
            // written.
            if (!Backdrops.Contains(parts[2]))
            {
                why = "the backdrop of \"" + save + "\" is " + parts[2] +
                      "; it is one of " + string.Join(", ", Backdrops);
                return false;
            }
            // A fourth part, the tag, is validated but not returned.
            screen = parts[0]; state = parts[1]; backdrop = parts[2];
            return true;
        }

        /// <summary>
        /// The viewport id a picture's size names: a desktop window names its size (desktop-WxH),
        /// any other layout is its own id.
        /// </summary>
        public static string ViewportId(string layout, int width, int height) =>
            layout == "desktop" ? $"desktop-{width}x{height}" : layout;

        /// <summary>The bundle folder a state/backdrop's picture set is written into.</summary>
        public static string BundleName(string screen, string state, string viewport, string backdrop) =>
            $"{screen}__{state}__{viewport}__{backdrop}";

        /// <summary>The viewport of a desktop window this size, its whole area usable.</summary>
        public static Viewport ForDesktop(int width, int height, float scale) => new Viewport
        {
            Width = width,
            Height = height,
            Scale = scale,
            Safe = new Rect(0, 0, width, height),
        };

        /// <summary>The viewport of a device profile: its screen in physical pixels, usable inside its insets.</summary>
        public static Viewport ForProfile(InterfaceLayout.Profile profile) => new Viewport
        {
            Width = Mathf.RoundToInt(profile.Width * profile.Scale),
            Height = Mathf.RoundToInt(profile.Height * profile.Scale),
            Scale = profile.Scale,
            Safe = Px(new Rect(profile.Safe.Left, profile.Safe.Top, profile.Width - profile.Safe.Left - profile.Safe.Right,
                profile.Height - profile.Safe.Top - profile.Safe.Bottom), profile.Scale),
        };

        static Rect Px(Rect points, float scale) =>
            new Rect(points.x * scale, points.y * scale, points.width * scale, points.height * scale);

        /// <summary>The meta contract, minus backdrop_rgb which the export driver adds from the picture.</summary>
        public static JObject Meta(string screen, string state, string viewportId, string backdrop,
                                   Viewport view)
        {
            // ui_scale is rounded to two places. The crop offset is always zero, control_class is
            // always "candidate" and ground_truth is always null.
            return new JObject
            {
                ["schema_version"] = SchemaVersion,
                ["screen_id"] = screen,
                ["state_id"] = state,
                ["viewport_id"] = viewportId,
                ["backdrop_id"] = backdrop,
                ["viewport"] = new JObject
                {
                    ["width_px"] = view.Width,
                    ["height_px"] = view.Height,
                    ["ui_scale"] = Round(view.Scale),
                    ["input_mode"] = view.InputMode,
                    ["safe_area_px"] = RectJson(view.Safe),
                    ["cutouts_px"] = new JArray(view.Cutouts.Select(RectJson)),
                    ["gesture_zones_px"] = new JArray(view.Gestures.Select(RectJson)),
                },
                ["crop_offset_px"] = new JObject { ["x"] = 0, ["y"] = 0 },
                ["platform"] = view.Platform,
                ["control_class"] = "candidate",
                ["ground_truth"] = null,
            };
        }

        /// <summary>
        /// One visited element, held from Visit until Emit. Sx, Sy and Screen come from its root
        /// panel, so every entry converts with its own panel's scale.
        /// </summary>
        sealed class Entry
        {
            public VisualElement Element;
            public Entry Parent;
            /// <summary>
            /// Draws and Interactive are set only when the element is shown; otherwise they stay
            /// false.
            /// </summary>
            public bool Draws;
            public bool Interactive;
            /// <summary>
            /// Keep is true when the element is shown and draws, takes taps, or has a kept child.
            /// </summary>
            public bool Keep;
            /// <summary>
            /// The product of this element's opacity and all its ancestors' opacities.
            /// </summary>
            public float Opacity;
            /// <summary>
            /// Pre-order index counted across all roots, so it rises with drawing order.
            /// </summary>
            public int Order;
            public float Sx, Sy;
            public Rect Screen;
            // Placed from the world rather than by layout; inherited by its children.
            public bool WorldMarker;
            /// <summary>
            /// Holds every displayed child, kept or not, so Emit can still reach kept grandchildren
            /// under a dropped entry.
            /// </summary>
            public readonly List<Entry> Children = new List<Entry>();
        }

        /// <summary>
        /// The interface tree: a VisualElement tree projected to picture pixels.
        ///
        /// An element is kept when it is displayed, visible and at least half a pixel in size,
        /// and it draws something, takes taps or holds a kept child.
        /// </summary>
        /// <param name="roots">Drawing order: top level panels, last painted last.</param>
        /// <param name="width">Picture width, the output space</param>
        /// <param name="height">Picture height</param>
        public static Tree Walk(IList<VisualElement> roots, int width, int height)
        {
            // One counter is shared by all roots, so every entry of a later panel has a higher
            // Order than every entry of an earlier one.
            int order = 0;
            // Only one cover is tracked. A later cover overwrites an earlier one, so the last
            // cover in drawing order wins.
            int coverOrder = -1;
            VisualElement cover = null;
            var kept = new List<Entry>();

            var tree = new Tree { LocalMap = new JArray() };
            var nodes = new JArray();
            // Maps "parentOrder|groupKey" to a group id; it is shared by every Node call in this
            // Walk.
            var groups = new Dictionary<string, string>();

            foreach (var root in roots)
            {
                // Roots not attached to a panel are skipped entirely.
                if (root?.panel == null) continue;
                var screen = root.worldBound;
                if (screen.width <= 0 || screen.height <= 0) continue;
                // Points to picture pixels per axis. A 960-point-wide root in a 1920-pixel picture
                // gives sx 2, so a 100-point element becomes 200 px.
                float sx = width / screen.width;
                float sy = height / screen.height;

                // Depth-first and pre-order. Order is taken before the children are visited, so a
                // parent always has a lower Order than its descendants.
                Entry Visit(VisualElement element, Entry parent, float opacity, bool marker)
                {
                    var style = element.resolvedStyle;
                    // A display:none element returns null, and its whole subtree is neither
                    // numbered nor visited.
                    if (style.display == DisplayStyle.None) return null;
                    var e = new Entry
                    {
                        Element = element, Parent = parent, Order = order++,
                        Sx = sx, Sy = sy, Screen = screen,
                    };
                    // Opacity multiplies down the tree: 0.5 inside 0.5 gives 0.25.
                    e.Opacity = opacity * style.opacity;
                    // Once an element is a world marker, every descendant is one too.
                    e.WorldMarker = marker || InterfaceOverlap.IsUnplaced(element);
                    // A cover only needs to be visible with a positive width; it is recorded even
                    // if it is later not kept.
                    if (InterfaceOverlap.IsCover(element) && InterfaceOverflow.IsVisible(element)
                        && element.worldBound.width > 0)
                    {
                        cover = element;
                        coverOrder = e.Order;
                    }
                    var bound = element.worldBound;
                    // The half-pixel test uses picture pixels: a 0.2-point line at sx 2 measures
                    // 0.4 px and is not shown.
                    bool shown = InterfaceOverflow.IsVisible(element)
                        && bound.width * sx >= 0.5f && bound.height * sy >= 0.5f;
                    if (shown)
                    {
                        // An element that its clipping ancestors cut off completely counts as not
                        // shown.
                        var part = InterfaceOverflow.ShownPart(element, element.worldBound, screen);
                        shown = part.width > 0 && part.height > 0;
                    }
                    if (shown)
                    {
                        e.Draws = Draws(element);
                        e.Interactive = Interactive(element);
                    }
                    // Children are visited even when this element is not shown; each child's own
                    // tests decide whether it is kept.
                    foreach (var child in element.Children())
                    {
                        var visited = Visit(child, e, e.Opacity, e.WorldMarker);
                        if (visited != null) e.Children.Add(visited);
                    }
                    e.Keep = shown && (e.Draws || e.Interactive || e.Children.Any(k => k.Keep));
                    return e;
                }

                // Top-level entries are added even when not kept, so Emit can still reach their
                // kept descendants.
                var entry = Visit(root, null, 1f, false);
                if (entry != null) kept.Add(entry);
            }

            // A cover hides the kept elements painted before it, other than its own ancestors
            // and descendants.
            void Emit(Entry entry, string parentId)
            {
                // When this entry is not emitted, its children attach to the nearest emitted
                // ancestor's id.
                string id = parentId;
                // Suppose the cover has Order 40. An unrelated kept entry with Order 12 is hidden.
                // Ancestors of the cover have lower Order but are exempt, and its descendants have
                // higher Order, so they are never hidden.
                bool hidden = cover != null && entry.Order < coverOrder
                    && !IsAncestor(cover, entry.Element) && !IsAncestor(entry.Element, cover);
                if (entry.Keep && !hidden)
                {
                    // Ids run el_001, el_002 and so on in emission order. Past 999 the number
                    // simply widens.
                    id = $"el_{tree.Ids.Count + 1:000}";
                    tree.Ids[entry.Element] = id;
                    // z_order is the node's position in the nodes array, so later-painted nodes
                    // get higher values.
                    nodes.Add(Node(entry, id, parentId, nodes.Count, groups));
                    tree.LocalMap.Add(new JObject { ["id"] = id, ["element"] = Path(entry.Element) });
                }
                foreach (var child in entry.Children)
                    Emit(child, id);
            }

            // Emitting waits until every root has been visited, because cover and coverOrder are
            // final only then.
            foreach (var top in kept)
                Emit(top, null);

            tree.Json = new JObject
            {
                ["schema_version"] = SchemaVersion,
                ["coord_space"] = "physical_px_top_left",
                ["nodes"] = nodes,
            };
            return tree;
        }

        static JObject Node(Entry entry, string id, string parentId, int z, Dictionary<string, string> groups)
        {
            // Uses the entry's own root scales, so nodes from different panels each convert
            // correctly.
            Rect ToPx(Rect r) =>
                new Rect(r.x * entry.Sx, r.y * entry.Sy, r.width * entry.Sx, r.height * entry.Sy);

            var element = entry.Element;
            var style = element.resolvedStyle;
            var rect = element.worldBound;
            // The part an ancestor that cuts its children off lets show.
            var visible = InterfaceOverflow.ShownPart(element, rect, entry.Screen);
            // Role comes first because the interactive flag below depends on it being button or
            // input.
            string role = Role(entry);
            // A control that takes taps and picks by position, as a button or input.
            bool interactive = entry.Interactive
                && element.pickingMode == PickingMode.Position
                && (role == "button" || role == "input");
            Rect r = ToPx(rect);
            // Full bleed: a drawn element that reaches an edge of the screen; words and controls
            // are not counted.
            bool fullBleed = role != "button" && role != "input" && role != "label"
                && !(element is TextElement) && TouchesEdge(r, ToPx(entry.Screen));

            // Only the first matching source applies: an interactive ancestor, then an "on-parent"
            // panel, then InterfaceOverlap.InBackRow. With none of them, the array stays empty.
            var rules = new JArray();
            if (InsideControl(entry)) {
                foreach (var n in PartRoles) rules.Add(n);
            } else if (OnParentOfContents(element)) {
                foreach (var n in OnContents) rules.Add(n);
            } else if (InterfaceOverlap.InBackRow(element)) {
                foreach (var n in new[] { "button", "slot", "label", "icon" }) rules.Add(n);
            }

            // Only kept, uncovered entries reach here, so display and visible are always true. The
            // radius uses only the top-left corner scaled by Sx. Padding is top, right, bottom,
            // left, with vertical values scaled by Sy and horizontal values by Sx.
            return new JObject {
                ["id"] = id,
                ["parent_id"] = parentId,
                ["role"] = role,
                ["component_type"] = ComponentType(element),
                ["sibling_group"] = SiblingGroup(entry, groups),
                ["layout_topology"] = Topology(element),
                ["projection_mode"] = entry.WorldMarker ? "world_to_screen" : "screen_space",
                ["rect_px"] = RectJson(r),
                ["visible_rect_px"] = visible.width > 0 && visible.height > 0
                    ? RectJson(ToPx(visible)) : null,
                ["hit_rect_px"] = interactive ? RectJson(r) : null,
                ["clip_rect_px"] = RectJson(ToPx(ClipOf(element, entry.Screen))),
                ["z_order"] = z,
                ["display"] = true,
                ["visible"] = true,
                ["opacity"] = Round(Mathf.Clamp01(entry.Opacity)),
                ["interactable"] = interactive,
                ["enabled"] = element.enabledInHierarchy,
                ["selected"] = Selected(element),
                ["scrollable_axes"] = ScrollAxes(element),
                ["allow_overlap_roles"] = rules,
                ["full_bleed"] = fullBleed,
                ["nesting_border_depth"] = BorderDepth(element),
                ["tokens"] = new JObject
                {
                    ["radius_px"] = Round(style.borderTopLeftRadius * entry.Sx),
                    ["padding_px"] = new JArray(
                        Round(style.paddingTop * entry.Sy), Round(style.paddingRight * entry.Sx),
                        Round(style.paddingBottom * entry.Sy), Round(style.paddingLeft * entry.Sx)),
                },
                ["text"] = TextJson(entry),
            };
        }

        /// <summary>
        /// The text a player reads, in the terms the export's records measure it in: physical
        /// pixels at the window's scale.
        /// </summary>
        static JToken TextJson(Entry entry)
        {
            // Returns null for non-text elements and for blank text.
            var text = entry.Element as TextElement;
            if (text == null || string.IsNullOrWhiteSpace(text.text)) return null;

            var style = text.resolvedStyle;
            var content = text.contentRect;
            // Normal and PreWrap text is measured at the content width plus half a point; other
            // text is measured at unbounded width.
            bool wraps = style.whiteSpace == WhiteSpace.Normal || style.whiteSpace == WhiteSpace.PreWrap;
            var measured = text.MeasureTextSize(text.text,
                wraps ? content.width + 0.5f : 0,
                wraps ? VisualElement.MeasureMode.Exactly : VisualElement.MeasureMode.Undefined,
                0, VisualElement.MeasureMode.Undefined);
            // Lines by the measured height ratio; a line counts even when a word is wider
            // than the width it is laid out in.
            float lineHeight = text.MeasureTextSize("Ag", 0, VisualElement.MeasureMode.Undefined,
                0, VisualElement.MeasureMode.Undefined).y;
            // A measured height of 47 with a line height of 16 gives 2.94, which rounds to 3
            // lines. A NaN height or a zero line height counts as 1 line.
            int lines = lineHeight <= 0 || float.IsNaN(measured.y) ? 1
                : Mathf.Max(1, Mathf.RoundToInt(measured.y / lineHeight));
            // Truncated means non-wrapping text is more than 1.5 points wider than its content
            // box, or any text is more than 1.5 points taller. A content box with zero width or
            // height never counts as truncated.
            bool truncated = content.width > 0 && content.height > 0 && !float.IsNaN(measured.x)
                && ((!wraps && measured.x > content.width + 1.5f) || measured.y > content.height + 1.5f);
            // The words' own band, not the element's box.
            var words = InterfaceOverlap.Words(text);
            // With a band starting at y 100, a line height of 20, a band height of 40 and Sy 2,
            // the result is (100 + 20 × 0.8) × 2 = 232 px.
            float baseline = (words.yMin + Mathf.Min(lineHeight, words.height) * LineBaseline) * entry.Sy;
            // Channels are scaled from 0–1 to 0–255 and rounded; alpha is not exported.
            var fg = style.color;
            return new JObject {
                ["value"] = text.text,
                ["font_px"] = Round(style.fontSize * entry.Sy),
                ["font_family"] = style.unityFontStyleAndWeight == FontStyle.Bold
                    || style.unityFontStyleAndWeight == FontStyle.BoldAndItalic ? "body-bold" : "body",
                ["is_truncated"] = truncated,
                ["line_count"] = lines,
                ["baseline_y_px"] = Round(baseline),
                ["fg_rgb"] = new JArray(
                    Mathf.RoundToInt(fg.r * 255), Mathf.RoundToInt(fg.g * 255), Mathf.RoundToInt(fg.b * 255)),
            };
        }

        /// <summary>Where the baseline sits in a line, as a fraction of its height from the top.</summary>
        const float LineBaseline = 0.8f;

        /// <summary>
        /// Whether an element paints anything: a background, an image, a border, words or
        /// custom content.
        /// </summary>
        static bool Draws(VisualElement e)
        {
            // Checks run in order and the first match returns true. An alpha at or below 0.01
            // counts as not painted for both the background and the borders.
            var s = e.resolvedStyle;
            if (s.backgroundColor.a > 0.01f) return true;
            var bg = s.backgroundImage;
            if (bg.texture != null || bg.sprite != null || bg.renderTexture != null
                || bg.vectorImage != null) return true;
            if (e is Image img && (img.image != null || img.sprite != null || img.vectorImage != null)) return true;
            if ((s.borderTopWidth > 0 && s.borderTopColor.a > 0.01f)
                || (s.borderBottomWidth > 0 && s.borderBottomColor.a > 0.01f)
                || (s.borderLeftWidth > 0 && s.borderLeftColor.a > 0.01f)
                || (s.borderRightWidth > 0 && s.borderRightColor.a > 0.01f)) return true;
            if (e is TextElement text && !string.IsNullOrWhiteSpace(text.text)) return true;
            // A custom drawing callback counts as drawing even though what it paints is not
            // inspected.
            return e.generateVisualContent != null;
        }

        /// <summary>
        /// Tap handling is decided entirely by InterfaceOverlap.TakesTaps.
        /// </summary>
        static bool Interactive(VisualElement e) => InterfaceOverlap.TakesTaps(e);

        /// <summary>
        /// The first matching check wins. A TextField is "input" even when it takes taps, and any
        /// other tap-taking element is "button" whatever its classes.
        /// </summary>
        static string Role(Entry entry)
        {
            var e = entry.Element;
            if (e is TextField) return "input";
            if (entry.Interactive) return "button";
            if (e.GetClasses().Any(c => c.Contains("backdrop"))) return "backdrop";
            if (entry.WorldMarker) return "world_marker";
            if (e.GetClasses().Any(c => c.Contains("badge"))) return "badge";
            if (e is TextElement text && !string.IsNullOrWhiteSpace(text.text)) return "label";
            var bound = e.worldBound;
            float w = bound.width * entry.Sx;
            float h = bound.height * entry.Sy;
            // A thin drawn stroke, at least four times as long as it is thick.
            if (entry.Draws && e.childCount == 0 && (w <= 4f || h <= 4f)
                && Mathf.Max(w, h) >= 4f * Mathf.Max(1f, Mathf.Min(w, h))) return "separator";
            // Class names give a separator role even to elements that fail the size test above.
            if (e.GetClasses().Any(c => c.Contains("separator") || c.EndsWith("-sep"))) return "separator";
            if (e.GetClasses().Any(c => c.Contains("slot"))) return "slot";
            // An element that draws an image source and has no kept children is treated as an
            // icon.
            if (entry.Draws && !entry.Children.Any(c => c.Keep))
            {
                var bg = e.resolvedStyle.backgroundImage;
                if (e is Image || bg.texture != null || bg.sprite != null || bg.vectorImage != null
                    || e.generateVisualContent != null)
                    return "icon";
            }
            // Anything left, drawn or not, is a container.
            return "container";
        }

        /// <summary>
        /// "free" means a root or an absolutely positioned element. Otherwise a wrapping parent
        /// gives "grid", a column or column-reverse parent gives "col", and a row parent gives
        /// "row".
        /// </summary>
        static string Topology(VisualElement e) =>
            e.parent == null || e.resolvedStyle.position == Position.Absolute ? "free"
                : e.parent.resolvedStyle.flexWrap == Wrap.Wrap || e.parent.resolvedStyle.flexWrap == Wrap.WrapReverse ? "grid"
                : e.parent.resolvedStyle.flexDirection != FlexDirection.Row
                    && e.parent.resolvedStyle.flexDirection != FlexDirection.RowReverse ? "col"
                : "row";

        static JToken SiblingGroup(Entry entry, Dictionary<string, string> groups) {
            var parent = entry.Parent;
            // Roots and absolutely positioned elements never join a group.
            if (parent == null
                || entry.Element.resolvedStyle.position == Position.Absolute) return null;
            var e = entry.Element;
            // Elements with words are not grouped, bar round buttons.
            if (HasWords(e) && !(e is RoundButton)) return null;
            var key = GroupKey(e);
            if (key == null) return null;
            // The count includes this entry itself, so at least one other kept, in-flow sibling
            // with the same key is needed.
            int n = parent.Children.Count(child =>
                child.Keep && child.Element.resolvedStyle.position != Position.Absolute
                && GroupKey(child.Element) == key);
            if (n < 2) return null;
            // Prefixing the parent's Order keeps equal keys under different parents in separate
            // groups. Groups are numbered grp_01, grp_02 and so on in first-seen order.
            string sibling = $"{parent.Order}|{key}";
            if (!groups.TryGetValue(sibling, out var g))
                groups[sibling] = g = $"grp_{groups.Count + 1:00}";
            return g;
        }

        /// <summary>The element's type and its classes, without Unity's own and without state classes.</summary>
        static string GroupKey(VisualElement e)
        {
            // A Button with classes "unity-button", "slot" and "slot--selected" gets the key
            // "Button:slot". The ordinal sort makes class order irrelevant.
            var classes = e.GetClasses()
                .Where(c => !c.StartsWith("unity-")
                    && !StateWords.Any(w => c == w || c.EndsWith("-" + w) || c.EndsWith("--" + w)))
                .OrderBy(c => c, StringComparer.Ordinal)
                .ToList();
            // An element with no remaining classes has no key and is never grouped.
            if (classes.Count == 0) return null;
            return e.GetType().Name + ":" + string.Join(" ", classes);
        }

        /// <summary>
        /// The first matching case wins, so Button is matched before Label and TextElement, which
        /// it would otherwise also fall under.
        /// </summary>
        static string ComponentType(VisualElement e) => e switch
        {
            RoundButton => "round-button",
            Button => "button",
            Toggle => "toggle",
            BaseSlider<float> or BaseSlider<int> => "slider",
            DropdownField => "dropdown",
            TextField => "text-field",
            ScrollView => "scroll-view",
            Image => "image",
            Label => "label",
            TextElement => "text",
            _ => "element",
        };

        /// <summary>Selected: a toggle that is on, or a class that marks it selected.</summary>
        static bool Selected(VisualElement e)
        {
            // A toggle counts as selected through its value; any other element only through a
            // class.
            if (e is Toggle toggle && toggle.value) return true;
            return e.GetClasses().Any(c => c == "selected" || c.EndsWith("-selected") || c.EndsWith("--selected"));
        }

        /// <summary>The axes a scroll container scrolls on, by the ScrollView it is inside.</summary>
        static JArray ScrollAxes(VisualElement e)
        {
            // The nearest ScrollView ancestor decides the axes, not the element itself. Outside
            // any ScrollView the array is empty.
            var axes = new JArray();
            var scroll = e.GetFirstAncestorOfType<ScrollView>();
            if (scroll == null) return axes;
            if (scroll.mode == ScrollViewMode.Horizontal || scroll.mode == ScrollViewMode.VerticalAndHorizontal)
                axes.Add("x");
            if (scroll.mode == ScrollViewMode.Vertical || scroll.mode == ScrollViewMode.VerticalAndHorizontal)
                axes.Add("y");
            return axes;
        }

        /// <summary>The part of the screen an element's clipping ancestors let it show in.</summary>
        static Rect ClipOf(VisualElement e, Rect screen) => InterfaceOverflow.ShownPart(e, screen, screen);

        /// <summary>Stacked boxes with a visible border: the card inside a panel, the tab inside that, and so on.</summary>
        static int BorderDepth(VisualElement e)
        {
            // Counts the element itself and every ancestor with a visible top or left border;
            // right and bottom borders are not checked.
            int depth = 0;
            for (var a = e; a != null; a = a.parent)
            {
                var s = a.resolvedStyle;
                if ((s.borderTopWidth > 0 && s.borderTopColor.a > 0.01f)
                    || (s.borderLeftWidth > 0 && s.borderLeftColor.a > 0.01f)) depth++;
            }
            return depth;
        }

        static bool InsideControl(Entry entry)
        {
            // Walks Entry parents, so an interactive ancestor counts even if it was never emitted.
            for (var p = entry.Parent; p != null; p = p.Parent)
                if (p.Interactive) return true;
            return false;
        }

        /// <summary>
        /// Has a word to read: the element itself, or one inside it.
        /// </summary>
        static bool HasWords(VisualElement e)
        {
            if (e is TextElement t && !string.IsNullOrWhiteSpace(t.text)) return true;
            // Searches the element's subtree for any text element with non-blank text.
            return e.Query<TextElement>().Where(x => !string.IsNullOrWhiteSpace(x.text)).First() != null;
        }

        /// <summary>
        /// Inside a panel marked "on-parent": the element itself or any ancestor below the root.
        /// </summary>
        static bool OnParentOfContents(VisualElement e) {
            // The loop stops at the topmost element, so that element's own class is never checked.
            for (var a = e; a?.parent != null; a = a.parent)
                if (a.ClassListContains("on-parent")) return true;
            return false;
        }

        /// <summary>Whether a rect reaches within a pixel of any edge of the screen.</summary>
        static bool TouchesEdge(Rect r, Rect screen) =>
            r.xMin <= screen.xMin + 1f || r.yMin <= screen.yMin + 1f
            || r.xMax >= screen.xMax - 1f || r.yMax >= screen.yMax - 1f;

        static bool IsAncestor(VisualElement ancestor, VisualElement element)
        {
            // The search starts at the parent, so an element is never its own ancestor. A null
            // element gives false.
            for (var a = element?.parent; a != null; a = a.parent)
                if (a == ancestor) return true;
            return false;
        }

        /// <summary>
        /// Writes a bundle: the picture, the optional interface layer, meta and layout tree into the
        /// bundle's folder, and the local id map and mutation report into the shared local folder.
        /// </summary>
        public static string Write(string folder, string bundleName, byte[] raw, byte[] interfaceLayer,
                                    JObject meta, Tree tree, JObject mutation)
        {
            // Every bundle shares the local folder, so each Write replaces local_id_map.json, and
            // mutation.json when one is given.
            var dir = System.IO.Path.Combine(folder, bundleName);
            var localDir = System.IO.Path.Combine(folder, "local");
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(localDir);
            File.WriteAllBytes(System.IO.Path.Combine(dir, "raw.png"), raw);
            // Optional: only when an interface layer was drawn.
            if (interfaceLayer != null)
                File.WriteAllBytes(System.IO.Path.Combine(dir, "ui_layer_rgba.png"), interfaceLayer);
            File.WriteAllText(System.IO.Path.Combine(dir, "meta.json"), meta.ToString(Formatting.Indented));
            File.WriteAllText(System.IO.Path.Combine(dir, "layout_tree.json"), tree.Json.ToString(Formatting.Indented));
            File.WriteAllText(System.IO.Path.Combine(localDir, "local_id_map.json"), tree.LocalMap.ToString(Formatting.Indented));
            if (mutation != null)
                File.WriteAllText(System.IO.Path.Combine(localDir, "mutation.json"), mutation.ToString(Formatting.Indented));
            // Returns the bundle folder, not the local folder.
            return dir;
        }

        /// <summary>
        /// Produces a path like "VisualElement#root[0]/Button#play[2]". The index is the element's
        /// position in its parent, and 0 for the root. "#name" is left out when the name is empty.
        /// </summary>
        public static string Path(VisualElement element)
        {
            var parts = new List<string>();
            for (VisualElement e = element; e != null; e = e.parent)
                parts.Add($"{e.GetType().Name}{(string.IsNullOrEmpty(e.name) ? "" : "#" + e.name)}[{e.parent?.IndexOf(e) ?? 0}]");
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// All four values are rounded to two places, and NaN or infinite values become 0.
        /// </summary>
        public static JObject RectJson(Rect r) => new JObject
        {
            ["x"] = Round(r.x),
            ["y"] = Round(r.y),
            ["w"] = Round(r.width),
            ["h"] = Round(r.height),
        };

        /// <summary>
        /// Returns a double so JSON gets a rounded number, for example 12.345678 becomes 12.35; NaN
        /// and infinities become 0.
        /// </summary>
        static double Round(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0 : Math.Round(v, 2);
    }
}
