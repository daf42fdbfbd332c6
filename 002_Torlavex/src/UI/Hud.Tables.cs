/*
 * Holds the fixed tables the heads-up display reads (colours, labels, metric and verb lists,
 * layout sizes, start maps) and small helpers that work on display elements. The hit test walks
 * from an event target up toward the coach card. The tool-card helpers add shown elements to a
 * Highlighting value and log the names they cannot find. Hudless registers a surface and opens it
 * only when it is already visible. Other helpers format layout for diagnostics, build graph
 * panels, and merge stored and live history for one metric id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.World;

namespace Torlavex.UI {
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Three stops of the mission bar fill, listed from top through middle to bottom.
        /// </summary>
        public static readonly Color32 MissionBarTopColor = new(0xDC, 0xC7, 0xFF, 0xFF), MissionBarMidColor = new(0xB0, 0x88, 0xFA, 0xFF), MissionBarBottomColor = new(0x78, 0x4E, 0xC7, 0xFF);

        /// <summary>
        /// The whole string must be letters, digits, dot, underscore or hyphen, with at least one
        /// character: "kit_1.0" matches, while "my kit" and the empty string do not.
        /// </summary>
        static readonly Regex KitName = new(@"^[A-Za-z0-9._-]+$");

        public static readonly bool CharacterCreatorInDev = false;

        static readonly TutorialGuide.YardGoal[] DefaultGoalOrder = {
            TutorialGuide.YardGoal.Invasive, TutorialGuide.YardGoal.Hexes, TutorialGuide.YardGoal.Species
        };

        static readonly string[] BloomAreas = { "start", "area2", "yard", "all" };
        /// <summary>
        /// MinMaxRect takes corners, not a size, so BloomFree is 0.88 wide (0.94 − 0.06) and 0.55
        /// tall (0.85 − 0.3); every bound in these rects lies between 0 and 1.
        /// </summary>
        public static readonly Rect BloomFree = Rect.MinMaxRect(0.06f, 0.3f, 0.94f, 0.85f);
        public static readonly Rect SweepFree = Rect.MinMaxRect(0.05f, 0.1f, 0.95f, 0.9f);
        public static readonly Rect StartZoomPart = Rect.MinMaxRect(0.33f, 0.3f, 0.67f, 0.7f);
        public static readonly Rect FieldGatePart = Rect.MinMaxRect(0.3f, 0.2f, 0.7f, 0.6f);
        public static readonly Rect FieldSeenPart = Rect.MinMaxRect(0.01f, 0.01f, 0.99f, 0.99f);
        static readonly Color TeachDim = new(0.11764706f, 0.08627451f, 0.07058824f, 0.5f);
        /// <summary>
        /// Public and settable so other code can swap the check; by default it always answers
        /// false.
        /// </summary>
        public static Func<bool> ToolCardsUnattended = () => false;
        static readonly HashSet<string> decorPictureMissing = new HashSet<string>();
        /// <summary>
        /// Built once at type load by Labels, once with no prefix and once with a square-mark
        /// prefix.
        /// </summary>
        static readonly string[] NumberLabels = Labels("");
        static readonly string[] StopLabels = Labels("■ ");
        static readonly Color MusicIconColor = new(0.86f, 0.9f, 0.95f);
        static readonly string[] LookNames = { "Droop", "Pale", "Saturation", "Gloss" };
        /// <summary>
        /// Parallel to LookNames by index, and each hint starts with its name; all four describe a
        /// 0 to 1 range.
        /// </summary>
        static readonly string[] LookHints = {
            "Droop: how far the leaves hang, 0 upright to 1 fully wilted",
            "Pale: how much of the leaf colour fades to a pale yellow-green, 0 none to 1 all of it",
            "Saturation: how much deeper the green goes, as fertilizer makes it, 0 none to 1 the most",
            "Gloss: how much shinier the leaves are, as fertilizer makes them, 0 none to 1 the most"
        };
        /// <summary>
        /// Index 0 is empty so that the numeral at index n stands for n, from 1 to 5.
        /// </summary>
        static readonly string[] ClassNames = { "", "I", "II", "III", "IV", "V" };
        static readonly string[] SharedDialogClasses = { "help-dialog", "confirm-dialog", "glass", "hidden" };
        static readonly string[] Backdrops = { "backdrop-help", "backdrop-light", "backdrop-inventory", "backdrop-none", "backdrop-photo", "backdrop-win", "backdrop-teach" };
        /// <summary>
        /// Keys are held weakly, so an entry goes away when its Label is collected and the warning
        /// can be given once per label without keeping labels alive.
        /// </summary>
        static readonly ConditionalWeakTable<Label, object> fitWordWarned = new ConditionalWeakTable<Label, object>();
        static readonly string[] Frame5PlantUnder = { "Menu" };
        static readonly string[] Frame5PlantAttached = { "tracker", "coach" };
        /// <summary>
        /// Corners run clockwise from top-left: tl, tr, br, bl.
        /// </summary>
        static readonly string[] CornerLeaves = { "fr5-corner-tl", "fr5-corner-tr", "fr5-corner-br", "fr5-corner-bl" };
        static readonly float[] PhoneLeaves = { 34f, 30f, 44f, 30f };
        static readonly float[] TabletLeaves = { 48f, 48f, 60f, 60f };
        static readonly Color StripFrameBrown = new Color32(106, 84, 63, 255);
        static readonly string[] PouchListSortWords = { "Slots first", "Name", "Seeds", "Kind" };
        static readonly string[] PouchListSectionOrder = { "Trees", "Shrubs and herbs", "Ground cover" };
        /// <summary>
        /// Sorts by the top edge of each element's world bounds, topmost first; equal tops have no
        /// set order, because List.Sort is not stable.
        /// </summary>
        static readonly Comparison<VisualElement> ByTop = (a, b) => a.worldBound.yMin.CompareTo(b.worldBound.yMin);
        static readonly string[] GlassInk = { "fr-slot-name", "fr-slot-count", "fr-slot-empty", "fr5-person-level", "fr5-stock-amount", "fr5-brush-size", "fr5-assign-word" };
        static readonly string[] GlassEdges = { "fr-slot-button", "glass-edge", "fr5-switch-felt", "fr5-stock-handle-tab", "fr5-assign-plate" };
        static readonly (string, string, string, string)[] TestMaps = {
            ("Graphics test map", null, "dev-graphics-map", "Graphics test map: set scenes for graphics checks · built afresh on each open")
        };
        /// <summary>
        /// A fixed culture keeps graph numbers in one format (for example a period as the decimal
        /// mark) whatever the player's locale.
        /// </summary>
        static readonly CultureInfo GraphCulture = CultureInfo.GetCultureInfo("en-US");
        static readonly (HistoryCache.Range range, string label)[] SbRanges = {
            (HistoryCache.Range.Hour, "1 hour"), (HistoryCache.Range.Day, "1 day"), (HistoryCache.Range.Week, "1 week"), (HistoryCache.Range.All, "All")
        };
        static readonly string[] Statuses = { "native", "naturalized", "invasive" };
        /// <summary>
        /// Keys are metric ids and match with the default ordinal, case-sensitive comparer;
        /// indexing with a key not listed here throws, so TryGetValue is the way to check first.
        /// </summary>
        static readonly Dictionary<string, string> SbMetricLabels = new Dictionary<string, string>
        {
            ["trees"] = "Living trees",
            ["treeCoveragePercent"] = "Hexes with trees",
            ["goats"] = "Living goats",
            ["goatMeals"] = "Goat meals",
            ["cows"] = "Living cows",
            ["cowMeals"] = "Cow meals",
            ["cowTramples"] = "Plants trampled by cows",
            ["cowsShooed"] = "Cows shooed",
            ["cowBreaks"] = "Fence breaks by cows",
            ["fences"] = "Fences",
            ["seedsCollected"] = "Collected from this project",
            ["playerPlanted"] = "Planted by player",
            ["naturallyPlanted"] = "Naturally planted",
            ["storedSeeds"] = "Total stored seeds",
            ["nativeSpecies"] = "Native species",
            ["coverSlots"] = "Ground-cover space",
            ["soilQuality"] = "Soil quality",
            ["weedPressure"] = "Weed pressure",
            ["flowers"] = "Flowers",
            ["flowersGrowing"] = "Growing",
        };
        /// <summary>
        /// Each entry holds a series id, a tile label, a status from Statuses (null for the species
        /// count) and a flag that is true only for the ground-cover and grass rows.
        /// </summary>
        static readonly (string, string, string, bool)[] SbTiles = {
            ("woody:native", "Native trees & shrubs", "native", false),
            ("woody:invasive", "Invasive trees & shrubs", "invasive", false),
            ("groundCover:native", "Native ground cover", "native", true),
            ("grass:invasive", "Invasive grass", "invasive", true),
            ("nativeSpecies", "Native species", null, false),
            ("selfSown:native", "Self-sown natives", "native", false)
        };
        /// <summary>
        /// Built at type load from JobSchedule.RazeFilters, keeping its order and pairing each
        /// filter with its label.
        /// </summary>
        static readonly (string, string)[] RazeFilterChoices = JobSchedule.RazeFilters
            .Select(filter => (filter, SiteController.RazeFilterLabel(filter))).ToArray();
        static readonly (string, string)[] CollectFilterChoices = SiteRules.CollectFilters
            .Select(filter => (filter, SiteController.CollectFilterLabel(filter))).ToArray();
        /// <summary>
        /// One player verb can stand for several job verbs: Fence also covers Mend, and Delete also
        /// covers Unfence.
        /// </summary>
        static readonly (Verb verb, JobVerb[] jobs)[] LoopVerbs = {
            (Verb.Collect, new[] { JobVerb.Collect }),
            (Verb.Raze, new[] { JobVerb.Raze }),
            (Verb.Fertilize, new[] { JobVerb.Fertilize }),
            (Verb.Fence, new[] { JobVerb.Fence, JobVerb.Mend }),
            (Verb.Delete, new[] { JobVerb.Delete, JobVerb.Unfence })
        };
        static readonly Color GoldDeep = new(1f, 0.76f, 0.16f);
        static readonly Color GoldBright = new(1f, 0.95f, 0.62f);
        static readonly CultureInfo LandCulture = CultureInfo.GetCultureInfo("en-US");
        static readonly (string Id, string Letter, string Source)[] ResourceKinds = {
            ("wood", "Wood", "from razed trees"),
            ("clippings", "Green waste", "from razed grass and ground cover"),
            ("fertilizer", "Fertilizer", "the compost bin makes it from green waste")
        };
        /// <summary>
        /// Parallel to ResourceKinds by index: wood, clippings, fertilizer.
        /// </summary>
        static readonly string[] ResourceFullNotes = { "razed trees add none", "razed grass adds none", "the compost bin waits" };
        static readonly Color TimelapseFreeColor = new(0.45f, 1f, 0.55f, 1f);
        static readonly Color TimelapseRefusedColor = new(1f, 0.35f, 0.3f, 1f);
        static readonly Color TimelapseCautionFill = new(0.95f, 0.35f, 0.3f, 0.16f);
        static readonly Color TimelapseCautionBorder = new(0.95f, 0.48f, 0.42f, 0.62f);
        public static readonly string[] PlayerSizedPanels = { "tray", "mission", "coach", "inspector", "devbar" };
        /// <summary>
        /// Each entry holds an id, a label and a style class; Delete and Raze share the same class.
        /// </summary>
        static readonly (string, string, string)[] SheetVerbs = {
            ("delete", "Delete", "round-raze"),
            ("raze", "Raze", "round-raze"),
            ("fence-around", "Fence", "round-fence"),
            ("fertilize", "Fertilize", "round-fertilize"),
            ("collect", "Collect", "round-collect")
        };
        static readonly CultureInfo SbCulture = CultureInfo.GetCultureInfo("en-US");
        static readonly string[] SbStations = { "prepare", "storage", "data" };
        static readonly (string, string)[] SbSorts = {
            ("default", "Slots first"), ("alphabetical", "Name"), ("quantity", "Most stored"), ("quantity-ascending", "Fewest stored")
        };
        /// <summary>
        /// Matches any single one of the listed apostrophe-like marks, straight or curly.
        /// </summary>
        static readonly Regex SbNameMarks = new("['’‘ʻʼ]");
        static readonly string[] SbManageSorts = { "Slots first", "Name", "Seeds" };
        /// <summary>
        /// Two rows of five. Each entry holds a label, an id and the shown text; only Brush has
        /// shown text that differs from its label.
        /// </summary>
        static readonly (string, string, string)[][] GridRows = {
            new[] {
                ("Collect", "collect", "Collect"), ("Fertilize", "fertilize", "Fertilize"), ("Fence", "fence-around", "Fence"),
                ("Raze", "raze", "Raze"), ("Deselect", "deselect", "Deselect")
            },
            new[] {
                ("Shoo", "shoo", "Shoo"), ("Move", "move", "Move"), ("Follow", "follow", "Follow"),
                ("Delete", "delete", "Delete"), ("Brush", "brush", "Add hexes")
            }
        };
        static readonly Verb[] EffectVerbs = { Verb.Fertilize, Verb.Fence, Verb.Raze };
        static readonly string[] ExtraUnattendedQuitFlags = {
            "-mute", "-miniSelfTest", "-miniPerf", "-startupServerTest", "-serverPickerTest", "-deviceRun", "-shotList",
            "-grassBenchmark", "-workerStress", "-gpuDrivenBench", "-fallCheck", "-worldCacheBench", "-eyesQuit",
            "-decorTopsOut", "-fixtureRun"
        };
        static readonly Color SkAmber = new Color32(255, 179, 71, 255);
        static readonly Dictionary<string, Texture2D> skArt = new Dictionary<string, Texture2D>();
        static readonly SkillsSizes SkPhoneSizes = new SkillsSizes(60f, 80f, 96f, 7f, 12f, 3f, 10f, 5f, 8f, 22f, 300f, 172f, 184f, 236f, 26f, 0f);
        /// <summary>
        /// Static fields are set in the order they appear, so SkillsTabletSizes runs after
        /// SkPhoneSizes is set but before SkDesktopSizes is.
        /// </summary>
        static readonly SkillsSizes SkTabletSizes = SkillsTabletSizes(1f, 0f, 210f);
        static readonly SkillsSizes SkDesktopSizes = new SkillsSizes(64f, 140f, 156f, 9f, 15f, 4f, 12f, 7f, 16f, 34f, 352f, 224f, 220f, 256f, 28f, 4f);
        static readonly List<SiteData.StartMap> SampleStartMaps = new List<SiteData.StartMap>
        {
            new SiteData.StartMap
            {
                id = "original", label = "Original",
                description = "The site as the game had it before the video: the belts, the base yard, the pavilion and open pasture to plant."
            },
            new SiteData.StartMap
            {
                id = "visioneers-2026", label = "Visioneers 2026",
                description = "The site as the Visioneers Hawaiʻi 2026 video shows it: every tree the video shows, and the 2022 planting west of the video."
            }
        };
        /// <summary>
        /// Pairs each tally key with the past-tense word shown beside its count.
        /// </summary>
        public static readonly (string, string)[] TallyKinds = {
            ("raze", "razed"), ("plant", "planted"), ("fertilize", "fertilized"), ("collect", "collected")
        };
        static readonly JobVerb[] TendVerbs = { JobVerb.Weed };
        static readonly (Verb Verb, string Icon, string Place)[] FrameVerbs = {
            (Verb.Collect, "collect", "Collect"),
            (Verb.Fertilize, "fertilize", "Fertilize"),
            (Verb.Fence, "fence-line", "Fence"),
            (Verb.Raze, "raze", "Raze"),
            (Verb.Delete, "delete", "Delete")
        };
        /// <summary>
        /// Takes the third item of each FrameVerbs entry: Collect, Fertilize, Fence, Raze, Delete.
        /// </summary>
        static readonly string[] FrameVerbLabels = Array.ConvertAll(FrameVerbs, v => v.Item3);
        /// <summary>
        /// Gives 12 entries: the five verb labels, the same five with " gear" added, then "Turn
        /// right" and "Brush". This must stay below FrameVerbLabels, because a field set later
        /// would still be null here and ConvertAll throws on null.
        /// </summary>
        static readonly string[] FrameUnderOpenChip = FrameVerbLabels
            .Concat(Array.ConvertAll(FrameVerbLabels, label => label + " gear"))
            .Concat(new[] { "Turn right", "Brush" })
            .ToArray();

        public static float RazeArmedSeconds = 4f;
        /// <summary>
        /// Ordinal comparison, so only the exact lowercase state name matches.
        /// </summary>
        static readonly HashSet<string> noInterfaceCaptureStates = new HashSet<string>(StringComparer.Ordinal)
        {
            "world-only"
        };
        [Tune] static bool ScoreBestStaysShown;

        public static readonly string[] EdgeClasses = { "edge-left", "edge-top", "edge-right", "edge-bottom" };
        static readonly string[] PouchSorts = { "Pouch, then name", "Name", "Most seeds" };
        static readonly string[] SbStationLabels = { "Processing", "Storage", "Data" };
        static readonly CultureInfo TrendCulture = CultureInfo.GetCultureInfo("en-US");
        /// <summary>
        /// Each entry holds a metric id, a label and a short key; the ids are keys of
        /// SbMetricLabels, but some labels differ, such as "Goats" here and "Living goats" there.
        /// </summary>
        static readonly (string id, string label, string metric)[] TrendMetrics = {
            ("trees", "Living trees", "trees"),
            ("treeCoveragePercent", "Hexes with trees", "coverage"),
            ("soilQuality", "Soil quality", "soil"),
            ("weedPressure", "Weed pressure", "weeds"),
            ("flowers", "Flowers", "flowers"),
            ("goats", "Goats", "goats"),
            ("cows", "Cows", "cows")
        };
        static readonly Color SoilLow = new Color32(232, 90, 58, 255);
        static readonly Color SoilMid = new Color32(232, 180, 60, 255);
        static readonly Color SoilHigh = new Color32(108, 196, 74, 255);
        /// <summary>
        /// Every choice except World carries the same "this computer only" note in its hint.
        /// </summary>
        static readonly (SiteSeasons.SkyChoice, string, string)[] SkyChoices = {
            (SiteSeasons.SkyChoice.World, "World", "The world's weather for today"),
            (SiteSeasons.SkyChoice.Clear, "Clear", "No clouds at all, so the sun shows · this computer only"),
            (SiteSeasons.SkyChoice.Sunny, "Sunny", "A dry day with the site's usual clouds · this computer only"),
            (SiteSeasons.SkyChoice.Cloudy, "Cloudy", "A cloudy day, sun mostly blocked · this computer only"),
            (SiteSeasons.SkyChoice.Rain, "Rain", "A shower now, wet ground, a rainbow if the sun is low · this computer only")
        };

        /// <summary>
        /// Walks parent links from the event target and stops on reaching coachCard, which is never
        /// tested itself, or the root. A label inside a button inside the card answers true, and a
        /// target that is not a VisualElement answers false. A target outside the card climbs all
        /// the way to the root, so buttons outside the card count too.
        /// </summary>
        bool InTeachButton(EventBase e) {
            for (var v = e.target as VisualElement; v != null && v != coachCard; v = v.parent)
                if (v is Button || v is Toggle) return true;
            return false;
        }

        /// <summary>
        /// ShadeLineKey must be a constant for the case label to compile. Null and any value not
        /// listed fall to the default, so they sort last with 3.
        /// </summary>
        internal static int KitPriority(string needs) {
            switch (needs) { case ShadeLineKey: return 0; case "sun-or-part-shade": return 1; case "full-sun": return 2; default: return 3; }
        }

        /// <summary>
        /// TeachShown may give null, which is skipped; the Contains check keeps each card in the
        /// list once.
        /// </summary>
        void EnrollToolCard(VisualElement element, ref Highlighting highlighting) {
            var card = TeachShown(element);
            if (card != null && !highlighting.targets.Contains(card)) highlighting.targets.Add(card);
        }
        /// <summary>
        /// When nothing shown has the name, the log entry ends with " (none)" if root has no
        /// element of that name or root is null, and with " (hidden)" if the element exists but is
        /// not shown.
        /// </summary>
        void AddMissing(string name, ref Highlighting highlighting) {
            var hit = ShownNamed(name);
            if (hit != null) { EnrollToolCard(hit, ref highlighting); return; }
            toolCardMissing.Add(name + (root?.Q(name) == null ? " (none)" : " (hidden)"));
        }
        bool FrDecorActive(IEventHandler target) {
            var element = target as VisualElement;
            return element != null && (element == frDecorCollect || frDecorCollect.Contains(element));
        }
        /// <summary>
        /// One decimal place in the current culture: Rect(10, 20, 300, 40.5) gives "10.0,20.0
        /// 300.0×40.5".
        /// </summary>
        internal static string ExpandedFrame(Rect r) => $"{r.x:0.0},{r.y:0.0} {r.width:0.0}×{r.height:0.0}";
        /// <summary>
        /// Each child is labelled by its text when it is a TextElement, otherwise by its first
        /// style class, which prints as empty when it has none. Grow and shrink are rounded to
        /// whole numbers.
        /// </summary>
        internal static string RowSlots(VisualElement side) => string.Join(", ", side.Children().Select(c => {
            string label = c is TextElement t ? t.text : System.Linq.Enumerable.FirstOrDefault(c.GetClasses());
            return $"{label} {c.resolvedStyle.display} {c.layout.width:0.0}+{c.resolvedStyle.marginLeft:0.0}/{c.resolvedStyle.marginRight:0.0} grow {c.resolvedStyle.flexGrow:0} shrink {c.resolvedStyle.flexShrink:0}";
        }));
        /// <summary>
        /// A null element registers nothing and returns null. An element carrying the "hidden"
        /// class is registered but left closed, so the caller must open it later.
        /// </summary>
        Surface Hudless(string id, SurfaceKind kind, SurfaceLayer layer, VisualElement element, Action close, Action place,
            SurfaceModality modality = SurfaceModality.None)
        {
            if (element == null) return null;
            var surface = Surfaces.Register(new Surface
            {
                Id = id, Kind = kind, Scope = SurfaceScope.App, Attach = SurfaceAttach.Anchor,
                Layer = layer, Modality = modality, Element = element, Owner = this, Close = close, Place = place
            });
            if (!element.ClassListContains("hidden")) Surfaces.Open(surface);
            return surface;
        }
        /// <summary>
        /// Null, empty or whitespace-only values fail. Length counts UTF-16 units: with limit 3,
        /// "abc" passes and "abcd" fails.
        /// </summary>
        internal static bool NameLike(string value, int limit)
            => !string.IsNullOrWhiteSpace(value) && value.Length <= limit;

        /// <summary>
        /// Unity screen y grows upward, but panel coordinates grow downward, so y is flipped first:
        /// with a screen height of 1080, y 1000 becomes 80.
        /// </summary>
        static Vector2 ToPanel(Vector2 world, ref PanelRoots a) {
            return RuntimePanelUtils.ScreenToPanel(a.panel, new Vector2(world.x, Screen.height - world.y));
        }
        /// <summary>
        /// Yields lazily, in this order: leave, fold, then every graphics test button in list
        /// order.
        /// </summary>
        IEnumerable<Button> GraphicsMapButtons() {
            yield return graphicsMapLeave;
            yield return graphicsMapFold;
            foreach (var (button, _) in graphicsTestButtons) yield return button;
        }

        /// <summary>
        /// The stored series and the live one are both found by id and are null when absent, and so
        /// is the live one when there is no context. The current time falls back from CurrentAt to
        /// LastAt, then to 0.
        /// </summary>
        static (double? Baseline, double? Value) Samples(string id, ref SampleWindow a) {
            HistoryCache.Series baseline = a.data.Series.FirstOrDefault(s => s.Id == id);
            double at = a.at;
            double from = a.from;
            double to = a.to;
            HistoryCache.Series live = a.context?.Series.FirstOrDefault(s => s.Id == id);
            double currentAt = a.context?.CurrentAt ?? a.context?.LastAt ?? default;
            return HistoryCache.WindowValues(
                baseline, at, from, to, live, currentAt);
        }
    }
}
