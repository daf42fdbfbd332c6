/*
 * Turns action icon names into textures or vector images. The painted set is used only when both
 * InterfaceLayout touch flags hold, and the cartoon set otherwise. Every loader caches by name or
 * path in a static dictionary, misses included, so each Resources lookup happens once and a
 * missing icon is logged once. Action is the entry point for backgrounds. PaintingFor picks among
 * pre-sized copies, while PaintingAt only chooses a name.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>The action icons: hand-painted textures under UI/PaintedIcons, in several sizes,
    /// and cartoon vector icons under UI/ActionIcons.</summary>
    public static class IconSet
    {
        public const string PaintedFolder = "UI/PaintedIcons/";
        public const string CartoonFolder = "UI/ActionIcons/";

        /// <summary>Drawn below this many points, a painting with a small copy uses that copy instead.</summary>
        public const float SmallBelow = 40;
        private static readonly HashSet<string> smallCopies = new HashSet<string> { "clippings" };

        /// <summary>The paintings that have a small copy.</summary>
        public static IReadOnlyCollection<string> SmallCopies => smallCopies;
        public static bool HasSmallCopy(string name) => smallCopies.Contains(name);

        /// <summary>The name to draw with: the small copy below SmallBelow where one exists, the
        /// plain name otherwise.</summary>
        public static string PaintingAt(string name, float drawn)
        {
            // Both conditions are needed. At 30 points "clippings" becomes "clippings-small"; any
            // other name, or 40 points and up, keeps the plain name.
            if (drawn < SmallBelow && HasSmallCopy(name)) return name + "-small";
            return name;
        }

        /// <summary>The painting to draw at <paramref name="pixels"/>: the first size that, stretched
        /// a little, covers them, or the largest one found when none does.</summary>
        public static Texture2D PaintingFor(string name, float pixels)
        {
            Texture2D found = null;
            // Sizes ascend, so the first copy that covers the request is the smallest that does.
            // found keeps the last one loaded as the fallback.
            foreach (int size in SharpSizes)
            {
                // The own size goes through LoadPainting, which logs a miss; the other sizes go
                // through LoadSharp, which stays silent.
                Texture2D icon = size == OwnSize ? LoadPainting(name) : LoadSharp(name, size);
                if (icon == null) continue;
                found = icon;
                // With the 1.05 stretch, 100 pixels skips 60 (63) and 77 (80.85) and takes 112
                // (117.6). No size covers 200 pixels, so it returns the 180 copy if that loaded.
                if (size * SharpStretch >= pixels) return icon;
            }
            return found;
        }

        /// <summary>The painted sizes, smallest first; 112 is the painting's own size, loaded by its
        /// plain name, the others from a folder per size.</summary>
        public static readonly int[] SharpSizes = { 60, 77, OwnSize, 154, 180 };
        private const float SharpStretch = 1.05f;
        private const int OwnSize = 112;
        private static readonly Dictionary<string, Texture2D> sharp = new Dictionary<string, Texture2D>();

        private static Texture2D LoadSharp(string name, int size)
        {
            string key = size + "/" + name;
            if (sharp.TryGetValue(key, out var found)) return found;
            // Stores null too, so a missing size is not loaded again.
            return sharp[key] = Resources.Load<Texture2D>(PaintedFolder + key);
        }

        private static readonly Dictionary<string, Texture2D> paintings = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, VectorImage> cartoons = new Dictionary<string, VectorImage>();

        /// <summary>Whether the painted set draws right now: only on a layout started on touch, in
        /// the new touch frame.</summary>
        public static bool Painted => InterfaceLayout.StartedOnTouch && InterfaceLayout.NewTouchFrame;

        /// <summary>The painting of that name while the painted set draws; null otherwise.</summary>
        public static Texture2D Painting(string name) => !Painted ? null : LoadPainting(name);

        /// <summary>An action icon as a background: the painting (or its `-gray` copy) while the
        /// painted set draws, sized to <paramref name="pixels"/> when given; the cartoon otherwise.
        /// None where the icon is missing.</summary>
        public static StyleBackground Action(string icon, bool gray, float pixels = 0f)
        {
            if (Painted)
            {
                string name = gray ? icon + "-gray" : icon;
                // Pixels of zero or less skip size selection and use the own-size painting.
                var painted = pixels > 0 ? PaintingFor(name, pixels) : LoadPainting(name);
                // A missing painting gives an explicit None background, not a null texture.
                return painted != null ? new StyleBackground(painted) : new StyleBackground(StyleKeyword.None);
            }
            // The cartoon branch ignores pixels and takes the gray flag through the path.
            var cartoon = LoadCartoon(CartoonPath(icon, gray));
            return cartoon != null ? new StyleBackground(cartoon) : new StyleBackground(StyleKeyword.None);
        }

        /// <summary>A painting at its own size, cached; null where missing, which is logged.</summary>
        public static Texture2D LoadPainting(string name)
        {
            if (paintings.TryGetValue(name, out var found)) return found;
            found = Resources.Load<Texture2D>(PaintedFolder + name);
            if (found == null) Debug.LogError("Painted icon missing: Resources/" + PaintedFolder + name + ".png. Run art-pipeline/ui-storybook/build.py, or check the name.");
            return paintings[name] = found;
        }

        /// <summary>The cartoon path: pass the plain icon name, and gray = use the "-gray" copy.</summary>
        public static string CartoonPath(string icon, bool gray) => CartoonFolder + icon + (gray ? "-gray" : "");

        public static VectorImage LoadCartoon(string path)
        {
            if (cartoons.TryGetValue(path, out var found)) return found;
            found = Resources.Load<VectorImage>(path);
            if (found == null) Debug.LogError("Action icon missing: Resources/" + path + ".svg as a VectorImage. Check the icon's name; for a -gray copy run node unity/tools/action-icons/gray-svgs.mjs.");
            return cartoons[path] = found;
        }
    }
}
