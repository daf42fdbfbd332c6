/*
 * The sample swatch a settings row shows for a colour choice: one element in the choice's shape,
 * size and colour, put into a holder in place of whatever sample it held before.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public static class UiSettingsSwatches
    {
        /// <summary>What a sample looks like: its form, its width in pixels and its colour.</summary>
        public readonly struct Shape
        {
            public readonly PlantStatusColors.DotShape Form;
            public readonly float Diameter;
            public readonly Color Colour;

            public Shape(PlantStatusColors.DotShape form, float diameter, Color colour)
            {
                Form = form;
                Diameter = diameter;
                Colour = colour;
            }
        }

        /// <summary>Replaces the holder's content with one sample of the shape; returns it.</summary>
        public static VisualElement Put(VisualElement holder, Shape shape)
        {
            holder.Clear();
            var sample = new VisualElement { pickingMode = PickingMode.Ignore };
            sample.AddToClassList("settings-swatch");
            sample.style.width = shape.Diameter;
            sample.style.height = shape.Diameter;
            sample.style.backgroundColor = shape.Colour;
            float radius = shape.Form == PlantStatusColors.DotShape.Circle ? shape.Diameter / 2f : 0f;
            sample.style.borderTopLeftRadius = radius;
            sample.style.borderTopRightRadius = radius;
            sample.style.borderBottomLeftRadius = radius;
            sample.style.borderBottomRightRadius = radius;
            sample.style.rotate = new StyleRotate(new Rotate(new Angle(shape.Form == PlantStatusColors.DotShape.Diamond ? 45f : 0f, AngleUnit.Degree)));
            holder.Add(sample);
            return sample;
        }
    }
}
