/*
 * Keeps one player's look as a CharacterRecord, turns it to and from a flat JSON object, and reads
 * and writes it under PrefsKey through DevicePrefs. FromJson repairs field by field: a bad shape,
 * colour or hairstyle falls back alone, and only unparseable text or a wrong version returns the
 * whole default sheet, with a message in problem. CharacterCatalog is parsed from the authored
 * JSON and supplies the choices that the record's indices and keys point into. The two are linked
 * only by key strings and integer indices; nothing here checks one against the other.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// What one person looks like: sex, a two-axis pick per shape (each axis
    /// 0, 1 or 2), the colour indices and the hairstyle.
    /// </summary>
    public sealed class CharacterRecord
    {
        /// <summary>
        /// ToJson writes this value and FromJson rejects any other, so changing it makes every
        /// saved record on a device load as the default sheet.
        /// </summary>
        public const int Version = 1;

        /// <summary>
        /// Where a returner's record lives on the device: JSON text, read
        /// once on load and written once per save.
        /// </summary>
        public const string PrefsKey = "character.v1";

        /// <summary>The middle colour index: every fresh sheet starts here.</summary>
        public const int Middle = 4;

        /// <summary>The designed default sex of a fresh sheet.</summary>
        public string Sex = "female";

        /// <summary>Feature → (A, B) variation per axis. Never below 0 or above 2.</summary>
        public readonly SortedDictionary<string, Vector2Int> Shapes =
            new SortedDictionary<string, Vector2Int>(StringComparer.Ordinal)
            {
                ["head"] = new Vector2Int(1, 1),
                ["nose"] = new Vector2Int(1, 1),
            };

        /// <summary>
        /// FromJson clamps loaded indices to 0..8, but assigning these fields directly is not
        /// clamped; Middle, 4, is cell (1,1) of the 3×3 skin grid per CharacterCatalog.SkinCell.
        /// </summary>
        public int Skin = Middle, HairColour = Middle, EyeColour = Middle;
        /// <summary>
        /// The initializer passes the literal "female" so the hairstyle matches the default Sex;
        /// the two must change together.
        /// </summary>
        public string Hairstyle = DefaultHairstyle("female");

        /// <summary>
        /// Any sex other than exactly "male", including case variants and null, gets "bob".
        /// </summary>
        public static string DefaultHairstyle(string sex) =>
            sex == "male" ? "crop" : "bob";

        /// <summary>
        /// A feature with no entry reads as the middle pick (1,1) and is not added to Shapes.
        /// </summary>
        public Vector2Int Shape(string feature) =>
            Shapes.TryGetValue(feature, out var s) ? s : new Vector2Int(1, 1);

        /// <summary>
        /// Each axis is clamped on its own, so (5, -1) is stored as (2, 0); an absent feature is
        /// added.
        /// </summary>
        public void SetShape(string feature, Vector2Int pick) =>
            Shapes[feature] = new Vector2Int(
                Mathf.Clamp(pick.x, 0, 2), Mathf.Clamp(pick.y, 0, 2));

        /// <summary>An independent copy.</summary>
        public CharacterRecord Copy()
        {
            // The constructor seeds head and nose and a default hairstyle, and the initializer
            // then overwrites the scalar fields.
            var copy = new CharacterRecord
            {
                Sex = Sex, Skin = Skin, HairColour = HairColour,
                EyeColour = EyeColour, Hairstyle = Hairstyle,
            };
            // Clearing drops the seeded head and nose, so the copy holds exactly the source's
            // keys; Vector2Int is a struct, so each value is copied.
            copy.Shapes.Clear();
            foreach (var kv in Shapes) copy.Shapes[kv.Key] = kv.Value;
            return copy;
        }

        /// <summary>Whether two records describe the same sheet.</summary>
        public bool SameAs(CharacterRecord other)
        {
            // Comparing serialized text works because the ordinal SortedDictionary always emits
            // shapes in the same key order, so equal sheets give identical strings.
            return other != null && ToJson() == other.ToJson();
        }

        /// <summary>A shape pick → the axis keys with whether the pick sits at
        /// that end of the axis.</summary>
        public static (string key, bool reachable)[] ShapeKeys(
            string feature, Vector2Int pick) =>
            new[]
            {
                (feature + ".A-", pick.x == 0), (feature + ".A+", pick.x == 2),
                (feature + ".B-", pick.y == 0), (feature + ".B+", pick.y == 2),
            };

        /// <summary>
        /// Shapes sit at the top level under their feature names, so the default sheet gives
        /// {"version":1,"sex":"female","head":[1,1],"nose":[1,1],"skin":4,"hairColour":4,"eyeColour":4,"hairstyle":"bob"}.
        /// </summary>
        public string ToJson()
        {
            var o = new JObject { ["version"] = Version, ["sex"] = Sex };
            foreach (var kv in Shapes)
                o[kv.Key] = new JArray(kv.Value.x, kv.Value.y);
            o["skin"] = Skin;
            o["hairColour"] = HairColour;
            o["eyeColour"] = EyeColour;
            o["hairstyle"] = Hairstyle;
            return o.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>Fail-safe: a malformed field falls back to the middle
        /// variation; only an unreadable text or a wrong version falls back to
        /// the designed default.</summary>
        public static CharacterRecord FromJson(string text, out string problem)
        {
            // problem stays null on success and on blank text, so a caller can tell a first run
            // from a damaged save.
            problem = null;
            var record = new CharacterRecord();
            if (string.IsNullOrEmpty(text)) return record;
            JObject o;
            try { o = JObject.Parse(text); }
            catch (Exception e)
            {
                problem = "the saved character could not be read (" + e.Message + ")";
                return record;
            }
            // A missing version reads as 0 and is rejected like any other mismatch.
            int version = (int?)o["version"] ?? 0;
            if (version != Version)
            {
                problem = "the saved character has version " + version
                          + ", not " + Version;
                return record;
            }
            string sex = (string)o["sex"];
            // Anything but exactly "male", including a missing field, becomes "female".
            record.Sex = sex == "male" ? "male" : "female";
            // The hairstyle is first reset to the loaded sex's default, so a record without one
            // gets a style that matches its sex rather than the constructor's.
            record.Hairstyle = DefaultHairstyle(record.Sex);
            // Any top-level property holding exactly two integers becomes a shape, with no check
            // of its name; scalars such as version and skin are skipped. SetShape clamps, so [3,1]
            // becomes (2,1), and seeded head and nose stay at (1,1) if absent.
            foreach (var property in o.Properties())
            {
                if (o[property.Name] is JArray arr && arr.Count == 2
                    && arr[0].Type == JTokenType.Integer
                    && arr[1].Type == JTokenType.Integer)
                    record.SetShape(property.Name,
                        new Vector2Int((int)arr[0], (int)arr[1]));
            }
            // A missing or non-integer index becomes Middle, and an integer is clamped, so 12
            // loads as 8 and -3 as 0.
            record.Skin = Index(o["skin"]);
            record.HairColour = Index(o["hairColour"]);
            record.EyeColour = Index(o["eyeColour"]);
            string style = (string)o["hairstyle"];
            // Only a non-empty string replaces the sex default; it is not checked against the
            // catalog's hairstyles.
            if (!string.IsNullOrEmpty(style)) record.Hairstyle = style;
            return record;
        }

        /// <summary>
        /// The range 0..8 matches the nine cells of the skin grid.
        /// </summary>
        private static int Index(JToken token)
        {
            return token != null && token.Type == JTokenType.Integer
                ? Mathf.Clamp((int)token, 0, 8) : Middle;
        }

        /// <summary>The device's saved character; a blank key is the default
        /// sheet. A malformed record reports and falls back entirely.</summary>
        public static CharacterRecord Load(out string problem)
        {
            // With no saved value the empty string reaches FromJson, which returns the default
            // sheet and leaves problem null.
            return FromJson(DevicePrefs.GetString(PrefsKey, ""), out problem);
        }

        /// <summary>
        /// Writes the current JSON under PrefsKey, then calls DevicePrefs.Save; the record itself
        /// is left unchanged.
        /// </summary>
        public void Save()
        {
            DevicePrefs.SetString(PrefsKey, ToJson());
            DevicePrefs.Save();
        }
    }

    /// <summary>
    /// The authored catalog: sexes, the feature axes with their two sides
    /// each, the exact hex palettes and the hairstyles.
    /// </summary>
    public sealed class CharacterCatalog
    {
        public sealed class Axis
        {
            public string Label, Low, High;
        }

        public sealed class Feature
        {
            public string Key, Label, Kind;
            public Axis[] Axes;
            public bool Built;
            /// <summary>
            /// Exact, case-sensitive compare; any other Kind, including null, is not a colour.
            /// </summary>
            public bool IsColour => Kind == "colour";
        }

        public sealed class Swatch
        {
            public string Label;
            public Color Colour;
        }

        public sealed class Style
        {
            public string Key, Label, Lean;
            public bool Built;
        }

        public readonly List<string> Sexes = new List<string>();
        public readonly List<Feature> Features = new List<Feature>();
        public readonly List<Swatch> SkinTones = new List<Swatch>();
        public readonly List<Swatch> HairColours = new List<Swatch>();
        public readonly List<Swatch> EyeColours = new List<Swatch>();
        public readonly List<Style> Hairstyles = new List<Style>();

        /// <summary>
        /// Returns null when no feature has the key, as List.Find gives the default.
        /// </summary>
        public Feature FeatureOf(string key)
        {
            return Features.Find(f => f.Key == key);
        }

        /// <summary>The 3×3 skin grid flattens this way: index = x×3 + y.</summary>
        public static int SkinIndex(Vector2Int cell) => cell.x * 3 + cell.y;
        /// <summary>
        /// Inverse of SkinIndex for 0..8: index 7 gives (2,1), and SkinIndex((2,1)) = 2×3 + 1 = 7;
        /// Middle, 4, is (1,1).
        /// </summary>
        public static Vector2Int SkinCell(int index) => new Vector2Int(index / 3, index % 3);

        /// <summary>
        /// A missing list leaves that list empty, but invalid JSON throws from JObject.Parse and a
        /// bad colour string throws FormatException from Hex, so this parse stops on the first
        /// error.
        /// </summary>
        public static CharacterCatalog Parse(string text)
        {
            var o = JObject.Parse(text);
            var cat = new CharacterCatalog();
            foreach (var token in o["sexes"] ?? new JArray()) cat.Sexes.Add((string)token);
            foreach (var token in o["features"] ?? new JArray())
            {
                var axes = new List<Axis>();
                foreach (var axisToken in token["axes"] ?? new JArray())
                    axes.Add(new Axis
                    {
                        Label = (string)axisToken["label"],
                        Low = (string)axisToken["low"],
                        High = (string)axisToken["high"],
                    });
                cat.Features.Add(new Feature
                {
                    Key = (string)token["key"],
                    Label = (string)token["label"],
                    Kind = (string)token["kind"],
                    Axes = axes.ToArray(),
                    Built = (bool?)token["built"] ?? false,
                });
            }
            // Skin tones are bare hex strings labelled by position, so the first is "Tone 1".
            var skins = o["skinTones"] as JArray ?? new JArray();
            for (int i = 0; i < skins.Count; i++)
                cat.SkinTones.Add(new Swatch { Label = $"Tone {i + 1}", Colour = Hex((string)skins[i]) });
            foreach (var token in o["hairColours"] ?? new JArray())
                cat.HairColours.Add(new Swatch { Label = (string)token["label"], Colour = Hex((string)token["colour"]) });
            foreach (var token in o["eyeColours"] ?? new JArray())
                cat.EyeColours.Add(new Swatch { Label = (string)token["label"], Colour = Hex((string)token["colour"]) });
            foreach (var token in o["hairstyles"] ?? new JArray())
                cat.Hairstyles.Add(new Style
                {
                    Key = (string)token["key"],
                    Label = (string)token["label"],
                    Lean = (string)token["lean"],
                    Built = (bool?)token["built"] ?? false,
                });
            return cat;
        }

        /// <summary>The authored palettes are exact #RRGGBB swatches.</summary>
        public static Color Hex(string hex)
        {
            // Needs exactly '#' plus six hex digits; "#abc", null or a value without '#' throws.
            if (hex == null || hex.Length != 7 || hex[0] != '#'
                || !int.TryParse(hex.Substring(1),
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out int rgb))
                throw new FormatException("'" + hex + "' is not a #RRGGBB color");
            // Shifts bring each channel down and the byte cast keeps the low 8 bits, so "#FF8000"
            // gives (255, 128, 0), fully opaque.
            return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        }
    }
}
