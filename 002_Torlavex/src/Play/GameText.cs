/*
 * Supplies every player-facing string of the play screen as constants, lookup tables and small
 * formatting functions that pick a variant from game state. Most methods follow one pattern: a
 * tutorial or tool id plus a step key selects an entry from a private dictionary, and a touch flag
 * chooses tap or click wording. The soldera and orchard hint methods read snapshot structs
 * (SolderaSituation, OrchardSituation) that the caller fills in. They run ordered checks and fall
 * through to a per-tutorial default line. Refusal codes go through ShortProblem or Problem, which
 * try touch-only text, then the known table, then pattern rules. Card text passes through
 * KeepEndTogether so the last words of a line stay together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    /// <summary>Wording for the play screen: tutorial lines, error messages, and species
    /// information.</summary>
    public static class GameText
    {
        /// <summary>The way back to the player's own skill points.</summary>
        public const string BackToMySkills = "Back to my own skills";
        /// <summary>The word for the dry weather type.</summary>
        public const string WeatherSunny = "sunny";
        /// <summary>The word for the bright weather type.</summary>
        public const string WeatherClear = "clear";
        /// <summary>The grey weather type.</summary>
        public const string WeatherCloudy = "cloudy";
        /// <summary>Rain falls today.</summary>
        public const string WeatherRainToday = "rain today";
        /// <summary>Rain comes tomorrow.</summary>
        public const string WeatherRainTomorrow = "rain likely tomorrow";

        /// <summary>Added to the backyard's last card when decorations are open in the app.</summary>
        private const string YardDecorateSentence = " \u201CDecorations\u201D are open now too, so go"
            + " ahead and decorate your backyard with lights.";

        /// <summary>"Month: about 6 rain days and 8 cloudy days a month here".</summary>
        public static string MonthHover(string month, int rainDays, int cloudyDays)
        {
            // Builds the hover text from two counts, each passed through Count so that exactly one
            // reads in the singular. For example ("May", 1, 8) gives "May: about 1 rain day and 8
            // cloudy days a month here". The month name is used as given, with no casing or
            // trimming.
            return month + ": about " + Count(rainDays, "rain day")
                + " and " + Count(cloudyDays, "cloudy day") + " a month here";
        }
        /// <summary>
        /// Shared by MonthHover and SeedsSecond to attach a count to a noun.
        /// </summary>
        private static string Count(int n, string noun)
        {
            // Only exactly 1 takes the singular, and 0 and every other value add a plain "s", so 0
            // gives "0 seeds". The noun must therefore be one whose plural is formed with a final
            // "s", as every noun passed in this class is.
            return n == 1 ? "1 " + noun : n + " " + noun + "s";
        }
        /// <summary>The help dialog's "Replay view gestures" button.</summary>
        public const string HelpReplayGesturesTitle = "Replay view gestures";
        /// <summary>The button that skips the gesture intro.</summary>
        public const string GestureIntroSkip = "Skip";
        /// <summary>The five lines the gesture intro cycles through, one gesture each.</summary>
        public static readonly string[] GestureIntroLines = new string[]
        {
            "Drag with one finger to move",
            "Pinch or widen with two fingers to zoom",
            "Twist with two fingers to turn",
            "Slide here to rise or sink",
            "Slide here to tilt up or down",
        };

        /// <summary>The plant-sizes tour, split into its two cards.</summary>
        public const string SizesCardId = "sizes";
        /// <summary>
        /// An id string beside SizesCardId. No table in this class is keyed by it, and the seeds
        /// wording itself is built by SeedsTitle, SeedsFirst and SeedsSecond.
        /// </summary>
        public const string SeedsCardId = "seeds";
        /// <summary>
        /// Title for the plant-sizes cards. The first body follows, and the second body comes from
        /// SizesSecond, which varies with the input mode.
        /// </summary>
        public const string SizesTitle = "Plant sizes";
        /// <summary>
        /// One text for both mouse and touch because it names no input. The Size 1, 3 and 5 it
        /// quotes are plain text here, so a change to those figures has to be copied into this
        /// sentence by hand.
        /// </summary>
        public const string SizesFirst = "A seedling starts out at Size 1. Over time, a plant"
            + " will grow to a max of Size 5, based on the quality of the soil, shade, and"
            + " other factors. At Size 3, a plant will start making seeds that you can collect.";

        /// <summary>
        /// Key of the collect-all entry in ToolCards, so ToolCard("collect-all", ...) returns that
        /// card even though the id is not listed in ToolCardIds.
        /// </summary>
        public const string CollectAllCardId = "collect-all";
        /// <summary>
        /// Kept in one private constant because the ToolCards entry uses it as both the mouse and
        /// the touch body, since it names no click or tap.
        /// </summary>
        private const string CollectAllCardText = "When collecting seeds, it's best not to take"
            + " all the seeds on a plant at once. That's because we want to leave some to help"
            + " the plants seed new baby plants on their own. So when we collect, we try not to"
            + " take more than half of the seeds available. But it's up to you!";

        /// <summary>
        /// Turns one body into a (title, mouse, touch) triple with identical mouse and touch text.
        /// It is used for orchard cards whose wording names no input, and TeachCard then returns
        /// the same body whatever its touch argument.
        /// </summary>
        private static (string, string, string) Both(string title, string body) => (title, body, body);

        /// <summary>A tutorial step's one-time card: title and body, or null when the step
        /// has none.</summary>
        public static (string, string)? TeachCard(string tutorialId, string stepId, bool touch = false)
        {
            // The backyard table holds (title, body) pairs with no touch variant, so touch is
            // ignored on this path. A null step becomes an empty key because
            // Dictionary.TryGetValue throws ArgumentNullException on a null key, and the empty key
            // matches none of the keys listed in the tables.
            if (tutorialId == "backyard" && TeachCards.TryGetValue(stepId ?? "", out var card))
            {
                // Only the "yard" card can grow: when SiteController.DecorateInApp is true,
                // YardDecorateSentence is appended, and its leading space joins it to the body.
                // The title is left as it is, and every other backyard step returns the stored
                // pair unchanged.
                return stepId == "yard" && SiteController.DecorateInApp
                    ? (card.Item1, card.Item2 + YardDecorateSentence)
                    : card;
            }
            // The soldera and orchard tables store the mouse body in Item2 and the touch body in
            // Item3, and touch picks between them. Steps missing from a table fall through to the
            // final null instead of borrowing another tutorial's card.
            if (tutorialId == "soldera" && SolderaTeachCards.TryGetValue(stepId ?? "", out var soldera))
                return (soldera.Item1, touch ? soldera.Item3 : soldera.Item2);
            if (tutorialId == "orchard" && OrchardTeachCards.TryGetValue(stepId ?? "", out var orchard))
                return (orchard.Item1, touch ? orchard.Item3 : orchard.Item2);
            // Any other tutorial id, a null id, or a step without a card ends here, and the null
            // means no card for this step.
            return null;
        }

        /// <summary>The second card, after the viewer has seen the box they just planted in.</summary>
        public static string SizesSecond(bool touch)
        {
            // The touch wording sends the player to the Hex Info button, while the mouse wording
            // points at the hex box along the bottom of the screen. Both end by referring to the
            // planting just made.
            return touch
                ? "To see the size of plants in a hex you've selected, tap on Hex Info - try it"
                    + " now to see what you just planted!"
                : "To see the size of plants in a hex you've selected, look at its box at the"
                    + " bottom of the screen - there's what you just planted!";
        }
        /// <summary>The title of the seeds card.</summary>
        public static string SeedsTitle(int seeds)
        {
            // Only a count of exactly 1 gets the singular title; 0 and larger counts all read
            // "seeds".
            return seeds == 1 ? "Our first seed!" : "Our first seeds!";
        }
        /// <summary>The first card of seed gathering.</summary>
        public static string SeedsFirst(int seeds, bool touch, bool selected)
        {
            // The verb, the singular or plural sentence and the pronoun are chosen first and
            // reused by each branch below.
            string tap = touch ? "Tap" : "Click";
            string title = seeds == 1 ? "Our plant has made its first seed!"
                : "Our plant has made its first seeds!";
            string them = seeds == 1 ? "it" : "them";
            // Only the touch wording depends on selected: with the hex already selected it names
            // Hex Info alone, otherwise it names the hex and then Hex Info. For example seeds 2,
            // touch true, selected false gives "Our plant has made its first seeds! Tap its hex,
            // then Hex Info, to see them."
            if (touch)
            {
                return selected
                    ? title + " " + tap + " on Hex Info to see " + them + "."
                    : title + " " + tap + " its hex, then Hex Info, to see " + them + ".";
            }
            // The mouse path always says to click the hex, because selected plays no part here.
            return title + " " + tap + " its hex to see " + them + ".";
        }
        /// <summary>The second card of seed gathering.</summary>
        public static string SeedsSecond(int seeds, bool touch)
        {
            string tap = touch ? "Tap" : "Click";
            // The count goes through Count, so seeds 3 with touch gives "See how your plant has 3
            // seeds now? Tap “Collect” to collect seeds from that plant.", and seeds 1 reads "1
            // seed".
            return "See how your plant has " + Count(seeds, "seed") + " now? "
                + tap + " \u201CCollect\u201D to collect seeds from that plant.";
        }

        /// <summary>One action's one-time card, or null when the action has none. The mend
        /// card names the wood a broken segment takes, when that is known.</summary>
        public static (string, string)? ToolCard(
            string id, bool touch, long? mendWoodTenths = null)
        {
            // A null id returns before the lookup, since TryGetValue would throw on a null key.
            // Ids not in ToolCards also return null.
            if (id == null || !ToolCards.TryGetValue(id, out var card)) return null;
            string body = touch ? card.touch : card.body;
            // Only the mend card is rewritten, and only when a wood amount is given. The rewrite
            // is a plain text replacement of the sentence "Each broken segment takes 3 wood." that
            // both mend bodies contain. If that sentence is reworded in ToolCards, Replace finds
            // nothing and the stored figure of 3 stays in the text.
            if (id == "mend" && mendWoodTenths is { } tenths)
            {
                // Whole amounts are printed here with the invariant culture, so 30 gives "3".
                // Other amounts, such as 25, are formatted by Materials.Tenths instead.
                string wood = tenths % 10 == 0
                    ? (tenths / 10).ToString(CultureInfo.InvariantCulture)
                    : Materials.Tenths(tenths);
                // A positive amount swaps the figure into the sentence. Zero or a negative amount
                // removes the sentence together with the space before it, so the body ends after
                // "to mend it."
                body = tenths > 0
                    ? body.Replace("Each broken segment takes 3 wood.",
                        "Each broken segment takes " + wood + " wood.")
                    : body.Replace(" Each broken segment takes 3 wood.", "");
            }
            // Both title and body go through KeepEndTogether after any mend rewrite, so the
            // substituted wording also has its ending kept together.
            return (KeepEndTogether(card.title), KeepEndTogether(body));
        }

        /// <summary>Keeps a list of keys on one line.</summary>
        private static string Keys(string list) => list.Replace(' ', '\u00A0');

        /// <summary>Non-breaking spaces keep the last few words of a line together.</summary>
        public static string KeepEndTogether(string text)
        {
            // Null and empty text come back unchanged, so callers may pass either.
            if (string.IsNullOrEmpty(text)) return text;
            var chars = text.ToCharArray();
            // Walks backwards from the end and turns each ordinary space into U+00A0. It stops
            // after the first space that has at least CardTailLeast characters after it, and that
            // space is converted too. For "Plant a seed in each." (21 characters) the spaces at
            // index 15 and 12 have 5 and 8 characters after them and the one at index 7 has 13, so
            // all three become non-breaking. Index 0 is never changed. Newlines are not treated as
            // spaces, so the walk can carry on into an earlier paragraph.
            for (int i = chars.Length - 1; i > 0; i--)
            {
                if (chars[i] != ' ') continue;
                chars[i] = '\u00A0';
                // Counts the characters after index i. The check runs after the replacement, which
                // is why the space that meets the threshold is converted as well.
                if (chars.Length - i - 1 >= CardTailLeast) break;
            }
            return new string(chars);
        }

        /// <summary>At least this many characters stay together at the end of a card.</summary>
        private const int CardTailLeast = 10;

        /// <summary>
        /// Title of the backyard win card; like its body it is a plain constant with one text for
        /// both inputs.
        /// </summary>
        public const string TeachWinTitle = "You've started a forest!";
        /// <summary>
        /// Body of the backyard win card, written as one paragraph with no line breaks.
        /// </summary>
        public const string TeachWinBody = "Look at your yard! It was all wild grass and now it's"
            + " a young native forest. It will shade out its own weeds and grow its own seeds."
            + " Birds and butterflies will find it. Every restored forest starts like this: one"
            + " cleared patch and one seed. Now, new places are waiting for you, and you can"
            + " help reforest the Earth!";

        /// <summary>A non-breaking space.</summary>
        private const char NoBreak = '\u00A0';

        /// <summary>Said when the field opens up.</summary>
        public const string FieldOpenedLine = "Now we can restore the whole field,"
            + " out to the trees.";

        /// <summary>
        /// The backyard waiting and refusal hints are plain constants. Whatever decides which one
        /// to show is outside this class.
        /// </summary>
        public const string TutorialRazing = "Wait for the raze to finish.";

        public const string TutorialGrowWait = "Nothing to do now: just let things grow."
            + " Feel free to take a look around and enjoy the sights while we wait!";
        public const string TutorialPouchEmptyWait = "Wait for your plants to make seeds,"
            + " then collect them.";
        public const string TutorialSeedsWait = "Wait for the first seeds. Go ahead and"
            + " explore while you wait, or raze some more weeds to clear the land for more"
            + " plantings!";
        /// <summary>
        /// The same hint as TutorialSeedsWait except that it names right-drag and the Q and E keys
        /// for looking around. A wording change to one belongs in the other too.
        /// </summary>
        public const string TutorialSeedsWaitKeys = "Wait for the first seeds."
            + " Right-drag or press Q and E to look around while you wait, or raze some"
            + " more weeds to clear the land for more plantings!";

        public const string TutorialSelectGold = "Only gold hexes can be added now.";

        /// <summary>Said when someone tries to plant where the weeds are still standing.</summary>
        public const string TutorialWeeds = "Weeds slow plants down. Raze them first.";

        /// <summary>Said when someone razes a native plant.</summary>
        public const string TutorialNativeRazed = "Oops, that one was a good plant.";

        /// <summary>Said when a pouch is already full of a species.</summary>
        public const string TutorialPouchFull = "Your pouch is full of these seeds."
            + " Plant some to make room.";
        /// <summary>
        /// Differs from TutorialPouchFull in its remedy: finishing the backyard rather than
        /// planting some seeds.
        /// </summary>
        public const string TutorialOtherSeedsFull = "You can't carry more of these seeds yet."
            + " Finish your backyard to make room.";

        public const string TutorialOtherSeeds = "Good find! We'll keep these with your"
            + " other seeds.";

        public const string TutorialButterfly = "Look, a butterfly!";
        public const string TutorialBird = "Look, a bird!";
        public const string TutorialSprouted = "Look, a native seedling sprouted on its own!"
            + " The land is starting to help.";
        /// <summary>
        /// Fixed text naming Quick Planting. It takes no level or input mode, unlike
        /// SkillsAsideLevelUp.
        /// </summary>
        public const string SkillsAsidePage = "Quick Planting helps with the natives you're"
            + " planting now. You can pick another one too.";
        /// <summary>Skills that are not open yet.</summary>
        public const string SkillsBranchAfterTutorials = "Opens after the tutorials";
        public const string SkillsBranchComingLater = "Skills coming later";

        /// <summary>The Skills and Records section heading.</summary>
        public const string SkillsSuggested = "Suggested";

        public const string TutorialRefill = "Here, I found more of those seeds in my shed!";

        /// <summary>Shown while the tutorial restarts.</summary>
        public const string TutorialRestarting = "Starting the yard over…";

        /// <summary>And when it doesn't come back in time.</summary>
        public const string TutorialRestartTimedOut = "The yard didn't restart. Try again.";
        /// <summary>
        /// Describes what a restart resets to. TutorialRestarting and TutorialRestartTimedOut are
        /// the messages shown around the restart itself.
        /// </summary>
        public const string TutorialResetLine = "The tutorial starts again from its first step, with its starting seeds.";

        public const string TutorialSeedBank = "Save your extra seeds in the seed bank."
            + " You can plant them in other places too.";

        /// <summary>The backyard tutorial's line for a step.</summary>
        public static string TutorialLine(string step, bool seedsReady)
        {
            // The collect step has two texts: once seeds are ready this sentence replaces the
            // table's waiting line. seedsReady has no effect on any other step.
            if (step == "collect" && seedsReady) return "Your first plant has seeds! Collect them.";
            // The ?? "" keeps a null step away from the dictionary lookup, which would throw on a
            // null key. Unknown steps give an empty string rather than null.
            return TutorialLines.GetValueOrDefault(step ?? "", "");
        }

        /// <summary>
        /// 1 gives "1 hex". Every other count, including 0, gives digits in the invariant culture
        /// plus "hexes", such as "4 hexes".
        /// </summary>
        private static string Hexes(int count)
            => count == 1 ? "1 hex" : count.ToString(CultureInfo.InvariantCulture) + " hexes";

        /// <summary>
        /// A total of 0 returns null rather than a progress text. Otherwise both numbers use the
        /// invariant culture, so (2, 4) gives "Planted 2 of 4".
        /// </summary>
        public static string TutorialAreaProgress(int done, int total)
            => total == 0 ? null
                : "Planted " + done.ToString(CultureInfo.InvariantCulture) + " of "
                    + total.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Zero or negative seconds mean the seeds are ready. Otherwise the wait is rounded by
        /// Duration, so 42 seconds gives "First seeds in about 45 s".
        /// </summary>
        public static string TutorialSeedsIn(double seconds)
            => seconds <= 0 ? "Seeds ready!" : "First seeds in about " + Duration(seconds);

        /// <summary>
        /// Same shape as TutorialSeedsIn, for growth to Size 2; 130 seconds gives "Size 2 in about
        /// 3 min".
        /// </summary>
        public static string TutorialGrowIn(double seconds)
            => seconds <= 0 ? "Size 2!" : "Size 2 in about " + Duration(seconds);

        /// <summary>Under a minute, in steps of 5 seconds; otherwise in whole minutes.</summary>
        private static string Duration(double seconds)
        {
            // Below a minute the value rounds up to the next multiple of 5, with a floor of 5. So
            // 0.3 gives 5 s, 42 gives 45 s, and 57 gives 60 s, which is still shown in seconds.
            // From 60 seconds on it rounds up to whole minutes: 60 gives 1 min and 61 gives 2 min.
            if (seconds < 60)
                return Math.Max(5, (int)Math.Ceiling(seconds / 5) * 5)
                    .ToString(CultureInfo.InvariantCulture) + " s";
            // Because both branches round up, the shown wait for a positive input is never shorter
            // than the given seconds.
            return ((int)Math.Ceiling(seconds / 60)).ToString(CultureInfo.InvariantCulture) + " min";
        }

        /// <summary>
        /// Shorter form of TutorialAreaProgress: (3, 5) gives "3/5 planted", and a total of 0 again
        /// gives null.
        /// </summary>
        public static string TutorialAreaBarCount(int done, int total)
            => total == 0 ? null
                : done.ToString(CultureInfo.InvariantCulture) + "/"
                    + total.ToString(CultureInfo.InvariantCulture) + " planted";

        /// <summary>The backyard's hint for a step, or null where there is nothing to do: the
        /// running raze first, then its question, then what to select or press.</summary>
        public static string TutorialDo(string step, TutorialSituation now, bool touch)
        {
            string tap = touch ? "Tap" : "Click";
            if ((step == "raze" || step == "area") && now.RazeAsking) return tap + " \u201CYes, Raze\u201D.";
            switch (step)
            {
                case "select":
                    return now.TargetSelected ? null : tap + " the gold hex by the gate.";
                case "raze":
                    if (now.Razing) return TutorialRazing;
                    return now.TargetSelected ? tap + " \u201CRaze\u201D." : tap + " the gold hex by the gate.";
                case "plant":
                    return now.TargetSelected ? tap + " \u201CPlant\u201D." : tap + " the gold hex by the gate.";
                case "fertilize":
                    return now.TargetSelected ? tap + " \u201CFertilize\u201D." : tap + " your plant's hex.";
                case "grow":
                    return TutorialGrowWait;
                case "area":
                    // With weeds among the chosen hexes the hint is to raze them; with none, to plant.
                    if (now.AreaSelected == 0) return now.Razing ? TutorialRazing : tap + " the gold hexes to select them.";
                    return now.AreaWeeds ? tap + " \u201CRaze\u201D to clear " + Hexes(now.AreaSelected) + "."
                        : tap + " \u201CPlant\u201D to plant " + Hexes(now.AreaSelected) + ".";
                case "collect":
                    if (!now.SeedsReady) return touch ? TutorialSeedsWait : TutorialSeedsWaitKeys;
                    return now.TargetSelected ? tap + " \u201CCollect\u201D." : tap + " the plant with seeds.";
                case "yard":
                    if (now.PouchEmpty)
                        return !now.SeedsReady ? TutorialPouchEmptyWait
                            : now.TargetSelected ? tap + " \u201CCollect\u201D." : tap + " the plant with seeds.";
                    return now.YardWeeds ? tap + " \u201CRaze\u201D to clear the grass."
                        : now.YardBare ? tap + " \u201CPlant\u201D to plant the bare hexes."
                        : now.Yard.Met(TutorialGuide.YardGoal.Hexes) && now.Yard.Met(TutorialGuide.YardGoal.Species) ? null
                        : "Select yard hexes to clear and plant.";
            }
            return null;
        }

        /// <summary>The yard goal card's row for one goal.</summary>
        public static string TutorialGoalRow(TutorialGuide.YardGoal goal, TutorialGuide.YardCount yard) => goal switch
        {
            TutorialGuide.YardGoal.Invasive => "No invasive plants in the yard",
            TutorialGuide.YardGoal.Hexes => "A native plant (size " + yard.Stage + ") in every yard hex",
            _ => yard.SpeciesNeeded + " kinds of native plants or more",
        };

        /// <summary>The row's count, capped at its goal: hexes cleared of invasives, hexes with a
        /// grown native, native kinds.</summary>
        public static string TutorialGoalCount(TutorialGuide.YardGoal goal, TutorialGuide.YardCount yard) => goal switch
        {
            TutorialGuide.YardGoal.Invasive => (yard.Hexes - Math.Min(yard.Invasive, yard.Hexes)) + "/" + yard.Hexes,
            TutorialGuide.YardGoal.Hexes => Math.Min(yard.Natives, yard.Hexes) + "/" + yard.Hexes,
            _ => Math.Min(yard.Species, yard.SpeciesNeeded) + "/" + yard.SpeciesNeeded,
        };

        /// <summary>The folded coach's count at the yard step: (3 of 8) gives "3/8 hexes".</summary>
        public static string TutorialFoldedCount(TutorialGuide.YardCount yard)
            => Math.Min(yard.Natives, yard.Hexes).ToString(CultureInfo.InvariantCulture) + "/"
                + yard.Hexes.ToString(CultureInfo.InvariantCulture) + " hexes";

        /// <summary>The coach bar's count at the yard step: (3 of 8) gives "3/8 planted".</summary>
        public static string TutorialBarCount(TutorialGuide.YardCount yard)
            => TutorialAreaBarCount(Math.Min(yard.Natives, yard.Hexes), yard.Hexes) ?? "";

        /// <summary>The seed bank's title, with the region on the same or the next line.</summary>
        public static string SeedBankTitle(string regionName, bool twoLines = false)
            => string.IsNullOrEmpty(regionName) ? "Seed Bank"
                : twoLines ? "Seed Bank\n" + regionName
                : "Seed Bank • " + regionName;

        /// <summary>
        /// Returned by SolderaLine in the restore step when Economy, NeedWood and OldRails are all
        /// true.
        /// </summary>
        public const string SolderaOldFences = "Those old fences up by the north track are"
            + " past mending. Let's take them down and use the rails.";

        /// <summary>
        /// Returned by SolderaLine in the restore step when AsksSecondFence is true and no earlier
        /// restore check matched.
        /// </summary>
        public const string SolderaSecondFence = "The goats can still get into the second gold"
            + " patch. Let's fence it too!";

        /// <summary>
        /// SolderaLine returns this in both the fence and wood steps whenever GoatInside is set, ahead
        /// of any other line for those steps.
        /// </summary>
        public const string SolderaGoatInside = "Uh oh, a goat got inside the fence!"
            + " Let's shoo it out.";

        /// <summary>
        /// SolderaLine's line while Compost is OpenPatch; SolderaDo pairs it with SolderaOpenPatchDo.
        /// </summary>
        public const string SolderaOpenPatchLine = "I brought extra ʻIlima seeds."
            + " Let's plant a few just outside our fence too!";

        public const string SolderaOpenPatchDo = "Clear and plant the gold hexes outside the fence.";
        /// <summary>
        /// SolderaLine's grow-step line once PatchesCompared is true. Before that the grow step uses
        /// its table line.
        /// </summary>
        public const string SolderaPatchesCompare = "Inside our fence the plants are growing,"
            + " while the goats grazed the patch outside.";
        public const string SolderaKoloheTruck = "Kolohe, back in the car!";

        public const string SolderaWoodRefill = "Here's some wood from my car.";

        /// <summary>Shown while Soldera restarts, and its timeout.</summary>
        public const string SolderaRestarting = "Starting Soldera over…";

        public const string SolderaRestartTimedOut = "Soldera didn't restart. Try again.";

        public static string SolderaLine(string step, SolderaSituation now)
        {
            // Each case runs its checks in order and returns the first that holds, so a goat
            // inside the fence outranks eaten plants. A case that matches nothing breaks out to
            // the table lookup at the end. Steps without a case, such as arrive, goats and won, go
            // there directly.
            switch (step)
            {
                case "fence":
                    if (now.GoatInside) return SolderaGoatInside;
                    if (now.Eaten) return "Oh no, the goats ate our young plants! Let's fence"
                        + " them out before we plant again.";
                    break;
                case "wood":
                    if (now.GoatInside) return SolderaGoatInside;
                    if (now.WoodEnough) return "That's enough wood! Let's finish the fence.";
                    break;
                case "compost":
                    // Clippings, Composting and BinOff share one explanation line.
                    // SolderaCompost.Plant matches no check here and falls through to the compost
                    // table line.
                    if (now.Compost == SolderaCompost.Clippings
                        || now.Compost == SolderaCompost.Composting
                        || now.Compost == SolderaCompost.BinOff)
                        return "Fertilizer helps our plants grow faster. The compost"
                            + " bin makes it from green waste.";
                    if (now.Compost == SolderaCompost.OpenPatch) return SolderaOpenPatchLine;
                    if (now.Compost == SolderaCompost.Fertilize) return "The fertilizer is ready!";
                    break;
                case "restore":
                    // Checked in this order: plants safe under Economy, then a wood shortage with
                    // old rails to take down, then the second-fence request. Under Economy,
                    // AsksSecondFence is true only while PlantsSafe and NeedWood are both false.
                    if (now.Economy && now.PlantsSafe)
                        return "Our plants are safe now! Taking the fence down gives back its wood.";
                    if (now.Economy && now.NeedWood && now.OldRails) return SolderaOldFences;
                    if (now.AsksSecondFence) return SolderaSecondFence;
                    break;
                case "grow":
                    if (now.PatchesCompared) return SolderaPatchesCompare;
                    break;
            }
            // The three-argument TutorialLine with "soldera" reads SolderaLines. seedsReady is passed as
            // false because that path does not use it, and an unknown step gives "".
            return TutorialLine("soldera", step, false);
        }

        public static string SolderaDo(string step, SolderaSituation now)
        {
            // Returns the action hint for a step, or null where the step has nothing to do: goats,
            // and any step without a case.
            switch (step)
            {
                case "arrive":
                    return "Clear and plant the gold hexes.";
                case "goats":
                    return null;
                case "fence":
                case "wood":
                    // A goat inside outranks the fence lesson in both steps. The touch and mouse
                    // texts differ only in the verb.
                    if (now.GoatInside)
                        return now.Touch
                            ? "Tap the goat in the gold hex, then tap \u201CShoo\u201D."
                            : "Click the goat in the gold hex, then click \u201CShoo\u201D.";
                    // In the fence step the fence lesson always shows. In the wood step it shows
                    // once WoodEnough is set or the lesson has reached Stop; until then the hint
                    // is to raze the marked trees.
                    return step == "fence" || now.WoodEnough || now.Fence == FencePart.Stop
                        ? SolderaFenceDo(now) : "Raze the kiawe we marked.";
                case "compost":
                    // Without Economy, or once fertilizer is ready, the hint is always to
                    // fertilize. Otherwise Compost picks the text in this order: OpenPatch,
                    // Clippings with its progress, Composting with its progress, BinOff, and
                    // finally Plant, which reaches the last line. The progress numbers are
                    // formatted by Materials.Tenths.
                    return !now.Economy || now.Compost == SolderaCompost.Fertilize
                            ? "Fertilize a plant inside the fence."
                        : now.Compost == SolderaCompost.OpenPatch ? SolderaOpenPatchDo
                        : now.Compost == SolderaCompost.Clippings
                            ? "Raze grass for green waste: "
                                + Materials.Tenths(now.ClippingsHave) + " of "
                                + Materials.Tenths(now.ClippingsNeed) + " for one fertilizer."
                        : now.Compost == SolderaCompost.Composting
                            ? "The compost bin is making fertilizer: "
                                + Materials.Tenths(now.FertilizerHave) + " of "
                                + Materials.Tenths(now.FertilizerNeed) + "."
                        : now.Compost == SolderaCompost.BinOff
                            ? now.Touch
                                ? "Tap the play button after the green waste to turn the"
                                    + " compost bin on."
                                : "Click the play button after the green waste to turn the"
                                    + " compost bin on."
                        : "Clear and plant the gold hexes inside the fence.";
                case "restore":
                    // A fence lesson waiting for "Done" outranks every other restore hint.
                    if (now.Fence == FencePart.Stop) return SolderaFenceDo(now);
                    // Next come, in order: plants safe under Economy, which leads to the unfence
                    // steps; a wood shortage under Economy, where old rails are named before grown
                    // trees; a second fence, which leads to the fence lesson. Failing all of
                    // these, the hint is the step's goal.
                    return now.Economy && now.PlantsSafe
                        ? UnfenceDo(now.Unfence, now.Touch)
                        : now.Economy && now.NeedWood
                            ? (now.OldRails
                                ? "Need wood? Take the old fences down."
                                : "Need wood? Raze a grown tree. Size 4 and 5 trees give"
                                    + " the most.")
                        : now.AsksSecondFence ? SolderaFenceDo(now)
                        : "Grow a native plant in every gold hex.";
                case "grow":
                    // SafeStage is printed with the invariant culture, so for 3 the hint reads
                    // "Wait for a plant to reach size 3."
                    return "Wait for a plant to reach size "
                        + now.SafeStage.ToString(CultureInfo.InvariantCulture) + ".";
                case "won":
                    // The won step ignores the situation and always gives this line.
                    return "“Follow” is open now too.";
            }
            // Unknown or null steps reach here and give no hint.
            return null;
        }

        /// <summary>One part of the fence lesson: which button or hex to use next.</summary>
        public static string FenceDo(FencePart part, bool touch)
        {
            // Stop and Running have their own cases. The rest go through the chain under default,
            // where Finish, Press and the two legs are named. Every other value, which among the
            // listed members is only Select, asks for the pulsing hex.
            switch (part)
            {
                case FencePart.Stop:
                    return touch
                        ? "Tap \u201CDone\u201D to stop fencing."
                        : "Click \u201CDone\u201D to stop fencing.";
                case FencePart.Running:
                    return "The fence is going up.";
                default:
                    return part == FencePart.Finish ? "Finish the fence back at the first post."
                        : part == FencePart.Press
                            ? touch ? "Tap \u201CFence\u201D." : "Click \u201CFence\u201D."
                        : part == FencePart.Leg1 || part == FencePart.Leg2
                            ? touch
                                ? "Tap the next pulsing hex to see the fence."
                                : "Move to the next pulsing hex, then click it to build the"
                                    + " fence."
                        : touch ? "Tap the pulsing hex." : "Click the pulsing hex.";
            }
        }

        /// <summary>
        /// Lets SolderaDo pass the situation's fence part and input mode in one argument.
        /// </summary>
        private static string SolderaFenceDo(SolderaSituation now) => FenceDo(now.Fence, now.Touch);

        public static string UnfenceDo(SolderaUnfence part, bool touch)
        {
            // Hold has one wording for both inputs, while Delete and the default differ by input.
            // The default is reached by Select, which is also what a zero-filled SolderaUnfence
            // holds. With touch the player selects a single post; with a mouse they double-click
            // the whole fence.
            switch (part)
            {
                case SolderaUnfence.Hold:
                    return "Hold \u201CDelete\u201D to select the whole fence.";
                case SolderaUnfence.Delete:
                    return touch
                        ? "Tap \u201CDelete\u201D to take the fence down."
                        : "Click \u201CDelete\u201D to take the fence down.";
                case SolderaUnfence.Running:
                    return "The fence is coming down.";
                default:
                    return touch
                        ? "Tap a fence post to select it."
                        : "Double-click the fence to select all of it.";
            }
        }

        /// <summary>The goal list's row for a plant size.</summary>
        public static string SolderaGoalRow(int hexes, int stage)
            => "A native plant (size " + stage + ") in " + hexes + " gold hexes";
        /// <summary>A row counts hexes with a plant at least the goal's size.</summary>
        public static string SolderaGoalCount(int count, int hexes) => Math.Min(count, hexes) + "/" + hexes;

        public static string OrchardLine(string step, OrchardSituation now)
        {
            // Only the grass step has a state-dependent line: while GrassWaiting it replaces the
            // table line. Every other step reads OrchardLines through the three-argument
            // TutorialLine.
            return step == "grass" && now.GrassWaiting
                ? "Let's see how our cleared patch does."
                : TutorialLine("orchard", step, false);
        }

        public static string OrchardDo(string step, OrchardSituation now)
        {
            // RazeTree outranks the step, so a tree waiting to be razed gets this hint on every
            // orchard step.
            if (now.RazeTree) return now.Touch
                ? "Tap \u201CEverything\u201D to take the tree down."
                : "Click \u201CEverything\u201D to take the tree down.";
            switch (step)
            {
                case "arrive":
                    // Once no gold hexes remain, the arrive step has no hint and returns null.
                    return now.GoldLeft > 0 ? "Raze and plant the gold hexes." : null;
                case "goats":
                    return null;
                case "fence":
                    return FenceDo(now.Fence, now.Touch);
                case "wood":
                    // The wood step shows the fence lesson only once FenceLesson is set. Before
                    // that it points at the marked trees, while the fence step above always shows
                    // the lesson.
                    return now.FenceLesson ? FenceDo(now.Fence, now.Touch)
                        : "Raze the sick trees we marked.";
                case "shoo":
                    // With the goat already selected only the Shoo button is named; otherwise the
                    // hint also covers selecting the goat.
                    return now.GoatSelected
                        ? now.Touch ? "Tap \u201CShoo\u201D." : "Click \u201CShoo\u201D."
                        : now.Touch
                            ? "Tap the goat inside the fence, then tap \u201CShoo\u201D."
                            : "Click the goat inside the fence, then click \u201CShoo\u201D.";
                case "compare":
                    // While gold hexes remain the hint is to raze and plant. After that it is the
                    // wait for Size 3, built from the literal 3, which matches the "Size 3"
                    // written into the orchard cards.
                    return now.GoldLeft > 0 ? "Raze and plant the gold hexes."
                        : "Wait for a plant inside the fence to reach Size " + 3 + ".";
                case "unfence":
                    return UnfenceDo(now.Unfence, now.Touch);
                case "gap":
                    // Checked in order: a wood shortage, a fence already being drawn, and
                    // otherwise how to start the fence at one end of the gap. The touch wording
                    // says to tap the end hex twice, matching the preview-then-build tapping that
                    // the fence cards describe.
                    return now.NeedsWood ? "Raze sick macadamia trees for fence wood."
                        : now.Fencing
                            ? now.Touch
                                ? "Tap the last gold hex down the line, then tap it again to build."
                                : "Click the last gold hex down the line to build the fence."
                        : now.Touch
                            ? "Tap a gold hex at one end of the gap, then tap \u201CFence\u201D."
                            : "Click a gold hex at one end of the gap, then click \u201CFence\u201D.";
                case "map":
                    return now.Touch ? "Tap \u201CNext\u201D on Aunty's card."
                        : "Click \u201CNext\u201D on Aunty's card.";
                case "flags":
                    return "Open the map and place a flag at each corner of the longan zone.";
                case "clear":
                    return "Raze the trees between your flags, then the grass.";
                case "grass":
                    // While GrassWaiting is true there is no hint, and OrchardLine shows its
                    // waiting line instead. Afterwards the hint is the Next button on the card.
                    return now.GrassWaiting ? null : now.Touch
                        ? "Tap \u201CNext\u201D on Aunty's card."
                        : "Click \u201CNext\u201D on Aunty's card.";
                case "compost":
                    return now.Touch
                        ? "Tap the play button after the green waste to turn the compost bin on."
                        : "Click the play button after the green waste to turn the compost bin on.";
                case "plant":
                    // FertilizeLongan switches the plant step from planting to fertilizing a
                    // longan seedling.
                    return now.FertilizeLongan ? "Fertilize a longan seedling."
                        : "Plant longan between your flags, one per hex.";
                case "next":
                    return "Flag, clear and plant the upper stream bank.";
                case "rest":
                    // A null or empty NextZoneName gives the general checklist hint. Otherwise the
                    // zone name is inserted as given, after "the".
                    return !string.IsNullOrEmpty(now.NextZoneName)
                        ? "Plant the " + now.NextZoneName + "."
                        : "Plant each zone on the checklist.";
            }
            // Unknown or null steps give no hint.
            return null;
        }

        /// <summary>One zone's counter: progress toward its goal.</summary>
        public static string OrchardZoneCounter(string zone, int growing, int need)
            => zone + " · " + Math.Min(growing, need) + " of " + need + " growing";

        /// <summary>
        /// Neither number is capped here, and both are joined by plain concatenation; (2, 5) gives
        /// "2 of 5 zones planted".
        /// </summary>
        public static string OrchardZonesCounter(int done, int total) => done + " of " + total + " zones planted";

        /// <summary>
        /// The count is capped at need, so 8 against a goal of 6 reads "6/6". Both numbers use the
        /// invariant culture.
        /// </summary>
        public static string OrchardGoalCount(int count, int need)
            => Math.Min(count, need).ToString(CultureInfo.InvariantCulture) + "/"
                + need.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Folded form of the zone progress: (2, 5) gives "2/5 zones".
        /// </summary>
        public static string OrchardFoldedCount(int done, int total)
            => done.ToString(CultureInfo.InvariantCulture) + "/"
                + total.ToString(CultureInfo.InvariantCulture) + " zones";

        public const string OrchardCompared = "Look at our seedlings growing inside the"
            + " fence! The goats ate the ones outside.";

        public const string OrchardGoatsHome = "That takes care of the gap. There go"
            + " the goats, back home!";

        /// <summary>
        /// Title of the orchard win card. The body's \n\n sequences mark its paragraph breaks.
        /// </summary>
        public const string OrchardWinTitle = "The first block is planted!";
        public const string OrchardWinBody = "Just look at this place! Remember when all we had"
            + " was a little gold patch by the track?\n\n"
            + "Now we've got a young forest of fruit trees and native trees, and the"
            + " stream banks are green again. As the trees grow, they'll shade out the"
            + " grass and feed people and birds.\n\n"
            + "The whole property is open to you now. Let's keep going!";

        /// <summary>Said when a replacement seed arrives.</summary>
        public const string OrchardSeedTopUp = "The group sent over a replacement seed.";

        /// <summary>The score screen's labels.</summary>
        public const string ScoreHeading = "Your score";
        /// <summary>
        /// Fixed score-screen labels; the per-row labels come from ScoreLabel.
        /// </summary>
        public const string ScoreTotal = "Total";
        public const string ScoreRating = "Rating";
        public const string ScoreSkillPoints = "Skill points";
        /// <summary>
        /// "#,0" with the invariant culture groups thousands with commas and shows no decimals. So
        /// 1234567 gives "1,234,567" and 0 gives "0".
        /// </summary>
        public static string ScorePoints(long points)
            => points.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// (3, 10) gives "3 of 10"; no cap is applied.
        /// </summary>
        public static string ScoreSkillOf(long points, long max)
            => points.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " of " + max.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static string ScoreBestRating(string best)
            => "Best rating: " + best;
        /// <summary>
        /// Known ids map to their label. An unknown id is shown as it is, and null becomes an empty
        /// string.
        /// </summary>
        public static string ScoreLabel(string id) => id switch
        {
            "time" => "Time",
            "target" => "Target species",
            "biodiversity" => "Biodiversity",
            "soil" => "Soil",
            "lost" => "Plants lost",
            _ => id ?? "",
        };
        /// <summary>A plant form as one word; anything else reads "Ground cover" for a
        /// ground cover.</summary>
        public static string FormWord(string form, bool groundCover) => form switch
        {
            "tree" => "Tree", "palm" => "Palm", "shrub" => "Shrub",
            "spreading-shrub" => groundCover ? "Ground cover" : "Shrub",
            "herb" => "Herb", "bunchgrass" or "stoloniferous-grass" => "Grass",
            _ => groundCover ? "Ground cover" : null,
        };
        /// <summary>
        /// unit picks the layout, and id matters only for tenths.
        /// </summary>
        public static string ScoreValue(string id, string unit, long? value)
        {
            // A missing value shows as a dash rather than as 0.
            if (value is not { } v) return "—";
            // A local alias for the invariant culture used by the cases below.
            var I = System.Globalization.CultureInfo.InvariantCulture;
            switch (unit)
            {
                // Seconds print as m:ss, or as h:mm:ss from one hour up: 125 gives "2:05" and 3725
                // gives "1:02:05". Minutes are not padded in the short form, and hours have no
                // cap.
                case "seconds":
                {
                    long hours = v / 3600;
                    return hours > 0
                        ? hours + ":" + (v / 60 % 60).ToString("00") + ":" + (v % 60).ToString("00")
                        : (v / 60) + ":" + (v % 60).ToString("00");
                }
                // A non-breaking space keeps the number and the percent sign together: 42 gives
                // "42", then U+00A0, then "%".
                case "percent":
                    return v.ToString(I) + NoBreak + "%";
                // Tenths print with one decimal: 37 gives "3.7", which biodiversity shows as "3.7
                // species" and soil as "3.7 of 4".
                case "tenths":
                {
                    var formatted = v / 10 + "." + (v % 10).ToString(I);
                    return id switch
                    {
                        "biodiversity" => formatted + " species",
                        "soil" => formatted + " of 4",
                        _ => formatted,
                    };
                }
                // Any other unit, null included, prints the raw number in the invariant culture.
                default:
                    return v.ToString(I);
            }
        }

        /// <summary>Said when another plant took a spot while the change was offline.</summary>
        public static string TakenOffline(string plant)
            => string.IsNullOrEmpty(plant)
                ? "Another plant had taken this spot by then."
                : char.ToUpperInvariant(plant[0]) + plant.Substring(1) + " had taken this spot by then.";

        /// <summary>
        /// A no-seeds reason with a species name gets a species-specific tip from
        /// Torlavex.UI.Tips.NoSpeciesSeeds. Other codes try Tips.Blocked first and fall back to
        /// Problem. A null reason skips the Blocked lookup, which would throw on a null key, and
        /// goes straight to Problem.
        /// </summary>
        public static string ShortProblem(string reason, string speciesName = null) =>
            reason == "no-seeds" && speciesName != null
                ? Torlavex.UI.Tips.NoSpeciesSeeds(speciesName)
                : reason != null && Torlavex.UI.Tips.Blocked.TryGetValue(reason, out var tip) ? tip : Problem(reason);

        /// <summary>Refusals that are not shown to the player.</summary>
        public static bool Unsaid(string reason) => reason == "queue-full";

        /// <summary>Plain English for the server's refusal codes. Unknown codes pass through
        /// only when they read as a sentence; anything else gets a general message.</summary>
        public static string Problem(string reason)
        {
            // Turned into an empty string so the lookups and regex tests below never see null. The
            // empty string matches no table entry and fails the sentence pattern, so it ends in
            // the general message.
            if (reason == null) reason = "";
            // Under FieldHooks.TouchOnly the touch table is checked first, so lone-post and
            // not-adjacent lose their keyboard and mouse wording. Any other code carries on to the
            // main table.
            if (FieldHooks.TouchOnly && TouchOnlyProblems.TryGetValue(reason, out var touchText))
                return touchText;
            if (Problems.TryGetValue(reason, out var text)) return text;
            // These are case-insensitive searches anywhere in the raw text, for messages that are
            // not table codes. "server unavailable" is tested before "pending actions", so text
            // holding both gets the connection message.
            if (Regex.IsMatch(reason, "server unavailable", RegexOptions.IgnoreCase))
                return "Connection lost. Wait a moment before making more changes.";
            if (Regex.IsMatch(reason, "pending actions", RegexOptions.IgnoreCase))
                return "Wait a moment before making more changes.";
            // An unknown reason is shown as it stands only when it begins with a capital A to Z,
            // ends with a full stop or exclamation mark, and contains none of server, pending,
            // fetch or protocol. For example "Too many goats!" passes through, while "bad-thing"
            // and "Server timed out." both become the general message.
            if (!Regex.IsMatch(reason, "^[A-Z].*[.!]$")
                || Regex.IsMatch(reason, "server|pending|fetch|protocol", RegexOptions.IgnoreCase))
                return "That change didn't go through. Try again.";
            // Reached only by sentence-shaped text that passed every test above.
            return reason;
        }

        /// <summary>Plain English for the developer actions' refusal codes.</summary>
        public static string DevProblem(string reason)
            => DevErrors.GetValueOrDefault(reason ?? "", "Cannot apply change: " + reason);

        /// <summary>The mission card for a step, naming the pest when exactly one kind other
        /// than goats has cost plants.</summary>
        public static (string, string) Mission(int step, JObject world, bool fenceNote = true)
        {
            // Reads one PestCounts per kind in PestKind.All from the world object and keeps the
            // kinds that have cost plants.
            List<PestCounts> lost = PestKind.All
                .Select(kind => PestCounts.Read(world, kind))
                .Where(counts => counts.PlantsLost > 0)
                .ToList();
            // The stock mission is used when no kind or more than one kind has cost plants. It is
            // also used when goats are the only such kind, since the stock step text already names
            // a goat.
            if (lost.Count != 1 || lost[0].Kind == PestKind.Goats) return Missions[step];
            // Meals above zero means the pest ate rather than trampled.
            return Mission(step, lost[0].Kind, lost[0].Meals > 0, fenceNote);
        }

        public static (string, string) Mission(int step, PestKind kind, bool ate, bool fenceNote = true)
        {
            // step indexes Missions directly, so it must be 0 to 5; any other value throws
            // IndexOutOfRangeException, unlike MissionGoal, which clamps.
            var mission = Missions[step];
            switch (step)
            {
                case 1:
                    // Only the body changes: kind.One follows "A ", and ate picks "ate" or
                    // "trampled". With ate false the body reads "A ", then kind.One, then "
                    // trampled the first plant. Try another hex."
                    return (mission.Item1, "A " + kind.One + " " + (ate ? "ate" : "trampled")
                        + " the first plant. Try another hex.");
                case 2:
                    // Step 2 adds kind.FenceNote after a space when fenceNote is true; with false
                    // the body ends at "planting.".
                    return (mission.Item1, "Two plants are gone. Build a closed fence before the"
                        + " next planting." + (fenceNote ? " " + kind.FenceNote : ""));
                default:
                    // Other steps name no pest and return the stock mission unchanged.
                    return mission;
            }
        }

        /// <summary>
        /// Clamps instead of failing: -1 gives the first goal and 9 gives the last.
        /// </summary>
        public static string MissionGoal(int step)
            => MissionGoals[Math.Clamp(step, 0, MissionGoals.Length - 1)];

        /// <summary>Touch devices have no keyboard: these refusals say to tap instead.</summary>
        private static readonly Dictionary<string, string> TouchOnlyProblems =
            new Dictionary<string, string>
            {
                ["lone-post"] = "A fence needs two posts. Tap where the fence goes next.",
                ["not-adjacent"] = "Choose an adjacent hex.",
            };

        /// <summary>The server's refusal codes that players can meet.</summary>
        private static readonly Dictionary<string, string> Problems = new Dictionary<string, string>
        {
            ["dogs-tutorial"] = "Dogs come after the tutorial.",
            ["dogs-breed"] = "That breed can't be adopted.",
            ["dogs-locked"] = "Learn Dog Owner in the skill tree first.",
            ["dogs-full"] = "This property has no room for another dog.",
            ["dogs-name"] = "Use 1 to 20 letters or numbers. Spaces, ʻokina, apostrophes and"
                + " hyphens are fine.",
            ["dogs-no-home"] = "A dog needs a home hex near your starting spot with no fence"
                + " post or building. Remove one to make room.",
            ["dogs-unknown"] = "That dog has already gone.",
            ["outside-play-area"] = "Choose a hex inside the restoration site.",
            ["unknown-species"] = "Choose a plant from the palette.",
            ["plant-required"] = "Choose a planted hex to fertilize.",
            ["already-fertilized"] = "This hex already has fertilizer.",
            ["not-adjacent"] = "Choose an adjacent hex, or hold Shift to connect a full line.",
            ["fence-route-too-long"] = "Choose a nearer fence endpoint.",
            ["line-not-found"] = "There is no fence line between these posts.",
            ["past-mending"] = "This old fence is past mending. Take it down for wood.",
            ["nothing-to-weed"] = "That grass is already gone.",
            ["not-a-weed"] = "You can pull only invasive grass.",
            ["invalid-weed-slot"] = "That grass is already gone.",
            ["no-seeds-to-pick"] = "This plant has no ripe seeds to pick.",
            ["guard-tree-only"] = "A tree guard goes only on a young tree.",
            ["guard-too-big"] = "This tree is too big for a guard now.",
            ["already-guarded"] = "This tree has a guard already.",
            ["nothing-to-unguard"] = "This plant has no guard to lift.",
            ["post-connected"] = "A fence line still uses this post, so it stays.",
            ["fence-exists"] = "There's already a fence along this line.",
            ["invalid-goats"] = "Choose a goat to shoo away.",
            ["goat-occupies-hex"] = "A goat is standing here. Wait for it to leave, or shoo"
                + " it away.",
            ["cow-occupies-hex"] = "A cow is standing here. Wait for it to move, or shoo it away.",
            ["neighbor-pasture"] = "This is the neighbor's pasture. You can only work on your"
                + " own land.",
            ["fence-post"] = "A fence post occupies this hex. Only ground covers grow beside a"
                + " post; remove it before planting a tree.",
            ["infrastructure"] = "Buildings cannot be planted over.",
            ["existing-canopy"] = "Clear the existing vegetation before planting here.",
            ["not-plantable"] = "Nothing can be planted here.",
            ["road"] = "This spot is on a road, path, wall or lot. Choose another spot.",
            ["occupied"] = "Ground cover already fills the ground of this hex. Raze some of it,"
                + " wild grass included, to plant another.",
            ["dead-tree"] = "A dead tree is in this hex. Raze it before you plant a tree.",
            ["fallen-log"] = "A fallen log lies here. Raze it in the hex where its tree stood"
                + " first.",
            ["not-a-trunk"] = "There is no stump to plant on here.",
            ["trunk-takes-no-cover"] = "A stump takes a tree or flower seed, not ground cover.",
            ["trunk-occupied"] = "A plant already grows from this stump.",
            ["rooted-on-trunk"] = "This tree took root on a stump or a log, so it stays where"
                + " it is.",
            ["invalid-compost"] = "Switch the compost bin on or off.",
            ["invalid-chipper"] = "Switch the wood chipper on or off.",
            ["compost-locked"] = "Learn Compost Heap in the Planting skills to make fertilizer.",
            ["chipper-locked"] = "Learn Wood Chipper in the Lumberjack skills to chip wood.",
            ["timelapse-locked"] = "Learn Time-Lapse Camera in the Photos skills to set up a"
                + " time-lapse camera.",
            ["invalid-ribbon"] = "Choose one of the ribbon colours and styles.",
            ["ribbon-no-plant"] = "That tree is gone. Choose another tree for the ribbon.",
            ["ribbons-full"] = "This world holds 200 ribbons. Untie one first.",
            ["no-trunk-space"] = "Other stems are in the way, so this tree's stem does not fit."
                + " No seed was spent.",
            ["tree-center-occupied"] = "A tree already occupies the center. Try random placement"
                + " or move that tree.",
            ["ambiguous-plant-target"] = "Choose one plant, or all the plants in this hex.",
            ["plant-changed"] = "That plant has changed. Look at the hex and choose again.",
            ["invalid-raze-target"] = "Choose a plant or clear the whole hex.",
            ["no-seeds"] = "No seeds remain for this species. Collect seeds or choose another species in the Seed Bank.",
            ["pouch-already-upgraded"] = "The seed pouch already holds 10 species.",
            ["pouch-not-upgraded"] = "The seed pouch already holds 5 species.",
            ["pouch-full"] = "No room for this kind in your seed pouch. Plant or store some, or"
                + " assign a pouch to it.",
            ["pouch-from-skills"] = "With the skill tree on, your skills set the number of"
                + " pouch slots.",
            ["no-seeds-to-collect"] = "This plant has no seeds ready to collect.",
            ["no-wild-plant"] = "That wild plant isn't in this hex anymore, or it was razed.",
            ["no-fresh-seeds"] = "There are no fresh seeds to prepare for this species.",
            ["invalid-favorites"] = "Choose up to five different species as favorites.",
            ["seed-storage-full"] = "The seed bank is full for this species.",
            ["invalid-seed-target"] = "Choose a tree, ground cover, or both for collection.",
            ["gameplay-config-missing"] = "This world needs game settings that this app"
                + " doesn't have. Update the app, then try again.",
            ["not-enough-wood"] = "Not enough wood. Raze trees for more.",
            ["lone-post"] = "A fence needs two posts. Click where the fence goes next.",
            ["not-enough-fertilizer"] = "Not enough fertilizer. Raze grass for the compost.",
            ["not-enough-clippings"] = "Not enough green waste. Raze or weed grass for more.",
            ["nothing-to-mulch"] = "This hex has no bare soil to mulch.",
            ["already-mulched"] = "This hex is already mulched.",
            ["progression-off"] = "The skill tree isn't on for you yet.",
            ["god-mode"] = "God Mode is on. Turn it off to use your skill tree.",
            ["dev-tree-on"] = "The Dev tree is on. Choose “Back to my own skills” first.",
            ["node-unknown"] = "This skill isn't in the current tree.",
            ["node-later"] = "This skill is coming later.",
            ["node-earned"] = "Finish the first tutorial to learn this skill.",
            ["node-tutorial"] = "This skill opens after the tutorials.",
            ["node-owned"] = "You have learned this skill already.",
            ["node-locked"] = "Learn the skills it needs first.",
            ["points-short"] = "You need more skill points.",
            ["dev-tree-dependencies"] = "Turn on the skills this one needs first.",
            ["progression-offline"] = "Skill changes need a connection. Try again when"
                + " you're online.",
            ["nothing-to-raze"] = "The raze filter keeps every plant here. Change the filter,"
                + " or choose “Raze All”.",
            ["invalid-raze-filter"] = "Choose a raze filter: “Only invasive”, “All but"
                + " native”, “Only native”, or “All”.",
            ["job-empty"] = "Select at least one hex, or two hexes for a fence.",
            ["job-too-long"] = "One action can cover at most 5,000 hexes or fence segments.",
            ["action-too-large"] = "That's too many hexes or fence lines for one action."
                + " Select fewer hexes.",
            ["too-many-jobs"] = "64 actions are running or waiting. Wait for one to finish,"
                + " or cancel one.",
            ["queue-full"] = "Your queue is full. Wait for your work to finish, or choose"
                + " fewer hexes.",
            ["job-not-found"] = "That action has already finished.",
            ["job-finished"] = "That action has already finished.",
            ["invalid-collect-filter"] = "Choose a collect filter: “All except invasive”,"
                + " or “All”.",
            ["no-fence-post"] = "There's no fence post here. “Delete” removes only fence posts"
                + " and their lines.",
            ["area-locked"] = "Not open yet.",
            ["decor-unknown-item"] = "This item is not in the catalogue. Choose another one.",
            ["decor-retired-item"] = "This item is no longer offered. Choose another one.",
            ["decor-invalid"] = "The game could not read this placement. Place it again.",
            ["decor-record-full"] = "This hex's record is full: 1024 items, a technical limit."
                + " Remove one first.",
            ["decor-outside-hex"] = "Place it inside the hex.",
            ["decor-not-plantable"] = "Flowers grow only on land that can be planted.",
            ["decor-spot-taken"] = "Too close to another item or a trunk. Move it a little.",
            ["decor-needs-soil"] = "A flower needs soil: the ground, the top of a stump or"
                + " a pot.",
            ["decor-no-surface"] = "Nothing here can hold it.",
            ["decor-no-room"] = "It does not fit here. Its base needs more room.",
            ["decor-pot-too-small"] = "This plant has grown too big for that pot."
                + " Choose a bigger pot.",
            ["decor-too-steep"] = "It would not sit flat here. Find a flatter place.",
            ["decor-tree-missing"] = "Orchids grow on a tree, a stump, a rock or a pot."
                + " Choose one for it.",
            ["decor-stump-missing"] = "That stump is gone.",
            ["decor-stump-taken"] = "Something already stands on this stump.",
            ["decor-no-host"] = "Nothing can grow on that.",
            ["decor-wall-shape"] = "A wall can't bend that sharply, cross itself or run that long.",
            ["trunk-holds-item"] = "Remove what is on this stump first.",
            ["decor-tree-full"] = "This tree carries 3 flowers already. Choose another tree.",
            ["decor-camera-limit"] = "You have 5 time-lapse cameras here. Remove one first.",
            ["decor-tree-thin"] = "This stem is too thin for this orchid. Choose a thicker"
                + " trunk or branch.",
            ["decor-tree-small"] = "This tree is too small for this orchid. Choose a bigger tree.",
            ["decor-missing"] = "That item is gone already.",
            ["decor-no-stock"] = "You have no seeds or cuttings of this flower. Collect them"
                + " from a blooming one in Edit.",
            ["decor-nothing-to-collect"] = "This flower has nothing to collect now. A flower"
                + " gives once each bloom season, and a new one waits a season.",
            ["invalid-placement"] = "This planting asked for a placement the game does not know."
                + " Plant it again.",
            ["plant-id-limit"] = "This world has run out of plant numbers."
                + " Send a bug report with the log.",
            ["invalid-job"] = "We couldn't read this action. Select the hexes and try again.",
            ["duplicate-target"] = "A hex was in this action twice. Select the hexes and try again.",
            ["job-id-in-use"] = "This action was sent twice. Only the first one runs.",
            ["invalid-action"] = "The server couldn't make this change. Try again, and send"
                + " a bug report if it happens again.",
        };

        /// <summary>The refusal codes of the developer actions.</summary>
        private static readonly Dictionary<string, string> DevErrors = new Dictionary<string, string>
        {
            ["no-empty-goat-entrance"] = "No empty border hex is available. Clear a border hex"
                + " and leave its fence entrance open.",
            ["goats-disabled"] = "This site does not allow goats.",
            ["goat-limit"] = "The test herd reached its safety limit of 1,024 goats.",
            ["debug-disabled"] = "This server does not allow developer actions.",
            ["invalid-tree-target"] = "Select a tree first. That tree is not in the hex any more.",
            ["tree-is-mapped"] = "Map palms and other map trees that are not invasive stay."
                + " Select a map kiawe, or a planted or wild tree.",
            ["tree-is-dead"] = "This tree is already dead. Use \u201CFell now\u201D.",
            ["tree-has-fallen"] = "This tree has already fallen. Use \u201CAdvance decay one"
                + " class\u201D.",
            ["tree-is-standing"] = "This tree is still standing. Use \u201CFell now\u201D first.",
            ["empty-pouch-slot"] = "Assign a species to this pouch first.",
            ["invalid-pouch-slot"] = "This pouch no longer exists. Close and reopen"
                + " \u201CAdd seeds\u201D.",
            ["pouch-species-changed"] = "The pouch species changed. Select it again.",
            ["seed-limit"] = "This species has reached the seed limit.",
            ["invalid-goat-tuning"] = "Use whole numbers: 1 to 550 meals, 10 to 3600 seconds.",
            ["goat-tuning-unchanged"] = "The goats already use these values.",
            ["invalid-animal-freeze"] = "Send frozen: true or frozen: false.",
            ["animals-frozen"] = "The animals are frozen. Unfreeze them first.",
            ["invalid-cow-gather"] = "Gather 1 to 48 cows, around a hex of the neighbor's pasture.",
            ["no-cow-pasture"] = "This site has no cows.",
            ["no-room-for-cows"] = "There is no room for that many cows there. Choose another"
                + " pasture hex or fewer cows.",
            ["no-tutorial"] = "This world has no tutorial.",
            ["tutorial-step"] = "The tutorial is at another step now.",
            ["no-field"] = "This site has no field to open.",
            ["field-open"] = "The field is already open.",
        };

        /// <summary>Aunty's tutorial, in her words.</summary>
        private static readonly Dictionary<string, string> TutorialLines = new Dictionary<string, string>
        {
            ["select"] = "Let's bring a little forest back. We'll start by the gate.",
            ["raze"] = "Grass out first. Then a native seed can reach soil and sun.",
            ["plant"] = "Let's plant a seed and watch it grow!",
            ["fertilize"] = "Fertilizer helps it get ahead of the grass.",
            ["grow"] = "Its shade will help keep the grass out.",
            ["area"] = "Neighbors shelter each other. Clear and plant each gold hex.",
            ["collect"] = "Our plants will give us seeds for the next patch.",
            ["yard"] = "Fill your yard with four kinds of native plants or more.",
            ["won"] = "You've started restoring your backyard forest! Keep going!",
        };

        /// <summary>The seed-name hint's size.</summary>
        public static readonly string TutorialNameHint = "Name revealed at size " + 3;

        /// <summary>The one-time help cards that arrive with a backyard step.</summary>
        private static readonly Dictionary<string, (string, string)> TeachCards = new Dictionary<string, (string, string)>
        {
            // Keys match the backyard steps of TutorialLines, and TeachCard appends
            // YardDecorateSentence to the yard body when decorations are open. Bodies use "\n\n"
            // between paragraphs.
            ["select"] = ("E komo mai i Waimea!", "Aloha, I'm Aunty Maile! I'm so happy you"
                + " moved in.\n\nLong ago, a forest of Hawaiian plants and trees grew on this"
                + " land. Most of it is gone now and invasive grasses have taken over. We can"
                + " bring some of that forest back, right here!\n\nWe'll start small, with one"
                + " patch by the gate."),
            ["raze"] = ("First, let's clear the grass", "This grass is invasive. Ranchers originally"
                + " brought it here to feed cattle, and it spread everywhere. It grows so"
                + " thick that a native seed can't reach the soil or the sun. The tall kind"
                + " dries out in summer and easily catches fire, often killing native"
                + " plants.\n\nSo before we plant native seeds, we have to raze the grass. One"
                + " patch of grass out, one native plant in."),
            ["plant"] = ("Let's get planting!", "Lovely! The soil is open. Now we plant a seed"
                + " from a native plant.\n\nNative plants reached these islands on their own,"
                + " long before people. Many of them today grow nowhere else on Earth. They"
                + " suit our sun, our wind and our dry summers. Our birds and insects need"
                + " them too.\n\nLet's watch this one grow and find out what it is!"),
            ["fertilize"] = ("A good start", "A seedling's first weeks are its hardest. The grass we"
                + " cleared will try to come back and it grows fast.\n\nA little fertilizer"
                + " helps our plant put down roots and grow tall sooner. If it can hold its own"
                + " patch, it will slow the grass.\n\nThe right fertilizer will help native"
                + " plants grow twice as fast."),
            ["grow"] = ("Now we let it grow", "That's all we can do for now - the plant does"
                + " the rest. As it grows, its leaves shade the ground. The grass needs full sun,"
                + " so shade helps keep it out. When our plant reaches size 2, we'll open the"
                + " patches next to it. Have a look around while we wait!"),
            ["area"] = ("Plants grow better together", "I brought you some new seeds!\n\nA plant"
                + " growing alone is exposed to wind and the hot sun from every side. But"
                + " neighbors can shelter each other and shade the ground between them. That"
                + " keeps the soil damp and makes it harder for wild grass to grow. So, we"
                + " plant close together.\n\nRaze the three gold hexes and then plant a seed in"
                + " each."),
            ["collect"] = ("Finding more seeds", "Our plants are growing well! Soon one of them"
                + " will produce seeds.\n\nWe have to collect most native seeds by hand from"
                + " existing plants growing nearby. Every plant we grow gives us seeds for the"
                + " next patch.\n\nHave a look around while we wait! You can feel free to clear"
                + " more land now if you like."),
            ["yard"] = ("Biodiversity is essential", "Congratulations, you've just collected your"
                + " first seeds! But it's important to plant more than one species, so I'm"
                + " going to give you a few more seeds to help.\n\nA forest is never just one"
                + " kind of plant. It has ground covers, shrubs and trees, and each one does a"
                + " job. Some shade the ground, others feed the soil. Some feed the birds. If"
                + " one kind has a hard year, the others carry on. So let's clear the rest of"
                + " the grass and plant a variety of kinds of different"
                + " seeds.\n\nThe whole yard is open to you now."),
        };

        /// <summary>Soldera's help cards: title, mouse text and touch text.</summary>
        private static readonly Dictionary<string, (string, string, string)> SolderaTeachCards =
            new Dictionary<string, (string, string, string)>
        {
            // Only fence, shoo and unfence have cards, so TeachCard returns null for the other
            // soldera steps. Each entry repeats the shared paragraphs in its mouse and touch texts,
            // so a wording change has to be made in both.
            ["fence"] = ("Let's build a fence!",
                "Goats love young plants, and they'll eat every seedling they can reach. Until"
                + " our plants grow big enough, we have to keep the goats out, and a fence does"
                + " just that.\n\n"
                + "A fence runs from post to post. Click the hex where the fence starts, then"
                + " click \u201CFence\u201D. Now each click on another hex builds a straight fence"
                + " to it. When the fence comes back to its first post, it's closed!\n\n"
                + "Let's build ours on the hexes just outside the gold ones.",
                "Goats love young plants, and they'll eat every seedling they can reach. Until"
                + " our plants grow big enough, we have to keep the goats out, and a fence does"
                + " just that.\n\n"
                + "A fence runs from post to post. Tap the hex where the fence starts, then tap"
                + " \u201CFence\u201D. Now tap another hex to see a straight fence to it, and tap"
                + " it again to build it. When the fence comes back to its first post, it's"
                + " closed!\n\n"
                + "Let's build ours on the hexes just outside the gold ones."),
            ["shoo"] = ("A goat got in!",
                "Uh oh, a goat was inside when our fence closed! Now it's shut in with our"
                + " plants, and it will eat them unless we send it on its way.\n\n"
                + "Click the goat to select it, then click \u201CShoo\u201D, and off it runs. If"
                + " it's my goat Kolohe, he'll go back to my car.",
                "Uh oh, a goat was inside when our fence closed! Now it's shut in with our"
                + " plants, and it will eat them unless we send it on its way.\n\n"
                + "Tap the goat to select it, then tap \u201CShoo\u201D, and off it runs. If"
                + " it's my goat Kolohe, he'll go back to my car."),
            ["unfence"] = ("Our plants are safe!",
                "Look how big our plants are! Once a plant reaches size 3, the goats leave it"
                + " alone, so this fence has done its job. When we take it down, we get its wood"
                + " back to use again.\n\n"
                + "Double-click the fence to select all of it, then click \u201CDelete\u201D.",
                "Look how big our plants are! Once a plant reaches size 3, the goats leave it"
                + " alone, so this fence has done its job. When we take it down, we get its wood"
                + " back to use again.\n\n"
                + "Tap a fence post to select it, then hold \u201CDelete\u201D to select the"
                + " whole fence. Then tap \u201CDelete\u201D to take it down."),
        };

        /// <summary>The orchard's help cards: title, mouse text and touch text.</summary>
        private static readonly Dictionary<string, (string, string, string)> OrchardTeachCards =
            new Dictionary<string, (string, string, string)>
        {
            // Entries built with Both carry one body for both inputs; the others spell out
            // separate mouse and touch texts.
            ["arrive"] = Both("E komo mai i Hoʻohui!",
                "Aloha! I'm so glad you're here. Come see what we're doing with this old"
                + " macadamia orchard!\n\n"
                + "Most of these trees are old and sick. A group here wants to grow a forest in"
                + " their place, and you've joined them to help. We'll plant fruit trees and"
                + " native trees together.\n\n"
                + "See that little patch of gold by the track? Let's start there.\n\n"
                + "Raze the three gold hexes and then plant a seed in each."),
            ["goats"] = Both("Oh no, goats!",
                "Well, there go our seedlings! The neighbor's goats found a gap in the old fence"
                + " and came right in.\n\n"
                + "Goats love young plants. They'll eat every seedling they can reach! Once our"
                + " trees reach Size 3, the goats leave them alone.\n\n"
                + "So, we'll put up a fence to keep them out until then."),
            ["fence"] = ("Let's build a fence!",
                "We'll put our fence just outside the gold patch. That way, the whole patch fits"
                + " inside.\n\n"
                + "Click the hex where you want the first post, then click \u201CFence\u201D."
                + " Each time you click another hex, you build a straight fence from the last"
                + " post to the new one.\n\n"
                + "When you get back to the first post, you've closed the fence!",
                "We'll put our fence just outside the gold patch. That way, the whole patch fits"
                + " inside.\n\n"
                + "Tap the hex where you want the first post, then tap \u201CFence\u201D. Tap"
                + " another hex to see a straight fence from the last post, and tap it again to"
                + " build it.\n\n"
                + "When you get back to the first post, you've closed the fence!"),
            ["wood"] = Both("We need more wood",
                "Oh dear, we're out of wood! And here we are in an orchard full of trees.\n\n"
                + "See the sick ones we've marked? A tiny insect called the macadamia felted"
                + " coccid can do a lot of damage to these old trees.\n\n"
                + "So, we'll cut down the sick ones and use the wood for our fence. Let's leave"
                + " the healthy ones for now. They still give us shade and macadamia nuts!\n\n"
                + "Raze the sick trees we marked, then finish the fence."),
            ["shoo"] = ("A goat got in!",
                "We did a good job of closing that fence. We shut a goat in with our plants!\n\n"
                + "We'd better get it out before it eats them.\n\n"
                + "Click the goat, then click \u201CShoo\u201D.",
                "We did a good job of closing that fence. We shut a goat in with our plants!\n\n"
                + "We'd better get it out before it eats them.\n\n"
                + "Tap the goat, then tap \u201CShoo\u201D."),
            ["compare"] = Both("Inside and outside",
                "I brought you a few more seeds! Let's plant some inside our fence and a few"
                + " just outside.\n\n"
                + "What do you think the goats will do?\n\n"
                + "Raze and plant the gold hexes inside the fence, then the ones outside."),
            ["unfence"] = ("Our plants are safe!",
                "Look how big they've grown! Our trees have reached Size 3, so the goats will"
                + " leave them alone now.\n\n"
                + "And guess what? When we take the fence down, we get the wood back. I know just"
                + " where we can use it!\n\n"
                + "Double-click the fence to select all of it, then click \u201CDelete\u201D.",
                "Look how big they've grown! Our trees have reached Size 3, so the goats will"
                + " leave them alone now.\n\n"
                + "And guess what? When we take the fence down, we get the wood back. I know just"
                + " where we can use it!\n\n"
                + "Tap a fence post, then hold \u201CDelete\u201D to select the whole fence. Then"
                + " tap \u201CDelete\u201D."),
            ["gap"] = ("Let's close the gap",
                "Remember where the goats got in? We could put a fence around every patch we"
                + " plant, but that's a lot of fences!\n\n"
                + "Let's use that wood to close the gap in the old fence instead.\n\n"
                + "Build along the gold hexes on the west edge. Click a hex farther down the line"
                + " to build a long, straight stretch all at once.",
                "Remember where the goats got in? We could put a fence around every patch we"
                + " plant, but that's a lot of fences!\n\n"
                + "Let's use that wood to close the gap in the old fence instead.\n\n"
                + "Build along the gold hexes on the west edge. Tap a hex farther down the line"
                + " to build a long, straight stretch all at once."),
            ["map"] = ("Here's the plan",
                "The group made us a map! The colors show us what to plant where.\n\n"
                + "We'll grow longan, mangosteen, ʻulu and other fruit trees. There's room for"
                + " timber trees, too.\n\n"
                + "See the blue patches along the stream? We're planting only native trees there."
                + " Their roots help hold the banks together. Their shade helps keep the water"
                + " cool for the animals that live in it.\n\n"
                + "Click \u201CMap\u201D whenever you want another look.",
                "The group made us a map! The colors show us what to plant where.\n\n"
                + "We'll grow longan, mangosteen, ʻulu and other fruit trees. There's room for"
                + " timber trees, too.\n\n"
                + "See the blue patches along the stream? We're planting only native trees there."
                + " Their roots help hold the banks together. Their shade helps keep the water"
                + " cool for the animals that live in it.\n\n"
                + "Tap \u201CMap\u201D whenever you want another look."),
            ["flags"] = ("Let's mark the corners",
                "It's easy to see where the longan go when you're looking at the map. Out in the"
                + " orchard, it's a little harder!\n\n"
                + "So, we'll mark the corners with flags. You can put down up to 10. Each flag has"
                + " its own color and number, both on the map and out in the orchard.\n\n"
                + "On the map, click each corner of the longan zone to place a flag.",
                "It's easy to see where the longan go when you're looking at the map. Out in the"
                + " orchard, it's a little harder!\n\n"
                + "So, we'll mark the corners with flags. You can put down up to 10. Each flag has"
                + " its own color and number, both on the map and out in the orchard.\n\n"
                + "On the map, tap each corner of the longan zone to place a flag."),
            ["clear"] = Both("Let's make room for longan",
                "Longan trees need plenty of sun and room to spread out. Let's give them a good"
                + " start.\n\n"
                + "Raze the dead and sick macadamia trees between your flags, then raze the grass"
                + " around them."),
            ["grass"] = Both("The grass is back already!",
                "Didn't we just clear that patch? It rains so often here in Hilo that the grass"
                + " can grow back in a week. You can see why the farmers here spend so much time"
                + " mowing!\n\n"
                + "Once our trees grow big enough, their shade will slow the grass down. Until"
                + " then, we'll pull the grass around our seedlings with \u201CWeed\u201D. Mulch"
                + " helps slow it down, too."),
            ["compost"] = ("Grass into fertilizer",
                "Remember all that grass we cleared? We can use it to help our trees grow!\n\n"
                + "The compost bin turns grass and other green waste into fertilizer.\n\n"
                + "Click the play button after the green waste to start the compost bin. When the"
                + " fertilizer is ready, use it on one of your longan seedlings.",
                "Remember all that grass we cleared? We can use it to help our trees grow!\n\n"
                + "The compost bin turns grass and other green waste into fertilizer.\n\n"
                + "Tap the play button after the green waste to start the compost bin. When the"
                + " fertilizer is ready, use it on one of your longan seedlings."),
            ["plant"] = Both("Let's plant the longan!",
                "A longan seedling looks awfully small all by itself. But wait till you see how"
                + " big it gets! One tree per hex gives each one room to grow.\n\n"
                + "Plant 6 longan between your flags. If we lose any, the group will send us more"
                + " seeds."),
            ["next"] = Both("On to the stream",
                "Lovely! Our longan are off to a good start.\n\n"
                + "Let's do the upper stream bank next. Remember which trees go along the stream?"
                + " Only native trees. Here we'll plant ʻōhiʻa, kāwaʻu and kōpikoʻula.\n\n"
                + "Mark the upper bank with your flags, then clear it and plant 10 trees."),
            ["rest"] = Both("The rest is up to you!",
                "Which patch would you like to plant next? You can do the rest in any order you"
                + " like.\n\n"
                + "Clear the sick trees and the grass, then plant the trees the map shows for that"
                + " zone. Keep the grass down until the trees can shade it out.\n\n"
                + "You can look at the map any time you like."),
        };

        /// <summary>A tip for night time, about the decorations catalog's lights.</summary>
        public static readonly (string Title, string Body) BonusLightsCard
            = ("Did you take a look at the Decorations catalog?",
                "Now that it's night time, it's a great opportunity to put up some lights.");

        /// <summary>
        /// The eight tool card ids offered to callers. collect-all is also a ToolCards key but is
        /// not listed here.
        /// </summary>
        public static readonly string[] ToolCardIds = { "tend", "pouch", "fence-line", "mend",
            "chipper", "add-hexes", "fence-around", "photo" };
        /// <summary>
        /// ToolCard reads the tuple names title, body and touch, which come from the field's
        /// declared type. The unnamed tuples in the initializer convert to it.
        /// </summary>
        private static readonly Dictionary<string, (string title, string body, string touch)>
            ToolCards = new Dictionary<string, (string, string, string)>
        {
            // The collect-all card uses the same text for both inputs.
            [CollectAllCardId] = ("It's best to leave some seeds", CollectAllCardText,
                CollectAllCardText),
            ["tend"] = ("Let's tend this hex by hand!", "Pulling grass by hand spares the little"
                + " plants around it. Click \u201CTend\u201D, and we'll kneel down and"
                + " weed this hex tuft by tuft.", "Pulling grass by hand spares the little"
                + " plants around it. Tap \u201CTend\u201D, and we'll kneel down and weed"
                + " this hex tuft by tuft."),
            ["pouch"] = ("Your bag holds ten pouches now!", "Your five new pouches are in the"
                + " second row. You can click one, or press "
                + Keys("6, 7, 8, 9 or \u2212") + ".", "You can flip between them to access seeds in"
                + " all ten pouches."),
            ["fence-line"] = ("A fence can run in a line, too!", "Sometimes we only need a fence"
                + " along one side. Let's click the hex where it starts, then press Shift+F"
                + " or click the line mark on \u201CFence\u201D. Click each corner, and"
                + " click \u201CDone\u201D or press Esc at the"
                + " end.", "Sometimes we only need a fence along one side. Let's tap the"
                + " hex where it starts, then hold \u201CFence\u201D or tap its line mark."
                + " Tap each corner twice: once to see the fence, once to build it. Tap"
                + " \u201CDone\u201D at the end."),
            ["mend"] = ("This fence needs mending!", "Old fences wear out, and goats slip through the"
                + " gaps. Let's click \u201CFence\u201D or press F to mend it. Each broken"
                + " segment takes 3 wood.", "Old fences wear out, and goats slip through the"
                + " gaps. Let's tap \u201CFence\u201D to mend it. Each broken segment takes"
                + " 3 wood."),
            ["chipper"] = ("Your wood chipper is ready!", "Spare wood can feed your compost too."
                + " Let's click the switch between wood and green waste, and the chipper"
                + " turns wood into green waste.", "Spare wood can feed your compost too."
                + " Let's tap the switch between wood and green waste, and the chipper turns"
                + " wood into green waste."),
            ["add-hexes"] = ("Let's work on many hexes at once!", "Doing the same job hex by hex?"
                + " Let's drag a box over the hexes, or hold Shift and click each one. One"
                + " click on a tool then works on all of them.", "Doing the same job hex by"
                + " hex? Let's hold a finger on the map, then drag a box over the hexes. Or"
                + " tap \u201CAdd hexes\u201D, then tap each one. One tap on a tool then works"
                + " on all of them."),
            ["fence-around"] = ("Now Fence goes all the way around!", "Let's select some hexes, then"
                + " click \u201CFence\u201D or press F. The fence goes around them all."
                + " For a straight fence, press Shift+F or click the line mark on"
                + " \u201CFence\u201D.", "Let's select some hexes, then tap \u201CFence\u201D."
                + " The fence goes around them all. For a straight fence, hold \u201CFence\u201D"
                + " or tap its line mark."),
            ["photo"] = ("You can take photos now!", "Let's click \u201CPhoto\u201D or press P to"
                + " frame a shot. Press Space to take the"
                + " photo, and Esc to go back.", "Let's tap the camera tab to frame a shot,"
                + " then tap \u201CTake Photo\u201D to save it to your photos."),
        };

        /// <summary>Seed names by species.</summary>
        private static readonly Dictionary<string, string> SeedLabels = new Dictionary<string, string>
        {
            ["koaia"] = "Flat pod seed",
            ["wiliwili"] = "Orange-red bean",
            ["metrosideros-polymorpha"] = "Tiny sliver seed",
            ["aalii"] = "Round black seed",
            ["ilima"] = "Small wedge seed",
            ["pao"] = "Brown segment seed",
            ["ulei"] = "Hard seed from a white fruit",
        };

        /// <summary>A species' seed name, or null when it has none.</summary>
        public static string SeedLabel(string species)
            => species != null && SeedLabels.TryGetValue(species, out var name) ? name : null;

        /// <summary>Said when a taller tree's shade stopped a plant.</summary>
        public static string TutorialShade(string groundCover)
            => "A taller tree's shade stopped this one. Shade won't stop ground"
                + " covers." + (groundCover != null
                    ? " Let's plant " + groundCover + " here." : "");

        /// <summary>A species' light need in words.</summary>
        public static string LightNeed(string needs) => needs switch
        {
            "full-sun" => "Best in full sun",
            "sun-or-part-shade" => "Sun or part shade",
            "shade" => "Takes shade",
            _ => null,
        };

        /// <summary>
        /// Keyed by species id; GroundCoverShade puts the entry, when there is one, in front of its
        /// shade tip.
        /// </summary>
        private static readonly Dictionary<string, string> GroundCoverLikes =
            new Dictionary<string, string>
        {
            ["pili"] = "Likes full sun and takes light shade.",
            ["megathyrsus-maximus"] = "Likes sun or light shade.",
            ["cenchrus-clandestinus"] = "Likes bright light and takes some shade.",
            ["paspalum-conjugatum"] = "Grows in sun or moderate shade.",
            ["pao"] = "Likes full sun and takes a little shade.",
            ["ulei"] = "Likes full sun and takes part shade.",
        };
        public static string GroundCoverShade(SpeciesCatalog.Entry entry)
        {
            // Null entries and species that are not ground covers get no shade text.
            if (entry == null || !entry.isGroundCover) return null;
            // A ShadeDieback threshold above 0.75 gives the "very deep" wording, and any other
            // threshold, 0.75 included, gives the "deep" one. No threshold means tree shade never
            // kills it, the same test that ShadeProofCover uses.
            string tip = SoilBank.Of(entry).ShadeDieback is { } threshold
                ? (threshold > 0.75 ? "Very deep tree shade kills it." : "Deep tree shade kills it.")
                : "It keeps growing under trees.";
            // For example pili with a threshold of 0.5 reads "Likes full sun and takes light
            // shade. Deep tree shade kills it." A species without an entry gets the tip alone.
            return GroundCoverLikes.TryGetValue(entry.id, out string like)
                ? like + " " + tip : tip;
        }
        /// <summary>A ground cover that tree shade never kills.</summary>
        public static bool ShadeProofCover(SpeciesCatalog.Entry entry) =>
            entry != null && entry.isGroundCover && SoilBank.Of(entry).ShadeDieback == null;

        /// <summary>"Grows to A m tall[ and B m across]", or null when the height is not
        /// known.</summary>
        public static string MatureSize(double heightMeters, double spreadMeters)
        {
            // Under 10 m one decimal at most, from 10 m whole meters.
            string M(double m) => m >= 10
                ? Math.Round(m, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
                : m.ToString("0.#", CultureInfo.InvariantCulture);
            // The !(x > 0) tests also catch NaN, so a zero, negative or NaN height gives null, and
            // such a spread drops the "across" part. With M, 12.5 m rounds away from zero to "13",
            // while 2.5 stays "2.5" and 3.0 prints "3", so (12.5, 4) gives "Grows to 13 m tall and
            // 4 m across".
            return !(heightMeters > 0) ? null
                : !(spreadMeters > 0) ? "Grows to " + M(heightMeters) + " m tall"
                    : "Grows to " + M(heightMeters) + " m tall and " + M(spreadMeters) + " m across";
        }

        /// <summary>Said on a level-up, pointing at the skill tree.</summary>
        public static string SkillsAsideLevelUp(int level, bool touch)
            => string.Format("Level {0}! You earned a skill point. A skill makes one kind of work"
                + " quicker. ", level)
                + (touch ? "Tap your picture to choose one." : "Click \u201CSkills\u201D to choose one.");

        /// <summary>The tutorial line for a step of the given tutorial.</summary>
        public static string TutorialLine(string tutorialId, string step, bool seedsReady)
        {
            // Soldera and orchard read their own tables, where seedsReady plays no part. Any other
            // id, null included, goes to the two-argument backyard overload. A null step becomes
            // an empty key before the lookup.
            if (tutorialId == "soldera") return SolderaLines.GetValueOrDefault(step ?? "", "");
            if (tutorialId == "orchard") return OrchardLines.GetValueOrDefault(step ?? "", "");
            return TutorialLine(step, seedsReady);
        }

        /// <summary>
        /// Per-step soldera lines. goats and grow share one waiting line, and SolderaLine uses the
        /// compost entry only while Compost is Plant.
        /// </summary>
        private static readonly Dictionary<string, string> SolderaLines = new Dictionary<string, string>
        {
            ["arrive"] = "Here's your new area, Soldera! It's a little windy, but you can do it.",
            ["goats"] = "Nothing to do now: just let things grow.",
            ["fence"] = "Goats love young plants. Let's build a fence to keep them out!",
            ["wood"] = "Oh dear, we've run out of wood for the fence! Luckily, razing the invasive"
                + " kiawe gives us wood.",
            ["compost"] = "Our fence is closed, so the goats can't get in!",
            ["grow"] = "Nothing to do now: just let things grow.",
            ["restore"] = "Once a plant reaches size 3, the goats leave it alone.",
            ["won"] = "Soldera is growing back! Now all of Pacific Flight is open.",
        };

        /// <summary>
        /// Per-step orchard lines; OrchardLine replaces the grass entry while GrassWaiting is true.
        /// </summary>
        private static readonly Dictionary<string, string> OrchardLines = new Dictionary<string, string>
        {
            ["arrive"] = "Let's start with the gold patch by the track.",
            ["goats"] = "Let's give our seedlings a little time and see how they do.",
            ["fence"] = "Goats love young plants. Let's build a fence to keep them out!",
            ["wood"] = "Oh dear, we're out of wood! Let's use the sick trees we marked.",
            ["shoo"] = "We shut a goat in with our plants! Let's get it out.",
            ["compare"] = "Let's plant some inside our fence and a few just outside.",
            ["unfence"] = "Our trees are safe now. Taking the fence down gives us its wood back.",
            ["gap"] = "Let's use that wood to close the gap in the old fence.",
            ["map"] = "The group made us a map of the plan!",
            ["flags"] = "Let's mark the corners of the longan zone with flags.",
            ["clear"] = "Let's make room for our longan.",
            ["grass"] = "The grass is back already!",
            ["compost"] = "The compost bin turns grass and other green waste into fertilizer.",
            ["plant"] = "One tree per hex gives each longan room to grow.",
            ["next"] = "Lovely! Our longan are off to a good start.",
            ["rest"] = "The rest is up to you! Plant the zones in any order.",
            ["won"] = "The first block is planted! All of Hoʻohui is open now.",
        };

        /// <summary>Shown while the orchard restarts, and its timeout.</summary>
        public static readonly string OrchardRestarting = "Starting Hoʻohui over…";
        public static readonly string OrchardRestartTimedOut = "Hoʻohui didn't restart. Try again.";

        /// <summary>The mission steps: title and body.</summary>
        public static readonly (string, string)[] Missions = new (string, string)[]
        {
            ("Plant a native species", "Choose any species and plant it on any open hex."),
            ("Try another planting", "A goat ate the first plant. Try another hex."),
            ("Protect new growth", "Two plants are gone. Build a closed fence before the next planting."),
            ("Plant inside the fence", "Choose any native species and plant it inside the closed fence."),
            ("Support establishment", "Apply fertilizer to the protected planting."),
            ("Protected planting established", "Keep planting, edit the fence, or return to Earth."),
        };

        /// <summary>
        /// Parallel to Missions: one short goal per mission step, in the same order, read through
        /// MissionGoal.
        /// </summary>
        public static readonly string[] MissionGoals = new string[]
        {
            "Plant a native species",
            "Plant on another hex",
            "Build a closed fence",
            "Plant inside the fence",
            "Fertilize inside the fence",
            "Keep planting",
        };

        /// <summary>What Soldera's hints need to know about the game right now.</summary>
        public struct SolderaSituation
        {
            /// <summary>
            /// Eaten is read only by the fence step's line in SolderaLine, after GoatInside.
            /// </summary>
            public bool Eaten;
            public bool GoatInside;
            public bool WoodEnough;
            /// <summary>
            /// Compost decides which compost text SolderaLine and SolderaDo give. Its default, Plant,
            /// reaches the plain planting hint.
            /// </summary>
            public SolderaCompost Compost;
            /// <summary>
            /// The clippings and fertilizer pairs are shown as "have of need" through
            /// Materials.Tenths in the compost step.
            /// </summary>
            public long ClippingsHave;
            public long ClippingsNeed;
            public long FertilizerHave;
            public long FertilizerNeed;
            /// <summary>
            /// Unfence and Fence pick the lesson text through UnfenceDo and FenceDo. Left at their
            /// defaults, both read as Select.
            /// </summary>
            public SolderaUnfence Unfence;
            public FencePart Fence;
            public bool GoatSelected;
            public bool Touch;
            public bool PlantsSafe;
            /// <summary>
            /// SecondPatchOpen is read only through AsksSecondFence.
            /// </summary>
            public bool SecondPatchOpen;
            /// <summary>
            /// Economy gates the wood, safe-plant and compost-progress hints. With it off, the
            /// compost step always asks to fertilize.
            /// </summary>
            public bool Economy;
            public bool NeedWood;
            public bool OldRails;
            /// <summary>
            /// SafeStage is the size printed in the grow step's hint.
            /// </summary>
            public int SafeStage;
            public bool PatchesCompared;

            /// <summary>
            /// &amp;&amp; binds tighter than ||, so this is SecondPatchOpen and (economy off, or
            /// plants not yet safe and no wood needed). With the second patch open, Economy on,
            /// PlantsSafe false and NeedWood false it is true; NeedWood true makes it false.
            /// </summary>
            public readonly bool AsksSecondFence
                => SecondPatchOpen && (!Economy || !PlantsSafe && !NeedWood);
        }

        /// <summary>
        /// Select is the first member and so the default value, and a situation left at its default
        /// asks for the pulsing hex. FenceDo and SolderaDo match Stop and Running by name, not by
        /// their order.
        /// </summary>
        public enum FencePart
        {
            Select,
            Press,
            Leg1,
            Leg2,
            Finish,
            Running,
            Stop,
        }

        /// <summary>What the orchard's hints need to know about the game right now.</summary>
        public struct OrchardSituation
        {
            public bool Touch;
            public bool Eaten;
            /// <summary>
            /// GoldLeft above zero keeps the arrive and compare steps on "raze and plant".
            /// </summary>
            public int GoldLeft;
            /// <summary>
            /// FenceLesson gates the fence lesson in the wood step, while Fencing and NeedsWood
            /// drive the gap step.
            /// </summary>
            public bool FenceLesson;
            public FencePart Fence;
            public bool GoatSelected;
            public SolderaUnfence Unfence;
            public bool NeedsWood;
            public bool Fencing;
            /// <summary>
            /// RazeTree outranks every step in OrchardDo.
            /// </summary>
            public bool RazeTree;
            public bool GrassWaiting;
            public bool FertilizeLongan;
            public int DoneZones;
            public int TotalZones;
            /// <summary>
            /// A null or empty NextZoneName makes the rest step fall back to the checklist hint.
            /// </summary>
            public string NextZoneName;
        }

        public enum SolderaCompost
        {
            /// <summary>
            /// Plant is the default and matches none of SolderaDo's named compost checks, so it
            /// reaches the planting hint.
            /// </summary>
            Plant,
            OpenPatch,
            Clippings,
            Composting,
            BinOff,
            Fertilize,
        }

        public enum SolderaUnfence
        {
            /// <summary>
            /// Select is the default and reaches UnfenceDo's default branch.
            /// </summary>
            Select,
            Hold,
            Delete,
            Running,
        }

        /// <summary>What the backyard tutorial's hints need to know about the game right now.</summary>
        public struct TutorialSituation
        {
            /// <summary>
            /// A value type, so a copy handed on keeps the values from the moment it was taken.
            /// </summary>
            public bool TargetSelected;
            public bool RazeAsking;
            public bool Razing;
            public bool SeedsReady;
            public bool PouchEmpty;
            public int AreaSelected;
            public bool AreaWeeds;
            public bool YardWeeds;
            public bool YardBare;
            public TutorialGuide.YardCount Yard;
        }
    }
}
