/*
 * Test helpers for an in-game self-test, called by the rest of this partial class, grouped into a
 * few kinds. Pure geometry and tolerance checks compare positions, angles, rectangles and
 * polygons. UI Toolkit checks read resolved styles and world bounds to decide whether elements are
 * shown and where they sit. Screen helpers capture or compare screenshots and queue touchscreen
 * state events. Some coroutines wait for the scene to settle, and formatters turn site cells and
 * world JSON into summary text or a decor-placement message. Most members are static and keep no
 * state; FrameSpot and QueuePinch use instance fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex;
using Torlavex.Grass;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Ranks why a cell refuses planting: not plantable, road, infrastructure, anything else.</summary>
        internal static int PlantingBlockerRank(Torlavex.World.SiteData.Cell c)
        {
            // Passes null and false for every argument but the cell, then ranks the returned
            // reason; a null or unrecognised reason falls to 3, so a "road" cell (1) ranks before
            // an "infrastructure" cell (2).
            return SiteRules.PlantingBlocker(c, null, false, null, false) switch
            {
                "not-plantable" => 0,
                "road" => 1,
                "infrastructure" => 2,
                _ => 3,
            };
        }

        internal static bool RoughlyEqual(float a, float b)
        {
            // Strictly under 2 units apart: 10 and 11.9 match, 10 and 12 do not.
            return Mathf.Abs(a - b) < 2f;
        }

        internal static Rect Bound(VisualElement e)
        {
            return e.worldBound;
        }

        /// <summary>The brush sizes as one line, the active one in brackets.</summary>
        private static string BrushSizesText(IEnumerable<Label> brushSizeLabels)
        {
            // Labels "S", "M", "L" with M carrying the "active" class give "S[M]L", with no
            // separator.
            return string.Join("", brushSizeLabels
                .Select(l => l.ClassListContains("active") ? "[" + l.text + "]" : l.text)
                .ToArray());
        }

        internal static bool IsBlack(Color c)
        {
            // Alpha is ignored; each colour channel must be under 0.02.
            return c.r < 0.02f && c.g < 0.02f && c.b < 0.02f;
        }

        internal static bool IsUnusedCell(Torlavex.World.SiteData.Cell c)
        {
            // Canopies, boundary and exclusion are not looked at here.
            return c.pasture == null && c.infrastructure.Count == 0;
        }

        internal static string DescribeSelect(SelectView v)
        {
            return $"{v.Title} · {v.Hexes} hexes · {v.Poor} poor soil";
        }

        internal static Vector2 SitePoint(GameObject root)
        {
            // The returned vector's y holds the site z coordinate, not height.
            var (x, z) = SiteFrame.FromUnity(root.transform.position);
            return new Vector2(x, z);
        }

        private static string LinkTarget(string text, IEnumerable<Button> links)
        {
            // Returns the userData of the first button whose text contains the substring, or null
            // if none matches or userData is not a string.
            return links.FirstOrDefault(l => l.text.Contains(text))?.userData as string;
        }

        internal static bool OnScreen(Vector2 at)
        {
            // Half-open on both axes, so x equal to Screen.width is already off screen.
            return at.x >= 0 && at.x < Screen.width && at.y >= 0 && at.y < Screen.height;
        }

        internal static float ItemYawRadians(int itemYaw)
        {
            // Reverses the degree yaw and offsets it by pi: yaw 0 gives pi, yaw 90 gives pi/2.
            return Mathf.PI - itemYaw * Mathf.Deg2Rad;
        }

        internal static string PictureName(VisualElement picture)
        {
            if (picture == null)
            {
                return null;
            }

            return picture.resolvedStyle.backgroundImage.texture?.name;
        }

        private static float GrassDensityAt(Vector3 at, GrassRenderer grass)
        {
            // Samples the renderer at the point's x and z; -1 marks a missing renderer.
            return grass != null ? grass.DensityAt(at.x, at.z) : -1;
        }

        internal static IEnumerator SettleAfterLoad()
        {
            // Twenty frames, then 1.3 seconds of real time that ignores timeScale, then two more
            // frames.
            yield return Frames(20);
            yield return new WaitForSecondsRealtime(1.3f);
            yield return Frames(2);
        }

        internal static double CosDegrees(double degrees)
        {
            return Math.Cos(degrees * Math.PI / 180);
        }

        internal static double SinDegrees(double degrees)
        {
            return Math.Sin(degrees * Math.PI / 180);
        }

        internal static (double, double) SnapReach(DecorSnap.End end, int yaw)
        {
            // Steps 10 units out along the end's own angle, then 96 along the yaw; an end at (0,
            // 0) with angle 0 and yaw 90 reaches (10, 96).
            return (end.X + CosDegrees(end.Angle) * 10 + 96 * CosDegrees(yaw), end.Z + SinDegrees(end.Angle) * 10 + 96 * SinDegrees(yaw));
        }

        internal static bool InsideScreen(Vector2 at)
        {
            return at.x >= 0 && at.x < Screen.width && at.y >= 0 && at.y < Screen.height;
        }

        internal static Vector2 ClampToScreen(Vector2 at)
        {
            // Keeps a 4 pixel margin: on an 800 wide screen x = -20 becomes 4 and x = 900 becomes
            // 796.
            return new Vector2(
                Mathf.Clamp(at.x, 4, Screen.width - 4),
                Mathf.Clamp(at.y, 4, Screen.height - 4));
        }

        internal static bool AlmostEqual(float a, float b)
        {
            return Mathf.Abs(a - b) < 0.006f;
        }

        internal static float ElevationDegrees(Vector3 d)
        {
            // Angle above the horizontal plane: (1, 1, 0) gives 45, a downward vector gives a
            // negative angle.
            return Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        }

        internal static bool WithinMeters(Vector3? a, Vector3 b, float meters)
        {
            // A null first point never counts as within range.
            return a.HasValue && (a.Value - b).magnitude <= meters;
        }

        internal static float PitchDegrees(Vector3 d)
        {
            return Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        }

        internal static bool SpotBelowFoot((Vector3 aim, Vector3 itemPoint) spot, Vector3 foot)
        {
            // Treats a line rising at 23 degrees from the aim point and checks its height at the
            // foot's horizontal distance. Aim at the origin and foot at (10, 3, 0): spread 10,
            // height about 4.24, limit 3.85, so false.
            var d = foot - spot.aim;
            var spread = new Vector2(d.x, d.z).magnitude;
            var centre = spot.aim.y + spread * Mathf.Tan(23f * Mathf.Deg2Rad);
            return centre < foot.y + 0.85f;
        }

        internal static string ColorList(int color)
        {
            // Twelve copies joined by commas, e.g. 5 gives "5,5,...,5".
            return string.Join(",", Enumerable.Repeat(color, 12));
        }

        /// <summary>The whole chain from an element up to its root is displayed and visible.</summary>
        internal static bool VisibleChain(VisualElement element)
        {
            for (var e = element; e != null; e = e.parent)
            {
                // Climbs parents to the root, so one hidden ancestor makes the element fail even
                // if its own style is visible.
                if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility != Visibility.Visible)
                {
                    return false;
                }
            }

            return true;
        }

        internal static float MeanColorDifference(Texture2D a, Texture2D b)
        {
            // Expects b to have at least as many pixels as a, since both are indexed the same way.
            var one = a.GetPixels32();
            var other = b.GetPixels32();
            long total = 0;
            // Samples every seventh pixel to keep the comparison cheap.
            for (var i = 0; i < one.Length; i += 7)
            {
                total += Mathf.Abs(one[i].r - other[i].r)
                       + Mathf.Abs(one[i].g - other[i].g)
                       + Mathf.Abs(one[i].b - other[i].b);
            }

            // Averages over the sampled pixels and the three channels, giving a mean per-channel
            // difference on the 0 to 255 scale; an empty texture gives NaN.
            return total / (one.Length / 7f) / 3f;
        }

        /// <summary>How far one picture sits from another's colour contrast, as mean absolute
        /// difference: a picture with every pixel one offset from the other has distance 0.</summary>
        internal static float ChromaDistance(Texture2D one, Texture2D other)
        {
            var a = one.GetPixels32();
            var b = other.GetPixels32();
            long total = 0;
            for (var i = 0; i < a.Length; i += 7)
            {
                // Compares red minus green and blue minus green, so a pixel (100, 80, 60) against
                // (110, 90, 70) adds 0: a uniform brightness shift cancels.
                total += Mathf.Abs((a[i].r - a[i].g) - (b[i].r - b[i].g))
                         + Mathf.Abs((a[i].b - a[i].g) - (b[i].b - b[i].g));
            }

            return (float)total / (a.Length / 7);
        }

        /// <summary>Captures the screen with the decor lights switched as asked, then turns them back on.</summary>
        internal static IEnumerator CaptureWithDecorLights(bool on, Action<Texture2D> done)
        {
            DecorLights.Enabled = on;
            yield return Frames(HudJobsStopAsksAbove);
            // Waits for the end of the frame so the capture holds the fully rendered picture with
            // the new light setting.
            yield return new WaitForEndOfFrame();
            done(ScreenCapture.CaptureScreenshotAsTexture());
            // Lights are switched back on afterwards, whatever they were before the call.
            DecorLights.Enabled = true;
        }

        internal static void ShowGrass(bool on)
        {
            // Only active renderers are found, since inactive objects are not included.
            foreach (var grass in FindObjectsByType<GrassRenderer>(FindObjectsSortMode.None))
            {
                grass.Hidden = !on;
            }
        }

        /// <summary>The middle reading, or -1 when there is none.</summary>
        internal static float Median(List<float> list)
        {
            // Sorts the caller's list in place; with an even count it takes the upper middle, so
            // [1, 2, 3, 4] gives 3.
            list.Sort();
            return list.Count > 0 ? list[list.Count / 2] : -1;
        }

        internal static bool AtPlacement((string, long, Vector2 at, int, int) p, Vector2 q)
        {
            // A square tolerance of 0.49 on each axis, not a circular radius.
            return Mathf.Abs(q.x - p.at.x) <= 0.49f && Mathf.Abs(q.y - p.at.y) <= 0.49f;
        }

        internal static IEnumerable<Vector2> DiscPoints(Vector2 centre, float radius, float step)
        {
            // Walks a square grid and keeps points inside the circle: radius 1, step 1 keeps the
            // centre and its four neighbours but not the corners, whose squared distance is 2.
            for (var dx = -radius; dx <= radius; dx += step)
            {
                for (var dz = -radius; dz <= radius; dz += step)
                {
                    if (dx * dx + dz * dz <= radius * radius)
                    {
                        yield return centre + new Vector2(dx, dz);
                    }
                }
            }
        }

        internal static bool SameRect(Rect? a, Rect? b)
        {
            // Two nulls do not match; position and size offsets are summed, so the total drift
            // must stay under half a unit.
            return a.HasValue && b.HasValue
                && (a.Value.position - b.Value.position).magnitude + (a.Value.size - b.Value.size).magnitude < 0.5f;
        }

        internal static JObject DecorPlace(Torlavex.World.SiteData.Cell cell, string id, int x, int z, int yaw)
        {
            // The palette is always 0; the cell is sent by its index.
            return new JObject
            {
                ["type"] = "decor.place",
                ["cell"] = cell.index,
                ["item"] = id,
                ["palette"] = 0,
                ["x"] = x,
                ["z"] = z,
                ["yaw"] = yaw,
            };
        }

        internal static float PoseDistance((Vector3 tip, Vector3 direction) a, (Vector3 tip, Vector3 direction) b)
        {
            // Adds metres to a tenth of the angle in degrees, so a 10 degree turn weighs the same
            // as a 1 metre shift.
            return (a.tip - b.tip).magnitude + Vector3.Angle(a.direction, b.direction) * 0.1f;
        }

        internal static float TextWidth(Label label)
        {
            // Undefined measure modes give the text's natural single-run width without a width
            // constraint.
            return label.MeasureTextSize(label.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
        }

        private static float BandBottom(VisualElement dock, VisualElement root)
        {
            // Uses the dock's top edge when the dock exists and Displayed accepts it, otherwise
            // the root's bottom edge.
            return dock == null || !Displayed(dock) ? root.worldBound.yMax : dock.worldBound.yMin;
        }

        private static string PanelScales(Hud hud)
        {
            return $"toolbar {hud.ShownPanelScale("tray"):0.000}×, Dev bar {hud.ShownPanelScale("devbar"):0.000}×";
        }

        /// <summary>Every object Unity holds under that name, inactive ones among them; a
        /// highlight is paired with its parent.</summary>
        internal static List<(Transform t, Transform parent)> NamedTransforms(string name)
        {
            var found = new List<(Transform, Transform)>();
            foreach (var t in FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (t.name == name)
                {
                    // Only "Goat highlight" matches get their parent; every other match is paired
                    // with null.
                    found.Add((t, name == "Goat highlight" ? t.parent : null));
                }
            }

            return found;
        }

        internal static int ActiveCount(string name)
        {
            // Counts only matches active in the hierarchy, though inactive ones are found too.
            return NamedTransforms(name).Count(b => b.t.gameObject.activeInHierarchy);
        }

        internal static Color NamedColor(string name)
        {
            // Reads the URP "_BaseColor" of the first match's first mesh renderer, searching
            // inactive children too; with no match it returns the default Color.
            return NamedTransforms(name).Select(b => b.t.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.GetColor("_BaseColor")).FirstOrDefault();
        }

        internal static float SquaredDistance(Torlavex.World.SiteData.Cell a, Torlavex.World.SiteData.Cell b)
        {
            // A null cell gets the largest float, so it always loses a nearest-cell comparison.
            return b == null ? float.MaxValue : (float)((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
        }

        internal static Vector3 ViewportOf(GameObject target)
        {
            // Aims 0.35 above the object's origin; the (-1, -1, -1) fallback fails WellInView
            // because z is not positive.
            return Camera.main != null && target != null
                ? Camera.main.WorldToViewportPoint(target.transform.position + Vector3.up * 0.35f)
                : new Vector3(-1, -1, -1);
        }

        internal static bool WellInView(Vector3 v)
        {
            // z above zero means in front of the camera; the 5% margin keeps points away from the
            // edges.
            return v.z > 0 && v.x > 0.05f && v.x < 0.95f && v.y > 0.05f && v.y < 0.95f;
        }

        private static float PartOrDefault(string[] parts, int i, float fallback = float.NaN)
        {
            // Invariant culture makes "1.5" parse on any locale; a missing or unparseable part
            // yields the fallback, NaN by default.
            return parts.Length > i && float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        }

        internal static Vector2 ScreenPoint(float x, float y)
        {
            // Flips y between top-origin and bottom-origin coordinates: on a 1080 high screen, y
            // 100 becomes 980.
            return new Vector2(x, Screen.height - y);
        }

        private void FrameSpot(Torlavex.CameraControl.SiteCameraController orbit, Vector2 spot, float distance, float pitch, float yaw = 0.4f)
        {
            // Frames a point 4 metres above the ground at the spot; spot.y carries the site z.
            orbit.Frame(SiteFrame.ToUnity(spot.x, bootstrap.GroundY(spot.x, spot.y) + 4f, spot.y), distance, pitch, yaw);
            // Clear the remembered pitch too, so the next settle does not
            // restore it on top of the frame just set.
            orbit.Pitch = pitch;
        }

        /// <summary>Both pointers of a two-finger touch, spread either side of the point.</summary>
        private void QueuePinch(Vector2 at, UnityEngine.InputSystem.TouchPhase phase, Vector2 halfSpread)
        {
            // Both fingers share the phase, so each call moves both together; they sit twice
            // halfSpread apart.
            InputSystem.QueueStateEvent(touchscreen, new TouchState { touchId = 1, phase = phase, position = at - halfSpread, pressure = 1 });
            InputSystem.QueueStateEvent(touchscreen, new TouchState { touchId = 2, phase = phase, position = at + halfSpread, pressure = 1 });
        }

        internal static float DistanceToBox(Rect box, Vector2 at)
        {
            // Zero inside the box; box (0, 0) to (10, 10) and point (13, 14) give offsets 3 and 4,
            // distance 5.
            return new Vector2(Mathf.Max(box.xMin - at.x, 0, at.x - box.xMax), Mathf.Max(box.yMin - at.y, 0, at.y - box.yMax)).magnitude;
        }

        internal static string CountText(int paid, int count, string unit, string units)
        {
            // Paid 2 of 3 gives "2 of 3 seeds"; paid at or over count drops the "of"; a count of 1
            // uses the singular unit.
            return paid >= count ? count + " " + (count == 1 ? unit : units) : paid + " of " + count + " " + (count == 1 ? unit : units);
        }

        internal static string TenthsText(long tenths)
        {
            return Materials.Tenths(tenths);
        }

        internal static string FallRow(float when, float y, float under)
        {
            return string.Join(",",
                Num(when, "0.000"), Num(y, "0.00"), Num(under, "0.00"), Num(y - under, "0.00"));
        }

        internal static bool Interactable(VisualElement e)
        {
            // Unlike VisibleChain, visibility is checked only on the element itself; the panel
            // check requires it to be attached.
            return e != null && e.panel != null && Displayed(e) && e.resolvedStyle.visibility != Visibility.Hidden && e.enabledInHierarchy;
        }

        internal static bool IsStopKey(string key)
        {
            return key.StartsWith("Stop ×");
        }

        internal static bool InsideRect(Rect a, Rect b)
        {
            // Allows 0.01 of slack per edge, where FitsWithin allows a whole unit.
            return a.xMin >= b.xMin - 0.01f && a.xMax <= b.xMax + 0.01f && a.yMin >= b.yMin - 0.01f && a.yMax <= b.yMax + 0.01f;
        }

        private static VisualElement StockIcon(int i, VisualElement row)
        {
            // Element names are built from the stock kind at index i; Q returns null if no such
            // element exists.
            return row.Q("frame-stock-" + Frame5Layout.StockKinds[i] + "-icon");
        }

        internal static float LabelWidth(Label label)
        {
            return label.MeasureTextSize(label.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
        }

        private static bool Unscaled(VisualElement list)
        {
            return Mathf.Abs(list.resolvedStyle.scale.value.y - 1) <= DecorFarMostChanged;
        }

        internal static bool FitsWithin(Rect inner, Rect outer)
        {
            return inner.xMin >= outer.xMin - 1 && inner.yMin >= outer.yMin - 1
                && inner.xMax <= outer.xMax + 1 && inner.yMax <= outer.yMax + 1;
        }

        internal static string RotationText((float angle, float axis) r)
        {
            // Invariant culture keeps the decimal point fixed across locales.
            return string.Format(CultureInfo.InvariantCulture, "{0:0.000} rad, axis {1:0.00} along the view", r.angle, r.axis);
        }

        /// <summary>The metres up a share of the picture a side is, with the quality level's
        /// LOD bias and the main camera's vertical field of view.</summary>
        private static float LodHeight(float share, float size)
        {
            // Divides size times the LOD bias by share times twice the tangent of half the
            // vertical field of view: size 2, bias 1, 60 degrees and share 0.5 give about 3.46.
            // Needs Camera.main to exist.
            return size * QualitySettings.lodBias / (share * 2 * Mathf.Tan(Camera.main.fieldOfView * 0.5f * Mathf.Deg2Rad));
        }

        /// <summary>Nearest distance from a point to the chain of points.</summary>
        internal static float DistanceToLine(List<Vector2> line, Vector2 p)
        {
            var best = float.MaxValue;
            for (var i = 0; i + 1 < line.Count; i++)
            {
                var v = line[i + 1] - line[i];
                // Projects the point onto each segment, clamped to its ends; a zero-length segment
                // uses its start point.
                var t = v.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector2.Dot(p - line[i], v) / v.sqrMagnitude) : 0;
                best = Mathf.Min(best, Vector2.Distance(line[i] + v * t, p));
            }

            // Fewer than two points leave the result at float.MaxValue.
            return best;
        }

        // Even/odd point-in-polygon test.
        internal static bool InsideRing(List<Vector2> ring, Vector2 p)
        {
            var inside = false;
            // j starts at the last point, so the ring closes itself without repeating the first
            // point.
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                // An edge counts only when it straddles the point's y, which also keeps the
                // division below away from zero.
                if ((ring[i].y > p.y) != (ring[j].y > p.y)
                    && p.x < (ring[j].x - ring[i].x) * (p.y - ring[i].y) / (ring[j].y - ring[i].y) + ring[i].x)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        internal static string DecorText((string id, Vector2 at, float rect, float image, float opacity, bool fit) d)
        {
            // Prints image size before rect size, as "image of rect"; no culture is given, so the
            // current one formats numbers.
            return string.Format("{0} at ({1:0}, {2:0}), {3:0} of {4:0} pt, opacity {5:0.00}",
                d.id, d.at.x, d.at.y, d.image, d.rect, d.opacity);
        }

        internal static int Growth(JObject plant)
        {
            // A missing plant or growth field counts as 0.
            return (int?)plant?["growth"] ?? 0;
        }

        internal static string HexSummary(JObject world, Torlavex.World.SiteData.Cell cell)
        {
            // Lists each entry as id:species, then the world's next plant id, job count and walk
            // progress as compact JSON.
            return world == null ? "no world"
                : string.Join(",", SiteRules.Entries(WorldCells.Hex(world, cell.index)).Select(e => $"{e.Item2["id"]}:{e.Item2["species"]}"))
                  + $" next id {world?["nextPlantId"]} jobs {(world?["jobs"] as JArray)?.Count ?? 0} progress {world?["walkProgress"]?.ToString(Newtonsoft.Json.Formatting.None) ?? "none"}";
        }

        /// <summary>A spot part way along the line from the cell to the post, a tip out from it
        /// along the line's perpendicular on the given side, and the line's direction.</summary>
        internal static ((float x, float z) spot, (float x, float z) tip, (float x, float z) along) BenchSpots(GraphicsTest test, Torlavex.World.SiteData.Cell cell, float side, float back)
        {
            var dx = test.post.x - cell.x;
            var dz = test.post.z - cell.z;
            // The 0.01 floor avoids dividing by zero when the cell sits on the post.
            var run = Mathf.Max(Mathf.Sqrt(dx * dx + dz * dz), 0.01f);
            var px = -dz / run;
            var pz = dx / run;
            // Flips the perpendicular so its z part takes the sign of side; when z is exactly 0,
            // as for a line along z, side has no effect.
            if (pz * side < 0)
            {
                px = -px;
                pz = -pz;
            }

            // Cell (0, 0), post (10, 0), side 1 and back 2 give spot (4.5, 0), tip (4.5, 2) and
            // direction (1, 0).
            var spot = (cell.x + dx * 0.45f, cell.z + dz * 0.45f);
            return (spot, (spot.Item1 + px * back, spot.Item2 + pz * back), (dx / run, dz / run));
        }

        /// <summary>Which way one point lies from another on the ground, in radians from +z.</summary>
        internal static float Heading(Vector3 from, Vector3 toward)
        {
            // Zero points toward +z and pi/2 toward +x.
            return Mathf.Atan2(toward.x - from.x, toward.z - from.z);
        }

        internal static bool IsFreeGround(Torlavex.World.SiteData.Cell c)
        {
            // Requires a boundary and no infrastructure, canopies, pasture or exclusion.
            return c.boundary != null && c.infrastructure.Count == 0 && c.canopies.Count == 0 && c.pasture == null && !c.excluded;
        }

        /// <summary>Hexes sorted and joined by single spaces, so a checker compares a set rather
        /// than whichever order they were listed in.</summary>
        internal static string HexList(IEnumerable<string> hexes)
        {
            // Ordinal order keeps the text culture-independent; an empty set gives "none".
            return hexes.Any() ? string.Join(" ", hexes.OrderBy(h => h, StringComparer.Ordinal)) : "none";
        }

        internal static bool IsOpenCell(Torlavex.World.SiteData.Cell c)
        {
            return c.boundary != null && c.infrastructure.Count == 0 && c.canopies.Count == 0 && c.pasture == null && !c.excluded;
        }

        internal static IEnumerator SettleShort()
        {
            yield return Frames(20);
            yield return new WaitForSecondsRealtime(CloseLookDown);
        }

        internal static bool ShownChain(VisualElement e)
        {
            // Checks display only; an element hidden through visibility still passes.
            return e != null && e.resolvedStyle.display != DisplayStyle.None
                && Enumerable.All(Ancestors(e), a => a.resolvedStyle.display != DisplayStyle.None);
        }

        internal static bool IsBareCell(Torlavex.World.SiteData.Cell c)
        {
            return c.pasture == null && c.infrastructure.Count == 0;
        }
    }
}
