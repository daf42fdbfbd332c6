/*
 * Loads one JSON text asset from Resources on the first read of Looks, or of Groups, Ordered or
 * LightColors, which all touch Looks first, and keeps the result in static fields: a dictionary by
 * id, the file order, a group list and named light colours. Each entry becomes a Look with stand,
 * seat, perch, spot, palette, flower, light and mount data, and centimetre fields become metres.
 * Colour helpers give palettes a sort key by hue and lightness. Light helpers map a millisecond
 * clock onto a repeating strip of twelve colour squares, and placement helpers put items on bark
 * or a trunk. LookOf hands out a grey box for ids the catalogue lacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Live
{
    public static class DecorLooks
    {
        /// <summary>
        /// Folder prefix that PictureOf joins with the look id and palette index for palettes after
        /// the first.
        /// </summary>
        public const string PalettePictures = "Decor/Pictures/Palettes";
        /// <summary>
        /// How far in z a pad point may lie from the rearmost pad point and still count as part of
        /// the foot in Mount.
        /// </summary>
        const float FootDepth = .012f;

        /// <summary>
        /// Shared catalogue state, filled together by the Looks getter; the other static members
        /// read it only after touching Looks.
        /// </summary>
        static Dictionary<string, Look> looks;
        static List<string> groups;
        static List<Look> lookOrder;
        static List<(string Name, Color Colour)> lightColors;

        public static IReadOnlyDictionary<string, Look> Looks
        {
            get
            {
                // The fields are assigned before anything is read, so a load that finds nothing
                // leaves the catalogue empty and later calls return it without trying again.
                if (looks != null) return looks;
                looks = new Dictionary<string, Look>(StringComparer.Ordinal);
                lightColors = new List<(string, Color)>();
                groups = new List<string>();
                lookOrder = new List<Look>();
                // Shipped is checked only on this first load, so it must be set before anything
                // reads the catalogue.
                if (!Shipped)
                {
                    Debug.Log("Decor: this app ships no Resources/Decor/looks.json (DecorLooks.Shipped); the catalogue lists no looks.");
                    return looks;
                }
                var file = Resources.Load<TextAsset>("Decor/looks");
                if (file == null)
                {
                    Debug.LogError("Decor: Resources/Decor/looks.json is missing; items draw as grey boxes.");
                    return looks;
                }
                var doc = JObject.Parse(file.text);
                // Groups listed in the file come first, in file order; groups that only appear on
                // looks are appended further down.
                foreach (var group in doc["groups"] as JArray ?? new JArray()) groups.Add((string)group);
                foreach (var colour in doc["lightColors"] as JArray ?? new JArray())
                    lightColors.Add(((string)colour["name"], Hex((string)colour["hex"])));
                foreach (JToken entry in doc["looks"] as JArray ?? new JArray())
                {
                    var look = new Look
                    {
                        Id = (string)entry["id"],
                        Name = (string)entry["name"],
                        Group = (string)entry["group"],
                        Builder = (string)entry["builder"],
                        Picture = (string)entry["picture"],
                        Model = (string)entry["model"],
                        Held = (bool?)entry["held"] == true,
                        Trails = (bool?)entry["trails"] == true,
                        Unit = (string)entry["unit"],
                        Decoration = (string)entry["decoration"],
                        Stance = (string)entry["stance"]
                    };
                    (look.Mount, look.MountVersions) = MountCards(entry["mount"] as JObject, look.Id);
                    if (entry["sway"] is JObject sway) look.Sway = SwayCard.From(sway);
                    if (entry["size"] is JArray size && size.Count == 3)
                        look.Size = new Vector3((float)size[0], (float)size[1], (float)size[2]);
                    if (entry["stand"] is JObject stand)
                    {
                        look.Foundation = (string)stand["foundation"];
                        if (stand["outlineCm"] is JArray outline && outline.Count == 2)
                            look.Outline = new Vector2((float)outline[0], (float)outline[1]) / 100f;
                        look.Bury = ((float?)stand["buryCm"] ?? 0f) / 100f;
                        look.Sink = ((float?)stand["sinkCm"] ?? 0f) / 100f;
                        // A missing riseCm stays infinite after the division, which matches the
                        // field's own default.
                        look.Rise = ((float?)stand["riseCm"] ?? float.PositiveInfinity) / 100f;
                        look.Lean = (float?)stand["leanDeg"] ?? 0f;
                        look.ClearFoot = (bool?)stand["clearFoot"] == true;
                        look.FoundationPalette = (bool?)stand["foundationPalette"] == true;
                        // With no standOnCm the nullable division stays null, so StandOn tells
                        // "not given" apart from zero.
                        look.StandOn = (float?)stand["standOnCm"] / 100f;
                        if (stand["restCm"] is JArray rest && rest.Count >= 2)
                            look.Rest = rest.Select(knot => new Vector2((float)knot[0], (float)knot[1]) / 100f).ToArray();
                    }
                    // Every slot string goes through Hex, so an unreadable colour shows up as
                    // magenta rather than failing the load.
                    look.SlotDefaults = (entry["slots"] as JArray ?? new JArray()).Select(c => Hex((string)c)).ToArray();
                    foreach (JToken seat in entry["seats"] as JArray ?? new JArray())
                        look.Seats.Add(new SeatPlace((float)seat["x"], (float)seat["z"], (float)seat["height"], (float?)seat["turn"]));
                    look.WalkOver = (bool?)entry["walkOver"] == true;
                    // Join arrays with fewer than three numbers, and items that are not arrays,
                    // are dropped without notice.
                    if (entry["joins"] is JArray joins)
                        look.Joins = joins.OfType<JArray>().Where(join => join.Count >= 3)
                            .Select(join => new Play.DecorSnap.Join((int)join[0], (int)join[1], (int)join[2])).ToArray();
                    look.Corners = (bool?)entry["corners"] == true;
                    foreach (JToken shelf in entry["perches"] as JArray ?? new JArray())
                        look.Perches.Add(new PerchPlace((float)shelf["x"], (float)shelf["z"], (float)shelf["height"], (float)shelf["width"]));
                    // Soil spots always point straight up. Their optional fuller point, its disc
                    // and the hang knots are read as given, and the knots are not turned from
                    // centimetres.
                    foreach (JToken place in entry["spots"]?["soil"] as JArray ?? new JArray())
                        look.Spots.Add(new SpotPlace(Point(place["at"]), Vector3.up, true, (float?)place["disc"] ?? 0f,
                            (place["full"] as JObject) is { } full ? (Vector3?)Point(full["at"]) : null,
                            (float?)place["full"]?["disc"] ?? 0f,
                            (place["hang"] as JArray)?.Select(step => new Vector2((float)step[0], (float)step[1])).ToArray()));
                    // Mount spots keep their outward direction as a unit vector and have no disc.
                    foreach (JToken place in entry["spots"]?["mount"] as JArray ?? new JArray())
                        look.Spots.Add(new SpotPlace(Point(place["at"]), Point(place["out"]).normalized, false, 0f));
                    // Index of the palette colour that ColourOrder sorts by; 0 when absent.
                    look.MainColor = (int?)entry["mainColor"] ?? 0;
                    // Every palette adds exactly one entry to Palettes, Tints, Flowers,
                    // PaletteOrigins, PaletteOffered and SlotTints, so one index addresses the
                    // same palette in all six lists.
                    foreach (JToken palette in entry["palettes"] as JArray ?? new JArray())
                    {
                        look.Palettes.Add(((string)palette["name"],
                            (palette["colors"] as JArray ?? new JArray()).Select(c => Hex((string)c)).ToArray()));
                        // A tint that is not a string, including a missing one, becomes white.
                        look.Tints.Add(palette["tint"]?.Type == JTokenType.String ? Hex((string)palette["tint"]) : Color.white);
                        look.Flowers.Add(PaletteFlower(palette));
                        look.PaletteOrigins.Add(((string)palette["family"] ?? "",
                            (palette["varieties"] as JArray ?? new JArray()).Select(v => (string)v).ToArray()));
                        // A palette counts as offered unless "offered" is an actual boolean false.
                        look.PaletteOffered.Add(palette["offered"]?.Type != JTokenType.Boolean || (bool)palette["offered"]);
                        // Slot entries that are not strings become null, which leaves that slot
                        // untinted while the positions still line up.
                        look.SlotTints.Add((palette["slots"] as JArray ?? new JArray()).Select(c =>
                            c.Type == JTokenType.String ? (Color?)Hex((string)c) : null).ToArray());
                    }
                    if (entry["light"] is JObject light) look.Light = ReadLight(light);
                    // Entries without an id are skipped entirely. A repeated id replaces the
                    // earlier look in the dictionary, but both stay in the ordered list.
                    if (look.Id != null)
                    {
                        looks[look.Id] = look;
                        lookOrder.Add(look);
                        if (look.Group != null && !groups.Contains(look.Group)) groups.Add(look.Group);
                    }
                }
                return looks;

                // This local Point takes precedence over the static one inside the getter and
                // reads three numbers without checking the array.
                Vector3 Point(JToken v) => new Vector3((float)v[0], (float)v[1], (float)v[2]);
            }
        }

        /// <summary>
        /// Anything other than a three-number array, a missing token included, gives the zero
        /// vector.
        /// </summary>
        static Vector3 Point(JToken token) =>
            token is JArray a && a.Count == 3 ? new Vector3((float)a[0], (float)a[1], (float)a[2]) : Vector3.zero;

        /// <summary>
        /// Turns a look's "light" object into a LightLook. Kind, range, strength and halo are read
        /// directly, while the colour indices, source points, shapes, cone and head are optional.
        /// </summary>
        static LightLook ReadLight(JObject entry)
        {
            var light = new LightLook
            {
                Kind = (string)entry["kind"],
                Range = (float)entry["range"],
                Strength = (float)entry["strength"],
                Halo = (float)entry["halo"],
                Colors = (entry["colors"] as JArray ?? new JArray()).Select(c => (int)c).ToArray(),
                Sources = (entry["sources"] as JArray ?? new JArray()).Select(Point).ToArray()
            };
            // Each shape object names its kind by its first key other than "at".
            // {"box":[.1,.2,.3],"at":[0,1,0]} gives kind box, size (.1,.2,.3) at (0,1,0), while
            // {"sphere":.2} gives size (.2,0,0) at the origin, because the static Point returns
            // zero when "at" is missing.
            light.Shapes = (entry["shapes"] as JArray ?? new JArray()).OfType<JObject>()
                .Select(shape =>
                {
                    var first = shape.Properties().First(property => property.Name != "at");
                    float[] vector = first.Value is JArray a ? a.Select(v => (float)v).ToArray() : new[] { (float)first.Value };
                    return new LightShape(first.Name, new Vector3(vector[0],
                        vector.Length > 1 ? vector[1] : 0, vector.Length > 2 ? vector[2] : 0), Point(shape["at"]));
                }).ToArray();
            // Both cone angles are set only from a two-number array; otherwise they keep their
            // default of zero.
            if (entry["cone"] is JArray cone && cone.Count == 2)
            {
                light.ConeInner = (float)cone[0];
                light.ConeOuter = (float)cone[1];
            }
            if (entry["head"] is JObject head)
            {
                light.HeadModel = (string)head["model"];
                light.HeadAxle = Point(head["axle"]);
                light.HeadTilt = (int)head["tilt"];
            }
            return light;
        }

        public static IReadOnlyList<(string Name, Color Colour)> LightColors
        {
            // The discard only forces the catalogue to load before the list is returned.
            get { var _ = Looks; return lightColors; }
        }

        /// <summary>
        /// A light strip has twelve squares. Each square shows for LightStepMs, so one round of the
        /// strip takes 12 × 1000 = 12000 ms.
        /// </summary>
        public const int LightSquares = 12;
        public const long LightStepMs = 1000, LightHoldMs = 920, LightRoundMs = 12_000;
        public const long LightCycleMs = 10_080_000;

        public readonly struct LightShape
        {
            public readonly string Kind;
            public readonly Vector3 Size;
            public readonly Vector3 At;
            public LightShape(string kind, Vector3 size, Vector3 at = default) { Kind = kind; Size = size; At = at; }
        }

        public sealed class LightLook
        {
            /// <summary>
            /// These flags compare Kind exactly as it was read from the file.
            /// </summary>
            public bool IsSpot => Kind == "spot";
            public bool IsFlame => Kind == "flame";
            public string Kind;
            public string HeadModel;
            /// <summary>
            /// Indices into LightColors, one per colour the light cycles through.
            /// </summary>
            public int[] Colors = Array.Empty<int>();
            public float Range, Strength, Halo, ConeInner, ConeOuter;
            public Vector3[] Sources = Array.Empty<Vector3>();
            public LightShape[] Shapes = Array.Empty<LightShape>();
            public Vector3 HeadAxle;
            public int HeadTilt;
        }

        /// <summary>
        /// Wraps any clock value, negative ones included, into one round and returns the square
        /// index 0–11. At 25300 ms the remainder is 1300 and the square is 1; at −500 ms it becomes
        /// 11500 and the square is 11.
        /// </summary>
        public static int LightSquareAt(long ms) =>
            (int)(((ms % LightRoundMs) + LightRoundMs) % LightRoundMs / LightStepMs);

        /// <summary>
        /// Gives the colour shown now, the next one and how far to blend toward it. Blend stays 0
        /// for the first 920 ms of each second and then eases from 0 to 1 in the last 80 ms.
        /// </summary>
        public static (int Square, int Next, float Blend) LightFade(long ms, int count)
        {
            // One colour or none has nothing to fade to.
            if (count <= 1) return (0, 0, 0);
            int square = LightSquareAt(ms);
            float base_ = (ms % LightStepMs + LightStepMs) % LightStepMs / 1000f;
            // Next follows the twelve-square strip rather than the colour list. With five colours,
            // square 11 shows colour 1, and the next square wraps to 0, so it shows colour 0 and
            // not colour 2. This matches StripOf's layout.
            return (square % count, (square + 1) % LightSquares % count, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.92f, 1f, base_)));
        }

        /// <summary>
        /// Uses the stored colours only when Play.Decor.ValidLightColors accepts them; otherwise it
        /// falls back to the look's defaults, or to an empty list when the look has no light.
        /// </summary>
        public static IReadOnlyList<int> LightColorsOf(Look look, JToken stored) =>
            stored != null && Play.Decor.ValidLightColors(stored)
                ? stored.Select(c => (int)c).ToArray()
                : look.Light?.Colors ?? Array.Empty<int>();

        /// <summary>
        /// Builds a sort key that tuple ordering compares field by field. Chromatic colours get Hue
        /// 0 and sort before greys, which get 1. Step is a 15° hue bucket from 0 to 23, and Level
        /// is HSL lightness, so darker colours come first within a bucket.
        /// </summary>
        public static (int Hue, int Step, float Level) ColourOrder(IReadOnlyList<Color> colors, int main = 0)
        {
            if (colors == null || colors.Count == 0) return (1, 0, 0);
            // A main index of 0, a negative one or one past the end falls back to the first
            // colour.
            var chosen = colors[main > 0 && main < colors.Count ? main : 0];
            Color.RGBToHSV(chosen, out float hue, out float saturation, out float value);
            float level = (Mathf.Max(chosen.r, Mathf.Max(chosen.g, chosen.b)) + Mathf.Min(chosen.r, Mathf.Min(chosen.g, chosen.b))) / 2f;
            // Pure red (1,0,0) gives (0, 0, 0.5). Mid grey (0.5,0.5,0.5) has saturation 0 and
            // gives (1, 0, 0.5). A hue just under 1 rounds to bucket 24, which the modulo folds
            // back to 0 beside red.
            return saturation < .12f || value < .08f
                ? (1, 0, level)
                : (0, Mathf.FloorToInt(hue * 24f + .5f) % 24, level);
        }

        /// <summary>
        /// Repeats the list across all twelve squares: [3,5] gives 3,5,3,5,… An empty list leaves
        /// every square at 0.
        /// </summary>
        public static int[] StripOf(IReadOnlyList<int> colors)
        {
            var strip = new int[LightSquares];
            for (int i = 0; i < strip.Length && colors.Count > 0; i++) strip[i] = colors[i % colors.Count];
            return strip;
        }

        /// <summary>
        /// Finds the shortest repeat of width 1, 2, 3, 4 or 6 that covers the whole strip and
        /// returns one copy of it, which undoes StripOf for lists of those lengths. [3,5,3,5,…]
        /// fails width 1 and passes width 2, giving [3,5]. A strip with no such repeat, such as one
        /// built from five colours, comes back whole.
        /// </summary>
        public static int[] ListOfStrip(IReadOnlyList<int> boxes)
        {
            foreach (int width in new[] { 1, 2, 3, 4, 6 })
            {
                bool tiles = true;
                for (int i = width; i < boxes.Count; i++) tiles &= boxes[i] == boxes[i - width];
                if (tiles) return boxes.Take(width).ToArray();
            }
            return boxes.ToArray();
        }

        /// <summary>
        /// Two presses copy the chosen box's value into every later box. Any other count adds that
        /// count to the box and wraps at 10. Starting from [1,4,7] at box 0, one press gives
        /// [2,4,7] and two give [1,1,1]. The box must be a valid index.
        /// </summary>
        public static int[] StripAfterPresses(IReadOnlyList<int> start, int box, int presses)
        {
            var strip = start.ToArray();
            if (presses == 2) for (int i = box + 1; i < strip.Length; i++) strip[i] = start[box];
            else strip[box] = (start[box] + presses) % 10;
            return strip;
        }

        public static IReadOnlyList<string> Groups
        {
            get { var _ = Looks; return groups; }
        }
        public static IReadOnlyList<Look> Ordered { get { var _ = Looks; return lookOrder; } }
        /// <summary>
        /// When null, no look is filtered out by id.
        /// </summary>
        public static Func<string, bool> CatalogueFilter { get; set; }
        /// <summary>
        /// A look is listed only when it is not held, its id has an entry in Play.Decor.Catalog
        /// that is not retired, and it passes CatalogueFilter.
        /// </summary>
        public static bool Listed(Look look) =>
            look != null && !look.Held &&
            Play.Decor.Catalog.TryGetValue(look.Id, out var entry) && !entry.Retired &&
            (CatalogueFilter == null || CatalogueFilter(look.Id));
        /// <summary>
        /// Counts only listed looks whose group also appears in Groups.
        /// </summary>
        public static int ListedCount => Ordered.Count(look => Groups.Contains(look.Group) && Listed(look));

        /// <summary>
        /// Text that does not parse as an HTML colour becomes magenta, so a bad value is easy to
        /// spot on screen.
        /// </summary>
        static Color Hex(string text) => ColorUtility.TryParseHtmlString(text, out var colour) ? colour : Color.magenta;

        /// <summary>The palette's flower description, or null when it's none.</summary>
        public static FlowerColours PaletteFlower(JToken palette) =>
            palette?["flower"] is JObject flower ? ReadFlower(flower) : null;

        /// <summary>
        /// Petal, sepal and lip are layered and become null when absent. Column, pedicel and callus
        /// are single colours, read only when they are strings and otherwise left null.
        /// </summary>
        static FlowerColours ReadFlower(JObject flower) => new FlowerColours
        {
            Petal = ReadLayers(flower["petal"] as JObject), Sepal = ReadLayers(flower["sepal"] as JObject), Lip = ReadLayers(flower["lip"] as JObject),
            Column = flower["column"]?.Type == JTokenType.String ? (Color?)Hex((string)flower["column"]) : null,
            Pedicel = flower["pedicel"]?.Type == JTokenType.String ? (Color?)Hex((string)flower["pedicel"]) : null,
            Callus = flower["callus"]?.Type == JTokenType.String ? (Color?)Hex((string)flower["callus"]) : null,
        };

        static FlowerLayers ReadLayers(JObject part)
        {
            // A missing part gives null layers; the null-conditional on the mark check below keeps
            // that case from being touched.
            FlowerLayers layers = part == null ? null : new FlowerLayers
            {
                Base = Hex((string)part["base"]), Line = Layer("line"), Mark = Layer("mark"), Throat = Layer("throat"), Edge = Layer("edge")
            };
            if (part?["mark"] is JArray mark && mark.Count > 2) layers.MarkDensity = (float)mark[2];
            return layers;

            Color Layer(string name)
            {
                // A layer is read as [hex, alpha], and the alpha defaults to 1 when only the hex
                // is given.
                if (!(part[name] is JArray a)) return Color.clear;   // no such layer: show nothing
                Color c = Hex((string)a[0]);
                c.a = a.Count > 1 ? (float)a[1] : 1f;
                return c;
            }
        }

        /// <summary>
        /// FlowerPartOf tries these in this order and returns the first that matches, so the order
        /// decides any tie.
        /// </summary>
        static readonly string[] FlowerParts = { "sepal", "petal", "lip", "column", "bud", "pedicel", "ridge", "callus" };

        /// <summary>The flower part a material is named for (bloom-sepal-0 → sepal), or null.</summary>
        public static string FlowerPartOf(string materialName) => FlowerParts.FirstOrDefault(part =>
            materialName.Contains("-" + part + "-") || materialName.EndsWith("-" + part, StringComparison.Ordinal));

        /// <summary>The material's _Pal* properties take the part's layers.</summary>
        public static void SetFlowerLayers(Material material, FlowerLayers layers)
        {
            // Layers must not be null; every property is written, so layers that are absent are
            // set to their defaults.
            material.SetColor("_PalBase", layers.Base);
            material.SetColor("_PalLine", layers.Line);
            material.SetColor("_PalMark", layers.Mark);
            material.SetColor("_PalThroat", layers.Throat);
            material.SetColor("_PalEdge", layers.Edge);
            material.SetFloat("_PalMarkDensity", layers.MarkDensity);
        }

        public static Look LookOf(string id)
        {
            // A null or unknown id gets a new fallback on every call, and the fallback is never
            // added to the catalogue.
            if (id != null && Looks.TryGetValue(id, out var look)) return look;
            var fallback = new Look { Id = id, Name = id, Group = "Other", Builder = "box" };
            fallback.Palettes.Add(("Grey", new[] { Color.gray, Color.gray }));
            return fallback;
        }

        /// <summary>
        /// Version keys must be plain decimal numbers from 1 to 15 with no sign or spaces. Each
        /// valid version copies the base card without its "versions" table, and the version's own
        /// fields override it. With a base pad of [.1,.2], version "2": {"roots":5} keeps that pad
        /// and has five roots.
        /// </summary>
        public static (MountCard Mount, Dictionary<int, MountCard> Versions) MountCards(JObject card, string id)
        {
            var versions = new Dictionary<int, MountCard>();
            if (card == null) return (null, versions);
            if (card["versions"] is JObject byVersion)
            {
                foreach (var version in byVersion.Properties())
                {
                    if (!int.TryParse(version.Name, NumberStyles.None, CultureInfo.InvariantCulture, out int number)
                        || number < 1 || number >= 16 || !(version.Value is JObject fields))
                    {
                        // A skipped version has no table entry, so MountOf hands back the base
                        // card for it.
                        Debug.LogError($"Decor: looks.json {id}: mount version \"{version.Name}\" is not a version from 1 to 15 with its fields; that version takes version 0's card.");
                        continue;
                    }
                    var merged = (JObject)card.DeepClone();
                    merged.Remove("versions");
                    foreach (var field in fields.Properties()) merged[field.Name] = field.Value.DeepClone();
                    versions[number] = Mount(merged);
                }
            }
            return (Mount(card), versions);
        }

        /// <summary>
        /// Reads the clearance points and pad size, finds the rearmost z among the points inside
        /// the pad rectangle centred on the origin, and derives the foot and back point sets from
        /// it.
        /// </summary>
        static MountCard Mount(JObject card)
        {
            if (card == null) return null;
            var clear = new List<Vector3>();
            foreach (JToken point in card["clear"] as JArray ?? new JArray())
                clear.Add(new Vector3((float)point[0], (float)point[1], (float)point[2]));
            float padWidth = (float)card["pad"][0];
            float padHeight = (float)card["pad"][1];
            float rearmost = float.PositiveInfinity;
            foreach (var point in clear)
                if (OnPad(point)) rearmost = Mathf.Min(rearmost, point.z);
            // If no point lies on the pad, rearmost stays infinite and the foot is empty, while
            // Back then keeps every point within the 0.25 radius.
            var foot = clear.FindAll(p => OnPad(p) && p.z <= rearmost + FootDepth);
            // With pad [.2,.1] and points (0,0,.30), (.05,0,.31) and (.3,0,0), the third lies off
            // the pad, so rearmost is .30. The foot keeps the first two, since .31 ≤ .312. Back
            // also keeps only those two, because the third has x² = .09 > .0625.
            return new MountCard
            {
                Foot = foot.ToArray(),
                Back = clear.FindAll(p => p.z <= rearmost + .015f && p.x * p.x + p.y * p.y <= .0625f).ToArray(),
                PadWidth = padWidth,
                PadHeight = padHeight,
                RootCount = (int)card["roots"],
                RootMinMm = (float)card["mm"][0],
                RootMaxMm = (float)card["mm"][1],
                RootMinCm = (float)card["cm"][0],
                RootMaxCm = (float)card["cm"][1],
                RootDown = (float)card["down"],
                RootRound = (float)card["round"],
                RootLift = (float)card["lift"],
                Clear = clear.ToArray(),
                RootWrapMinCm = (float?)card["wrapCm"]?[0] ?? (float)card["cm"][0],
                RootWrapMaxCm = (float?)card["wrapCm"]?[1] ?? (float)card["cm"][1],
                RootHang = (float?)card["hang"] ?? 0f,
                RootHangMinCm = (float?)card["hangCm"]?[0] ?? 0f,
                RootHangMaxCm = (float?)card["hangCm"]?[1] ?? 0f,
                UprightDegrees = (float?)card["upright"] ?? 0f
            };

            bool OnPad(Vector3 p) => Mathf.Abs(p.x) <= .5f * padWidth && Mathf.Abs(p.y) <= .5f * padHeight;
        }

        /// <summary>
        /// Places the item radius out from the centre along the yaw direction flattened onto the
        /// plane across up. When up is almost parallel to that direction, the unflattened direction
        /// is used. The rotation is the yaw alone. With up = Vector3.up and yaw 90 the item sits at
        /// centre + radius along +x.
        /// </summary>
        public static (Vector3 Position, Quaternion Rotation) OnBark(Vector3 centre, Vector3 up, float radius, int yaw)
        {
            var turn = Quaternion.Euler(0f, yaw, 0f);
            var outward = Vector3.ProjectOnPlane(turn * Vector3.forward, up);
            return (centre + (outward.sqrMagnitude > 1e-6f ? outward.normalized : turn * Vector3.forward) * radius, turn);
        }

        public static (Vector3 Position, Quaternion Rotation) OnTrunk(Vector3 foot, float height, int yaw)
        {
            var turn = Quaternion.Euler(0f, yaw, 0f);
            // Height 5 gives lift 2 and reach .155. Height 1 is clamped to lift .8 and reach .1.
            float lift = Mathf.Clamp(height * .4f, .8f, 3.2f);
            float reach = Mathf.Clamp(.08f + height * .015f, .1f, .35f);
            return (foot + Vector3.up * lift + turn * Vector3.forward * reach, turn);
        }

        public static bool Shipped { get; set; } = true;

        /// <summary>One flower part's colour layers.</summary>
        public sealed class FlowerLayers
        {
            public Color Base = Color.white, Line = Color.clear, Mark = Color.clear, Throat = Color.clear, Edge = Color.clear;
            public float MarkDensity = 1f;
        }

        /// <summary>What colours a flower: layered parts and single-colour parts.</summary>
        public sealed class FlowerColours
        {
            public FlowerLayers Petal, Sepal, Lip;
            public Color? Column, Pedicel, Callus;
        }

        /// <summary>How a plant sways in the wind.</summary>
        public sealed class SwayCard
        {
            /// <summary>
            /// All six fields are read directly from the card.
            /// </summary>
            public static SwayCard From(JObject card) => new SwayCard
            {
                Hz = (float)card["hz"], Bend = (float)card["bend"], Nod = (float)card["nod"],
                Leaf = (float)card["leaf"], Body = (float)card["body"], Flutter = (float)card["flutter"]
            };

            /// <summary>
            /// One instance is shared by every look without a sway card.
            /// </summary>
            public static readonly SwayCard Default = new SwayCard();
            public float Hz = 1f;
            public float Bend = .08f, Nod = .1f, Leaf = .02f, Body = .002f, Flutter = .25f;
        }

        public readonly struct SeatPlace
        {
            public readonly float X;
            public readonly float Z;
            public readonly float Height;
            public readonly float? Turn;
            /// <summary>
            /// Turn stays null when the seat gives none.
            /// </summary>
            public SeatPlace(float x, float z, float height, float? turn) { X = x; Z = z; Height = height; Turn = turn; }
        }

        public readonly struct PerchPlace
        {
            public readonly float X;
            public readonly float Z;
            public readonly float Height;
            public readonly float Width;
            public PerchPlace(float x, float z, float height, float width) { X = x; Z = z; Height = height; Width = width; }
        }

        public readonly struct SpotPlace
        {
            public readonly Vector3 At;
            /// <summary>
            /// Up for soil spots, and a unit outward direction for mount spots.
            /// </summary>
            public readonly Vector3 Out;
            public readonly bool Soil;
            public readonly float Disc;
            /// <summary>The fuller spot's point and footprint (null when none).</summary>
            public readonly Vector3? FullAt;
            public readonly float FullDisc;
            /// <summary>The knots a plant in this spot hangs along.</summary>
            public readonly Vector2[] Hang;
            /// <summary>Whether a soil spot has a fuller point and a hang of at least two knots.</summary>
            public bool Drapes => Soil && FullAt.HasValue && Hang != null && Hang.Length >= 2;
            public SpotPlace(Vector3 at, Vector3 way, bool soil, float disc, Vector3? fullAt = null, float fullDisc = 0, Vector2[] hang = null)
            { At = at; Out = way; Soil = soil; Disc = disc; FullAt = fullAt; FullDisc = fullDisc; Hang = hang; }
        }

        public sealed class Look
        {
            public string Id;
            public string Name;
            public string Group;
            public string Builder;
            public string Picture;
            public bool Held;
            public bool Trails;
            public string Unit;
            public string Model;
            public MountCard Mount;
            /// <summary>The other growing states' cards, by version number; a look without them
            /// has the version-0 card at <see cref="Mount"/> throughout. Never holds version 0.</summary>
            public Dictionary<int, MountCard> MountVersions = new Dictionary<int, MountCard>();
            /// <summary>How this plant sways in the wind.</summary>
            public SwayCard Sway = SwayCard.Default;

            /// <summary>The card an instance at this version stands in: the version's own,
            /// or <see cref="Mount"/> when it has none.</summary>
            public MountCard MountOf(int version) =>
                version != 0 && MountVersions.TryGetValue(version, out var grown) ? grown : Mount;
            public int MainColor;
            public string Decoration;
            public string Stance;
            public List<(string Name, Color[] Colors)> Palettes = new List<(string, Color[])>();
            public List<Color> Tints = new List<Color>();
            public List<FlowerColours> Flowers = new List<FlowerColours>();
            public List<(string Family, string[] Varieties)> PaletteOrigins = new List<(string, string[])>();
            public List<bool> PaletteOffered = new List<bool>();

            /// <summary>A colour look (no picture) is chosen by its palettes' swatches; a picture
            /// look by its picture.</summary>
            public bool IsColour => Picture == null;

            /// <summary>Whether a palette is offered; those past the list are.</summary>
            public bool Offers(int palette) => palette >= PaletteOffered.Count || PaletteOffered[palette];

            /// <summary>How many palettes are offered.</summary>
            public int OfferedCount => Enumerable.Range(0, Palettes.Count).Count(Offers);

            /// <summary>The order the offered palettes show in: by hue first, brightness within each,
            /// achromatics last.</summary>
            public List<int> OffersSorted => Enumerable.Range(0, Palettes.Count).Where(Offers)
                .OrderBy(i => ColourOrder(Palettes[i].Item2, MainColor)).ThenBy(i => i).ToList();
            /// <summary>
            /// An out-of-range index is clamped to the nearest palette, and the swatch is that
            /// palette's first colour. A look with no palettes shows grey.
            /// </summary>
            public Color Swatch(int palette)
            { return Palettes.Count != 0 ? Palettes[Mathf.Clamp(palette, 0, Palettes.Count - 1)].Item2[0] : Color.gray; }

            /// <summary>The catalogue picture for one palette: the look's own for index 0,
            /// the palette's own for the rest.</summary>
            public string PictureOf(int palette) =>
                Picture != null && palette > 0 && palette < Palettes.Count
                    ? $"{PalettePictures}/{Id}-{palette}"
                    : Picture;
            public List<Color?[]> SlotTints = new List<Color?[]>();
            public List<SeatPlace> Seats = new List<SeatPlace>();
            public List<PerchPlace> Perches = new List<PerchPlace>();
            public List<SpotPlace> Spots = new List<SpotPlace>();
            public Play.DecorSnap.Join[] Joins = Array.Empty<Play.DecorSnap.Join>();
            public float Rise = float.PositiveInfinity;
            public Color[] SlotDefaults = Array.Empty<Color>();
            public Vector3 Size;
            public string Foundation;
            public Vector2 Outline;
            public float Bury, Sink, Lean;
            public Vector2[] Rest;   // rest knots in metres (null when none)
            public bool ClearFoot;
            public bool FoundationPalette;
            public float? StandOn;
            public LightLook Light;
            public bool WalkOver;
            public bool Corners;

            /// <summary>
            /// Any count other than 1, zero included, gets a plain appended "s".
            /// </summary>
            public string Units(long count) => count == 1 ? Unit : Unit + "s";
            /// <summary>The name in running text: up to any bracket, kept as it is when it starts
            /// lower-case or is an orchid's name of several words, else with its first capital lowered.</summary>
            public string RunningName
            {
                get
                {
                    // "Tree Fern (tall)" is cut to "Tree Fern" and becomes "tree Fern", because
                    // only the first capital is lowered. A bracket at the very start is not cut.
                    string s = Name ?? Id ?? "";
                    int paren = s.IndexOf(" (", StringComparison.Ordinal);
                    if (paren > 0) s = s.Substring(0, paren);
                    if (Group == "Orchids" && s.Contains(' ')) return s;
                    // Characters that are neither letter case are passed over, so "3D Lamp"
                    // becomes "3d Lamp".
                    for (int i = 0; i < s.Length; i++)
                    {
                        if (char.IsLower(s[i])) return s;                                 // their own words
                        if (char.IsUpper(s[i]))                                           // common: lower its head word
                            return s.Substring(0, i) + char.ToLowerInvariant(s[i]) + s.Substring(i + 1);
                    }
                    return s;
                }
            }
        }
    }
}
