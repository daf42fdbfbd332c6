/*
 * Small helpers the Play scene's self test calls to judge what it sees. Interface checks walk an
 * element's parent chain or compare world-space rectangles with a pixel or half-pixel of slack.
 * World checks read cells and the JSON world record through SiteRules, WorldCells and related
 * readers. Numeric helpers turn directions, readings and samples into angles, medians and
 * extremes. Several take a state argument passed by ref, and KeepNearerShellPoint writes its best
 * match back into it, so repeated calls against the same state accumulate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    // Test driver for the running Play scene.
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Returns the square without a root, so it suits comparisons only; cells at (0,0) and
        /// (3,4) give 25, not 5.
        /// </summary>
        internal static float SquaredCellDistance(Torlavex.World.SiteData.Cell a, Torlavex.World.SiteData.Cell b) // squared distance over the flat grid
            => (a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z);

        /// <summary>
        /// Reads the number and drops the unit, so a 50% length gives 50 just as 50px does.
        /// </summary>
        internal static float LengthNumber(StyleLength length) => length.value.value; // the plain number of a pixel length

        /// <summary>
        /// Rounds to a whole number with the invariant culture, so 12.6 gives "13" whatever the
        /// machine's locale.
        /// </summary>
        internal static string WholeNumberText(float value) => value.ToString("0", CultureInfo.InvariantCulture);
        internal static string ResourceSwitchLook(bool on) => Hud.SwitchLookForTest(on);
        internal static bool InsideBarOrToolFrame(VisualElement e) // inside the bottom bar, the tool frames or a ringed verb
        {
            // The walk starts at the element itself, so a match on the element or on any ancestor
            // counts.
            for (var a = e; a != null; a = a.parent)
            {
                // Because && binds before ||, the verb-effect class counts only when Hud.Frame5 is
                // set, while fr5-decor counts either way.
                if (a.ClassListContains("fr-bottom") || a.ClassListContains("fr-tools") || a.name == "frame-assign" || a.name == "frame-brush"
                    || a.ClassListContains("round-verb-ringed") || (Hud.Frame5 && a.ClassListContains("verb-effect") || a.ClassListContains("fr5-decor"))) return true;
            }
            return false;
        }

        internal static bool InsideRingedVerb(VisualElement e) // inside a ringed round verb
        {
            // The element itself is checked first, then each parent; a null element returns false
            // at once.
            for (var a = e; a != null; a = a.parent) if (a.ClassListContains("round-verb-ringed")) return true;
            return false;
        }

        internal static bool InsideProjectNavigation(VisualElement e) // inside the project navigation
        {
            for (var a = e; a != null; a = a.parent) if (a.ClassListContains("project-navigation")) return true;
            return false;
        }

        /// <summary>
        /// Allows one pixel of slack on each side, so an inner rect starting at x 99.2 still fits
        /// inside an outer one starting at 100.
        /// </summary>
        internal static bool RectFitsInside(Rect inner, Rect outer) => inner.xMin >= outer.xMin - 1f && inner.yMin >= outer.yMin - 1f
                                                         && inner.xMax <= outer.xMax + 1f && inner.yMax <= outer.yMax + 1f;

        /// <summary>
        /// True when the part ShownPart leaves after clipping against a.screen keeps the element's
        /// full width and height, within a pixel.
        /// </summary>
        static bool FullyShownOnScreen(VisualElement el, Rect screen)
        {
            var shown = InterfaceOverflow.ShownPart(el, el.worldBound, screen, null);
            return shown.width >= el.worldBound.width - 1f && shown.height >= el.worldBound.height - 1f;
        }

        // A mouse state over a point of the screen, with a tiny scroll step
        internal static UnityEngine.InputSystem.LowLevel.MouseState MouseStateAt(Vector2 at) => new()
        {
            position = at,
            scroll = new Vector2(0f, -0.001f)
        };

        /// <summary>
        /// Only a real JSON boolean true counts; a missing sown field, a null, or the string "true"
        /// gives false.
        /// </summary>
        internal static bool IsSown(JObject item) => item["sown"]?.Type == JTokenType.Boolean && (bool)item["sown"];
        /// <summary>
        /// One entry per item, so an item oak with n 3 and sown true reads "oak n 3 sown", and
        /// entries are joined by commas.
        /// </summary>
        internal static string ItemListText(IEnumerable<JObject> items)
            => string.Join(", ", items.Select(item => $"{item["item"]} n {item["n"]}{(IsSown(item) ? " sown" : "")}"));

        /// <summary>
        /// Checks three ways of hiding on the element alone; unlike ShownWithWidth, a hidden parent is
        /// not looked at.
        /// </summary>
        internal static bool VisibleItself(VisualElement e) => e != null && !e.ClassListContains("hidden")
            && e.resolvedStyle.display != DisplayStyle.None && e.resolvedStyle.visibility != Visibility.Hidden;

        // Shown on the screen, counting display:none but not visibility
        internal static bool DisplayedItself(VisualElement e) => e != null && !e.ClassListContains("hidden") && e.resolvedStyle.display != DisplayStyle.None;
        /// <summary>
        /// An iterator that yields nothing, for a step that must return an IEnumerator but has
        /// nothing to wait for.
        /// </summary>
        internal static IEnumerator EmptyStep() { yield break; }

        /// <summary>
        /// A null clip returns false before the catalog is read; otherwise First throws when no
        /// group has that id, so the group must exist.
        /// </summary>
        static bool ClipInMusicGroup(string clip, string group, Torlavex.Live.MusicCatalog catalog)
            => clip != null && catalog.groups.First(g => g.id == group).tracks.Any(t => t.clip == clip);

        /// <summary>
        /// Collects every Button with that name under each sweep root and returns the first that
        /// SweepShown accepts, or null; root order decides which one wins.
        /// </summary>
        Button SweepButton(string name) => SweepRoots().SelectMany(r => r.Query<Button>(name).ToList()).FirstOrDefault(SweepShown);

        /// <summary>
        /// The cross product with the unit-length ray direction gives the perpendicular distance to
        /// the ray's whole line, including points behind its origin.
        /// </summary>
        static float GapFromRay(Vector3 point, Ray ray) // the gap from where the lens looks
            => Vector3.Cross(ray.direction, point - ray.origin).magnitude;

        /// <summary>
        /// Parses with the invariant culture, so "0.5" works in any locale; a missing or
        /// unparseable flag falls back to otherwise.
        /// </summary>
        internal static float FlagNumber(string flag, float otherwise) // a command-line tuning value, or the one that ships
            => float.TryParse(LaunchArguments.Value(flag), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : otherwise;

        /// <summary>
        /// Only parts 2 and 3 are checked, so the first two may hold anything: "a,,3,4" passes and
        /// "a,b,c,4" fails.
        /// </summary>
        internal static bool FourPartsTwoNumbers(string text) // four comma-separated parts, the last two whole numbers
        {
            var parts = text.Split(',');
            return parts != null && parts.Length == 4 && int.TryParse(parts[2], out _) && int.TryParse(parts[3], out _);
        }

        /// <summary>
        /// The input y is ignored: the position is turned into the site's e and n, and bootstrap
        /// supplies the ground height there.
        /// </summary>
        float GroundYAt(Vector3 at)
        {
            var (e, n) = SiteFrame.FromUnity(at);
            return bootstrap.GroundY(e, n);
        }

        /// <summary>
        /// Wind levels are matched with exact float equality; Average throws when no entry has that
        /// level.
        /// </summary>
        static float MeanAtWindLevel(float windLevel, IEnumerable<(float, float)> byLevel)
            => byLevel.Where(b => b.Item1 == windLevel).Average(b => b.Item2);

        List<VisualElement> VerbAndCoachElements() => InterfaceElements(e => e.ClassListContains("verb") || e.ClassListContains("fr5-act")
            || e.ClassListContains("fr-coach") || e.ClassListContains("fr-info-page-arrow"));

        /// <summary>
        /// Gives the Rect's own text form, such as "(x:10.00, y:20.00, width:30.00, height:40.00)",
        /// plus " folded" when the fold class is set.
        /// </summary>
        internal static string WhereAndFolded(VisualElement e) // where the control is, and whether it is folded into the edge
            => $"{e.worldBound}{(e.ClassListContains("fr-coach-folded") ? " folded" : "")}";

        // A pile is still moving while its left and top differ from where the animation left them; a pile standing still has identical values
        internal static bool PileStillGliding(VisualElement e) => e.ClassListContains("fr5-pile-glide")
            && (Mathf.Abs(e.resolvedStyle.left - e.style.left.value.value) > 0.5f || Mathf.Abs(e.resolvedStyle.top - e.style.top.value.value) > 0.5f);

        /// <summary>
        /// Returns a new list holding only the overlap items whose element InBarSmall accepts.
        /// </summary>
        static List<InterfaceOverlap.Item> BarSmallItems(VisualElement root) => InterfaceOverlap.Items(root).Where(item => InterfaceOverlap.InBarSmall(item.Element)).ToList();
        /// <summary>
        /// The overlap depth on each axis is the smaller far edge minus the larger near edge; rects
        /// (0,0,10,10) and (8,0,10,10) overlap 2 across and 10 down, and both depths must exceed
        /// ClickRiseRatio.
        /// </summary>
        internal static bool OverlapsDeeply(Rect a, Rect b) => Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin) > ClickRiseRatio
                                                 && Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin) > ClickRiseRatio;

        // A cell with no pasture and no infrastructure standing on it
        internal static bool NothingStandsOn(Torlavex.World.SiteData.Cell c) => c.pasture == null && c.infrastructure.Count == 0;

        // Displayed in itself and in every parent holding it: none of them is display:none
        internal static bool DisplayedWithParents(VisualElement e) => e != null && e.resolvedStyle.display == DisplayStyle.Flex
            && Ancestors(e).All(a => a.resolvedStyle.display == DisplayStyle.Flex);

        // A plain bare cell a seed may go on, and nothing of a record standing on it
        internal static bool SeedCanGo(Torlavex.World.SiteData.Cell c) =>
            SoilValue.BarePlantable(c) && c.pasture == null && c.infrastructure.Count == 0;

        /// <summary>
        /// Squared distance again; cells at (1,1) and (2,3) give 1 + 4 = 5.
        /// </summary>
        internal static float SquaredCellDistanceAgain(Torlavex.World.SiteData.Cell a, Torlavex.World.SiteData.Cell b)
            => (a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z);

        static float GroundLeanDegrees(float x, float z, SiteBootstrap bootstrap) // lean of the surface at that spot, in degrees, off a finite difference of it
        {
            const float step = 1f;
            // Halving the difference over two units gives the rise per unit; heights 1 and 2 at
            // x-1 and x+1 give 0.5.
            var eastSlope = (bootstrap.GroundY(x + step, z) - bootstrap.GroundY(x - step, z)) * 0.5f;
            var northSlope = (bootstrap.GroundY(x, z + step) - bootstrap.GroundY(x, z - step)) * 0.5f;
            // The gradient's length is the tangent of the steepest lean, so east 0.5 and north 0
            // give atan(0.5), about 26.6 degrees, and flat ground gives 0.
            return Mathf.Atan(Mathf.Sqrt(eastSlope * eastSlope + northSlope * northSlope)) * Mathf.Rad2Deg;
        }

        internal static bool ShownWithWidth(VisualElement e) // shown: no parent is display:none or hidden, and it has some width
        {
            // The walk starts at the element itself, so its own display and visibility count as
            // well as each parent's.
            for (var a = e; a != null; a = a.parent)
            {
                if (a.resolvedStyle.display == DisplayStyle.None || a.resolvedStyle.visibility == Visibility.Hidden) return false;
            }
            // An element with no laid-out width counts as not shown, even when every style would
            // show it.
            return e != null && e.worldBound.width > 0f;
        }

        /// <summary>
        /// Reads as, for example, "shows, on, opacity 1.00"; enabledInHierarchy is false when the
        /// button or any parent is disabled.
        /// </summary>
        internal static string ButtonStateText(Button b)
            => $"{(ShownWithWidth(b) ? "shows" : "hidden")}, {(b.enabledInHierarchy ? "on" : "off")}, opacity {b.resolvedStyle.opacity:0.00}";

        // Displayed in itself and in every parent holding it: none of them is display:none
        internal static bool DisplayedWithParentsAgain(VisualElement e) => e != null && e.resolvedStyle.display == DisplayStyle.Flex
            && Ancestors(e).All(a => a.resolvedStyle.display == DisplayStyle.Flex);

        // A cell with no pasture and no infrastructure standing on it
        internal static bool NothingStandsOnAgain(Torlavex.World.SiteData.Cell c) => c.pasture == null && c.infrastructure.Count == 0;

        /// <summary>
        /// The angle is measured from the negative y axis: direction (0,-1) gives 0 and (-1,0)
        /// gives pi/2 radians.
        /// </summary>
        internal static float DirectionAngle(Vector2 direction) => Mathf.Atan2(-direction.x, -direction.y);
        internal static float FacingYaw(Vector2 direction) => Mathf.Atan2(-direction.x, -direction.y);

        // The ids of a cell's residents, in ordinal order
        internal static List<string> ResidentIdsOf(JObject world, Torlavex.World.SiteData.Cell cell)
            => SiteRules.Residents(WorldCells.Hex(world, cell.index)).Select(p => (string)p["id"]).OrderBy(id => id, StringComparer.Ordinal).ToList();

        // The world's hex record for a cell
        internal static JToken HexRecord(JObject world, Torlavex.World.SiteData.Cell cell) => WorldCells.Hex(world, cell.index);

        // The canopy ids the world lists as removed
        internal static HashSet<string> RemovedCanopyIds(JObject world)
            => new HashSet<string>((world?["removedCanopyIds"] as JArray)?.Select(id => (string)id) ?? Enumerable.Empty<string>());

        // One line per resident, wild cover species, dead tree and standing crown of a cell, sorted
        internal static List<string> CellContents(JObject world, Torlavex.World.SiteData.Cell cell)
        {
            // The hex record supplies residents, wild cover and dead trees; the crowns come from
            // the cell itself.
            var hex = HexRecord(world, cell);
            // Each resident becomes species#id@growth, with "(map)" added only when preExisting is
            // exactly true.
            var list = SiteRules.Residents(hex).Select(p => $"{p["species"]}#{p["id"]}@{p["growth"]}{((bool?)p["preExisting"] == true ? "(map)" : "")}").ToList();
            // Wild cover is counted per species, so three slots of one species make a single
            // wild:Speciesx3 line.
            list.AddRange(GroundCoverSlots.WildCover(cell, hex).GroupBy(w => w.Species).Select(g => $"wild:{g.Key}x{g.Count()}"));
            list.AddRange(FallenTrees.DeadTrees(hex).Select(p => $"dead:{p["species"]}#{p["id"]}"));
            var removed = RemovedCanopyIds(world);
            // A null canopy list counts as empty, and crowns the world lists as removed are
            // dropped.
            list.AddRange((cell.canopies ?? new List<string>()).Where(id => !removed.Contains(id)).Select(id => "crown:" + id));
            // The ordinal sort makes the list independent of culture and of the order the sources
            // were read, so two snapshots compare line for line.
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        /// <summary>
        /// True when any resident is preExisting and of exactly that species; the species match is
        /// case-sensitive.
        /// </summary>
        internal static bool HasPreExisting(JToken state, string species) => SiteRules.Residents(state).Any(p => (bool?)p["preExisting"] == true && (string)p["species"] == species);

        /// <summary>
        /// Sorts the caller's list in place; an even count takes the upper middle value, so
        /// {1,2,3,4} gives 3, and an empty list gives NaN.
        /// </summary>
        internal static double UpperMedian(List<double> v) { if (v.Count == 0) return double.NaN; v.Sort(); return v[v.Count / 2]; }

        /// <summary>
        /// Gives half a pixel of slack on each side, and a box with no width never counts as
        /// inside.
        /// </summary>
        internal static bool InsideWithHalfPixel(Rect box, Rect area) => box.width > 0f && box.xMin >= area.xMin - 0.5f && box.yMin >= area.yMin - 0.5f
                                                       && box.xMax <= area.xMax + 0.5f && box.yMax <= area.yMax + 0.5f;
        /// <summary>
        /// Null fails; otherwise z must be positive, x must lie between DecorFarMostInOneBin and
        /// 0.75, and y between 0.1 and 0.9, all bounds exclusive.
        /// </summary>
        internal static bool ViewportPointInFrame(Vector3? p) => p.HasValue && p.Value.z > 0f && p.Value.x > DecorFarMostInOneBin && p.Value.x < 0.75f && p.Value.y > 0.1f && p.Value.y < 0.9f;
        internal static float ScreenWayYaw(Vector2 way) => Mathf.Atan2(-way.x, -way.y); // screen direction to a yaw angle

        // The camera's target, distance, pitch and yaw
        static (Vector3 target, float distance, float pitch, float yaw) CameraState(CameraControl.SiteCameraController camera) => (camera.Target, camera.Distance, camera.Pitch, camera.Yaw);
        /// <summary>
        /// Yaw is compared through DeltaAngle in degrees, so yaws a full turn apart still match;
        /// target and distance allow 0.01, pitch only 0.0001.
        /// </summary>
        internal static bool SameCameraState((Vector3 target, float distance, float pitch, float yaw) a, (Vector3 target, float distance, float pitch, float yaw) b)
            => Vector3.Distance(a.target, b.target) < 0.01f && Mathf.Abs(a.distance - b.distance) < 0.01f
            && Mathf.Abs(a.pitch - b.pitch) < 0.0001f && Mathf.Abs(Mathf.DeltaAngle(a.yaw * Mathf.Rad2Deg, b.yaw * Mathf.Rad2Deg)) < 0.01f;
        /// <summary>
        /// Scales each component of the offset by ShotPanSpeed and prints it with one decimal.
        /// </summary>
        internal static string PanOffsetText(Vector2 o) => $"{o.x * ShotPanSpeed:0.0} % across, {o.y * ShotPanSpeed:0.0} % up";
        /// <summary>
        /// Duplicates drop out and the ids sort ascending, so cells with indices 5, 2 and 5 give
        /// "2,5".
        /// </summary>
        internal static string CellIdsText(Torlavex.World.SiteData.Cell[] cells) => string.Join(",", cells.Select(cell => cell.index).Distinct().OrderBy(id => id));
        internal static IEnumerator ShortPause() { yield return new WaitForSecondsRealtime(0.45f); } // a little under half a second, unscaled

        internal static Label KeyMarkLabel(VisualElement button, string className = "verb-key") // the button's own key-mark label
            => button == null ? null : button.Q<Label>(null, className); // a class-only query (a name would first have to be unique)

        /// <summary>
        /// Takes the larger of this sample's fourth value and the previous sample's, with the first
        /// sample compared against 0, then scales it by ShotPanSpeed.
        /// </summary>
        static float ScaledPeakWithPrevious(int i, IList<(float, float, float, float)> samples) => ShotPanSpeed * Mathf.Max(samples[i].Item4, i > 0 ? samples[i - 1].Item4 : 0f);

        // The titles of every row a skill sheet shows
        static List<string> SkillRowTitles(Hud hud) => hud.SkillsPageForTest?.Query<VisualElement>(null, "tt-row").ToList().Select(RowText).ToList() ?? new List<string>();

        /// <summary>
        /// Open only when both the button and its parent carry row-menu-open.
        /// </summary>
        internal static bool RowMenuOpen(Button button) => button != null && button.ClassListContains("row-menu-open")
                                                && button.parent != null && button.parent.ClassListContains("row-menu-open");

        /// <summary>
        /// Closed only when neither carries the class; a button without a parent is judged by its
        /// own class alone, and a button marked on one side only is neither open nor closed.
        /// </summary>
        internal static bool RowMenuClosed(Button button) => button != null && !button.ClassListContains("row-menu-open")
                                                && (button.parent == null || !button.parent.ClassListContains("row-menu-open"));

        internal static bool IsScoreDelta(InterfaceOverlap.Item item) => item.Element.ClassListContains("sb-delta"); // a score delta number

        /// <summary>
        /// Prints 36 readings taken HudJobsStopAsksAbove entries apart, each with two decimals or
        /// "-" when missing, so read must reach index 35 times that step.
        /// </summary>
        internal static string ReadingsText(float?[] read) => string.Join(" ", Enumerable.Range(0, 36).Select(k => read[k * HudJobsStopAsksAbove]?.ToString("F2") ?? "-"));

        /// <summary>
        /// Scans span entries either side of yaw and wraps round 360, so yaw 355 with span 10 reads
        /// entries 345 through 359 and 0 through 5; a missing reading counts as none, and read must
        /// hold 360 entries.
        /// </summary>
        internal static float ExtremeNearYaw(float?[] read, int yaw, float none, bool most, int span = 10)
            => Enumerable.Range(-span, 2 * span + 1).Select(k => read[((yaw + k) % 360 + 360) % 360] ?? none).Aggregate(most ? float.MinValue : float.MaxValue, (a, b) => most ? Mathf.Max(a, b) : Mathf.Min(a, b));

        // Keeps the shell point at this bearing and height if it lands nearer the picked point than the best so far
        static void KeepNearerShellPoint(float bearing, float y, Torlavex.Vegetation.BarkSurface bark, float stageHeight, float reach, Vector3 point, ref float best, ref float bestY, ref float bestBearing)
        {
            var foot = default(Vector3);
            // A height outside 0 to shell.Top, or a Point call that fails, leaves the best match
            // unchanged.
            if (y < 0f || y > bark.Shell.Top || !bark.Shell.Point(bearing, y, out foot)) return;
            // The foot height goes through DrawnFootY with the stage height and reach before the
            // bark's matrix places it.
            foot.y = DrawnFootY(foot.y, stageHeight, reach);
            var gap = (bark.Matrix.MultiplyPoint3x4(foot) - point).magnitude;
            // Only a strictly smaller gap replaces the best, so among equal gaps the first one
            // tried is kept.
            if (gap < best)
            {
                best = gap;
                bestY = y;
                bestBearing = bearing;
            }
        }

        /// <summary>
        /// Judges only the vertical scroller, through SurfaceShown.
        /// </summary>
        internal static bool ScrollerShown(ScrollView scroll) => SurfaceShown(scroll.verticalScroller);

        // How many cells each visual row holds, from the top down
        internal static List<int> CellsPerRow(IEnumerable<VisualElement> cells)
        {
            // Each row keeps the top and bottom of the cell that opened it, and later cells join
            // only when their centre falls inside that span.
            var rows = new List<(float top, float bottom, int count)>();
            // Sorting by centre means each cell only has to be tested against the newest row.
            foreach (var cell in cells.OrderBy(c => c.worldBound.center.y))
            {
                var middle = cell.worldBound.center.y;
                var last = rows.Count - 1;
                // Cells 20 tall with centres 10, 12 and 40 give a row from 0 to 20 holding two and
                // a row from 30 to 50 holding one, so the result is 2, 1.
                if (last >= 0 && middle >= rows[last].top && middle <= rows[last].bottom)
                    rows[last] = (rows[last].top, rows[last].bottom, rows[last].count + 1);
                else
                    rows.Add((cell.worldBound.yMin, cell.worldBound.yMax, 1));
            }
            return rows.Select(row => row.count).ToList();
        }
    }
}
