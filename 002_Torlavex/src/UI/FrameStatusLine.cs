/*
 * Builds a hidden status line holding a text label and, when a close action is given, a close
 * button with a vector cross. Showing and hiding go through the Text property, which toggles the
 * hidden class.
 */
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>The status line at the top middle of the screen: a message, with an optional
    /// close button.</summary>
    public sealed class FrameStatusLine : VisualElement
    {
        private readonly Label text;

        /// <summary>The close button, or null when the line was made without a close action.</summary>
        public Button Close { get; }

        public FrameStatusLine(string name, string closeName, System.Action close)
        {
            this.name = name;
            AddToClassList("fr-popup");
            AddToClassList("fr-status-line");
            AddToClassList("pickable");
            // Starts hidden, so Text reads null until a message is set.
            AddToClassList("hidden");
            pickingMode = PickingMode.Position;
            text = new Label { pickingMode = PickingMode.Ignore };
            text.AddToClassList("fr-status-text");
            text.AddToClassList("w6");
            Add(text);
            // No action means no button, and Close stays null.
            if (close == null) return;
            Close = new Button(close) { name = closeName };
            Close.AddToClassList("fr-status-close");
            var mark = new VisualElement { pickingMode = PickingMode.Ignore };
            mark.AddToClassList("fr-stop-mark");
            var icon = VectorIcon.Close(12);
            icon.StrokeToken = Hud.Frame5 ? "disc-ink" : "text";
            mark.Add(icon);
            Close.Add(mark);
            Add(Close);
        }

        /// <summary>The message, or null when the line is hidden.</summary>
        public string Text
        {
            get => ClassListContains("hidden") ? null : text.text;
            set
            {
                // Null hides the line but leaves the old string in the label. The label is written
                // only when the text changes.
                EnableInClassList("hidden", value == null);
                if (value != null && text.text != value) text.text = value;
            }
        }
    }
}
