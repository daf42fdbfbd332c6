/*
 * Runs a scripted camera capture: it reads launch arguments, picks a camera path and a start view,
 * waits for a goat, cow or tree-check walk where the path needs one, then steps time frame by
 * frame and saves images. Each loop pass poses the camera, optionally moves the sun, waits for the
 * end of the frame, reads the picture back and appends rows to the CSV reports. A fixed
 * Time.captureDeltaTime ties simulated time to the frame count, so frame f always sits at f/hz
 * seconds. Every failed precondition logs an error and quits with code 2, and a finished run
 * writes its reports and quits with code 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot
    {
        /// <summary>Let the build move while drawing, so clouds, mist and light show their motion.</summary>
        IEnumerator Motion(string folder)
        {
            // All frames and reports of a run go into this one subfolder, created before anything
            // is written.
            string dir = Path.Combine(folder, "motion");
            Directory.CreateDirectory(dir);

            SiteBootstrap bootstrap = GetComponent<SiteBootstrap>();
            // Without the site, its camera controller or its lighting there is nothing to pose or
            // light, so the run stops at once.
            if (bootstrap == null || bootstrap.CameraController == null || bootstrap.Lighting == null)
            {
                Debug.LogError("Window capture: no site, camera controller or lighting.");
                Application.Quit(2);
                yield break;
            }
            SiteLighting lighting = bootstrap.Lighting;
            if (System.Array.IndexOf(Torlavex.LaunchArguments.All, "-windowHideInterface") >= 0) SiteController.HideHover = true;
            if (System.Array.IndexOf(Torlavex.LaunchArguments.All, "-windowHideInterface") >= 0)
                foreach (UnityEngine.UIElements.UIDocument document in FindObjectsByType<UnityEngine.UIElements.UIDocument>(FindObjectsSortMode.None))
                    if (document.rootVisualElement != null) document.rootVisualElement.style.display = UnityEngine.UIElements.DisplayStyle.None;
            // Hides the creatures only when the site has living creatures; otherwise the flag is
            // ignored.
            if (System.Array.IndexOf(Torlavex.LaunchArguments.All, "-windowHideWildlife") >= 0)
            {
                Wildlife wildlife = bootstrap.Living?.Creatures;
                if (wildlife != null) wildlife.Hidden = true;
            }
            // Stops the lighting's own clock, so the hour changes only where this routine sets it.
            lighting.advanceTime = false;
            string raster = Argument("-windowRtMax");                        // raise the render-texture reference size
            if (raster != null)
            {
                // Expects the form WxH, such as 3840x2160; any other form leaves the reference
                // size unchanged.
                string[] wh = raster.Split('x');
                if (wh.Length == 2 && int.TryParse(wh[0], out int maxW) && int.TryParse(wh[1], out int maxH))
                {
                    RTHandles.SetReferenceSize(maxW, maxH);
                    Debug.Log($"Window capture: render-texture reference size raised to {maxW}x{maxH} (max {RTHandles.maxWidth}x{RTHandles.maxHeight}).");
                }
            }
            // Only the first comma-separated value of -windowHours is used; a missing argument
            // becomes an empty string, which fails to parse and keeps the current hour.
            if (float.TryParse((Argument("-windowHours") ?? "").Split(',')[0], NumberStyles.Float, CultureInfo.InvariantCulture,
                out float startHour)) { lighting.hour = startHour; lighting.Apply(); }

            string motionPath = Argument("-windowMotionPath") ?? "default";
            // Unknown path names end the run here, before any waiting or posing, so a mistyped
            // name never produces a partial capture.
            if (motionPath != "default" && motionPath != "tree-zoom" && motionPath != "zoom-out" && motionPath != "forest"
                && motionPath != "goat" && motionPath != "goat-eye" && motionPath != "review"
                && motionPath != "cow" && motionPath != "wash-zoom" && motionPath != "still" && motionPath != "walk"
                && motionPath != "dolly" && motionPath != "drive"
                && motionPath != "lod-walk")
            {
                Debug.LogError($"Window capture: no motion path '{motionPath}'. Use default, tree-zoom, zoom-out, wash-zoom, forest, goat, goat-eye, review, cow, still, walk, dolly, drive (with -windowMotionKeys FILE) or lod-walk (with -windowLodCheck SPECIES).");
                Application.Quit(2);
                yield break;
            }
            // A frame count is taken from -windowMotionFrames only when it is above 3; for
            // example, 2 is ignored and the default path falls back to 240 frames.
            int frames = int.TryParse(Argument("-windowMotionFrames"), out int fe) && fe > 3
                ? fe : motionPath == "default" ? 240 : motionPath == "goat" || motionPath == "review" || motionPath == "cow" ? StepsLead
                : motionPath == "goat-eye" ? 1200 : 600;
            float hz = float.TryParse(Argument("-windowMotionHz"), NumberStyles.Float, CultureInfo.InvariantCulture,
                out float hzOut) ? hzOut : motionPath == "default" ? 0f                       // 0 keeps real time
                : 60f;                                               // every other path at 60 fps of simulated time
            DrivePath drive = motionPath == "drive" ? DrivePath.Load(Argument("-windowMotionKeys")) : null;
            // A drive path overrides the frame count from its own length: 10 seconds at 60 Hz
            // gives ceil(600) + 1 = 601 frames, so the last key is also drawn.
            if (drive != null) frames = Mathf.CeilToInt(drive.Seconds * (hz > 0f ? hz : 60f)) + 1;
            // Saves one frame in every N; values of 1 or less, or an unreadable value, save every
            // frame.
            int every = int.TryParse(Argument("-windowMotionEvery"), out int me) && me > 1 ? me : 1;
            // The -captureFocus pair, read as x,z with invariant culture, replaces this default; a
            // malformed pair keeps it.
            Vector2 focus = motionPath == "wash-zoom" ? new Vector2(-72f, 17f) : new Vector2(-13.28f, 3.39f);
            string focusArg = Argument("-captureFocus");
            if (focusArg != null)
            {
                string[] point = focusArg.Split(',');
                if (point.Length == 2 && float.TryParse(point[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float fx)
                    && float.TryParse(point[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float fz))
                    focus = new Vector2(fx, fz);
            }
            string viewName = Argument("-windowMotionView") ?? "mid";
            // The named view must exist in the combined list for every path, not only the default
            // one, or the run stops below.
            List<(string name, float x, float z, float distance, float pitch, float yaw)> views = ReferenceViews.WithFocus(Argument("-captureFocus"));
            views.AddRange(ReferenceViews.ParseViews(Argument("-captureViewsAt")));
            int viewIndex = views.FindIndex(v => v.name == viewName);
            if (viewIndex < 0)
            {
                Debug.LogError($"Window capture: no review view '{viewName}'. Use one of: {string.Join(", ", views.ConvertAll(v => v.name))}.");
                Application.Quit(2);
                yield break;
            }
            var start = views[viewIndex];
            // Scales a 150 m pan by how far the start view is zoomed relative to
            // ReferenceViews.Site[1]; a start zoom twice that view's gives 300 m.
            float panMeters = 150f * start.distance / ReferenceViews.Site[1].Item4;

            CameraControl.SiteCameraController controller = bootstrap.CameraController;
            // Reads the first and second values of -windowZoom, with 20 and 1200 as the fallbacks.
            float zoomNear = ArgumentFloat("-windowZoom", 0, 20f), zoomFar = ArgumentFloat("-windowZoom", 1, 1200f);
            float zoomPitch = ArgumentFloat("-windowMotionPitch", 0, 0.45f), zoomYaw = ArgumentFloat("-windowMotionYaw", 0, -2.2f);

            Vector3 goatStart = Vector3.zero;
            GameObject goat = null;
            (Vector3 eye, float yaw) eyePose = (Vector3.zero, 0f);       // goat-eye: from the ground ahead of the goat, looking back
            // Stays -1 when the argument is absent or not an integer.
            int leaveFrame = int.TryParse(Argument("-windowGoatEyeLeaveAt"), out int leaveAt) ? leaveAt : -1;
            if (motionPath == "goat" || motionPath == "goat-eye")
            {
                // Goats appear only after the world has been seen, so this polls every quarter
                // second of real time for up to 60 seconds.
                float deadline = Time.realtimeSinceStartup + 60f;        // the view's goats arrive as the world is seen; wait for one
                // -windowGoatIdle records a goat that is standing still
                bool idle = motionPath == "goat-eye" && System.Array.IndexOf(Torlavex.LaunchArguments.All, "-windowGoatIdle") >= 0;
                while (goat == null && Time.realtimeSinceStartup < deadline)
                {
                    double soonest = double.MaxValue;
                    WorldView view = bootstrap.View;
                    if (view != null) foreach (var (id, o, state) in view.Goats)
                    {
                        // Leaves out missing, inactive and dead goats; a deathAt entry marks a
                        // dead one.
                        if (o == null || !o.activeInHierarchy || state?["deathAt"] != null) continue;
                        if (idle)
                        {
                            // With -windowGoatIdle, the first goat with no motion object is taken
                            // as standing still.
                            if (!(state?["motion"] is JObject)) { goat = o; break; }
                            continue;
                        }
                        // Needs a motion object; a path array holding one entry or fewer means
                        // there is no walk to follow.
                        if (!(state?["motion"] is JObject motion) || (motion["path"] as JArray)?.Count <= 1) continue;
                        if (motionPath != "goat-eye") { goat = o; break; }
                        // Time left until the goat reaches the last entry of its arrival times,
                        // measured against the server clock.
                        double arrival = ((motion["arrivalTimes"] as JArray)?.Last?.ToObject<double?>() ?? 0) - bootstrap.ServerNow;
                        // Picks the goat arriving soonest within the window; with arrivals of
                        // 1500, 4000 and 9000, the first is too near and 4000 wins.
                        if (arrival > 2000 && arrival < 15000 && arrival < soonest) { soonest = arrival; goat = o; }
                    }
                    if (goat != null) break;
                    yield return new WaitForSecondsRealtime(.25f);
                }
                if (goat == null) { Debug.LogError("Window capture: no walking goat within 60 s."); Application.Quit(2); yield break; }
                // Raised 0.6 above the goat's pivot.
                goatStart = goat.transform.position + Vector3.up * .6f;
                Debug.Log($"Window capture: goat path at {goatStart}.");
                if (motionPath == "goat-eye")
                {
                    JObject state = bootstrap.View.Goats.First(g => g.Root == goat).State;
                    (float cx, float cz) = SiteFrame.FromUnity(goat.transform.position);
                    float ex = cx + 2.5f, ez = cz;                   // a spot ahead of the goat, on the ground; the fallback if the path is missing
                    float gx = cx, gz = cz;
                    if (state?["motion"] is JObject motion && motion["points"] is JArray points && points.Count > 0
                        && points[points.Count - 1] is JArray destination)
                    {
                        // The last entry of points holds the x,z where the walk ends.
                        float dx = (float)destination[0], dz = (float)destination[1];    // where the goat is walking to
                        gx = dx; gz = dz;
                        ex = dx + 3f; ez = dz;
                        string destID = (string)motion["path"]?.Last;
                        if (destID != null && bootstrap.Site != null && bootstrap.Site.CellsByIndex.TryGetValue(destID, out var destCell))
                        {
                            // Points from the end of the walk toward the centre of the destination
                            // cell; when these nearly coincide (squared length up to 1e-4) the +x
                            // direction is used instead.
                            Vector2 along = new Vector2(destCell.x - dx, destCell.z - dz);
                            Vector2 ahead = along.sqrMagnitude > 1e-4f ? along.normalized : Vector2.right;
                            ex = dx + ahead.x * 3f; ez = dz + ahead.y * 3f;     // 3 m ahead of the final destination
                        }
                    }
                    // look back down the path, so both the goat and where it is walking to are in frame
                    eyePose = (SiteFrame.ToUnity(ex, bootstrap.GroundY(ex, ez), ez),
                               Mathf.Atan2(-(gx - ex), -(gz - ez)));
                }
            }

            Wildlife reviewWildlife = bootstrap.Living?.Creatures;
            List<(string id, GameObject go)> cows = new List<(string id, GameObject go)>();
            if (motionPath == "cow")
            {
                float deadline = Time.realtimeSinceStartup + 60f;
                while (cows.Count == 0 && Time.realtimeSinceStartup < deadline)
                {
                    WorldView cowView = bootstrap.View;
                    // Sorting by id with ordinal comparison picks the same cow on every run,
                    // whatever order the scene lists them in.
                    if (cowView != null) cows = cowView.Cows.Where(c => c.Root != null && c.Root.activeInHierarchy)
                        .Select(c => (id: c.Id, go: c.Root)).OrderBy(c => c.id, StringComparer.Ordinal).ToList();   // the chosen cow, by id, not by scene order
                    if (cows.Count == 0) yield return new WaitForSecondsRealtime(.25f);
                }
                if (cows.Count == 0) { Debug.LogError("Window capture: no cow within 60 s (run it on ʻŌhiʻa Lani: WINDOW_SITE=ohia-lani)."); Application.Quit(2); yield break; }
                // Without -windowCowAll only the first cow by id is kept.
                if (System.Array.IndexOf(Torlavex.LaunchArguments.All, "-windowCowAll") < 0) cows = cows.Take(1).ToList();
                foreach ((string id, GameObject go) in cows) Debug.Log($"Window capture: cow {id} ({CowLook.Breed(GoatLook.Hash(id))}) at {go.transform.position}.");
            }
            LodCheckCapture.Walk lodWalk = motionPath == "lod-walk"
                ? (Camera.main != null ? LodCheckCapture.Walk.Start(bootstrap, Camera.main) : null) : null;
            // A lod-walk needs a main camera and a started walk; lacking either, the run quits
            // without a message here.
            if (motionPath == "lod-walk" && lodWalk == null) { Application.Quit(2); yield break; }
            drive?.Prepare(bootstrap);
            var plan = new FramePlan { bootstrap = bootstrap, controller = controller, path = motionPath, focus = focus, reviewWildlife = reviewWildlife, frames = frames,
                lodWalk = lodWalk, drive = drive, hz = hz, cows = cows, leaveFrame = leaveFrame, eyePose = eyePose, goat = goat, goatStart = goatStart,
                zoomNear = zoomNear, zoomFar = zoomFar, zoomPitch = zoomPitch, zoomYaw = zoomYaw, start = start, panMeters = panMeters };
            plan.Frame(0);
            // Sixty rendered frames pass before timing starts, so loading work does not distort
            // the first rows.
            for (int i = 0; i < 60; i++) yield return null;         // let the frame settle before counting

            // A fixed capture step makes each rendered frame advance simulated time by exactly
            // 1/hz, however long it takes to draw; 0 leaves real time.
            if (hz > 0f) Time.captureDeltaTime = 1f / hz;
            var report = new StringBuilder("frame,seconds,unscaledDelta\n");
            double runStart = Time.realtimeSinceStartupAsDouble;
            // With no argument this is a single empty entry, which never equals a frame number.
            string[] dumpFrames = (Argument("-hizDumpFrames") ?? "").Split(',');
            int shooCowAt = int.TryParse(Argument("-windowShooCowAt"), out int shooAt) ? shooAt : -1;
            bool pngMotion = Array.IndexOf(Torlavex.LaunchArguments.All, "-windowMotionPng") >= 0;     // lossless frames
            int worldWidth = int.TryParse(Argument("-windowMotionWorld"), out int worldIn) && worldIn > 0 ? worldIn : 0;   // -windowMotionWorld W: the world shot at this width
            SiteController goatEyeControls = motionPath == "goat-eye" ? FindFirstObjectByType<SiteController>() : null;
            StringBuilder trees = motionPath == "zoom-out" ? new StringBuilder("frame,copy,left,top,right,bottom,distance\n") : null;   // where each tree is on each frame
            var treeBounds = new List<(int, Bounds)>();
            // Tree bounds within 600 of the zoom-out view are gathered once, before the loop, and
            // reprojected every frame.
            if (trees != null && bootstrap.Vegetation != null) bootstrap.Vegetation.CopyBounds(plan.GroundAt(focus.x, focus.y), 600f, treeBounds);
            float sunRate = 0f;                                 // -windowMotionSunRate: the sun's speed as a multiple of the day cycle's
            string rateArg = Argument("-windowMotionSunRate");
            // Left at 0 when the argument is absent, which turns off sun motion and its report; a
            // value that is present but unreadable stops the run.
            if (rateArg != null && !float.TryParse(rateArg, NumberStyles.Float, CultureInfo.InvariantCulture, out sunRate))
            { Debug.LogError($"Window capture: -windowMotionSunRate '{rateArg}' is not a number (the sun's speed as a multiple of the day cycle's, for example 1 or 10)."); Application.Quit(2); yield break; }
            float hourBase = lighting.hour;                     // each frame sets its own hour from this, so it is the run's start, not the previous frame
            StringBuilder sunReport = sunRate != 0f ? new StringBuilder("frame,hour,exposure,meter,sunR,sunG,sunB,probeGreen\n") : null;
            StringBuilder goatReport = motionPath == "goat-eye" ? new StringBuilder("frame,seconds,goat,sampledX,sampledZ,drawnX,drawnZ,moving,attention,cycles,eyeMeters,goatHex,playerHex,presence,lookedIn,lookLeftMs,stopReason\n") : null;
            for (int f = 0; f < frames; f++)
            {
                // Set before posing, so anything reading MotionFrame during this frame sees the
                // current index.
                MotionFrame = f;
                plan.Frame(f);
                if (sunRate != 0f)
                {
                    // The hour follows from the frame's simulated time: with hourBase 6, hz 60, f
                    // 120 and rate 10, it is 6 + 2 × hoursPerSecond × 10, wrapped into 0 to 24.
                    lighting.hour = Mathf.Repeat(hourBase + f / (hz > 0f ? hz : 60f) * lighting.hoursPerSecond * sunRate, 24f);
                    lighting.Apply();
                    Vector3 sun = PhysicallyBasedSkyOverrides.mainLightColor;
                    sunReport.Append(FormattableString.Invariant($"{f},{lighting.hour:0.000000},{lighting.Exposure:0.000000},{lighting.Meter:0.000000},{sun.x:0.00000},{sun.y:0.00000},{sun.z:0.00000},{RenderSettings.ambientProbe[1, 0]:0.000000}\n"));
                }
                // Runs on that single frame only, using the start view's x and z.
                if (f == shooCowAt) ShooNearestCow(bootstrap, start.x, start.z);  // -windowShooCowAt: scare the nearest cow away
                if (Array.IndexOf(dumpFrames, f.ToString(CultureInfo.InvariantCulture)) >= 0)
                    Torlavex.Vegetation.VegetationOcclusion.RequestDump(Path.Combine("motion", $"hiz-{f:0000}"));
                // Waiting for the end of the frame makes the readback below see this frame fully
                // drawn.
                yield return new WaitForEndOfFrame();
                // Skipped frames still get a timing row but no image; with every = 3, frames 0, 3
                // and 6 are saved.
                if (f % every != 0)
                {
                    report.Append(FormattableString.Invariant($"{f},{Time.realtimeSinceStartupAsDouble - runStart:0.000},{Time.unscaledDeltaTime:0.0000}\n"));
                    yield return null;
                    continue;
                }
                // The world shot at a fixed width needs both -windowMotionWorld and an active
                // FixedCanvas; otherwise the on-screen canvas is read.
                Texture2D shot = worldWidth > 0 && FixedCanvas.Active ? WorldShot(worldWidth) : CanvasShot();
                if (pngMotion) File.WriteAllBytes(Path.Combine(dir, $"frame-{f:0000}.png"), shot.EncodeToPNG());
                else File.WriteAllBytes(Path.Combine(dir, $"frame-{f:0000}.jpg"), shot.EncodeToJPG(92));
                // Each frame's texture is destroyed right after encoding, so long runs do not pile
                // up textures.
                Destroy(shot);
                report.Append(FormattableString.Invariant($"{f},{Time.realtimeSinceStartupAsDouble - runStart:0.000},{Time.unscaledDeltaTime:0.0000}\n"));
                if (trees != null)
                {
                    Camera cam1 = Camera.main;
                    if (cam1 != null) foreach (var (copy, bounds) in treeBounds)
                    {
                        float left1 = 1f, right1 = 0f, bottom1 = 1f, top1 = 0f;
                        bool behind = false;
                        // Bits 0, 1 and 2 of the corner index choose the sign on x, y and z,
                        // covering all eight box corners.
                        for (int corner = 0; corner < 8; corner++)
                        {
                            Vector3 p = cam1.WorldToViewportPoint(bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                            // A corner behind the camera makes the viewport box meaningless, so
                            // the tree is dropped for this frame.
                            if (p.z <= 0f) { behind = true; break; }
                            left1 = Mathf.Min(left1, p.x); right1 = Mathf.Max(right1, p.x);
                            // Flipping y puts 0 at the image top, so the minimum (bottom1) is the
                            // box's upper edge and is written under the top column.
                            bottom1 = Mathf.Min(bottom1, 1f - p.y); top1 = Mathf.Max(top1, 1f - p.y);
                        }
                        // Boxes wholly outside the 0 to 1 viewport are not recorded.
                        if (behind || right1 <= 0f || left1 >= 1f || top1 <= 0f || bottom1 >= 1f) continue;
                        float distance = Vector3.Distance(cam1.transform.position, bounds.center);
                        trees.Append(FormattableString.Invariant($"{f},{copy},{left1:0.00000},{bottom1:0.00000},{right1:0.00000},{top1:0.00000},{distance:0.0}\n"));
                    }
                }
                if (goatReport != null && bootstrap.View != null)
                {
                    Camera cam2 = Camera.main;
                    if (cam2 != null)
                    {
                        (float playerX, float playerZ) = SiteFrame.FromUnity(cam2.transform.position);
                        // The camera's presence cell, or empty when there is no site controller or
                        // no cell.
                        string playerHex = goatEyeControls != null ? goatEyeControls.PresenceCell ?? "" : "";
                        Dictionary<string, JObject> goatStates = bootstrap.View.Goats.ToDictionary(g => g.Id, g => g.State);
                        string presence = (bootstrap.View.World?["presence"] as JObject) is JObject presenceState
                            ? (string)presenceState["cell"] ?? "" : "";
                        double serverNow = bootstrap.ServerNow;
                        // goats more than 30 m from the camera are left out
                        foreach ((string goatId, double sampledX, double sampledZ, float drawnX, float drawnZ, bool moving, bool attention, double cycles) in bootstrap.View.GoatTrace)
                        {
                            // Flat distance in site x,z between the drawn goat and the camera,
                            // ignoring height.
                            float eyeMeters = Mathf.Sqrt((drawnX - playerX) * (drawnX - playerX) + (drawnZ - playerZ) * (drawnZ - playerZ));
                            if (eyeMeters > 30f) continue;
                            goatReport.Append(FormattableString.Invariant($"{f},{Time.realtimeSinceStartupAsDouble - runStart:0.000},{goatId},{sampledX:0.000},{sampledZ:0.000},{drawnX:0.000},{drawnZ:0.000},{(moving ? 1 : 0)},{(attention ? 1 : 0)},{cycles:0.000},{eyeMeters:0.00},{GoatState(goatStates, goatId, "currentIndex")},{playerHex},{presence},{GoatState(goatStates, goatId, "lookedIn")},{GoatLookLeft(goatStates, goatId, serverNow)},{GoatState(goatStates, goatId, "motionStopReason")}\n"));
                        }
                    }
                }
                yield return null;
            }
            // Reports are written only after the last frame, so a run that stops early leaves
            // images but no CSV files.
            File.WriteAllText(Path.Combine(dir, "frames.csv"), report.ToString());
            if (sunReport != null) File.WriteAllText(Path.Combine(dir, "sun.csv"), sunReport.ToString());
            if (goatReport != null) File.WriteAllText(Path.Combine(dir, "goats.csv"), goatReport.ToString());
            if (trees != null) File.WriteAllText(Path.Combine(dir, "trees.csv"), trees.ToString());
            if (lodWalk != null) lodWalk.Save(dir);
            // Returning the capture step to 0 restores real-time stepping before quitting.
            Time.captureDeltaTime = 0f;
            Debug.Log($"Window capture: motion done ({frames} frames, path {motionPath}{(motionPath == "default" ? $" from {viewName}" : $" at {focus.x:0.##},{focus.y:0.##}")}, step {(hz > 0f ? $"1/{hz:0}" : "real time")} s, {RenderState()})");
            // Exit code 0 marks a completed capture, unlike the code 2 of every early stop.
            Application.Quit(0);
        }
    }
}
