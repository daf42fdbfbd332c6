// Stands in for Unity: placeholders of render and UI types the input helper's files use until
// Rendering.cs and the UI helper's files land on main. Delete then.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
}
