/*
 * Renders a land-stewardship globe and site scene together with its UI Toolkit interface to PNG
 * files, and supplies geometry helpers for the test shots. CaptureGlobe points every interface
 * panel at one shared texture. It then steps through fixed globe views, travels to a site and
 * writes a composite of the camera image and the interface for each. The helpers pick chase-camera
 * headings that hide the fewest subjects, find fence, herd and slope places, and build dead-tree
 * fixtures and phone shot lists. They share the bootstrap field for site cells, ground heights and
 * the camera controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Torlavex.Ground;
using Torlavex.Globe;
using Torlavex.Live;
using World = Torlavex.World;
using Vegetation = Torlavex.Vegetation;
using Torlavex.Vegetation;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that writes one PNG per globe view and then one after landing. Each globe view
        /// reads the scene from target right after camera.Render(), so the caller must already have
        /// the camera rendering into target at width by height.
        /// </summary>
        IEnumerator CaptureGlobe(GameDirector director, Camera camera, RenderTexture target,
            Texture2D readback, int width, int height, string output)
        {
            // The dev panel is closed before any capture so that it does not appear in the images.
            director.ShowPlanetForCapture();
            if (bootstrap.Interface != null)
                bootstrap.Interface.DevPanelOpen = false;
            var interfaceTarget = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            var interfaceReadback = new Texture2D(width, height, TextureFormat.RGBA32, false);
            // A missing -uiScale argument makes Argument return null, so TryParse fails and the
            // scale falls back to 1; the invariant culture makes "1.5" parse the same under every
            // locale.
            float scale = float.TryParse(Argument("-uiScale"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var requested) ? requested : 1f;
            var panels = new List<PanelSettings> { director.Interface.Panel };
            if (bootstrap.Interface != null)
                panels.Add(bootstrap.Interface.Panel);
            panels.AddRange(director.Interface.OverlayPanels);
            // All panels draw into one texture, and only the first one (the director's main panel)
            // clears it to transparent, so the later panels layer over it instead of erasing it.
            for (int k = 0; k < panels.Count; k++)
            {
                panels[k].scale = scale;
                panels[k].targetTexture = interfaceTarget;
                panels[k].clearColor = k == 0;
                panels[k].colorClearValue = Color.clear;
            }
            var views = new (string name, System.Action begin)[]
            {
                ("globe-start", () => director.CaptureView(null)),
                ("globe-hawaii", () => director.CaptureView(director.GlobeInput.StateFrame())),
                ("globe-pacific-flight", () => director.CaptureView(new GlobeMath.Frame
                    { lat = 20.1306871, lon = -155.881243, meters = 20000 })),
                ("globe-hilo", () => director.CaptureView(new GlobeMath.Frame
                    { lat = 19.76, lon = -155.10, meters = 14000 })),
                ("globe-waimea", () => director.CaptureView(new GlobeMath.Frame
                    { lat = 20.04, lon = -155.63, meters = 14000 })),
                ("globe-picker", () => director.Interface.OpenPickerForCapture()),
                ("globe-row-menu", () => director.Interface.OpenRowMenuForCapture("ohia-lani")),
                ("globe-picker-intro", () => director.Interface.PickerIntro("ohia-lani")?.SetValueWithoutNotify(true)),
                ("globe-tutorials", () => director.Interface.OpenTutorialsCardForCapture())
            };
            foreach (var view in views)
            {
                view.begin();
                // The wait uses real time, so it does not depend on timeScale: 1.5 s for the start
                // view and 6 s for each other view, giving the camera move or the opened card time
                // to finish.
                float until = Time.realtimeSinceStartup + (view.name == "globe-start" ? 1.5f : 6f);
                while (Time.realtimeSinceStartup < until) yield return null;
                // The same two QueueAll calls come right before every render in this method,
                // including the landed one.
                World.Surroundings.QueueAll();
                Vegetation.VegetationRenderer.QueueAll();
                camera.Render();
                // ReadPixels copies from whatever RenderTexture.active is, so active is switched
                // to each source before its read.
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply();
                RenderTexture.active = interfaceTarget;
                interfaceReadback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                interfaceReadback.Apply();
                var shot = Composite(readback, interfaceReadback);
                File.WriteAllBytes(Path.Combine(output, view.name + ".png"),
                    shot.EncodeToPNG());
                Destroy(shot);
                Debug.Log("Captured " + view.name);
                // Logs the interface card's size and position as percentages of the area. The last
                // figure is positive when the card's right edge lies left of the centre; for
                // example, an area 1000 pt wide with the card's xMax at 420 gives 80.
                var (card, area) = director.Interface.CardBoxForTest;
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "Capture: desktop {0} card {1:0}x{2:0} pt at ({3:0}, {4:0}) of {5:0}x{6:0}: {7:0}% wide, {8:0}% high, right edge {9:0} pt left of the centre",
                    view.name, card.width, card.height, card.x, card.y, area.x, area.y,
                    100 * card.width / area.x, 100 * card.height / area.y, area.x / 2 - card.xMax));
            }
            // Travel is started and then waited on for up to 60 s, until the mode is Site, travel
            // has ended and the cover is gone; if the deadline passes first, the capture still
            // goes ahead.
            director.Enter("pacific-flight");
            float deadline = Time.realtimeSinceStartup + 60f;
            while ((director.Current != GameDirector.Mode.Site || director.Traveling || director.Cover.Active) &&
                Time.realtimeSinceStartup < deadline) yield return null;
            float settle = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < settle) yield return null;
            // The landed render goes through HdrCapture.For(target), while the pixels are still
            // read back from target itself; the aspect is reset to width over height for this
            // render.
            camera.targetTexture = HdrCapture.For(target);
            camera.aspect = (float)width / height;
            World.Surroundings.QueueAll();
            Vegetation.VegetationRenderer.QueueAll();
            camera.Render();
            RenderTexture.active = target;
            readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            readback.Apply();
            RenderTexture.active = interfaceTarget;
            interfaceReadback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            interfaceReadback.Apply();
            var landed = Composite(readback, interfaceReadback);
            File.WriteAllBytes(Path.Combine(output, "travel-landed.png"),
                landed.EncodeToPNG());
            Destroy(landed);
            Debug.Log($"Captured travel-landed (mode {director.Current}, camera far {camera.farClipPlane})");
            // Clearing targetTexture sends the panels back to drawing on screen once the capture
            // is done.
            foreach (var panel in panels) panel.targetTexture = null;
            RenderTexture.active = null;
            interfaceTarget.Release();
            Destroy(interfaceTarget);
            Destroy(interfaceReadback);
        }

        // The scene with the premultiplied interface overlay laid over it, opaque.
        internal static Texture2D Composite(Texture2D scene, Texture2D overlay)
        {
            // Applies the premultiplied "over" rule per pixel: the overlay colour, converted with
            // .linear, plus the scene scaled by one minus the overlay alpha. For example, alpha
            // 0.5 with an overlay red of 0.4 over a scene red of 0.6 gives 0.4 + 0.3 = 0.7. Both
            // textures must be the same size, since pixels are matched by index.
            var pixels = scene.GetPixels();
            var layer = overlay.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                var p = layer[i];
                // Pixels where the overlay is fully transparent keep the scene colour untouched.
                if (p.a <= 0) continue;
                var s = p.linear;
                var under = pixels[i];
                pixels[i] = new Color(s.r + under.r * (1 - p.a), s.g + under.g * (1 - p.a),
                    s.b + under.b * (1 - p.a), 1f);
            }
            // RGB24 stores no alpha, which matches the alpha of 1 written above.
            var composite = new Texture2D(scene.width, scene.height, TextureFormat.RGB24, false);
            composite.SetPixels(pixels);
            composite.Apply();
            return composite;
        }

        // The interface layer of a captured overlay, un-premultiplied: every UI pixel keeps its own
        // colour and alpha, without the scene behind it.
        internal static Texture2D InterfaceLayer(Texture2D overlay)
        {
            // Divides the linearised colour by alpha to undo premultiplication and clamps the
            // result to 0..1; for example, red 0.3 at alpha 0.5 becomes 0.6. Pixels with zero
            // alpha become Color.clear, which also avoids dividing by zero.
            var pixels = overlay.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                if (p.a <= 0)
                    pixels[i] = Color.clear;
                else
                {
                    var s = p.linear;
                    pixels[i] = new Color(Mathf.Clamp01(s.r / p.a), Mathf.Clamp01(s.g / p.a),
                        Mathf.Clamp01(s.b / p.a), p.a);
                }
            }
            var layer = new Texture2D(overlay.width, overlay.height, TextureFormat.RGBA32, false);
            layer.SetPixels(pixels);
            layer.Apply();
            return layer;
        }

        // The value following a launch argument's name, or null.
        static string Argument(string name)
        {
            // Only the first occurrence of the name counts. A name that is the last argument has
            // no value after it and yields null; for example, "-uiScale 2" yields "2".
            var all = LaunchArguments.All;
            int index = Array.IndexOf(all, name);
            return index >= 0 && index + 1 < all.Length ? all[index + 1] : null;
        }

        /// <summary>
        /// Formats a world point as viewport coordinates with two decimals in the invariant
        /// culture: "[0.50,0.50]" is the screen centre, and values outside 0..1 lie off screen.
        /// </summary>
        static string AdoptedChaseOnScreen(Camera camera, Vector3 world)
        {
            var view = camera.WorldToViewportPoint(world);
            return "[" + view.x.ToString("0.00", CultureInfo.InvariantCulture) + "," + view.y.ToString("0.00", CultureInfo.InvariantCulture) + "]";
        }

        /// <summary>
        /// A unit vector 45° above the reversed heading; a horizontal heading of (0,0,1) gives
        /// about (0, 0.71, −0.71).
        /// </summary>
        static Vector3 AdoptedChaseBack(Vector3 heading) => (-heading * Mathf.Cos(Mathf.PI / 4) + Vector3.up * Mathf.Sin(Mathf.PI / 4)).normalized;

        (Vector3 back, int hidden) AdoptedChaseHeading(Vector3 player, Vector3 focus,
            IReadOnlyList<Vector3> subjects, float distance)
        {
            // Tries headings that alternate around the player's own: try k maps to the offset
            // (k+1)/2 steps times +1 for odd k and −1 for even k. With 8 headings that is 0°,
            // +45°, −45°, +90° and so on. The search stops at the first heading that hides
            // nothing. Starting at int.MaxValue guarantees the first try is kept, and the strict <
            // keeps the earlier, nearer heading on ties.
            var best = (back: AdoptedChaseBack(player), hidden: int.MaxValue);
            for (int k = 0; k < AdoptedChaseHeadings && best.hidden > 0; k++)
            {
                var back = AdoptedChaseBack(Quaternion.AngleAxis((k + 1) / 2 * (k % 2 == 1 ? 1 : -1) * 360f / AdoptedChaseHeadings, Vector3.up) * player);
                int hidden = AdoptedChaseHidden(focus + back * distance, subjects);
                if (hidden < best.hidden) best = (back, hidden);
            }
            return best;
        }

        /// <summary>
        /// Each subject is tested on its own, so the result counts how many subjects have any
        /// blocker between them and the eye.
        /// </summary>
        int AdoptedChaseHidden(Vector3 eye, IReadOnlyList<Vector3> subjects) => subjects.Count(s => AdoptedChaseBlocker(eye, new[] { s }) != null);

        string AdoptedChaseBlocker(Vector3 eye, IReadOnlyList<Vector3> subjects)
        {
            // Each target point is raised 0.3 m above its subject. The description of the first
            // blocked line is returned, or null when every point can be seen.
            var points = subjects.Select(s => s + Vector3.up * 0.3f).ToArray();
            var sight = ShotRecord.SightOf(bootstrap, eye, points, null, 0f);
            sight.Cover = null;
            foreach (var point in points)
            {
                string line = ShotRecord.Blocker(eye, point, sight);
                if (line != null) return line;
            }
            return null;
        }

        Vector3 CameraTarget() => bootstrap.CameraController.Target;

        void Frame(Vector2 target, float distance, float pitch, float yaw)
        {
            // The target is a site x,z position. The camera controller is framed on a point 1 m
            // above the ground there, and the near clip is set to 0.1 after each framing.
            bootstrap.CameraController.Frame(World.SiteFrame.ToUnity(target.x,
                bootstrap.GroundY(target.x, target.y) + 1f, target.y), distance, pitch, yaw);
            Camera.main.nearClipPlane = 0.1f;
        }

        Vector2? FenceCenter(WorldView view)
        {
            // Averages the x,z of the fence-post cells that the site knows and skips unknown
            // indices. It returns null when there are no posts or none of them resolve.
            if (!(view.World?["fencePosts"] is JArray posts) || posts.Count == 0) return null;
            var sum = Vector2.zero; int count = 0;
            foreach (var token in posts)
                if (bootstrap.Site.CellsByIndex.TryGetValue((string)token, out var cell)) { sum += new Vector2(cell.x, cell.z); count++; }
            return count > 0 ? sum / count : null;
        }

        // A fence cell and a neighbour of it outside the fence, farther from the fence's centre,
        // for an animal stepping out.
        (World.SiteData.Cell inside, World.SiteData.Cell outside)? PreviewCells(WorldView view)
        {
            // Returns the first fence-cell neighbour found that is not itself a post cell and lies
            // farther from the fence centre than its post. HashSet enumeration order decides which
            // pair is found first, and the result is null when no such pair exists.
            var posts = view.World?["fencePosts"] as JArray;
            if (posts == null || FenceCenter(view) is not { } center) return null;
            var enclosed = new HashSet<string>();
            foreach (var token in posts) enclosed.Add((string)token);
            foreach (var index in enclosed)
                if (bootstrap.Site.CellsByIndex.TryGetValue(index, out var cell))
                    foreach (var next in cell.neighbors)
                        if (!enclosed.Contains(next) && bootstrap.Site.CellsByIndex.TryGetValue(next, out var outside) &&
                            (new Vector2(outside.x, outside.z) - center).sqrMagnitude >
                            (new Vector2(cell.x, cell.z) - center).sqrMagnitude)
                            return (cell, outside);
            return null;
        }

        // A camera ahead of and beside the goat along its own heading, looking back at the animal.
        void FrameGoat(GameObject goat, float ahead, float aside)
        {
            var camera = Camera.main;
            var position = goat.transform.position;
            // The goat's forward is flattened onto the ground plane. Cross(up, heading) is the
            // heading's right side in Unity, so a positive aside puts the camera to the goat's
            // right.
            var heading = Vector3.ProjectOnPlane(goat.transform.forward, Vector3.up).normalized;
            var aside3 = Vector3.Cross(Vector3.up, heading);
            var (ax, az) = World.SiteFrame.FromUnity(position + heading * ahead + aside3 * aside);
            // The camera stands 1.5 m above the ground at the offset spot and looks at a point
            // 0.45 m above the goat.
            camera.transform.position = World.SiteFrame.ToUnity(ax, bootstrap.GroundY(ax, az) + 1.5f, az);
            camera.transform.LookAt(position + Vector3.up * 0.45f);
        }

        static Vector2 OutsideFence((Vector2 a, Vector2 b) fence, float distance)
        {
            // Offsets the segment's midpoint along its normal, flipped so that it points away from
            // the origin. For example, a=(10,0) and b=(10,10) give along (0,1) and side (−1,0),
            // whose dot with (10,5) is negative. The side is flipped to (1,0), so the result is
            // (10+distance, 5).
            var along = (fence.b - fence.a).normalized;
            var midpoint = (fence.a + fence.b) * 0.5f;
            var side = new Vector2(-along.y, along.x);
            if (Vector2.Dot(side, midpoint) < 0f) side = -side;
            return midpoint + side * distance;
        }

        List<string> HerdCells(WorldView view, Vector2 center, int count)
        {
            // Picks the count cells nearest to center, by squared distance, that are neither fence
            // posts nor hold any infrastructure. Fewer are returned when not enough cells qualify.
            var enclosed = new HashSet<string>();
            if (view.World?["fencePosts"] is JArray fence)
                foreach (var token in fence) enclosed.Add((string)token);
            var candidates = new List<(float distance, string index)>();
            foreach (var cell in bootstrap.Site.cells)
            {
                if (enclosed.Contains(cell.index) || cell.infrastructure.Count > 0) continue;
                candidates.Add((((new Vector2(cell.x, cell.z) - center)).sqrMagnitude, cell.index));
            }
            candidates.Sort((x, y) => x.distance.CompareTo(y.distance));
            var cells = new List<string>();
            for (int k = 0; k < candidates.Count && cells.Count < count; k++) cells.Add(candidates[k].index);
            return cells;
        }

        (Vector2 a, Vector2 b)? FenceNearest(WorldView view, float x, float z)
        {
            // Segments are "index|index" strings, and malformed or unknown pairs are skipped. The
            // segment whose midpoint is nearest to (x,z) is returned as its two cell positions, or
            // null when none qualify.
            if (!(view.World?["fenceSegments"] is JArray segments)) return null;
            (Vector2 a, Vector2 b)? best = null; float score = float.MaxValue;
            foreach (var token in segments)
            {
                var pair = ((string)token).Split('|');
                if (pair.Length != 2 || !bootstrap.Site.CellsByIndex.TryGetValue(pair[0], out var first) ||
                    !bootstrap.Site.CellsByIndex.TryGetValue(pair[1], out var second)) continue;
                float d = (new Vector2((first.x + second.x) / 2, (first.z + second.z) / 2) - new Vector2(x, z)).sqrMagnitude;
                if (d < score) { score = d; best = (new Vector2(first.x, first.z), new Vector2(second.x, second.z)); }
            }
            return best;
        }

        // A heading from a shot's yaw, and the yaw of a heading.
        public static Vector2 DeadTreesHeading(float yaw) => new(Mathf.Cos(yaw), -Mathf.Sin(yaw));
        public static float DeadTreesYaw(Vector2 heading)
        {
            // A zero-length heading falls back to Vector2.left before RightOf is taken.
            var right = CapturePlace.RightOf(heading.sqrMagnitude > 0 ? heading.normalized : Vector2.left);
            return Mathf.Atan2(right.x, right.y);
        }

        // The dead-tree fixture: count poses a spacing apart, centred on zero.
        public static CapturePlace.Subject DeadTreesSubject(int count, float spacing = 16f)
        {
            var path = new List<CapturePlace.Pose>(count);
            for (int k = 0; k < count; k++)
            {
                // Positions are centred on zero; for example, count 3 at spacing 16 gives −16, 0
                // and 16, each passed as both of the first two Pose arguments.
                float u = (k - (count - 1) * 0.5f) * spacing;
                path.Add(new CapturePlace.Pose(u, u, 0f, Vector2.right));
            }
            return new CapturePlace.Subject
            {
                Name = count == 1 ? "the dead tree" : $"the {count} dead trees",
                Path = path,
                Heights = new[] { 0.4f, AdoptedChaseFit },
                Clearance = 4f
            };
        }

        // The dead trees' views: two wide ones, two at the eye-level radii for 17 m and 25 m, the
        // log's four sides, and optionally a set of close shots.
        public static List<CapturePlace.View> DeadTreesViews(bool closeShots)
        {
            // The near and m25 radii come from EyeLevel for 17 and 25. In the tilted views, the
            // first value is the radius times the cosine of an elevation angle in radians, and the
            // third is a base height plus the radius times its sine. For example, "play" sits
            // about 32.6 along and 26.2 up.
            float near = CameraControl.EyeLevel.Radius(17, CameraControl.EyeLevel.Weight(17));
            float m25 = CameraControl.EyeLevel.Radius(25, CameraControl.EyeLevel.Weight(25));
            var views = new List<CapturePlace.View>
            {
                new("play", 40 * Mathf.Cos(0.62f), 0f, 3 + 40 * Mathf.Sin(0.62f), true),
                new("far", 130 * Mathf.Cos(0.5f), 0f, 3 + 130 * Mathf.Sin(0.5f), true),
                new("near", near * Mathf.Cos(0.22f), 0f, 4 + near * Mathf.Sin(0.22f)),
                new("m25", m25 * Mathf.Cos(0.45f), 0f, 4 + m25 * Mathf.Sin(0.45f)),
                // A camera 4 m to each side of the log, 1.5 m up.
                new("log-front", 4, 0, 1.5f),
                new("log-back", -4, 0, 1.5f),
                new("log-right", 0, 4, 1.5f),
                new("log-left", 0, -4, 1.5f)
            };
            // The close shots are added only when asked for. They come after the eight fixed
            // views, so the order of those views does not change either way.
            if (closeShots)
            {
                views.Add(new("eye", 13, 0, 1.5f));
                views.Add(new("foot", 5 * Mathf.Cos(0.15f), 0f, AdoptedChaseFit + 5 * Mathf.Sin(0.15f)));
                views.Add(new("trunk", 13, 0, 4.5f));
                views.Add(new("trunk-side", 0, -13, 4.5f));
                views.Add(new("top", 12 * Mathf.Cos(0.05f), 0f, 8.5f + 12 * Mathf.Sin(0.05f)));
            }
            return views;
        }

        // The heights at which a standing dead tree of this size is sampled.
        static float[] DeadStandingHeights(float size) => size > 2 ? new[] { 0.5f, size * 0.45f, size * 0.75f } : new[] { 0.3f, 0.7f };

        (Vector2 spot, Vector2 across, float fall) SteepestSlope(Vector2 around, float radius) =>
            SlopePlaces(around, radius)[0];

        // Every clear slope around a point, steepest first: one whose ground keeps its fall for
        // several metres up and down it and is free of blockers and rocks.
        List<(Vector2 spot, Vector2 across, float fall)> SlopePlaces(Vector2 around, float radius)
        {
            // Walks a 3 m grid over a square of half-width radius. At each point it takes the
            // ground gradient by central differences over 8 m and keeps only slopes that rise 0.1
            // to 0.3 per metre. The across direction is the unit vector pointing uphill.
            var slopes = new List<(Vector2 spot, Vector2 across, float fall)>();
            for (float dx = -radius; dx <= radius; dx += 3f)
                for (float dz = -radius; dz <= radius; dz += 3f)
                {
                    var point = around + new Vector2(dx, dz);
                    float ex = (bootstrap.GroundY(point.x + 4f, point.y) - bootstrap.GroundY(point.x - 4f, point.y)) / 8f;
                    float ez = (bootstrap.GroundY(point.x, point.y + 4f) - bootstrap.GroundY(point.x, point.y - 4f)) / 8f;
                    float steep = Mathf.Sqrt(ex * ex + ez * ez);
                    if (steep < 0.1f || steep > 0.3f) continue;
                    var across = new Vector2(ex, ez) / steep;
                    bool clear = true;
                    // Steps 2 m at a time from −8 to +8 m along the uphill direction. Each step's
                    // rise per metre must stay within 40% of the point's steepness; for example, a
                    // steepness of 0.2 allows 0.12 to 0.28. The back point of each step must also
                    // be neither blocked nor within 1.2 m of a rock.
                    for (int k = -8; k < 8 && clear; k += 2)
                    {
                        var back = point + across * k;
                        var front = point + across * (k + 2);
                        clear = Mathf.Abs((bootstrap.GroundY(front.x, front.y) - bootstrap.GroundY(back.x, back.y)) / 2f - steep) < steep * 0.4f &&
                            !SiteAnimals.Blocked(bootstrap.Site, back) &&
                            !(RockField.Active?.Near(back.x, back.y, 1.2f) ?? false);
                    }
                    if (clear) slopes.Add((point, across, steep));
                }
            var steepest = slopes.OrderByDescending(slope => slope.fall).ToList();
            // When no slope qualifies, the centre itself is returned with the x axis and a fall of
            // 0, so the list is never empty and SteepestSlope can always take its first element.
            if (steepest.Count == 0) steepest.Add((around, new Vector2(1, 0), 0f));
            return steepest;
        }

        // A camera 2.75 m back from the crossing along the jump and 4.76 m aside, away from the
        // landing side of the fence, aimed at the crossing.
        static (Vector2 position, Vector2 aim) JumpCamera(Vector2 from, Vector2 crossing, Vector2 landing,
            Vector2 p, Vector2 q)
        {
            // p and q are the fence ends, and only their direction is used. For example, a jump
            // from (0,0) to a landing at (0,10) across a fence along x gives a heading of (0,1)
            // and an aside of (−1,0). That aside is not flipped, since its dot with the side is 0,
            // so the camera sits at the crossing plus (−4.76, −2.75).
            var heading = (landing - from).normalized;
            var across = (q - p).normalized;
            var side = new Vector2(-across.y, across.x);
            if (Vector2.Dot(side, heading) < 0) side = -side;
            var aside = new Vector2(-heading.y, heading.x);
            if (Vector2.Dot(aside, side) > 0) aside = -aside;
            return (crossing - heading * 2.75f + aside * 4.76f, crossing);
        }

        // The phone interface's states, captured for each listed profile through a shot list.
        IEnumerator CapturePhone(string profileList, string cellArgument, Camera camera, string output,
            Action<int> result)
        {
            // The cell argument "none" means no cell. A comma-separated -captureStates list,
            // trimmed, limits the states captured; without it, the filter stays null.
            string atCell = cellArgument == "none" ? null : cellArgument;
            HashSet<string> only = null;
            if (Argument("-captureStates") is string states)
                only = new HashSet<string>(states.Split(',').Select(x => x.Trim()));
            // The state ids are the first items of the interface's phone capture states.
            // ShotList.ForPhone also receives the trimmed profiles, the filter, whether a director
            // exists and the chosen cell.
            var ids = bootstrap.Interface.PhoneCaptureStates(null).Select(s => s.Item1).ToList();
            var shots = ShotList.ForPhone(profileList.Split(',').Select(x => x.Trim()), ids, only,
                bootstrap.Director != null, atCell);
            // At a chosen cell, every shot records the site it was taken at.
            if (atCell != null && bootstrap.Site?.siteId is string dedication)
                foreach (var s in shots.Shots) s.Site = dedication;
            // Running the shots is handed to RunShots together with a label built from the profile
            // list, and the result callback is passed through to it.
            yield return RunShots(shots, "-capturePhone " + profileList, camera, output, result);
        }
    }
}
