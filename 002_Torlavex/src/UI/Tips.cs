/*
 * Holds the hover text for the game's controls. Fixed tips are string constants; tips that depend
 * on play are small static methods that splice caller-supplied names, counts and flags into a
 * fixed sentence and pick singular or plural words. The compost and chipper rate helpers turn a
 * per-unit gain in tenths and a per-unit time in milliseconds into a sentence about whole units,
 * using WholeUnits for the count and Every for the period, both formatted with the invariant
 * culture. Blocked maps the server's rejection codes, and some of its full messages, to short
 * hover words. Nothing here changes after the class is initialised, so every member can be called
 * in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torlavex.Play;

namespace Torlavex.UI
{
    /// <summary>What a control says when the pointer rests on it.</summary>
    public static class Tips
    {
        // ---- text that appears in more than one place ----

        public const string Tutorials = "Tutorials: short levels that teach the game";

        /// <summary>
        /// Constants take no arguments, so several controls can show the very same string; editing
        /// one changes the text on every control that uses it.
        /// </summary>
        public const string PouchSwap = "Swap rows";
        public const string SkillsOff = "Skills: not part of this world";
        public const string WelcomeLater = "Not now: ask again next time";

        /// <summary>
        /// The coach and "Stay here" tips come as separate constants for the backyard, Soldera and the
        /// orchard, so a wording change made to one is not carried over to the others.
        /// </summary>
        public const string CoachMenu = "Tutorial: hide tips, restart, leave";
        public const string CoachCard = "Back to this step's hexes";
        public const string CoachInfo = "Aunty's card for this step: read it again";
        public const string TutorialStay = "Stay here: keep playing in the backyard";
        public const string SolderaStay = "Stay here: keep playing in Soldera";
        public const string OrchardStay = "Stay here: keep restoring the orchard";
        /// <summary>
        /// Both row tips describe a toggle: the first press marks the hexes and a second press on
        /// the same row clears the marks.
        /// </summary>
        public const string TutorialGoalRow = "Mark the yard hexes that still need this · click again: clear";
        public const string OrchardZoneRow = "Mark this zone's hexes · select again to clear";
        public const string SiteBrand = "Zoom out to project overview";
        public const string SoundOn = "Sound on";
        public const string SoundOff = "Sound off";
        public const string Settings = "Settings";
        public const string Help = "Controls and help";
        public const string SeedBank = "Seed bank";
        public const string ResizeGrip = "Drag: resize panel · double-click: normal size";
        public const string DevBarEdge = "Drag: resize Dev bar · double-click: normal size";
        /// <summary>
        /// The text promises a sum in which each land hex adds 1 to 4 and a hex below 1 adds
        /// nothing, so hexes at 4, 2 and 0.5 would read 6; this class holds only the words, not the
        /// sum.
        /// </summary>
        public const string SoilQualityTrend = "Soil quality: all land hexes' quality added up, 1 to 4 each, 0 below 1 · open graph";
        public const string WeedPressureTrend = "Weed pressure: invasive seeds in every hex's soil · lower is better · open graph";
        /// <summary>
        /// The God Mode and locked texts are whole tips on their own and stand in place of the
        /// CompostBin and Chipper sentences built further down, which need a state and a rate.
        /// </summary>
        public const string CompostBinInGodMode = "Compost bin: not counted in God Mode";
        public const string CompostBinLocked = "Compost bin locked: learn Compost Heap in the Planting skills";
        public const string ChipperInGodMode = "Wood chipper: not counted in God Mode";
        public const string ChipperLocked = "Wood chipper locked: learn Wood Chipper in the Lumberjack skills";
        public const string ProjectTotals = "This project: its hexes, and the plants growing in them";
        public const string Tallies = "Totals across all projects";

        /// <summary>Every graph's range rows carry one pair: drag the strip, and whatever
        /// is held is what the graph covers; a double-click takes all of it at once.</summary>
        public const string GraphRangeOverview = "Drag: choose a time span · double-click: whole history";
        /// <summary>
        /// All four range tips end with the same double-click clause, so the gesture that restores
        /// the whole history reads identically on every part of the strip.
        /// </summary>
        public const string GraphRangeWindow = "Drag: move the time span · double-click: whole history";
        public const string GraphRangeStart = "Drag: change the start · double-click: whole history";
        public const string GraphRangeEnd = "Drag: change the end · double-click: whole history";

        // ---- Seeds ----

        public const string SoilBank = "Soil seed bank · weed pressure: invasive seeds · natives sprout, weeds outside tutorials";
        /// <summary>
        /// The empty pouch tip points the player to "All seeds", where a species is chosen for the
        /// pouch.
        /// </summary>
        public const string PouchEmpty = "Empty pouch · All seeds: choose a species";

        // ---- Land tools ----

        public const string Tend = "Tend (T): weed this hex";
        public const string TendBack = "Back (T): close Tend and return to the earlier view";
        public const string Deselect = "Deselect (Esc): clear selection, end brush";
        public const string DeletePending = "Delete fences (Del): not available yet";
        public const string FenceAround = "Fence around (F): selected hexes · Shift+F: fence line · keeps existing lines";
        public const string FenceAroundEmpty = "Fence around (F): select hexes to fence around them · Shift+F: fence line";
        public const string FenceLineOn = "Fencing: click each corner · “Done” or Esc: end";
        public const string FenceFromPost = "Fence (F): start fencing from this post";
        public const string FenceFromHex = "Fence (F): start fencing here, then click each corner";
        public const string FenceLine = "Fence (F): select a hex to start fencing";
        public const string Fertilize = "Fertilize (G): selected hexes · Shift+G: brush";
        /// <summary>
        /// The raze tips come in pairs: picked plants or the whole filter, each with a
        /// confirm-first wording and a "Now" wording for when Skip confirmation is on. Choosing
        /// between the pairs is left to the caller.
        /// </summary>
        public const string RazePicked = "Raze (R): picked plants, by filter · R again: confirm · Shift+R: now";
        public const string RazeFilter = "Raze (R): by raze filter · R again: confirm · Shift+R: now";
        public const string RazePickedNow = "Raze (R): picked plants by filter, at once (“Skip confirmation” is on)";
        public const string RazeFilterNow = "Raze (R): by raze filter, at once (“Skip confirmation” is on)";
        public const string RazeInvasive = "Raze (R): invasive plants, at once";
        public const string RazeSkipConfirmation = "Skip confirmation: “Raze” and R raze at once by the filter, as Shift+R";
        public const string CollectAll = "Collect all seeds: “Collect” takes every seed on a plant, not half";
        public const string CollectAllInFilter = "“Collect all seeds” in Collect filter";
        public const string Shoo = "Shoo (H): goats and cows in selection";
        public const string Move = "Move (M): planted tree · drag, then Confirm";
        public const string FollowHex = "Follow (F): goat or cow here · F again: next";
        public const string Follow = "Follow (F): click an animal first";
        public const string AddHexes = "Add hexes";
        public const string Brush = "Add hexes (B): click or drag to add or take out hexes · Shift+B: 1, 7, 19 · Esc: end";
        public const string Delete = "Delete (Del): posts in selection and their lines · Shift+Del: mark lines";
        public const string FollowStop = "Stop following (Esc)";
        public const string RazeFilterGear = "Raze filter (right click on “Raze”)";
        public const string CollectFilterGear = "Collect filter (right click on “Collect”)";
        public const string FenceLineMark = "Fence line: start a fence at the selected hex (or hold “Fence”)";
        public const string FenceLineMarkDesk = "Fence line (Shift+F): start a fence at the selected hex";
        public const string FenceLineMarkSwitch = "The line mark on Fence's rim; the other ways into the fence line work either way";
        public const string MenuClose = "Close (Esc)";
        /// <summary>
        /// RazeYes lists its keys and RazeYesClick leaves them out, so the same confirmation can be
        /// shown with or without key hints.
        /// </summary>
        public const string RazeThisArmed = "Click again: raze · Esc: keep";
        public const string RazeCancel = "Cancel (Esc): keep everything, and the selection";
        public const string RazeYes = "Yes, Raze (R, Enter)";
        public const string RazeYesClick = "Yes, Raze";
        public const string RazeAll = "Everything (V): clear plants, grass, fertilizer, mapped plants, posts · buildings stay";
        /// <summary>The ask's button and the pouch's raze-everything hold, one sentence so they match.</summary>
        public const string RazeAllFirst = "Everything (R, Enter, V): clear plants, grass, fertilizer, mapped plants, posts";
        public const string RazeInfo = "Why these plants: the raze filter and Everything";
        public const string StopAllJobs = "Stop all actions";
        public const string StopJob = "Stop this action · later ones move up";
        /// <summary>
        /// The title is inserted as given, so it has to read well after "Travel to".
        /// </summary>
        public static string TutorialStart(string title) => "Travel to " + title + ": start or continue the tutorial";
        /// <summary>
        /// The count arrives already formatted as a string; nothing here adds thousands separators
        /// or picks "seed" or "seeds".
        /// </summary>
        public static string SeedsCarried(string count) => "Seeds carried: " + count;
        public const string StopJobChip = "Stop: cancel remaining items";
        public const string StopProgress = "Stop remaining work";
        /// <summary>
        /// Appends a fixed suffix to any label, so every trend chip gets the same "open graph"
        /// ending.
        /// </summary>
        public static string TrendGraph(string label) => label + ": open graph";
        public const string TieRibbon = "Tie a ribbon on this tree; a name and a colour are optional";
        public const string UntieRibbon = "Take the ribbon off this tree";
        /// <summary>
        /// A null next-level cost means the top level, and the tip then drops the "to level"
        /// clause. Whole always formats with the invariant culture, so level 3 with 123456 XP and a
        /// cost of 200000 reads "Level 3 · 123,456 of 200,000 XP to level 4" on every device.
        /// </summary>
        public static string PlayerLevel(int level, long xp, long? next) => next is long cost
            ? $"Level {level} · {Whole(xp)} of {Whole(cost)} XP to level {level + 1}"
            : $"Level {level} · {Whole(xp)} XP · the highest level";

        /// <summary>Thousands separators, so a six-digit balance reads at a glance.</summary>
        static string Whole(long value) => value.ToString("#,##0", CultureInfo.InvariantCulture);
        /// <summary>
        /// The ribbon tips name the optional tree name and the two ribbon looks the player can
        /// pick.
        /// </summary>
        public const string RibbonName = "A name for this tree, if wanted (Enter keeps it)";
        public const string RibbonCloth = "A cloth ribbon with a bow";
        public const string RibbonLei = "A lei of flowers";
        public const string GoToRibbon = "Select this tree and go to it";
        /// <summary>
        /// These debug tips list the fields shown when extra debug info is on, and name the
        /// shortcut that copies the hex ids.
        /// </summary>
        public const string DebugInfoButton = "Extra debug info: hex id, weed pressure, soil seeds, soil level, fertilizer, ground cover";
        public const string CopyHexIds = "Copy hex ids (⌘⇧C)";
        public const string DebugStripHex = "Seeds in soil: native species · Soil quality: 1 to 4, or its ground · Copy (⌘⇧C): hex id";
        public const string FollowPortrait = "Followed animal, live · stop: Stop Follow or Esc";
        public const string StatusShapes = "Circle: native · diamond: non-native · square: invasive";
        public const string StatusColorChoose = "Choose this status's colour";
        public const string SeedBankClearSlot = "Clear pouch: seeds to Other seeds";
        public const string SeedBankDiscard = "Discard";
        public const string SeedBankCancelProcessing = "Cancel processing";
        public const string GroundUnavailable = "Ground access unavailable";
        public const string GroundUnavailableView = "Ground access unavailable · click: view area";
        public const string ArrivalIntro = "Play the drive-in intro on the next visit";
        public const string LighterLoad = "Lighter load: lower graphics for this visit";

        /// <summary>
        /// Three cases, checked in order: a null amount means the resource is not in the game and
        /// every other argument is ignored; a null cap drops the "of" part, and with it the full
        /// flag; otherwise ", full" is added only when full is true. For example, ("Wood", "3",
        /// "10", false, "for fences") gives "Wood: 3 of 10 · for fences".
        /// </summary>
        public static string Resource(string name, string amount, string cap, bool full, string note) =>
            amount == null ? name + ": not in the game yet"
            : cap == null ? $"{name}: {amount} · {note}"
            : $"{name}: {amount} of {cap}" + (full ? ", full" : "") + $" · {note}";
        /// <summary>
        /// The God Mode wording replaces Resource's sentence for any resource, whatever its amount.
        /// </summary>
        public static string ResourceInGodMode(string name) => name + ": not counted in God Mode";
        /// <summary>
        /// Builds two lines joined by "\n". The first line gives the state and the rate from
        /// CompostRate. The second line offers to turn the bin on when it is off; when it is on, it
        /// offers to turn it off, with the waiting text in front if there is one.
        /// </summary>
        public static string CompostBin(bool on, string? waiting, long msPerUnit, long gainTenths) =>
            "Compost bin " + (on ? "on" : "off") + ": " + CompostRate(msPerUnit, gainTenths) + "\n"
            + (!on ? "Click: turn on" : waiting == null ? "Click: turn off" : waiting + " · click: turn off");
        /// <summary>
        /// Builds the same two lines as CompostBin, with the rate taken from ChipperRate instead of
        /// CompostRate.
        /// </summary>
        public static string Chipper(bool on, string? waiting, long msPerUnit, long woodTenths) =>
            "Wood chipper " + (on ? "on" : "off") + ": " + ChipperRate(msPerUnit, woodTenths) + "\n"
            + (!on ? "Click: turn on" : waiting == null ? "Click: turn off" : waiting + " · click: turn off");

        /// <summary>The rate in whole wood units. <paramref name="woodTenths"/> is the wood
        /// a whole unit chips, in tenths.</summary>
        public static string ChipperRate(long msPerUnit, long woodTenths)
        {
            // Zero or a negative value stops here, before WholeUnits and the division run.
            if (woodTenths <= 0) return "chips no wood";
            // Finds how many units it takes for the wood to come out whole. For example, 5 tenths
            // per unit gives 2 units.
            long per = WholeUnits(woodTenths);
            // The wood for that many units. With 5 tenths per unit, 2 × 5 / 10 gives 1, and the
            // division leaves no remainder because the unit count was chosen for that.
            long wood = per * woodTenths / 10;
            // Prints the wood amount first and the unit count second, followed by the period for
            // the whole batch. For example, 5 tenths and 15000 ms per unit give "1 wood → 2 green
            // waste every 30 s".
            return $"{wood.ToString("#,##0", RateCulture)} wood → {per.ToString("#,##0", RateCulture)} green waste " + Every(per * msPerUnit);
        }

        /// <summary>The rate in whole units: "10 green waste → 1 fertilizer every 30 s"
        /// instead of a fraction. <paramref name="gainTenths"/> is the fertilizer one whole
        /// unit makes, in tenths.</summary>
        public static string CompostRate(long msPerUnit, long gainTenths)
        {
            // A gain of zero or less returns early, before the rate is worked out or the time is
            // scaled.
            if (gainTenths <= 0) return "makes no fertilizer";
            long per = WholeUnits(gainTenths);                               // cheapest whole number of units
            // The gain of the whole batch comes out exact. For example, 15 tenths per unit gives a
            // batch of 2 units, and 2 × 15 / 10 is 3 fertilizer.
            long fert = per * gainTenths / 10;
            // The time is per unit, so the period is multiplied by the batch size. For example, 1
            // tenth and 3000 ms per unit give "10 green waste → 1 fertilizer every 30 s".
            return $"{per.ToString("#,##0", RateCulture)} green waste → {fert.ToString("#,##0", RateCulture)} fertilizer "
                + Every(per * msPerUnit);
        }

        // Grass makes a tenth of a unit, Weeds two-tenths, so the cheapest whole run is
        // 10 Grass or 5 Weeds; a unit with no fraction is its own whole number.
        static long WholeUnits(long tenths)
        {
            // Euclid's method: the pair is replaced with the divisor and the remainder until the
            // remainder reaches zero, and the last divisor is the greatest common divisor.
            static long Gcd(long a, long b) { while (b != 0) { (a, b) = (b, a % b); } return a; }
            // Ten divided by the greatest common divisor is the smallest count whose total tenths
            // make a whole number. For example, 2 gives 10/2 = 5, 4 gives 10/2 = 5 (since 5 × 4 =
            // 20 tenths), 10 gives 1, and 1 gives 10.
            return 10 / Gcd(tenths, 10);
        }

        /// <summary>Seconds below two minutes, minutes from there, to one decimal
        /// ("every 5 s", "every 2.5 min").</summary>
        static string Every(long ms)
        {
            // Zero or negative periods read "at once" instead of printing a zero or negative time.
            if (ms <= 0) return "at once";
            // The switch is at 120000 ms. So 90000 ms reads "every 90 s", and 150000 ms reads
            // "every 2.5 min". The "0.#" format drops a trailing ".0", so 120000 ms gives "every 2
            // min".
            return ms >= 120_000 ? $"every {(ms / 60000.0).ToString("0.#", RateCulture)} min"
                 : $"every {(ms / 1000.0).ToString("0.#", RateCulture)} s";
        }

        // Invariant, so a rate's decimal point is never a comma.
        static readonly CultureInfo RateCulture = CultureInfo.InvariantCulture;

        /// <summary>The count with "seed" or "seeds".</summary>
        static string SeedCount(int count) => $"{count} {(count == 1 ? "seed" : "seeds")}";

        /// <param name="unnamed">This pouch is an unlabelled tutorial project: the card adds
        /// the rename hint.</param>
        /// <param name="light">A second line about light, or null for none.</param>
        public static string PouchCard(string name, string status, int seeds, string key, bool unnamed = false, string? light = null) =>
            name + status + " · " + SeedCount(seeds) + " · " + key + ": plant · Shift+" + key + ": brush"
            + (unnamed ? " · " + GameText.TutorialNameHint : "")
            + (light == null ? "" : "\n" + light);

        /// <summary>
        /// This is the tool form of the planting tip, used while the brush is active. SeedCount
        /// picks singular or plural, so a count of 1 reads "1 seed".
        /// </summary>
        public static string PlantTool(string name, int seeds) => "Plant " + name + " (" + SeedCount(seeds) + "): click or drag · Esc: end";
        public static string PlantSelection(string name, int seeds, string key) => "Plant " + name + " (" + SeedCount(seeds) + ") · Shift+" + key + ": brush";
        /// <summary>
        /// Makes clear that unassigning empties the pouch slot but does not throw the species'
        /// seeds away.
        /// </summary>
        public static string Unassign(string name) => "Unassign: empty pouch · " + name + " seeds kept";
        public static string AssignPouch(string name) => "Assign " + name + " to this pouch";
        public static string PlantInfo(string name) => "About " + name + ": light, size and status";
        /// <summary>
        /// Turns any verb label into a brush-style tool tip with the same "click or drag" and Esc
        /// wording.
        /// </summary>
        public static string VerbAsTool(string label) => label + ": click or drag on land · Esc: end";
        /// <summary>The broken parts at a post: offered while its lines are selected.</summary>
        public static string FenceMend(int segments, bool aroundOpen) =>
            "Mend (F): " + BrokenSegments(segments) + " at this post" + (aroundOpen ? " · Shift+F: fence line" : "");
        /// <summary>
        /// Singular only for exactly 1; both 0 and 2 read as plural ("0 broken segments").
        /// </summary>
        internal static string BrokenSegments(int count) => $"{count} broken {(count == 1 ? "segment" : "segments")}";
        public static string ShooAnimal(string animal) => "Shoo (H): " + animal;
        public static string FollowAnimal(string animal) => "Follow (F): " + animal;
        /// <summary>
        /// The count arrives preformatted and is always followed by "lines", so no singular form is
        /// produced.
        /// </summary>
        public static string DeleteMarked(string count) => "Delete (Del): " + count + " marked lines, then post-less posts · Shift+Del: grow · Esc: end";
        /// <summary>
        /// The page numbers go in as given, and the bracket keys for paging are printed literally.
        /// </summary>
        public static string PlantPage(int page, int pages) => string.Format("Page {0} of {1} ([, ])", page, pages);
        public static string SelectAnimal(string name) => "Select " + name + ": “Shoo”, “Follow”";
        public static string Key(string key) => "Key: " + key;

        // ---- Jobs ----

        public static string JobShow(string label, int done, int total) => $"{label} {done}/{total} · click: show";
        public static string JobJoin(string label, int hexes) => $"{label} {hexes} · joins job";
        public static string JobShown(string label, int done, int total) => $"{label} {done}/{total} · shown";
        /// <summary>
        /// This is the armed state of the stop button: the count says how many items a second press
        /// would cancel.
        /// </summary>
        public static string StopArmed(int left) => $"× again: stop {left} left";

        /// <summary>
        /// A positive speed is put into three bands: 0.75 and above reads "3/4", 0.5 and above
        /// reads "half", and anything lower reads "1/4", so 0.6 reads "half". At zero or below, the
        /// time to death is rounded up to whole minutes with a minimum of 1, so 90000 ms gives
        /// (90000 + 59999) / 60000 = 2 min, and 0 ms still reads "1 min". With no time given, only
        /// "stopped" is shown.
        /// </summary>
        public static string Shade(double speed, long? dieInMs) => speed > 0
            ? "Shaded: grows at " + (speed >= 0.75 ? "3/4" : speed >= 0.5 ? "half" : "1/4") + " speed"
            : dieInMs is long die ? $"Too shady: stopped, dies in {Math.Max(1, (die + 59_999) / 60_000)} min" : "Too shady: stopped";
        /// <summary>
        /// The short forms split only on whether the plant still grows; they do not give a speed
        /// band.
        /// </summary>
        public static string ShadeShort(double speed) => speed > 0 ? "Shaded" : "Too shady";
        /// <summary>
        /// Uses the same three bands as Shade; at zero or below there is no death time, just the
        /// "stopped" wording.
        /// </summary>
        public static string Crowded(double speed) => speed > 0
            ? "Crowded: grows at " + (speed >= 0.75 ? "3/4" : speed >= 0.5 ? "half" : "1/4") + " speed"
            : "Crowded: stopped by trees of its own height";
        /// <summary>
        /// This is the short crowding form, used like ShadeShort when there is only room for a word
        /// or two.
        /// </summary>
        public static string CrowdedShort(double speed) => speed > 0 ? "Crowded" : "Crowded, stopped";
        /// <summary>Shade and crowding together, the worse one's words: shade's when it bites.</summary>
        public static string? Slowed(double shade, long? dieInMs, double crowd) =>
            shade < 1 && shade <= crowd ? Shade(shade, dieInMs) : crowd < 1 ? Crowded(crowd) : null;
        /// <summary>
        /// Uses the same choice as Slowed: shade wins when it is below 1 and no greater than
        /// crowding, so a tie of 0.5 and 0.5 shows shade. With shade at 0.8 and crowding at 0.4,
        /// crowding is shown. When both are 1 or more, the result is null and no tip is shown.
        /// </summary>
        public static string? SlowedShort(double shade, double crowd) =>
            shade < 1 && shade <= crowd ? ShadeShort(shade) : crowd < 1 ? CrowdedShort(crowd) : null;
        public static string RibbonColor(string color) => "Ribbon colour: " + color;
        /// <summary>
        /// The count comes in as text; the copy shortcut puts the ids on the clipboard one per
        /// line.
        /// </summary>
        public static string DebugStripHexes(string count) => count + " hexes · Copy (⌘⇧C): ids, one per line";

        /// <summary>
        /// Tells the player that the colour palette is kept on this device only.
        /// </summary>
        public static string Palette(string name) => name + ": panel, text and highlight colors · saved on this device";

        /// <summary>A project can have optional things on its card's More: intro, or reset.</summary>
        public static string ProjectMore(bool intro, bool startOver) =>
            intro && startOver ? "More: drive-in intro on or off, reset this world"
            : intro ? "More: drive-in intro on or off"
            : "More: reset this world";

        /// <summary>A tutorial's More: the intro switch, if it has one, and reset.</summary>
        public static string TutorialMore(bool intro) =>
            intro ? "More: drive-in intro on or off, reset this tutorial"
            : "More: reset this tutorial";

        /// <summary>A new build is on the device.</summary>
        public static string BuildReady(string kit) => "New build: " + kit + " · quit and reopen to start it";
        /// <summary>
        /// The dev bar tips follow, one per control or group, each naming what its group holds.
        /// </summary>
        public const string DebugMessages = "Debug messages: open or close the list";
        public const string DevBarMore = "More: build, debug messages, FPS, altitude, Diagnostics";
        public const string Fps = "Frames per second";
        public const string AltitudeOffSite = "Camera height above the ground";
        public const string HighlightAnimals = "Highlight animals: beams on goats, Bridge, chickens · view only";
        public const string GraphicsGroup = "Graphics: time of day, anti-aliasing, wind, test maps";
        public const string InterfaceGroup = "Interface: controls, debug info, panel sizes, pouch";
        public const string AnimalsGroup = "Animals: freeze, add goat, goat tuning";
        public const string SoundsGroup = "Sounds: play or stop each site clip";
        /// <summary>
        /// The music tips say which choices are kept for the session and which are saved on the
        /// device.
        /// </summary>
        public const string MusicGroup = "Music: on or off, what plays now, and play any track · picks last this session";
        public const string MusicSwitch = "Music: the same switch as in Settings · saved on this device";
        public const string MusicPrevious = "Previous track · after 3 s, this track from its start";
        public const string MusicPlayPause = "Play or pause the music · the Music switch stays as it is";
        public const string MusicNext = "Next track in the list";
        public const string MusicFollow = "On: the music follows the time of day, as in the game · picking a track turns it off";
        public const string MusicRow = "Play this track now";
        public const string ResetGroup = "Reset: clear and reset actions · each asks first";
        public const string ShotsGroup = "Shots: camera at each solved video shot";
        public const string PlayerGroup = "Player: Dev tree, XP, reset progression, load a config · own progression only";
        public const string TriggerEvent = "Play a wildlife event now at the view: Blackburn blues or the pueo sky dance";
        public const string FirstArrivalsAgain = "Forget which payoff birds and butterflies arrived on this site, so each flies in again";
        public const string GameplayGroup = "Gameplay: God Mode, Action speed ×10, gameplay configs · own progression only";
        /// <summary>
        /// Says that God Mode skips the skill tree but still counts XP.
        /// </summary>
        public const string GodMode = "God Mode: today's game, the skill tree ignored · XP still counts";
        public const string Drought = "Drought: dry land for this world and every player in it · off by default";
        public const string AddXp = "Add XP to earn skill points · test unlocks";
        public const string ResetProgression = "XP to 0, no bought skills, Dev tree off · asks first";
        public const string LoadGameplayConfig = "Upload a config exported from the admin page, then play under it";
        public const string ChooseGameplayConfig = "Play under this config";
        public const string GameplayConfigInForce = "The config in force";
        public const string PlantsGroup = "Plants: the tree tools, and the growth look of the selected plant with sliders to try it";
        public const string PlantSelectOne = "Select one plant: click its hex, or pick its row in the hex panel";
        public const string PlantOneHex = "Select one hex, then one plant in it";
        public const string PlantPickOne = "Several plants here: pick one in the field or in the hex panel";
        public const string PlantNoPlant = "No plant in this hex";
        public const string PlantNotDrawn = "This plant is not drawn yet";
        /// <summary>
        /// The look override tips all stress that the change stays on this device and never goes to
        /// the server.
        /// </summary>
        public const string LookSlider = "Override the look this plant draws · this device only, nothing goes to the server";
        public const string LookReset = "Back to the look the rules give this plant";
        public const string LookKeep = "Keep the override on the plant after it is deselected · until Reset";
        public const string GlintHere = "Plays the volunteer glint and chime on the selected plant, hex or the view's middle";
        public const string TreeSelectOne = "Select one tree: click it in the field or pick its row in the hex panel";
        public const string TreeOneHex = "Select one hex, then one tree in it";
        public const string TreePickOne = "Several trees here: pick one in the field or in the hex panel";
        public const string TreeNoTree = "No tree in this hex";
        public const string TreeMapped = "Map palms and map trees that are not invasive stay · map kiawe can die and fall";
        public const string TreeOffline = "Needs a connected world with Dev actions on";
        public const string TreeWaiting = "Waiting for the server's answer";
        /// <summary>
        /// Says that Decay Rate ×10 is world-wide and speeds up every stage after death, not only
        /// the fall.
        /// </summary>
        public const string DecayRate = "Decay Rate ×10: dead trees go bare, fall and decay 10× faster · whole world";
        public const string TreeKill = "Kill: leaves turn and drop over 3 min, then a bare snag until it falls";
        /// <summary>
        /// 18 s is the 3 min of TreeKill divided by the ×10 decay rate, so the two tips have to
        /// change together.
        /// </summary>
        public const string TreeKillFast = "Kill: leaves turn and drop over 18 s (Decay Rate ×10), then a bare snag until it falls";
        public const string TreeAlreadyDead = "Already dead · “Fell now” drops it at once";
        public const string TreeDown = "Already down · “Advance decay” ages the log, then takes the stump";
        public const string TreeFellPhysics = "Fell: the tree falls now";
        public const string TreeDecay = "Advance decay: the log ages one class · a class V log goes or leaves a stump";
        public const string TreeStanding = "Only a log decays · “Fell now” first";
        public const string PueoPerch = "Pueo perch now: the pueo flies to the tree nearest the view and sits 30 s";
        public const string PueoNoTree = "Needs a tree at least 3 m tall";
        public const string PueoLoading = "The wildlife is still loading";
        public const string FreezeGrowth = "Freeze growth: no plant grows · compare with the video · this world · off by default";
        public const string ShotLeave = "Normal camera (Esc)";
        public const string TestMapsOpen = "Test maps: worlds built for graphics checks";
        public const string GraphicsMapOpen = "Graphics test map: set scenes for graphics checks · built afresh on each open";
        public const string GraphicsMapLeave = "Leave map: back to the player's own world";
        public const string GraphicsMapClose = "Close: put this message away";
        public const string GraphicsMapFold = "Tests: show or hide the list";
        public const string GraphicsMapTest = "Camera to this test, with its hour, weather and month";
        public const string CharacterCreatorOpen = "Character creator: build a character · saved on this device";
        public const string RestSit = "Sit down here and look out";
        public const string RestStand = "Stand up (T, or hold a movement key)";
        /// <summary>
        /// When no species is assigned, AddSeedsEmpty stands in for this tip.
        /// </summary>
        public const string AddSeeds = "Add 5 dry seeds";
        public const string AddSeedsEmpty = "Assign a species first";
        public const string ClearWild = "Also wild grass slots · regrows outside tutorials";
        public const string ClearSoil = "Also the soil seed bank · else natives sprout, and weeds outside tutorials";
        public const string FreezeAnimals = "Freeze animals: goats, cows, Bridge, chickens · clocks pause · this world · off by default";
        public const string AddGoat = "Add goat: at an open border entrance";
        public const string GoatsMeals = "Meals of stored energy for a kid; a kid halves it · more: fewer births · all goats here";
        public const string GoatsStarve = "Time with an empty belly before starving · all goats here";
        /// <summary>
        /// The device settings tips each end with their default and "saved here", so the player
        /// knows the choice is not tied to the world.
        /// </summary>
        public const string ExtraDebugInfo = "Show Extra Debug Info: seed capacity, (i) strip, Copy (⌘⇧C) · off by default · saved here";
        public const string ActionSpeed = "Action speed ×10: new mass actions, 10 items/s · off by default · saved here";
        public const string Typeface = "Interface typeface: system fonts or one bundled font · system by default · saved here";
        public const string ClearButtons = "Clear buttons: see-through discs, pouch, strip · touch only · off by default · saved here";
        public const string SeeThroughMenus = "See-through menus: Decorations' green at half · touch only · off by default · saved here";
        public const string RealisticShoo = "Realistic Shoo: revolver, gunshot · animals only run · off by default · saved here";
        public const string PlainLoadingScreen = "Plain loading screen: animals on every load, no picture · off by default · saved here";
        public const string ResetPanelSizes = "Reset panel sizes: every panel and the Dev bar to normal size";
        /// <summary>
        /// Dropping the pouch to 5 species moves slots 6 to 10 into Other seeds, for every project.
        /// </summary>
        public const string PouchSize = "Pouch: 5 or 10 species, all projects · to 5: slots 6–10 to Other seeds";
        public const string ClearPlants = "Clear plants: player and wild, playable area · asks first · buildings, fences, seeds stay";
        public const string ClearFences = "Clear fences: player fences, playable area · asks first · buildings, plants, seeds stay";
        public const string ResetMap = "Reset map: start state, pending changes cancelled · asks first";
        public const string ClearStoredSeeds = "Clear stored seeds: regional bank · asks first · server keeps a backup";
        public const string DatafileLoadUnavailable = "Load: not on this server · save only";
        public const string ResetNewPlayer = "Reset new-player state: first-time hints and intros return; the tutorials restart";
        public const string ClearHistory = "Clear graph history: project or regional bank · asks first · server keeps a backup";
        /// <summary>
        /// Names the hour setting and its "-hour H" start option; FreezeCycle below says whether
        /// that hour holds or the clock runs on from it.
        /// </summary>
        public const string TimeOfDay = "Hour of sun, sky, shadows · start: -hour H";
        public const string FreezeCycle = "On: hold this hour · off: clock runs on from it";
        public const string GraphicsRestore = "World's hour, weather, month · TAA default · wind follows weather";
        public const string WeatherWorld = "The world's weather for today";
        public const string WeatherClear = "No clouds at all, so the sun shows · this computer only";
        public const string WeatherSunny = "A dry day with the site's usual clouds · this computer only";
        public const string WeatherCloudy = "A cloudy day, sun mostly blocked · this computer only";
        public const string WeatherRain = "A shower now, wet ground, a rainbow if the sun is low · this computer only";
        public const string MonthWorld = "The world's month";
        public const string MonthChoice = "This month's sun, stars and weather · this computer only";
        /// <summary>
        /// The graphics tips say which overrides are local to this computer and what the default
        /// is.
        /// </summary>
        public const string Taa = "Temporal anti-aliasing: smooth edges and plant fades · off: SMAA · default: on in a window";
        public const string WindFollows = "Wind follows weather · off: hold the level below · no GPU cost";
        public const string WindLevel = "Wind now: 0 still, 1 trade wind, 2.5 gale · moving it pins the wind";
        /// <summary>
        /// These two are lowercase fragments with no label of their own.
        /// </summary>
        public const string RestartOnly = "restart only";
        public const string NextSiteLoad = "shows on next site load";
        public const string GiveFeedback = "Feedback and bug reports";
        public const string CaptureMenu = "Screenshots and videos";
        public const string HideUi = "Hide panels";
        /// <summary>
        /// The capture tips name the Shift variant and the recording limit.
        /// </summary>
        public const string Screenshot = "Screenshot (Shift: area)";
        public const string Record = "Record (Shift: area): max 2 min";
        public const string CaptureFiles = "Open captures folder";
        public const string SendScreenshot = "Send screenshot: the game, its build, place and log to the team (⌘⇧P)";
        public const string RecordClip = "Record clip: up to 30 s of the game, then send it to the team (⌘⇧R)";
        public const string ClipChip = "Stop the clip and send it (⌘⇧R)";
        public const string ReportClose = "Close without sending (Esc)";
        public const string FeedbackClose = "Close: draft kept";
        public const string IncludeImages = "Include images and videos";
        public const string RemoveAttachment = "Remove";
        /// <summary>
        /// Names the keys that confirm or undo a tree move while it is being dragged.
        /// </summary>
        public const string MovePointer = "Move: drag the tree · Enter: confirm · Esc: put back";

        /// <summary>The camera's height above sea level, in whole metres.</summary>
        public static string Altitude(int aboveSea) =>
            $"Camera height above the ground · {aboveSea:N0} m above sea level";

        // ---- Character creator (dev/test) ----

        /// <summary>Offered but not drawn on the body yet.</summary>
        public static string CharacterStyleNotOnBody(string style) =>
            style + ": not made for this body yet";

        /// <summary>The kinds that have no options to offer yet.</summary>
        public static string CharacterStyleLater(string style) => style + ": next slice";

        /// <summary>The bounds in knob terms, for a pick that did not fit.</summary>
        public static string CharacterPick(string across, string down) => across + " · " + down;
        /// <summary>
        /// Prefixes the axis name as given with "middle".
        /// </summary>
        public static string CharacterMiddle(string axis) => "middle " + axis;

        /// <summary>"Reset: start again from Backyard".</summary>
        public static string ResetToMap(string label) => "Reset: start again from " + label;

        /// <summary>The plan's own button names its foundation: "Start this project from Backyard".</summary>
        public static string StartMap(string label) => "Start this project from " + label;
        /// <summary>
        /// The meal count and seconds are printed as plain integers, with no thousands separators.
        /// </summary>
        public static string GoatsReset(int meals, int seconds) =>
            $"Reset: {meals} meals, {seconds} s · all goats here";
        public static string LaunchArgument(string argument) => "launch: " + argument;
        /// <summary>
        /// Both amounts come in as text, so the caller chooses how they are formatted.
        /// </summary>
        public static string FenceNeedsWood(string need, string have) => "Needs " + need + " wood, " + have + " held";
        public static string FenceCannot(string problem) => "Cannot build: " + problem;
        /// <summary>
        /// Each noun is singular only for a count of 1, and the wood clause is left out when wood
        /// is null. For example, (2, 1, "4") gives "Click: 2 lines to here, 1 new post, 4 wood".
        /// </summary>
        public static string FenceBuild(int lines, int posts, string? wood = null) =>
            $"Click: {lines} {(lines == 1 ? "line" : "lines")} to here, {posts} new {(posts == 1 ? "post" : "posts")}{(wood == null ? "" : ", " + wood + " wood")}";
        /// <summary>
        /// Uses the same counts and wood clause as FenceBuild, but asks for a second tap instead of
        /// a click.
        /// </summary>
        public static string FenceTapAgain(int lines, int posts, string? wood = null) =>
            $"{lines} {(lines == 1 ? "line" : "lines")}, {posts} new {(posts == 1 ? "post" : "posts")}{(wood == null ? "" : ", " + wood + " wood")} · tap again to build";
        /// <summary>
        /// Turns any verb into a pointer hint with the same "click or drag" ending.
        /// </summary>
        public static string ToolPointer(string verb) => verb + ": click or drag";
        public const string HintWall = "Click to set points or drag to draw, then press Enter to build";
        public const string HintWallTouch = "Tap to set points, then tap Done to build";
        /// <summary>
        /// The camera hints come in mouse and trackpad forms; the trackpad form takes its modifier
        /// keys as arguments, so the key names are chosen by the caller.
        /// </summary>
        public const string HintCamera = "Scroll: zoom · W A S D: move · right or middle drag: turn · left drag: select";
        public const string HintControlsTrackpad = "Trackpad controls on · change in Settings";
        public const string HintControlsMouse = "Mouse controls on · change in Settings";
        public static string HintCameraTrackpad(string zoomKey, string orbitKey) =>
            $"Two-finger slide: move or look · {zoomKey} + slide: zoom · {orbitKey} + slide: turn · drag: select";
        /// <summary>
        /// Strips a trailing seed word first, so "Koa seeds" gives "No Koa seeds left" and not "No
        /// Koa seeds seeds left".
        /// </summary>
        public static string NoSpeciesSeeds(string species) => "No " + WithoutTrailingSeedWord(species) + " seeds left";
        public static string RazeGives(string gain) => "Gives " + gain;

        /// <summary>What an order costs and what is held: "Cost: 1 wood · held: 3".</summary>
        public static string Cost(string need, string have, string material, bool shortOf,
            string? each = null, string? unit = null) =>
            $"Cost: {need} {material}" + (each == null ? "" : $" · {each} per {unit}")
            + $" · held: {have}" + (shortOf ? " · does the part it pays for" : "");
        /// <summary>
        /// The match ignores case and needs the leading space, so "Koa Seeds" becomes "Koa", "Koa
        /// seed" becomes "Koa", and a name that is just "seeds" stays as it is. The range operator
        /// cuts off exactly the length of the matched ending.
        /// </summary>
        public static string WithoutTrailingSeedWord(string species) =>
            species.EndsWith(" seeds", StringComparison.OrdinalIgnoreCase) ? species[..^" seeds".Length]
            : species.EndsWith(" seed", StringComparison.OrdinalIgnoreCase) ? species[..^" seed".Length]
            : species;
        /// <summary>
        /// The height tips say which height is shown: the height at the size cap, or a catalog
        /// estimate, never the current or measured growth.
        /// </summary>
        public static string HeightAtCap(int cap) => $"Height at size cap {cap}, this tree's scale · not current growth";
        public static string HeightUnavailable(int cap) => $"Adult height at size cap {cap}: after model heights load";
        public const string HeightCatalog = "Catalog adult-height estimate · not current or measured height";
        public const string DecorHeight = "Height (H): raise or lower · orchid up its tree · spotlight tilt · ] and [ step";
        /// <summary>
        /// The fence and brush hints that follow are short prompts for each step of fencing and
        /// selection.
        /// </summary>
        public const string FenceStart = "Fence line: click the start";
        public const string FenceNext = "Fence: click the next corner · F or Esc: done";
        public const string FenceSelectHex = "Select a hex to start fencing";
        public const string FenceSelectOne = "Select a single hex to start fencing";
        public const string FenceSelectHexes = "Select hexes to fence around";
        public const string FenceAim = "Tap a hex to aim the fence";
        public const string BrushAdd = "Add hexes: click or drag to add";
        public const string BrushRemove = "Add hexes: click or drag to take out";
        public const string AddPointer = "Shift-click: select or deselect more";
        public const string RemovePointer = "Option-click: deselect";
        public const string DoneKeys = "Esc, Enter, right click, or the last corner";
        public const string TreeInTheWay = "Tree in the way";
        public const string BuildingInTheWay = "Building in the way";

        /// <summary>
        /// Two kinds of key share the table: the short codes, and a few full server messages keyed
        /// by their exact text. A Dictionary built without a comparer matches keys exactly,
        /// including case, so a message that differs by one character finds no entry. Keys must be
        /// unique, or building the table throws when the class is first used.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Blocked = new Dictionary<string, string>
        {
            // The backend's codes, worded short for a hover.
            ["fence-post"] = "Fence post here",
            ["area-locked"] = "Not open yet",
            ["infrastructure"] = "Building here",
            ["not-plantable"] = "Not for planting",
            ["road"] = "Road, path, wall or lot",
            ["occupied"] = "Ground cover slots full · raze grass to free one",
            ["dead-tree"] = "Dead tree here",
            ["fallen-log"] = "Fallen log here",
            ["no-trunk-space"] = "No room for the stem",
            ["tree-center-occupied"] = "Tree at the center",
            ["no-seeds"] = "No seeds left",
            ["pouch-full"] = "Pouch full",
            ["invalid-placement"] = "Plant it again",
            ["duplicate-target"] = "Hex chosen twice",
            ["unknown-species"] = "Choose a species first",
            ["plant-required"] = "Nothing planted",
            ["already-fertilized"] = "Already fertilized",
            ["fence-route-too-long"] = "Too far for one fence line",
            // The backend's own messages, keyed by their text.
            ["A tree blocks this fence route. Raze it first, or choose another route."] = "Tree in the way",
            ["A mapped structure or existing tree blocks this fence route."] = "Building or tree in the way",
            ["The fence route leaves the play area."] = "Fence leaves the site",
            ["No straight hex route is available. Choose a nearer endpoint."] = "No straight fence route",
        };
    }
}
