/*
 * The small dot that shows a plant's status in its region, in the status's colour and, with
 * shapes on, its shape. Its tooltip is the status word. It redraws itself when the player changes
 * the status colours, while it is on a panel. A null status shows nothing.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed class PlantStatusDot : VisualElement
    {
        string status;

        public PlantStatusDot(string status)
        {
            AddToClassList("status-dot");
            pickingMode = PickingMode.Position;
            this.status = status;
            RegisterCallback<AttachToPanelEvent>(_ => { PlantStatusColors.Changed += Apply; Apply(); });
            RegisterCallback<DetachFromPanelEvent>(_ => PlantStatusColors.Changed -= Apply);
            Apply();
        }

        /// <summary>The status shown: "native", "naturalized", "invasive" or null.</summary>
        public string Status
        {
            get => status;
            set { status = value; Apply(); }
        }

        /// <summary>Colour, size, shape, outline and tooltip from the current settings.</summary>
        void Apply()
        {
            int index = PlantStatusColors.IndexOf(status);
            style.display = status == null ? DisplayStyle.None : DisplayStyle.Flex;
            tooltip = PlantStatusColors.Word(status);
            if (index < 0) index = 0;
            var color = PlantStatusColors.ColorOf(status);
            float size = PlantStatusColors.DotDiameterAt(index);
            var shape = PlantStatusColors.ShapeOf(index);
            style.width = size;
            style.height = size;
            style.flexShrink = 0;
            style.backgroundColor = color;
            float radius = shape == PlantStatusColors.DotShape.Circle ? size / 2f : 0f;
            style.borderTopLeftRadius = radius;
            style.borderTopRightRadius = radius;
            style.borderBottomLeftRadius = radius;
            style.borderBottomRightRadius = radius;
            style.rotate = new StyleRotate(new Rotate(new Angle(shape == PlantStatusColors.DotShape.Diamond ? 45f : 0f, AngleUnit.Degree)));
            var ring = PlantStatusColors.Outline(color);
            float width = ring.HasValue ? 1f : 0f;
            style.borderTopWidth = width;
            style.borderBottomWidth = width;
            style.borderLeftWidth = width;
            style.borderRightWidth = width;
            if (ring.HasValue)
            {
                style.borderTopColor = ring.Value;
                style.borderBottomColor = ring.Value;
                style.borderLeftColor = ring.Value;
                style.borderRightColor = ring.Value;
            }
        }
    }
}
