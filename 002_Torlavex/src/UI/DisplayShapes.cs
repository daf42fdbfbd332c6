/*
 * The display outlines of the devices the interface knows: each iPhone's rounded corner and its
 * camera housing (a notch cut into the top edge, or the island floating below it), in portrait
 * points. ForModel finds a device by its model id, ForScreen by the size of its screen in points
 * (either way round), and FromRadius builds a plain outline with circular corners. Current answers
 * for the screen the game runs on and never returns null: a desktop window is a plain rectangle.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.UI
{
    public static class DisplayShapes
    {
        /// A model's housing: a notch (its width, depth and the radius of its lower
        /// corners) or an island (its width, height and distance from the top).
        readonly struct Housing
        {
            public readonly bool Island;
            public readonly float Width, Depth, Radius, Top;
            public Housing(bool island, float width, float depth, float radius, float top)
            {
                Island = island; Width = width; Depth = depth; Radius = radius; Top = top;
            }
        }

        static Housing Notch(float width, float depth) => new Housing(false, width, depth, 20f, 0f);
        static Housing Island() => new Housing(true, 126f, 37f, 18.5f, 11f);

        /// The iPhones of InterfaceLayout.Profiles by model id; the iPads have a
        /// rounded screen and no housing.
        static readonly Dictionary<string, Housing?> Housings = new Dictionary<string, Housing?>
        {
            ["iPhone11,2"] = Notch(209f, 30f),
            ["iPhone11,6"] = Notch(209f, 30f),
            ["iPhone14,7"] = Notch(162f, 33f),
            ["iPhone15,4"] = Island(),
            ["iPhone17,3"] = Island(),
            ["iPhone18,3"] = Island(),
            ["iPhone18,2"] = Island(),
            ["iPad14,1"] = null,
            ["iPad13,16"] = null,
            ["iPad13,4"] = null,
            ["iPad13,8"] = null,
            ["iPad8,11"] = null,
        };

        /// The outline of a known device, or null for an unknown model (and for
        /// Android devices, whose profiles carry no model).
        public static DisplayShape ForModel(string model)
        {
            if (model == null || !Housings.TryGetValue(model, out var housing)) return null;
            foreach (var profile in InterfaceLayout.Profiles)
            {
                if (profile.Model != model) continue;
                float width = Mathf.Min(profile.Width, profile.Height), height = Mathf.Max(profile.Width, profile.Height);
                return Build(width, height, profile.Corner, housing, model);
            }
            return null;
        }

        /// The outline of the known device whose screen has this size in points,
        /// in either orientation; null when no device has it.
        public static DisplayShape ForScreen(float width, float height)
        {
            foreach (var profile in InterfaceLayout.Profiles)
            {
                bool same = Mathf.Abs(profile.Width - width) < 0.5f && Mathf.Abs(profile.Height - height) < 0.5f;
                bool turned = Mathf.Abs(profile.Width - height) < 0.5f && Mathf.Abs(profile.Height - width) < 0.5f;
                if (!same && !turned) continue;
                return ForModel(profile.Model)
                    ?? FromRadius(Mathf.Min(width, height), Mathf.Max(width, height), profile.Corner);
            }
            return null;
        }

        /// A plain outline: width by height (portrait) with circular corners of
        /// this radius and no housing.
        public static DisplayShape FromRadius(float width, float height, float radius)
            => Build(width, height, radius, null, radius > 0f ? $"corner radius {radius:0.#}" : "a plain rectangle");

        /// The screen the game runs on, in points: the simulated device when one is
        /// set, else the device's own model, else a device of this size, else a
        /// plain rectangle. The scale turns nothing here: the sizes are points.
        public static DisplayShape Current(float width, float height, float scale)
        {
            if (InterfaceLayout.Simulated is { } simulated)
                return ForModel(simulated.Model)
                    ?? FromRadius(Mathf.Min(simulated.Width, simulated.Height), Mathf.Max(simulated.Width, simulated.Height), simulated.Corner);
            return ForModel(SystemInfo.deviceModel)
                ?? ForScreen(width, height)
                ?? FromRadius(Mathf.Min(width, height), Mathf.Max(width, height), 0f);
        }

        /// Samples a circular corner from the top edge to the side edge, and the
        /// housing as a notch profile or an island rectangle, centred on the top edge.
        static DisplayShape Build(float width, float height, float radius, Housing? housing, string source)
        {
            const int Steps = 12;
            var corner = new Vector2[radius > 0f ? Steps + 1 : 0];
            for (int i = 0; i < corner.Length; i++)
            {
                float angle = Mathf.PI / 2f * i / Steps;
                corner[i] = new Vector2(radius - radius * Mathf.Sin(angle), radius - radius * Mathf.Cos(angle));
            }
            Vector2[] notch = null;
            Rect island = Rect.zero;
            if (housing is { } h && h.Island)
                island = new Rect((width - h.Width) / 2f, h.Top, h.Width, h.Depth);
            else if (housing is { } n)
            {
                // Full depth across the middle, rounding up to the edge at each lower corner.
                var samples = new List<Vector2>();
                float left = (width - n.Width) / 2f, flat = n.Width / 2f - n.Radius;
                for (float x = 0f; x <= n.Width + 0.001f; x += 1f)
                {
                    float off = Mathf.Abs(x - n.Width / 2f) - flat;
                    float depth = off <= 0f ? n.Depth
                        : n.Depth - n.Radius + Mathf.Sqrt(Mathf.Max(0f, n.Radius * n.Radius - off * off));
                    samples.Add(new Vector2(left + x, Mathf.Max(0f, depth)));
                }
                notch = samples.ToArray();
            }
            return new DisplayShape(width, height, corner, notch, island, source);
        }
    }
}
