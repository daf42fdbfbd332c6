/*
 * Drives developer captures from launch options once the host scene has run for a set real-time
 * delay. Start waits, then picks exactly one capture routine by checking the options in a fixed
 * order. With no capture folder it falls back to one plain screenshot at ScreenshotPath. With a folder and
 * no mode option it runs Sweep: travel each -windowTravel leg (optionally filming frames and
 * logging camera positions), then for each -windowHours value light the site, frame every
 * reference view, wait for rendering to settle and save a PNG. Saved pictures go through
 * CanvasShot, which crops the screen to the FixedCanvas window, and every routine that saves ends
 * by quitting the application with an exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Torlavex;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.UI;
using Object = UnityEngine.Object;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play {
public sealed partial class WindowScreenshot : MonoBehaviour {
    /// Moves the eye point along the line to the target, and to either side, until no tree crown
    /// stands in the way, and says whether one was found.
    private static Vector2 ClearView(SiteData site, Func<float, float, float> ground, Vector2 from,
            Vector2 target, float seaY, out bool clear) {
        // The crowns within 520 m of the eye, each with its foot, its reach and the height of its
        // top, as SeaSight gathers them; either canopy list may be null and is then skipped.
        var sight = new SeaSight { from = from, ground = ground, target = target, seaY = seaY };
        sight.crowns = (site.mappedCanopies ?? new List<SiteData.MappedCanopy>())
            .Concat(site.contextCanopies ?? new List<SiteData.MappedCanopy>())
            .Where(sight.IsNear).Select(sight.Crown).ToList();
        // The two tangents are the slopes SeesSea is given: tan 6° is about 0.105 across the line and
        // tan 2.5° is about 0.044 below it.
        const float halfOfAngle = 6f * Mathf.Deg2Rad;
        sight.across = Mathf.Tan(halfOfAngle);
        sight.below = Mathf.Tan(2.5f * Mathf.Deg2Rad);
        Vector2 along = (target - from).normalized;
        // aside is along turned a quarter turn clockwise; for example along (1, 0) gives aside (0,
        // -1), so positive offsets lie to the right of the line. If target equals from, along is
        // zero and every candidate equals from.
        Vector2 aside = new Vector2(along.y, -along.x);
        // Steps 0, 3, … 90 (31 steps) times seven side offsets give at most 217 candidates. The
        // first candidate tried is from itself, and the centre line is tried before either side at
        // each step.
        for (float step = 0f; step <= 90f; step += 3f)      // nearest first, so a clear view stays near
            foreach (float offset in new[] { 0f, 5f, -5f, 10f, -10f, 15f, -15f }) {
                Vector2 candidate = from + along * step + aside * offset;
                if (sight.SeesSea(candidate)) {
                    clear = true;
                    return candidate;
                }
            }
        // When no candidate passes, the original eye point comes back unchanged and clear is
        // false.
        clear = false;
        return from;
    }
    /// <summary>
    /// Crops to the canvas window, writes the PNG to folder/name and destroys the texture at once.
    /// Callers in this file wait for WaitForEndOfFrame before taking a shot so that the frame is
    /// fully drawn.
    /// </summary>
    private static void SaveShot(string folder, string name) {
        Texture2D shot = CanvasShot();
        File.WriteAllBytes(System.IO.Path.Combine(folder, name), shot.EncodeToPNG());
        Object.Destroy(shot);
        Debug.Log("Pueo capture: " + name);
    }
    /// -windowScreenshot: frame after a short delay in the running game's own window;
    /// -windowCapture renders every reference view at each sun hour there.
    public static string ScreenshotPath => Argument("-windowScreenshot");
    public static string CaptureFolder => ShotRecord.PictureFolder("-windowCapture");
    /// <summary>
    /// True when either ScreenshotPath or CaptureFolder is non-null.
    /// </summary>
    public static bool Requested => ScreenshotPath != null || CaptureFolder != null;
    /// Goes on the scene's own host.
    public static void Attach(GameObject host) => host.AddComponent<WindowScreenshot>();

    /// <summary>
    /// Unity runs an IEnumerator Start as a coroutine. The delay is real time, so a paused or
    /// slowed game clock does not stretch it. -windowScreenshotAfter is read with the invariant
    /// culture, so "12.5" waits 12.5 s, while a missing or unparsable value waits 30 s.
    /// </summary>
    IEnumerator Start() {
        float capture = float.TryParse(Argument("-windowScreenshotAfter"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out float after) ? after : 30f;
        yield return new WaitForSecondsRealtime(capture);
        // The landed-site check is skipped for credits and travel runs, because Sweep makes its
        // own check after the last leg. When Require fails, the coroutine ends without taking any
        // shot.
        if (CaptureFolder != null && !LaunchArguments.Has("-windowCredits")
                && Argument("-windowTravel") == null
                && !AutomationSiteCheck.Require(GetComponent<SiteBootstrap>(), "the window capture"))
            yield break;
        // Only the first matching option runs; its routine is awaited and Start then ends. If
        // -windowTrees and -windowMoon are both given, only Trees runs, so the order of these
        // checks decides which option wins.
        if (CaptureFolder != null && Array.IndexOf(LaunchArguments.All, "-windowMotion") >= 0) {
            yield return Motion(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && Argument("-windowTrees") is { } trees) {
            yield return Trees(CaptureFolder, trees);
            yield break;
        }
        if (CaptureFolder != null && Array.IndexOf(LaunchArguments.All, "-windowCreatures") >= 0) {
            yield return Creatures(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && Array.IndexOf(LaunchArguments.All, "-windowOperatorViews") >= 0) {
            yield return OperatorViews(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowGroundBirds")) {
            yield return GroundBirdCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowCelFigure")) {
            yield return CelFigureCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowGoatRun")) {
            yield return GoatRunCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && Array.IndexOf(LaunchArguments.All, "-windowAmbience") >= 0) {
            yield return AmbienceCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowDogPant")) {
            yield return DogPantCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowSoundsTest")) {
            yield return SoundsTest(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowCredits")) {
            yield return CreditsCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowJobs")) {
            yield return JobsCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowTimberAnimals")) {
            yield return TimberAnimalsCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowTimber")) {
            yield return TimberCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowTasty")) {
            yield return TastyCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowClicks")) {
            yield return ClicksFilm(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowActionBox")) {
            yield return ActionBoxCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowIcons")) {
            yield return IconsCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowInterface")) {
            yield return InterfaceCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowSoil")) {
            yield return SoilCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowForestFloor")) {
            yield return ForestFloorCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowMenus")) {
            yield return MenusCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowHighlightAnimals")) {
            yield return HighlightCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowGraphicsMenu")) {
            yield return GraphicsMenuCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowFollowPortrait")) {
            yield return FollowPortraitCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowCalendar")) {
            yield return CalendarCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowCowPoses")) {
            yield return CowPoseCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowDecorPerch")) {
            yield return DecorPerchCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowRockPerch")) {
            yield return RockPerchCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowPueoPerch")) {
            yield return PueoPerchCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowPueoNearest")) {
            yield return PueoNearestCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowArrival")) {
            yield return ArrivalCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && LaunchArguments.Has("-windowOcean")) {
            yield return OceanCapture(CaptureFolder);
            yield break;
        }
        if (CaptureFolder != null && Argument("-windowMoon") is { } moonDay) {
            yield return MoonCapture(CaptureFolder, moonDay);
            yield break;
        }
        if (CaptureFolder != null && Argument("-windowMoonMonths") is { } months) {
            yield return MoonMonthsCapture(CaptureFolder, months);
            yield break;
        }
        if (CaptureFolder != null && Argument("-windowEvent") is { } eventDay) {
            yield return EventCapture(CaptureFolder, eventDay);
            yield break;
        }
        if (CaptureFolder != null && Argument("-windowShots") is { } many) {
            yield return ShotsCapture(CaptureFolder, many);
            yield break;
        }
        // A capture folder with no mode option falls through to the default sweep of views and
        // hours.
        if (CaptureFolder != null) {
            yield return Sweep(CaptureFolder);
            yield break;
        }
        // Without a capture folder, the whole screen is written to Path, not cropped to the
        // canvas. Waiting for the end of the frame makes the picture the finished frame.
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(ScreenshotPath);
        Debug.Log($"Window screenshot: {ScreenshotPath} ({Screen.width}x{Screen.height})");
    }

    /// The world's texture scaled to the given width at its own aspect: no distortion, no black bands.
    private static Texture2D WorldShot(int width) {
        // The height follows the world texture's aspect: a 1920x1080 texture asked for width 960
        // gives 960x540. The caller owns the returned RGB24 texture and must destroy it.
        RenderTexture world = FixedCanvas.WorldTexture;
        int height = Mathf.RoundToInt(width * (float)world.height / world.width);
        RenderTexture scaled = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
        Graphics.Blit(world, scaled);
        // The active render texture is restored before returning, so rendering that follows does
        // not keep drawing into the temporary target, which is released right after.
        RenderTexture prior = RenderTexture.active;
        RenderTexture.active = scaled;
        var shot = new Texture2D(width, height, TextureFormat.RGB24, false);
        shot.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        shot.Apply();
        RenderTexture.active = prior;
        RenderTexture.ReleaseTemporary(scaled);
        return shot;
    }
    /// The shot of the screen cut down to the FixedCanvas window. Off, or on a screen that is
    /// exactly the window, it returns the picture as it was taken.
    private static Texture2D CanvasShot() {
        // The caller owns the returned texture. When the canvas is off, or the window fills the
        // screen exactly, the full screenshot is returned without a copy.
        Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
        if (!FixedCanvas.Active) return shot;
        Rect window = FixedCanvas.WindowRect;
        // Coordinates are rounded to whole pixels. For example, a 1920x1440 window at x 320 on a
        // 2560x1440 screen copies the columns 320 to 2239.
        int x = Mathf.RoundToInt(window.x), y = Mathf.RoundToInt(window.y);
        int width = Mathf.RoundToInt(window.width), height = Mathf.RoundToInt(window.height);
        if (x == 0 && y == 0 && width == shot.width && height == shot.height) return shot;
        Texture2D window2 = new Texture2D(width, height, TextureFormat.RGB24, false);
        window2.SetPixels(shot.GetPixels(x, y, width, height));       // rows from the bottom, as ReadPixels
        window2.Apply();
        // The uncropped capture is destroyed here because only the cropped copy leaves this
        // method.
        Object.Destroy(shot);
        return window2;
    }

    /// Shoos the cow nearest to the given site point among those still on screen, through the Shoo verb.
    private static void ShooNearestCow(SiteBootstrap bootstrap, float x, float z) {
        // Shooing needs a view, a controller and a main camera; if any is missing the method does
        // nothing, not even log.
        Camera camera = Camera.main;
        if (bootstrap.View == null || bootstrap.Controller == null || camera == null) return;
        string nearest = null;
        float bestDistance = float.MaxValue;
        foreach ((string id, GameObject go, _) in bootstrap.View.Cows) {
            if (go == null) continue;
            // Each cow is tested at a point 0.9 units above its pivot. A cow behind the camera
            // (screen z at or below zero) or outside the screen rectangle is never chosen, however
            // close it is.
            Vector3 screen = camera.WorldToScreenPoint(go.transform.position + Vector3.up * 0.9f);
            if (screen.z <= 0f || screen.x < 0f || screen.y < 0f
                    || screen.x > Screen.width || screen.y > Screen.height) continue;
            (float cx, float cz) = SiteFrame.FromUnity(go.transform.position);
            // Squared distance in site coordinates is enough to rank cows, since squaring keeps
            // the order. With strict less-than, the first cow found wins a tie.
            float d = (cx - x) * (cx - x) + (cz - z) * (cz - z);
            if (d < bestDistance) { bestDistance = d; nearest = id; }
        }
        Debug.Log("Window capture: shooing " + (nearest ?? "no cow on screen"));
        if (nearest == null) return;
        // The nearest cow is selected first and the Shoo verb is then run through the controller.
        bootstrap.Controller.SelectAnimal(nearest);
        bootstrap.Controller.RunVerb(Verb.Shoo, -1, false, false);
    }
    /// Travels each leg of -windowTravel, then saves every view at every hour of -windowHours.
    private IEnumerator Sweep(string folder) {
        // A missing site, camera controller or lighting ends the run with exit code 2 before any
        // travel.
        Directory.CreateDirectory(folder);
        SiteBootstrap bootstrap = GetComponent<SiteBootstrap>();
        if (bootstrap == null || bootstrap.CameraController == null || bootstrap.Lighting == null) {
            Debug.LogError("Window capture: no site, camera controller or lighting.");
            Application.Quit(2);
            yield break;
        }
        SiteLighting lighting = bootstrap.Lighting;
        // Legs are comma separated; with no -windowTravel the loop is skipped and views are taken
        // at the current site.
        string[] legs = Argument("-windowTravel")?.Split(',') ?? Array.Empty<string>();
        for (int leg = 0; leg < legs.Length; leg++) {
            if (bootstrap.Director == null) break;
            string traveling = legs[leg];
            // From a site, travel has to start from the planetary view: the code waits up to 60
            // real seconds for globe mode with no travel in progress, and otherwise quits with
            // code 2.
            if (bootstrap.Director.Current == GameDirector.Mode.Site) {
                bootstrap.Director.ReturnToGlobe();
                float back = Time.realtimeSinceStartup + 60f;
                while (bootstrap.Director.Current != GameDirector.Mode.Globe || bootstrap.Director.Traveling) {
                    if (Time.realtimeSinceStartup >= back) break;
                    yield return null;
                }
                if (bootstrap.Director.Current != GameDirector.Mode.Globe) {
                    Debug.LogError("Window capture: could not return to the planetary view before travel " +
                        (leg + 1) + " (mode " + bootstrap.Director.Current + ").");
                    Application.Quit(2);
                    yield break;
                }
            }
            // -windowTravelEvery FRAMES saves a jpeg of the whole canvas every that many frames, and
            // CSVs the camera's world position beside it.
            int every = int.TryParse(Argument("-windowTravelEvery"), out int frames) && frames > 0 ? frames : 0;
            // While recording, the light is held at the first -windowHours value ("8,12" holds
            // hour 8) so that frames compare. Without recording the hour is left to run.
            if (every > 0 && float.TryParse((Argument("-windowHours") ?? "").Split(',')[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float hour)) {
                lighting.advanceTime = false;
                lighting.hour = hour;
                lighting.Apply();
            }
            // -windowTravelParts limits saved frames to the listed arrival parts; null means every
            // part is saved.
            string[] taking = Argument("-windowTravelParts")?.Split(',');
            // -1 means no mouse press is made.
            float take = float.TryParse(Argument("-windowTravelTake"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float frame) ? frame : -1f;
            string travelFolder = System.IO.Path.Combine(folder, "travel");
            if (every > 0) Directory.CreateDirectory(travelFolder);
            System.Text.StringBuilder travelLog = new System.Text.StringBuilder(
                "frame,seconds,phase,part,x,y,z\n");
            bootstrap.Director.Enter(traveling);
            // Travel gets 90 real seconds from Enter; once an arrival begins, the limit is reset
            // from the arrival start.
            float deadline = Time.realtimeSinceStartup + 90f;
            float travelStart = Time.realtimeSinceStartup;
            float arrivalStart = -1f;
            // The loop keeps going while the director is not in site mode, is still traveling, or
            // its cover is still active. travelFrame counts every frame, saved or not, so frame
            // numbers in file names show real spacing.
            for (int travelFrame = 0; bootstrap.Director.Current != GameDirector.Mode.Site
                    || bootstrap.Director.Traveling || bootstrap.Director.Cover.Active;
                    travelFrame++) {
                if (bootstrap.Director.ProblemShown != null || Time.realtimeSinceStartup >= deadline) break;
                // A new site brings a new lighting object, so the held hour is applied again to
                // the new object.
                if (bootstrap.Lighting != null && bootstrap.Lighting != lighting) {
                    lighting = bootstrap.Lighting;
                    if (every > 0 && float.TryParse((Argument("-windowHours") ?? "").Split(',')[0], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out float hold)) {
                        lighting.advanceTime = false;
                        lighting.hour = hold;
                        lighting.Apply();
                    }
                }
                // Once the arrival starts, the time out counts from there, not from Enter.
                if (bootstrap.Director.Arrival != null && arrivalStart < 0f) {
                    arrivalStart = Time.realtimeSinceStartup;
                    // The deadline is set only once. For example, a 10 s arrival allows 10 × 3 +
                    // 30 = 60 s from its start.
                    deadline = arrivalStart + bootstrap.Director.Arrival.Seconds * 3 + 30f;
                }
                // -windowTravelTake SECONDS presses the mouse once, that long into the arrival.
                if (take >= 0f && arrivalStart >= 0f
                        && Time.realtimeSinceStartup - arrivalStart >= take
                        && Mouse.current is { } mouse) {
                    take = -1f;           // once
                    Vector2 middle = new Vector2(Screen.width * 0.5f, Screen.height * 0.45f);
                    InputSystem.QueueStateEvent(mouse,
                        new MouseState { position = middle }.WithButton(MouseButton.Left));
                    yield return null;
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = middle });
                    Debug.Log($"Window capture: pressed the mouse " +
                        $"{(Time.realtimeSinceStartup - arrivalStart):0.0} s into the arrival.");
                }
                // Frames are saved only in site mode and on multiples of every; "-" stands for the
                // part when no arrival is running.
                if (every > 0 && travelFrame % every == 0
                        && bootstrap.Director.Current == GameDirector.Mode.Site) {
                    string part = bootstrap.Director.Arrival?.Part ?? "-";
                    if (taking == null || Array.IndexOf(taking, part) >= 0) {
                        yield return new WaitForEndOfFrame();
                        Texture2D intoFrame = CanvasShot();
                        File.WriteAllBytes(System.IO.Path.Combine(travelFolder, $"frame-{travelFrame:0000}.jpg"),
                            intoFrame.EncodeToJPG(90));
                        Object.Destroy(intoFrame);
                        Vector3 at = bootstrap.CameraController.transform.position;
                        // Invariant formatting keeps dots as decimal points in the CSV whatever
                        // the machine's culture.
                        travelLog.Append(FormattableString.Invariant(
                            $"{travelFrame},{Time.realtimeSinceStartup - travelStart:0.000},") + FormattableString.Invariant(
                            $"{bootstrap.Director.TravelPhase},{part},{at.x:0.00},{at.y:0.00},{at.z:0.00}\n"));
                    }
                }
                yield return null;
            }
            // The CSV is written once, after the loop, so it covers only the frames of this leg;
            // each later leg overwrites it.
            if (every > 0) File.WriteAllText(System.IO.Path.Combine(travelFolder, "frames.csv"), travelLog.ToString());
            // Let the arrival settle.
            yield return new WaitForSecondsRealtime(3f);
            // A problem dialog ends the whole run with exit code 0 after saving
            // travel-problem.png, so any legs after this one are skipped.
            if (bootstrap.Director.ProblemShown != null) {
                yield return new WaitForEndOfFrame();
                Texture2D problem = CanvasShot();
                File.WriteAllBytes(System.IO.Path.Combine(folder, "travel-problem.png"), problem.EncodeToPNG());
                Object.Destroy(problem);
                Debug.Log($"Window capture: travel to {traveling} failed; saved the dialog " +
                    $"\"{bootstrap.Director.ProblemShown}\" (mode {bootstrap.Director.Current}).");
                Application.Quit(0);
                yield break;
            }
            Debug.Log($"Window capture: travelled to {traveling} (mode {bootstrap.Director.Current}).");
            // Views and hours must use the lighting of the site just reached, not the one captured
            // before travel.
            if (bootstrap.Lighting != null)
                lighting = bootstrap.Lighting;     // a new site is a new lighting object; the hours were the old one
            // TravelMemory runs only with more than one leg and gets the leg number counted from
            // 1.
            if (legs.Length > 1) yield return TravelMemory(leg + 1, traveling, folder);
            // The views below need a landed site.
            if (leg == legs.Length - 1
                    && !AutomationSiteCheck.Require(bootstrap, "the window capture"))
                yield break;
        }
        // Hiding sets every UI document's root to display none for the rest of the run; nothing
        // here shows them again.
        if (Array.IndexOf(LaunchArguments.All, "-windowHideInterface") >= 0)
            foreach (UIDocument page in Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                if (page.rootVisualElement != null)
                    page.rootVisualElement.style.display = DisplayStyle.None;
        if (Array.IndexOf(LaunchArguments.All, "-windowMoreStats") >= 0)
            Object.FindFirstObjectByType<Hud>()?.SetMoreStatsForTest(true);
        // With -windowGraphs the run draws the graphs and quits with 0, and no views or hours are
        // taken.
        if (Array.IndexOf(LaunchArguments.All, "-windowGraphs") >= 0 && Object.FindFirstObjectByType<Hud>() is { } graphHud) {
            yield return Graphs(folder, graphHud);
            Application.Quit(0);
            yield break;
        }
        // Without -windowHours, the current hour of the latest lighting is used once, written with
        // the invariant culture.
        string[] hours = (Argument("-windowHours") ?? lighting.hour.ToString(CultureInfo.InvariantCulture)).Split(',');
        List<(string name, float x, float z, float distance, float pitch, float yaw)> views =
            ReferenceViews.All(Argument("-captureFocus"),
                Argument("-windowViews") ?? "overview,live-near,eye-forest");
        // placed holds the names of views given positions in -captureViewsAt; it is passed on to
        // ViewSubject for each view.
        HashSet<string> placed = new HashSet<string>(
            ReferenceViews.ParseViews(Argument("-captureViewsAt")).Select(placedView => placedView.Item1));
        bool hideInterface = Array.IndexOf(LaunchArguments.All, "-windowHideInterface") >= 0;
        // A malformed -windowCameraY throws here, before any shot is taken, which stops this
        // coroutine.
        Dictionary<string, float> cameraHeights = CameraHeights(Argument("-windowCameraY"));
        UniversalRenderPipelineAsset asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        Debug.Log($"Window capture: {Screen.width}x{Screen.height}, " +
            $"canvas {(FixedCanvas.Active ? $"{FixedCanvas.Width}x{FixedCanvas.Height} shown at {FixedCanvas.WindowRect}" : "off")}, " +
            $"render scale {(asset != null ? asset.renderScale : 1f):0.00}, dpi {Screen.dpi:0}");
        // The clock is frozen so that every view of one hour shares the same sun.
        lighting.advanceTime = false;
        foreach (string raw in hours) {
            string hourText = raw.Trim();
            // An hour that does not parse is skipped without a log, yet it still counts in the
            // final "hours" total.
            if (!float.TryParse(hourText, NumberStyles.Float, CultureInfo.InvariantCulture, out float hour)) continue;
            lighting.hour = hour;
            lighting.Apply();
            foreach ((string name, float x, float z, float dist, float pitch, float yaw) in views) {
                if (!AutomationSiteCheck.Require(bootstrap, "the window capture view " + name)) yield break;
                PlayerCapture.ViewSubject((name, x, z, dist, pitch, yaw), placed, bootstrap,
                    !hideInterface, cameraHeights.ContainsKey(name));
                // The framing target is 4 units above the ground height at the view's site point.
                Vector3 target = SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + 4f, z);
                bootstrap.CameraController.Frame(target, dist, pitch, yaw);
                // A named camera height moves the framing target until the camera stands at it.
                if (cameraHeights.TryGetValue(name, out float cameraY))
                    StandCameraAt(bootstrap.CameraController, target, dist, pitch, yaw, cameraY, name);
                // Each view waits 30 frames and then half a real second before the shot. The file
                // name keeps the hour as typed, so "6.50" gives overview-h6.50.png.
                for (int warm = 0; warm < 30; warm++) yield return null;
                yield return new WaitForSecondsRealtime(0.5f);
                yield return new WaitForEndOfFrame();
                Texture2D shot = CanvasShot();
                File.WriteAllBytes(System.IO.Path.Combine(folder, name + "-h" + hourText + ".png"), shot.EncodeToPNG());
                Object.Destroy(shot);
                if (MemoryReport.Requested) MemoryReport.Log(name + "-h" + hourText, folder);
            }
            // Render state is logged once per hour after all its views; the sky line is logged
            // only when the lighting reports a current sky.
            Debug.Log($"Window capture at {hourText} h: {RenderState()}");
            var sky = ((ISiteLighting) lighting).SkyNow;
            if (sky.HasValue)
                Debug.Log($"Window capture sky at {hourText} h: " +
                    FeedbackMetadata.Sky(lighting.Seasons, sky.Value, lighting.hour,
                        lighting.Weather?.name).ToString(Formatting.None));
        }
        // The capture subject is cleared before the run quits with 0.
        ShotRecord.ClearSubject();
        Debug.Log($"Window capture: done ({hours.Length} hours, {views.Count} views)");
        Application.Quit(0);
    }
    /// -windowCameraY: camera heights for named views, NAME=Y pairs joined by ";".
    private static Dictionary<string, float> CameraHeights(string text) {
        var heights = new Dictionary<string, float>();
        foreach (string raw in (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)) {
            string[] pair = raw.Split('=');
            if (pair.Length != 2 || pair[0].Trim().Length == 0
                    || !float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                throw new ArgumentException($"-windowCameraY: '{raw}' is not NAME=Y.");
            heights[pair[0].Trim()] = y;
        }
        return heights;
    }
    /// Raises or lowers the framing target until the camera stands at the named height, in three
    /// steps at most.
    private static void StandCameraAt(SiteCameraController camera, Vector3 target, float distance,
            float pitch, float yaw, float cameraY, string name) {
        // keep is the share of a target move taken to reach the camera height, 1 −
        // EyeLevel.Weight(distance). The loop stops after three steps, once the camera is within
        // 0.005 of the height asked, or when keep is 0.01 or less, which avoids dividing by a
        // near-zero share.
        float keep = 1f - EyeLevel.Weight(distance);
        for (int step = 0; step < 3 && keep > 0.01f
                && Mathf.Abs(cameraY - camera.transform.position.y) > 0.005f; step++) {
            // For example, a camera at y 10 asked for 12 with keep 0.5 raises the target by 4.
            // Each step measures the camera again after the previous Frame call.
            target.y += (cameraY - camera.transform.position.y) / keep;
            camera.Frame(target, distance, pitch, yaw);
        }
        // The log is written even when the height was not reached, so the asked and actual heights
        // can be compared.
        Debug.Log($"Window capture: view {name}: camera at y {camera.transform.position.y:0.00} " +
            $"(asked {cameraY:0.00}), {camera.HeightAboveGround:0.00} m above the ground, target y {target.y:0.00}.");
    }
}
}
