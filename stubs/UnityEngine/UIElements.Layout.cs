// Stands in for Unity: element rects and resolved style (UnityEngine.UIElements). Not the engine; only what Torlavex calls.
// No layout engine: a rect is the explicit left/top/width/height (percent of the parent), stretched between
// left and right (top and bottom) when absolute, the panel size for a panel or document root, else zero.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Works out resolved style, rects and coordinate changes for elements from their inline style
    /// alone, each time they are read. ResolvedStyle reads a set value or falls back to a fixed
    /// default or to the parent's value for inherited properties. The layout getter builds each
    /// rect from the parent's rect, explicit lengths, absolute insets or an intrinsic measure, and
    /// caches it only while s_LayoutCache is active. ToParent and FromParent apply translate, scale
    /// and rotation about the transform origin. The world and local conversions, and the extension
    /// methods, chain those steps up the parent links.
    /// </summary>
    public interface IResolvedStyle
    {
        Align alignContent { get; }
        Align alignItems { get; }
        Align alignSelf { get; }
        Color backgroundColor { get; }
        Background backgroundImage { get; }
        BackgroundPosition backgroundPositionX { get; }
        BackgroundPosition backgroundPositionY { get; }
        BackgroundRepeat backgroundRepeat { get; }
        BackgroundSize backgroundSize { get; }
        Color borderBottomColor { get; }
        float borderBottomLeftRadius { get; }
        float borderBottomRightRadius { get; }
        float borderBottomWidth { get; }
        Color borderLeftColor { get; }
        float borderLeftWidth { get; }
        Color borderRightColor { get; }
        float borderRightWidth { get; }
        Color borderTopColor { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderTopWidth { get; }
        float bottom { get; }
        Color color { get; }
        DisplayStyle display { get; }
        StyleFloat flexBasis { get; }
        FlexDirection flexDirection { get; }
        float flexGrow { get; }
        float flexShrink { get; }
        Wrap flexWrap { get; }
        float fontSize { get; }
        float height { get; }
        Justify justifyContent { get; }
        float left { get; }
        float letterSpacing { get; }
        float marginBottom { get; }
        float marginLeft { get; }
        float marginRight { get; }
        float marginTop { get; }
        StyleFloat maxHeight { get; }
        StyleFloat maxWidth { get; }
        StyleFloat minHeight { get; }
        StyleFloat minWidth { get; }
        float opacity { get; }
        float paddingBottom { get; }
        float paddingLeft { get; }
        float paddingRight { get; }
        float paddingTop { get; }
        Position position { get; }
        float right { get; }
        Rotate rotate { get; }
        Scale scale { get; }
        TextOverflow textOverflow { get; }
        TextShadow textShadow { get; }
        float top { get; }
        Vector3 transformOrigin { get; }
        IEnumerable<TimeValue> transitionDuration { get; }
        IEnumerable<StylePropertyName> transitionProperty { get; }
        Vector3 translate { get; }
        Color unityBackgroundImageTintColor { get; }
        FontDefinition unityFontDefinition { get; }
        FontStyle unityFontStyleAndWeight { get; }
        float unitySliceScale { get; }
        TextAnchor unityTextAlign { get; }
        Visibility visibility { get; }
        WhiteSpace whiteSpace { get; }
        float width { get; }
    }

    /// <summary>
    /// Values come only from the element's inline style, its parent or fixed defaults. Unity's
    /// resolvedStyle holds the result of the style pass, which also includes style sheets. Width,
    /// height, left and top repeat the rect from the layout getter.
    /// </summary>
    sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement e;
        public ResolvedStyle(VisualElement element) { e = element; }
        IStyle s => e.style;
        float ParentWidth => e.hierarchy.parent?.layout.width ?? 0f;
        ResolvedStyle Up => (ResolvedStyle)e.hierarchy.parent?.resolvedStyle;

        static bool Set<T>(T v) where T : IStyleValue<Length> => v.keyword == StyleKeyword.Undefined;
        float Len(StyleLength v, float fallback = 0f) => v.keyword == StyleKeyword.Undefined ? v.value.Resolve(ParentWidth) : fallback;
        static float Num(StyleFloat v, float fallback) => v.keyword == StyleKeyword.Undefined ? v.value : fallback;
        static Color Col(StyleColor v, Color fallback) => v.keyword == StyleKeyword.Undefined ? v.value : fallback;
        static T En<T>(StyleEnum<T> v, T fallback) where T : struct, IConvertible => v.keyword == StyleKeyword.Undefined ? v.value : fallback;
        StyleFloat Limit(StyleLength v) => v.keyword == StyleKeyword.Undefined ? new StyleFloat(v.value.Resolve(ParentWidth)) : new StyleFloat(StyleKeyword.None);

        public Align alignContent => En(s.alignContent, Align.FlexStart);
        public Align alignItems => En(s.alignItems, Align.Stretch);
        public Align alignSelf => En(s.alignSelf, Align.Auto);
        public Color backgroundColor => Col(s.backgroundColor, Color.clear);
        public Background backgroundImage => s.backgroundImage.keyword == StyleKeyword.Undefined ? s.backgroundImage.value : default;
        public BackgroundPosition backgroundPositionX => s.backgroundPositionX.keyword == StyleKeyword.Undefined ? s.backgroundPositionX.value : new BackgroundPosition(BackgroundPositionKeyword.Center);
        public BackgroundPosition backgroundPositionY => s.backgroundPositionY.keyword == StyleKeyword.Undefined ? s.backgroundPositionY.value : new BackgroundPosition(BackgroundPositionKeyword.Center);
        public BackgroundRepeat backgroundRepeat => s.backgroundRepeat.keyword == StyleKeyword.Undefined ? s.backgroundRepeat.value : new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat);
        public BackgroundSize backgroundSize => s.backgroundSize.keyword == StyleKeyword.Undefined ? s.backgroundSize.value : new BackgroundSize(Length.Auto(), Length.Auto());
        public Color borderBottomColor => Col(s.borderBottomColor, Color.clear);
        public float borderBottomLeftRadius => Len(s.borderBottomLeftRadius);
        public float borderBottomRightRadius => Len(s.borderBottomRightRadius);
        public float borderBottomWidth => Num(s.borderBottomWidth, 0);
        public Color borderLeftColor => Col(s.borderLeftColor, Color.clear);
        public float borderLeftWidth => Num(s.borderLeftWidth, 0);
        public Color borderRightColor => Col(s.borderRightColor, Color.clear);
        public float borderRightWidth => Num(s.borderRightWidth, 0);
        public Color borderTopColor => Col(s.borderTopColor, Color.clear);
        public float borderTopLeftRadius => Len(s.borderTopLeftRadius);
        public float borderTopRightRadius => Len(s.borderTopRightRadius);
        public float borderTopWidth => Num(s.borderTopWidth, 0);
        public float bottom => Len(s.bottom, float.NaN);
        public Color color => Col(s.color, Up?.color ?? Color.black);
        public DisplayStyle display => En(s.display, DisplayStyle.Flex);
        public StyleFloat flexBasis => s.flexBasis.keyword == StyleKeyword.Undefined ? new StyleFloat(s.flexBasis.value.Resolve(ParentWidth)) : new StyleFloat(StyleKeyword.Auto);
        public FlexDirection flexDirection => En(s.flexDirection, FlexDirection.Column);
        public float flexGrow => Num(s.flexGrow, 0);
        public float flexShrink => Num(s.flexShrink, 1);
        public Wrap flexWrap => En(s.flexWrap, Wrap.NoWrap);
        public float fontSize => s.fontSize.keyword == StyleKeyword.Undefined ? s.fontSize.value.Resolve(Up?.fontSize ?? 12f) : Up?.fontSize ?? 12f;
        public float height => e.layout.height;
        public Justify justifyContent => En(s.justifyContent, Justify.FlexStart);
        public float left => e.layout.x;
        public float letterSpacing => s.letterSpacing.keyword == StyleKeyword.Undefined ? s.letterSpacing.value.value : Up?.letterSpacing ?? 0f;
        public float marginBottom => Len(s.marginBottom);
        public float marginLeft => Len(s.marginLeft);
        public float marginRight => Len(s.marginRight);
        public float marginTop => Len(s.marginTop);
        public StyleFloat maxHeight => Limit(s.maxHeight);
        public StyleFloat maxWidth => Limit(s.maxWidth);
        public StyleFloat minHeight => s.minHeight.keyword == StyleKeyword.Undefined ? new StyleFloat(s.minHeight.value.Resolve(ParentWidth)) : new StyleFloat(StyleKeyword.Auto);
        public StyleFloat minWidth => s.minWidth.keyword == StyleKeyword.Undefined ? new StyleFloat(s.minWidth.value.Resolve(ParentWidth)) : new StyleFloat(StyleKeyword.Auto);
        public float opacity => Num(s.opacity, 1);
        public float paddingBottom => Len(s.paddingBottom);
        public float paddingLeft => Len(s.paddingLeft);
        public float paddingRight => Len(s.paddingRight);
        public float paddingTop => Len(s.paddingTop);
        public Position position => En(s.position, Position.Relative);
        public float right => Len(s.right, float.NaN);
        public Rotate rotate => s.rotate.keyword == StyleKeyword.Undefined ? s.rotate.value : Rotate.None();
        public Scale scale => s.scale.keyword == StyleKeyword.Undefined ? s.scale.value : Scale.None();
        public TextOverflow textOverflow => En(s.textOverflow, TextOverflow.Clip);
        public TextShadow textShadow => s.textShadow.keyword == StyleKeyword.Undefined ? s.textShadow.value : Up?.textShadow ?? default;
        public float top => e.layout.y;
        public Vector3 transformOrigin
        {
            get
            {
                var l = e.layout;
                if (s.transformOrigin.keyword != StyleKeyword.Undefined) return new Vector3(l.width / 2, l.height / 2, 0);
                var o = s.transformOrigin.value;
                return new Vector3(o.x.Resolve(l.width), o.y.Resolve(l.height), o.z);
            }
        }
        public IEnumerable<TimeValue> transitionDuration => s.transitionDuration.keyword == StyleKeyword.Undefined && s.transitionDuration.value != null ? s.transitionDuration.value.ToArray() : new[] { new TimeValue(0) };
        public IEnumerable<StylePropertyName> transitionProperty => s.transitionProperty.keyword == StyleKeyword.Undefined && s.transitionProperty.value != null ? s.transitionProperty.value.ToArray() : new[] { new StylePropertyName("all") };
        public Vector3 translate
        {
            get
            {
                if (s.translate.keyword != StyleKeyword.Undefined) return Vector3.zero;
                var t = s.translate.value; var l = e.layout;
                return new Vector3(t.x.Resolve(l.width), t.y.Resolve(l.height), t.z);
            }
        }
        public Color unityBackgroundImageTintColor => Col(s.unityBackgroundImageTintColor, Color.white);
        public FontDefinition unityFontDefinition => s.unityFontDefinition.keyword == StyleKeyword.Undefined ? s.unityFontDefinition.value : Up?.unityFontDefinition ?? default;
        public FontStyle unityFontStyleAndWeight => En(s.unityFontStyleAndWeight, Up?.unityFontStyleAndWeight ?? FontStyle.Normal);
        public float unitySliceScale => Num(s.unitySliceScale, 1);
        public TextAnchor unityTextAlign => En(s.unityTextAlign, Up?.unityTextAlign ?? TextAnchor.UpperLeft);
        public Visibility visibility => En(s.visibility, Up?.visibility ?? Visibility.Visible);
        public WhiteSpace whiteSpace => En(s.whiteSpace, Up?.whiteSpace ?? WhiteSpace.Normal);
        public float width => e.layout.width;
    }

    public partial class VisualElement
    {
        internal Vector2 m_ScrollShift;

        internal Vector2 PanelSize()
        {
            float scale = m_Panel?.scaledPixelsPerPoint ?? 1f;
            if (scale <= 0) scale = 1f;
            return new Vector2(Screen.width / scale, Screen.height / scale);
        }

        // Layouts kept while a read-only pass (picking) runs; none is kept while measuring.
        internal static Dictionary<VisualElement, Rect> s_LayoutCache;
        static int s_Measuring;

        /// <summary>
        /// In Unity, layout is the rect stored by the last layout pass, so it changes only after
        /// that pass runs. Here it is computed again on every read, unless a cache is active, so a
        /// style change shows up at once.
        /// </summary>
        public Rect layout
        {
            get
            {
                if (s_LayoutCache == null || s_Measuring > 0) return ComputeLayout();
                if (!s_LayoutCache.TryGetValue(this, out var known)) s_LayoutCache[this] = known = ComputeLayout();
                return known;
            }
        }

        /// <summary>
        /// There is no flexbox pass. A relative child is placed at its own left or top plus margin,
        /// never after its siblings. Justify, align, flex-grow, flex-shrink, flex-basis, padding
        /// and border have no effect on where a child goes. Unity's layout engine does all of
        /// these. For example, two relative children with no insets or margins both get x = 0 and y
        /// = 0.
        /// </summary>
        Rect ComputeLayout()
        {
            {
                if (m_HierarchyParent == null)
                {
                    if (m_Panel != null) { var size = PanelSize(); return new Rect(0, 0, size.x, size.y); }
                    return Rect.zero;
                }
                var st = style;
                if (st.display.keyword == StyleKeyword.Undefined && st.display.value == DisplayStyle.None) return Rect.zero;
                var parentBox = m_HierarchyParent.layout;
                float pw = parentBox.width, ph = parentBox.height;
                bool absolute = st.position.keyword == StyleKeyword.Undefined && st.position.value == Position.Absolute;
                bool hasLeft = IsSet(st.left), hasRight = IsSet(st.right), hasTop = IsSet(st.top), hasBottom = IsSet(st.bottom);
                float w, h;
                Vector2 intrinsic = default; bool measured = false;
                if (IsSet(st.width)) w = st.width.value.Resolve(pw);
                else if (m_FillsParent) w = pw;
                else if (absolute && hasLeft && hasRight) w = pw - st.left.value.Resolve(pw) - st.right.value.Resolve(pw);
                else { intrinsic = Intrinsic(); measured = true; w = intrinsic.x; }
                if (IsSet(st.height)) h = st.height.value.Resolve(ph);
                else if (m_FillsParent) h = ph;
                else if (absolute && hasTop && hasBottom) h = ph - st.top.value.Resolve(ph) - st.bottom.value.Resolve(ph);
                else { if (!measured) intrinsic = Intrinsic(); h = intrinsic.y; }
                if (IsSet(st.maxWidth)) w = Math.Min(w, st.maxWidth.value.Resolve(pw));
                if (IsSet(st.minWidth)) w = Math.Max(w, st.minWidth.value.Resolve(pw));
                if (IsSet(st.maxHeight)) h = Math.Min(h, st.maxHeight.value.Resolve(ph));
                if (IsSet(st.minHeight)) h = Math.Max(h, st.minHeight.value.Resolve(ph));
                float ml = IsSet(st.marginLeft) ? st.marginLeft.value.Resolve(pw) : 0f, mt = IsSet(st.marginTop) ? st.marginTop.value.Resolve(pw) : 0f;
                float x = hasLeft ? st.left.value.Resolve(pw) + ml : absolute && hasRight ? pw - st.right.value.Resolve(pw) - w : ml;
                float y = hasTop ? st.top.value.Resolve(ph) + mt : absolute && hasBottom ? ph - st.bottom.value.Resolve(ph) - h : mt;
                return new Rect(x, y, Math.Max(0, w), Math.Max(0, h));
            }
        }

        static bool IsSet(StyleLength v) => v.keyword == StyleKeyword.Undefined && !v.value.IsAuto();

        bool m_Measuring; // a child sized by its parent, which measures its children, would loop

        Vector2 Intrinsic()
        {
            if (m_Measuring) return Vector2.zero;
            m_Measuring = true; s_Measuring++;
            try
            {
                var m = DoMeasure(float.NaN, MeasureMode.Undefined, float.NaN, MeasureMode.Undefined);
                return new Vector2(float.IsNaN(m.x) ? 0 : m.x, float.IsNaN(m.y) ? 0 : m.y);
            }
            finally { m_Measuring = false; s_Measuring--; }
        }

        public Rect contentRect
        {
            get
            {
                var l = layout; var r = resolvedStyle;
                float left = r.paddingLeft + r.borderLeftWidth, top = r.paddingTop + r.borderTopWidth;
                return new Rect(left, top, Math.Max(0, l.width - left - r.paddingRight - r.borderRightWidth), Math.Max(0, l.height - top - r.paddingBottom - r.borderBottomWidth));
            }
        }

        internal Vector2 ToParent(Vector2 p)
        {
            var l = layout;
            var r = resolvedStyle;
            Vector3 origin = r.transformOrigin, move = r.translate, sc = r.scale.value;
            float deg = r.rotate.angle.ToDegrees();
            float dx = (p.x - origin.x) * sc.x, dy = (p.y - origin.y) * sc.y;
            if (deg != 0)
            {
                double a = deg * Math.PI / 180.0, c = Math.Cos(a), s = Math.Sin(a);
                float rx = (float)(dx * c - dy * s), ry = (float)(dx * s + dy * c);
                dx = rx; dy = ry;
            }
            return new Vector2(l.x + m_ScrollShift.x + move.x + origin.x + dx, l.y + m_ScrollShift.y + move.y + origin.y + dy);
        }

        internal Vector2 FromParent(Vector2 p)
        {
            var l = layout;
            var r = resolvedStyle;
            Vector3 origin = r.transformOrigin, move = r.translate, sc = r.scale.value;
            float deg = r.rotate.angle.ToDegrees();
            float dx = p.x - l.x - m_ScrollShift.x - move.x - origin.x, dy = p.y - l.y - m_ScrollShift.y - move.y - origin.y;
            if (deg != 0)
            {
                double a = -deg * Math.PI / 180.0, c = Math.Cos(a), s = Math.Sin(a);
                float rx = (float)(dx * c - dy * s), ry = (float)(dx * s + dy * c);
                dx = rx; dy = ry;
            }
            return new Vector2(origin.x + (sc.x != 0 ? dx / sc.x : 0), origin.y + (sc.y != 0 ? dy / sc.y : 0));
        }

        internal Vector2 LocalToWorldPoint(Vector2 p)
        {
            for (var e = this; e != null; e = e.m_HierarchyParent) p = e.ToParent(p);
            return p;
        }

        internal Vector2 WorldToLocalPoint(Vector2 p)
        {
            var chain = new List<VisualElement>();
            for (var e = this; e != null; e = e.m_HierarchyParent) chain.Add(e);
            for (int i = chain.Count - 1; i >= 0; i--) p = chain[i].FromParent(p);
            return p;
        }

        internal Rect LocalToWorldRect(Rect r)
        {
            var a = LocalToWorldPoint(new Vector2(r.xMin, r.yMin)); var b = LocalToWorldPoint(new Vector2(r.xMax, r.yMin));
            var c = LocalToWorldPoint(new Vector2(r.xMin, r.yMax)); var d = LocalToWorldPoint(new Vector2(r.xMax, r.yMax));
            float x0 = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), x1 = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
            float y0 = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)), y1 = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        public Rect worldBound { get { var l = layout; return LocalToWorldRect(new Rect(0, 0, l.width, l.height)); } }

        public Rect localBound
        {
            get
            {
                var l = layout;
                var a = ToParent(new Vector2(0, 0)); var b = ToParent(new Vector2(l.width, 0)); var c = ToParent(new Vector2(0, l.height)); var d = ToParent(new Vector2(l.width, l.height));
                float x0 = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), x1 = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
                float y0 = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)), y1 = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
                return new Rect(x0, y0, x1 - x0, y1 - y0);
            }
        }

        internal bool IsDisplayed()
        {
            for (var e = this; e != null; e = e.m_HierarchyParent)
                if (e.style.display.keyword == StyleKeyword.Undefined && e.style.display.value == DisplayStyle.None) return false;
            return true;
        }
    }

    public static class VisualElementExtensions
    {
        public static Vector2 WorldToLocal(this VisualElement ele, Vector2 p) => ele.WorldToLocalPoint(p);
        public static Vector2 LocalToWorld(this VisualElement ele, Vector2 p) => ele.LocalToWorldPoint(p);
        public static Rect WorldToLocal(this VisualElement ele, Rect r)
        {
            var a = ele.WorldToLocalPoint(r.min); var b = ele.WorldToLocalPoint(r.max);
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }
        public static Rect LocalToWorld(this VisualElement ele, Rect r) => ele.LocalToWorldRect(r);
        public static Vector2 ChangeCoordinatesTo(this VisualElement src, VisualElement dest, Vector2 point) => dest.WorldToLocalPoint(src.LocalToWorldPoint(point));
        public static Rect ChangeCoordinatesTo(this VisualElement src, VisualElement dest, Rect rect) => dest.WorldToLocal(src.LocalToWorldRect(rect));
        /// <summary>
        /// Sets the target and does nothing more. Whatever registering the manipulator's callbacks
        /// takes is left to its target setter.
        /// </summary>
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator) { if (manipulator != null) manipulator.target = ele; }
        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator) { if (manipulator != null && manipulator.target == ele) manipulator.target = null; }
    }
}
