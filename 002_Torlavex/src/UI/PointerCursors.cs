/*
 * The mouse pointer's look by the names the interface gives it ("default", "hand", "move",
 * "crosshair", "resize-vertical"). Each look other than the system's own is a picture under
 * Resources/UI/Cursors with its hot spot at the centre; a missing picture falls back to the
 * system pointer. The look is set only when the name changes.
 */
using UnityEngine;

namespace Torlavex.UI
{
    public static class PointerCursors
    {
        static string shown = "default";

        public static void Apply(string name)
        {
            if (name == shown) return;
            shown = name;
            var art = name == "default" ? null : Resources.Load<Texture2D>("UI/Cursors/" + name);
            Cursor.SetCursor(art, art == null ? Vector2.zero : new Vector2(art.width / 2f, art.height / 2f), CursorMode.Auto);
        }
    }
}
