/*
 * Builds one effective profile from JSON files that each may name a base. Resolve walks the base
 * chain through a reader supplied by the caller. It copies the root-most base and merges each file
 * above it in turn, rejecting any key or shape the base lacks. At, Number, Int and SwitchScales
 * read from the merged object by dotted path, and Summary flattens it into a single log line.
 * Structural problems throw rather than yield a partial profile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlavex
{
    /// <summary> How fast the game can be made to run, per device. Both the game and the editor apply a
    /// named profile, so what the editor shows is what ships, not a second implementation.
    ///
    /// A profile names a <c>base</c>, and its numbers are overrides of the base's: a file may only change
    /// values its base already has. </summary>
    public static class DeliveryProfiles
    {
        /// <summary> Relative to whichever root they are applied over: the editor's Resources and the game's. </summary>
        public const string ResourceFolder = "DeliveryProfiles";

        /// <summary> The same folder from the repository root. </summary>
        public const string ProjectFolder = "Packages/com.cylenex.shared/Runtime/Resources/DeliveryProfiles";

        /// <summary> One profile, or one pack, as its JSON text. Read through Unity's Resources rather than
        /// the file system, so a player (where that does not work) gets the same numbers. </summary>
        public static string ReadResource(string name)
        {
            // Null for a missing asset, which is what Resolve needs from its reader to raise its
            // missing-file error.
            return Resources.Load<TextAsset>(ResourceFolder + "/" + name)?.text;
        }

        /// <summary> Reads <paramref name="name"/>'s file, resolves its bases, and layers them, base first.
        /// It throws rather than reporting: a profile this returns is a view of the game, and a half-checked
        /// one would be wrong. `read` is a parameter so the editor can hand it its own disk; it returns null
        /// for a name with no file. </summary>
        public static JObject Resolve(string name, Func<string, string> read)
        {
            // Ordered from the requested profile first to its furthest base last.
            var chain = new List<JObject>();
            // Each step follows the base named in the file just added; the loop ends at a file
            // with no base.
            for (string current = name; current != null; current = (string)chain[chain.Count - 1]["base"])
            {
                // A name already in the chain means a cycle. If a names b and b names a, the third
                // step finds a again and throws "loop at a".
                if (chain.Any(c => (string)c["profile"] == current))
                    throw new InvalidOperationException("Delivery profile " + name + ": its bases form a loop at " + current + ".");
                string text = read(current) ?? throw new InvalidOperationException("Delivery profile " + name
                    + ": there is no file " + current + ".json in " + ProjectFolder + ".");
                JObject file;
                try { file = JObject.Parse(text); }
                catch (JsonException e) { throw new InvalidOperationException("Delivery profile " + current + ".json is not valid JSON: " + e.Message); }
                // Keeps each file name and its profile field in step, which the loop check above
                // relies on.
                if ((string)file["profile"] != current)
                    throw new InvalidOperationException("Delivery profile " + current + ".json: its \"profile\" must be \""
                        + current + "\", not \"" + file["profile"] + "\".");
                chain.Add(file);
            }
            // Copies the furthest base, so the parsed files themselves stay unchanged.
            var merged = (JObject)chain[chain.Count - 1].DeepClone();
            merged.Remove("base");
            // Runs from the file nearest the root back to the requested one, so the requested file
            // wins. For a chain [phone, mobile, default]: copy default, merge mobile, then phone.
            for (int i = chain.Count - 2; i >= 0; i--) Merge(merged, chain[i], (string)chain[i]["profile"], "");
            // Needed because the copy still carries the root base's name.
            merged["profile"] = name;
            // Nearest base first; the requested profile itself is left out.
            merged["bases"] = new JArray(chain.Skip(1).Select(c => (string)c["profile"]));
            return merged;
        }

        /// <summary>
        /// Recurses with nested objects, building the dotted path used in error messages.
        /// </summary>
        private static void Merge(JObject into, JObject from, string profile, string path)
        {
            foreach (var property in from.Properties())
            {
                // `profile` is one file's identity and `base` how files connect: copying them would
                // contradict the merged file's own identity.
                if (path.Length == 0 && (property.Name == "profile" || property.Name == "base")) continue;
                // For example "frame" then "frame.budgetUs".
                string where = path.Length == 0 ? property.Name : path + "." + property.Name;
                var current = into[property.Name];
                // `about*` is a person's note beside the numbers, so a file may add one its base lacks.
                if (current == null && !property.Name.StartsWith("about", StringComparison.Ordinal))
                    throw new InvalidOperationException("Delivery profile " + profile + ".json sets " + where
                        + ", which its base does not have. Add it to the base first.");
                // Objects merge key by key. Anything else, including an array, replaces the base's
                // value whole rather than element by element.
                if (current is JObject target && property.Value is JObject source) Merge(target, source, profile, where);
                else if (current is JObject || (property.Value is JObject && current != null))
                    throw new InvalidOperationException("Delivery profile " + profile + ".json sets " + where + " to "
                        + (property.Value is JObject ? "an object" : "a value") + ", where its base has "
                        + (current is JObject ? "an object" : "a value") + ". An override changes values, not the shape.");
                else into[property.Name] = property.Value.DeepClone();
            }
        }

        /// <summary> Reads a dotted path like <c>frame.budgetUs</c> from a compiled profile. Throws rather
        /// than returning null: this is for the numbers that must be there. </summary>
        public static JToken At(JObject profile, string path)
        {
            // Starts at the root; each segment must name a property of an object.
            JToken node = profile;
            foreach (var key in path.Split('.'))
            {
                // Stepping into a value or an array gives null, which is reported like a missing
                // key.
                var child = (node as JObject)?[key];
                if (child == null) throw new KeyNotFoundException("Delivery profile " + profile["profile"] + " has no " + path + ".");
                node = child;
            }
            return node;
        }

        /// <summary>
        /// Unlike Int, no token type is checked here; conversion is left to the cast.
        /// </summary>
        public static double Number(JObject profile, string path) => (double)At(profile, path);

        public static int Int(JObject profile, string path)
        {
            var token = At(profile, path);
            // Only Integer tokens pass, so 2.0 written as a float is rejected.
            if (token == null || token.Type != JTokenType.Integer)
                throw new InvalidOperationException("Delivery profile " + profile["profile"] + ": " + path + " must be a whole number.");
            return (int)token;
        }

        /// <summary> The scales listed under `levels.species` for <paramref name="species"/>, or null when the
        /// profile has no such entry. </summary>
        public static float[] SwitchScales(JObject profile, string species)
        {
            // A missing levels, species or entry, or an entry that is not an array, returns null
            // instead of throwing.
            if (species == null || !((profile["levels"] as JObject)?["species"] is JObject table) || !(table[species] is JArray a)) return null;
            // Each element is cast to float; a non-numeric element makes the cast throw.
            return a.Select(v => (float)v).ToArray();
        }

        /// <summary> Every number the profile sets, flattened into one line, so the log alone says what was
        /// measured. </summary>
        public static string Summary(JObject profile)
        {
            var parts = new List<string>();
            // Visits properties in document order. Arrays are neither objects nor plain values, so
            // they add nothing.
            void Walk(JToken token, string path)
            {
                switch (token)
                {
                    case JObject o:
                        foreach (var p in o.Properties())
                        {
                            if (p.Name.StartsWith("about", StringComparison.Ordinal)) continue;
                            // These top-level bookkeeping keys are skipped only at the root; the
                            // same names nested deeper are still printed.
                            if (path.Length == 0 && (p.Name == "profile" || p.Name == "bases" || p.Name == "packs" || p.Name == "siteBudgets")) continue;
                            Walk(p.Value, path.Length == 0 ? p.Name : path + "." + p.Name);
                        }
                        break;
                    case JValue v:
                        // Invariant culture, so 0.5 prints with a dot on every locale, giving
                        // parts such as "frame.budgetUs 16000".
                        parts.Add(path + " " + Convert.ToString(v.Value, CultureInfo.InvariantCulture));
                        break;
                }
            }
            Walk(profile, "");
            return string.Join(", ", parts);
        }
    }
}
