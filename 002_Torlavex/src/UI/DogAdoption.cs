/*
 * Holds the dog catalog and the pure helpers around it. Load reads the bundled breeds JSON through
 * Parse once and caches the result in a static field. The other helpers take that Data and turn it
 * into the breeds open at a tier, model names, trait words and roster rows for saved dogs. Name
 * checks a typed dog name on its own, and SuggestName picks an unused default name from a fixed
 * list.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Torlavex.UI
{
    // <summary>
    // Dog ownership, pure (no Unity scene): the catalog read off
    // Resources/Gameplay/dog-breeds.json, open-breed math, and the labels
    // (room counting, dog naming limits, name suggestions, ownership roster).
    // </summary>
    public static class DogAdoption
    {
        public const string DogOwnerNode = "animals-dog-owner";
        public const string TierConstant = "dogs.breedTier";
        public const int NameMax = 20;

        public sealed class Breed
        {
            public string Id, Name, Body, Blurb, Model;
            public int Tier, WithersCm, Circle, Goats, Pigs, Dig, Birds;
        }

        public sealed class Data
        {
            public int MaxDogs;
            public List<Breed> Breeds = new List<Breed>();
        }

        /// <summary>
        /// Null until Load succeeds; afterwards every Load call returns this same instance.
        /// </summary>
        static Data loaded;

        // The catalog off Resources/Gameplay/dog-breeds.json, parsed once and cached. No asset
        // → an empty catalog; nothing is cached on a throw, so a later call retries.
        public static Data Load()
        {
            if (loaded != null) return loaded;
            var asset = Resources.Load<TextAsset>("Gameplay/dog-breeds");
            // A missing asset yields an empty catalog that is cached, so later calls don't look
            // again. A Parse exception leaves loaded null.
            Data data = asset != null ? Parse(asset.text) : new Data();
            loaded = data;
            return data;
        }

        // Expected shape: { "maxDogs": 6, "breeds": [{ "id", "name", "body", "blurb", "model",
        // "tier", "withersCm", "circle", "goats", "pigs", "dig", "birds" }, ...] }. Missing
        // numbers default to 0, a missing name to the id and a missing model to "dog-" + id.
        // Malformed JSON throws.
        public static Data Parse(string json)
        {
            var root = JObject.Parse(json);
            var data = new Data { MaxDogs = (int?)root["maxDogs"] ?? 0 };
            // A missing or non-array breeds value leaves the list empty, and non-object entries
            // are skipped. An entry without an id gets a null Id, a null Name and the model
            // "dog-".
            if (root["breeds"] is JArray breeds)
            {
                foreach (var b in breeds.OfType<JObject>())
                    data.Breeds.Add(new Breed
                    {
                        Id = (string)b["id"],
                        Name = (string)b["name"] ?? (string)b["id"],
                        Body = (string)b["body"],
                        Blurb = (string)b["blurb"],
                        Model = (string)b["model"] ?? "dog-" + (string)b["id"],
                        Tier = (int?)b["tier"] ?? 0,
                        WithersCm = (int?)b["withersCm"] ?? 0,
                        Circle = (int?)b["circle"] ?? 0,
                        Goats = (int?)b["goats"] ?? 0,
                        Pigs = (int?)b["pigs"] ?? 0,
                        Dig = (int?)b["dig"] ?? 0,
                        Birds = (int?)b["birds"] ?? 0,
                    });
            }
            return data;
        }

        // Room counting: Cap clamps to ≥0.
        public static int Cap(Data data) => Math.Max(0, data.MaxDogs);

        // The model a breed id gets: its catalog entry's model, or "dog-" + id for an
        // unknown breed (the same convention the catalog itself falls back to).
        public static string ModelOf(Data data, string breed) =>
            data.Breeds.FirstOrDefault(b => b.Id == breed)?.Model ?? "dog-" + breed;

        // The shown breeds: tiers 1 up to `tier`; tier 0 breeds are never offered.
        public static List<Breed> Open(Data data, long tier) =>
            data.Breeds.Where(b => b.Tier >= 1 && b.Tier <= tier).ToList();

        // Dog naming limits: trimmed of JS whitespace; letters, marks and numbers of any
        // script, plus spaces, ʻokina, straight and curly apostrophes, and hyphens only;
        // 1..20 characters after trimming, a surrogate pair counting once. Null when unusable.
        public static string Name(string value)
        {
            if (value == null) return null;
            // Trimming happens before any check, so leading and trailing whitespace never counts
            // toward the limit or fails the character test.
            int start = 0, end = value.Length;
            while (start < end && JsSpace(value[start])) start++;
            while (end > start && JsSpace(value[end - 1])) end--;
            string trimmed = value.Substring(start, end - start);
            int count = 0;
            // count advances once per pass, including for spaces, apostrophes and hyphens, so
            // "Mele-Pono" counts 9. A surrogate pair takes one pass because of the extra i++.
            for (int i = 0; i < trimmed.Length; i++, count++)
            {
                char c = trimmed[i];
                if (c == ' ' || c == '\u02BB' || c == '\'' || c == '\u2019' || c == '-') continue;
                bool pair = char.IsHighSurrogate(c) && i + 1 < trimmed.Length && char.IsLowSurrogate(trimmed[i + 1]);
                // The category is read at index i of the string, so a valid pair is classified as
                // one code point. An unpaired surrogate reports the Surrogate category and is
                // rejected.
                if (!Allowed(CharUnicodeInfo.GetUnicodeCategory(trimmed, i))) return null;
                if (pair) i++;
            }
            // A whitespace-only name trims to empty, gives count 0 and returns null; a
            // 21-character name also fails.
            return count >= 1 && count <= NameMax ? trimmed : null;
        }

        static bool JsSpace(char c) =>
            // WhiteSpace + LineTerminator, as JavaScript's trim() uses.
            c == '\t' || c == '\n' || c == 11 || c == 12 || c == '\r' || c == 0xFEFF ||
            c == 0x2028 || c == 0x2029 || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;
        static bool Allowed(UnicodeCategory c) =>
            c == UnicodeCategory.UppercaseLetter || c == UnicodeCategory.LowercaseLetter ||
            c == UnicodeCategory.TitlecaseLetter || c == UnicodeCategory.ModifierLetter ||
            c == UnicodeCategory.OtherLetter || c == UnicodeCategory.NonSpacingMark ||
            c == UnicodeCategory.SpacingCombiningMark || c == UnicodeCategory.EnclosingMark ||
            c == UnicodeCategory.DecimalDigitNumber || c == UnicodeCategory.LetterNumber ||
            c == UnicodeCategory.OtherNumber;

        // Words for a trait level: how much of it a breed has.
        public static string Level(int level) => level <= 0 ? "none" : level == 1 ? "a little" : level == 2 ? "some" : "a lot";
        // A dog keeps pigs in pairs: one mate is worth nothing until a second pig arrives.
        public static string PigLevel(int level) => level == 1 ? "needs a partner" : Level(level);
        /// <summary>
        /// Up to 4 hexes reads small, 5 and 6 read medium, and 7 or more read wide.
        /// </summary>
        public static string Circle(int hexes) => hexes <= 4 ? "small" : hexes <= 6 ? "medium" : "wide";

        // “[Body, ]N cm at the shoulder”.
        public static string Size(Breed breed)
        {
            // Only the first character is upper-cased. E.g. Body "stocky" with WithersCm 50 gives
            // "Stocky, 50 cm at the shoulder"; a null or empty Body leaves just the measurement.
            string prefix = string.IsNullOrEmpty(breed.Body) ? "" : char.ToUpperInvariant(breed.Body[0]) + breed.Body.Substring(1) + ", ";
            return prefix + breed.WithersCm + " cm at the shoulder";
        }

        // Room counting: “{N}/{cap}” and “Dogs {N}/{cap}”.
        public static string RoomText(int count, int cap) => count + "/" + cap;
        /// <summary>
        /// E.g. 3 dogs with a cap of 6 read "Dogs 3/6".
        /// </summary>
        public static string CountText(int count, int cap) => "Dogs " + RoomText(count, cap);

        // The ownership list from a saved dogs array, in array order: id, name (“A dog” when
        // empty), the breed's catalog name ("" when the breed is unknown) and the breed id.
        // Entries without an id are skipped.
        public static List<(string Id, string Name, string Stock, string Breed)> Roster(JArray dogs, Data data) =>
            (dogs?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                .Select(d =>
                {
                    string id = (string)d["id"];
                    // Returning default produces a tuple whose Id is null, which the Where below
                    // filters out.
                    if (string.IsNullOrEmpty(id)) return default;
                    string breed = (string)d["breed"];
                    string name = (string)d["name"];
                    return (id, string.IsNullOrEmpty(name) ? "A dog" : name,
                            data.Breeds.FirstOrDefault(b => b.Id == breed)?.Name ?? "",
                            breed);
                })
                .Where(t => t.id != null)
                .ToList();

        static readonly string[] Suggestions = { "Koa", "Nalu", "Mele", "Pono", "Lani", "Kai", "Hoku", "Makana" };

        // The first suggestion, starting at `count` (negative counts as 0) and wrapping
        // around, that isn't already taken (case-insensitive; null names don't block).
        // "" when every suggestion is taken.
        public static string SuggestName(IEnumerable<string> taken, int count)
        {
            var set = new HashSet<string>(
                (taken ?? Enumerable.Empty<string>()).Where(n => n != null), StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Suggestions.Length; i++)
            {
                // E.g. count 9 starts at index 1, "Nalu". If Nalu is taken, the search moves on
                // through Mele and wraps past Makana to Koa.
                string name = Suggestions[(Math.Max(0, count) + i) % Suggestions.Length];
                if (!set.Contains(name)) return name;
            }
            return "";
        }
    }
}
