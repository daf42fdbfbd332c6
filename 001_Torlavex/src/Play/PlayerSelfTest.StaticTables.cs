/*
 * Holds the self-test's fixed settings as static fields on a partial of the PlayerSelfTest
 * component. The fields feed several sweeps: which controls the tap sweep skips or accepts, which
 * device profiles and window sizes each layout check visits, and which props it places and where.
 * They also hold the measured colour and camera-drift limits, looked up by strings built from
 * mode, plant kind, stage, hour and sun side. Nearly all fields are readonly and are built once,
 * when the type is first used. The few writable ones (the tuning numbers, the focus time, the luma
 * cache and the log-line queue) are static, so every instance shares them. Static initialisers run
 * in the order they appear in this file, and SurfaceSizes relies on that.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.UI;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Set to false in its initialiser. Because it is static readonly, only a static
        /// constructor of this class could change it, so code in this class that reads it sees
        /// false.
        /// </summary>
        static readonly bool Il2cppPlayer = false;

        // When this run began.
        static readonly DateTime runStartedUtc = DateTime.UtcNow;

        // Buttons the sweep does not tap. Each entry: (tag suffix, or null; button label, or
        // null; reason).
        static readonly (string tag, string open, string reason)[] SweepSkips = {
            ("brand-button",         null, "leaves the site (the travel tests cover it)"),
            ("fr-globe",             null, "leaves the site (the touch test covers it)"),
            ("round-globe",          null, "leaves the site (the touch test covers it)"),
            ("plant-backdrop",       null, "the row's art, which only keeps a tap off the field"),
            ("fr-page-travel",       null, "leaves the site (the touch test covers it)"),
            ("fr-page-sound",        null, "plays sound (tests stay silent on oscar)"),
            ("fr-capture-shot",      null, "saves a screenshot file (the touch test covers it)"),
            ("fr-capture-rec",       null, "starts a screen recording"),
            ("fr-capture-hide",      null, "hides the interface the sweep looks at (the touch test covers it)"),
            ("picker-entry",         null, "travels to a project (the travel tests cover it)"),
            ("tutorial-travel",      null, "travels to a tutorial's site (the tutorials test covers it)"),
            ("tutorial-entry",       null, "travels to a tutorial's site (the tutorials test covers it)"),
            ("project-pin",          null, "flies to a project (the globe tests cover it)"),
            ("plants-tree-pueo-perch", null,
                "glides the view and starts a 30 s pueo visit (-windowPueoPerch, -windowPueoNearest and WildlifeTests cover it)"),
            ("resize-grip",          null, "a drag resizes the panel; a click does nothing by design"),
            ("sound-button",         null, "plays sound (tests stay silent on oscar)"),
            ("help-link",            null, "opens a web page"),
            ("credits-link",         null, "opens a web page"),
            ("danger",               null, "removes or replaces saved data"),
            ("clear-dialog-confirm", null, "removes things from the world"),
            ("capture-files",         null, "opens Finder"),
            ("capture-record",        null, "starts a screen recording"),
            ("capture-camera",       null, "saves a screenshot file"),
            ("capture-hide-ui",      null, "hides the interface the sweep looks at"),
            ("datafiles-show",        null, "opens Finder"),
            ("datafiles-save-button", null, "writes a datafile"),
            ("feedback-submit",      null, "sends a report"),
            ("feedback-include",     null, "opens the system's file chooser"),
            (null, "Open log folder",                               "opens Finder"),
            (null, "Open this computer's copies",                    "opens Finder"),
            (null, "Open the server's feedback folder",              "opens Finder"),
            (null, "Open download page",                             "opens a web page"),
            (null, "Raze All",                                       "razes every hex"),
            (null, "Connect",                                        "changes the world server"),
            // These change the test world, whose contents later self-tests read.
            (null, "Grow all · next stage", "grows every plant of the test world, which later self-tests use"),
            (null, "Add seeds",             "adds seeds to the test world, which later self-tests use"),
            (null, "Add goat",              "adds a goat to the test world, which later self-tests use"),
            (null, "Raze all",                              "razes every hex"),
        };

        // Buttons the sweep does not tap, by element name, with the reason.
        static readonly (string name, string reason)[] SweepSkipNames = {
            ("menu-record-clip",
                "starts a clip whose send dialog opens 30 s later over another screen (by hand: WINDOWED=1 gb.sh self-test -reportCaptureTest -touchLayout phone; tf-9odpg)"),
            ("dev-graphics-map",
                "moves the player to the graphics test map's world (-graphicsMapTest covers the desktop; touch: by hand, tf-gzh5c; tf-opafo)"),
            ("settings-quit",
                "asks the quit question, whose Quit Game quits the application (checked in -creditsTest, tf-7xbz0l, r1885)"),
        };

        /// <summary>
        /// Starts empty. It uses the default string comparer, so lookups are exact and
        /// case-sensitive, and a second Add of the same key would throw rather than overwrite.
        /// </summary>
        static readonly Dictionary<string, string> SweepKnown = new Dictionary<string, string>();

        /// <summary>
        /// A zero-length array rather than null, so a loop over it runs no times and needs no null
        /// check.
        /// </summary>
        static readonly (string name, string reason)[] SweepKnownTouch = new (string name, string reason)[0];

        // The parts of a button that are drawn over it rather than being controls drawn by it.
        static readonly string[] SweepOwnParts = { "verb-gear", "verb-line-mark" };

        // A control that stays visibly on after a tap — looks, not failures.
        static readonly string[] SweepLitClasses =
        {
            "active", "on", "chosen", "selected", "current", "gr-on", "is-on", "selected-slot",
            "sb-selected"
        };

        // Classes whose own test already proves them elsewhere, so a visible strip bearing one is
        // not a failure of the box that was tapped.
        static readonly string[] SweepIgnoredClasses = { "tooltip", "globe-tooltip", "pointer-label" };

        // The words a link survivor is searched for: credit and licence wording.
        static readonly Regex CreditWords = new Regex(
            @"credit|attribution|©|\bEOX\b|Sentinel|Copernicus|\bCC[ -]BY\b|licen[cs]e|photo:|photo by|courtesy|OpenStreetMap|\bNASA\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Looks up a non-public instance field of ScrollView by name, once, at type
        /// initialisation. GetField returns null instead of throwing when no such field exists, so
        /// this can be null at run time. When it is not null, reading or writing it needs a
        /// ScrollView instance passed to GetValue or SetValue.
        /// </summary>
        static readonly FieldInfo ListGlideField =
            typeof(ScrollView).GetField("m_Velocity", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// A fixed world-space point. It is a readonly struct field, so it cannot be reassigned,
        /// and every read hands out a copy.
        /// </summary>
        static readonly Vector3 ReportTarget = new Vector3(-235.68f, -16.58f, -32.09f);

        /// <summary>
        /// Each row is a plant kind, a variant index and the name used to identify that placement.
        /// Two rows share the kind phalaenopsis and differ only by variant (2 and 0), so the kind
        /// alone does not pick out a row; the third field keeps them apart.
        /// </summary>
        static readonly (string kind, int variant, string idName)[] DecorFarOrchids =
        {
            ("phalaenopsis", 2, "yellow"),
            ("phalaenopsis", 0, "white"),
            ("dendrobium", 0, "magenta"),
        };

        /// <summary>
        /// Fourteen prop kinds, in a fixed order, so anything that walks them in sequence meets
        /// them in the same order on every run.
        /// </summary>
        static readonly string[] FoundationItems =
        {
            "hale", "gazebo", "rest-platform", "footbridge", "pergola", "garden-arbour",
            "garden-bench", "adirondack-chair", "flagstone-patio", "low-stone-wall",
            "stump-seat", "plinth", "boulder", "bird-bath",
        };

        // The lights foundation's gallery. The trailing ints list the colors the saved home asks for.
        static readonly (string kind, int variant, float x, float z, int[] colors)[] LightsGallery =
        {
            ("kasuga-lantern", 180, -2.2f, -2f, null),
            ("garden-lamp-post", 90, 0f, -2.6f, null),
            ("yukimi-lantern", 180, 2.2f, -2f, null),
            ("tiki-torch", 0, -2.6f, 0f, null),
            ("wooden-lantern", 180, -1.2f, 0.6f, null),
            ("small-stone-lantern", 180, 1.2f, 0.6f, null),
            ("solar-path-light", 0, 2.6f, 0f, null),
            ("solar-bollard", 0, -2.2f, 2f, new[] { 7 }),
            ("boulder", 0, 2f, -6f, null),
            ("solar-spotlight", -1, 2f, -4.9f, new[] { 1 }),
            ("solar-spotlight", 0, 2f, -3.2f, new[] { 1 }),
        };

        /// <summary>
        /// Three vessel kinds, kept apart from the other prop lists.
        /// </summary>
        static readonly string[] RestVessels =
        {
            "terracotta-pot", "low-bowl-pot", "water-urn",
        };

        /// <summary>
        /// Each row gives kind, variant, rotation, colour id and an x/z offset. The last two rows,
        /// gazebo and flagstone-patio, both sit at offset (0, 0) and differ in colour id (1 and 2),
        /// so those two props share a spot. Every other row uses colour id 0 and its own offset;
        /// the largest offset is tiki-torch's 2.1 in z.
        /// </summary>
        static readonly (string kind, int variant, int rotation, int colorId, float x, float z)[] ShowcaseItems =
        {
            ("garden-bench", 1, 180, 0, 0f, -1.6f),
            ("kasuga-lantern", 0, 200, 0, 1.3f, -1.9f),
            ("bird-bath", 0, 0, 0, -1.4f, -0.4f),
            ("mossy-rock", 1, 60, 0, 1.6f, 0.6f),
            ("adirondack-chair", 1, 150, 0, -1.2f, 1.4f),
            ("terracotta-pot", 1, 0, 0, 0f, 0.3f),
            ("tiki-torch", 0, 0, 0, -0.3f, 2.1f),
            ("garden-gnome", 2, 200, 0, 0.7f, 1.3f),
            ("gazebo", 0, 20, 1, 0f, 0f),
            ("flagstone-patio", 2, 10, 2, 0f, 0f),
        };

        /// <summary>
        /// A fixed two-component position, readonly and copied on read like the other vector
        /// settings.
        /// </summary>
        static readonly Vector2 WallDrawAt = new Vector2(-120f, 31f);

        /// <summary>
        /// Three desktop window sizes, width by height in pixels, from smallest to largest.
        /// 1280×720 and 1920×1080 share one shape (1.78 wide to 1 high), while 900×500 is a little
        /// wider at 1.8, so the set covers more than one shape.
        /// </summary>
        static readonly (int w, int h)[] DesktopUpdateShapes = { (900, 500), (1280, 720), (1920, 1080) };

        // Vertical bands of the view, as fractions of its height; the names are reused as log labels.
        static readonly (string name, float loView, float hiView) [] ShiftBands =
        {
            ("foot", 0.01f, 0.08f),
            ("low",  0.08f, 0.33f),
            ("mid",  0.33f, 0.66f),
            ("top",  0.66f, 1f),
        };

        // Per-texture luma memoised on the source Texture2D.
        static readonly Dictionary<Texture2D, float[]> lumaOf = new Dictionary<Texture2D, float[]>();

        /// <summary>
        /// Three evenly spaced heights, 0, 0.5 and 1, so the midpoint is tested as well as both
        /// ends.
        /// </summary>
        static readonly float[] StumpHeights = { 0f, 0.5f, 1f };

        /// <summary>
        /// Static and writable, unlike most fields here, so its value is shared by every instance
        /// and stays as set until something assigns it again. Its starting value is -1.
        /// </summary>
        static float startupFocusLostAt = -1f;

        /// <summary>
        /// Four node names, kept in this order.
        /// </summary>
        static readonly string[] RoomyQueueNodes = { "qol-queue-7", "qol-queue-19", "qol-queue-50", "qol-queue-200" };

        /// <summary>
        /// Two node names, one from each of two groups named by their prefixes.
        /// </summary>
        static readonly string[] MachineGateNodes = { "planting-compost-heap", "lumber-wood-chipper" };

        /// <summary>
        /// Matched by the button's text, so the labels must equal what the interface shows. Two of
        /// them contain a space ("Turn left", "Turn right").
        /// </summary>
        static readonly string[] Frame5PrimaryDiscs = { "Menu", "Person", "Brush", "Turn left", "Turn right" };

        /// <summary>
        /// Each row is a label, an insets profile name and a size. Device rows give a profile name
        /// that matches the label and a size of 0×0, so the size comes from the profile. Desktop
        /// rows give null insets and an explicit size, such as 1440×900. A row that sets both, or
        /// neither, breaks this pattern.
        /// </summary>
        static readonly (string profile, string insets, int w, int h)[] FrameClearShapes =
        {
            ("android-fold-landscape", "android-fold-landscape", 0, 0),
            ("ipad-pro-11-landscape", "ipad-pro-11-landscape", 0, 0),
            ("iphone17-landscape", "iphone17-landscape", 0, 0),
            ("desktop-1440x900", null, 1440, 900),
            ("desktop-1280x720", null, 1280, 720),
        };
        /// <summary>
        /// Four screen names checked at each shape above. "row menu" contains a space, so it cannot
        /// be used directly as a single-word key.
        /// </summary>
        static readonly string[] FrameClearFaces =
            { "landing", "projects", "tutorials", "row menu" };

        /// <summary>
        /// Uses the ordinal comparer, so keys match by exact characters and case. bird-of-paradise
        /// holds 4 and the other seven kinds hold 3. A kind that is not listed has no entry at all,
        /// rather than an entry of zero.
        /// </summary>
        static readonly Dictionary<string, int> VersionsHeld = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["bird-of-paradise"] = 4, ["ma-o-hau-hele"] = 3, ["anthurium"] = 3, ["aloalo"] = 3, ["ohai"] = 3, ["pua-kala"] = 3, ["pohuehue"] = 3, ["blue-ginger"] = 3
        };

        /// <summary>
        /// Shader property names, each with a leading underscore as Unity material properties use,
        /// paired with a wanted value. The values mix whole numbers (8, 5) and fractions (0.4 to
        /// 1), all stored as float.
        /// </summary>
        static readonly (string name, float atDesired)[] HexGlowLegacy =
        {
            ("_SeenStencil", 8), ("_HiddenStencil", 8), ("_HiddenZTest", 5),
            ("_LineBoost", 0.5f), ("_LineWeight", 0.8f), ("_Inner", 0.5f),
            ("_Hidden", 0.55f), ("_HiddenLine", 0.4f), ("_HiddenInner", 1f),
            ("_HiddenTint", 0.6f), ("_Night", 1f)
        };

        // Galaxy fold profile for the keyboard scroll test.
        static readonly InterfaceLayout.Profile KeyboardFold = new InterfaceLayout.Profile(
            "galaxy-fold-unfolded-landscape", 834.67f, 752f, 3f,
            default(InterfaceLayout.Insets), InterfaceLayout.Kind.Tablet, 26f, null
        );

        // The lab walk's taps, as fractions of the screen.
        static readonly (string name, float fx, float fy) [] LabWalkReportTaps =
        {
            ("welcome-later", 0.5f, 0.857f),
            ("frame-menu", 0.082f, 0.144f), ("menu-send-shot", 0.317f, 0.697f),
            ("report-next", 0.865f, 0.893f), ("report-send", 0.863f, 0.337f),
        };

        // The camera label calm test's fixed path: holds, pans and zoom segments, each with its
        // duration in seconds.
        static readonly (string kind, float seconds, Vector2 pan, float zoom)[] LabelCalmPath =
        {
            ("hold", 0.5f, Vector2.zero, 1f),
            ("pan", 1f, new Vector2(-0.35f, 0f), 1f),
            ("pan", 2f, new Vector2(0.7f, 0f), 1f),
            ("pan", 1f, new Vector2(-0.35f, 0f), 1f),
            ("pan", 0.75f, new Vector2(0f, -0.25f), 1f),
            ("pan", 1.5f, new Vector2(0f, 0.5f), 1f),
            ("pan", 0.75f, new Vector2(0f, -0.25f), 1f),
            ("hold", 0.5f, Vector2.zero, 1f),
            ("zoom", 1f, Vector2.zero, 0.35f),
            ("hold", 1f, Vector2.zero, 1f),
            ("pan", 1f, new Vector2(0.3f, 0.2f), 1f),
            ("pan", 1f, new Vector2(-0.3f, -0.2f), 1f),
            ("zoom", 1f, Vector2.zero, 2.857143f),
            ("hold", 1.5f, Vector2.zero, 1f),
        };

        /// <summary>
        /// Three window sizes, from small to large. Only the smallest differs from
        /// DesktopUpdateShapes (900×560 there is 900×500), so the two lists are easy to mix up.
        /// </summary>
        static readonly (int w, int h) [] LandRowSizes = { (900, 560), (1280, 720), (1920, 1080) };

        /// <summary>
        /// Four tablet profiles, all landscape, ordered from the smallest name to the largest.
        /// </summary>
        static readonly string[] TabletProfiles =
        {
            "ipad-mini-landscape", "ipad-air-landscape",
            "ipad-pro-11-landscape", "ipad-pro-13-landscape",
        };

        // Phone profiles, with both left and right cutouts.
        static readonly string[] PhoneProfiles =
        {
            "iphone15-landscape",
            "iphone-xs-max-landscape", "iphone17-pro-max-landscape", "iphone17-pro-max-landscape-right",
            "iphone16-landscape", "android-pixel8-landscape", "android-pixel8-landscape-right",
            "android-small-landscape", "android-small-landscape-right",
        };

        /// <summary>
        /// A one-row table, built with an object initialiser, so a setting not written here keeps
        /// its type's default value.
        /// </summary>
        static readonly PlayerSelfTest.LevelColourRow[] LevelColourRows =
        {
            new PlayerSelfTest.LevelColourRow {
                // This single row covers the "ground flower" family. Its three most- values, 0.45
                // brighter, 0.35 darker and 0.09 tint, are given in the same order as the
                // per-plant bounds in LevelColourPlantKnown, and they are wider than most of those
                // entries. probeLeafOptics turns on an extra probe for this row only.
                family="ground flower", coarse="card", finer=2, coarser=3,
                switchIndex=2, mostBrighter=0.45f, mostDarker=0.35f,
                mostTint=0.09f, probeLeafOptics=true,
            },
        };

        /// <summary>
        /// Two hours of the day, 9.5 (half past nine) and 17.5. The tables below spell hours with
        /// one decimal place, as "9.5 h", "13.0 h" and "17.5 h", so a key built from an hour must
        /// use that same format, or it will not match.
        /// </summary>
        static readonly float[] LevelColourHours = { 9.5f, 17.5f };
        /// <summary>
        /// A fixed calendar day with no time part, so its time is midnight and its Kind is
        /// Unspecified. Because the day is fixed, the sun's position at a given hour is the same on
        /// every run.
        /// </summary>
        static readonly DateTime LevelColourDay = new DateTime(2026, 11, 16);

        /// <summary>
        /// Keys have the form "&lt;mode&gt; &lt;kind&gt; stage &lt;n&gt; s2 &lt;hour&gt; h
        /// &lt;sun-behind|sun-ahead&gt;". Membership is an exact, case-sensitive string match, so a
        /// key with an extra space or an hour written as "9.50" would not be found.
        /// </summary>
        static readonly HashSet<string> LevelColourYoungNotMeasurable = new HashSet<string>
        {
            "desktop acacia-koa stage 1 s2 9.5 h sun-behind",
            "desktop acacia-koa stage 1 s2 9.5 h sun-ahead",
            "desktop ilima stage 1 s2 17.5 h sun-ahead",
        };

        /// <summary>
        /// Uses the same key format as the set above, mapped to a whole number; for example,
        /// "mobile ilima stage 1 s2 17.5 h sun-behind" gives 6. A key can also be in the
        /// not-measurable set: "desktop ilima stage 1 s2 17.5 h sun-ahead" is in both, with 33
        /// here. Hours of 13.0 appear here, although LevelColourHours lists only 9.5 and 17.5.
        /// </summary>
        static readonly Dictionary<string, int> LevelColourYoungSmall = new Dictionary<string, int>()
        {
            ["desktop acacia-koa stage 1 s2 17.5 h sun-behind"] = 51,
            ["desktop acacia-koa stage 1 s2 17.5 h sun-ahead"] = 58,
            ["desktop cordyline-fruticosa stage 2 s2 17.5 h sun-ahead"] = 94,
            ["desktop ilima stage 1 s2 9.5 h sun-behind"] = 7,
            ["desktop ilima stage 1 s2 9.5 h sun-ahead"] = 46,
            ["desktop ilima stage 1 s2 13.0 h sun-behind"] = 27,
            ["desktop ilima stage 1 s2 17.5 h sun-behind"] = 8,
            ["desktop ilima stage 1 s2 17.5 h sun-ahead"] = 33,
            ["desktop metrosideros-polymorpha stage 1 s2 17.5 h sun-behind"] = 17,
            ["mobile aalii stage 1 s2 17.5 h sun-ahead"] = 63,
            ["mobile acacia-koa stage 1 s2 9.5 h sun-behind"] = 13,
            ["mobile acacia-koa stage 1 s2 9.5 h sun-ahead"] = 12,
            ["mobile acacia-koa stage 1 s2 17.5 h sun-behind"] = 14,
            ["mobile acacia-koa stage 1 s2 17.5 h sun-ahead"] = 20,
            ["mobile cordyline-fruticosa stage 2 s2 17.5 h sun-ahead"] = 47,
            ["mobile ilima stage 1 s2 9.5 h sun-behind"] = 7,
            ["mobile ilima stage 1 s2 9.5 h sun-ahead"] = 26,
            ["mobile ilima stage 1 s2 13.0 h sun-behind"] = 23,
            ["mobile ilima stage 1 s2 13.0 h sun-ahead"] = 35,
            ["mobile ilima stage 1 s2 17.5 h sun-behind"] = 6,
            ["mobile ilima stage 1 s2 17.5 h sun-ahead"] = 26,
            ["mobile mangifera-indica stage 1 s2 13.0 h sun-behind"] = 24,
            ["mobile mangifera-indica stage 1 s2 13.0 h sun-ahead"] = 20,
            ["mobile metrosideros-polymorpha stage 1 s2 9.5 h sun-behind"] = 28,
            ["mobile metrosideros-polymorpha stage 1 s2 9.5 h sun-ahead"] = 18,
            ["mobile metrosideros-polymorpha stage 1 s2 13.0 h sun-behind"] = 18,
            ["mobile metrosideros-polymorpha stage 1 s2 13.0 h sun-ahead"] = 32,
            ["mobile metrosideros-polymorpha stage 1 s2 17.5 h sun-behind"] = 16,
        };

        /// <summary>
        /// A single-key table. Its key, the mobile metrosideros-polymorpha 17.5 h sun-ahead case,
        /// is not in LevelColourYoungSmall, which has only the sun-behind case for that kind and
        /// hour.
        /// </summary>
        static readonly Dictionary<string, int> LevelColourOwnFloor = new Dictionary<string, int>()
        {
            ["mobile metrosideros-polymorpha stage 1 s2 17.5 h sun-ahead"] = 45,
        };

        /// <summary>
        /// Static and not readonly, so 30 is only the starting value. Any change is seen by every
        /// instance for as long as the type stays loaded.
        /// </summary>
        [Tune] static int LevelColourStillFrames = 30;
        /// <summary>
        /// At 60 frames a second, 30 frames take 0.5 s, the same span as this value. Changing one
        /// of the two without the other makes them disagree.
        /// </summary>
        [Tune] static float LevelColourStillSeconds = 0.5f;
        /// <summary>
        /// Writable and shared, like the other tuning values next to it.
        /// </summary>
        [Tune] static int LevelColourStillEvery = 5;
        /// <summary>
        /// The largest of the tuning counts here. At 60 frames a second, 600 frames is 10 s.
        /// </summary>
        [Tune] static int LevelColourSettleMost = 600;
        /// <summary>
        /// Twice LevelColourPlantsRate, the other rate in this file.
        /// </summary>
        [Tune] static int LevelColourStillRate = 60;

        // The plant kinds the level colour check grows, by family.
        static readonly (string family, string[] kinds)[] LevelColourPlantFamilies =
        {
            ("tree", new[] { "kiawe", "acacia-koa", "metrosideros-polymorpha", "mangifera-indica" }),
            ("palm", new[] { "cocos-nucifera", "phoenix-canariensis", "washingtonia-robusta" }),
            ("shrub", new[] { "aalii", "cordyline-fruticosa", "ilima" }),
            ("grass", new[] { "pili", "cenchrus-setaceus", "megathyrsus-maximus" }),
            ("ground cover", new[] { "pohinahina" }),
        };

        /// <summary>
        /// Three hours of the day. The middle one, 13, appears in keys as "13.0 h".
        /// </summary>
        static readonly float[] LevelColourPlantHours = { 9.5f, 13f, 17.5f };

        /// <summary>
        /// Half of LevelColourStillRate (30 against 60). Like the others, it is a shared, writable
        /// starting value.
        /// </summary>
        [Tune] static int LevelColourPlantsRate = 30;

        // Measured bounds per mode, kind and stage: (brighter, darker, tint).
        static readonly Dictionary<string, (float brighter, float darker, float tint)> LevelColourPlantKnown =
            new Dictionary<string, (float brighter, float darker, float tint)>()
        {
            // Keys come in two forms: "<mode> <kind> s<n>" and "<mode> <kind> stage <n> s2". For
            // example, "mobile pohinahina stage 1 s2" gives (0.74, 0.2, 0.142), the widest
            // brighter bound in the table. No brighter or darker bound here is below 0.1, while
            // tint bounds run from 0.02 to 0.15. Not every kind, stage and mode has a row, so a
            // lookup can find nothing.
            ["desktop aalii s1"] = (0.31f, 0.1f, 0.05f),
            ["desktop aalii s2"] = (0.11f, 0.1f, 0.03f),
            ["desktop acacia-koa s1"] = (0.1f, 0.29f, 0.1f),
            ["desktop acacia-koa s2"] = (0.22f, 0.1f, 0.06f),
            ["desktop cenchrus-setaceus s1"] = (0.19f, 0.1f, 0.03f),
            ["desktop cocos-nucifera s0"] = (0.29f, 0.1f, 0.04f),
            ["desktop cocos-nucifera s1"] = (0.18f, 0.18f, 0.04f),
            ["desktop cenchrus-setaceus s2"] = (0.13f, 0.1f, 0.04f),
            ["desktop cordyline-fruticosa s2"] = (0.12f, 0.13f, 0.06f),
            ["desktop ilima s2"] = (0.17f, 0.1f, 0.02f),
            ["desktop kiawe s1"] = (0.1f, 0.17f, 0.05f),
            ["desktop kiawe s2"] = (0.1f, 0.47f, 0.07f),
            ["desktop mangifera-indica s0"] = (0.1f, 0.16f, 0.05f),
            ["desktop mangifera-indica s1"] = (0.3f, 0.1f, 0.07f),
            ["desktop mangifera-indica s2"] = (0.26f, 0.1f, 0.04f),
            ["desktop megathyrsus-maximus s2"] = (0.1f, 0.36f, 0.07f),
            ["desktop metrosideros-polymorpha s0"] = (0.1f, 0.1f, 0.05f),
            ["desktop metrosideros-polymorpha s1"] = (0.1f, 0.22f, 0.03f),
            ["desktop metrosideros-polymorpha s2"] = (0.22f, 0.47f, 0.1f),
            ["desktop phoenix-canariensis s0"] = (0.26f, 0.1f, 0.06f),
            ["desktop phoenix-canariensis s1"] = (0.1f, 0.24f, 0.07f),
            ["desktop phoenix-canariensis s2"] = (0.29f, 0.1f, 0.05f),
            ["desktop pili s2"] = (0.17f, 0.1f, 0.02f),
            ["desktop pohinahina s1"] = (0.17f, 0.1f, 0.02f),
            ["desktop pohinahina s2"] = (0.35f, 0.1f, 0.05f),
            ["desktop washingtonia-robusta s0"] = (0.1f, 0.16f, 0.025f),
            ["mobile aalii s0"] = (0.22f, 0.1f, 0.03f),
            ["mobile aalii s1"] = (0.32f, 0.1f, 0.09f),
            ["mobile aalii s2"] = (0.12f, 0.16f, 0.04f),
            ["mobile acacia-koa s0"] = (0.11f, 0.1f, 0.03f),
            ["mobile acacia-koa s1"] = (0.1f, 0.41f, 0.1f),
            ["mobile acacia-koa s2"] = (0.2f, 0.1f, 0.07f),
            ["mobile cenchrus-setaceus s0"] = (0.1f, 0.1f, 0.03f),
            ["mobile cenchrus-setaceus s1"] = (0.23f, 0.22f, 0.08f),
            ["mobile cenchrus-setaceus s2"] = (0.13f, 0.13f, 0.06f),
            ["mobile cocos-nucifera s0"] = (0.26f, 0.1f, 0.04f),
            ["mobile cocos-nucifera s1"] = (0.18f, 0.15f, 0.04f),
            ["mobile cordyline-fruticosa s1"] = (0.1f, 0.1f, 0.03f),
            ["mobile cordyline-fruticosa s2"] = (0.19f, 0.21f, 0.067f),
            ["mobile ilima s0"] = (0.14f, 0.1f, 0.04f),
            ["mobile ilima s1"] = (0.2f, 0.24f, 0.09f),
            ["mobile ilima s2"] = (0.23f, 0.1f, 0.05f),
            ["mobile kiawe s0"] = (0.13f, 0.1f, 0.03f),
            ["mobile kiawe s1"] = (0.11f, 0.18f, 0.06f),
            ["mobile kiawe s2"] = (0.17f, 0.21f, 0.08f),
            ["mobile mangifera-indica s0"] = (0.1f, 0.27f, 0.06f),
            ["mobile mangifera-indica s1"] = (0.33f, 0.1f, 0.09f),
            ["mobile mangifera-indica s2"] = (0.28f, 0.1f, 0.05f),
            ["mobile megathyrsus-maximus s0"] = (0.1f, 0.19f, 0.05f),
            ["mobile megathyrsus-maximus s1"] = (0.1f, 0.19f, 0.05f),
            ["mobile megathyrsus-maximus s2"] = (0.1f, 0.52f, 0.11f),
            ["mobile metrosideros-polymorpha s0"] = (0.12f, 0.1f, 0.08f),
            ["mobile metrosideros-polymorpha s1"] = (0.11f, 0.2f, 0.04f),
            ["mobile metrosideros-polymorpha s2"] = (0.24f, 0.43f, 0.07f),
            ["mobile phoenix-canariensis s0"] = (0.37f, 0.1f, 0.07f),
            ["mobile phoenix-canariensis s1"] = (0.1f, 0.34f, 0.08f),
            ["mobile phoenix-canariensis s2"] = (0.4f, 0.1f, 0.05f),
            ["mobile pili s1"] = (0.23f, 0.1f, 0.04f),
            ["mobile pili s2"] = (0.2f, 0.1f, 0.04f),
            ["mobile pohinahina s0"] = (0.1f, 0.23f, 0.11f),
            ["mobile pohinahina s1"] = (0.24f, 0.1f, 0.07f),
            ["mobile pohinahina s2"] = (0.53f, 0.1f, 0.15f),
            ["mobile washingtonia-robusta s0"] = (0.1f, 0.17f, 0.04f),
            ["mobile washingtonia-robusta s1"] = (0.1f, 0.14f, 0.04f),
            ["desktop aalii stage 1 s2"] = (0.37f, 0.15f, 0.06f),
            ["desktop aalii stage 2 s2"] = (0.17f, 0.2f, 0.03f),
            ["desktop aalii stage 3 s2"] = (0.1f, 0.1f, 0.03f),
            ["desktop acacia-koa stage 1 s2"] = (0.1f, 0.14f, 0.07f),
            ["desktop acacia-koa stage 2 s2"] = (0.1f, 0.17f, 0.06f),
            ["desktop acacia-koa stage 3 s2"] = (0.16f, 0.22f, 0.05f),
            ["desktop cenchrus-setaceus stage 1 s2"] = (0.16f, 0.17f, 0.03f),
            ["desktop cenchrus-setaceus stage 2 s2"] = (0.16f, 0.15f, 0.065f),
            ["desktop cenchrus-setaceus stage 3 s2"] = (0.1f, 0.1f, 0.03f),
            ["desktop cordyline-fruticosa stage 2 s2"] = (0.29f, 0.21f, 0.1f),
            ["desktop cordyline-fruticosa stage 3 s2"] = (0.1f, 0.16f, 0.05f),
            ["desktop ilima stage 1 s2"] = (0.1f, 0.1f, 0.045f),
            ["desktop ilima stage 2 s2"] = (0.25f, 0.1f, 0.05f),
            ["desktop ilima stage 3 s2"] = (0.19f, 0.1f, 0.03f),
            ["desktop kiawe stage 1 s2"] = (0.1f, 0.16f, 0.075f),
            ["desktop kiawe stage 2 s2"] = (0.1f, 0.5f, 0.09f),
            ["desktop kiawe stage 3 s2"] = (0.1f, 0.61f, 0.09f),
            ["desktop mangifera-indica stage 1 s2"] = (0.1f, 0.2f, 0.04f),
            ["desktop mangifera-indica stage 2 s2"] = (0.36f, 0.1f, 0.11f),
            ["desktop mangifera-indica stage 3 s2"] = (0.1f, 0.1f, 0.04f),
            ["desktop megathyrsus-maximus stage 1 s2"] = (0.1f, 0.1f, 0.03f),
            ["desktop megathyrsus-maximus stage 2 s2"] = (0.1f, 0.16f, 0.06f),
            ["desktop megathyrsus-maximus stage 3 s2"] = (0.1f, 0.23f, 0.04f),
            ["desktop metrosideros-polymorpha stage 1 s2"] = (0.17f, 0.31f, 0.03f),
            ["desktop metrosideros-polymorpha stage 2 s2"] = (0.19f, 0.17f, 0.08f),
            ["desktop metrosideros-polymorpha stage 3 s2"] = (0.1f, 0.5f, 0.1f),
            ["desktop phoenix-canariensis stage 2 s2"] = (0.1f, 0.24f, 0.05f),
            ["desktop phoenix-canariensis stage 3 s2"] = (0.1f, 0.1f, 0.04f),
            ["desktop pili stage 1 s2"] = (0.1f, 0.1f, 0.04f),
            ["desktop pili stage 2 s2"] = (0.18f, 0.1f, 0.02f),
            ["desktop pohinahina stage 1 s2"] = (0.35f, 0.16f, 0.075f),
            ["desktop pohinahina stage 2 s2"] = (0.27f, 0.25f, 0.07f),
            ["desktop pohinahina stage 3 s2"] = (0.31f, 0.1f, 0.04f),
            ["mobile aalii stage 1 s2"] = (0.16f, 0.24f, 0.06f),
            ["mobile aalii stage 2 s2"] = (0.16f, 0.22f, 0.065f),
            ["mobile aalii stage 3 s2"] = (0.19f, 0.13f, 0.04f),
            ["mobile acacia-koa stage 1 s2"] = (0.19f, 0.1f, 0.06f),
            ["mobile acacia-koa stage 2 s2"] = (0.19f, 0.19f, 0.06f),
            ["mobile acacia-koa stage 3 s2"] = (0.22f, 0.2f, 0.05f),
            ["mobile cenchrus-setaceus stage 1 s2"] = (0.14f, 0.38f, 0.06f),
            ["mobile cenchrus-setaceus stage 2 s2"] = (0.34f, 0.15f, 0.11f),
            ["mobile cenchrus-setaceus stage 3 s2"] = (0.25f, 0.16f, 0.07f),
            ["mobile cordyline-fruticosa stage 1 s2"] = (0.41f, 0.14f, 0.07f),
            ["mobile cordyline-fruticosa stage 2 s2"] = (0.4f, 0.28f, 0.09f),
            ["mobile cordyline-fruticosa stage 3 s2"] = (0.19f, 0.17f, 0.1f),
            ["mobile ilima stage 1 s2"] = (0.1f, 0.1f, 0.029f),
            ["mobile ilima stage 2 s2"] = (0.29f, 0.13f, 0.068f),
            ["mobile ilima stage 3 s2"] = (0.29f, 0.15f, 0.06f),
            ["mobile kiawe stage 1 s2"] = (0.49f, 0.1f, 0.12f),
            ["mobile kiawe stage 2 s2"] = (0.11f, 0.3f, 0.12f),
            ["mobile kiawe stage 3 s2"] = (0.13f, 0.32f, 0.09f),
            ["mobile mangifera-indica stage 1 s2"] = (0.1f, 0.2f, 0.08f),
            ["mobile mangifera-indica stage 2 s2"] = (0.32f, 0.14f, 0.11f),
            ["mobile mangifera-indica stage 3 s2"] = (0.12f, 0.11f, 0.04f),
            ["mobile megathyrsus-maximus stage 1 s2"] = (0.16f, 0.33f, 0.08f),
            ["mobile megathyrsus-maximus stage 2 s2"] = (0.24f, 0.39f, 0.08f),
            ["mobile megathyrsus-maximus stage 3 s2"] = (0.1f, 0.36f, 0.11f),
            ["mobile metrosideros-polymorpha stage 1 s2"] = (0.1f, 0.21f, 0.045f),
            ["mobile metrosideros-polymorpha stage 2 s2"] = (0.29f, 0.2f, 0.07f),
            ["mobile metrosideros-polymorpha stage 3 s2"] = (0.27f, 0.26f, 0.07f),
            ["mobile phoenix-canariensis stage 1 s2"] = (0.21f, 0.16f, 0.07f),
            ["mobile phoenix-canariensis stage 2 s2"] = (0.23f, 0.2f, 0.07f),
            ["mobile phoenix-canariensis stage 3 s2"] = (0.24f, 0.1f, 0.06f),
            ["mobile pili stage 1 s2"] = (0.1f, 0.12f, 0.04f),
            ["mobile pili stage 2 s2"] = (0.17f, 0.13f, 0.05f),
            ["mobile pili stage 3 s2"] = (0.1f, 0.14f, 0.03f),
            ["mobile pohinahina stage 1 s2"] = (0.74f, 0.2f, 0.142f),
            ["mobile pohinahina stage 2 s2"] = (0.24f, 0.38f, 0.08f),
            ["mobile pohinahina stage 3 s2"] = (0.26f, 0.15f, 0.11f),
        };

        /// <summary>
        /// Three window sizes, from large to small. The smallest, 747×560, is also the smallest
        /// size in DevSurfaceSizes and DevUnderAuntySizes.
        /// </summary>
        static readonly (int w, int h)[] MenusClearSizes = { (1600, 1000), (1280, 720), (747, 560) };

        /// <summary>
        /// Name prefixes. Some end with a dot, so "UI." matches names that start with "UI." but not
        /// "UIR." or "UIElements", which is why those two have entries of their own. In the same
        /// way, "Text." is listed apart from "TextCore", "TextHandle" and "TextGenerator".
        /// </summary>
        static readonly string[] DevMarkerPrefixes =
            { "UIR.", "UIElements", "UI.", "TextCore", "TextHandle", "TextGenerator", "Text.", "Layout", "Panel", "GC.", "Mesh.", "Gfx.WaitFor" };

        // The overlays pull-out's menu classes.
        static readonly string[] OverlaysControlClasses =
            { "overlays-button", "ground-view-menu", "ground-view-group", "ground-view-row", "ground-view-key" };

        /// <summary>
        /// Five orchid kinds. Each one has a matching entry in OrchidVersionsHeld.
        /// </summary>
        static readonly string[] OrchidIds =
        {
            "phalaenopsis", "dendrobium", "cattleya", "vanda", "oncidium"
        };

        // Orchid variant spots: angle and distance.
        static readonly (int angle, float d)[] OrchidSpots =
        {
            (35, 1.2f), (155, 1.6f), (275, 0.9f)
        };
        /// <summary>
        /// Uses the ordinal comparer, as VersionsHeld does, and holds exactly the five ids of
        /// OrchidIds, each with 3. Adding an id to one list and not the other leaves an id without
        /// a count, or a count without an id.
        /// </summary>
        static readonly Dictionary<string, int> OrchidVersionsHeld = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["phalaenopsis"] = 3, ["dendrobium"] = 3, ["cattleya"] = 3, ["vanda"] = 3, ["oncidium"] = 3
        };

        // One heading every 18 degrees, plus a few extra headings.
        static readonly int[] BandTopSides = Enumerable.Range(0, 20).Select(side => side * 18)
            .Concat(new[] { 55, 64, 355 }).ToArray();

        // The sweep's camera clips, as (name, scroll x, zoom y, yaw).
        static readonly (string name, float x, float y, float yaw)[] SwayClips =
        {
            ("light-close", 0.3f, 1.7f, 0f), ("light-play", 0.3f, 11f, 0f),
            ("strong-close", 1.7f, 1.7f, 0f), ("strong-look", 1.7f, 3f, 30f),
            ("strong-side", 1.7f, 1.6f, 80f), ("strong-play", 1.7f, 11f, 0f), ("strong-far", 1.7f, 60f, 0f),
        };

        // The overlap sweep's sizes: phones, a tablet, the Fold and two desktop windows.
        static readonly (string name, string profile, int w, int h)[] OverlapSizes =
        {
            ("iphone-xs-max-landscape", "iphone-xs-max-landscape", 0, 0),
            ("iphone17-pro-max-landscape", "iphone17-pro-max-landscape", 0, 0),
            ("ipad-pro-11-landscape", "ipad-pro-11-landscape", 0, 0),
            ("android-fold-landscape", "android-fold-landscape", 0, 0),
            ("desktop-1600x1000", null, 1600, 1000),
            ("desktop-900x560", null, 900, 560),
        };

        /// <summary>
        /// Built from OverlapSizes, so that field must keep being declared above this one; static
        /// initialisers run in the order they appear, and a later OverlapSizes would still be null
        /// here and throw. The filter keeps OverlapSizes' 4 profile rows, adds 3 phone profiles,
        /// and then adds 7 desktop sizes named like "desktop-1280x800", for 14 rows in all. The two
        /// desktop rows of OverlapSizes are dropped by the filter, and the same sizes come back
        /// from the desktop list, so names are not repeated.
        /// </summary>
        static readonly (string name, string profile, int w, int h)[] SurfaceSizes = OverlapSizes
            .Where(s => s.profile != null)
            .Concat(new[] { "iphone16-landscape", "android-pixel8-landscape", "android-pixel8-landscape-right" }
                .Select(p => (name: p, profile: p, w: 0, h: 0)))
            .Concat(new[] { (1600, 1000), (1280, 800), (1280, 720), (1000, 620), (900, 560), (860, 560), (760, 480) }
                .Select(s => (name: $"desktop-{s.Item1}x{s.Item2}", profile: (string)null, w: s.Item1, h: s.Item2)))
            .ToArray();

        /// <summary>
        /// Thirty-four checkpoint names, used for quick membership tests. Each of the five
        /// "soldera-gate-*" points also has a "-phone" twin. A repeated name in this initialiser would
        /// be ignored without any error, because Add on a HashSet just returns false.
        /// </summary>
        static readonly HashSet<string> OverlapPoints = new HashSet<string>
        {
            "tutorial-step-1", "tutorial-sit-down-shows", "tutorial-step-3", "tutorial-step-4",
            "tutorial-step-5", "tutorial-step-6", "tutorial-step-6-selected", "tutorial-step-7-waiting",
            "tutorial-step-7", "tutorial-step-7-seed-hex", "tutorial-step-8", "tutorial-decorate-step-8-bar",
            "tutorial-won", "soldera-step-1", "soldera-step-3-kolohe",
            "soldera-step-4-wood", "soldera-step-5-fenced", "soldera-step-5-bin-off", "soldera-step-5-fertilize", "soldera-step-7", "soldera-step-7-unfence-select",
            "soldera-step-7-unfence-hold", "soldera-step-7-unfence-delete", "soldera-won",
            "soldera-gate-pacific-flight", "soldera-gate-arrive", "soldera-gate-row", "soldera-gate-won", "soldera-gate-restarted",
            "soldera-gate-pacific-flight-phone", "soldera-gate-arrive-phone", "soldera-gate-row-phone",
            "soldera-gate-won-phone", "soldera-gate-restarted-phone"
        };

        // The steady elements' names.
        static readonly string[] SteadyElements = new[]
        {
            "frame-coach", "coach-card", "goal-card", "frame-plant-display", "frame-animal-box",
            "frame-mission", "frame-mission-new", "frame-tracker"
        };

        /// <summary>
        /// Six overlay classes. Several of them, such as filter-menu and debug-strip, also appear
        /// in the surface lists further down, so one element can belong to more than one group.
        /// </summary>
        static readonly string[] OverlayClasses = { "follow-chip", "debug-strip", "filter-menu", "pull-out", "debug-messages-panel", "capture-menu" };

        /// <summary>
        /// Five view names, in a fixed order.
        /// </summary>
        static readonly string[] ShotPanDefaults = { "eye", "ki-close", "roof-solar", "yard-top", "goats-west" };

        /// <summary>
        /// Two windows, one small (900×560) and one large (1900×1000).
        /// </summary>
        static readonly (int w, int h)[] SitTrayWindows = { (900, 560), (1900, 1000) };

        // Unity's log lines the log-noise checks gate.
        static readonly string[] StrippedClassErrors = { "Can't add component because class", "Could not produce class with ID" };

        /// <summary>
        /// A concurrent queue, so lines can be added from one thread and taken off on another
        /// without a lock. It is static, so lines from every instance go into the same queue.
        /// </summary>
        static readonly ConcurrentQueue<string> strippedClassLines = new ConcurrentQueue<string>();

        /// <summary>
        /// Array.Empty returns a shared zero-length array, so a loop over this runs no times and
        /// nothing is allocated.
        /// </summary>
        static readonly (string tag, string title)[] SurfaceBacklog = Array.Empty<(string, string)>();

        /// <summary>
        /// Container names. Their children, rather than the containers themselves, are the surfaces
        /// that get examined.
        /// </summary>
        static readonly string[] SurfaceContainers =
            { "workspace", "context-column", "inspector-column", "fr-page-layer", "globe-layer", "dock-row" };

        /// <summary>
        /// Class names that describe looks or state rather than a surface's identity. "w7" is one
        /// of them.
        /// </summary>
        static readonly string[] PlainClasses =
            { "glass", "hidden", "pickable", "w7", "mono", "interface-layer", "on-parent" };

        /// <summary>
        /// These names are left out of the surface checks, as the trailing note says.
        /// </summary>
        static readonly string[] NotSurfaces =
            { "workspace-spacer", "frame5-menu-box", "frame5-done-box" }; // scale anchors, not panels

        /// <summary>
        /// Surfaces owned by the application's own frame. All five PageTools names appear here too,
        /// as do capture-menu and pull-out from OverlayClasses, so a name may count under several
        /// lists at once.
        /// </summary>
        static readonly string[] AppSurfaces =
            { "topbar", "developer-bar", "dev-panel", "dev-bar-more-panel", "debug-messages", "capture-menu", "capture-region", "pull-out", "dev-popover",
              "pack-detail", "update-notice", "problem-dialog", "frame-menu", "frame-show-ui", "pending-problem", "footer-space" };

        /// <summary>
        /// Three surfaces shown at the planet level.
        /// </summary>
        static readonly string[] PlanetSurfaces =
            { "tutorials-dialog", "welcome-dialog", "start-map" };

        // The tutorials' windows.
        static readonly string[] TutorialSurfaces =
            { "coach-card", "goal-card", "frame-coach", "fr-coach", "frame-goal", "fr-goal", "teach-dialog", "teach-card" };

        /// <summary>
        /// Surfaces drawn over the field. filter-menu, debug-strip and follow-chip are also in
        /// OverlayClasses, pointer-label is also in SweepIgnoredClasses, and filter-menu and
        /// frame-hold-menu are also in LightDismissNames.
        /// </summary>
        static readonly string[] FieldSurfaces =
            { "filter-menu", "menu-backdrop", "debug-strip", "follow-chip", "select-box", "pointer-label",
              "pointer-hint", "toast", "frame-hold-menu", "hold-backdrop", "growth-frozen-badge", "sb-notice" };

        /// <summary>
        /// Three surfaces. Two of them are also field surfaces, and dev-popover is also an app
        /// surface and a page tool.
        /// </summary>
        static readonly string[] LightDismissNames = { "filter-menu", "frame-hold-menu", "dev-popover" };

        /// <summary>
        /// Every name here is also in AppSurfaces, so this list picks out a subset of those rather
        /// than adding new surfaces.
        /// </summary>
        static readonly string[] PageTools =
            { "debug-messages", "dev-popover", "pull-out", "capture-menu", "capture-region" };

        /// <summary>
        /// The three smallest desktop sizes used in this file. 747×560 is the narrowest width, and
        /// 760×480 the shortest height.
        /// </summary>
        static readonly (int w, int h)[] DevSurfaceSizes = { (747, 560), (760, 480), (900, 560) };

        /// <summary>
        /// Three window sizes, from large to small. Two of them are shared with DevSurfaceSizes.
        /// </summary>
        static readonly (int w, int h)[] DevUnderAuntySizes = { (1280, 720), (900, 560), (747, 560) };

        /// <summary>
        /// Six names in a fixed order. Unlike most element names here, they are single words with
        /// no hyphen.
        /// </summary>
        static readonly string[] PullOutNames = { "graphics", "interface", "animals", "sounds", "shots", "reset" };

        /// <summary>
        /// Rows use the same (name, profile, w, h) shape as OverlapSizes. Each has a null profile,
        /// so the size comes from w and h, and its name spells out that size.
        /// </summary>
        static readonly (string name, string profile, int w, int h)[] DesktopDialogSizes =
        {
            ("desktop-760x480", null, 760, 480),
            ("desktop-900x560", null, 900, 560),
            ("desktop-1280x720", null, 1280, 720),
        };

        /// <summary>
        /// Four phone profiles, all landscape. None of them is in PhoneProfiles, so these add
        /// phones that the other phone lists do not cover.
        /// </summary>
        static readonly string[] WholeDialogPhones =
            { "iphone-xs-landscape", "android-s10-landscape", "android-small-landscape", "android-fold-cover-landscape" };

        /// <summary>
        /// Three window sizes, from large to small, so a resize goes from a big window to the
        /// smallest.
        /// </summary>
        static readonly (int w, int h)[] ResizeSizes = { (1600, 1000), (900, 560), (760, 480) };

        // The fields a local save carries.
        static readonly string[] LocalFields =
        {
            "cells", "goats", "revision", "simulatedAt", "nextEcologyAt", "plantSums", "magnetDirtyAt",
            "magnetChangedAt", "crownQueryMaxRadiusMeters", "walkProgress", "flowerLives", "siteDecorPlaced"
        };

        /// <summary>
        /// The \b boundaries mean only whole words match, ignoring case. "Lifted the pot" and
        /// "Crate" match, but "crates", "uplift" and "replanting" do not, because a word character
        /// continues on the other side.
        /// </summary>
        static readonly Regex RetiredCrateWords = new Regex(
            @"\b(lift|lifts|lifted|replant|replanted|crate)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// "crate" has no boundaries, so it matches anywhere, as in "crates" or "old_crate_box".
        /// "lift" and "replant" match only as a whole segment bounded by a hyphen, an underscore or
        /// the start or end of the name. So "lift-button" and "tree_replant" match, while "liftoff"
        /// and "shoplift" do not.
        /// </summary>
        static readonly Regex RetiredCrateName = new Regex(
            @"crate|(^|[-_])(lift|replant)([-_]|$)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Four fractions in rising order. They stop at 0.9, so the outermost point stays inside
        /// the full radius.
        /// </summary>
        static readonly float[] GroundPointRings = { 0.25f, 0.5f, 0.75f, 0.9f };

        /// <summary>
        /// Four step ids, in the order they are listed.
        /// </summary>
        static readonly string[] GoldTapStepIds = { "select", "raze", "area", "collect" };

        /// <summary>
        /// Eight tutorial points. Two of them carry a suffix after the step number ("after-lock",
        /// "countdown"), so they are not simply "step-" followed by a number.
        /// </summary>
        static readonly string[] TutorialSitPoints =
            { "step-1", "step-2", "step-3", "step-4", "step-5-after-lock", "step-6", "step-7-countdown", "step-8" };

        /// <summary>
        /// Four distances in rising order. 11 and 60 are also the zoom values of the "-play" and
        /// "strong-far" clips in SwayClips.
        /// </summary>
        static readonly float[] ViewZoomDistances = { 3f, 11f, 25f, 60f };

        /// <summary>
        /// A two-component target for the zoom sweep, separate from the three-component
        /// ReportTarget above. It is readonly and copied on each read.
        /// </summary>
        static readonly Vector2 ZoomSweepReportTarget = new Vector2(-68.48f, 91.77f);

        static readonly string[] ZoomSweepPatchNames = { "target", "lawn", "slope", "kiawe", "rock", "road", "hillside" };

        public static readonly string[] ZoomSweepMeasured =
        {
            "Desktop Ultra 1920x1080 120/60", "Mobile Medium 1920x1080 60/30", "Mobile Medium 1920x1080 120/60"
        };

        // Known zoom sweep figures, one per measured setup pair.
        public static readonly PlayerSelfTest.ZoomSweepRow[] ZoomSweepKnown =
        {
            new ZoomSweepRow("drift report/target", "tf-6e8t3.10", new[] { 38.7f, 38.7f, 25.6f, 25.6f, 27.3f, 27.3f }),
            new ZoomSweepRow("drift rock/rock", "tf-6e8t3.10", new[] { 9.1f, 9.1f, 13.4f, 13.4f, 13.1f, 13.1f }),
            new ZoomSweepRow("drift slope/slope", "tf-6e8t3.10", new[] { 25.3f, 25.3f, 15f, 15f, 16.2f, 16.2f }),
            new ZoomSweepRow("drift target/target", "tf-6e8t3.10", new[] { 36.2f, 36.2f, 22.8f, 22.8f, 24f, 24f }),
            new ZoomSweepRow("step target/target", "tf-6e8t3.10", new[] { 11.8f, 11.8f, 15.2f, 15.2f, 8.4f, 8.4f }),
            new ZoomSweepRow("drift kiawe/lawn", "tf-6e8t3.16", new[] { 37.5f, 37.5f, 32f, 32f, 40.9f, 40.9f }),
            new ZoomSweepRow("drift kiawe/road", "tf-6e8t3.16", new[] { 20.5f, 20.5f, 18.8f, 20.1f, 18.4f, 18.4f }),
            new ZoomSweepRow("drift kiawe/rock", "tf-6e8t3.16", new[] { 9.3f, 9.3f, 13.3f, 13.3f, 14.6f, 14.6f }),
            new ZoomSweepRow("drift kiawe/slope", "tf-6e8t3.16", new[] { 15.1f, 15.2f, 11.1f, 11.1f, 13.3f, 13.3f }),
            new ZoomSweepRow("drift kiawe/target", "tf-6e8t3.16", new[] { 7.7f, 7.7f, 24.2f, 24.2f, 28.1f, 28.1f }),
            new ZoomSweepRow("drift lawn/hillside", "tf-6e8t3.16", new[] { 10.5f, 10.5f, 7.9f, 7.9f, 11f, 11f }),
            new ZoomSweepRow("drift lawn/lawn", "tf-6e8t3.16", new[] { 54.1f, 54.1f, 37.2f, 37.2f, 36.4f, 36.4f }),
            new ZoomSweepRow("drift lawn/road", "tf-6e8t3.16", new[] { 21.2f, 21.2f, 8.4f, 8.4f, 19.6f, 19.6f }),
            new ZoomSweepRow("drift lawn/rock", "tf-6e8t3.16", new[] { 10.5f, 10.5f, 10.1f, 10.1f, 9.9f, 9.9f }),
            new ZoomSweepRow("drift lawn/slope", "tf-6e8t3.16", new[] { 9.6f, 9.6f, 10.8f, 10.8f, 15.6f, 15.6f }),
            new ZoomSweepRow("drift lawn/target", "tf-6e8t3.16", new[] { 7.7f, 7.7f, 18.4f, 18.4f, 24.9f, 24.9f }),
            new ZoomSweepRow("drift report/hillside", "tf-6e8t3.16", new[] { 12.6f, 12.6f, 12.1f, 12.1f, 13f, 13f }),
            new ZoomSweepRow("drift report/kiawe", "tf-6e8t3.16", new[] { 53.9f, 53.9f, 49.5f, 49.5f, 55.3f, 55.3f }),
            new ZoomSweepRow("drift report/lawn", "tf-6e8t3.16", new[] { 54.2f, 54.2f, 21f, 21f, 37.8f, 37.8f }),
            new ZoomSweepRow("drift report/road", "tf-6e8t3.16", new[] { 21.9f, 21.9f, 20f, 20f, 19.1f, 19.1f }),
            new ZoomSweepRow("drift report/rock", "tf-6e8t3.16", new[] { 9.2f, 9.2f, 8.6f, 8.6f, 8.7f, 8.7f }),
            new ZoomSweepRow("drift report/slope", "tf-6e8t3.16", new[] { 17.4f, 17.4f, 11.4f, 11.4f, 15f, 15f }),
            new ZoomSweepRow("drift road/lawn", "tf-6e8t3.16", new[] { 46.6f, 46.6f, 46.5f, 46.5f, 46.5f, 46.5f }),
            new ZoomSweepRow("drift road/rock", "tf-6e8t3.16", new[] { 9.7f, 9.7f, 7.5f, 7.5f, 9.6f, 9.6f }),
            new ZoomSweepRow("drift road/slope", "tf-6e8t3.16", new[] { 13.6f, 13.6f, 14f, 14f, 13.1f, 13.1f }),
            new ZoomSweepRow("drift rock/lawn", "tf-6e8t3.16", new[] { 74.7f, 74.7f, 55f, 55f, 69.9f, 69.9f }),
            new ZoomSweepRow("drift rock/road", "tf-6e8t3.16", new[] { 20.3f, 20.3f, 18.3f, 21.6f, 22.7f, 22.7f }),
            new ZoomSweepRow("drift rock/slope", "tf-6e8t3.16", new[] { 20.1f, 20.1f, 11.4f, 11.4f, 13.5f, 13.5f }),
            new ZoomSweepRow("drift rock/target", "tf-6e8t3.16", new[] { 8.7f, 8.7f, 7.9f, 7.9f, 6.7f, 6.7f }),
            new ZoomSweepRow("drift slope/road", "tf-6e8t3.16", new[] { 21f, 25.9f, 13.8f, 17.2f, 17.7f, 17.7f }),
            new ZoomSweepRow("drift slope/rock", "tf-6e8t3.16", new[] { 5.4f, 5.4f, 13.7f, 13.7f, 12.6f, 12.6f }),
            new ZoomSweepRow("drift slope/target", "tf-6e8t3.16", new[] { 12.5f, 12.5f, 8.7f, 8.7f, 9.8f, 9.8f }),
            new ZoomSweepRow("drift target/lawn", "tf-6e8t3.16", new[] { 34.9f, 34.9f, 28.7f, 28.7f, 30.2f, 30.2f }),
            new ZoomSweepRow("drift target/road", "tf-6e8t3.16", new[] { 24.4f, 24.4f, 24.2f, 24.2f, 23.4f, 23.4f }),
            new ZoomSweepRow("drift target/slope", "tf-6e8t3.16", new[] { 16.2f, 16.2f, 14f, 14f, 13.8f, 13.8f }),
            new ZoomSweepRow("step kiawe/kiawe", "tf-dfox2", new[] { 25.1f, 51.8f, 32.7f, 32.7f, 32.1f, 32.1f }),
            new ZoomSweepRow("step kiawe/lawn", "tf-6e8t3.16", new[] { 22.5f, 22.9f, 17.6f, 17.6f, 14.3f, 14.3f }),
            new ZoomSweepRow("step kiawe/road", "tf-6e8t3.16", new[] { 8.4f, 8.4f, 10.8f, 10.9f, 13.7f, 13.7f }),
            new ZoomSweepRow("step kiawe/slope", "tf-6e8t3.16", new[] { 10.2f, 10.2f, 7.7f, 7.7f, 4.6f, 4.6f }),
            new ZoomSweepRow("step lawn/kiawe", "tf-6e8t3.16", new[] { 72.7f, 74.9f, 11.2f, 11.2f, 7.5f, 7.5f }),
            new ZoomSweepRow("step lawn/lawn", "tf-6e8t3.16", new[] { 19.5f, 19.5f, 27.3f, 27.3f, 14.1f, 14.1f }),
            new ZoomSweepRow("step report/lawn", "tf-6e8t3.16", new[] { 36.2f, 36.2f, 10.7f, 10.7f, 23.1f, 23.1f }),
            new ZoomSweepRow("step road/lawn", "tf-6e8t3.16", new[] { 21.4f, 21.4f, 17f, 17f, 14.1f, 14.1f }),
            new ZoomSweepRow("step rock/lawn", "tf-6e8t3.16", new[] { 20.1f, 20.1f, 19.1f, 19.1f, 16.6f, 16.6f }),
            new ZoomSweepRow("step rock/slope", "tf-6e8t3.16", new[] { 10.3f, 10.3f, 7f, 7f, 5.3f, 5.3f }),
            new ZoomSweepRow("step slope/kiawe", "tf-dfox2", new[] { 27.1f, 56.5f, 29.6f, 29.6f, 28.3f, 28.3f }),
            new ZoomSweepRow("step slope/lawn", "tf-6e8t3.16", new[] { 27.3f, 27.3f, 10.6f, 10.6f, 23.1f, 23.1f }),
            new ZoomSweepRow("step slope/road", "tf-6e8t3.16", new[] { 9.8f, 9.8f, 6.4f, 6.4f, 7.9f, 7.9f }),
            new ZoomSweepRow("step target/kiawe", "tf-6e8t3.16", new[] { 6.9f, 6.9f, 10.2f, 10.2f, 7.3f, 7.3f }),
            new ZoomSweepRow("step target/lawn", "tf-6e8t3.16", new[] { 15.7f, 15.7f, 15f, 15f, 15.8f, 15.8f }),
            new ZoomSweepRow("step target/road", "tf-6e8t3.16", new[] { 10.7f, 10.7f, 14.6f, 14.6f, 10.3f, 10.3f }),
            new ZoomSweepRow("drift kiawe/hillside", "tf-6e8t3.12", new[] { 9.4f, 9.4f, 8.2f, 8.2f, 8.7f, 8.7f }),
            new ZoomSweepRow("drift kiawe/kiawe", "tf-6e8t3.12", new[] { 44.7f, 45f, 30.6f, 30.6f, 30.7f, 30.7f }),
            new ZoomSweepRow("drift lawn/kiawe", "tf-6e8t3.12", new[] { 44.5f, 44.8f, 54.5f, 54.5f, 55.3f, 55.3f }),
            new ZoomSweepRow("drift road/kiawe", "tf-6e8t3.12", new[] { 21.4f, 21.4f, 20.9f, 20.9f, 22f, 22f }),
            new ZoomSweepRow("drift road/road", "tf-6e8t3.12", new[] { 62.3f, 62.3f, 27.6f, 31.2f, 29.4f, 29.4f }),
            new ZoomSweepRow("drift rock/kiawe", "tf-6e8t3.12", new[] { 33.5f, 33.5f, 34.2f, 34.2f, 35.5f, 35.5f }),
            new ZoomSweepRow("drift slope/kiawe", "tf-6e8t3.12", new[] { 38.8f, 38.8f, 29.7f, 29.7f, 30.8f, 30.8f }),
            new ZoomSweepRow("drift slope/lawn", "tf-6e8t3.12", new[] { 71f, 71f, 38.6f, 38.6f, 66.4f, 66.4f }),
            new ZoomSweepRow("drift target/hillside", "tf-6e8t3.12", new[] { 10.3f, 10.3f, 6.8f, 6.8f, 10.9f, 10.9f }),
            new ZoomSweepRow("drift target/kiawe", "tf-6e8t3.12", new[] { 54.5f, 54.5f, 51f, 51f, 52.9f, 52.9f }),
            new ZoomSweepRow("step lawn/road", "tf-6e8t3.12", new[] { 8.4f, 8.4f, 5.6f, 5.6f, 12f, 12f }),
            new ZoomSweepRow("step report/road", "tf-6e8t3.12", new[] { 9.5f, 9.5f, 12.8f, 12.8f, 9.4f, 9.4f }),
            new ZoomSweepRow("step road/kiawe", "tf-6e8t3.12", new[] { 6.7f, 6.7f, 7.1f, 7.1f, 8.3f, 8.3f }),
            new ZoomSweepRow("step road/road", "tf-6e8t3.12", new[] { 21.2f, 51.5f, 29.2f, 31.6f, 29.7f, 29.7f }),
            new ZoomSweepRow("step rock/kiawe", "tf-6e8t3.12", new[] { 5.2f, 5.2f, 9f, 9f, 6.1f, 6.1f }),
            new ZoomSweepRow("step rock/road", "tf-6e8t3.12", new[] { 20.3f, 20.3f, 5.9f, 6.4f, 19.6f, 19.6f }),
            new ZoomSweepRow("kind grass", "tf-6e8t3.13", new[] { 45.6f, 45.6f, 39.4f, 39.4f, 40.3f, 40.3f }),
            new ZoomSweepRow("kind kiawe", "tf-6e8t3.13", new[] { 45f, 45f, 70.9f, 70.9f, 73.2f, 73.2f }),
            new ZoomSweepRow("kind outside", "tf-6e8t3.13", new[] { 73.2f, 73.2f, 72.4f, 72.4f, 72.8f, 72.8f }),
        };
    }
}
