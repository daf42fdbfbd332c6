/*
 * Supports the self-test's check of rounded interface corners and its choice of test cells on the
 * land. For corners, RoundCornerRead must fill a capture's Root, PixelsPerPoint and Pixels before
 * RoundCornerDiff compares patches or RoundCornerSave writes them out. RoundCornerPatches supplies
 * the corner patches in interface points, and RoundCornerGroups splits buttons into sets whose
 * drawn extents never overlap. The styling, visibility, naming and mark helpers describe what each
 * button draws. For the land, the cell helpers pick an open project cell nearest the origin and
 * fence or path cells on the third ring around it, and Frame, BoxAround and OnScreen aim and test
 * the camera view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Waits the given frames, then reads the capture target's pixels and records the interface
        /// root's bounds and how many pixels the target holds per interface point.
        /// </summary>
        private IEnumerator RoundCornerRead(RoundCornerCapture capture, int frames)
        {
            // Everything below runs only after the wait, so the bounds and the pixels are read
            // together at its end.
            yield return Frames(frames);
            Rect root = bootstrap.Interface.InterfaceRoot.panel.visualTree.worldBound;
            capture.Root = root;
            // Example: a target 1920 pixels wide over a root 960 points wide gives 2 pixels per
            // point; Max(1, ...) keeps a zero-sized root from dividing by zero.
            capture.PixelsPerPoint = new Vector2(
                capture.Target.width / Mathf.Max(1f, root.width),
                capture.Target.height / Mathf.Max(1f, root.height));
            // ReadPixels reads from whatever texture is active, so the target is made active only
            // for the copy and the previous one is put back.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = capture.Target;
            // Copies into Read at its origin, so Read must be at least as large as the target;
            // GetPixels32 then yields rows from the bottom up, which RoundCornerDiff relies on.
            capture.Read.ReadPixels(new Rect(0, 0, capture.Target.width,
                capture.Target.height), 0, 0);
            RenderTexture.active = previous;
            capture.Pixels = capture.Read.GetPixels32();
        }

        /// <summary>
        /// A square at each corner of the box: upper left, upper right, lower left, lower right.
        /// Each square runs diagonally in from its corner and shrinks until its inner point lies at
        /// least the reach away from the centre; a corner that cannot keep its square large enough
        /// gets an empty one.
        /// </summary>
        private static IEnumerable<(string, Rect)> RoundCornerPatches(Rect box, Vector2 centre, float reach)
        {
            foreach ((string name, bool right, bool lower) in new (string, bool, bool)[]
            {
                ("upper left", false, false),
                ("upper right", true, false),
                ("lower left", false, true),
                ("lower right", true, true),
            })
            {
                // The interface's y grows downward, so the lower corners sit at yMax, and the
                // signs point each patch inward: right corners step left and lower corners step
                // up.
                float cornerX = right ? box.xMax : box.xMin;
                float cornerY = lower ? box.yMax : box.yMin;
                float signX = right ? -1f : 1f;
                float signY = lower ? -1f : 1f;
                // dx starts at WeatherHoldSeconds and steps down by DecorFarMostInOneBin while the
                // patch's inner point is still closer to the centre than the reach.
                float dx = WeatherHoldSeconds;
                while (dx >= ClickRiseRatio && Vector2.Distance(
                           new Vector2(cornerX + signX * dx, cornerY + signY * dx), centre) < reach)
                    dx -= DecorFarMostInOneBin;
                // An empty rectangle is still yielded, so the caller always gets all four corner
                // names in the same order.
                if (dx < ClickRiseRatio)
                {
                    yield return (name, Rect.zero);
                    continue;
                }
                // Min and Max order the two edges whatever the signs; for an upper right corner at
                // (100, 0) with dx 4, the patch runs from x 96 to 99.5 and from y 0.5 to 4.
                yield return (name, Rect.MinMaxRect(
                    Mathf.Min(cornerX + signX * 0.5f, cornerX + signX * dx),
                    Mathf.Min(cornerY + signY * 0.5f, cornerY + signY * dx),
                    Mathf.Max(cornerX + signX * 0.5f, cornerX + signX * dx),
                    Mathf.Max(cornerY + signY * 0.5f, cornerY + signY * dx)));
            }
        }

        /// <summary>
        /// The mean, over a patch given in interface points, of the largest per-channel difference
        /// between two captures, in 0-1; -1 where the patch covers no pixels.
        /// </summary>
        private static float RoundCornerDiff(RoundCornerCapture capture, Color32[] a, Color32[] b, Rect patch)
        {
            int width = capture.Target.width;
            int height = capture.Target.height;
            Vector2 scale = capture.PixelsPerPoint;
            // Points become pixel columns measured from the root's left edge; the floor and the
            // ceiling take in partly covered pixels, and the clamp keeps them inside the texture.
            int lowX = Mathf.Clamp(Mathf.FloorToInt((patch.xMin - capture.Root.xMin) * scale.x), 0, width);
            int highX = Mathf.Clamp(Mathf.CeilToInt((patch.xMax - capture.Root.xMin) * scale.x), 0, width);
            // Rows are flipped because pixel rows count up from the bottom; with height 100, scale
            // 1 and root yMin 0, a patch spanning y 0.5 to 4 gives rows 96 up to 100.
            int lowY = Mathf.Clamp(height - Mathf.CeilToInt((patch.yMax - capture.Root.yMin) * scale.y), 0, height);
            int highY = Mathf.Clamp(height - Mathf.FloorToInt((patch.yMin - capture.Root.yMin) * scale.y), 0, height);
            // -1 keeps a patch with no pixels apart from one whose pixels are identical, which
            // gives 0.
            if (highX <= lowX || highY <= lowY)
                return -1f;
            float worst = 0f;
            for (int y = lowY; y < highY; y++)
                for (int x = lowX; x < highX; x++)
                {
                    // Both arrays are read as width by height and row by row, as RoundCornerRead
                    // fills them.
                    Color32 u = a[y * width + x];
                    Color32 v = b[y * width + x];
                    // Example: (200, 10, 10, 255) against (180, 40, 10, 255) differs most in
                    // green, adding 30/255, about 0.118.
                    worst += Mathf.Max(Mathf.Max(Mathf.Abs(u.r - v.r), Mathf.Abs(u.g - v.g)),
                        Mathf.Max(Mathf.Abs(u.b - v.b), Mathf.Abs(u.a - v.a))) / 255f;
                }
            // Dividing by the pixel count keeps the result between 0 and 1.
            return worst / ((highX - lowX) * (highY - lowY));
        }

        /// <summary>
        /// Groups the buttons so that no two drawn extents within a group overlap: a button's extent
        /// covers the button and its parts, widened by a point on every side, and the button joins
        /// the first group none of whose extents it overlaps, or starts a new one.
        /// </summary>
        private static List<List<RoundButton>> RoundCornerGroups(List<RoundButton> buttons,
            Dictionary<RoundButton, List<VisualElement>> parts)
        {
            // Each cluster keeps its buttons and their widened extents in parallel lists, matched
            // by position.
            var clusters = new List<(List<RoundButton>, List<Rect>)>();
            foreach (RoundButton button in buttons)
            {
                Rect drawn = button.worldBound;
                // Every button needs an entry in parts, or this lookup throws.
                foreach (VisualElement element in parts[button])
                {
                    Rect box = element.worldBound;
                    drawn = Rect.MinMaxRect(Mathf.Min(drawn.xMin, box.xMin), Mathf.Min(drawn.yMin, box.yMin),
                        Mathf.Max(drawn.xMax, box.xMax), Mathf.Max(drawn.yMax, box.yMax));
                }
                // Overlaps does not count rectangles that only touch, so the one-point widening
                // makes extents less than two points apart count as overlapping.
                drawn = Rect.MinMaxRect(drawn.xMin - 1f, drawn.yMin - 1f, drawn.xMax + 1f, drawn.yMax + 1f);
                // This is first fit, so the order of the buttons decides the grouping; with no
                // clusters yet, FindIndex gives -1 and a new group starts.
                int home = clusters.FindIndex(g => g.Item2.All(other => !other.Overlaps(drawn)));
                if (home < 0)
                    clusters.Add((new List<RoundButton> {button}, new List<Rect> {drawn}));
                else
                {
                    clusters[home].Item1.Add(button);
                    clusters[home].Item2.Add(drawn);
                }
            }
            // Groups come back in the order they were started; no buttons give an empty list.
            return clusters.Select(g => g.Item1).ToList();
        }

        /// <summary>
        /// Describes this element's resolved fill, background picture and visible borders; empty
        /// where it has none of them.
        /// </summary>
        private static string RoundCornerBoxStyle(VisualElement element)
        {
            string Hex(Color colour)
            {
                return "#" + ColorUtility.ToHtmlStringRGBA(colour);
            }
            IResolvedStyle style = element.resolvedStyle;
            var box = new List<string>();
            // Alpha of 0.01 or less counts as no fill; borders below use the same cut-off.
            if (style.backgroundColor.a > 0.01f)
                box.Add("a fill " + Hex(style.backgroundColor));
            Background background = style.backgroundImage;
            if (background.texture != null || background.sprite != null
                || background.renderTexture != null || background.vectorImage != null)
                box.Add("a picture");
            // The fixed order top, right, bottom, left fixes the order of the description, for
            // example "a fill #FFFFFFFF, a 2 pt top border #000000FF"; the 0.## format prints 1.5
            // as 1.5 and 2 as 2.
            foreach ((string edge, float width, Color colour) in new[]
                     {
                         ("top", style.borderTopWidth, style.borderTopColor),
                         ("right", style.borderRightWidth, style.borderRightColor),
                         ("bottom", style.borderBottomWidth, style.borderBottomColor),
                         ("left", style.borderLeftWidth, style.borderLeftColor),
                     })
            {
                if (width > 0 && colour.a > 0.01f)
                    box.Add($"a {width:0.##} pt {edge} border {Hex(colour)}");
            }
            return string.Join(", ", box);
        }

        /// <summary>
        /// The largest value among the corners that carry no failure; 0 where there are none.
        /// </summary>
        private static float RoundCornerLargest(List<RoundCornerResult> results)
        {
            // A corner passes where its third item is null, and its second item is its value;
            // DefaultIfEmpty stops Max from throwing when no corner passes.
            return results.SelectMany(r => r.Corners).Where(c => c.Item3 == null).Select(c => c.Item2)
                .DefaultIfEmpty(0f).Max();
        }

        /// <summary>
        /// True where the element is on screen now: its panel lays it out, nothing it stands in
        /// turns it away, its displayed opacity shows, and it has drawn at all.
        /// </summary>
        private static bool RoundCornerShown(VisualElement element)
        {
            // The opacity test uses ShownOpacity, with the same 0.01 cut-off as the style checks.
            if (element.panel == null
                || element.resolvedStyle.visibility != Visibility.Visible
                || ShownOpacity(element) < 0.01f)
                return false;
            // The walk starts at the element itself and climbs, because display none on any
            // ancestor hides it and display is not handed down in resolved style the way
            // visibility is.
            for (VisualElement up = element; up != null; up = up.parent)
            {
                if (up.resolvedStyle.display == DisplayStyle.None)
                    return false;
            }
            // Both sides must exceed half a point, so a laid-out but collapsed element counts as
            // hidden.
            return element.worldBound.width > 0.5f && element.worldBound.height > 0.5f;
        }

        /// <summary>
        /// The parts of a button, other than its face, its paint and its ring, that are round icons
        /// or labels.
        /// </summary>
        private static IEnumerable<VisualElement> RoundCornerMarks(RoundButton button, List<VisualElement> parts)
        {
            // The casts make these plain reference comparisons against the button's own face,
            // paint and ring.
            return parts.Where(e => e != button.Face && e != button.Paint
                && e != button.Ring
                && (e.ClassListContains("round-icon") || e is Label));
        }

        /// <summary>
        /// True where this element is a sandstone piece or stands inside one.
        /// </summary>
        private static bool RoundCornerStone(VisualElement element)
        {
            return element is SandstonePiece || element.GetFirstAncestorOfType<SandstonePiece>() != null;
        }

        /// <summary>
        /// A name for this element: its own name, else a styling class other than the round-button
        /// one, else the name of its type.
        /// </summary>
        private static string RoundCornerName(VisualElement element)
        {
            // An element with no name and no other class falls back to its type name, such as
            // Label.
            return !string.IsNullOrEmpty(element.name)
                ? element.name
                : (element.GetClasses().FirstOrDefault(c => c != "round-button") ?? element.GetType().Name);
        }

        /// <summary>
        /// Writes the captured pixels as a PNG named after the state into the capture directory,
        /// where there is one and something was captured.
        /// </summary>
        private void RoundCornerSave(RoundCornerCapture capture, string state)
        {
            string directory = CaptureDirectory;
            // A null capture directory turns saving off, and a capture that was never read has
            // nothing to save.
            if (directory == null || capture.Pixels == null)
                return;
            Directory.CreateDirectory(directory);
            // Every character that is not a letter or digit becomes a dash, so the state "hover 2"
            // gives round-corners-hover-2.
            var name = new string(("round-corners-" + state).Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
            // The pixels are written back into Read because EncodeToPNG encodes the texture's
            // contents.
            capture.Read.SetPixels32(capture.Pixels);
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), capture.Read.EncodeToPNG());
            Debug.Log(
                $"SelfTest: saved {name}.png (the interface alone, as it is)");
        }

        /// <summary>
        /// True where this icon shows its picture as its background: a texture when the interface
        /// started on touch, otherwise a vector image with no texture behind it.
        /// </summary>
        private static bool HasFramePicture(ActionIcon icon)
        {
            Background background = icon.resolvedStyle.backgroundImage;
            // On touch only the texture is checked; otherwise a texture alongside the vector image
            // fails the test.
            if (InterfaceLayout.StartedOnTouch)
                return background.texture != null;
            return background.vectorImage != null && background.texture == null;
        }

        /// <summary>
        /// The middle of the screen box around the cells within two of this one, from a fifth to
        /// four fifths of its extent.
        /// </summary>
        private (Vector2 min, Vector2 max) BoxAround(Cell cell)
        {
            // Each cell within two of this one is projected to the screen.
            var corners = HexSelection.Brush(cell, 2, bootstrap.Site).Select(ScreenOf).ToList();
            // Component-wise minimum and maximum give the box's corners; Aggregate needs at least
            // one cell.
            Vector2 youngest = corners.Aggregate(Vector2.Min);
            Vector2 eldest = corners.Aggregate(Vector2.Max);
            // Example: a box from (100, 200) to (300, 400) gives (140, 240) to (260, 360).
            return (Vector2.Lerp(youngest, eldest, 0.2f), Vector2.Lerp(youngest, eldest, 0.8f));
        }

        /// <summary>
        /// Points the camera at a spot four above this cell's ground, from the given distance.
        /// </summary>
        private void Frame(Cell cell, float distance)
        {
            var main = bootstrap.CameraController;
            // The 4 added to the ground height lifts the aim point above the cell's surface.
            main.Frame(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z) + 4, cell.z),
                distance, HighlightPeriod, 0f);
        }

        /// <summary>
        /// The project cell nearest the origin that is empty, has no plan, and has no registered
        /// person or herd and no goat on it or around it.
        /// </summary>
        private Cell OpenArea()
        {
            // Goats are matched by the currentIndex in their third item; a goat without one adds a
            // null entry, which matches no cell.
            var animals = new HashSet<string>(bootstrap.View.Goats
                .Select(g => (string) g.Item3?["currentIndex"]));
            // Squared distance gives the same order as distance without a square root; OrderBy
            // keeps ties in ProjectCells order, and null comes back where no cell qualifies.
            return bootstrap.Site.ProjectCells
                .Where(Empty)
                .OrderBy(c => c.x * c.x + c.z * c.z)
                .FirstOrDefault(c =>
                    World[c.index]?["plan"] == null
                    && World[c.index]?["registeredPerson"] == null
                    && World[c.index]?["registeredHerd"] == null
                    && animals.Contains(c.index) == false
                    && c.neighbors.All(n => !bootstrap.Site.ProjectCells.Any(p => p.index == n)
                        || World[n]?["registeredPerson"] == null
                        && World[n]?["registeredHerd"] == null
                        && animals.Contains(n) == false));
        }

        /// <summary>
        /// The first cell of the third ring around the area whose six neighbours are all empty,
        /// with no infrastructure, no canopy and no animal on them.
        /// </summary>
        private Cell FenceAreaNear(Cell area)
        {
            var animals = AnimalCells();
            // Skipping 19, the count within two rings (1 + 6 + 12), leaves the third ring, with
            // Brush listing inner rings first; requiring six neighbours excludes cells on the
            // site's edge.
            return HexSelection.Brush(area, 3, bootstrap.Site).Skip(19)
                .FirstOrDefault(c => c.neighbors.Count == 6 && c.neighbors.All(n =>
                    bootstrap.Site.CellsByIndex.TryGetValue(n, out Cell r) && Empty(r)
                    && r.infrastructure.Count == 0 && r.canopies.Count == 0 && !animals.Contains(n)));
        }

        /// <summary>
        /// Three cells of the third ring around the area such that a fence route runs from the first
        /// to the second and from the second to the third; nulls where there are none.
        /// </summary>
        private (Cell a, Cell b, Cell far) PathCells(Cell area)
        {
            HashSet<string> animals = AnimalCells();
            var fill = HexSelection.Brush(area, 3, bootstrap.Site).Skip(19)
                .Where(c => Empty(c) && c.neighbors.All(n => animals.Contains(n) == false)).ToList();
            // Ordered triples are tried, so up to 18 candidates give 18 × 17 × 16 = 4896 triples,
            // each with up to two route searches; the first triple whose two routes both exist is
            // returned.
            foreach (Cell a in fill)
            foreach (Cell b in fill.Where(c => c != a))
            foreach (Cell far in fill.Where(c => c != a && c != b))
                if (SiteRules.FenceRoute(a, b, bootstrap.Site,
                        new CellLocator(bootstrap.Site), WorldCells.Of(World), null).route != null
                    && SiteRules.FenceRoute(b, far, bootstrap.Site,
                        new CellLocator(bootstrap.Site), WorldCells.Of(World), null).route != null)
                    return (a, b, far);
            return (null, null, null);
        }

        /// <summary>
        /// Every ancestor of an element up to the root of its tree.
        /// </summary>
        private static IEnumerable<VisualElement> Ancestors(VisualElement element)
        {
            // Starting from the parent leaves the element itself out.
            for (VisualElement up = element.parent; up != null; up = up.parent)
                yield return up;
        }

        /// <summary>
        /// True where the cell projects at least 20 pixels inside every screen edge and no
        /// interface lies at that point.
        /// </summary>
        private bool OnScreen(Cell cell)
        {
            Vector2 point = ScreenOf(cell);
            return point.x > 20 && point.y > 20 && point.x < Screen.width - 20 && point.y < Screen.height - 20
                && !bootstrap.Controller.InterfaceAt.Invoke(point);
        }
    }
}
