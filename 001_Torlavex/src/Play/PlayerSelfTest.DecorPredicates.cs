/*
 * Holds the small predicates, key selectors and formatters that the self-test hands to LINQ
 * queries and UI Toolkit lookups. Each method reads one seed record, visual element, job, map
 * cell, renderer, catalogue entry or tuple and returns a yes/no test, a sort key or a piece of
 * text. None of them keeps state between calls, so they can run in any order and any number of
 * times. The methods fall into groups: seed-bank panel and record checks, label and button layout
 * checks, map-cell distance and suitability keys, decoration menu and swatch element matches,
 * light and renderer inspections, and Decor.Entry filters. Several methods have identical bodies,
 * so changing one match rule may need the same change in its twin.
 */
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : UnityEngine.MonoBehaviour
    {
        private sealed partial class Predicates
        {
            /// <summary>
            /// One shared instance, created once when the type is first used, through which callers
            /// reach these instance methods.
            /// </summary>
            public static readonly Predicates Shared = new Predicates();

            public Predicates()
            {
            }

            /// <summary>
            /// Keeps seed records whose "species" entry casts to a non-null string; pairs with
            /// SeedSpecies, which then reads that same value.
            /// </summary>
            internal bool SeedHasSpecies(Newtonsoft.Json.Linq.JObject s)
            {
                return (string)s["species"] !=  null;
            }

            /// <summary>
            /// Matches only Button elements whose text contains the exact, case-sensitive phrase
            /// "See all accessions"; every other element type fails the pattern test before the
            /// text is read.
            /// </summary>
            internal bool IsSeeAllAccessionsButton(UnityEngine.UIElements.VisualElement e)
            {
                return e is UnityEngine.UIElements.Button button && button.text.Contains("See all accessions");
            }

            /// <summary>
            /// Both conditions must hold: the element is the named accessions list, and it does not
            /// carry the "hidden" class. A hidden list with the right name is rejected.
            /// </summary>
            internal bool IsShownAccessionsList(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "seed-bank-accessions" && !e.ClassListContains("hidden");
            }

            /// <summary>
            /// Class tests match on any one class in the element's class list, so an element with
            /// other classes besides "sb-dialog" still matches.
            /// </summary>
            internal bool IsSeedBankDialog(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("sb-dialog");
            }

            internal bool IsInventoryDialog(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("inventory-dialog");
            }

            /// <summary>
            /// Returns null when the record has no "species" value, which is why SeedHasSpecies or
            /// IsSpeciesNotNull filters come before or after this selector.
            /// </summary>
            internal string SeedSpecies(Newtonsoft.Json.Linq.JObject s)
            {
                return (string)s["species"];
            }

            /// <summary>
            /// Drops null strings from a selected sequence, such as species names from SeedSpecies;
            /// empty strings still pass.
            /// </summary>
            internal bool IsSpeciesNotNull(string s)
            {
                return s !=  null;
            }

            /// <summary>
            /// Rows are (name, value, warn) triples; this and ValueOfInfoRow both pick the value
            /// text.
            /// </summary>
            internal string InfoRowValue((string name, string value, bool warn) r)
            {
                return r.value;
            }

            /// <summary>
            /// Case-sensitive suffix test on the row's value, so "3 packets, no seeds yet" matches
            /// but "No seeds yet." does not.
            /// </summary>
            internal bool InfoRowSaysNoSeedsYet((string name, string value, bool warn) r)
            {
                return r.value.EndsWith("no seeds yet");
            }

            /// <summary>
            /// Formats with exactly two decimals and the invariant culture, so 1.5 becomes "1.50"
            /// whatever the machine's locale.
            /// </summary>
            internal string FormatTwoDecimalsInvariant(double t)
            {
                return t.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Keeps only the rows whose warn flag is set.
            /// </summary>
            internal bool IsWarnInfoRow((string name, string value, bool warn) r)
            {
                return r.warn;
            }

            /// <summary>
            /// True only when the value text has neither a percent sign nor a slash, so "12" passes
            /// while "40%" and "3/5" fail.
            /// </summary>
            internal bool InfoRowHasNoPercentOrSlash((string name, string value, bool warn) r)
            {
                return !r.value.Contains("%") && !r.value.Contains("/");
            }

            /// <summary>
            /// Selects the cell's index text; CellIndexText, CellIndexString and CellIndexValue do
            /// the same.
            /// </summary>
            internal string CellIndexKey(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            internal string ValueOfInfoRow((string name, string value, bool warn) r)
            {
                return r.value;
            }

            /// <summary>
            /// Pairs a row with its position in the sequence, so later steps can report where in
            /// the list a row sits.
            /// </summary>
            internal ((string name, string value, bool warn) r, int i) InfoRowWithIndex((string name, string value, bool warn) r, int i)
            {
                return (r, i);
            }

            /// <summary>
            /// Keeps jobs whose verb is Fertilise; HasPlantVerb does the same for Plant and
            /// HasDeleteVerb for Remove.
            /// </summary>
            internal bool HasFertilizeVerb(JobHandle h)
            {
                return h.Verb == JobVerb.Fertilize;
            }

            /// <summary>
            /// Squared distance of the cell from the origin in the x-z plane. It skips the square
            /// root but still sorts cells in the same order as true distance; a cell at x 3, z 4
            /// gives 25. CellDistanceSquaredKey, SquaredCellDistance and
            /// CellSquaredDistanceFromOrigin have the same body.
            /// </summary>
            internal float CellDistanceSquared(Torlavex.World.SiteData.Cell c)
            {
                return c.x * c.x + c.z * c.z;
            }

            internal float CellDistanceSquaredKey(Torlavex.World.SiteData.Cell c)
            {
                return c.x * c.x + c.z * c.z;
            }

            internal string CellIndexText(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            internal float SquaredCellDistance(Torlavex.World.SiteData.Cell c)
            {
                return c.x * c.x + c.z * c.z;
            }

            internal string CellIndexString(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            internal bool HasPlantVerb(JobHandle h)
            {
                return h.Verb == JobVerb.Plant;
            }

            /// <summary>
            /// A tuple passes only when its object exists, is active in the hierarchy, and the
            /// lookup of "deathAt" yields null, as it does when the job itself is null or has no
            /// such key. A missing or inactive object fails before the job is read.
            /// </summary>
            internal bool IsActiveMoteOfLiveJob((string verb, UnityEngine.GameObject mote, Newtonsoft.Json.Linq.JObject job) g)
            {
                if (g.mote !=  null && g.mote.activeInHierarchy)
                {
                    return (g.job?["deathAt"]) ==  null;
                }
                return false;
            }

            /// <summary>
            /// Both tests must hold: the look belongs to the "Light" group and DecorLooks.Listed
            /// accepts it.
            /// </summary>
            internal bool IsListedLightLook(Torlavex.Live.DecorLooks.Look look)
            {
                return look.Group ==  "Light" && Torlavex.Live.DecorLooks.Listed(look);
            }

            /// <summary>
            /// Names that belong to the decoration menu: five exact names plus any name starting
            /// with "decor-tab-" or "decor-tile-". Prefix tests are case-sensitive.
            /// </summary>
            internal bool IsDecorMenuName(string name)
            {
                return name ==  "decor-button" || name ==  "frame-decorations" || name ==  "decor-catalogue" || name ==  "frame-decor-catalogue" || name ==  "menu-decorate" || name.StartsWith("decor-tab-") || name.StartsWith("decor-tile-");
            }

            /// <summary>
            /// Gives a readable tag for an element: its name when set, or else up to its first
            /// three classes in brackets. An unnamed element with classes "tile", "big", "lit" and
            /// "x" reads "[tile big lit]"; one with no classes reads "[]".
            /// </summary>
            internal string ElementNameOrClasses(UnityEngine.UIElements.VisualElement element)
            {
                return string.IsNullOrEmpty(element.name) ? ("[" + string.Join(" ", System.Linq.Enumerable.Take(element.GetClasses(), 3)) + "]") : element.name;
            }

            /// <summary>
            /// An element counts only when it is attached to a panel and PlayerSelfTest.Displayed
            /// also accepts it; the panel test is evaluated first.
            /// </summary>
            internal bool IsOnPanelAndDisplayed(UnityEngine.UIElements.VisualElement element)
            {
                return element.panel !=  null && PlayerSelfTest.Displayed(element);
            }

            /// <summary>
            /// Picks labels marked with the "active" class.
            /// </summary>
            internal bool IsActiveLabel(UnityEngine.UIElements.Label l)
            {
                return l.ClassListContains("active");
            }

            /// <summary>
            /// Collects every Label below the button, at any depth, into a list when called, so
            /// later changes to the tree do not alter the returned list.
            /// </summary>
            internal System.Collections.Generic.IEnumerable<UnityEngine.UIElements.Label> LabelsInButton(UnityEngine.UIElements.Button b)
            {
                return b.Query<UnityEngine.UIElements.Label>(null, null).ToList();
            }

            /// <summary>
            /// Flags a label whose text does not fit. Empty or null text is never flagged.
            /// Otherwise the label counts as overflowing when its measured text is wider than its
            /// content box by more than half a pixel, or when its own box pokes more than half a
            /// pixel past the left or right edge of the nearest Button above it. Example: text
            /// measuring 120 in a 119.4-wide box gives 120 &gt; 119.9, so it is flagged without
            /// checking the edges.
            /// </summary>
            internal bool LabelOverflowsButton(UnityEngine.UIElements.Label l)
            {
                if (!string.IsNullOrEmpty(l.text))
                {
                    // The half-pixel margin keeps rounding noise in layout from counting as
                    // overflow.
                    if (!(l.MeasureTextSize(l.text, 0f, UnityEngine.UIElements.VisualElement.MeasureMode.Undefined, 0f, UnityEngine.UIElements.VisualElement.MeasureMode.Undefined).x > l.contentRect.width + 0.5f))
                    {
                        if (!(l.worldBound.xMin < l.GetFirstAncestorOfType<UnityEngine.UIElements.Button>().worldBound.xMin - 0.5f))
                        {
                            // Reached only when the text fits and the left edge is inside the
                            // button, so the right edge alone decides the result.
                            return l.worldBound.xMax > l.GetFirstAncestorOfType<UnityEngine.UIElements.Button>().worldBound.xMax + 0.5f;
                        }
                    }
                    return true;
                }
                return false;
            }

            internal string LabelText(UnityEngine.UIElements.Label l)
            {
                return l.text;
            }

            /// <summary>
            /// Selects the job's Total, such as for summing counts across jobs.
            /// </summary>
            internal int JobTotalCount(JobHandle job)
            {
                return job.Total;
            }

            /// <summary>
            /// Builds a short "verb total" tag, such as "Plant 12", from the enum name and the
            /// count.
            /// </summary>
            internal string JobVerbAndTotal(JobHandle j)
            {
                return string.Format("{0} {1}", j.Verb, j.Total);
            }

            internal bool HasDeleteVerb(JobHandle job)
            {
                return job.Verb == JobVerb.Delete;
            }

            /// <summary>
            /// True when the cell lists at least one infrastructure item; a null list counts the
            /// same as an empty one.
            /// </summary>
            internal bool CellHasInfrastructure(Torlavex.World.SiteData.Cell c)
            {
                System.Collections.Generic.List<string> infrastructure = c.infrastructure;
                return infrastructure !=  null && infrastructure.Count > 0;
            }

            /// <summary>
            /// Never returns null: missing text becomes the empty string, so SaysOpenSeedBank can
            /// call Contains without a null check.
            /// </summary>
            internal string TextOrEmpty(UnityEngine.UIElements.TextElement t)
            {
                return t.text ?? "";
            }

            internal bool SaysOpenSeedBank(string t)
            {
                return t.Contains("Open seed bank");
            }

            /// <summary>
            /// A strict threshold: 0.01 itself fails and 0.011 passes. ExceedsOneHundredth is
            /// identical.
            /// </summary>
            internal bool IsAboveOneHundredth(float s)
            {
                return s > 0.01f;
            }

            internal bool ExceedsOneHundredth(float s)
            {
                return s > 0.01f;
            }

            /// <summary>
            /// Selects the arc value from a (arc, sun, eye, time) sample.
            /// </summary>
            internal float SunSampleArc((float arc, UnityEngine.Vector2 sun, UnityEngine.Vector3 eye, float time) s)
            {
                return s.arc;
            }

            internal string FormatNoDecimals(float s)
            {
                return PlayerSelfTest.Num(s, "0");
            }

            /// <summary>
            /// Scales the arc by 1000 before formatting with no decimals, so small arcs still show
            /// as whole numbers in the log.
            /// </summary>
            internal string FormatArcThousandths((float arc, UnityEngine.Vector2 sun, UnityEngine.Vector3 eye, float time) s)
            {
                return PlayerSelfTest.Num(s.arc * 1000f, "0");
            }

            /// <summary>
            /// Formats the eye height with one decimal through PlayerSelfTest.Num.
            /// </summary>
            internal string FormatEyeHeight((float arc, UnityEngine.Vector2 sun, UnityEngine.Vector3 eye, float time) x)
            {
                return PlayerSelfTest.Num(x.eye.y, "0.0");
            }

            /// <summary>
            /// Maps the map point's x and z onto the vector's x and y, dropping height.
            /// </summary>
            internal UnityEngine.Vector2 FlatMapPoint(Torlavex.World.SiteData.Point b)
            {
                return new UnityEngine.Vector2(b.x, b.z);
            }

            /// <summary>
            /// Case-sensitive prefix test on a log or status line.
            /// </summary>
            internal bool IsCursorHexLine(string line)
            {
                return line.StartsWith("cursor hex");
            }

            internal string NameAsIs(string n)
            {
                return n;
            }

            /// <summary>
            /// Picks the test step named "Diagnostics" out of the list of named runners.
            /// </summary>
            internal bool IsDiagnosticsStep((string name, System.Func<System.Collections.IEnumerator> run) s)
            {
                return s.name ==  "Diagnostics";
            }

            /// <summary>
            /// Collects every Button below the root that carries the "sb-station" class, at any
            /// depth, into a list when called.
            /// </summary>
            internal System.Collections.Generic.IEnumerable<UnityEngine.UIElements.Button> SeedBankStationButtons(UnityEngine.UIElements.VisualElement r)
            {
                return r.Query<UnityEngine.UIElements.Button>(null, "sb-station").ToList();
            }

            /// <summary>
            /// Drops null keys; empty strings still pass.
            /// </summary>
            internal bool IsKeyNotNull(string k)
            {
                return k !=  null;
            }

            internal string TextElementText(UnityEngine.UIElements.TextElement t)
            {
                return t.text;
            }

            internal string TextOfElement(UnityEngine.UIElements.TextElement t)
            {
                return t.text;
            }

            /// <summary>
            /// Joins a (type, item) pair as "type=item"; ("terracotta-pot", "fern") gives
            /// "terracotta-pot=fern". TypeAndItemText has the same body.
            /// </summary>
            internal string JoinTypeAndItem((string type, string item) b)
            {
                return b.type + "=" + b.item;
            }

            internal string TypeAndItemText((string type, string item) b)
            {
                return b.type + "=" + b.item;
            }

            /// <summary>
            /// True for any character that is not a decimal digit, such as for trimming or
            /// splitting the numeric part of a name.
            /// </summary>
            internal bool IsNotDigit(char c)
            {
                return !char.IsDigit(c);
            }

            /// <summary>
            /// Keeps classes that are not in SweepLitClasses, not "hidden", and not a built-in
            /// "unity-" class. IsOwnStyleClassUnityFirst applies the same three tests in a
            /// different order, with the same result.
            /// </summary>
            internal bool IsOwnStyleClass(string c)
            {
                return !System.Linq.Enumerable.Contains(PlayerSelfTest.SweepLitClasses, c) && c !=  "hidden" && !c.StartsWith("unity-");
            }

            internal bool IsOwnStyleClassUnityFirst(string c)
            {
                return !c.StartsWith("unity-") && c !=  "hidden" && !System.Linq.Enumerable.Contains(PlayerSelfTest.SweepLitClasses, c);
            }

            internal float CellSquaredDistanceFromOrigin(Torlavex.World.SiteData.Cell c)
            {
                return c.x * c.x + c.z * c.z;
            }

            /// <summary>
            /// Selects the job's Id.
            /// </summary>
            internal string JobIdOf(JobHandle job)
            {
                return job.Id;
            }

            /// <summary>
            /// Identity filter over flags: keeps only true values.
            /// </summary>
            internal bool IsTrueFlag(bool d)
            {
                return d;
            }

            internal string MoteId((string id, UnityEngine.GameObject mote, Newtonsoft.Json.Linq.JObject job) c)
            {
                return c.id;
            }

            /// <summary>
            /// Maps each tuple's object to a 2D point through PlayerSelfTest.Flat.
            /// </summary>
            internal UnityEngine.Vector2 MoteFlatPosition((string id, UnityEngine.GameObject mote, Newtonsoft.Json.Linq.JObject job) c)
            {
                return PlayerSelfTest.Flat(c.mote.transform.position);
            }

            /// <summary>
            /// Accumulator step: adds one point to a running sum, so a fold over the points from
            /// MoteFlatPosition yields their total.
            /// </summary>
            internal UnityEngine.Vector2 AddToPointSum(UnityEngine.Vector2 sum, UnityEngine.Vector2 p)
            {
                return sum + p;
            }

            /// <summary>
            /// Same existence and activity test as IsActiveMoteOfLiveJob, without looking at the
            /// job.
            /// </summary>
            internal bool IsActiveMote((string id, UnityEngine.GameObject mote, Newtonsoft.Json.Linq.JObject job) c)
            {
                return c.mote !=  null && c.mote.activeInHierarchy;
            }

            /// <summary>
            /// Matches the quit button by both type and name; a non-Button element named
            /// "settings-quit" does not match.
            /// </summary>
            internal bool IsSettingsQuitButton(UnityEngine.UIElements.VisualElement e)
            {
                return e as UnityEngine.UIElements.Button is UnityEngine.UIElements.Button && e.name ==  "settings-quit";
            }

            /// <summary>
            /// Formats the laid-out height with at most one decimal in the current culture: 42.0
            /// gives "42" and 42.4 gives "42.4".
            /// </summary>
            internal string FormatLayoutHeight(UnityEngine.UIElements.VisualElement r)
            {
                return r.layout.height.ToString("0.#");
            }

            /// <summary>
            /// Looks at the first Label below the row. A row with no label gives null and does not
            /// match; only the exact text "1 day" matches.
            /// </summary>
            internal bool IsOneDayRow(UnityEngine.UIElements.VisualElement r)
            {
                return (r.Q<UnityEngine.UIElements.Label>(null, null)?.text) ==  "1 day";
            }

            internal bool IsFrameDecorBar(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor";
            }

            internal bool IsTouchDecorBar(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor";
            }

            /// <summary>
            /// Visible means display is not None and visibility is Visible; opacity and size are
            /// not checked.
            /// </summary>
            internal bool IsVisibleButton(UnityEngine.UIElements.Button b)
            {
                return b.resolvedStyle.display != UnityEngine.UIElements.DisplayStyle.None && (b.resolvedStyle.visibility == UnityEngine.UIElements.Visibility.Visible);
            }

            internal bool IsColourStrip(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-strip";
            }

            /// <summary>
            /// True when the name is "decor-colour-page" or "decor-colour-strip". Tracing it: the
            /// page name sets neither false and returns true; any other name sets neither to "not
            /// the strip" and returns its negation, which is true only for the strip.
            /// </summary>
            internal bool IsColourPageOrStrip(UnityEngine.UIElements.VisualElement e)
            {
                string name = e.name;
                bool neither;
                if (!(name ==  "decor-colour-page"))
                {
                    neither = !(name ==  "decor-colour-strip");
                }
                else
                {
                    neither = false;
                }
                return !neither;
            }

            internal bool IsDecorColourStrip(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-strip";
            }

            /// <summary>
            /// Finds the swatch marked with the "decor-swatch-chosen" class; IsChosenPageSwatch is
            /// the same test.
            /// </summary>
            internal bool IsChosenSwatch(UnityEngine.UIElements.Button sw)
            {
                return sw.ClassListContains("decor-swatch-chosen");
            }

            internal string SwatchName(UnityEngine.UIElements.Button sw)
            {
                return sw.name;
            }

            internal bool IsColourPicture(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-picture";
            }

            /// <summary>
            /// Uses the cell's x coordinate alone as a sort key; CellXOrder, CellXValue and
            /// CellXCoordinate do the same, and CellZOrder and CellZCoordinate use z.
            /// </summary>
            internal float CellXKey(Torlavex.World.SiteData.Cell c)
            {
                return c.x;
            }

            internal bool IsFrameMenu(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-menu";
            }

            internal bool IsFrameDecorBarElement(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor";
            }

            internal bool IsDecorBar(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-bar";
            }

            internal bool IsActionGrid(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("action-grid");
            }

            internal bool IsActionOptions(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("action-options");
            }

            internal bool IsDecorButton(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-button";
            }

            /// <summary>
            /// A row counts only when it is displayed and has at least one child.
            /// </summary>
            internal bool IsShownFilledRow(UnityEngine.UIElements.VisualElement row)
            {
                return PlayerSelfTest.Displayed(row) && (row.childCount > 0);
            }

            internal string TileName(UnityEngine.UIElements.Button tile)
            {
                return tile.name;
            }

            /// <summary>
            /// Drops (name, item) pairs whose item is null.
            /// </summary>
            internal bool PairHasItem((string name, string item) t)
            {
                return t.item !=  null;
            }

            internal string FormatNameAndItem((string name, string item) t)
            {
                return t.name + " " + t.item;
            }

            internal string TileNameAndTop(UnityEngine.UIElements.Button tile)
            {
                // Logs a tile's name with its top edge at one decimal, such as "decor-tile-bench
                // 212.5".
                return string.Format("{0} {1:0.#}", tile.name, tile.worldBound.yMin);
            }

            internal string TileParentBounds(UnityEngine.UIElements.Button tile)
            {
                // Gives the parent's world rectangle as text, so log lines can show where a tile
                // sits in its container.
                return tile.parent.worldBound.ToString();
            }

            /// <summary>
            /// Ordinal prefix test, so culture rules never change the match.
            /// </summary>
            internal bool IsPlaceholderTileName(string name)
            {
                return name.StartsWith("decor-tile-placeholder-", System.StringComparison.Ordinal);
            }

            /// <summary>
            /// Strips the "decor-tile-" prefix and asks DecorLooks for that look:
            /// "decor-tile-birdbath" looks up "birdbath". An unknown look gives false through the
            /// null fallback. The name must be at least as long as the prefix or Substring throws.
            /// TileLookIsHeld is identical.
            /// </summary>
            internal bool IsHeldTileLook(string name)
            {
                return Torlavex.Live.DecorLooks.LookOf(name.Substring("decor-tile-".Length))?.Held ?? false;
            }

            internal bool TileLookIsHeld(string name)
            {
                return Torlavex.Live.DecorLooks.LookOf(name.Substring("decor-tile-".Length))?.Held ?? false;
            }

            /// <summary>
            /// Rounds the top edge to a whole pixel so swatches a fraction apart share one key:
            /// 99.6 and 100.4 both give 100.
            /// </summary>
            internal float SwatchRowKey(UnityEngine.UIElements.Button sw)
            {
                return UnityEngine.Mathf.Round(sw.worldBound.yMin);
            }

            /// <summary>
            /// Builds a swatch name from its index, such as "decor-swatch-3".
            /// </summary>
            internal string SwatchNameAt(int i)
            {
                return string.Format("decor-swatch-{0}", i);
            }

            /// <summary>
            /// Uses the left edge as a sort key, ordering swatches from left to right.
            /// </summary>
            internal float SwatchLeftEdge(UnityEngine.UIElements.Button sw)
            {
                return sw.worldBound.xMin;
            }

            internal string NameOfSwatch(UnityEngine.UIElements.Button sw)
            {
                return sw.name;
            }

            internal bool IsColourNext(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-next";
            }

            internal bool IsColourPage(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-page";
            }

            /// <summary>
            /// Both must hold: the element has the "decor-item-picture" class and is displayed.
            /// </summary>
            internal bool IsShownItemPicture(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("decor-item-picture") && PlayerSelfTest.Displayed(e);
            }

            internal bool IsColourStripElement(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-strip";
            }

            internal bool IsChosenPageSwatch(UnityEngine.UIElements.Button pageSwatch)
            {
                return pageSwatch.ClassListContains("decor-swatch-chosen");
            }

            internal string PageSwatchName(UnityEngine.UIElements.Button pageSwatch)
            {
                return pageSwatch.name;
            }

            internal bool IsFrameDecorStatus(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-status";
            }

            /// <summary>
            /// Casts a JSON token to string for collecting item names; TokenAsString is identical.
            /// </summary>
            internal string TokenString(Newtonsoft.Json.Linq.JToken v)
            {
                return (string)v;
            }

            internal bool IsColourStripByName(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-strip";
            }

            internal bool IsFrameDecorPlace(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-place";
            }

            internal bool IsDecorStatus(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-status";
            }

            internal bool MatchesColourStrip(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-strip";
            }

            internal bool IsActionGridElement(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("action-grid");
            }

            internal bool IsFrameDecor(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor";
            }

            /// <summary>
            /// Unlike the plain name tests, this also requires display not to be None; visibility
            /// is not checked.
            /// </summary>
            internal bool IsShownDecorStatus(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-status" && e.resolvedStyle.display != UnityEngine.UIElements.DisplayStyle.None;
            }

            /// <summary>
            /// Lifts a piece's X and Z into a plain tuple; PlanPositionX and PlanPositionZ then
            /// read each part.
            /// </summary>
            internal (double x, double z) PiecePlanPosition(DecorSnap.Piece w)
            {
                return (w.X, w.Z);
            }

            internal double PlanPositionX((double x, double z) w)
            {
                return w.x;
            }

            internal double PlanPositionZ((double x, double z) w)
            {
                return w.z;
            }

            /// <summary>
            /// Keeps cell and distance pairs strictly closer than 150; exactly 150 fails.
            /// </summary>
            internal bool IsNearerThan150((Torlavex.World.SiteData.Cell cell, float d) c)
            {
                return c.d < 150f;
            }

            internal float DistanceOfCellPair((Torlavex.World.SiteData.Cell cell, float d) c)
            {
                return c.d;
            }

            internal Torlavex.World.SiteData.Cell CellOfPair((Torlavex.World.SiteData.Cell cell, float d) c)
            {
                return c.cell;
            }

            internal string TokenAsString(Newtonsoft.Json.Linq.JToken v)
            {
                return (string)v;
            }

            internal bool RendererExists(UnityEngine.Renderer d)
            {
                return d !=  null;
            }

            /// <summary>
            /// Copies the renderer's property block into a new block and reads "_Size" from it, so
            /// the value is the per-renderer override rather than the shared material's.
            /// </summary>
            internal float RendererSizeOverride(UnityEngine.Renderer d)
            {
                UnityEngine.MaterialPropertyBlock materialPropertyBlock = new UnityEngine.MaterialPropertyBlock();
                d.GetPropertyBlock(materialPropertyBlock);
                return materialPropertyBlock.GetFloat("_Size");
            }

            /// <summary>
            /// Accepts sizes above zero up to and including 0.6: 0.6 passes, while 0.61 and 0 fail.
            /// </summary>
            internal bool IsSizeUpToSixTenths(float size)
            {
                return size > 0f && size <= 0.6f;
            }

            internal string FormatSizeTwoDecimals(float size)
            {
                // Two decimals in the current culture, for log text.
                return size.ToString("0.00");
            }

            /// <summary>
            /// Keeps renderers that Unity reports as visible to some camera.
            /// </summary>
            internal bool IsRendererVisible(UnityEngine.Renderer d)
            {
                return d.isVisible;
            }

            internal bool IsRenderingForcedOff(UnityEngine.Renderer d)
            {
                // Selects renderers that have rendering forced off.
                return d.forceRenderingOff;
            }

            internal UnityEngine.GameObject StageObject((string kind, UnityEngine.GameObject stage, float dead) g)
            {
                return g.stage;
            }

            internal bool ObjectExists(UnityEngine.GameObject g)
            {
                return g !=  null;
            }

            /// <summary>
            /// An entry passes only when it is a live "decoration" whose first Hosts value is above
            /// zero and which needs no soil. Null Hosts gives a null number, and a null compared
            /// with 0 is false, so such entries fail. IsLiveDecorationWithSoilSpots is identical.
            /// </summary>
            internal bool IsLiveSoilSpotDecoration(Decor.Entry entry)
            {
                if (entry.Kind  == "decoration" && !entry.Retired)
                {
                    int? soilSpots = entry.Hosts?[0];
                    if (soilSpots > 0)
                    {
                        return entry.SoilCm ==  0;
                    }
                }
                return false;
            }

            internal string DecorEntryId(Decor.Entry entry)
            {
                return entry.Id;
            }

            /// <summary>
            /// Live "flower" entries only; retired ones are dropped.
            /// </summary>
            internal bool IsLiveFlowerEntry(Decor.Entry entry)
            {
                return entry.Kind  == "flower" && !entry.Retired;
            }

            internal bool EntryIsOnTree(Decor.Entry entry)
            {
                return entry.OnTree;
            }

            internal string EntryIdOf(Decor.Entry entry)
            {
                return entry.Id;
            }

            /// <summary>
            /// Looks up the entry with this id in Decor.Entries and keeps ids that are not on a
            /// tree. First throws when no entry has the id, so ids must come from that same list.
            /// IsIdOnTree is the inverse test.
            /// </summary>
            internal bool IsIdOffTree(string id)
            {
                return !System.Linq.Enumerable.First(Decor.Entries, entry => entry.Id ==  id).OnTree;
            }

            internal bool IsIdOnTree(string id)
            {
                return System.Linq.Enumerable.First(Decor.Entries, entry => entry.Id ==  id).OnTree;
            }

            internal float CellXOrder(Torlavex.World.SiteData.Cell c)
            {
                return c.x;
            }

            internal float CellZOrder(Torlavex.World.SiteData.Cell c)
            {
                return c.z;
            }

            /// <summary>
            /// Keeps renderers that have no parent or whose parent is not named "foundation";
            /// IsOffFoundationMesh gives the same result through a null-conditional name check.
            /// </summary>
            internal bool IsOffFoundationRenderer(UnityEngine.Renderer r)
            {
                return r.transform.parent ==  null || r.transform.parent.name !=  "foundation";
            }

            /// <summary>
            /// Picks placed items whose "item" value is "stump-seat"; a missing key gives null and
            /// does not match.
            /// </summary>
            internal bool IsStumpSeatRecord(Newtonsoft.Json.Linq.JObject i)
            {
                return (string)i["item"] ==  "stump-seat";
            }

            internal bool IsDecorStatusElement(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-status";
            }

            internal bool IsMissionClose(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-mission-close";
            }

            /// <summary>
            /// Returns the up vector as a nullable value. Here it always holds a value; NullableUp
            /// and PosAsNullable work the same way for up and position.
            /// </summary>
            internal UnityEngine.Vector3? UpAsNullable((UnityEngine.Vector3 pos, UnityEngine.Vector3 up) s)
            {
                return new UnityEngine.Vector3?(s.up);
            }

            internal bool IsFrameMenuElement(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-menu";
            }

            internal bool IsMenuDecorate(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "menu-decorate";
            }

            internal bool IsFrameDecorMove(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-move";
            }

            internal bool IsFrameDecorSet(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-set";
            }

            internal bool IsFrameDecorSetButton(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-set";
            }

            internal bool IsFrameDecorCancel(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-cancel";
            }

            internal bool IsFrameDecorMoveButton(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-move";
            }

            internal bool IsFrameDecorRemove(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-remove";
            }

            internal bool IsFrameDecorTurnLeft(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-turn-left";
            }

            internal bool IsDecorTurnLeft(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-turn-left";
            }

            internal bool IsDecorMove(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-move";
            }

            /// <summary>
            /// A cell is usable for planting only when it exists, SoilValue.BarePlantable accepts
            /// it, it is not excluded, it has no pasture, and its infrastructure list is null or
            /// empty. The null check comes first so that a missing cell fails before any field is
            /// read.
            /// </summary>
            internal bool IsBarePlantableCell(Torlavex.World.SiteData.Cell c)
            {
                if (c !=  null && SoilValue.BarePlantable(c) && !c.excluded && (c.pasture ==  null))
                {
                    System.Collections.Generic.List<string> infrastructure = c.infrastructure;
                    return !(infrastructure !=  null && infrastructure.Count > 0);
                }
                return false;
            }

            /// <summary>
            /// Flowers that can stand on the ground: not on a tree and not retired.
            /// </summary>
            internal bool IsStandingFlower(Decor.Entry e)
            {
                return e.IsFlower && !e.OnTree && !e.Retired;
            }

            /// <summary>
            /// Selects the footprint in centimetres, such as for sorting by or totalling space.
            /// </summary>
            internal int EntryFootprint(Decor.Entry e)
            {
                return e.FootprintCm;
            }

            internal bool IsTerracottaPotRecord(Newtonsoft.Json.Linq.JObject i)
            {
                return (string)i["item"] ==  "terracotta-pot";
            }

            /// <summary>
            /// Expands a cell to its neighbour index strings, for flattening into the set of
            /// adjacent cells.
            /// </summary>
            internal System.Collections.Generic.IEnumerable<string> NeighbourIndices(Torlavex.World.SiteData.Cell n)
            {
                return n.neighbors;
            }

            internal string CellIndexValue(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            /// <summary>
            /// Casts a JSON token to int.
            /// </summary>
            internal int TokenInt(Newtonsoft.Json.Linq.JToken c)
            {
                return (int)c;
            }

            /// <summary>
            /// Picks placements of kind "solar-spotlight"; IsPathLightOrBollard and
            /// IsPathLightOrBollardPlacement pick path lights and bollards.
            /// </summary>
            internal bool IsSpotlightPlacement((string kind, string item, long at) g)
            {
                return g.kind ==  "solar-spotlight";
            }

            internal UnityEngine.Vector3 PosOfPair((UnityEngine.Vector3 pos, UnityEngine.Vector3 up) s)
            {
                return s.pos;
            }

            /// <summary>
            /// The element must be named "decor-swatch-open" and must also pass PlayerSelfTest.ShownWithWidth.
            /// IsShownSwatchOpenButton is identical.
            /// </summary>
            internal bool IsShownSwatchOpen(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-swatch-open" && PlayerSelfTest.ShownWithWidth(e);
            }

            internal bool IsNamedDecorColourStrip(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-strip";
            }

            internal bool IsFrameLightBoxZero(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-light-box-0";
            }

            internal bool IsDecorTiltControl(UnityEngine.UIElements.VisualElement e)
            {
                // True when the name contains both "decor" and "tilt" anywhere, case-sensitively,
                // so "frame-decor-tilt-up" matches.
                return e.name.Contains("decor") && e.name.Contains("tilt");
            }

            /// <summary>
            /// Builds a light-box element name from its index, such as "frame-decor-light-box-0".
            /// </summary>
            internal string FrameLightBoxName(int i)
            {
                return string.Format("frame-decor-light-box-{0}", i);
            }

            /// <summary>
            /// Flags a named element that is missing or fails ShownWithWidth. IsPartPresentAndShown is
            /// the opposite test, needing the element to exist and pass ShownWithWidth.
            /// </summary>
            internal bool IsPartMissingOrHidden((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return r.e ==  null || !PlayerSelfTest.ShownWithWidth(r.e);
            }

            internal string PartNameOf((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return r.name;
            }

            /// <summary>
            /// Pairs the name with the element's world rectangle. Callers must drop missing
            /// elements first, because e is read without a null check.
            /// </summary>
            internal (string name, UnityEngine.Rect box) PartWithBox((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return (r.name, r.e.worldBound);
            }

            internal string BoxName((string name, UnityEngine.Rect box) b)
            {
                return b.name;
            }

            internal bool IsShownSwatchOpenButton(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-swatch-open" && PlayerSelfTest.ShownWithWidth(e);
            }

            internal bool IsColourStripNamed(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-strip";
            }

            internal bool IsFirstFrameLightBox(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-light-box-0";
            }

            /// <summary>
            /// True only when the screen is exactly 1280 wide and its height equals
            /// VegShadowHeight.
            /// </summary>
            internal bool IsVegShadowScreen()
            {
                return UnityEngine.Screen.width ==  1280 && UnityEngine.Screen.height ==  VegShadowHeight;
            }

            /// <summary>
            /// Builds names such as "decor-light-box-11", which IsLightBoxEleven looks for.
            /// </summary>
            internal string LightBoxName(int i)
            {
                return string.Format("decor-light-box-{0}", i);
            }

            internal bool IsPartPresentAndShown((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return r.e !=  null && PlayerSelfTest.ShownWithWidth(r.e);
            }

            internal bool IsLightBoxEleven((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return r.name ==  "decor-light-box-11";
            }

            internal bool IsLightTestPart((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return r.name ==  "decor-light-test";
            }

            internal string NameOfPart((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return r.name;
            }

            internal (string name, UnityEngine.Rect box) PartAndBox((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return (r.name, r.e.worldBound);
            }

            internal string NameOfBox((string name, UnityEngine.Rect box) b)
            {
                return b.name;
            }

            internal bool IsPathLightOrBollard((string kind, string item, long at) g)
            {
                return g.kind ==  "solar-path-light" || g.kind ==  "solar-bollard";
            }

            /// <summary>
            /// Drops the kind and keeps the item and its time.
            /// </summary>
            internal (string item, long at) ItemAndTime((string kind, string item, long at) g)
            {
                return (g.item, g.at);
            }

            internal bool IsPathLightOrBollardPlacement((string kind, string item, long at) g)
            {
                return g.kind ==  "solar-path-light" || g.kind ==  "solar-bollard";
            }

            internal string PlacementKind((string kind, string item, long at) g)
            {
                return g.kind;
            }

            internal UnityEngine.Vector3? NullableUp((UnityEngine.Vector3 pos, UnityEngine.Vector3 up) b)
            {
                return new UnityEngine.Vector3?(b.up);
            }

            internal UnityEngine.Vector3? PosAsNullable((UnityEngine.Vector3 pos, UnityEngine.Vector3 up) s)
            {
                return new UnityEngine.Vector3?(s.pos);
            }

            internal bool IsDecorToolPlace(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-tool-place";
            }

            /// <summary>
            /// Everything except boulders passes.
            /// </summary>
            internal bool IsNotBoulder((string kind, string item, long at) g)
            {
                return g.kind !=  "boulder";
            }

            internal (string item, long at) ItemAndTimeOnly((string kind, string item, long at) g)
            {
                return (g.item, g.at);
            }

            /// <summary>
            /// Expands a LOD group into its levels, and LodRenderers expands each level into its
            /// renderers, so a flattened query reaches every renderer of every level.
            /// </summary>
            internal System.Collections.Generic.IEnumerable<UnityEngine.LOD> LodLevels(UnityEngine.LODGroup g)
            {
                return g.GetLODs();
            }

            internal System.Collections.Generic.IEnumerable<UnityEngine.Renderer> LodRenderers(UnityEngine.LOD l)
            {
                return l.renderers;
            }

            /// <summary>
            /// True when the renderer's mesh filter holds a mesh with at least one vertex. A null
            /// shared mesh gives a null count, which compares false.
            /// </summary>
            internal bool HasMeshVertices(UnityEngine.Renderer part)
            {
                return part.GetComponent<UnityEngine.MeshFilter>().sharedMesh?.vertexCount > 0;
            }

            /// <summary>
            /// Parses with the invariant culture so "1.25" reads the same in every locale;
            /// malformed text throws.
            /// </summary>
            internal float ParseInvariantFloat(string p)
            {
                return float.Parse(p, System.Globalization.CultureInfo.InvariantCulture);
            }

            internal bool IsDecorStatusLine(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-status";
            }

            internal float CellXValue(Torlavex.World.SiteData.Cell c)
            {
                return c.x;
            }

            internal bool IsPlinthRecord(Newtonsoft.Json.Linq.JObject i)
            {
                return (string)i["item"] ==  PlinthId;
            }

            internal bool IsFoundationMesh(UnityEngine.MeshRenderer r)
            {
                return r.transform.parent?.name ==  "foundation";
            }

            internal float MeshBottom(UnityEngine.MeshRenderer r)
            {
                return r.bounds.min.y;
            }

            /// <summary>
            /// Keeps distances strictly between SkyDayTurnSeconds and 45, with both ends excluded.
            /// </summary>
            internal bool IsBetweenDayTurnAndFortyFive((Torlavex.World.SiteData.Cell cell, float d) c)
            {
                return c.d > SkyDayTurnSeconds && c.d < 45f;
            }

            internal Torlavex.World.SiteData.Cell CellOfDistancePair((Torlavex.World.SiteData.Cell cell, float d) c)
            {
                return c.cell;
            }

            internal bool IsOffFoundationMesh(UnityEngine.MeshRenderer r)
            {
                return r.transform.parent?.name !=  "foundation";
            }

            internal bool IsFoundationMeshRenderer(UnityEngine.MeshRenderer r)
            {
                return r.transform.parent?.name ==  "foundation";
            }

            internal bool IsTerracottaPotItem(Newtonsoft.Json.Linq.JObject i)
            {
                return (string)i["item"] ==  "terracotta-pot";
            }

            internal bool IsPlinthItem(Newtonsoft.Json.Linq.JObject i)
            {
                return (string)i["item"] ==  PlinthId;
            }

            /// <summary>
            /// Selects the x of the position, for checks such as IsNotNaN that read it later.
            /// </summary>
            internal float PlacementX((string item, long id, UnityEngine.Vector2 at, int x, int c) p)
            {
                return p.at.x;
            }

            /// <summary>
            /// Rejects only NaN; infinities still pass.
            /// </summary>
            internal bool IsNotNaN(float v)
            {
                return !float.IsNaN(v);
            }

            /// <summary>
            /// Keeps placements whose c count is exactly 1.
            /// </summary>
            internal bool IsCountOne((string item, long id, UnityEngine.Vector2 at, int x, int c) p)
            {
                return p.c ==  1;
            }

            internal bool IsLiveDecorationWithSoilSpots(Decor.Entry entry)
            {
                if (entry.Kind  == "decoration" && !entry.Retired)
                {
                    int? soilSpots = entry.Hosts?[0];
                    if (soilSpots > 0)
                    {
                        return entry.SoilCm ==  0;
                    }
                }
                return false;
            }

            internal string IdOfDecorEntry(Decor.Entry entry)
            {
                return entry.Id;
            }

            internal bool IsLiveAnthurium(Decor.Entry entry)
            {
                // Exactly the live anthurium flower entry.
                return entry.Id ==  "anthurium" && entry.Kind  == "flower" && !entry.Retired;
            }

            internal bool IsPottedPlantEntry(Decor.Entry entry)
            {
                return entry.Id ==  "potted-plant";
            }

            /// <summary>
            /// Keeps capacity pairs whose value is exactly 2, and CapacityKey then reads their
            /// keys.
            /// </summary>
            internal bool IsCapacityTwo(System.Collections.Generic.KeyValuePair<string, int> cap)
            {
                return cap.Value ==  2;
            }

            internal string CapacityKey(System.Collections.Generic.KeyValuePair<string, int> cap)
            {
                return cap.Key;
            }

            internal string IdAsIs(string id)
            {
                return id;
            }

            /// <summary>
            /// Pairs an item id with the fixed "terracotta-pot" type, making the same (type, item)
            /// shape that JoinTypeAndItem formats.
            /// </summary>
            internal (string type, string item) InTerracottaPot(string id)
            {
                return ("terracotta-pot", id);
            }

            internal float CellXCoordinate(Torlavex.World.SiteData.Cell c)
            {
                return c.x;
            }

            internal float CellZCoordinate(Torlavex.World.SiteData.Cell c)
            {
                return c.z;
            }

            /// <summary>
            /// Drops planned placements whose item is "anthurium"; all other items pass.
            /// </summary>
            internal bool IsNotAnthuriumPlan((string verb, string item, Torlavex.World.SiteData.Cell cell, long at, long id) p)
            {
                return p.item !=  "anthurium";
            }
        }
    }
}
