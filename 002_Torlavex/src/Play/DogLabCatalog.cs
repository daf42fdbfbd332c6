/*
 * Builds the dog lab's breed and motion lists, answers lookups on them, and formats the dog lab
 * state for display. Build merges breeds from adoption data with extra model ids, numbers each
 * from 1 and skips repeated ids, then adds a fixed motion list. The lookups match ids ignoring
 * case and fall back to the first entry, so a stale or empty id still yields a usable breed or
 * motion while the lists are not empty. DogLabSnapshot turns the chosen breed, motion, camera and
 * environment values into one summary line through its label helpers.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using static Torlavex.UI.DogAdoption;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>Breed entry of the dog lab catalog.</summary>
    public sealed class DogLabBreedInfo
    {
        /// <summary>
        /// Display number in catalog order starting at 1; Build assigns it as it appends, so it
        /// always equals the list index plus one.
        /// </summary>
        public int Number;
        public string Id;
        public string Name;
        /// <summary>
        /// Build fills this with dog- plus the id when the data gives no model.
        /// </summary>
        public string ModelId;
        public string Body;
        public int WithersCm;
        /// <summary>
        /// Build lists tier 0 breeds ahead of all others; breeds that come only from extra model
        /// ids get tier 3.
        /// </summary>
        public int Tier;
        public string Blurb;
    }

    public sealed class DogLabMotionInfo
    {
        public string Id;
        public string Label;
        public string Category;
    }

    public sealed class DogLabCatalog
    {
        public readonly List<DogLabBreedInfo> Breeds = new List<DogLabBreedInfo>();
        public readonly List<DogLabMotionInfo> Motions = new List<DogLabMotionInfo>();

        /// <summary>
        /// Returns the first breed whose id matches ignoring case. A null, empty or unknown id
        /// returns Breeds[0] instead, and only an empty list yields null, so a miss looks the same
        /// as a match on the first entry.
        /// </summary>
        public DogLabBreedInfo FindBreed(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                for (var i = 0; i < Breeds.Count; i++)
                {
                    if (string.Equals(Breeds[i].Id, id, StringComparison.OrdinalIgnoreCase)) return Breeds[i];
                }
            }
            return Breeds.Count > 0 ? Breeds[0] : null;
        }

        /// <summary>
        /// Falls back like FindBreed by returning 0 for a null, empty or unknown id, and it also
        /// returns 0 when the list is empty, so check Breeds.Count before indexing with the result.
        /// </summary>
        public int IndexOfBreed(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                for (var i = 0; i < Breeds.Count; i++)
                {
                    if (string.Equals(Breeds[i].Id, id, StringComparison.OrdinalIgnoreCase)) return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Same matching and fallback as FindBreed; after Build the fallback is stand, the first
        /// motion added.
        /// </summary>
        public DogLabMotionInfo FindMotion(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                for (var i = 0; i < Motions.Count; i++)
                {
                    if (string.Equals(Motions[i].Id, id, StringComparison.OrdinalIgnoreCase)) return Motions[i];
                }
            }
            return Motions.Count > 0 ? Motions[0] : null;
        }

        public static DogLabCatalog Build(Data adoptionData, IEnumerable<string> extraModelIds = null)
        {
            var cat = new DogLabCatalog();
            // One case-insensitive set covers both sources, so an id Beagle from the data blocks a
            // later beagle entry and also a dog-beagle extra model.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Shared by both loops and advanced only when a breed is actually added, so numbers
            // have no gaps.
            var n = 1;

            if (adoptionData?.Breeds != null)
            {
                // Two passes over the same data put every tier 0 breed before all others while
                // keeping source order within each group; with tiers 1, 0, 2 in the data, the tier
                // 0 breed becomes #1, tier 1 #2 and tier 2 #3.
                for (var pass = 0; pass < 2; pass++)
                {
                    foreach (var b in adoptionData.Breeds)
                    {
                        var isExotic = b.Tier == 0;
                        if (pass == 0 && isExotic != true) continue;
                        if (pass == 1 && isExotic != false) continue;
                        // Entries without an id are dropped, and a repeated id keeps only the
                        // first one added, which is the tier 0 copy if any, even when another copy
                        // appears earlier in the data.
                        if (string.IsNullOrEmpty(b.Id) || !seen.Add(b.Id)) continue;
                        // A missing name falls back to the id, a missing model to dog- plus the
                        // id, a missing body to medium, a withers height of zero or less to 47 cm,
                        // and a null blurb to an empty string.
                        cat.Breeds.Add(new DogLabBreedInfo
                        {
                            Number = n++,
                            Id = b.Id,
                            Name = string.IsNullOrEmpty(b.Name) ? b.Id : b.Name,
                            ModelId = string.IsNullOrEmpty(b.Model) ? "dog-" + b.Id : b.Model,
                            Body = string.IsNullOrEmpty(b.Body) ? "medium" : b.Body,
                            WithersCm = b.WithersCm > 0 ? b.WithersCm : 47,
                            Tier = b.Tier,
                            Blurb = b.Blurb ?? ""
                        });
                    }
                }
            }

            if (extraModelIds != null)
            {
                foreach (var model in extraModelIds)
                {
                    // Only names that start with dog-, in any case, count as breed models; null,
                    // empty and other names are ignored.
                    if (string.IsNullOrEmpty(model) || !model.StartsWith("dog-", StringComparison.OrdinalIgnoreCase)) continue;
                    // The slug is everything after the four-character prefix, so dog-border-collie
                    // yields border-collie, and a bare dog- yields an empty slug that the next
                    // check skips.
                    var slug = model.Substring(4);
                    if (string.IsNullOrEmpty(slug) || !seen.Add(slug)) continue;
                    // Extra breeds get fixed defaults, and their display name comes from the slug,
                    // so border-collie shows as Border Collie.
                    cat.Breeds.Add(new DogLabBreedInfo
                    {
                        Number = n++,
                        Id = slug,
                        Name = TitleCaseSlug(slug),
                        ModelId = model,
                        Body = "medium",
                        WithersCm = 50,
                        Tier = 3,
                        Blurb = "Extra breed loaded from the model library."
                    });
                }
            }

            // The motion list is fixed in this order; stand comes first, so FindMotion returns it
            // on a miss, and it matches the snapshot's default MotionId.
            cat.Motions.Add(new DogLabMotionInfo { Id = "stand", Label = "Stand Idle", Category = "gait" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "walk", Label = "Walk", Category = "gait" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "trot", Label = "Trot", Category = "gait" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "gallop", Label = "Gallop", Category = "gait" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "sit", Label = "Sit", Category = "posture" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "lie", Label = "Lie Down", Category = "posture" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "lie_side", Label = "Lie Side", Category = "posture" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "play_bow", Label = "Play Bow", Category = "posture" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "sniff", Label = "Sniff Ground", Category = "behavior" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "bark", Label = "Alert Bark", Category = "behavior" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "pant", Label = "Warm Pant", Category = "behavior" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "wag", Label = "Happy Wag", Category = "behavior" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "eye", Label = "Herding Eye", Category = "behavior" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "tuck", Label = "Tucked Tail", Category = "behavior" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "shake", Label = "Shake Off", Category = "action" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "scratch", Label = "Ear Scratch", Category = "action" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "yawn", Label = "Yawn", Category = "action" });
            cat.Motions.Add(new DogLabMotionInfo { Id = "stretch", Label = "Stretch", Category = "action" });

            return cat;
        }

        /// <summary>
        /// Splits on hyphens, uppercases the first character of each part using invariant rules,
        /// keeps the rest unchanged and joins with spaces; empty parts stay, so a-b--c becomes A B
        /// C with a double space.
        /// </summary>
        private static string TitleCaseSlug(string slug)
        {
            var parts = slug.Split('-');
            for (var i = 0; i < parts.Length; i++)
            {
                var p = parts[i];
                if (p.Length == 0) continue;
                parts[i] = char.ToUpperInvariant(p[0]) + p.Substring(1);
            }
            return string.Join(" ", parts);
        }
    }

    /// <summary>Snapshot of the dog lab state.</summary>
    public sealed class DogLabSnapshot
    {
        public string BreedId = "";
        public int BreedNumber;
        public string BreedName = "";
        public int WithersCm;
        public string BodySize = "";

        public string MotionId = "stand";
        public string MotionLabel = "Stand Idle";
        public float Speed = 1f;
        public bool Paused;

        public string PresetId = "full";
        public DogLabLighting Lighting;
        public DogLabWeather Weather;
        public DogLabGround Ground;
        public DogLabExpression Expression;

        public float YawDeg;
        public float PitchDeg;
        public float DistanceMeters;

        /// <summary>
        /// None of these four values appear in SummaryLine.
        /// </summary>
        public float TargetHeightMeters;
        public float ContactErrorCm;
        public int Blinks;
        public float Panting;

        public string SummaryLine()
        {
            // Unlike the character lab, speed is printed as a number with up to two decimals: 1
            // gives 1x, 0.5 gives 0.5x and 0.333 gives 0.33x, while Paused replaces it entirely.
            var speedLabel = Paused ? "Paused" : Speed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "x";
            // Yaw is rounded to whole degrees and distance printed with two decimals in invariant
            // culture; the enum fields go through the static label helpers below.
            return string.Format(
                "Dog #{0} {1} ({2} cm) · {3} ({4}) · {5} · {6} · {7} · Yaw {8}° · Dist {9} m",
                BreedNumber,
                BreedName,
                WithersCm,
                MotionLabel,
                speedLabel,
                LightingLabel(Lighting),
                WeatherLabel(Weather),
                GroundLabel(Ground),
                Mathf.RoundToInt(YawDeg),
                DistanceMeters.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Each label helper maps the listed enum values to display text and falls back to the
        /// member name for any other value, so an unlisted member still shows readable text.
        /// </summary>
        public static string LightingLabel(DogLabLighting l)
        {
            switch (l)
            {
                case DogLabLighting.Studio: return "Studio";
                case DogLabLighting.Daylight: return "Daylight";
                case DogLabLighting.GoldenHour: return "Golden";
                case DogLabLighting.Overcast: return "Overcast";
                case DogLabLighting.Shade: return "Shade";
                case DogLabLighting.Night: return "Night";
                default: return l.ToString();
            }
        }

        public static string WeatherLabel(DogLabWeather w)
        {
            switch (w)
            {
                case DogLabWeather.Clear: return "Clear";
                case DogLabWeather.Breeze: return "Breeze";
                case DogLabWeather.Rain: return "Rain / Wet";
                default: return w.ToString();
            }
        }

        public static string GroundLabel(DogLabGround g)
        {
            switch (g)
            {
                case DogLabGround.Flat: return "Flat";
                // The angle in this label is fixed text and is not computed from any value here.
                case DogLabGround.Slope: return "Slope 12°";
                case DogLabGround.SideSlope: return "Side Slope";
                case DogLabGround.Uneven: return "Uneven";
                case DogLabGround.StepsUp: return "Steps Up";
                case DogLabGround.StepsDown: return "Steps Down";
                default: return g.ToString();
            }
        }

        /// <summary>
        /// Not called by SummaryLine; InnerBrow is shown as Warm Gaze.
        /// </summary>
        public static string ExpressionLabel(DogLabExpression e)
        {
            switch (e)
            {
                case DogLabExpression.Auto: return "Auto";
                case DogLabExpression.Neutral: return "Neutral";
                case DogLabExpression.Alert: return "Alert";
                case DogLabExpression.Relaxed: return "Relaxed";
                case DogLabExpression.InnerBrow: return "Warm Gaze";
                case DogLabExpression.Blink: return "Blink";
                case DogLabExpression.Sleeping: return "Sleeping";
                default: return e.ToString();
            }
        }
    }
}
