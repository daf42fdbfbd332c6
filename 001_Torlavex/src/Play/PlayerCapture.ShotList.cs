/*
 * Drives scripted captures and draws what goes into them. RunShotFile reads a shot list, and
 * RunShots checks every shot's layout, states and keys against the running interface before any
 * shot runs, then runs them in order and reports an exit code through a callback.
 * ChooseShotListInterface reads the same list before the first scene loads, so a touch list gets
 * the touch interface. DeviceFrame paints a phone's contour, housing, bars and safe-area line over
 * a captured texture. CaptureSitePhotos places the camera for each configured site view, lets the
 * ground and vegetation settle, writes a PNG and removes the scale figures it added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Newtonsoft.Json;
using Torlavex.Globe;
using Torlavex.Net;
using Torlavex.UI;
using static Torlavex.World.SiteData;
using Torlavex.World;
using Torlavex.World.Buildings;
using Surface = Torlavex.World.Buildings.Surface;

namespace Torlavex.Play
{
    /// <summary>
    /// The player's capture runs: shot lists, device frames drawn over the captures, and the site photo views.
    /// </summary>
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        /// <summary>The phone's capture cell: of the site's cells that already hold entries of their own, the one
        /// nearest the site's centre; null when the world has no cells.</summary>
        string PhoneCaptureCell()
        {
            // Without a world there are no cells to test, so there is no capture cell.
            var cells = Net.WorldCells.Of(bootstrap.View?.World);
            if (cells == null) return null;
            // Only site cells whose world cell already holds entries are candidates.
            var phone = bootstrap.Site.cells.Where(c => SiteRules.Entries(cells[c.index]).Count > 0);
            // Squared distance from the site origin orders the candidates, so a cell at (3, 4)
            // scores 25 and beats one at (0, 6) with 36. OrderBy is stable, so ties keep the
            // site's order. The result is also null when no cell holds entries.
            return phone.OrderBy(c => c.x * c.x + c.z * c.z).FirstOrDefault()?.index;
        }

        // A phone's frame over a capture: its rounded corners, the camera housing or the island, the status, gesture and
        // home bars, and a dashed line just inside the safe-area insets.
        static void DeviceFrame(Texture2D image, InterfaceLayout.Profile profile, bool safeLine = true)
        {
            int w = image.width, h = image.height;
            float s = profile.Scale;
            var magenta = new Color32(255, 47, 208, 255);
            // All drawing edits this one pixel copy, which is written back to the texture only at
            // the end.
            Color32[] pixels = image.GetPixels32();
            void Blend(int x, int yUp, Color32 color, float alpha)
            {
                if (x < 0 || yUp < 0 || x >= w || yUp >= h || alpha <= 0) return;
                // GetPixels32 stores the bottom row first, so y is counted down from the top: with
                // h = 100, yUp 0 reaches row 99, the top of the image.
                int index = (h - 1 - yUp) * w + x;
                pixels[index] = Color32.Lerp(pixels[index], color, Mathf.Clamp01(alpha));
            }
            // A stadium over a rectangle in device points (its caps such as an island's).
            void Pill(float left, float top, float bx, float by, Color32 color, float alpha)
            {
                // The radius is half the shorter side, so the short ends become full half circles.
                float radius = Mathf.Min(bx, by) / 2;
                for (int pyUp = Mathf.FloorToInt(top * s); pyUp < Mathf.CeilToInt((top + by) * s); pyUp++)
                for (int px = Mathf.FloorToInt(left * s); px < Mathf.CeilToInt((left + bx) * s); px++)
                {
                    // Each pixel's centre is measured in device points, and its distance is taken
                    // to the nearest point of the pill's inner segment.
                    float qx = (px + 0.5f) / s, qy = (pyUp + 0.5f) / s;
                    float cx = Mathf.Clamp(qx, left + radius, left + bx - radius);
                    float cy = Mathf.Clamp(qy, top + radius, top + by - radius);
                    // A negative distance lies inside the pill and a positive one outside it.
                    float distance = Mathf.Sqrt((qx - cx) * (qx - cx) + (qy - cy) * (qy - cy)) - radius;
                    // The coverage fades over about one pixel: a centre exactly on the edge gets
                    // 0.5, one a pixel inside gets 1, and one a pixel outside gets 0.
                    Blend(px, pyUp, color, Mathf.Clamp01(0.5f - distance * s) * alpha);
                }
            }
            // Dot fills a square about one device point wide, so the dashed line keeps its width
            // at any scale.
            void Dot(float px, float py)
            {
                for (int dx = 0; dx < Mathf.CeilToInt(s); dx++)
                for (int dy = 0; dy < Mathf.CeilToInt(s); dy++)
                    Blend(Mathf.FloorToInt(px * s) + dy, Mathf.FloorToInt(py * s) + dx, magenta, 0.9f);
            }

            var black = new Color32(0, 0, 0, 255);
            bool iphone = profile.Name.StartsWith("iphone");
            // The display's contour, and the reach that keeps the corner loops to the edges.
            var shape = DisplayShapes.ForModel(profile.Model)
                ?? DisplayShapes.FromRadius(Mathf.Min(profile.Width, profile.Height), Mathf.Max(profile.Width, profile.Height), profile.Corner);
            // The corner pass only visits pixels within this reach of an edge, and the extra pixel
            // covers the antialiased fringe.
            int reach = Mathf.CeilToInt(Mathf.Max(shape.ReachTop, shape.ReachSide) * s) + 1;
            // The rounded corners: outside the contour, by its depth at each point.
            for (int y = 0; y < h; y++)
            if (y < reach || y >= h - reach)
            for (int x = 0; x < w; x++)
            if (x < reach || x >= w - reach)
            {
                // ax and ay are the distances in points to the nearer vertical edge and the nearer
                // horizontal edge, so all four corners share one calculation.
                float ax = Mathf.Min(x + 0.5f, w - x - 0.5f) / s, ay = Mathf.Min(y + 0.5f, h - y - 0.5f) / s;
                // The contour is given in portrait terms, so a landscape profile swaps which
                // distance runs along the edge.
                float toward = profile.Landscape ? ay : ax, across = profile.Landscape ? ax : ay;
                float outside = shape.CornerDepth(toward) - across;
                // Coverage grows with depth beyond the contour, and Blend clamps it, so pixels
                // deep in the corner turn fully black.
                if (outside > 0) Blend(x, y, black, outside * s + 0.5f);
            }
            // This pass covers the whole image, because a housing can run along a full edge.
            if (shape.Notch != null)
            {
                // The camera housing, shaped per model: along the top edge in portrait, along the side in landscape.
                bool landscapeRight = profile.Name.EndsWith("-landscape-right");
                for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float px = (x + 0.5f) / s, py = (y + 0.5f) / s;
                    float along, across;
                    (along, across) = profile.Landscape
                        ? (landscapeRight ? (py, profile.Width - px) : (py, px))
                        : (px, py);
                    float depth = shape.HousingDepth(along);
                    // The extra point past the housing's depth leaves room for its antialiased
                    // edge.
                    if (depth > 0 && across < depth + 1) Blend(x, y, black, (depth - across) * s + 0.5f);
                }
            }
            if (iphone)
            {
                var notch = shape.Island;
                // A zero width skips the island. In landscape the island's rectangle is turned a
                // quarter turn, and landscape-right mirrors it against the width.
                if (notch.width > 0)
                    if (profile.Landscape && profile.Name.EndsWith("-landscape-right"))
                        Pill(profile.Width - notch.yMax, notch.xMin, notch.height, notch.width, black, 1);
                    else if (profile.Landscape)
                        Pill(notch.yMin, notch.xMin, notch.height, notch.width, black, 1);
                    else
                        Pill(notch.xMin, notch.yMin, notch.width, notch.height, black, 1);
                if (!profile.Landscape)
                    Pill((profile.Width - 134) / 2, profile.Height - 13, 134, 5, new Color32(240, 240, 240, 255), 0.9f);  // The home bar.
            }
            else
            {
                // The top inset's translucent status bar, an Android camera hole, and the gesture bar at the bottom.
                Pill(0, 0, profile.Width, profile.Safe.Top, new Color32(0, 0, 0, 255), 0.35f);
                bool android = profile.Name.StartsWith("android");
                // A portrait Android profile gets a 12-point hole centred at the top. In
                // landscape, the hole sits on whichever side has a left inset.
                if (android && !profile.Landscape) Pill(profile.Width / 2 - 6, 8, 12, 12, black, 1);
                else if (android && profile.Safe.Left > 0) Pill(11.2f, profile.Height / 2 - 13.8f, 27.6f, 27.6f, black, 1);
                else if (android) Pill(profile.Width - 25 - 13.8f, profile.Height / 2 - 13.8f, 27.6f, 27.6f, black, 1);
                if (!profile.Landscape) Pill((profile.Width - 108) / 2, profile.Height - 12, 108, 4, new Color32(240, 240, 240, 255), 0.9f);
            }

            // The frame line just inside the insets, alternating in four-point runs, on top, left, right and bottom.
            float left = profile.Safe.Left, top = profile.Safe.Top;
            float right = profile.Width - profile.Safe.Right, bottom = profile.Height - profile.Safe.Bottom;
            // Lines run only inside the safe rectangle, and right - 1 and bottom - 1 keep the far
            // lines inside it too.
            if (safeLine)
            {
                // The dashes alternate in four-point runs: points 0 to 3 are drawn and points 4 to
                // 7 are skipped.
                for (float p = left; p < right; p++) if (Mathf.FloorToInt(p / 4) % 2 == 0) { Dot(p, top); Dot(p, bottom - 1); }
                for (float p = top; p < bottom; p++) if (Mathf.FloorToInt(p / 4) % 2 == 0) { Dot(left, p); Dot(right - 1, p); }
            }
            // Without SetPixels32 and Apply, none of the drawing would reach the texture or the
            // GPU.
            image.SetPixels32(pixels);
            image.Apply();
        }

        IEnumerator RunShotFile(string path, Camera camera, string output, Action<int> result)
        {
            var list = LoadShotList(path, out string problem);
            // An unreadable or invalid list ends the run with code 64 before any shot is taken.
            if (list == null) { Debug.LogError($"Shot list {path}: {problem}. Quitting with exit code 64."); result(64); yield break; }
            yield return RunShots(list, path, camera, output, result);
        }

        static ShotList LoadShotList(string path, out string error)
        {
            // Only read failures are caught here. Parse reports content problems through its null
            // result and error text.
            try { return ShotList.Parse(File.ReadAllText(path), out error); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { error = $"cannot read it ({ex.Message})"; return null; }
        }

        /// <summary>A -shotList run with touch shots must build the touch interface, so the list is read before the first scene
        /// loads and the run is marked as started on touch.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ChooseShotListInterface()
        {
            var path = LaunchArguments.Value("-shotList");
            // An unreadable, invalid or desktop list does nothing here, and RunShotFile reports
            // the first two later.
            if (path == null || LoadShotList(path, out _)?.Touch != true) return;
            // A false result means the interface was already set up as desktop, and RunShots will
            // then refuse the list.
            if (!InterfaceLayout.SetStartedOnTouch())
                Debug.LogError($"Shot list {path}: the run was set up as a desktop run before the list was read, so its phone and tablet shots would show the desktop's interface.");
        }

        IEnumerator RunShots(ShotList list, string source, Camera camera, string output, Action<int> result)
        {
            var hud = bootstrap.Interface;
            var globe = bootstrap.Director;
            // A list and an interface that disagree on touch would capture the wrong interface, so
            // the run stops with code 64.
            if (list.Touch != InterfaceLayout.StartedOnTouch)
            { Debug.LogError($"Shot list {source}: its shots are {(list.Touch ? "phone or tablet" : "desktop")} shots, but this run built the {(InterfaceLayout.StartedOnTouch ? "touch" : "desktop")} interface{(list.Touch ? "" : " (a touch device, or a flag such as -ui phone)")}. Quitting with exit code 64."); result(64); yield break; }
            if (UiCheck && LaunchArguments.Value("-playerName") == null)
            { Debug.LogError($"Shot list {source}: a -uiCheck run needs -playerName, such as -playerName \"Test Player\": without it the player is named after this host's account, and the UI checker's pictures would show it. Quitting with exit code 64."); result(64); yield break; }
            // These names are read once, and every shot's state steps are checked against them.
            var phoneStates = hud.PhoneCaptureStates().Select(s => s.name).ToList();
            var localStates = hud.CaptureStates(null).Select(s => s.name).ToList();
            var globeStates = globe != null ? ShotList.GlobeStates : Array.Empty<string>();
            var profile = default(InterfaceLayout.Profile?);
            // The whole list is checked before the first shot runs, so a bad layout, state or key
            // in the last shot still stops the run before any capture is written.
            foreach (var shot in list.Shots)
            {
                if (!shot.Desktop)
                {
                    profile = InterfaceLayout.Find(shot.Layout);
                    if (profile == null) { Debug.LogError($"Shot list {source}: {shot}: no layout {shot.Layout}. The layouts: desktop, {InterfaceLayout.KnownProfiles}. Quitting with exit code 64."); result(64); yield break; }
                }
                // Desktop shots allow the desktop states and other shots allow the phone states.
                // Globe states are added only when the player has a director.
                var states = (shot.Desktop ? localStates : phoneStates).Concat(globeStates).ToList();
                foreach (var step in shot.Steps.Where(s => s.Kind == "state" && !states.Contains(s.Value)))
                { Debug.LogError($"Shot list {source}: {shot}, {step}: no state {step.Value} at this layout{(globe == null ? " (this player has no planetary view)" : "")}. The states: {string.Join(", ", states)}. Quitting with exit code 64."); result(64); yield break; }
                // A key step needs a valid key name in Value, and in With when With is set.
                foreach (var step in shot.Steps.Where(s => s.Kind == "key" && (ShotKey(s.Value) == null || s.With != null && ShotKey(s.With) == null)))
                { Debug.LogError($"Shot list {source}: {shot}, {step}: no key {(ShotKey(step.Value) == null ? step.Value : step.With)}. A key is a name of the Input System's Key, such as Delete, Escape, Space, R or Digit1. Quitting with exit code 64."); result(64); yield break; }
            }
            // From here on, failures no longer stop the run. Each failing shot is logged, the
            // remaining shots still run, and the exit code becomes 1.
            bool failed = false;
            foreach (var shot in list.Shots)
                yield return RunShot(shot, source, camera, output, why =>
                {
                    Debug.LogError($"Shot list {source}: {why}. The next shots still run; the run exits with code 1.");
                    failed = true;
                });
            // Both layout calls get null only after every shot has run, whether or not any failed.
            InterfaceLayout.Simulate(null);
            InterfaceLayout.Force(null);
            result(failed ? 1 : 0);
        }

        /// <summary>
        /// The flag is read from the launch arguments on every access and is not cached.
        /// </summary>
        static bool UiCheck => LaunchArguments.Has("-uiCheck");

        // The element with this name on screen now, or null.
        static VisualElement FindElement(string name)
        {
            // The documents are not sorted, so when several visible elements share a name, which
            // one is found is not fixed.
            foreach (var document in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                var root = document.rootVisualElement;
                if (root == null) continue;
                // ToList takes a snapshot of the query results before they are tested.
                foreach (var element in root.Query<VisualElement>(name).ToList())
                    // On a panel, displayed, visible, with an area, and under no hidden ancestor.
                    if (element.panel != null && element.resolvedStyle.display != DisplayStyle.None &&
                        element.resolvedStyle.visibility == Visibility.Visible && element.worldBound.width > 0 && element.worldBound.height > 0 &&
                        Shows(element)) return element;
            }
            return null;
        }

        static TextElement FindText(string phrase)
        {
            foreach (var document in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                var root = document.rootVisualElement;
                if (root == null) continue;
                foreach (var text in root.Query<TextElement>().ToList())
                    if (text.text != null && text.text.Contains(phrase, StringComparison.Ordinal) && text.panel != null &&
                        text.resolvedStyle.display != DisplayStyle.None && text.resolvedStyle.visibility == Visibility.Visible &&
                        text.worldBound.width > 0 && text.worldBound.height > 0 && Shows(text)) return text;
            }
            return null;
        }

        // A shot-list step's key name as the Input System's Key names it -- "Delete", "Escape", "R", "Digit1" -- or null if it is not one.
        // A bare number is refused, since Enum.TryParse would read it as a key's value.
        static Key? ShotKey(string name)
        {
            // Parsing ignores case, so "digit1" works. "1" is refused by the int check, and
            // IsDefined and the None test throw out anything that is not a real key.
            if (!int.TryParse(name, out _) && Enum.TryParse<Key>(name, true, out var key) && Enum.IsDefined(typeof(Key), key) && key != Key.None) return key;
            return null;
        }

        // Displayed and not faded out, from the element up through all its ancestors.
        static bool Shows(VisualElement element)
        {
            // The walk goes up to the root, so a hidden or fully faded ancestor hides the element.
            // Opacity at or below 0.01 counts as faded out.
            for (var current = element; current != null; current = current.parent)
                if (current.resolvedStyle.display == DisplayStyle.None || current.resolvedStyle.opacity <= 0.01f) return false;
            return true;
        }

        // The newest of the surface's planted trees -- the highest-numbered plant id that was not there before.
        static string NewestPlant(Newtonsoft.Json.Linq.JToken hexState)
        {
            string newest = null;
            long newestNumber = long.MinValue;
            // Records marked preExisting are skipped, and so are records without an id.
            foreach (var record in TreeGuard.TreeRecords(hexState))
            {
                if ((bool?)record["preExisting"] == true) continue;
                var id = (string)record["id"];
                if (id == null) continue;
                long number = id.StartsWith("plant-", StringComparison.Ordinal) &&
                    long.TryParse(id.Substring(6), out var parsed) ? parsed : -1;
                // The first record is always taken. After that, only a strictly larger number
                // replaces it: from oak, plant-7 and plant-12 the result is plant-12, and if every
                // id scores -1 the first one stays.
                if (newest == null || number > newestNumber) { newest = id; newestNumber = number; }
            }
            return newest;
        }

        IEnumerator CaptureSitePhotos(Camera camera, RenderTexture target, Texture2D readback, int width, int height, string output)
        {
            // A site with no configured views only logs a message and captures nothing.
            if (!SitePhotoViews.TryGetValue(bootstrap.Site.siteId, out var views))
            { Debug.Log($"No site photo views for {bootstrap.Site.siteId}."); yield break; }
            // The field of view is restored after the loop, because each view sets its own.
            float savedFov = camera.fieldOfView;
            // Structure views stand scale figures against the structure, in the game's own building material.
            var figureMaterial = Resources.Load<Material>("Buildings/Building");
            foreach (var view in views)
            {
                float baseX = 0, baseZ = 0;
                if (view.structure != null)
                {
                    var structure = bootstrap.Site.infrastructure?.Find(s => s.id == view.structure);
                    // A view whose structure is missing is skipped with a warning, and the other
                    // views still run.
                    if (structure == null) { Debug.LogWarning($"Site photo {view.name}: no structure {view.structure}."); continue; }
                    baseX = structure.center.x;
                    baseZ = structure.center.z;
                }
                // For structure views the camera and target offsets are relative to the
                // structure's centre, and otherwise to the site origin.
                float x = baseX + view.cx, z = baseZ + view.cz;
                float tx = baseX + view.tx, tz = baseZ + view.tz;
                camera.fieldOfView = view.fieldOfView;
                // Both heights are offsets above the ground under each point, so the views follow
                // the terrain.
                camera.transform.position = SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + view.cy, z);
                camera.transform.LookAt(SiteFrame.ToUnity(tx, bootstrap.GroundY(tx, tz) + view.ty, tz));
                // Figures are built only when the view lists some and the building material
                // loaded.
                var figures = view.figures.Length > 0 && figureMaterial != null ? ScaleFigures(view, baseX, baseZ, figureMaterial) : null;
                // Sixteen frames of queueing and rendering give the ground and vegetation meshes
                // time to catch up with the new camera position.
                for (int settle = 0; settle < 16; settle++)
                {
                    Surroundings.QueueAll();   // Keep the ground mesh current.
                    Vegetation.VegetationRenderer.QueueAll();
                    camera.Render();   // Submit this frame's work while the meshes finish.
                    yield return null;
                }
                camera.Render();   // The frame that lands after the newest submissions.
                // The readback copies from target, so the camera is expected to render into it.
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply();
                File.WriteAllBytes(Path.Combine(output, view.name + ".png"), readback.EncodeToPNG());
                // Each view's figures are destroyed after its capture, so they never show up in
                // the next view.
                if (figures != null)
                {
                    var figureMaterialCopy = figures.GetComponent<MeshRenderer>().sharedMaterial;
                    Destroy(figureMaterialCopy.GetTexture("_NoiseTex"));
                    Destroy(figureMaterialCopy);
                    Destroy(figures.GetComponent<MeshFilter>().sharedMesh);
                    Destroy(figures);
                }
                Debug.Log($"Captured {view.name}");
            }
            camera.fieldOfView = savedFov;
        }

        // Figures built as building meshes: legs, a gown and arms in dark blue, pale grey or olive, and a head.
        GameObject ScaleFigures(SitePhotoView view, float ox, float oz, Material template)
        {
            var figures = new BuildingMesh();
            var colors = new[] { new Color(0.16f, 0.20f, 0.34f), new Color(0.72f, 0.72f, 0.70f), new Color(0.30f, 0.32f, 0.24f) };
            for (int i = 0; i < view.figures.Length; i++)
            {
                // Each figure is placed relative to the structure's centre, or to the site origin
                // when there is none.
                var (fx, fz, height) = view.figures[i];
                var px = ox + fx;
                var pz = oz + fz;
                var foot = SiteFrame.ToUnity(px, bootstrap.GroundY(px, pz), pz);
                var side = Vector3.right;
                var front = Vector3.forward;
                // Each figure has its own foot height, so GroundY and Seed are set again before
                // its boxes.
                figures.GroundY = foot.y;
                // Figures cycle through the three colours, so the fourth figure wears the first
                // colour again.
                figures.Seed = i * 0.31f;
                figures.Use(colors[i % colors.Length] * AdoptedChaseFit, Surface.Paint, 0);  // The legs, a shade darker.
                foreach (float lean in new[] { -1f, 1f })  // Two slim legs
                    figures.Box(foot + side * lean * 0.09f + Vector3.up * height * 0.235f, side * 0.07f, Vector3.up * height * 0.235f, front * 0.08f);
                figures.Use(colors[i % colors.Length], Surface.Paint, 0);  // then the gown and arms, one material
                figures.Box(foot + Vector3.up * height * 0.64f, side * 0.2f, Vector3.up * height * 0.17f, front * 0.12f);
                foreach (float arm in new[] { -1f, 1f })  // arms hanging at the sides
                    figures.Box(foot + side * arm * 0.25f + Vector3.up * height * 0.63f, side * 0.045f, Vector3.up * height * 0.15f, front * 0.05f);
                figures.Use(new Color(0.62f, 0.47f, 0.36f), Surface.Paint, 0);  // then the head
                // The head's size is fixed, and it is placed 0.115 below the figure's full height.
                figures.Box(foot + Vector3.up * (height - 0.115f), side * 0.095f, Vector3.up * 0.115f, front * 0.11f);
            }
            var go = new GameObject("Scale figures");
            // The figures are parented under the world root without keeping their world pose, so
            // their site-frame positions stay in the world's space.
            go.transform.SetParent(bootstrap.WorldRoot, false);
            go.AddComponent<MeshFilter>().sharedMesh = figures.ToMesh("Scale figures");
            // Each call makes its own material copy with a new noise texture, so the shared
            // building material is never changed.
            var material = new Material(template);                  // The building material with its own noise texture.
            material.SetTexture("_NoiseTex", BuildingNoise.Create());
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }
    }
}
