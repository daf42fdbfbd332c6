/*
 * Validates and applies ribbon.set actions against a world's JSON ribbons map, and reads ribbons
 * back for display. Apply checks the action's cell, plant, colour, style and name, confirms the
 * plant is a tree in that cell, cleans the name, then writes a fresh copy of the map into the
 * world; a null ribbon removes the entry instead. A new entry at the MaxRibbons cap first prunes
 * entries whose plants no longer grow as trees anywhere, and NeedsPrune predicts when that sweep
 * runs. Of, All and Count read the stored map, and Read and Write convert between the JSON shape
 * and the Ribbon struct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using UnityEngine;

namespace Torlavex.Play
{
    /// The honor ribbon a player hangs on their own living tree:
    /// world.ribbons keys a plant id to {color, style, name}, one ribbon per
    /// plant.  ribbon.set checks that the plant still stands as a tree in the
    /// cell, and the map is capped at MaxRibbons entries.
    public static class Ribbons
    {
        /// <summary>
        /// Closed vocabularies: Apply accepts only these exact, case-sensitive strings.
        /// </summary>
        public static readonly string[] Colors = { "red", "yellow", "white", "pink", "purple", "blue" };
        public static readonly string[] Styles = { "ribbon", "lei" };
        /// <summary>
        /// Counted in UTF-16 units after cleaning, so a name of 16 surrogate-pair characters is
        /// already full.
        /// </summary>
        public const int NameMax = 32;
        /// <summary>
        /// Every key in the map counts toward the cap, including entries for trees since felled,
        /// until a prune removes them.
        /// </summary>
        public const int MaxRibbons = 200;

        /// A pinned display color; a name outside the closed vocab shows as red.
        public static Color ColorOf(string id) => id switch
        {
            "red" => new Color32(215, 47, 42, 255),
            "yellow" => new Color32(242, 194, 46, 255),
            "white" => new Color32(243, 239, 228, 255),
            "pink" => new Color32(238, 122, 168, 255),
            "purple" => new Color32(134, 82, 184, 255),
            "blue" => new Color32(44, 95, 196, 255),
            _ => new Color32(215, 47, 42, 255),
        };

        /// The ribbon value's readable shape.
        public readonly struct Ribbon : IEquatable<Ribbon>
        {
            public readonly string Color;     // closed vocab
            public readonly string Style;     // ribbon | lei
            public readonly string Name;      // optional
            public Ribbon(string color, string style, string name) { Color = color; Style = style; Name = name; }

            /// <summary>
            /// Uses ordinal string comparison, and two null names are equal; Apply relies on this
            /// to skip rewriting an identical ribbon.
            /// </summary>
            public bool Equals(Ribbon other) => Color == other.Color && Style == other.Style && Name == other.Name;
            public override bool Equals(object other) => other is Ribbon ribbon && Equals(ribbon);
            public override int GetHashCode() => HashCode.Combine(Color, Style, Name);
        }

        /// A ribbon's authored name, held for storage: C0 and C1 controls,
        /// line and paragraph separators, bidi marks, the BOM and lone
        /// surrogates dropped; leading and repeated blanks dropped and
        /// trailing ones cut (NameMax caps the length in UTF-16 units, and a
        /// surrogate pair is never split); null when nothing remains.
        public static string CleanName(string text)
        {
            if (text == null) return null;
            StringBuilder kept = new(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                int c = text[i];
                if (c is >= 0xD800 and <= 0xDBFF)    // high surrogate: a valid pair keeps both
                {
                    // A high surrogate at the end of the text, or followed by anything but a low
                    // surrogate, is dropped on its own.
                    int next = i + 1 < text.Length ? text[i + 1] : 0;
                    if (next is >= 0xDC00 and <= 0xDFFF) { kept.Append(text[i]).Append(text[i + 1]); i++; }
                }
                else if (c is < 0xDC00 or > 0xDFFF
                    && c >= ' ' && (c is < 127 or > 159)
                    && c != 0x2028 && c != 0x2029
                    && c is not (<= 0x202E and >= 0x202A) and not (<= 0x2069 and >= 0x2066)
                    && c != 0xFEFF
                    && (c != ' ' || kept.Length != 0 && kept[kept.Length - 1] != ' '))
                    kept.Append(text[i]);
            }
            int end = Math.Min(kept.Length, NameMax);
            // This applies only when the cap actually cuts: if the last kept unit is a high
            // surrogate, its low half lies past the cut, so the whole pair goes. Example: 31
            // letters and an emoji make 33 units; end 32 falls inside the pair and becomes 31.
            if (end < kept.Length && end > 0 && char.IsHighSurrogate(kept[end - 1])) end--;
            while (end > 0 && kept[end - 1] == ' ') end--;
            return end > 0 ? kept.ToString(0, end) : null;
        }

        /// The ribbon a world holds on one plant; null for no entry for it.
        public static Ribbon? Of(JToken world, string plantId)
        {
            if (plantId != null && world?["ribbons"] is JObject ribbons
                && ribbons[plantId] is JObject entry) return Read(entry);
            return null;
        }

        /// Every ribbon a world holds, as its plant id and value.
        public static IEnumerable<(string PlantId, Ribbon Ribbon)> All(JToken world)
        {
            if (world?["ribbons"] is not JObject ribbons) yield break;
            foreach (JProperty entry in ribbons.Properties())
                if (entry.Value is JObject ribbon) yield return (entry.Name, Read(ribbon));
        }

        /// <summary>
        /// Every property counts, including non-object values that Of and All skip.
        /// </summary>
        public static int Count(JToken world) => (world?["ribbons"] as JObject)?.Count ?? 0;

        /// A stored ribbon's readable shape; a non-string name reads as none.
        static Ribbon Read(JObject ribbon) => new(
            color: (string)ribbon["color"],
            style: (string)ribbon["style"],
            name: ribbon["name"]?.Type == JTokenType.String ? (string)ribbon["name"] : null);

        /// The stored ribbon value's shape.
        static JObject Write(Ribbon ribbon)
        {
            // A null name is left out entirely, so Read gives it back as null.
            JObject result = new() { ["color"] = ribbon.Color, ["style"] = ribbon.Style };
            if (ribbon.Name != null) result["name"] = ribbon.Name;
            return result;
        }

        /// A ribbon.set's inline shape; a null ribbon removes the entry.
        public static JObject Action(string cell, string plantId, Ribbon? ribbon) => new()
        {
            ["type"] = "ribbon.set",
            ["cell"] = cell,
            ["plant"] = plantId,
            ["ribbon"] = ribbon != null ? Write(ribbon.Value) : null,
        };

        /// Whether the cell's trees hold the named plant.
        static bool HoldsTree(JToken world, string cell, string plantId) =>
            WorldCells.Hex(world, cell)?["plants"]?["trees"] is JArray trees
            && trees.Any(plant => plant is JObject p && p["id"]?.Type == JTokenType.String && (string)p["id"] == plantId);

        /// A string at the token, null otherwise.
        static string StringOf(JToken token) => token?.Type == JTokenType.String ? (string)token : null;

        /// The ribbon.set verdict, applied to the world when the action is
        /// valid: null for a committed write — including a removal of an
        /// absent entry and a re-set of an identical stored ribbon — or a
        /// noop reason (an invalid action, a plant that is no tree in the
        /// cell, or a full map after its entries for gone trees are pruned).
        public static string Apply(JObject world, JObject action)
        {
            string cell = StringOf(action["cell"]);
            string plantId = StringOf(action["plant"]);
            // Both must be JSON strings; numbers or missing fields fail here before anything else
            // is checked.
            if (cell == null || plantId == null) return "invalid-ribbon";
            JObject ribbons = world["ribbons"] as JObject;
            // Taken before any change, it decides both the no-op removal and the cap exemption
            // below.
            bool wasHeld = ribbons?.ContainsKey(plantId) == true;
            // An absent ribbon key is invalid, while an explicit null means a removal.
            if (!action.TryGetValue("ribbon", out JToken body)) return "invalid-ribbon";
            if (body.Type == JTokenType.Null)
            {
                // Removal needs no tree check, so a ribbon can be taken off a plant that is gone.
                if (!wasHeld) return null;
                // The map is copied and reassigned rather than edited in place, and an emptied map
                // drops the ribbons key altogether.
                JObject kept = (JObject)ribbons.DeepClone();
                kept.Remove(plantId);
                if (kept.Count == 0) world.Remove("ribbons");
                else world["ribbons"] = kept;
                return null;
            }
            if (body is not JObject given) return "invalid-ribbon";
            string color = StringOf(given["color"]);
            string style = StringOf(given["style"]);
            if (color == null || Array.IndexOf(Colors, color) < 0
                || style == null || Array.IndexOf(Styles, style) < 0) return "invalid-ribbon";
            JToken nameToken = given["name"];
            // The name may be absent, null or a string; any other JSON type is rejected.
            if (nameToken != null && nameToken.Type != JTokenType.Null && nameToken.Type != JTokenType.String)
                return "invalid-ribbon";
            // The tree check runs only after the shape is valid, so a malformed action reports
            // invalid-ribbon even when the plant is missing.
            if (!HoldsTree(world, cell, plantId)) return "ribbon-no-plant";
            // Cleaning can empty the name, for example a name of only blanks or controls, and the
            // ribbon is then stored without one.
            Ribbon ribbon = new(color, style, CleanName(StringOf(nameToken)));
            // The comparison happens after cleaning, so setting "Oak  " over a stored "Oak" with
            // the same colour and style changes nothing.
            if (wasHeld && ribbons[plantId] is JObject held && Read(held).Equals(ribbon)) return null;
            JObject result = ribbons != null ? (JObject)ribbons.DeepClone() : new JObject();
            // The cap never blocks replacing an existing ribbon; only a new key triggers the
            // prune.
            if (!wasHeld && result.Count >= MaxRibbons)
            {
                HashSet<string> living = TreeIds(world);
                // ToList snapshots the names so that removing properties does not disturb the
                // enumeration. A plant counts as living if it is a tree in any cell, not just this
                // one.
                foreach (string id in result.Properties().Select(p => p.Name).Where(id => !living.Contains(id)).ToList())
                    result.Remove(id);
                // Returning here leaves the world untouched, prune included, because only the copy
                // was changed.
                if (result.Count >= MaxRibbons) return "ribbons-full";
            }
            result[plantId] = Write(ribbon);
            world["ribbons"] = result;
            return null;
        }

        /// Whether a set would need the prune pass: a ribbon set for a plant
        /// with no entry while the map is at the cap.
        public static bool NeedsPrune(JObject world, JObject action)
        {
            if (action["ribbon"] is not JObject)                     // only the set branch sweeps
                return false;
            string plant = StringOf(action["plant"]);
            // Mirrors Apply's cap condition without its validity or tree checks, so it can be true
            // for an action that Apply rejects.
            return plant != null && world["ribbons"] is JObject ribbons
                && !ribbons.ContainsKey(plant) && ribbons.Count >= MaxRibbons;
        }

        /// Every plant id a world still grows in a tree cell.
        static HashSet<string> TreeIds(JToken world)
        {
            // Ordinal, matching the exact comparison HoldsTree makes on plant ids.
            HashSet<string> result = new(StringComparer.Ordinal);
            WorldCells.View cells = WorldCells.Of(world);
            if (cells == null) return result;
            foreach ((_, JToken cell) in cells)
                if (cell?["plants"]?["trees"] is JArray trees)
                    foreach (JToken plant in trees)
                        if (plant is JObject p && p["id"]?.Type == JTokenType.String) result.Add((string)p["id"]);
            return result;
        }
    }
}
