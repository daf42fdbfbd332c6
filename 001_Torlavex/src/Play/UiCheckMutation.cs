/*
 * Finds one visible UI Toolkit element under a set of roots, temporarily changes its inline style
 * and text, and later puts the saved inline values back. Find counts only visible, non-empty
 * matches across all roots, so the spec's index picks the nth such element. Apply stores the
 * element and its prior inline values before writing new ones, and Revert restores them and clears
 * the target. Each instance holds one target, so a second Apply before Revert overwrites the saved
 * values. Measure is static and turns rendered box, text fit, font size, colour and opacity into
 * JSON scaled by sx and sy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;
using Torlavex.UI;

namespace Torlavex.Play
{
    /// <summary>
    /// One checker mutation, with its revert.
    /// </summary>
    public sealed class UiCheckMutation
    {
        private readonly ShotList.Mutation spec;
        private VisualElement target;
        /// <summary>
        /// These hold inline style values, not resolved ones, so Revert puts back the inline
        /// setting, including one that was never set.
        /// </summary>
        private StyleLength oldWidth, oldHeight, oldMinWidth, oldMinHeight,
                            oldMaxWidth, oldMaxHeight, oldFontSize;
        private StyleFloat oldGrow, oldShrink, oldOpacity;
        private StyleTranslate oldTranslate;
        private StyleColor oldColour, oldBackground;
        private StyleEnum<Visibility> oldVisibility;
        private string oldText;

        public UiCheckMutation(ShotList.Mutation spec) { this.spec = spec; }

        /// <summary>
        /// The scoped <i>visible</i> match. The match index counts
        /// only elements that are visible and have a non-empty box.
        /// </summary>
        public VisualElement Find(IEnumerable<VisualElement> roots)
        {
            // The count runs across all roots. With Index 2, if the first root has two qualifying
            // hits, the first qualifying hit in the next root is returned.
            int seen = 0;
            foreach (VisualElement root in roots)
            {
                // Roots not attached to a panel are skipped, and their elements are not counted.
                if (root?.panel == null) continue;
                // Element is matched as an element name; otherwise Class is matched as a class
                // name.
                List<VisualElement> hits = spec.Element != null
                    ? root.Query<VisualElement>(spec.Element).ToList()
                    : root.Query<VisualElement>(className: spec.Class).ToList();

                foreach (VisualElement e in hits)
                {
                    if (!InterfaceOverflow.IsVisible(e)) continue;
                    if (e.worldBound.width <= 0 || e.worldBound.height <= 0) continue;
                    // The post-increment compares before counting, so Index 0 returns the first
                    // qualifying element; an index past the last one falls through to null.
                    if (seen++ == spec.Index) return e;
                }
            }
            return null;
        }

        public void Apply(VisualElement element)
        {
            // Revert acts on this element only.
            target = element;
            IStyle s = element.style;
            IResolvedStyle r = element.resolvedStyle;

            oldWidth = s.width;         oldHeight = s.height;
            oldMinWidth = s.minWidth;   oldMinHeight = s.minHeight;
            oldMaxWidth = s.maxWidth;   oldMaxHeight = s.maxHeight;
            oldGrow = s.flexGrow;       oldShrink = s.flexShrink;
            oldOpacity = s.opacity;     oldTranslate = s.translate;
            oldColour = s.color;        oldBackground = s.backgroundColor;
            oldVisibility = s.visibility;
            oldFontSize = s.fontSize;

            // Growing and shrinking override the size along the
            // parent's flex direction, so that axis is un-flexed
            // while it is measured.
            bool rowParent = element.parent != null &&
                element.parent.resolvedStyle.flexDirection
                    is FlexDirection.Row or FlexDirection.RowReverse;
            // Width is unflexed only under a row parent and Height only under a column parent. A
            // Height change in a row parent keeps the flex values.
            if ((spec.Width.HasValue && rowParent) ||
                (spec.Height.HasValue && !rowParent))
            {
                s.flexGrow = 0;
                s.flexShrink = 0;
            }

            if (spec.Width.HasValue)
            {
                // The new size is the laid-out size plus the delta, pinned through width, min and
                // max. For example, 120 with Width -30 gives 90, and Width -200 clamps to 0.
                float w = Mathf.Max(0, r.width + spec.Width.Value);
                s.width = w; s.minWidth = w; s.maxWidth = w;
            }
            if (spec.Height.HasValue)
            {
                float h = Mathf.Max(0, r.height + spec.Height.Value);
                s.height = h; s.minHeight = h; s.maxHeight = h;
            }
            if (spec.X.HasValue || spec.Y.HasValue)
            {
                // The offset is added to the current resolved translate, so setting only X keeps
                // the existing Y.
                Vector3 t = r.translate;
                s.translate = new Translate(
                    t.x + (spec.X ?? 0), t.y + (spec.Y ?? 0));
            }
            if (spec.FontSize.HasValue) s.fontSize = spec.FontSize.Value;
            // A colour string that does not parse leaves the colour unchanged.
            if (spec.Colour != null &&
                ColorUtility.TryParseHtmlString(spec.Colour, out Color c))
                s.color = c;
            if (spec.Background != null &&
                ColorUtility.TryParseHtmlString(spec.Background, out Color bg))
                s.backgroundColor = bg;
            if (spec.Opacity.HasValue) s.opacity = spec.Opacity.Value;
            if (spec.Hide) s.visibility = Visibility.Hidden;
            // Text is changed only on a TextElement; other elements ignore it.
            if (spec.Text != null && element is TextElement te)
            {
                oldText = te.text;
                te.text = spec.Text;
            }
        }

        public void Revert()
        {
            // Revert without a prior Apply, or called a second time, does nothing.
            if (target == null) return;
            IStyle s = target.style;
            s.width = oldWidth; s.height = oldHeight;
            s.minWidth = oldMinWidth; s.minHeight = oldMinHeight;
            s.maxWidth = oldMaxWidth; s.maxHeight = oldMaxHeight;
            s.flexGrow = oldGrow; s.flexShrink = oldShrink;
            s.opacity = oldOpacity; s.translate = oldTranslate;
            s.color = oldColour; s.backgroundColor = oldBackground;
            s.visibility = oldVisibility;
            s.fontSize = oldFontSize;
            // Text is restored only when Apply saved it.
            if (oldText != null && target is TextElement te) te.text = oldText;
            target = null; oldText = null;
        }

        /// <summary>
        /// What the measurement bench reads off a rendered element.
        /// Pixel boxes are scaled by the given factors so they match
        /// the capture.
        /// </summary>
        public static JObject Measure(VisualElement e, float sx, float sy)
        {
            // Scales both position and size. For example, with sx 2, x 10 and width 50 become 20
            // and 100.
            Rect Px(Rect r) => new(r.x * sx, r.y * sy, r.width * sx, r.height * sy);

            var o = new JObject
            {
                ["rect_px"] = UiCheckExport.RectJson(Px(e.worldBound)),
                ["shows"] = InterfaceOverflow.IsVisible(e)
            };
            if (e is TextElement te && !string.IsNullOrEmpty(te.text))
            {
                Rect inner = te.contentRect;
                // Undefined measure modes give the text's unconstrained size. Comparing it with
                // content_px shows whether the text fits its box.
                Vector2 text = te.MeasureTextSize(te.text, 0, VisualElement.MeasureMode.Undefined,
                    0, VisualElement.MeasureMode.Undefined);
                o["words_px"] = UiCheckExport.RectJson(
                    Px(InterfaceOverlap.Words(te)));
                o["words_needed_px"] = new JArray(
                    Math.Round(text.x * sx, 2), Math.Round(text.y * sy, 2));
                o["content_px"] = new JArray(
                    Math.Round(inner.width * sx, 2),
                    Math.Round(inner.height * sy, 2));
                // Font size is scaled by the vertical factor only.
                o["font_px"] = Math.Round(te.resolvedStyle.fontSize * sy, 2);
            }
            Color fg = e.resolvedStyle.color;
            // Channels run from 0 to 1 and are scaled to 0–255, so 1.0 becomes 255. Alpha is not
            // included; opacity is reported separately.
            o["fg_rgb"] = new JArray(
                Mathf.RoundToInt(fg.r * 255),
                Mathf.RoundToInt(fg.g * 255),
                Mathf.RoundToInt(fg.b * 255));
            o["opacity"] = Math.Round(e.resolvedStyle.opacity, 3);
            return o;
        }
    }
}
