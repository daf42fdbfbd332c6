/*
 * Holds one-expression helpers that the self-test passes around as predicates, selectors and
 * formatters. They cover cells, trees, structures, jobs, footsteps, graphics options, progression
 * state and UI Toolkit elements, and two of them are callbacks that log refused intents and skipped
 * walk beats. The helpers keep no fields of their own; the only shared state they read is static:
 * ProgressionState.Current, LoadingStatus.Step and Application.isFocused. Entities arrive as (kind,
 * JObject) tuples, are filtered by kind and are then projected to their JObject. IsGodMode,
 * RunsGoodConfigWithoutGod, RunsGoodConfig and HasNoXp read ProgressionState.Current without a null
 * check, so HasProgression or HasProgressionForGameplayPanel must return true first or those calls
 * throw a NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class Predicates
        {
            internal string SliderValueText(Slider s)
            {
                // Formats the slider value with two decimals in the current culture, so 0.5 becomes
                // "0.50". InvariantFloatOrNaN, by contrast, parses with the invariant culture.
                return s.value.ToString("0.00");
            }

            /// <summary>
            /// Projects a cell to its x coordinate as a sort key along x. CellXEastFirst,
            /// FlowerSupplyCellX, GroundFlowerCellX and HexXCoordinate compute the same value.
            /// </summary>
            internal float CellXWestFirst(Cell c)
            {
                return c.x;
            }

            internal float CellXEastFirst(Cell c)
            {
                return c.x;
            }

            internal string PlantedCellIndex((Cell, string) p)
            {
                // Keys a (cell, string) pair by the cell's index and ignores the string.
                return p.Item1.index;
            }

            internal bool TreeIdMissing((Cell, string, string) t)
            {
                // Selects triples whose third element is null.
                return t.Item3 == null;
            }

            internal bool LogRecordExists(JObject r)
            {
                return r != null;
            }

            internal bool DecaysAtRateTen(JObject r)
            {
                // Passes only when FallenTrees.DecayRateOf reports exactly 10 as a long. Any other
                // rate fails, whether smaller or larger.
                return FallenTrees.DecayRateOf(r) == 10L;
            }

            internal bool IsDogLani(JObject d)
            {
                // Matches a record whose "name" field is exactly "Lani". A missing field casts to
                // null and does not match.
                return (string)d["name"] == "Lani";
            }

            internal bool IsDogKoa(JObject d)
            {
                return (string)d["name"] == "Koa";
            }

            internal bool IsBridgeLabel(Label label)
            {
                return label.text == "Bridge";
            }

            internal string DogSex(JObject d)
            {
                // Reads "sex" as a string, giving null when the field is missing.
                return (string)d["sex"];
            }

            internal bool IsMaleOrFemale(string sex)
            {
                // Only the exact lowercase words "male" and "female" pass, so null, empty text or
                // other casing fail.
                return sex == "male" || sex == "female";
            }

            internal string SexOrNone(string s)
            {
                // Replaces null with the word "none" so a missing value can still be printed.
                // VerbPlaceIsNotNone treats that same word as absent.
                return s ?? "none";
            }

            internal bool IsDogBridge(JObject d)
            {
                return (string)d["name"] == "Bridge";
            }

            /// <summary>
            /// Wraps the five-part tuple as a nullable value so it can stand beside null as a
            /// result.
            /// </summary>
            internal (string, GameObject, float, float, int)? LeavingDogAsNullable((string, GameObject, float, float, int) d)
            {
                return d;
            }

            internal float StructureHeight(Structure s)
            {
                return s.heightMeters;
            }

            /// <summary>
            /// A null footprint lifts the comparison to null &gt;= 3, which is false. Only
            /// structures with at least three footprint entries pass.
            /// </summary>
            internal bool HasThreeFootprintPoints(Structure s)
            {
                return s.footprint?.Count >= 3;
            }

            internal Vector2 FootprintPointFlat(Point p)
            {
                // Drops the vertical axis: the point's x and z become the vector's x and y, so a
                // point with x 2 and z 7 gives (2, 7).
                return new Vector2(p.x, p.z);
            }

            internal bool IsLoading()
            {
                // True while LoadingStatus.Step holds a value.
                return LoadingStatus.Step != null;
            }

            internal string DialogButtonText(Button b)
            {
                return b.text;
            }

            internal string DialogButtonTextAndBounds(Button b)
            {
                // Describes a button by its text followed by its world-space bounding rectangle in
                // Rect's own string form.
                return string.Format("{0} {1}", b.text, b.worldBound);
            }

            internal bool IsBackToGlobeButton(Button b)
            {
                // Exact text match, so a label with extra spaces or different casing is not found.
                return b.text == "Back to globe";
            }

            /// <summary>
            /// True for cells with at least one canopy, and a null list counts as none.
            /// CellHasTwoCanopies asks for two or more.
            /// </summary>
            internal bool CellHasCanopy(Cell c)
            {
                var canopies = c.canopies;
                return canopies != null && canopies.Count > 0;
            }

            internal bool IsTreeEntity((string kind, JObject entity) e)
            {
                // Keeps entities of kind "tree". TreeEntityRecord then keeps only their JSON.
                return e.kind == "tree";
            }

            internal JObject TreeEntityRecord((string kind, JObject entity) e)
            {
                return e.entity;
            }

            internal bool IsMappedTreeThatFalls(JObject p)
            {
                // A tree qualifies only when "preExisting" is literally true (a missing or null
                // field casts to null and fails) and "canopyIds" is a JSON array.
                // DeadTreeView.Fells must also accept its species at its growth, which defaults to
                // 1 when absent. IsMappedPreExistingTree and FellsAtItsGrowth split this same test
                // into two steps.
                return (bool?)p["preExisting"] == true && p["canopyIds"] is JArray
                       && DeadTreeView.Fells((string)p["species"], (int?)p["growth"] ?? 1);
            }

            internal string CanopyIdText(JToken c)
            {
                // Casts a JSON token to a string; a JSON null gives null.
                return (string)c;
            }

            internal string TrimWanted(string s)
            {
                // Trims surrounding whitespace. Combined with WantedNotEmpty, blank or
                // whitespace-only strings drop out because their trimmed length is 0.
                return s.Trim();
            }

            internal bool WantedNotEmpty(string s)
            {
                return s.Length > 0;
            }

            internal string ShiftSpeciesId(SpeciesCatalog.Entry e)
            {
                return e.id;
            }

            internal string[] SplitWanted(string p)
            {
                // Splits an id on ':'. WantedHasCellAndSpecies keeps only ids with exactly one
                // colon, so "a:b" passes and "a:b:c", which gives three parts, is rejected.
                return p.Split(':');
            }

            internal bool WantedHasCellAndSpecies(string[] p)
            {
                return p.Length == 2;
            }

            internal (string, string) WantedSpeciesOnly(string id)
            {
                // Pairs an id that has no colon with null, giving the same two-string shape that
                // WantedSpeciesAndCell produces, with null in the slot where WantedSpeciesAndCell
                // puts the first part.
                return (id, null);
            }
            internal (string, string) WantedSpeciesAndCell(string[] p)
            {
                // Returns the second part first, so ["x", "y"] gives ("y", "x"). The array must
                // have exactly two parts, as WantedHasCellAndSpecies checks, because p[1] is out of
                // range for a one-part array.
                return (p[1], p[0]);
            }

            internal string ShiftCaseName(ShiftCase c)
            {
                return c.name;
            }

            /// <summary>
            /// Projects a (key, cell) pair to its key; IndexOfKeyedCell projects the same pair to
            /// the cell's index.
            /// </summary>
            internal string KeyOfKeyedCell((string k, Cell c) p)
            {
                return p.k;
            }

            internal string IndexOfKeyedCell((string k, Cell c) p)
            {
                return p.c.index;
            }

            /// <summary>
            /// True for cells holding two or more canopies; a null list counts as none.
            /// </summary>
            internal bool CellHasTwoCanopies(Cell c)
            {
                var canopies = c.canopies;
                return canopies != null && canopies.Count > 1;
            }

            internal JObject TreeEntityRecord2((string kind, JObject entity) e)
            {
                return e.entity;
            }

            internal bool IsMappedPreExistingTree(JObject p)
            {
                // First half of IsMappedTreeThatFalls's test: "preExisting" is literally true and
                // "canopyIds" is a JSON array.
                return (bool?)p["preExisting"] == true && p["canopyIds"] is JArray;
            }

            internal bool FellsAtItsGrowth(JObject p)
            {
                // Second half of IsMappedTreeThatFalls's test: DeadTreeView.Fells on the species
                // and growth, with growth taken as 1 when the field is missing or null.
                return DeadTreeView.Fells((string)p["species"], (int?)p["growth"] ?? 1);
            }

            internal string CanopyIdText2(JToken c)
            {
                return (string)c;
            }

            internal string SameCanopyId(string c)
            {
                return c;
            }

            internal string CanopyIdText3(JToken c)
            {
                return (string)c;
            }

            internal bool HasCrownFootprint(Torlavex.World.MappedCanopies.Footprint? f)
            {
                // True when the nullable footprint holds a value.
                return f != null;
            }

            internal string CanopyIdText4(JToken c)
            {
                return (string)c;
            }

            internal string SameCanopyId2(string c)
            {
                return c;
            }

            internal string SameCanopyId3(string c)
            {
                return c;
            }

            internal bool IsGiveFeedbackButton(VisualElement e)
            {
                // Finds the button whose text is exactly "Give Feedback / Report Bugs". The pattern
                // match rejects other element types before any text is read, and
                // IsGiveFeedbackButtonToReopen tests the same thing.
                return e is Button b && b.text == "Give Feedback / Report Bugs";
            }

            internal bool IsFeedbackSubmitButtonForEmpty(VisualElement e)
            {
                // Finds a button carrying the "feedback-submit" class, whatever its text.
                // IsFeedbackSubmitButtonToSend tests the same thing.
                return e is Button && e.ClassListContains("feedback-submit");
            }

            internal bool IsIncludeImagesButton(VisualElement e)
            {
                // The text ends in the single ellipsis character, so a label written with three
                // dots does not match.
                return e is Button b && b.text == "Include images…";
            }

            internal bool IsFeedbackAttachmentTile(VisualElement e)
            {
                return e.name == "feedback-tile";
            }

            internal bool IsDialogCloseXToMeasure(VisualElement e)
            {
                // Finds a button carrying the "dialog-x" class. IsDialogCloseXToPress tests the
                // same thing.
                return e is Button b && b.ClassListContains("dialog-x");
            }

            internal bool IsDialogCloseXToPress(VisualElement e)
            {
                return e is Button b && b.ClassListContains("dialog-x");
            }

            internal bool IsGiveFeedbackButtonToReopen(VisualElement e)
            {
                return e is Button b && b.text == "Give Feedback / Report Bugs";
            }

            internal bool IsShowWhatIsSentButton(VisualElement e)
            {
                // IsShowWhatIsSentButton, IsShowWhatIsSentButtonBeforeHide and
                // IsShowWhatIsSentButtonAfterHide look for the "Show what is sent" text and
                // IsHideWhatIsSentButton looks for "Hide what is sent", so a test can find the
                // button under either label.
                return e is Button b && b.text == "Show what is sent";
            }

            internal bool IsShowWhatIsSentButtonBeforeHide(VisualElement e)
            {
                return e is Button b && b.text == "Show what is sent";
            }

            internal bool IsHideWhatIsSentButton(VisualElement e)
            {
                return e is Button b && b.text == "Hide what is sent";
            }

            internal bool IsShowWhatIsSentButtonAfterHide(VisualElement e)
            {
                return e is Button b && b.text == "Show what is sent";
            }

            internal string FeedbackDetailText(Label l)
            {
                return l.text;
            }

            internal bool IsFeedbackServerFolderLink(VisualElement e)
            {
                // Matches any element carrying the "feedback-server-folder" class, whatever its
                // type.
                return e.ClassListContains("feedback-server-folder");
            }

            internal bool IsFeedbackSubmitButtonToSend(VisualElement e)
            {
                return e is Button && e.ClassListContains("feedback-submit");
            }

            internal string NameOfProperty(JProperty p)
            {
                return p.Name;
            }

            internal bool HasProgression()
            {
                // Guards the progression state. IsGodMode, RunsGoodConfigWithoutGod, RunsGoodConfig
                // and HasNoXp dereference ProgressionState.Current and rely on this having returned
                // true.
                return ProgressionState.Current != null;
            }

            internal bool IsNonWildTree((string kind, JObject entity) e)
            {
                // Keeps tree entities unless "wild" is literally true. A missing "wild" field
                // casts to null, so those trees are kept.
                return e.kind == "tree" && (bool?)e.entity["wild"] != true;
            }

            internal bool HasPositiveSeq((Cell c, long seq) t)
            {
                // Keeps entries with a positive sequence number; zero and negative ones are
                // dropped.
                return t.seq > 0;
            }

            internal string FenceSegmentText(JToken s)
            {
                return (string)s;
            }

            internal bool IsDrawnEffectPiece(VisualElement e)
            {
                // Matches leaf elements that are actually laid out: no children, a resolved
                // display other than None, and a world bound wider than zero. Collapsed or hidden
                // leaves are therefore skipped.
                return e.childCount == 0 && e.resolvedStyle.display != DisplayStyle.None && e.worldBound.width > 0;
            }

            internal string IdTokenText(JToken id)
            {
                return (string)id;
            }

            internal bool VerbPlaceIsNotNone((Verb verb, string loc) p)
            {
                // Drops pairs whose location is the text "none". A null location still passes and
                // is printed as "inside" by VerbPlaceText.
                return p.loc != "none";
            }

            internal string VerbPlaceText((Verb verb, string loc) p)
            {
                return string.Format("{0}: {1}", p.verb, p.loc ?? "inside");
            }

            internal bool VerbPlaceIsInside((Verb verb, string loc) p)
            {
                // Selects pairs with a null location, which InsideVerbPlaceText prints as the verb
                // followed by ": inside".
                return p.loc == null;
            }

            internal string InsideVerbPlaceText((Verb verb, string loc) p)
            {
                return string.Format("{0}: {1}", p.verb, p.loc ?? "inside");
            }

            internal long SeqOfCellEntry((Cell c, long seq) t)
            {
                return t.seq;
            }

            internal string LandCountText((VisualElement land, Label count) pair)
            {
                // Reads the count label's text from a (land, count) pair and ignores the land
                // element.
                return pair.count.text;
            }

            internal bool IsShortOfFertilizer(JObject e)
            {
                // Matches refusals whose "reason" is exactly "not-enough-fertilizer"; IsShortOfWood
                // does the same for "not-enough-wood".
                return (string)e["reason"] == "not-enough-fertilizer";
            }

            internal Cell CellOfCellEntry((Cell c, long seq) t)
            {
                return t.c;
            }

            internal long SeqOfCellEntry2((Cell c, long seq) t)
            {
                return t.seq;
            }

            internal bool IsFertilizeVerbJob(JobHandle j)
            {
                // Keeps only jobs whose verb is Fertilize.
                return j.Verb == JobVerb.Fertilize;
            }

            internal string SegmentKeyOfLine((string, string) l)
            {
                // Turns a pair of ids into the key SiteRules.SegmentKey builds from them, passing
                // them in the order given. SegmentKeyOfLine2 does the same.
                return SiteRules.SegmentKey(l.Item1, l.Item2);
            }

            internal bool IsShortOfWood(JObject s)
            {
                return (string)s["reason"] == "not-enough-wood";
            }

            internal string SegmentKeyOfLine2((string, string) l)
            {
                return SiteRules.SegmentKey(l.Item1, l.Item2);
            }

            internal int JobTotal(JobHandle j)
            {
                // Projects a job to its Total; JobTotal2 is the same.
                return j.Total;
            }

            internal int JobTotal2(JobHandle j)
            {
                return j.Total;
            }

            internal bool IsNotDeadTree(JToken t)
            {
                // Keeps tokens that FallenTrees.IsDead does not report as dead.
                return !FallenTrees.IsDead(t);
            }

            internal bool IsGodMode()
            {
                // Reads the God flag and throws if ProgressionState.Current is null, so callers
                // check HasProgression or HasProgressionForGameplayPanel first.
                return ProgressionState.Current.God;
            }

            internal string SameId(string id)
            {
                return id;
            }

            internal float FenceCellDistanceSquared(Cell c)
            {
                // Squared distance of the cell from the origin in the x–z plane, used as a sort key
                // without a square root. A cell at x 3, z 4 gives 25. Ordering matches true
                // distance because squaring keeps the order of non-negative values.
                // Frame5CellDistanceSquared, RazeCellDistanceSquared and
                // HexDistanceSquaredFromOrigin compute the same.
                return c.x * c.x + c.z * c.z;
            }

            internal (string, string) FenceLinePair(string a, string b)
            {
                // Packs two strings into a tuple in the given order; FenceLinePair2 is the same.
                return (a, b);
            }

            internal (string, string) FenceLinePair2(string a, string b)
            {
                return (a, b);
            }

            internal JObject FenceConnectIntent((string, string) pair)
            {
                // Builds a "fence.connect" intent from the first id to the second, with "long" set
                // to false. Swapping the pair swaps from and to.
                return new JObject
                {
                    ["type"] = "fence.connect", ["from"] = pair.Item1, ["to"] = pair.Item2, ["long"] = false
                };
            }

            internal int SameCount(int n)
            {
                return n;
            }

            internal IEnumerable<string> PostsOfFenceLine(string line)
            {
                // Splits a line on '|' into its items, keeping empty items between adjacent
                // separators.
                return line.Split('|');
            }

            internal bool IsFencePairItem(string item)
            {
                // Detects strings that contain a '|' character.
                return item.Contains('|');
            }

            internal string FencePostIdText(JToken p)
            {
                return (string)p;
            }

            internal string SameFenceKey(string k)
            {
                return k;
            }

            internal bool IsWoodenGate(SiteProp prop)
            {
                // Matches props whose type is exactly "wooden-gate".
                return prop.Type == "wooden-gate";
            }

            internal float PropPositionX(SiteProp prop)
            {
                return prop.Position.x;
            }

            /// <summary>
            /// Takes a point's x and z into a vector's x and y for flat distance checks.
            /// </summary>
            internal Vector2 BoundaryPointFlat(Point point)
            {
                return new Vector2(point.x, point.z);
            }

            internal float FlatSquaredLength(Vector2 point)
            {
                // Squared length of the vector, so (3, 4) gives 25. It orders points by distance
                // from the origin without a square root.
                return point.sqrMagnitude;
            }

            internal bool IsShownDecorItemCount(VisualElement e)
            {
                // Matches either count element name, but only while it is displayed. A count
                // hidden with display None is ignored.
                return (e.name == "decor-item-count" || e.name == "frame-decor-item-count") && e.resolvedStyle.display != DisplayStyle.None;
            }

            internal float FlowerSupplyCellX(Cell c)
            {
                return c.x;
            }

            internal float FlowerSupplyCellZ(Cell c)
            {
                return c.z;
            }

            internal bool IsFlowerSupplyPot(JObject item)
            {
                // Matches inventory items by exact "item" id; IsFlowerSupplyPuaKala does the same
                // for "pua-kala".
                return (string)item["item"] == "terracotta-pot";
            }

            internal bool IsFlowerSupplyPuaKala(JObject item)
            {
                return (string)item["item"] == "pua-kala";
            }

            internal bool IsPuaKalaTileCount(VisualElement e)
            {
                // Finds the count element of the pua-kala decor tile by its exact name;
                // IsOhaiTileCount does the same for ohai.
                return e.name == "decor-tile-count-pua-kala";
            }

            internal bool IsOhaiTileCount(VisualElement e)
            {
                return e.name == "decor-tile-count-ohai";
            }

            internal (string, long) ChosenDecorKey((Cell c, long n) p)
            {
                // Flattens a (cell, count) pair to (cell index, count). The result compares by
                // value, not by cell reference.
                return (p.c.index, p.n);
            }

            internal bool IsWindowFocused()
            {
                return Application.isFocused;
            }

            internal bool PouchSlotHasSeeds(PouchSlotView p)
            {
                // A pouch slot counts only if it holds a species and at least one seed.
                // PouchSlotHasSeedsForFrame5Menu applies the same rule, and PouchSlotHasSpecies
                // drops the seed condition.
                return p.Species != null && p.Seeds > 0;
            }

            internal bool AlwaysTrue()
            {
                return true;
            }

            internal string MovedTitleItemName((string stage, Rect bound) b)
            {
                return b.stage;
            }

            internal bool IsInfoTitleItem((string stage, Rect bound) b)
            {
                // Marks the entry whose stage text is exactly "the (i)"; IsPlayArrowTitleItem marks
                // the one whose stage is "▶".
                return b.stage == "the (i)";
            }

            internal bool IsPlayArrowTitleItem((string stage, Rect bound) b)
            {
                return b.stage == "▶";
            }

            internal string TitleItemName((string stage, Rect bound) b)
            {
                return b.stage;
            }

            internal string WholeNumberText(float d)
            {
                // Rounds to a whole number for display in the current culture, so 2.6 becomes "3".
                return d.ToString("0");
            }
            internal bool IsBrushSevenButton(VisualElement e)

            {
                // Matches only a button whose element name is "brush-7", not its text.
                return e is Button b && b.name == "brush-7";
            }

            internal (string, Rect) DiscPlanTuple(KeyValuePair<string, Rect> pair)
            {
                // Converts a dictionary entry to a (key, rect) tuple.
                return (pair.Key, pair.Value);
            }

            internal float Frame5CellDistanceSquared(Cell c)
            {
                return c.x * c.x + c.z * c.z;
            }

            internal string FaintButtonName(Button b)
            {
                return b.name;
            }

            internal bool PouchSlotHasSeedsForFrame5Menu(PouchSlotView p)
            {
                return p.Species != null && p.Seeds > 0;
            }

            internal bool IsShownVerbDisc(VisualElement d)
            {
                // Checks d for null before calling Frame5Shows, so a missing element counts as not
                // shown.
                return d != null && PlayerSelfTest.Frame5Shows(d);
            }

            internal float VerbDiscFoot(VisualElement d)
            {
                // yMax is the element's bottom edge in panel space, where y grows downwards.
                return d.worldBound.yMax;
            }

            internal Rect TopDiscBounds(VisualElement d)
            {
                return d.worldBound;
            }

            internal string AccordionPartName(VisualElement p)
            {
                return p.name;
            }

            internal VisualElement StockItemElement((VisualElement box, Label count) i)
            {
                // Keeps the box element of a (box, count) pair.
                return i.box;
            }

            internal bool StockItemStillShows(VisualElement e)
            {
                // True while the element still shows any sign of being visible or usable:
                // Frame5Shows reports it, its resolved opacity is above 0.01, or it is a button
                // that still takes pointer picks.
                return PlayerSelfTest.Frame5Shows(e) || e.resolvedStyle.opacity > 0.01f || (e is Button && e.pickingMode == PickingMode.Position);
            }

            internal string FoldedStockItemName(VisualElement e)
            {
                return e.name;
            }

            internal bool StockItemNotFullyShown(VisualElement e)
            {
                // The mirror of StockItemStillShows: true while any sign of being fully shown is
                // missing, meaning Frame5Shows is false, opacity is below 0.99, or it is a button
                // that ignores picks.
                return !PlayerSelfTest.Frame5Shows(e) || e.resolvedStyle.opacity < 0.99f || (e is Button && e.pickingMode == PickingMode.Ignore);
            }

            internal string NotReturnedStockItemName(VisualElement e)
            {
                return e.name;
            }

            internal string IdOfItemPair((string id, string item) p)
            {
                return p.id;
            }

            internal bool HasProgressionForGameplayPanel()
            {
                return ProgressionState.Current != null;
            }

            internal string HexByte(byte b)
            {
                // Formats a byte as two lowercase hex digits, so 10 gives "0a" and 255 gives "ff".
                // Joining these over a byte array gives a lowercase hex string.
                return b.ToString("x2");
            }

            internal bool RunsGoodConfigWithoutGod()
            {
                // True only when the config digest equals this fixed lowercase hex string and God
                // mode is off. RunsGoodConfig checks the same string without the God condition.
                return ProgressionState.Current.ConfigSha256 == "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d" && !ProgressionState.Current.God;
            }

            internal bool IsDevGroupButton(Button b)
            {
                // Section buttons are recognised by a leading "▶ " or "▼ " marker. DevGroupName
                // then strips those two characters, so "▶ Trees" gives "Trees".
                return b.text.StartsWith("▶ ") || b.text.StartsWith("▼ ");
            }

            internal string DevGroupName(Button b)
            {
                // Assumes the text is at least two characters long, which IsDevGroupButton
                // guarantees.
                return b.text.Substring(2);
            }

            internal string GameplayHeadingText(Label l)
            {
                return l.text;
            }

            internal bool IsDefaultConfigInForce(Button b)
            {
                // Needs the text to begin with "✓ Default", while IsDefaultConfigButton accepts
                // "Default" anywhere in the text.
                return b.text.StartsWith("✓ Default");
            }

            internal string GameplayConfigText(Button b)
            {
                return b.text;
            }

            internal bool IsBrokenTreeCard(Button c)
            {
                // Looks inside the button for the first Label with the "datafile-name" class. When
                // there is none, the null-conditional yields null and the match fails instead of
                // throwing.
                return c.Q<Label>(null, "datafile-name")?.text == "broken-tree.json";
            }

            internal string GameplayConfigTextAfterUpload(Button b)
            {
                return b.text;
            }

            internal bool IsDefaultConfigButton(Button b)
            {
                return b.text.Contains("Default");
            }

            internal bool RunsGoodConfig()
            {
                return ProgressionState.Current.ConfigSha256 == "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d";
            }

            internal bool HasNoXp()
            {
                // Passes only while the progression shows no experience at all.
                return ProgressionState.Current.Xp == 0;
            }

            internal bool IsFloorFootstep((Footsteps.Surface surface, bool indoors) s)
            {
                // Keeps indoor footstep samples. FootstepSurface projects their surface and
                // IsWoodFootstep tests it for Wood.
                return s.indoors;
            }

            internal Footsteps.Surface FootstepSurface((Footsteps.Surface surface, bool indoors) s)
            {
                return s.surface;
            }

            internal string FootstepText((Footsteps.Surface surface, bool indoors) s)
            {
                // Labels a sample "floor" when indoors and "lawn" otherwise, followed by the
                // surface's enum name, so (Wood, true) gives "floor Wood".
                return (s.indoors ? "floor " : "lawn ") + s.surface;
            }

            internal bool IsWoodFootstep(Footsteps.Surface s)
            {
                return s == Footsteps.Surface.Wood;
            }

            internal long SameLongValue(long t)
            {
                return t;
            }

            internal bool CellIsPresent(Cell c)
            {
                return c != null;
            }

            internal float FlatPointX(Vector2 p)
            {
                return p.x;
            }

            internal float FlatPointX2(Vector2 p)
            {
                return p.x;
            }

            internal float FlatPointY(Vector2 p)
            {
                return p.y;
            }

            internal float FlatPointY2(Vector2 p)
            {
                return p.y;
            }

            internal Vector2 FlatSum(Vector2 a, Vector2 b)
            {
                // Sums two vectors component-wise; FlatSum2 is the same.
                return a + b;
            }

            internal Vector2 FlatSum2(Vector2 a, Vector2 b)
            {
                return a + b;
            }

            internal string GraphicsOptionId(GraphicsOption option)
            {
                return option.Id;
            }

            internal string GraphicsHeadingText(Label l)
            {
                return l.text;
            }

            internal string GraphicsElementName(VisualElement e)
            {
                return e.name;
            }

            internal bool IsOptionOffDefault(GraphicsOption option)
            {
                // True when a changeable option sits away from its default by more than half a
                // step, with 0.01 as the floor. With Step 0.1 the threshold is 0.05, so Get 0.8
                // against default 0.7 differs by 0.1 and counts as changed. With Step 0 the
                // threshold is 0.01.
                return option.Changeable && Mathf.Abs(option.Get() - option.Default()) > Mathf.Max(0.01f, option.Step / 2f);
            }

            internal string OptionWithDefaultText(GraphicsOption option)
            {
                // Prints the option id, its current value and its default for the log.
                return string.Format("{0} {1} (default {2})", option.Id, option.Get(), option.Default());
            }

            internal bool IsOptionChangeable(GraphicsOption o)
            {
                return o.Changeable;
            }

            internal bool IsToggleOption(GraphicsOption option)
            {
                return option.Type == GraphicsOption.Kind.Toggle;
            }

            internal bool ToggleDisagreesWithOption((GraphicsOption option, Toggle toggle) pair)
            {
                // Relational operators bind tighter than !=, so this compares the toggle's value
                // with Get() > 0.5f. A toggle that is on while Get returns 0.3 is reported, and a
                // null toggle never is.
                return pair.toggle != null && pair.toggle.value != pair.option.Get() > 0.5f;
            }

            internal string OptionIdOfToggleRow((GraphicsOption option, Toggle toggle) pair)
            {
                return pair.option.Id;
            }

            internal bool IsKiaweCrownTest(GraphicsTest t)
            {
                // Selects the graphics test by exact id; IsHexFitClosePairTest and
                // IsHexFitCrowdedHexTest do the same for the hex-fit cases.
                return t.id == "kiawe-crown-1600";
            }

            internal void LogRefusedIntent(JObject intent, bool accepted, string reason)
            {
                // Intent callback: accepted intents are ignored. A refused one is logged with its
                // type, item, cell and the reason, and missing fields print as empty text.
                if (!accepted) Debug.Log(string.Format("SelfTest: the authority refused {0} {1} in {2}: {3}", intent["type"], intent["item"], intent["cell"], reason));
            }

            internal float GroundFlowerCellX(Cell c)
            {
                return c.x;
            }

            internal long GroundFlowerItemNumber(JObject item)
            {
                // Reads the "n" count as a long; GroundFlowerItemNumber2, GroundFlowerItemNumber3,
                // GroundFlowerItemNumber4 and GroundFlowerItemNumber5 read it the same way.
                return (long)item["n"];
            }

            internal long GroundFlowerItemNumber2(JObject item)
            {
                return (long)item["n"];
            }

            internal long GroundFlowerItemNumber3(JObject item)
            {
                return (long)item["n"];
            }

            internal long GroundFlowerItemNumber4(JObject item)
            {
                return (long)item["n"];
            }

            internal long GroundFlowerItemNumber5(JObject item)
            {
                return (long)item["n"];
            }

            internal bool IsKoaTreeEntity((string, JObject) e)
            {
                // Keeps tree entities whose species is exactly "acacia-koa".
                return e.Item1 == "tree" && (string)e.Item2["species"] == "acacia-koa";
            }

            internal JObject KoaTreeRecord((string, JObject) e)
            {
                return e.Item2;
            }

            internal int ThirdOfCellTriple((Cell, long, int) p)
            {
                // Projects a triple to its third element, the int.
                return p.Item3;
            }

            internal bool IsPastStartSpeed(float s)
            {
                // Threshold checks on a float: IsPastStartSpeed passes above 0.05, IsPastFullSpeed
                // above 3.8 and IsStoppedSpeed below 0.01, all with exclusive bounds.
                return s > 0.05f;
            }

            internal bool IsPastFullSpeed(float s)
            {
                return s > 3.8f;
            }

            internal float TrackSampleFrameTime((float, Vector2, Vector3, float) s)
            {
                return s.Item1;
            }

            internal bool IsStoppedSpeed(float s)
            {
                return s < 0.01f;
            }

            internal string FootstepSurfaceCountText(int c, int i)
            {
                // Formats one slot of a per-surface count array. Counts of zero or less give null,
                // which HasSurfaceCountText filters out.
                if (c <= 0) return null;
                // Index i is cast to the Footsteps.Surface member with that numeric value and
                // printed by name with its count.
                return string.Format("{0} {1}", (Footsteps.Surface)i, c);
            }

            internal bool HasSurfaceCountText(string s)
            {
                return s != null;
            }

            internal bool IsSteadyFootfall((float, Vector2) h)
            {
                // Keeps entries whose first value is at least 0.5, inclusive. FootfallSecondsText
                // passes that value to Num with the "0.000" format.
                return h.Item1 >= 0.5f;
            }

            internal string FootfallSecondsText((float, Vector2) h)
            {
                return PlayerSelfTest.Num(h.Item1, "0.000");
            }

            internal bool IsPastureFreeCell(Cell c)
            {
                // Keeps cells that have no pasture.
                return c.pasture == null;
            }
            internal bool IsHexFitClosePairTest(GraphicsTest t)
            {
                return t.id == "hex-fit-close-pair";
            }

            internal bool IsHexFitCrowdedHexTest(GraphicsTest t)
            {
                return t.id == "hex-fit-crowded-hex";
            }

            internal string SpeciesOfHexFitPlant(JObject s)
            {
                return (string)s["species"];
            }

            internal void LogSkippedWalkBeat(JobHandle handle, string hex)
            {
                // Math.Min keeps Substring in range, so the job id is cut to six characters and
                // shorter ids print whole.
                Debug.Log("SelfTest: hex-fit: a walk beat skipped hex " + hex + " (job " + handle.Id.Substring(0, Math.Min(6, handle.Id.Length)) + ").");
            }

            internal string GardenPlantId((string, JObject) e)
            {
                return (string)e.Item2["id"];
            }

            internal WalkState WalkOfJob(JobHandle h)
            {
                return h.WalkNow;
            }

            internal bool IsWalkUnderway(WalkState w)
            {
                // A walk counts as active only when it exists and has at least one entry.
                return w != null && w.Entries.Count > 0;
            }

            internal bool IsGrowSelectedButton(VisualElement e)
            {
                return e is Button b && b.text == "Grow selected · next stage";
            }

            internal bool IsDocumentRootShown(UIDocument d)
            {
                // Reads the inline style display, not the resolved style, so a root hidden only
                // through a stylesheet still passes.
                return d.rootVisualElement != null && d.rootVisualElement.style.display.value != DisplayStyle.None;
            }

            internal IEnumerable<ResidentView> ResidentsOfGroup(ResidentGroupView g)
            {
                return g.Residents;
            }

            internal (int, int) IntPair(int a, int b)
            {
                return (a, b);
            }

            internal (int a, int b) NamedIntPair((int, int) a)
            {
                // Gives an unnamed int pair the field names a and b.
                return (a.Item1, a.Item2);
            }

            internal string HexFitPlantId(JObject d)
            {
                return (string)d["id"];
            }

            internal bool IsMidHeightCrown(Torlavex.World.MappedCanopies.Footprint f)
            {
                // Keeps canopy footprints whose height is from 4 to 14 inclusive.
                // CrownDistanceSquared supplies their squared x–z distance for ordering by nearness
                // to the origin.
                return f.Height >= 4 && f.Height <= 14;
            }

            internal float CrownDistanceSquared(Torlavex.World.MappedCanopies.Footprint f)
            {
                return f.X * f.X + f.Z * f.Z;
            }

            internal bool IsFreeBareCellForRaze(Cell c)
            {
                // A cell must pass NothingStandsOn and also SoilValue.BarePlantable. IsFreeCellForRaze
                // applies NothingStandsOn alone.
                return PlayerSelfTest.NothingStandsOn(c) && SoilValue.BarePlantable(c);
            }

            internal float RazeCellDistanceSquared(Cell c)
            {
                return c.x * c.x + c.z * c.z;
            }

            internal string RazeCellIndex(Cell c)
            {
                return c.index;
            }

            internal bool IsFreeCellForRaze(Cell c)
            {
                return PlayerSelfTest.NothingStandsOn(c);
            }

            internal bool IsKnownSpeciesEntry(SpeciesCatalog.Entry e)
            {
                return e != null;
            }

            internal string IndexOfPlantablePair((Cell cell, SpeciesCatalog.Entry plantable) h)
            {
                // Keys a (cell, plantable) pair by the cell's index.
                return h.cell.index;
            }

            internal string PlantableCellIndex(Cell c)
            {
                return c.index;
            }

            internal float HexDistanceSquaredFromOrigin(Cell c)
            {
                return c.x * c.x + c.z * c.z;
            }

            internal float HexXCoordinate(Cell c)
            {
                return c.x;
            }

            internal string HexIndexText(Cell c)
            {
                return c.index;
            }

            internal float InvariantFloatOrNaN(string v)
            {
                // Parses with the invariant culture, so "1.5" gives 1.5 whatever the machine
                // locale. Text that does not parse, such as "abc", gives NaN instead of throwing,
                // and NaN compares false with every number.
                return float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : float.NaN;
            }

            internal string HexIndexText2(Cell c)
            {
                return c.index;
            }

            internal float WorldPointX(Vector3 p)
            {
                return p.x;
            }

            internal float WorldPointX2(Vector3 p)
            {
                return p.x;
            }

            internal float WorldPointY(Vector3 p)
            {
                return p.y;
            }

            internal float WorldPointY2(Vector3 p)
            {
                return p.y;
            }

            internal bool IsWindowFocusedOnReturn()
            {
                return Application.isFocused;
            }

            internal bool IsWindowUnfocused()
            {
                // The negation of IsWindowFocusedOnReturn and IsWindowFocusedAfterLoad, true while
                // the application window lacks focus.
                return !Application.isFocused;
            }

            internal bool IsWindowFocusedAfterLoad()
            {
                return Application.isFocused;
            }

            internal bool IsGraphicsEntryButton(VisualElement e)
            {
                // Matches buttons carrying the "graphics-toggle" class.
                return e is Button && e.ClassListContains("graphics-toggle");
            }

            internal bool IsFreezeCycleLabel(Label l)
            {
                // Matches a label by its leading text, so any suffix after "Freeze day/night
                // cycle" is allowed.
                return l.text.StartsWith("Freeze day/night cycle");
            }

            internal bool IsShownHelpScroll(VisualElement e)
            {
                // Matches a displayed ScrollView that holds at least one descendant Label with the
                // "help-term" class.
                return e is ScrollView && PlayerSelfTest.Displayed(e) && e.Query<Label>(null, "help-term").ToList().Count > 0;
            }
            internal void IgnoreServerSetting(ServerSetting _)
            {
            }

            internal void NoAction()
            {
            }

            internal bool PouchSlotHasSpecies(PouchSlotView p)
            {
                return p.Species != null;
            }
        }
    }
}
