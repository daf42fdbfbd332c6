/*
 * The colours and shapes that mark a plant's status in its region (native, naturalized, invasive)
 * on the dots of cards, rows and graphs. Each status has a default colour; the player may pick
 * another from the palette, and may turn on shapes (circle, diamond, square) so the statuses read
 * without colour. Choices are kept in PlayerPrefs and announced through Changed. Callers reach a
 * status by its id or, in the settings dialog, by its index in Statuses. A colour that has less
 * than 3:1 contrast on any card background gets a dark outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torlavex.UI
{
    public static class PlantStatusColors
    {
        /// <summary>The statuses in display order: native, non-native, invasive.</summary>
        public static readonly string[] Statuses = { "native", "naturalized", "invasive" };

        public static int Count => Statuses.Length;

        /// <summary>Each status's own colour, as #RRGGBB.</summary>
        public static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>
        {
            ["native"] = "#2E7D32",
            ["naturalized"] = "#1F6FD1",
            ["invasive"] = "#C62828",
        };

        /// <summary>The colours a status may take, each with the word its swatch is named by.</summary>
        public static readonly (string hex, string word)[] Palette =
        {
            ("#2E7D32", "green"), ("#1F6FD1", "blue"), ("#C62828", "red"), ("#E65100", "orange"),
            ("#7B1FA2", "purple"), ("#F2C200", "yellow"), ("#00838F", "teal"), ("#6D4C41", "brown"),
        };

        /// <summary>The dot's form for a status while shapes are on.</summary>
        public enum DotShape { Circle, Diamond, Square }

        /// <summary>Raised when a colour or the shapes option changes.</summary>
        public static event Action Changed;

        const string ColorKey = "plantStatusColor.";
        const string ShapesKey = "plantStatusShapes";

        /// <summary>Whether the statuses also differ in shape.</summary>
        public static bool Shapes
        {
            get => PlayerPrefs.GetInt(ShapesKey, 0) == 1;
            set { if (value == Shapes) return; PlayerPrefs.SetInt(ShapesKey, value ? 1 : 0); PlayerPrefs.Save(); Changed?.Invoke(); }
        }

        public static void SetShapes(bool on) => Shapes = on;

        /// <summary>The word a status reads as; an unknown status reads as itself.</summary>
        public static string Word(string status) => status switch
        {
            "native" => "Native",
            "naturalized" => "Non-native",
            "invasive" => "Invasive",
            null => "",
            _ => status,
        };

        /// <summary>The status's colour as #RRGGBB: the player's choice, else the default.</summary>
        public static string HexOf(string status)
        {
            if (status == null || !Defaults.TryGetValue(status, out var fallback)) fallback = Defaults["native"];
            return status == null ? fallback : PlayerPrefs.GetString(ColorKey + status, fallback);
        }

        public static Color ColorOf(string status) => Hex(HexOf(status));

        /// <summary>A #RRGGBB text as a colour; text that does not parse gives grey.</summary>
        public static Color Hex(string hex) => ColorUtility.TryParseHtmlString(hex, out var color) ? color : Color.gray;

        /// <summary>Stores a status's colour and tells the listeners.</summary>
        public static void Set(string status, string hex)
        {
            if (status == null || string.Equals(HexOf(status), hex, StringComparison.OrdinalIgnoreCase)) return;
            PlayerPrefs.SetString(ColorKey + status, hex);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>Every status back to its default colour, and shapes off.</summary>
        public static void Reset()
        {
            foreach (var status in Statuses) PlayerPrefs.DeleteKey(ColorKey + status);
            PlayerPrefs.DeleteKey(ShapesKey);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        // ----- by index, for the settings dialog -----

        public static string NameAt(int index) => Word(Statuses[index]);

        public static string MeaningAt(int index) => Statuses[index] switch
        {
            "native" => "Belongs to this region",
            "naturalized" => "Brought here; lives wild without taking over",
            _ => "Spreads and crowds out the natives",
        };

        public static Color ColourAt(int index) => ColorOf(Statuses[index]);

        /// <summary>Circle for every status while shapes are off; else circle, diamond, square.</summary>
        public static DotShape ShapeOf(int index) => Shapes ? (DotShape)index : DotShape.Circle;

        /// <summary>The dot's width in pixels: a diamond and a square are a little smaller, so
        /// the three cover about the same area.</summary>
        public static float DotDiameterAt(int index) => ShapeOf(index) == DotShape.Circle ? 8f : 7f;

        /// <summary>The status's index in Statuses, or -1.</summary>
        public static int IndexOf(string status) => Array.IndexOf(Statuses, status);

        // ----- contrast -----

        /// <summary>The backgrounds a dot sits on: the cards, the pages and the discs of the
        /// current interface palette.</summary>
        static IEnumerable<(string name, Color color)> Backgrounds()
        {
            yield return ("card", UiPalette.Color("card"));
            yield return ("page", UiPalette.Color("page"));
            yield return ("disc", UiPalette.Color("disc-fill"));
        }

        /// <summary>The worst contrast ratio of a colour over the dot backgrounds, and the
        /// background where it is found.</summary>
        public static (double lowest, string on) LowestContrast(Color color) =>
            Backgrounds().Select(b => (Contrast(color, b.color), b.name)).OrderBy(c => c.Item1).First();

        /// <summary>A dark ring for a colour that has less than 3:1 on some background; null
        /// when the colour stands out on its own.</summary>
        public static Color? Outline(Color color)
        {
            if (LowestContrast(color).lowest >= 3.0) return null;
            return UiPalette.Color("card-ink");
        }

        /// <summary>The WCAG contrast ratio of two colours.</summary>
        static double Contrast(Color a, Color b)
        {
            double la = Luminance(a), lb = Luminance(b);
            return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
        }

        static double Luminance(Color c)
        {
            static double Channel(float v) => v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
            return 0.2126 * Channel(c.r) + 0.7152 * Channel(c.g) + 0.0722 * Channel(c.b);
        }
    }
}
