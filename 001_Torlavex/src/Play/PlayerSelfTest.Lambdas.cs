/*
 * Named predicates, selectors, comparers and formatters for the self-test's LINQ queries, sorts
 * and failure messages, gathered in the nested Lambdas class. They filter placement tuples, decor
 * catalogue entries and looks, saved JSON records and logged actions, UI Toolkit elements matched
 * by exact name, class or visible text, and animal tuples. The class holds no state of its own; it
 * reads shared members such as ClickRiseRatio, RestVessels, Displayed and TextWidth. Methods that
 * read worldBound, contentRect or resolvedStyle report the last layout pass, so the test must let
 * the panel lay out before calling them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;
using Label = UnityEngine.UIElements.Label;
using Random = UnityEngine.Random;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class Lambdas
        {
            /// <summary>
            /// Placement tuples carry the placed item in Item1 and the plant kind in Item2. A null
            /// Item2 also passes, since only the exact string "anthurium" is rejected.
            /// </summary>
            internal bool NotAnthurium(ValueTuple<string, string, World.SiteData.Cell, long, long> p)
            {
                return p.Item2 != "anthurium";
            }

            internal bool IsKoaia(ValueTuple<string, string, World.SiteData.Cell, long, long> p)
            {
                return p.Item2 == "koaia";
            }

            /// <summary>
            /// Selects the placed item string, the same field IsKoaiaInTerracottaPot compares
            /// against "terracotta-pot".
            /// </summary>
            internal string PlacementItem(ValueTuple<string, string, World.SiteData.Cell, long, long> p)
            {
                return p.Item1;
            }

            /// <summary>
            /// Both fields must match, so a koaia in any other container, or a terracotta pot
            /// holding anything else, is rejected.
            /// </summary>
            internal bool IsKoaiaInTerracottaPot(ValueTuple<string, string, World.SiteData.Cell, long, long> p)
            {
                return p.Item1 == "terracotta-pot" && p.Item2 == "koaia";
            }

            /// <summary>
            /// The explicit string cast on a missing "item" key yields null, so records without
            /// that key never match.
            /// </summary>
            internal bool IsTerracottaPotRecord(JObject i)
            {
                return (string)i["item"] == "terracotta-pot";
            }

            /// <summary>
            /// Requires both keys: a potted-plant record with no "species" key, or a koaia stored
            /// under any other item, fails.
            /// </summary>
            internal bool IsPottedKoaiaRecord(JObject i)
            {
                return (string)i["item"] == "potted-plant" && (string)i["species"] == "koaia";
            }

            /// <summary>
            /// Comparing b to a rather than a to b reverses the order, so List.Sort puts higher
            /// scores first: scores 3 and 7 come out as 7, 3.
            /// </summary>
            internal int ByScoreDescending(ValueTuple<float, Vector2> a, ValueTuple<float, Vector2> b)
            {
                return b.Item1.CompareTo(a.Item1);
            }

            /// <summary>
            /// Lowest score first; the third tuple field plays no part in the order, so rows with
            /// equal scores keep no defined relative order.
            /// </summary>
            internal int ByScoreAscending(ValueTuple<float, Vector2, float> a, ValueTuple<float, Vector2, float> b)
            {
                return a.Item1.CompareTo(b.Item1);
            }

            /// <summary>
            /// Shifts only the x coordinate: a spot at (4, 2) becomes (4.1, 2).
            /// </summary>
            internal Vector2 NudgedPoint(ValueTuple<float, Vector2, float> r)
            {
                return r.Item2 + new Vector2(0.1f, 0);
            }

            internal Vector2 SpotPoint(ValueTuple<float, Vector2> s)
            {
                return s.Item2;
            }

            /// <summary>
            /// Maps the cell's x to x and its z to y, dropping height, so cells can be compared as
            /// flat points; CellAsPoint and CellFlatPoint do the same.
            /// </summary>
            internal Vector2 CellToPoint(SiteData.Cell c)
            {
                return new Vector2(c.x, c.z);
            }

            internal Vector2 CellAsPoint(SiteData.Cell c)
            {
                return new Vector2(c.x, c.z);
            }

            /// <summary>
            /// This filter and IsGroundFlowerTrailing share their first three conditions and differ
            /// only on Trails, so together they split every non-retired ground flower into exactly
            /// one of the two groups.
            /// </summary>
            internal bool IsGroundFlowerNotTrailing(Decor.Entry e)
            {
                return e.IsFlower && !e.OnTree && !e.Retired && !DecorLooks.LookOf(e.Id).Trails;
            }

            /// <summary>
            /// Yields the entry's FootprintCm so a query can rank or aggregate flowers by
            /// footprint; TrailingFootprint and GroundFlowerFootprint return the same field.
            /// </summary>
            internal int FootprintOf(Decor.Entry e)
            {
                return e.FootprintCm;
            }

            internal bool IsGroundFlowerTrailing(Decor.Entry e)
            {
                return e.IsFlower && !e.OnTree && !e.Retired && DecorLooks.LookOf(e.Id).Trails;
            }

            internal int TrailingFootprint(Decor.Entry e)
            {
                return e.FootprintCm;
            }

            internal string EntryId(Decor.Entry e)
            {
                return e.Id;
            }

            internal Vector2 CellFlatPoint(SiteData.Cell c)
            {
                return new Vector2(c.x, c.z);
            }

            /// <summary>
            /// Guards RootDisplay, which dereferences rootVisualElement without a check, so
            /// documents are filtered with this first.
            /// </summary>
            internal bool HasRoot(UIDocument d)
            {
                return d.rootVisualElement != null;
            }

            /// <summary>
            /// Reads the inline style, not the resolved one, so a display set only by a stylesheet
            /// shows up as an unset keyword here.
            /// </summary>
            internal StyleEnum<DisplayStyle> RootDisplay(UIDocument d)
            {
                return d.rootVisualElement.style.display;
            }

            /// <summary>
            /// The comparison is strict: a rise of 14.8 passes only when ClickRiseRatio is greater
            /// than 0.2.
            /// </summary>
            internal bool RiseNearFifteenCm(ValueTuple<SiteData.Cell, float> c)
            {
                return Mathf.Abs(c.Item2 - 15f) < ClickRiseRatio;
            }

            /// <summary>
            /// The null check on the look comes before the RestVessels lookup, and short-circuiting
            /// means entries with no look are dropped before that lookup runs.
            /// </summary>
            internal bool IsPlainGroundDecor(Decor.Entry e)
            {
                return !e.IsFlower && !e.Retired && !e.Lifts && DecorLooks.LookOf(e.Id) != null &&
                       !RestVessels.Contains(e.Id);
            }

            internal string DecorEntryId(Decor.Entry e)
            {
                return e.Id;
            }

            /// <summary>
            /// Key selectors for ordering cells along z and along x.
            /// </summary>
            internal float CellZ(SiteData.Cell c)
            {
                return c.z;
            }

            internal float CellX(SiteData.Cell c)
            {
                return c.x;
            }

            /// <summary>
            /// Pairs the tile's name with the problem text Hud.DecorPictureProblem reports for the
            /// tile's first descendant carrying the "decor-tile-picture" class. A tile without that
            /// descendant passes null on as the element.
            /// </summary>
            internal ValueTuple<string, string> TilePictureProblem(Button tile)
            {
                return new ValueTuple<string, string>(tile.name,
                    Hud.DecorPictureProblem(tile.Q(null, "decor-tile-picture"), false));
            }

            /// <summary>
            /// A null problem means the picture passed; any non-null text counts as a failure.
            /// </summary>
            internal bool HasProblem(ValueTuple<string, string> t)
            {
                return t.Item2 != null;
            }

            /// <summary>
            /// Joins name and problem with one space, for example the tile name followed by the
            /// reported text.
            /// </summary>
            internal string DescribeProblem(ValueTuple<string, string> t)
            {
                return t.Item1 + " " + t.Item2;
            }

            /// <summary>
            /// Tab and tile are found by exact element name, so renaming either element breaks the
            /// lookup.
            /// </summary>
            internal bool IsSeatingTab(VisualElement e)
            {
                return e.name == "decor-tab-Seating";
            }

            internal bool IsGardenBenchTile(VisualElement e)
            {
                return e.name == "decor-tile-garden-bench";
            }

            /// <summary>
            /// Both selectors return the third field of (string, long, string) placement tuples.
            /// </summary>
            internal string PlacementLabel(ValueTuple<string, long, string> p)
            {
                return p.Item3;
            }

            internal string PlacementTag(ValueTuple<string, long, string> p)
            {
                return p.Item3;
            }

            /// <summary>
            /// TryGetValue means looks missing from Decor.Catalog are skipped rather than throwing.
            /// Short-circuiting means the entry is read only when found and the look is listed.
            /// </summary>
            internal bool IsListedFloorDecor(DecorLooks.Look look)
            {
                return DecorLooks.Listed(look) && Decor.Catalog.TryGetValue(look.Id, out var entry) &&
                       !entry.OnTree && !entry.IsFlower;
            }

            internal string LookId(DecorLooks.Look look)
            {
                return look.Id;
            }

            internal bool IsFrameMenu(VisualElement e)
            {
                return e.name == "frame-menu";
            }

            /// <summary>
            /// Lets SelectMany flatten an array of seat arrays into one sequence.
            /// </summary>
            internal IEnumerable<Seat> SeatsOf(Seat[] s)
            {
                return s;
            }

            internal bool IsFlowerEntry(Decor.Entry entry)
            {
                return entry.IsFlower;
            }

            internal string FlowerEntryId(Decor.Entry entry)
            {
                return entry.Id;
            }

            /// <summary>
            /// Keeps only current decorations with exactly one palette and neither an attachment
            /// nor a light.
            /// </summary>
            internal bool IsSimpleDecoration(Decor.Entry row)
            {
                return !row.Retired && row.Kind == "decoration" && row.Palettes == 1 && row.Attach == null &&
                       row.Light == null;
            }

            internal bool IsGroundFlower(Decor.Entry entry)
            {
                return entry.IsFlower && !entry.OnTree && !entry.Retired;
            }

            internal int GroundFlowerFootprint(Decor.Entry entry)
            {
                return entry.FootprintCm;
            }

            /// <summary>
            /// Drops the light-strip and done frame names from a list of frame element names.
            /// </summary>
            internal bool IsNotLightStripOrDone(string name)
            {
                return name != "frame-decor-light-strip" && name != "frame-decor-done";
            }

            /// <summary>
            /// Marks (name, element) pairs whose lookup found no element, so their names can be
            /// reported as missing.
            /// </summary>
            internal bool IsMissing(ValueTuple<string, VisualElement> p)
            {
                return p.Item2 == null;
            }

            /// <summary>
            /// Dock rows are matched by class, so any number of elements can qualify.
            /// </summary>
            internal bool IsDockRow(VisualElement e)
            {
                return e.ClassListContains("dock-row");
            }

            internal bool IsDecorStrip(VisualElement e)
            {
                return e.name == "decor-strip";
            }

            internal bool IsDockRowElement(VisualElement e)
            {
                return e.ClassListContains("dock-row");
            }

            /// <summary>
            /// Reads the resolved style, so hiding by stylesheet counts. Only the button's own
            /// display is checked, so a button inside a hidden parent still passes.
            /// </summary>
            internal bool IsShownButton(VisualElement c)
            {
                return c is Button && c.resolvedStyle.display != DisplayStyle.None;
            }

            /// <summary>
            /// Name and panel-space bounds of a (name, element) pair, used to build a name-to-rect
            /// map.
            /// </summary>
            internal string PartName(ValueTuple<string, VisualElement> p)
            {
                return p.Item1;
            }

            internal Rect PartBounds(ValueTuple<string, VisualElement> p)
            {
                return p.Item2.worldBound;
            }

            internal bool IsListed(DecorLooks.Look look)
            {
                return DecorLooks.Listed(look);
            }

            internal bool IsMoveFrame(VisualElement e)
            {
                return e.name == "frame-decor-move";
            }

            internal bool IsRemoveFrame(VisualElement e)
            {
                return e.name == "frame-decor-remove";
            }

            internal bool IsSetFrame(VisualElement e)
            {
                return e.name == "frame-decor-set";
            }

            internal bool IsCancelFrame(VisualElement e)
            {
                return e.name == "frame-decor-cancel";
            }

            internal bool IsDecorMoveButton(VisualElement e)
            {
                return e.name == "frame-decor-move";
            }

            internal bool IsDecorRemoveButton(VisualElement e)
            {
                return e.name == "frame-decor-remove";
            }

            /// <summary>
            /// Matches on the pair's name field, not on the element's own name.
            /// </summary>
            internal bool IsCataloguePart(ValueTuple<string, VisualElement> p)
            {
                return p.Item1 == "frame-decor-catalogue";
            }

            internal bool IsCollectPart(ValueTuple<string, VisualElement> p)
            {
                return p.Item1 == "frame-decor-collect";
            }

            /// <summary>
            /// Formats as the key followed by Unity's Rect text, for example "frame-decor-set
            /// (x:10.00, y:20.00, width:40.00, height:30.00)".
            /// </summary>
            internal string DescribeBounds(KeyValuePair<string, Rect> p)
            {
                return $"{p.Key} {p.Value}";
            }

            internal string DescribeBoundsEntry(KeyValuePair<string, Rect> p)
            {
                return $"{p.Key} {p.Value}";
            }

            /// <summary>
            /// Looks offering only one choice are excluded, since there is nothing to pick between.
            /// </summary>
            internal bool IsListedWithChoices(DecorLooks.Look look)
            {
                return DecorLooks.Listed(look) && look.OfferedCount > 1;
            }

            internal int OfferedCount(DecorLooks.Look look)
            {
                return look.OfferedCount;
            }

            /// <summary>
            /// Drops null looks before further queries read their fields.
            /// </summary>
            internal bool IsLook(DecorLooks.Look look)
            {
                return look != null;
            }

            internal Rect SpanBounds(VisualElement s)
            {
                return s.worldBound;
            }

            /// <summary>
            /// Quotes the label text, then appends its panel-space bounds.
            /// </summary>
            internal string DescribeLabel(Label l)
            {
                return $"\"{l.text}\" {l.worldBound}";
            }

            /// <summary>
            /// Distance from a's right edge to b's left edge, assuming a lies left of b. With
            /// a.xMax 100 and b.xMin 108 the result is 8, but an overlap with b.xMin at 92 also
            /// gives 8.
            /// </summary>
            internal float GapBetween(Rect a, Rect b)
            {
                return Mathf.Abs(b.xMin - a.xMax);
            }

            /// <summary>
            /// Width and height selectors over rects; several exist only to name the quantity being
            /// measured.
            /// </summary>
            internal float WidthOf(Rect b)
            {
                return b.width;
            }

            internal float RowWidth(Rect b)
            {
                return b.width;
            }

            internal float TileWidth(Rect b)
            {
                return b.width;
            }

            internal float StripWidth(Rect b)
            {
                return b.width;
            }

            internal bool IsLightTestFrame(VisualElement e)
            {
                return e.name == "frame-decor-light-test";
            }

            internal float BoxWidth(Rect b)
            {
                return b.width;
            }

            internal float BoxHeight(Rect b)
            {
                return b.height;
            }

            internal float PanelWidth(Rect b)
            {
                return b.width;
            }

            internal float PanelHeight(Rect b)
            {
                return b.height;
            }

            internal bool IsLightTest(VisualElement e)
            {
                return e.name == "decor-light-test";
            }

            internal bool IsColourStrip(VisualElement e)
            {
                return e.name == "decor-colour-strip";
            }

            /// <summary>
            /// Filters out null strings, such as lookups that produced no text.
            /// </summary>
            internal bool IsNotNull(string s)
            {
                return s != null;
            }

            internal bool IsColourClose(VisualElement e)
            {
                return e.name == "decor-colour-close";
            }

            internal float CellXOf(SiteData.Cell c)
            {
                return c.x;
            }

            /// <summary>
            /// Keeps obstacles whose Step flag is false; IsNotStepObstacle is identical.
            /// </summary>
            internal bool IsNotStep(EyeLevel.Obstacle o)
            {
                return !o.Step;
            }

            internal bool IsNotStepObstacle(EyeLevel.Obstacle o)
            {
                return !o.Step;
            }

            /// <summary>
            /// Keeps wall points that are not corners.
            /// </summary>
            internal bool IsNotCorner(WallDraft.Point p)
            {
                return !p.Corner;
            }

            /// <summary>
            /// A frame cell counts only when it has "fr-cell", lacks "fr-decor-item" and passes
            /// Displayed.
            /// </summary>
            internal bool IsShownFrameCell(Button b)
            {
                return b.ClassListContains("fr-cell") && !b.ClassListContains("fr-decor-item") && Displayed(b);
            }

            /// <summary>
            /// Flags each shown, non-empty label whose text width exceeds the button's content
            /// width, or whose bounds stick out past either button edge, by more than half a point.
            /// With content width 80, text 80.4 passes and 80.6 is reported as "\"text\" 80.6 pt in
            /// name's 80 pt". ToList gathers the labels at once, but Where and Select stay lazy, so
            /// layout is read when the caller enumerates.
            /// </summary>
            internal IEnumerable<string> OverflowingLabels(Button b)
            {
                return b.Query<Label>().ToList().Where(l =>
                    Displayed(l) && l.text.Length > 0 && (TextWidth(l) > b.contentRect.width + 0.5f ||
                                                          l.worldBound.xMin < b.worldBound.xMin - 0.5f ||
                                                          l.worldBound.xMax > b.worldBound.xMax + 0.5f)).Select(l =>
                    $"\"{l.text}\" {TextWidth(l):0.#} pt in {b.name}'s {b.contentRect.width:0.#} pt");
            }

            internal string ButtonName(Button b)
            {
                return b.name;
            }

            internal bool IsSettingsButton(VisualElement e)
            {
                return e is Button && e.ClassListContains("settings-button");
            }

            /// <summary>
            /// Matched by visible caption, so a caption change breaks this lookup.
            /// </summary>
            internal bool IsAddSeedsButton(VisualElement e)
            {
                return e is Button b && b.text == "Add seeds";
            }

            /// <summary>
            /// enabledSelf is the button's own flag, so a choice inside a disabled parent still
            /// counts as enabled.
            /// </summary>
            internal bool IsEnabledSeedChoice(VisualElement e)
            {
                return e is Button && e.ClassListContains("seed-choice") && e.enabledSelf;
            }

            /// <summary>
            /// Matches logged actions of type "debug.seeds.add"; an action with no "type" key never
            /// matches.
            /// </summary>
            internal bool IsAddSeedsAction(JObject a)
            {
                return (string)a["type"] == "debug.seeds.add";
            }

            internal bool WasAddSeedsAction(JObject a)
            {
                return (string)a["type"] == "debug.seeds.add";
            }

            internal bool IsAddSeedsClose(VisualElement e)
            {
                return e is Button && e.name == "dev-add-seeds-close";
            }

            internal bool IsAddSeedsCloseButton(VisualElement e)
            {
                return e is Button && e.name == "dev-add-seeds-close";
            }

            /// <summary>
            /// The caption ends in a single ellipsis character, not three dots, and must match
            /// exactly.
            /// </summary>
            internal bool IsDatafilesButton(VisualElement e)
            {
                return e is Button b && b.text == "Save / Load datafiles…";
            }

            internal bool IsDatafilesSave(VisualElement e)
            {
                return e is Button && e.ClassListContains("datafiles-save-button");
            }

            internal bool IsDatafilesLoad(VisualElement e)
            {
                return e is Button && e.ClassListContains("datafiles-load-button");
            }

            internal bool IsDatafilesDelete(VisualElement e)
            {
                return e is Button && e.ClassListContains("datafiles-delete-button");
            }

            /// <summary>
            /// Tells the load dialog's Cancel apart from other Cancel buttons by requiring a
            /// sibling or nested "datafile-confirm-load" button under the same parent. A parentless
            /// button gives false.
            /// </summary>
            internal bool IsLoadConfirmCancel(VisualElement e)
            {
                return e is Button b && b.text == "Cancel" && b.parent?.Q<Button>(null, "datafile-confirm-load") !=
                    null;
            }

            internal bool IsConfirmLoad(VisualElement e)
            {
                return e is Button && e.ClassListContains("datafile-confirm-load");
            }

            internal bool IsConfirmLoadButton(VisualElement e)
            {
                return e is Button && e.ClassListContains("datafile-confirm-load");
            }

            internal bool IsLoadConfirmation(VisualElement e)
            {
                return e is Button && e.ClassListContains("datafile-confirm-load");
            }

            internal bool IsDatafilesDeleteButton(VisualElement e)
            {
                return e is Button && e.ClassListContains("datafiles-delete-button");
            }

            internal bool IsConfirmDelete(VisualElement e)
            {
                return e is Button && e.ClassListContains("datafile-confirm-delete");
            }

            internal bool IsAnimalsToggle(VisualElement e)
            {
                return e is Button && e.ClassListContains("animals-toggle");
            }

            internal bool IsAddGoat(VisualElement e)
            {
                return e is Button && e.ClassListContains("add-goat");
            }

            internal bool IsAnimalsPanel(VisualElement e)
            {
                return e.ClassListContains("animals-panel");
            }

            /// <summary>
            /// The class names, including their "+10" and "-30" parts, are matched as literal
            /// strings.
            /// </summary>
            internal bool IsGoatMealsStep(VisualElement e)
            {
                return e is Button && e.ClassListContains("goats-step-goats-meals+10");
            }

            internal bool IsGoatStarveStep(VisualElement e)
            {
                return e is Button && e.ClassListContains("goats-step-goats-starve-30");
            }

            internal bool IsGoatsReset(VisualElement e)
            {
                return e is Button && e.ClassListContains("goats-reset");
            }

            internal bool IsGraphicsToggle(VisualElement e)
            {
                return e is Button && e.ClassListContains("graphics-toggle");
            }

            internal string LabelText(Label l)
            {
                return l.text;
            }

            internal bool IsWindFollowsWeather(Label l)
            {
                return l.text == "Wind follows the weather";
            }

            internal string ButtonText(Button b)
            {
                return b.text;
            }

            /// <summary>
            /// The prefix includes the space after the play symbol, and the button must also pass
            /// Displayed.
            /// </summary>
            internal bool IsShownPlayButton(Button b)
            {
                return b.text.StartsWith("▶ ") && Displayed(b);
            }

            /// <summary>
            /// IsNullOrEmpty treats an empty tooltip the same as a missing one; LacksTooltip is the
            /// exact opposite.
            /// </summary>
            internal bool HasTooltip(Button b)
            {
                return !string.IsNullOrEmpty(b.tooltip);
            }

            internal bool LacksTooltip(Button b)
            {
                return string.IsNullOrEmpty(b.tooltip);
            }

            internal string UntippedButtonText(Button b)
            {
                return b.text;
            }

            internal bool IsHighlightAnimalsLabel(Label l)
            {
                return l.text == "Highlight animals";
            }

            /// <summary>
            /// Collects shown buttons, toggles and sliders that need a tooltip. Close buttons are
            /// skipped, and so are controls nested in a Scroller, such as a scroll bar's own
            /// slider.
            /// </summary>
            internal bool IsShownControl(VisualElement e)
            {
                return (e is Button || e is Toggle || e is Slider) && !e.ClassListContains("close-x") &&
                       e.GetFirstAncestorOfType<Scroller>() == null && Displayed(e);
            }

            /// <summary>
            /// Only the element and its direct parent are checked; a tooltip on a grandparent does
            /// not count.
            /// </summary>
            internal bool LacksOwnOrParentTooltip(VisualElement e)
            {
                return string.IsNullOrEmpty(e.tooltip) && string.IsNullOrEmpty(e.parent?.tooltip);
            }

            /// <summary>
            /// Names a control by its button text, or by its type name such as "Toggle" or "Slider"
            /// when it is not a button.
            /// </summary>
            internal string ControlName(VisualElement e)
            {
                return (e as Button)?.text ?? e.GetType().Name;
            }

            internal string PanelLabelText(Label l)
            {
                return l.text;
            }

            /// <summary>
            /// All four conditions must hold. The button must not be enabled itself, must be dimmed
            /// below 0.6 resolved opacity, and must carry exactly the tree-selection tooltip. The
            /// null check comes first, so a missing button gives false.
            /// </summary>
            internal bool IsTreeOnlyDimmed(Button b)
            {
                return b != null && !b.enabledSelf && b.resolvedStyle.opacity < 0.6f &&
                       b.tooltip == "Select one tree: click it in the field or pick its row in the hex panel";
            }

            /// <summary>
            /// Null-conditional reads let a missing button still print, with blank text and "off".
            /// Opacity shows two decimals, for example "Prune off 0.45" followed by the quoted
            /// tooltip.
            /// </summary>
            internal string DescribeTreeButton(Button b)
            {
                return
                    $"{b?.text} {(b?.enabledSelf == true ? "on" : "off")} {b?.resolvedStyle.opacity:0.00} “{b?.tooltip}”";
            }

            internal bool IsInterfaceToggle(VisualElement e)
            {
                return e is Button && e.ClassListContains("interface-toggle");
            }

            internal string InterfaceLabelText(Label l)
            {
                return l.text;
            }

            /// <summary>
            /// Palette buttons are found by the "palette-" name prefix.
            /// </summary>
            internal bool IsPaletteButton(Button b)
            {
                return b.name.StartsWith("palette-");
            }

            internal bool IsResetToggle(VisualElement e)
            {
                return e is Button && e.ClassListContains("reset-toggle");
            }

            /// <summary>
            /// Shown buttons other than close buttons.
            /// </summary>
            internal bool IsShownNonCloseButton(Button b)
            {
                return Displayed(b) && !b.ClassListContains("close-x");
            }

            internal string ResetButtonText(Button b)
            {
                return b.text;
            }

            /// <summary>
            /// Matched by exact label text, including the question mark.
            /// </summary>
            internal bool IsClearFencesLabel(VisualElement e)
            {
                return e is Label l && l.text == "Clear fences?";
            }

            internal bool IsSoundName(VisualElement e)
            {
                return e.ClassListContains("sound-name");
            }

            /// <summary>
            /// Relies on InterfaceOverflow.Problem's own ToString for the message text.
            /// </summary>
            internal string DescribeOverflow(InterfaceOverflow.Problem p)
            {
                return p.ToString();
            }

            internal string SoundNameText(Label n)
            {
                return n.text;
            }

            internal bool IsResetMap(VisualElement e)
            {
                return e is Button && e.ClassListContains("reset-map");
            }

            internal bool IsResetMapConfirm(VisualElement e)
            {
                return e is Button && e.ClassListContains("reset-map-confirm");
            }

            /// <summary>
            /// Actions with no "type" key count as non-reset, since null never equals "reset";
            /// IsNotResetAction is identical.
            /// </summary>
            internal bool IsNotReset(JObject a)
            {
                return (string)a["type"] != "reset";
            }

            internal bool IsCancelButton(Button b)
            {
                return b.text == "Cancel";
            }

            internal bool IsResetMapConfirmButton(VisualElement e)
            {
                return e is Button && e.ClassListContains("reset-map-confirm");
            }

            internal bool IsNotResetAction(JObject a)
            {
                return (string)a["type"] != "reset";
            }

            internal bool IsResetMapButton(VisualElement e)
            {
                return e is Button && e.ClassListContains("reset-map");
            }

            internal bool IsMapResetConfirm(VisualElement e)
            {
                return e is Button && e.ClassListContains("reset-map-confirm");
            }

            /// <summary>
            /// Keeps cells with no pasture assigned.
            /// </summary>
            internal bool HasNoPasture(SiteData.Cell c)
            {
                return c.pasture == null;
            }

            internal bool IsResetAction(JObject a)
            {
                return (string)a["type"] == "reset";
            }

            /// <summary>
            /// Yields the action's "type", or null when the key is missing.
            /// </summary>
            internal string ActionType(JObject a)
            {
                return (string)a["type"];
            }

            internal bool IsLoadButton(VisualElement e)
            {
                return e is Button && e.ClassListContains("datafiles-load-button");
            }

            internal bool IsLoadConfirm(VisualElement e)
            {
                return e is Button && e.ClassListContains("datafile-confirm-load");
            }

            internal string RepairLabelText(Label l)
            {
                return l.text;
            }

            internal bool IsConfirmRepair(VisualElement e)
            {
                return e is Button && e.ClassListContains("datafile-confirm-repair");
            }

            internal bool IsCancelRepair(VisualElement e)
            {
                return e is Button && e.ClassListContains("datafile-cancel-repair");
            }

            /// <summary>
            /// Null when the element has no classes.
            /// </summary>
            internal string FirstClass(VisualElement e)
            {
                return e.GetClasses().FirstOrDefault();
            }

            /// <summary>
            /// Prefix match, so any caption starting with "Diagnostics" qualifies.
            /// </summary>
            internal bool IsDiagnosticsButton(Button x)
            {
                return x.text.StartsWith("Diagnostics");
            }

            internal bool IsHighlightGoatsLabel(VisualElement e)
            {
                return e is Label l && l.text == "Highlight goats";
            }

            internal bool IsHighlightAnimalsElement(VisualElement e)
            {
                return e is Label l && l.text == "Highlight animals";
            }

            /// <summary>
            /// Unity's overloaded null check treats a destroyed object as null. activeInHierarchy
            /// is false when any parent is inactive, so the goat must really be visible in the
            /// scene.
            /// </summary>
            internal bool IsGoatShown(ValueTuple<string, GameObject, JObject> g)
            {
                return g.Item2 != null && g.Item2.activeInHierarchy;
            }

            /// <summary>
            /// True when the goat's record has a "deathAt" entry; a missing key or a null record
            /// gives false. HasDeathAt is identical.
            /// </summary>
            internal bool IsGoatDead(ValueTuple<string, GameObject, JObject> g)
            {
                return g.Item3?["deathAt"] != null;
            }

            internal bool IsChickenShown(ChickenVisual c)
            {
                return c.Root.activeInHierarchy;
            }

            /// <summary>
            /// Same rule as for goats: the object must exist and be active through its whole
            /// hierarchy.
            /// </summary>
            internal bool IsDogShown(ValueTuple<string, GameObject, DogState> d)
            {
                return d.Item2 != null && d.Item2.activeInHierarchy;
            }

            internal GameObject DogObject(ValueTuple<string, GameObject, DogState> d)
            {
                return d.Item2;
            }

            internal bool HasDeathAt(ValueTuple<string, GameObject, JObject> g)
            {
                return g.Item3?["deathAt"] != null;
            }

            internal GameObject GoatObject(ValueTuple<string, GameObject, JObject> g)
            {
                return g.Item2;
            }

            /// <summary>
            /// The pair's second transform must exist and be active; IsFirstShown and IsFirstActive
            /// check only the first.
            /// </summary>
            internal bool HasShownPartner(ValueTuple<Transform, Transform> b)
            {
                return b.Item2 != null && b.Item2.gameObject.activeInHierarchy;
            }

            internal bool IsFirstShown(ValueTuple<Transform, Transform> b)
            {
                return b.Item1.gameObject.activeInHierarchy;
            }

            internal bool IsFirstActive(ValueTuple<Transform, Transform> b)
            {
                return b.Item1.gameObject.activeInHierarchy;
            }

            internal Vector3 FirstPosition(ValueTuple<Transform, Transform> b)
            {
                return b.Item1.position;
            }

            /// <summary>
            /// Finds the row's first label with the "music-row-title" class; yields null when the
            /// row has none.
            /// </summary>
            internal string MusicRowTitle(Button r)
            {
                return r.Q<Label>(null, "music-row-title")?.text;
            }

            internal string TrackTitle(MusicCatalog.Track t)
            {
                return t.title;
            }

            internal string RowTitle(Button r)
            {
                return r.Q<Label>(null, "music-row-title")?.text;
            }

            /// <summary>
            /// A row of height 43 is flagged as short; one of 44 is not.
            /// </summary>
            internal bool IsShortRow(Button b)
            {
                return b.worldBound.height < 43.5f;
            }

            /// <summary>
            /// Height rounds to whole points, for example "music-row-2 43".
            /// </summary>
            internal string DescribeRowHeight(Button b)
            {
                return $"{b.name} {b.worldBound.height:0}";
            }

            internal bool IsPlaying(Button b)
            {
                return b.ClassListContains("music-playing");
            }

            internal string MusicLabelText(Label l)
            {
                return l.text;
            }

            /// <summary>
            /// The range must be exactly 0 to 1 by float equality; a null slider gives false.
            /// </summary>
            internal bool IsUnitSlider(Slider s)
            {
                return s != null && s.lowValue == 0 && s.highValue == 1;
            }

            internal string SliderLabelText(Label l)
            {
                return l.text;
            }

            /// <summary>
            /// Both fragments need their spaces. "Volume, 0 to 1 step" passes, but "Volume, 0 to
            /// 10" fails because " to 1 " is not followed by a space there.
            /// </summary>
            internal bool SaysZeroToOne(string h)
            {
                return h.Contains(", 0 ") && h.Contains(" to 1 ");
            }

            internal bool IsSliderDisabled(Slider s)
            {
                return !s.enabledSelf;
            }

            /// <summary>
            /// Null is rejected first. A null or empty infrastructure or canopy list both count as
            /// none, and the cell must also pass SoilValue.BarePlantable, not be excluded and have
            /// no pasture.
            /// </summary>
            internal bool IsBarePlantableCell(SiteData.Cell c)
            {
                return c != null && SoilValue.BarePlantable(c) && !c.excluded && c.pasture == null &&
                       (c.infrastructure == null || c.infrastructure.Count <= 0) &&
                       (c.canopies == null || c.canopies.Count <= 0);
            }

            /// <summary>
            /// Requires the label to sit at least two levels deep, since parent.parent is read
            /// without a check; the grandparent must carry "look-control".
            /// </summary>
            internal bool IsLookControlLabel(Label l)
            {
                return l.parent.parent.ClassListContains("look-control");
            }

            internal string LookLabelText(Label l)
            {
                return l.text;
            }

            /// <summary>
            /// Prints the fill's width over its parent's width, both rounded, for example
            /// "120/300"; the element must have a parent.
            /// </summary>
            internal string DescribeFillWidth(VisualElement f)
            {
                return $"{f.worldBound.width:0}/{f.parent.worldBound.width:0}";
            }

            internal bool IsSliderEnabled(Slider s)
            {
                return s.enabledSelf;
            }
        }
    }
}
