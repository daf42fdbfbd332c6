// Stands in for Unity: the inline style of a UI Toolkit element (UnityEngine.UIElements). Not the engine; only what Torlavex calls.
namespace UnityEngine.UIElements
{
    /// <summary>
    /// Declares the inline-style properties the UI code reads and writes, and a sealed class that
    /// keeps one value per property, each starting at StyleKeyword.Null. The layout stub reads
    /// these values back to work out resolved style and element rects. Nothing else happens when a
    /// value is assigned.
    /// </summary>
    public interface IStyle
    {
        StyleEnum<Align> alignContent { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleRatio aspectRatio { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundPosition backgroundPositionX { get; set; }
        StyleBackgroundPosition backgroundPositionY { get; set; }
        StyleBackgroundRepeat backgroundRepeat { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength left { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleTextShadow textShadow { get; set; }
        StyleLength top { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleList<TimeValue> transitionDuration { get; set; }
        StyleList<StylePropertyName> transitionProperty { get; set; }
        StyleTranslate translate { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleFloat unitySliceScale { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
    }

    /// <summary>
    /// Each setter only stores the value. In Unity, assigning an inline style marks the element
    /// dirty so that styles, layout and repaint are redone. Here nothing else happens, and the
    /// change is seen only when something next reads the property. There are no style sheets, so a
    /// property left at StyleKeyword.Null stays unset and falls back to the fixed defaults in
    /// ResolvedStyle, instead of taking a value from USS.
    /// </summary>
    sealed class InlineStyle : IStyle
    {
        StyleEnum<Align> _alignContent = new StyleEnum<Align>(StyleKeyword.Null); public StyleEnum<Align> alignContent { get => _alignContent; set => _alignContent = value; }
        StyleEnum<Align> _alignItems = new StyleEnum<Align>(StyleKeyword.Null); public StyleEnum<Align> alignItems { get => _alignItems; set => _alignItems = value; }
        StyleEnum<Align> _alignSelf = new StyleEnum<Align>(StyleKeyword.Null); public StyleEnum<Align> alignSelf { get => _alignSelf; set => _alignSelf = value; }
        StyleRatio _aspectRatio = new StyleRatio(StyleKeyword.Null); public StyleRatio aspectRatio { get => _aspectRatio; set => _aspectRatio = value; }
        StyleColor _backgroundColor = new StyleColor(StyleKeyword.Null); public StyleColor backgroundColor { get => _backgroundColor; set => _backgroundColor = value; }
        StyleBackground _backgroundImage = new StyleBackground(StyleKeyword.Null); public StyleBackground backgroundImage { get => _backgroundImage; set => _backgroundImage = value; }
        StyleBackgroundPosition _backgroundPositionX = new StyleBackgroundPosition(StyleKeyword.Null); public StyleBackgroundPosition backgroundPositionX { get => _backgroundPositionX; set => _backgroundPositionX = value; }
        StyleBackgroundPosition _backgroundPositionY = new StyleBackgroundPosition(StyleKeyword.Null); public StyleBackgroundPosition backgroundPositionY { get => _backgroundPositionY; set => _backgroundPositionY = value; }
        StyleBackgroundRepeat _backgroundRepeat = new StyleBackgroundRepeat(StyleKeyword.Null); public StyleBackgroundRepeat backgroundRepeat { get => _backgroundRepeat; set => _backgroundRepeat = value; }
        StyleBackgroundSize _backgroundSize = new StyleBackgroundSize(StyleKeyword.Null); public StyleBackgroundSize backgroundSize { get => _backgroundSize; set => _backgroundSize = value; }
        StyleColor _borderBottomColor = new StyleColor(StyleKeyword.Null); public StyleColor borderBottomColor { get => _borderBottomColor; set => _borderBottomColor = value; }
        StyleLength _borderBottomLeftRadius = new StyleLength(StyleKeyword.Null); public StyleLength borderBottomLeftRadius { get => _borderBottomLeftRadius; set => _borderBottomLeftRadius = value; }
        StyleLength _borderBottomRightRadius = new StyleLength(StyleKeyword.Null); public StyleLength borderBottomRightRadius { get => _borderBottomRightRadius; set => _borderBottomRightRadius = value; }
        StyleFloat _borderBottomWidth = new StyleFloat(StyleKeyword.Null); public StyleFloat borderBottomWidth { get => _borderBottomWidth; set => _borderBottomWidth = value; }
        StyleColor _borderLeftColor = new StyleColor(StyleKeyword.Null); public StyleColor borderLeftColor { get => _borderLeftColor; set => _borderLeftColor = value; }
        StyleFloat _borderLeftWidth = new StyleFloat(StyleKeyword.Null); public StyleFloat borderLeftWidth { get => _borderLeftWidth; set => _borderLeftWidth = value; }
        StyleColor _borderRightColor = new StyleColor(StyleKeyword.Null); public StyleColor borderRightColor { get => _borderRightColor; set => _borderRightColor = value; }
        StyleFloat _borderRightWidth = new StyleFloat(StyleKeyword.Null); public StyleFloat borderRightWidth { get => _borderRightWidth; set => _borderRightWidth = value; }
        StyleColor _borderTopColor = new StyleColor(StyleKeyword.Null); public StyleColor borderTopColor { get => _borderTopColor; set => _borderTopColor = value; }
        StyleLength _borderTopLeftRadius = new StyleLength(StyleKeyword.Null); public StyleLength borderTopLeftRadius { get => _borderTopLeftRadius; set => _borderTopLeftRadius = value; }
        StyleLength _borderTopRightRadius = new StyleLength(StyleKeyword.Null); public StyleLength borderTopRightRadius { get => _borderTopRightRadius; set => _borderTopRightRadius = value; }
        StyleFloat _borderTopWidth = new StyleFloat(StyleKeyword.Null); public StyleFloat borderTopWidth { get => _borderTopWidth; set => _borderTopWidth = value; }
        StyleLength _bottom = new StyleLength(StyleKeyword.Null); public StyleLength bottom { get => _bottom; set => _bottom = value; }
        StyleColor _color = new StyleColor(StyleKeyword.Null); public StyleColor color { get => _color; set => _color = value; }
        StyleEnum<DisplayStyle> _display = new StyleEnum<DisplayStyle>(StyleKeyword.Null); public StyleEnum<DisplayStyle> display { get => _display; set => _display = value; }
        StyleLength _flexBasis = new StyleLength(StyleKeyword.Null); public StyleLength flexBasis { get => _flexBasis; set => _flexBasis = value; }
        StyleEnum<FlexDirection> _flexDirection = new StyleEnum<FlexDirection>(StyleKeyword.Null); public StyleEnum<FlexDirection> flexDirection { get => _flexDirection; set => _flexDirection = value; }
        StyleFloat _flexGrow = new StyleFloat(StyleKeyword.Null); public StyleFloat flexGrow { get => _flexGrow; set => _flexGrow = value; }
        StyleFloat _flexShrink = new StyleFloat(StyleKeyword.Null); public StyleFloat flexShrink { get => _flexShrink; set => _flexShrink = value; }
        StyleEnum<Wrap> _flexWrap = new StyleEnum<Wrap>(StyleKeyword.Null); public StyleEnum<Wrap> flexWrap { get => _flexWrap; set => _flexWrap = value; }
        StyleLength _fontSize = new StyleLength(StyleKeyword.Null); public StyleLength fontSize { get => _fontSize; set => _fontSize = value; }
        StyleLength _height = new StyleLength(StyleKeyword.Null); public StyleLength height { get => _height; set => _height = value; }
        StyleEnum<Justify> _justifyContent = new StyleEnum<Justify>(StyleKeyword.Null); public StyleEnum<Justify> justifyContent { get => _justifyContent; set => _justifyContent = value; }
        StyleLength _left = new StyleLength(StyleKeyword.Null); public StyleLength left { get => _left; set => _left = value; }
        StyleLength _letterSpacing = new StyleLength(StyleKeyword.Null); public StyleLength letterSpacing { get => _letterSpacing; set => _letterSpacing = value; }
        StyleLength _marginBottom = new StyleLength(StyleKeyword.Null); public StyleLength marginBottom { get => _marginBottom; set => _marginBottom = value; }
        StyleLength _marginLeft = new StyleLength(StyleKeyword.Null); public StyleLength marginLeft { get => _marginLeft; set => _marginLeft = value; }
        StyleLength _marginRight = new StyleLength(StyleKeyword.Null); public StyleLength marginRight { get => _marginRight; set => _marginRight = value; }
        StyleLength _marginTop = new StyleLength(StyleKeyword.Null); public StyleLength marginTop { get => _marginTop; set => _marginTop = value; }
        StyleLength _maxHeight = new StyleLength(StyleKeyword.Null); public StyleLength maxHeight { get => _maxHeight; set => _maxHeight = value; }
        StyleLength _maxWidth = new StyleLength(StyleKeyword.Null); public StyleLength maxWidth { get => _maxWidth; set => _maxWidth = value; }
        StyleLength _minHeight = new StyleLength(StyleKeyword.Null); public StyleLength minHeight { get => _minHeight; set => _minHeight = value; }
        StyleLength _minWidth = new StyleLength(StyleKeyword.Null); public StyleLength minWidth { get => _minWidth; set => _minWidth = value; }
        StyleFloat _opacity = new StyleFloat(StyleKeyword.Null); public StyleFloat opacity { get => _opacity; set => _opacity = value; }
        StyleEnum<Overflow> _overflow = new StyleEnum<Overflow>(StyleKeyword.Null); public StyleEnum<Overflow> overflow { get => _overflow; set => _overflow = value; }
        StyleLength _paddingBottom = new StyleLength(StyleKeyword.Null); public StyleLength paddingBottom { get => _paddingBottom; set => _paddingBottom = value; }
        StyleLength _paddingLeft = new StyleLength(StyleKeyword.Null); public StyleLength paddingLeft { get => _paddingLeft; set => _paddingLeft = value; }
        StyleLength _paddingRight = new StyleLength(StyleKeyword.Null); public StyleLength paddingRight { get => _paddingRight; set => _paddingRight = value; }
        StyleLength _paddingTop = new StyleLength(StyleKeyword.Null); public StyleLength paddingTop { get => _paddingTop; set => _paddingTop = value; }
        StyleEnum<Position> _position = new StyleEnum<Position>(StyleKeyword.Null); public StyleEnum<Position> position { get => _position; set => _position = value; }
        StyleLength _right = new StyleLength(StyleKeyword.Null); public StyleLength right { get => _right; set => _right = value; }
        StyleRotate _rotate = new StyleRotate(StyleKeyword.Null); public StyleRotate rotate { get => _rotate; set => _rotate = value; }
        StyleScale _scale = new StyleScale(StyleKeyword.Null); public StyleScale scale { get => _scale; set => _scale = value; }
        StyleEnum<TextOverflow> _textOverflow = new StyleEnum<TextOverflow>(StyleKeyword.Null); public StyleEnum<TextOverflow> textOverflow { get => _textOverflow; set => _textOverflow = value; }
        StyleTextShadow _textShadow = new StyleTextShadow(StyleKeyword.Null); public StyleTextShadow textShadow { get => _textShadow; set => _textShadow = value; }
        StyleLength _top = new StyleLength(StyleKeyword.Null); public StyleLength top { get => _top; set => _top = value; }
        StyleTransformOrigin _transformOrigin = new StyleTransformOrigin(StyleKeyword.Null); public StyleTransformOrigin transformOrigin { get => _transformOrigin; set => _transformOrigin = value; }
        StyleList<TimeValue> _transitionDuration = new StyleList<TimeValue>(StyleKeyword.Null); public StyleList<TimeValue> transitionDuration { get => _transitionDuration; set => _transitionDuration = value; }
        StyleList<StylePropertyName> _transitionProperty = new StyleList<StylePropertyName>(StyleKeyword.Null); public StyleList<StylePropertyName> transitionProperty { get => _transitionProperty; set => _transitionProperty = value; }
        StyleTranslate _translate = new StyleTranslate(StyleKeyword.Null); public StyleTranslate translate { get => _translate; set => _translate = value; }
        StyleColor _unityBackgroundImageTintColor = new StyleColor(StyleKeyword.Null); public StyleColor unityBackgroundImageTintColor { get => _unityBackgroundImageTintColor; set => _unityBackgroundImageTintColor = value; }
        StyleFontDefinition _unityFontDefinition = new StyleFontDefinition(StyleKeyword.Null); public StyleFontDefinition unityFontDefinition { get => _unityFontDefinition; set => _unityFontDefinition = value; }
        StyleEnum<FontStyle> _unityFontStyleAndWeight = new StyleEnum<FontStyle>(StyleKeyword.Null); public StyleEnum<FontStyle> unityFontStyleAndWeight { get => _unityFontStyleAndWeight; set => _unityFontStyleAndWeight = value; }
        StyleFloat _unitySliceScale = new StyleFloat(StyleKeyword.Null); public StyleFloat unitySliceScale { get => _unitySliceScale; set => _unitySliceScale = value; }
        StyleEnum<TextAnchor> _unityTextAlign = new StyleEnum<TextAnchor>(StyleKeyword.Null); public StyleEnum<TextAnchor> unityTextAlign { get => _unityTextAlign; set => _unityTextAlign = value; }
        StyleEnum<Visibility> _visibility = new StyleEnum<Visibility>(StyleKeyword.Null); public StyleEnum<Visibility> visibility { get => _visibility; set => _visibility = value; }
        StyleEnum<WhiteSpace> _whiteSpace = new StyleEnum<WhiteSpace>(StyleKeyword.Null); public StyleEnum<WhiteSpace> whiteSpace { get => _whiteSpace; set => _whiteSpace = value; }
        StyleLength _width = new StyleLength(StyleKeyword.Null); public StyleLength width { get => _width; set => _width = value; }
    }
}
