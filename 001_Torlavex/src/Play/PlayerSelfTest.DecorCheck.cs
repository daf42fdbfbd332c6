/*
 * Holds the helper objects a player-build self-test uses: a quit counter, a globe-landing probe, a
 * data-window checker and a decor checker. Each stores references the test assigns to its public
 * fields, and exposes small predicates the test can poll frame by frame, plus a few actions. The
 * predicates read live state such as the director's mode, the globe's velocity, dropdowns present
 * in the panel tree and pending session work. The decor checker frames the camera on ground cells
 * and, in the touch layout, turns it until those cells image left of the decor rows, reporting
 * each outcome through test.Check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.World;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.UI;
using Screen = UnityEngine.Screen;
using UnityEngine.UIElements;
using Torlavex.Touch;

namespace Torlavex.Play
{

public sealed partial class PlayerSelfTest : MonoBehaviour
{
    private sealed partial class QuitCounter
    {
        public int quitCalled;

        /// <summary>
        /// Adds one to quitCalled on every call; nothing here ever lowers it.
        /// </summary>
        internal void CountQuit()                                  {
                ++ quitCalled;
            }
    }

    /// <summary>
    /// Its fields must all be assigned before any predicate runs, since each predicate dereferences
    /// them without a null check.
    /// </summary>
    private sealed class GlobeLanding
    {
        public Torlavex.Globe.GameDirector director;
        public Torlavex.Globe.GlobeController input;
        public UnityEngine.UIElements.VisualElement landing;
        public Torlavex.Globe.GlobeData.Project project;
        /// <summary>
        /// True only when all three hold at once: the mode is Globe, the cover is inactive and no
        /// travel is under way.
        /// </summary>
        internal bool InGlobeMode()                                  {
                return director.Current == GameDirector.Mode.Globe
                    && !director.Cover.Active && !director.Traveling;
            }

        /// <summary>
        /// Settled means no flight is active and the log velocity's magnitude is under 0.0001; for
        /// example 0.00005 passes and 0.0002 fails.
        /// </summary>
        internal bool GlobeSettled()                                  {
                return input.Flight == null && Math.Abs(input.LogVelocity) < 1.0 / 10000;
            }

        /// <summary>
        /// A landing panel that is still fading in counts as not shown until its resolved opacity
        /// reaches 0.99, even after the hiding class is gone.
        /// </summary>
        internal bool LandingShown()                                  {
                return !landing.ClassListContains("intro-hidden")
                    && landing.resolvedStyle.opacity >= 0.99f;
            }

        /// <summary>
        /// Maps the projected u and v from the -1 to 1 range onto window pixels: u = -1 gives x 0,
        /// u = 0 gives half of Screen.width, and u = 1 gives the full width. The third value and
        /// the false argument play no part in the result.
        /// </summary>
        internal Vector2 SiteOnScreen()                                  {
                var (u, v, _) = input.Project(project.center.lat, project.center.lon, false);
                return new Vector2((u + 1f) * 0.5f * Screen.width,
                                   (v + 1f) * 0.5f * Screen.height);
            }
    }

    /// <summary>
    /// The predicates let a caller wait on each stage of opening, using and closing a dropdown.
    /// reached collects pointer events in the order they arrive.
    /// </summary>
    private sealed class DataWindowCheck
    {
        public PlayerSelfTest test;
        public bool captures;
        public string layout;
        public Task start;
        public Torlavex.UI.Hud hud;
        public IPanel panel;
        public List<string> reached;

        /// <summary>
        /// Task.IsCompleted is also true for a faulted or cancelled task, so this reports
        /// completion, not success.
        /// </summary>
        internal bool StartDone()                                  {
                return start.IsCompleted;
            }

        /// <summary>
        /// Both conditions must hold: loading has ended and the chart has data.
        /// </summary>
        internal bool GraphsReady()                                  {
                return !hud.GraphsLoading && hud.GraphChartForTest.HasData;
            }

        /// <summary>
        /// Searches the whole panel tree for the first element carrying the "unity-base-dropdown"
        /// class. It returns null when there is none, and every open or closed predicate below
        /// relies on that.
        /// </summary>
        internal VisualElement OpenDropdown()                                  {
                return panel.visualTree.Q(null, "unity-base-dropdown");
            }

        internal bool DropdownOpen()                                  {
                return OpenDropdown() != null;
            }

        /// <summary>
        /// A target that is not a VisualElement reaches Owner as null. Entries keep event order, so
        /// a test can compare which element saw the down and which saw the up.
        /// </summary>
        internal void OnPointerDown(PointerDownEvent e)                                  {
                reached.Add("down on "
                    + PlayerSelfTest.Owner(e.target as VisualElement));
            }

        internal void OnPointerUp(PointerUpEvent e)                                  {
                reached.Add("up on " + PlayerSelfTest.Owner(e.target as VisualElement));
            }

        /// <summary>
        /// Runs the same query as DropdownClosedAfterPick and DropdownClosedAtEnd; each is true
        /// exactly when no dropdown element remains.
        /// </summary>
        internal bool DropdownClosed()                                  {
                return OpenDropdown() == null;
            }

        internal bool DropdownClosedAfterPick()                                  {
                return OpenDropdown() == null;
            }

        internal bool GraphsLoaded()                                  {
                return !hud.GraphsLoading;
            }

        internal bool DropdownReopened()                                  {
                return OpenDropdown() != null;
            }

        internal bool DropdownClosedAtEnd()                                  {
                return OpenDropdown() == null;
            }

        /// <summary>
        /// Seeds the bank on every call, but captures the window only when captures is set. For
        /// example, layout "phone" and name "graphs" seed "Data, graphs" and save
        /// "data-phone-graphs".
        /// </summary>
        internal IEnumerator SeedAndSave(string name)                                  {
                test.SeedBankNoOverlap("Data, " + name);
            if (captures) yield return test.SaveWindow("data-" + layout + "-" + name);
        }
    }

    private sealed partial class DecorCheck
    {
        /// <summary>
        /// touch chooses the touch element names and makes FrameSpot follow up with TouchView.
        /// </summary>
        public bool touch;
        public PlayerSelfTest test;
        public SiteController controller;
        public Camera camera;
        public WorldView view;
        public Torlavex.UI.Hud hud;
        public int clip;
        public int dragYaw;
        public SiteData.Cell area;
        public SiteData site;
        public List<SiteData.Cell> ring;
        public SiteData.Cell soil2;
        public SiteData.Cell soil4;
        public UnityEngine.UIElements.VisualElement documentRoot;
        public int orchidColours;
        public string colourPanel;
        public SiteData.Cell kiawe;
        public Vector3 kiaweFoot;
        public float kiaweHeight;
        public string kiaweId;
        public SiteData.Cell helper;
        public SiteData.Cell next;
        public Torlavex.Touch.TouchStick stick;
        public Vector2 stickScreen;

        /// <summary>
        /// Waits on real time, so time scale cannot stretch the deadline. It stops once no work is
        /// pending or the seconds run out, then always yields four more frames.
        /// </summary>
        internal IEnumerator Settle(float seconds = 15f)                                  {
                var until = Time.realtimeSinceStartup + seconds;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                {
                    yield return null;
                }
                yield return PlayerSelfTest.Frames(4);
            }

        /// <summary>
        /// Returns the first "tree" entry whose species matches, or null when the hex has none.
        /// </summary>
        internal JObject TreeEntry(SiteData.Cell cell, string species)                                  {
                return SiteRules.Entries(WorldCells.Hex(controller.World, cell.index))
                    .Where(e => e.Item1 == "tree" && (string)e.Item2["species"] == species)
                    .Select(e => e.Item2)
                    .FirstOrDefault();
            }

        /// <summary>
        /// Falls back to a fresh, empty JArray when the hex, its decor or its items are missing, or
        /// when items is not an array. Callers therefore never see null, but additions to the
        /// fallback do not reach the world.
        /// </summary>
        internal JArray DecorItems(SiteData.Cell cell)                                  {
                return WorldCells.Hex(controller.World, cell.index)?["decor"]?["items"] as JArray
                       ?? new JArray();
            }

        /// <summary>
        /// Null when the cell has no object items.
        /// </summary>
        internal JObject LastDecorItem(SiteData.Cell cell)                                  {
                return DecorItems(cell).OfType<JObject>().LastOrDefault();
            }

        internal void FrameCell(SiteData.Cell cell, float distance, Vector2[] alsoSpots)                                  {
                FrameSpot(cell.x, cell.z, distance, alsoSpots);
            }

        /// <summary>
        /// Aims half a unit above the ground height at x, z. In touch layout it then turns the view
        /// so the spots clear the decor rows.
        /// </summary>
        internal void FrameSpot(float x, float z, float distance, Vector2[] alsoSpots)                                  {
                test.bootstrap.CameraController.Frame(
                    SiteFrame.ToUnity(x, test.bootstrap.GroundY(x, z) + 0.5f, z),
                    distance, GrassStreakRows, CloseLookDown);
                if (touch)
                {
                    TouchView(x, z, distance, alsoSpots);
                }
            }

        /// <summary>
        /// Projects the point at decor stand height and drops the depth, so a point behind the
        /// camera still yields x and y.
        /// </summary>
        internal Vector2 ScreenOf(float x, float z)                                  {
                var s = camera.WorldToScreenPoint(SiteFrame.ToUnity(
                    x, view.Decor.StandY(x, z), z));
                return new Vector2(s.x, s.y);
            }
        // What stands on the screen there; panel coordinates are the window's turned upside down.

        internal string ControlAt(Vector2 at)                                  {
                // The panel is picked only when the HUD reports interface at that window point.
                if (!hud.InterfaceAt(at))
                {
                    return "no control";
                }
                var panel = hud.InterfaceRoot.panel;
                if (panel == null)
                {
                    return "an element of no panel";
                }
                // Flips y before converting; with Screen.height 1080, window point (100, 50)
                // becomes (100, 1030).
                var picked = panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(at.x, Screen.height - at.y)));
                return PlayerSelfTest.SurfaceName(picked) ?? "an unnamed interface element";
            }
        // The decor rows' rectangle in window coordinates, null before the document's first layout.

        internal Rect? DecorRowsRect()                                  {
                var bar = test.InterfaceElement(e => e.name == "frame-decor");
                if (bar == null || bar.panel == null)
                {
                    return null;
                }
                // worldBound is in panel space, where y grows downward; a NaN or empty rectangle
                // means layout has not run yet.
                var r = bar.worldBound;
                if (float.IsNaN(r.xMin) || float.IsNaN(r.yMin) || r.width <= 0f || r.height <= 0f)
                {
                    return null;
                }
                // The panel's left-bottom corner is paired with its right-top so that, once
                // flipped to window space, MinMaxRect receives the lower and upper corners.
                var top = PlayerSelfTest.PanelToWindow(bar.panel, new Vector2(r.xMin, r.yMax));
                var bottom = PlayerSelfTest.PanelToWindow(bar.panel, new Vector2(r.xMax, r.yMin));
                return Rect.MinMaxRect(top.x, top.y, bottom.x, bottom.y);
            }
        // Turns the camera where it stands until every spot images beside the decor rows' left
        // edge, then checks each spot.

        internal void TouchView(float x, float z, float distance, Vector2[] alsoSpots)                                  {
                var r = DecorRowsRect();
                // Leaves without turning or checking when the rows are unplaced, or when their
                // left edge lies left of Screen.width times SwayCalmLevel.
                if (!r.HasValue || r.GetValueOrDefault().xMin < Screen.width * SwayCalmLevel)
                {
                    return;
                }
                var rows = r.GetValueOrDefault();
                // The framed target comes first, followed by any extra spots.
                var spots = alsoSpots.Prepend(new Vector2(x, z)).ToArray();
                var screen = ScreenOf(x, z);
                var border = Border();
                // The goal is for the spots' border to sit halfway to the rows' left edge; rows
                // starting at x 800 give a goal of 400.
                var clear = rows.xMin * 0.5f;
                var cam = camera.transform.position;
                var target = test.bootstrap.CameraController.Target;
                // Which turn carries the camera away, said by asking where the camera stands afterward.
                Turn(0.1f, 1f);
                // Squared distance after turning 0.1 one way; the next line turns the other way.
                var away = (camera.transform.position - cam).sqrMagnitude;
                Turn(0.1f, -1f);
                // side becomes +1 when the positive turn moved the camera no farther than the
                // negative one, and -1 otherwise.
                var side = away <= (camera.transform.position - cam).sqrMagnitude
                    ? 1f : -1f;
                // The secant works from two solved points.
                var minimum = 0f;
                // The secant's first point is a turn of 0 with the unturned error; the second is a
                // turn of 0.1 with the error that turn gives.
                var needed = border - clear;
                var at = 0.1f;
                var offered = Turn(at, side) - clear;
                // Stops after 8 passes, once the border lies within 4 pixels of the goal, or when
                // two errors differ by 0.01 or less, which would make the secant's divisor nearly
                // zero.
                for (var pass = 0; pass < 8 && Mathf.Abs(offered) > 4f
                        && Mathf.Abs(offered - needed) > 0.01f; ++ pass)
                {
                    // Example: an error of 200 at turn 0 and 100 at turn 0.1 gives 0.1 - 100 × 0.1
                    // / (100 - 200) = 0.2. The result is kept between -1.2 and HighlightPeriod.
                    var nextAt = Mathf.Clamp(
                        at - offered * (at - minimum) / (offered - needed), -1.2f,
                        HighlightPeriod);
                    minimum = at;
                    needed = offered;
                    at = nextAt;
                    offered = Turn(at, side) - clear;
                }
                // The camera is left at the last turn tried, whether or not the search met its
                // goal.
                var moved = ScreenOf(x, z);
                var elsewhere = string.Join(", ", alsoSpots.Select(s =>
                    string.Format("({0:0.00}, {1:0.00}) at {2}", s.x, s.y, ScreenOf(s.x, s.y))));
                Debug.Log(string.Format(
                    "SelfTest: a touch view of ({0:0.00}, {1:0.00}): the target's spot {2} was under {3}, the decor rows at {4}. ",
                    x, z, screen, ControlAt(screen), rows)
                    + string.Format(
                        "The camera turns {0:0}° where it stands (it moves {1:0.00} m): the spot stands at {2}",
                        at * Mathf.Rad2Deg, (camera.transform.position - cam).magnitude, moved)
                    + (alsoSpots.Length > 0 ? "; its other spots " + elsewhere + "." : "."));
                // Every spot, the target included, must be on screen (OnScreen) and lie left of the rows' left
                // edge; each spot gets its own check.
                foreach (var s in spots)
                {
                    var corner = ScreenOf(s.x, s.y);
                    test.Check(
                        PlayerSelfTest.OnScreen(corner) && corner.x < rows.xMin,
                        string.Format(
                            "a touch view turns its spot beside the decor rows (({0:0.00}, {1:0.00}) at {2}, the rows from x {3:0})",
                            s.x, s.y, corner, rows.xMin));
                }

                // The midpoint of the spots' outermost screen x.
                float Border()
                {
                    // With a single spot, left and right are equal and the border is that spot's
                    // x.
                    var left = float.MaxValue;
                    var right = float.MinValue;
                    foreach (var s in spots)
                    {
                        var sx = ScreenOf(s.x, s.y).x;
                        left = Mathf.Min(left, sx);
                        right = Mathf.Max(right, sx);
                    }
                    return (left + right) / 2f;
                }

                // Turns the held view by the given angle, then asks the border.
                float Turn(float turn, float sign)
                {
                    // Every call starts from the saved position cam, so turns never accumulate.
                    // The target swings about the vertical through cam by turn × sign radians,
                    // converted to degrees, while the look-down grows by the unsigned turn.
                    test.bootstrap.CameraController.Frame(
                        cam + Quaternion.AngleAxis(turn * sign * Mathf.Rad2Deg, Vector3.up) * (target - cam),
                        distance, GrassStreakRows, CloseLookDown + turn);
                    return Border();
                }
            }

        internal string SpotText(Vector2 s)                                  {
                return string.Format("({0:0.00}, {1:0.00}) at {2}", s.x, s.y, ScreenOf(s.x, s.y));
            }
        // Every visible decor control held inside the window and apart from every other.
        internal void CheckDecorControls()                                  {
                // Counts only buttons that are displayed and visible; a missing bar gives an empty
                // list, which then fails the check.
                var bar = test.InterfaceElement(e => e.name == "frame-decor");
                var controls = (bar == null ? null
                    : bar.Query<Button>().Where(b =>
                        b.resolvedStyle.display != DisplayStyle.None
                        && b.resolvedStyle.visibility == Visibility.Visible).ToList())
                      ?? new List<Button>();
                var window = hud.InterfaceRoot.worldBound;
                var cut = new List<string>();
                for (var a = 0; a < controls.Count; ++a)
                {
                    var box = controls[a].worldBound;
                    // Allows half a pixel of overhang on each side of the window before a control
                    // counts as outside.
                    if (box.xMin < window.xMin - 1f / 2 || box.xMax > window.xMax + 0.5f
                        || box.yMin < window.yMin - 0.5f || box.yMax > window.yMax + 0.5f)
                    {
                        cut.Add(string.Format("{0} {1} outside", controls[a].name, box));
                    }
                    for (var b = a + 1; b < controls.Count; ++b)
                    {
                        var other = controls[b].worldBound;
                        var ancestor = controls[b].FindCommonAncestor(controls[a]);
                        // Skips pairs in which one button contains the other, since nested buttons
                        // overlap by construction.
                        if (ancestor != null && (ancestor == controls[a] || ancestor == controls[b]))
                        {
                            continue;
                        }
                        // Boxes that only touch, or overlap by less than half a pixel, are not
                        // reported.
                        if (box.xMin < other.xMax - 1f / 2 && other.xMin < box.xMax - 1f / 2
                            && box.yMin < other.yMax - 0.5f && other.yMin < box.yMax - 0.5f)
                        {
                            cut.Add(string.Format("{0} {1} over {2} {3}", controls[a].name, box,
                                controls[b].name, other));
                        }
                    }
                }
                // Passes only with at least seven controls and no control outside the window or
                // over another.
                test.Check(controls.Count >= 7 && cut.Count == 0,
                    string.Format("the touch decor rows' controls stand apart, inside the window ({0} controls; {1})",
                        controls.Count, string.Join("; ", cut)));
            }
        // What is wrong with the colour strip's marked swatch, or null when it marks the pick.

        internal string StripProblem(VisualElement before, string picked)                                  {
                // Problems are tested in order: the strip is missing or hidden, a different strip
                // replaced before, then a wrong marking.
                var strip = test.InterfaceElement(e => e.name == "decor-colour-strip");
                if (strip == null || !PlayerSelfTest.Displayed(strip))
                {
                    return "the strip closed";
                }
                if (before != null && strip != before)
                {
                    return "another strip opened";
                }
                // Exactly one swatch may carry the chosen class, and its name must equal picked.
                var marked = strip.Query<Button>(null, "decor-colour-swatch").ToList()
                    .Where(sw => sw.ClassListContains("decor-swatch-chosen"))
                    .Select(sw => sw.name).ToList();
                if (marked.Count != 1 || marked[0] != picked)
                {
                    return "marked " + (marked.Count == 0 ? "none" : string.Join(", ", marked))
                        + ", picked " + picked;
                }
                return null;
            }

        /// <summary>
        /// The element examined depends on the layout; gaz's result is returned as it stands.
        /// </summary>
        internal string PictureProblem()                                  {
                if (!LayoutPlaced())
                {
                    return PlayerSelfTest.PictureName(test.InterfaceElement(e => e.name == "decor-colour-picture"));
                }
                return PlayerSelfTest.PictureName(ItemPicture());
            }

        internal bool OptionDLayout()                                  {
                return touch && hud.DecorOptionDForTest;
            }

        /// <summary>
        /// Touch without option D is the only case that returns false.
        /// </summary>
        internal bool LayoutPlaced()                                  {
                return !touch || OptionDLayout();
            }

        /// <summary>
        /// Only in that touch-without-option-D case do the names take the "frame-" prefix.
        /// </summary>
        internal string SwatchOpenName()                                  {
                return LayoutPlaced() ? "decor-swatch-open" : "frame-decor-swatch-open";
            }

        /// <summary>
        /// Colour 3 gives "decor-swatch-3" in a placed layout and "frame-decor-swatch-3" otherwise.
        /// </summary>
        internal string SwatchName(int colour)                                  {
                return LayoutPlaced()
                    ? string.Format("decor-swatch-{0}", colour)
                    : string.Format("frame-decor-swatch-{0}", colour);
            }

        internal bool NotArea(SiteData.Cell c)                                  {
                return c != area;
            }

        /// <summary>
        /// A null catalog counts as the plant being unknown.
        /// </summary>
        internal bool KnownPlant(string id)                                  {
                var catalog = controller.Catalog;
                return (catalog != null ? catalog.Get(id) : null) != null;
            }
        // A cell of the check's own site, by name; null off it.

        internal SiteData.Cell CellNamed(string n)                                  {
                return site.CellsByIndex.TryGetValue(n, out var f) ? f : null;
            }
        // Bare soil off the first ring cell and outside the area's brush.

        internal bool SecondBedCell(SiteData.Cell c)                                  {
                // Of the ring it excludes only the first cell. The brush comparison goes by index,
                // so an equal cell held as a different object is still excluded.
                return c != null && SoilValue.BarePlantable(c)
                       && c.pasture == null && c.infrastructure.Count == 0
                       && c.canopies.Count == 0 && !ring.Take(1).Contains(c)
                       && HexSelection.Brush(area, 2, site).All(a => a.index != c.index);
            }

        /// <summary>
        /// Reads the level from the world at the fallen-tree rule time, not from the cell object.
        /// </summary>
        internal int SavedLevel(SiteData.Cell cell)                                  {
                return SoilValue.Level(controller.World, site, controller.Catalog,
                    cell.index, FallenTrees.RuleTime(controller.World));
            }

        /// <summary>
        /// Both levels must match exactly: 2 for soil2 and 4 for soil4.
        /// </summary>
        internal bool LevelsSaved()                                  {
                return SavedLevel(soil2) == 2 && SavedLevel(soil4) == 4;
            }

        /// <summary>
        /// Outside option D, group is ignored and every displayed tile pick in the document is
        /// returned. In option D, only tiles inside the group's block count, and a missing block
        /// gives an empty list.
        /// </summary>
        internal List<Button> TilePicks(string group)                                  {
                if (!OptionDLayout())
                {
                    return documentRoot.Query<Button>(null, "decor-tile-pick").ToList()
                        .Where(PlayerSelfTest.Displayed).ToList();
                }
                var block = documentRoot.Q("frame-decor-block-" + group);
                var tiles = block != null
                    ? block.Query<Button>(null, "fr5-decor-tile").ToList() : null;
                return (tiles ?? new List<Button>()).Where(PlayerSelfTest.Displayed).ToList();
            }

        /// <summary>
        /// The picture's class, and the flag handed to DecorPictureProblem, both follow the layout.
        /// </summary>
        internal (string, string) TilePicture(Button tile)                                  {
                return (tile.name, Hud.DecorPictureProblem(tile.Q(null,
                    OptionDLayout() ? "fr5-decor-tile-picture" : "decor-tile-picture"), OptionDLayout()));
            }

        /// <summary>
        /// With orchidColours 5, only the exact text "5 colours" matches.
        /// </summary>
        internal bool ColourCountLabel(Label label)                                  {
                return label.text == string.Format("{0} colours", orchidColours);
            }

        internal bool IsColourPanel(VisualElement e)                                  {
                return e.name == colourPanel;
            }

        internal bool IsDecorBar(VisualElement e)                                  {
                return e.name == (OptionDLayout() ? "frame-decor" : "decor-bar");
            }

        internal VisualElement ItemPicture()                                  {
                return test.InterfaceElementAny(e => e.ClassListContains("decor-item-picture")
                    && PlayerSelfTest.Displayed(e));
            }

        internal bool IsColourPanelAfterPick(VisualElement e)                                  {
                return e.name == colourPanel;
            }

        internal bool IsColourPanelOnReopen(VisualElement e)                                  {
                return e.name == colourPanel;
            }

        internal bool IsColourPanelAtEnd(VisualElement e)                                  {
                return e.name == colourPanel;
            }

        internal bool IsDecorStatus(VisualElement e)                                  {
                // Chooses by touch alone, not by option D, unlike IsDecorBar.
                return e.name == (touch ? "frame-decor-status" : "decor-status");
            }

        /// <summary>
        /// The touch-only class must be present exactly when touch is set, so a touch row fails the
        /// desktop test and the other way round.
        /// </summary>
        internal bool IsSwatchRow(VisualElement e)                                  {
                return e.ClassListContains("decor-swatches")
                    && e.ClassListContains("fr-decor-swatches") == touch
                    && PlayerSelfTest.Displayed(e);
            }
        // A decor item the saved record holds under its own counter.

        internal JObject DecorItem(SiteData.Cell cell, long n)                                  {
                // An item without "n" casts to null and never matches.
                return DecorItems(cell).OfType<JObject>().FirstOrDefault(i => (long?)i["n"] == n);
            }
        // A cell of the check's own site, by name; null off it.

        internal SiteData.Cell CellByIndex(string n)                                  {
                return site.CellsByIndex.TryGetValue(n, out var f) ? f : null;
            }
        // A plantable cell: not the area, not the helper's, not on the ring.

        internal bool FreeCell(SiteData.Cell c)                                  {
                // Besides the area, the helper's cell and every ring cell, the cell must be bare
                // plantable soil with no pasture, infrastructure or canopy.
                return c != null && c != area && c != helper
                       && !ring.Contains(c) && SoilValue.BarePlantable(c)
                       && c.pasture == null && c.infrastructure.Count == 0
                       && c.canopies.Count == 0;
            }
        // A cell of the check's own site, by name; null off it.

        internal SiteData.Cell CellAtIndex(string n)                                  {
                return site.CellsByIndex.TryGetValue(n, out var f) ? f : null;
            }

        /// <summary>
        /// Applies the same rules as FreeCell and also excludes next.
        /// </summary>
        internal bool FreeCellBesideNext(SiteData.Cell c)                                  {
                return c != null && c != area && c != helper && c != next
                       && !ring.Contains(c) && SoilValue.BarePlantable(c)
                       && c.pasture == null && c.infrastructure.Count == 0
                       && c.canopies.Count == 0;
            }

        /// <summary>
        /// Returns null when the stick is fine. Without a rest place it is fine only when it is
        /// covered and no ring is drawn. With a rest place it must be clear of the interface, and
        /// otherwise the message names the blocker, or the rest place itself when no blocker was
        /// found.
        /// </summary>
        internal string StickProblem()                                  {
                if (!stick.Shown)
                {
                    return "hidden";
                }
                var rest = stick.Rest;
                if (!rest.HasValue)
                {
                    return stick.Covered && hud.StickDrawnRing() == null
                        ? null
                        : string.Format("no rest place, covered {0}, drawn {1}", stick.Covered,
                            hud.StickDrawnRing()?.ToString() ?? "no");
                }
                return PlayerSelfTest.StickClearOfInterface(hud, stick, rest.GetValueOrDefault(), out var blocker) ? null
                    : string.Format("rests at {0} over a control at {1} ({2})", rest.GetValueOrDefault(),
                        blocker, ControlAt(blocker ?? rest.GetValueOrDefault()));
            }

        internal Vector2? GhostSpot()                                  {
                // Null when the ghost is not shown or the controller has none. Otherwise its
                // second and third values are divided by ShotPanSpeed and added to the base x and
                // z.
                var ghost = !view.Decor.GhostShown ? null : controller.DecorGhost;
                return ghost == null ? (Vector2?)null
                    : new Vector2(ghost.GetValueOrDefault().Item1.x +
                          ghost.GetValueOrDefault().Item2 / ShotPanSpeed,
                        ghost.GetValueOrDefault().Item1.z +
                          ghost.GetValueOrDefault().Item3 / ShotPanSpeed);
            }
        // The stick's rest place when it has one, its preferred notch otherwise.
        internal Vector2 StickPlace()                                  {
                // Preferred is evaluated only when Rest has no value.
                return stick.Rest ?? stick.Preferred(stickScreen);
            }

        internal bool GroundAt(Vector2 at)                                  {
                // The checks short-circuit in order, so CellAt runs only for a point that passes
                // OnScreen, lies inside the camera's pixel rectangle and is not covered by interface.
                return PlayerSelfTest.OnScreen(at) && camera.pixelRect.Contains(FixedCanvas.Pointer(at))
                    && !hud.InterfaceAt(at)
                    && controller.CellAt(FixedCanvas.Pointer(at)) != null;
            }
    }
}
}
