// Stands in for Unity: UI Toolkit style values (UnityEngine.UIElements). Not the engine; only what Torlavex calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Defines the UI Toolkit style value types: enums, values that carry a unit (Length, Angle,
    /// TimeValue), transform and background values, and Style wrappers that pair a value with a
    /// StyleKeyword. Implicit conversions let callers assign a plain value, an asset or a keyword
    /// directly, and equality compares every stored field, using reference identity for asset
    /// fields.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
}

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }
    public enum TimeUnit { Second, Millisecond }
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Overflow { Visible, Hidden }
    public enum Visibility { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum BackgroundPositionKeyword { Center, Top, Bottom, Left, Right }
    public enum BackgroundSizeType { Length, Cover, Contain }
    public enum Repeat { NoRepeat, Space, Round, Repeat }

    public struct Length : IEquatable<Length>
    {
        float m_Value; LengthUnit m_Unit; byte m_Keyword;
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { m_Value = value; m_Unit = unit; m_Keyword = 0; }
        public float value { get => m_Value; set => m_Value = value; }
        public LengthUnit unit { get => m_Unit; set => m_Unit = value; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        internal static Length Auto() => new Length { m_Keyword = 1 };
        internal bool IsAuto() => m_Keyword == 1;
        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.m_Value == b.m_Value && a.m_Unit == b.m_Unit && a.m_Keyword == b.m_Keyword;
        public static bool operator !=(Length a, Length b) => !(a == b);
        public bool Equals(Length other) => this == other;
        public override bool Equals(object obj) => obj is Length l && this == l;
        public override int GetHashCode() => m_Value.GetHashCode() ^ ((int)m_Unit << 4) ^ m_Keyword;
        public override string ToString() => IsAuto() ? "auto" : m_Unit == LengthUnit.Percent ? m_Value + "%" : m_Value + "px";
        internal float Resolve(float basis) => m_Keyword != 0 ? 0f : m_Unit == LengthUnit.Percent ? basis * m_Value / 100f : m_Value;
    }

    public struct Angle : IEquatable<Angle>
    {
        float m_Value; AngleUnit m_Unit;
        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { m_Value = value; m_Unit = unit; }
        public float value { get => m_Value; set => m_Value = value; }
        public AngleUnit unit { get => m_Unit; set => m_Unit = value; }
        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);
        public float ToDegrees() => m_Unit switch { AngleUnit.Radian => m_Value * 180f / (float)Math.PI, AngleUnit.Gradian => m_Value * 0.9f, AngleUnit.Turn => m_Value * 360f, _ => m_Value };
        public static implicit operator Angle(float value) => new Angle(value);
        public static bool operator ==(Angle a, Angle b) => a.m_Value == b.m_Value && a.m_Unit == b.m_Unit;
        public static bool operator !=(Angle a, Angle b) => !(a == b);
        public bool Equals(Angle other) => this == other;
        public override bool Equals(object obj) => obj is Angle a && this == a;
        public override int GetHashCode() => m_Value.GetHashCode() ^ (int)m_Unit;
        public override string ToString() => m_Value + m_Unit.ToString().ToLowerInvariant();
    }

    public struct TimeValue : IEquatable<TimeValue>
    {
        public TimeValue(float value) : this(value, TimeUnit.Second) { }
        public TimeValue(float value, TimeUnit unit) { this.value = value; this.unit = unit; }
        public float value { get; set; }
        public TimeUnit unit { get; set; }
        internal float Seconds => unit == TimeUnit.Millisecond ? value / 1000f : value;
        public static implicit operator TimeValue(float value) => new TimeValue(value);
        public static bool operator ==(TimeValue a, TimeValue b) => a.value == b.value && a.unit == b.unit;
        public static bool operator !=(TimeValue a, TimeValue b) => !(a == b);
        public bool Equals(TimeValue other) => this == other;
        public override bool Equals(object obj) => obj is TimeValue t && this == t;
        public override int GetHashCode() => value.GetHashCode() ^ (int)unit;
        public override string ToString() => value + (unit == TimeUnit.Millisecond ? "ms" : "s");
    }

    public struct Translate : IEquatable<Translate>
    {
        public Translate(Length x, Length y) : this(x, y, 0) { }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; isNone = false; }
        bool isNone;
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public static bool operator ==(Translate a, Translate b) => a.x == b.x && a.y == b.y && a.z == b.z && a.isNone == b.isNone;
        public static bool operator !=(Translate a, Translate b) => !(a == b);
        public bool Equals(Translate other) => this == other;
        public override bool Equals(object obj) => obj is Translate t && this == t;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ z.GetHashCode();
        public override string ToString() => $"{x} {y} {z}";
    }

    public struct Scale : IEquatable<Scale>
    {
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1); isNone = false; }
        public Scale(Vector3 scale) { value = scale; isNone = false; }
        bool isNone;
        public Vector3 value { get; set; }
        internal static Scale None() => new Scale { isNone = true, value = Vector3.one };
        public static bool operator ==(Scale a, Scale b) => a.value == b.value && a.isNone == b.isNone;
        public static bool operator !=(Scale a, Scale b) => !(a == b);
        public bool Equals(Scale other) => this == other;
        public override bool Equals(object obj) => obj is Scale s && this == s;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString();
    }

    public struct Rotate : IEquatable<Rotate>
    {
        public Rotate(Angle angle) { this.angle = angle; axis = Vector3.forward; isNone = false; }
        public Rotate(Angle angle, Vector3 axis) { this.angle = angle; this.axis = axis; isNone = false; }
        bool isNone;
        public Angle angle { get; set; }
        public Vector3 axis { get; set; }
        internal static Rotate None() => new Rotate { isNone = true, axis = Vector3.forward };
        public static bool operator ==(Rotate a, Rotate b) => a.angle == b.angle && a.axis == b.axis && a.isNone == b.isNone;
        public static bool operator !=(Rotate a, Rotate b) => !(a == b);
        public bool Equals(Rotate other) => this == other;
        public override bool Equals(object obj) => obj is Rotate r && this == r;
        public override int GetHashCode() => angle.GetHashCode();
        public override string ToString() => angle.ToString();
    }

    public struct TransformOrigin : IEquatable<TransformOrigin>
    {
        public TransformOrigin(Length x, Length y) : this(x, y, 0) { }
        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public static bool operator ==(TransformOrigin a, TransformOrigin b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(TransformOrigin a, TransformOrigin b) => !(a == b);
        public bool Equals(TransformOrigin other) => this == other;
        public override bool Equals(object obj) => obj is TransformOrigin t && this == t;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => $"{x} {y} {z}";
    }

    public struct BackgroundPosition : IEquatable<BackgroundPosition>
    {
        public BackgroundPosition(BackgroundPositionKeyword keyword) : this(keyword, new Length(0)) { }
        public BackgroundPosition(BackgroundPositionKeyword keyword, Length offset) { this.keyword = keyword; this.offset = offset; }
        public BackgroundPositionKeyword keyword { get; set; }
        public Length offset { get; set; }
        public static bool operator ==(BackgroundPosition a, BackgroundPosition b) => a.keyword == b.keyword && a.offset == b.offset;
        public static bool operator !=(BackgroundPosition a, BackgroundPosition b) => !(a == b);
        public bool Equals(BackgroundPosition other) => this == other;
        public override bool Equals(object obj) => obj is BackgroundPosition p && this == p;
        public override int GetHashCode() => (int)keyword ^ offset.GetHashCode();
    }

    public struct BackgroundSize : IEquatable<BackgroundSize>
    {
        public BackgroundSize(BackgroundSizeType sizeType) { this.sizeType = sizeType; x = Length.Auto(); y = Length.Auto(); }
        public BackgroundSize(Length x, Length y) { sizeType = BackgroundSizeType.Length; this.x = x; this.y = y; }
        public BackgroundSizeType sizeType { get; set; }
        public Length x { get; set; }
        public Length y { get; set; }
        public static bool operator ==(BackgroundSize a, BackgroundSize b) => a.sizeType == b.sizeType && a.x == b.x && a.y == b.y;
        public static bool operator !=(BackgroundSize a, BackgroundSize b) => !(a == b);
        public bool Equals(BackgroundSize other) => this == other;
        public override bool Equals(object obj) => obj is BackgroundSize s && this == s;
        public override int GetHashCode() => (int)sizeType ^ x.GetHashCode() ^ (y.GetHashCode() << 2);
    }

    public struct BackgroundRepeat : IEquatable<BackgroundRepeat>
    {
        public BackgroundRepeat(Repeat repeatX, Repeat repeatY) { x = repeatX; y = repeatY; }
        public Repeat x { get; set; }
        public Repeat y { get; set; }
        public static bool operator ==(BackgroundRepeat a, BackgroundRepeat b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(BackgroundRepeat a, BackgroundRepeat b) => !(a == b);
        public bool Equals(BackgroundRepeat other) => this == other;
        public override bool Equals(object obj) => obj is BackgroundRepeat r && this == r;
        public override int GetHashCode() => (int)x ^ ((int)y << 4);
    }

    public struct TextShadow : IEquatable<TextShadow>
    {
        public Vector2 offset;
        public float blurRadius;
        public Color color;
        public static bool operator ==(TextShadow a, TextShadow b) => a.offset == b.offset && a.blurRadius == b.blurRadius && a.color == b.color;
        public static bool operator !=(TextShadow a, TextShadow b) => !(a == b);
        public bool Equals(TextShadow other) => this == other;
        public override bool Equals(object obj) => obj is TextShadow s && this == s;
        public override int GetHashCode() => offset.GetHashCode() ^ blurRadius.GetHashCode() ^ color.GetHashCode();
    }

    public struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public RenderTexture renderTexture { get; set; }
        public VectorImage vectorImage { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
        public static Background FromSprite(Sprite s) => new Background { sprite = s };
        public static Background FromVectorImage(VectorImage v) => new Background { vectorImage = v };
        internal Object GetSelectedImage() => texture != null ? texture : sprite != null ? sprite : renderTexture != null ? renderTexture : (Object)vectorImage;
        public static implicit operator Background(Texture2D t) => FromTexture2D(t);
        public static implicit operator Background(RenderTexture rt) => FromRenderTexture(rt);
        public static implicit operator Background(Sprite s) => FromSprite(s);
        public static implicit operator Background(VectorImage v) => FromVectorImage(v);
        public static bool operator ==(Background a, Background b) => ReferenceEquals(a.texture, b.texture) && ReferenceEquals(a.sprite, b.sprite) && ReferenceEquals(a.renderTexture, b.renderTexture) && ReferenceEquals(a.vectorImage, b.vectorImage);
        public static bool operator !=(Background a, Background b) => !(a == b);
        public bool Equals(Background other) => this == other;
        public override bool Equals(object obj) => obj is Background b && this == b;
        public override int GetHashCode() => GetSelectedImage()?.GetHashCode() ?? 0;
    }

    public struct FontDefinition : IEquatable<FontDefinition>
    {
        public Font font { get; set; }
        public UnityEngine.TextCore.Text.FontAsset fontAsset { get; set; }
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
        public static FontDefinition FromSDFFont(UnityEngine.TextCore.Text.FontAsset f) => new FontDefinition { fontAsset = f };
        public static bool operator ==(FontDefinition a, FontDefinition b) => ReferenceEquals(a.font, b.font) && ReferenceEquals(a.fontAsset, b.fontAsset);
        public static bool operator !=(FontDefinition a, FontDefinition b) => !(a == b);
        public bool Equals(FontDefinition other) => this == other;
        public override bool Equals(object obj) => obj is FontDefinition f && this == f;
        public override int GetHashCode() => (font?.GetHashCode() ?? 0) ^ (fontAsset?.GetHashCode() ?? 0);
    }

    public struct StylePropertyName : IEquatable<StylePropertyName>
    {
        readonly string m_Name;
        public StylePropertyName(string name) { m_Name = name; }
        public static implicit operator StylePropertyName(string name) => new StylePropertyName(name);
        public static bool operator ==(StylePropertyName a, StylePropertyName b) => a.m_Name == b.m_Name;
        public static bool operator !=(StylePropertyName a, StylePropertyName b) => !(a == b);
        public bool Equals(StylePropertyName other) => this == other;
        public override bool Equals(object obj) => obj is StylePropertyName n && this == n;
        public override int GetHashCode() => m_Name?.GetHashCode() ?? 0;
        public override string ToString() => m_Name;
    }

    public interface IStyleValue<T>
    {
        T value { get; set; }
        StyleKeyword keyword { get; set; }
    }

    public struct StyleLength : IStyleValue<Length>, IEquatable<StyleLength>
    {
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        /// <summary>
        /// Value and keyword are independent auto-properties in this stub. Setting value leaves
        /// keyword unchanged, and reading value returns the stored value even while a keyword is
        /// set. In Unity, setting value resets keyword to Undefined, and the getter returns default
        /// while a keyword is set. StyleFloat, StyleColor, StyleEnum and the other wrappers below
        /// follow the same stub pattern.
        /// </summary>
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static bool operator ==(StyleLength a, StyleLength b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleLength a, StyleLength b) => !(a == b);
        public bool Equals(StyleLength other) => this == other;
        public override bool Equals(object obj) => obj is StyleLength s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IStyleValue<float>, IEquatable<StyleFloat>
    {
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleFloat a, StyleFloat b) => !(a == b);
        public bool Equals(StyleFloat other) => this == other;
        public override bool Equals(object obj) => obj is StyleFloat s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleColor : IStyleValue<Color>, IEquatable<StyleColor>
    {
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static bool operator ==(StyleColor a, StyleColor b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleColor a, StyleColor b) => !(a == b);
        public static bool operator ==(StyleColor a, Color b) => a.keyword == StyleKeyword.Undefined && a.value == b;
        public static bool operator !=(StyleColor a, Color b) => !(a == b);
        public bool Equals(StyleColor other) => this == other;
        public override bool Equals(object obj) => obj is StyleColor s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleEnum<T> : IStyleValue<T>, IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && EqualityComparer<T>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public bool Equals(StyleEnum<T> other) => this == other;
        public override bool Equals(object obj) => obj is StyleEnum<T> s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleBackground : IStyleValue<Background>, IEquatable<StyleBackground>
    {
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(Sprite v) : this(Background.FromSprite(v)) { }
        public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v)) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static bool operator ==(StyleBackground a, StyleBackground b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleBackground a, StyleBackground b) => !(a == b);
        public bool Equals(StyleBackground other) => this == other;
        public override bool Equals(object obj) => obj is StyleBackground s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }

    public struct StyleTranslate : IStyleValue<Translate>, IEquatable<StyleTranslate>
    {
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static bool operator ==(StyleTranslate a, StyleTranslate b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleTranslate a, StyleTranslate b) => !(a == b);
        public bool Equals(StyleTranslate other) => this == other;
        public override bool Equals(object obj) => obj is StyleTranslate s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }

    public struct StyleScale : IStyleValue<Scale>, IEquatable<StyleScale>
    {
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(Vector2 v) : this(new Scale(v)) { }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(Vector2 v) => new StyleScale(v);
        public static bool operator ==(StyleScale a, StyleScale b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleScale a, StyleScale b) => !(a == b);
        public bool Equals(StyleScale other) => this == other;
        public override bool Equals(object obj) => obj is StyleScale s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }

    public struct StyleRotate : IStyleValue<Rotate>, IEquatable<StyleRotate>
    {
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static bool operator ==(StyleRotate a, StyleRotate b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleRotate a, StyleRotate b) => !(a == b);
        public bool Equals(StyleRotate other) => this == other;
        public override bool Equals(object obj) => obj is StyleRotate s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }

    public struct StyleTransformOrigin : IStyleValue<TransformOrigin>, IEquatable<StyleTransformOrigin>
    {
        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword k) { value = default; keyword = k; }
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new StyleTransformOrigin(k);
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
        public static bool operator ==(StyleTransformOrigin a, StyleTransformOrigin b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleTransformOrigin a, StyleTransformOrigin b) => !(a == b);
        public bool Equals(StyleTransformOrigin other) => this == other;
        public override bool Equals(object obj) => obj is StyleTransformOrigin s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }

    public struct StyleBackgroundPosition : IStyleValue<BackgroundPosition>, IEquatable<StyleBackgroundPosition>
    {
        public StyleBackgroundPosition(BackgroundPosition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundPosition(StyleKeyword k) { value = default; keyword = k; }
        public BackgroundPosition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackgroundPosition(StyleKeyword k) => new StyleBackgroundPosition(k);
        public static implicit operator StyleBackgroundPosition(BackgroundPosition v) => new StyleBackgroundPosition(v);
        public static bool operator ==(StyleBackgroundPosition a, StyleBackgroundPosition b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleBackgroundPosition a, StyleBackgroundPosition b) => !(a == b);
        public bool Equals(StyleBackgroundPosition other) => this == other;
        public override bool Equals(object obj) => obj is StyleBackgroundPosition s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }

    public struct StyleBackgroundSize : IStyleValue<BackgroundSize>, IEquatable<StyleBackgroundSize>
    {
        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword k) { value = default; keyword = k; }
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackgroundSize(StyleKeyword k) => new StyleBackgroundSize(k);
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static bool operator ==(StyleBackgroundSize a, StyleBackgroundSize b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleBackgroundSize a, StyleBackgroundSize b) => !(a == b);
        public bool Equals(StyleBackgroundSize other) => this == other;
        public override bool Equals(object obj) => obj is StyleBackgroundSize s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }

    public struct StyleBackgroundRepeat : IStyleValue<BackgroundRepeat>, IEquatable<StyleBackgroundRepeat>
    {
        public StyleBackgroundRepeat(BackgroundRepeat v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundRepeat(StyleKeyword k) { value = default; keyword = k; }
        public BackgroundRepeat value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackgroundRepeat(StyleKeyword k) => new StyleBackgroundRepeat(k);
        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat v) => new StyleBackgroundRepeat(v);
        public static bool operator ==(StyleBackgroundRepeat a, StyleBackgroundRepeat b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleBackgroundRepeat a, StyleBackgroundRepeat b) => !(a == b);
        public bool Equals(StyleBackgroundRepeat other) => this == other;
        public override bool Equals(object obj) => obj is StyleBackgroundRepeat s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }

    public struct StyleFontDefinition : IStyleValue<FontDefinition>, IEquatable<StyleFontDefinition>
    {
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(Font v) : this(FontDefinition.FromFont(v)) { }
        public StyleFontDefinition(UnityEngine.TextCore.Text.FontAsset v) : this(FontDefinition.FromSDFFont(v)) { }
        public StyleFontDefinition(StyleKeyword k) { value = default; keyword = k; }
        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(k);
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
        public static bool operator ==(StyleFontDefinition a, StyleFontDefinition b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleFontDefinition a, StyleFontDefinition b) => !(a == b);
        public bool Equals(StyleFontDefinition other) => this == other;
        public override bool Equals(object obj) => obj is StyleFontDefinition s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }

    public struct StyleTextShadow : IStyleValue<TextShadow>, IEquatable<StyleTextShadow>
    {
        public StyleTextShadow(TextShadow v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTextShadow(StyleKeyword k) { value = default; keyword = k; }
        public TextShadow value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleTextShadow(StyleKeyword k) => new StyleTextShadow(k);
        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
        public static bool operator ==(StyleTextShadow a, StyleTextShadow b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleTextShadow a, StyleTextShadow b) => !(a == b);
        public bool Equals(StyleTextShadow other) => this == other;
        public override bool Equals(object obj) => obj is StyleTextShadow s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }

    public struct StyleList<T> : IStyleValue<List<T>>, IEquatable<StyleList<T>>
    {
        public StyleList(List<T> v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleList(StyleKeyword k) { value = null; keyword = k; }
        public List<T> value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleList<T>(StyleKeyword k) => new StyleList<T>(k);
        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T>(v);
        public static bool operator ==(StyleList<T> a, StyleList<T> b) => a.keyword == b.keyword && (ReferenceEquals(a.value, b.value) || (a.value != null && b.value != null && a.value.SequenceEqual(b.value)));
        public static bool operator !=(StyleList<T> a, StyleList<T> b) => !(a == b);
        public bool Equals(StyleList<T> other) => this == other;
        public override bool Equals(object obj) => obj is StyleList<T> s && this == s;
        public override int GetHashCode() => (int)keyword ^ (value?.Count ?? 0);
    }
    public struct Ratio : IEquatable<Ratio>
    {
        public Ratio(float value) { this.value = value; }
        public float value { get; set; }
        public static implicit operator Ratio(float value) => new Ratio(value);
        public static implicit operator float(Ratio r) => r.value;
        public bool Equals(Ratio other) => value == other.value;
        public override bool Equals(object obj) => obj is Ratio r && Equals(r);
        public override int GetHashCode() => value.GetHashCode();
    }

    public struct StyleRatio : IStyleValue<Ratio>, IEquatable<StyleRatio>
    {
        public StyleRatio(Ratio v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRatio(StyleKeyword k) { value = default; keyword = k; }
        public Ratio value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleRatio(StyleKeyword k) => new StyleRatio(k);
        public static implicit operator StyleRatio(Ratio v) => new StyleRatio(v);
        public static implicit operator StyleRatio(float v) => new StyleRatio(v);
        public static bool operator ==(StyleRatio a, StyleRatio b) => a.keyword == b.keyword && a.value.Equals(b.value);
        public static bool operator !=(StyleRatio a, StyleRatio b) => !(a == b);
        public bool Equals(StyleRatio other) => this == other;
        public override bool Equals(object obj) => obj is StyleRatio s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }
}
