/*
 * Drives command-line capture runs from a component that Attach adds to the site bootstrap's
 * object. Each capture coroutine places the camera and renders it by hand for a number of frames
 * so that streaming, temporal history and exposure can settle. It then copies the target
 * RenderTexture into the readback texture and writes PNGs to the output directory. Static helpers
 * build the JSON the measuring tool reads: a camera record with its matrices, ground heights under
 * requested points, per-cascade shadow texel positions, and the subject a shot record is judged
 * against. Every coroutine assumes the camera renders into the given target at the given width and
 * height, because readback copies exactly that rectangle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CommandLine = Torlavex.LaunchArguments;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Play
{
    /// <summary>
    /// Renders frames from named points of view and writes them with a
    /// sidecar describing the camera, so a separate measuring tool can read
    /// both without knowing anything about scenes. Fires when the command line
    /// says -captureViews <directory>; otherwise it does nothing.
    ///
    /// The sidecar records position plus the camera's worldToCameraMatrix and
    /// projectionMatrix, so the measurer can project any world point.
    /// </summary>
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        /// <summary>
        /// Set by Attach straight after AddComponent. The instance coroutines read the site, ground
        /// heights and lighting through it, so it has to be set before any of them runs.
        /// </summary>
        SiteBootstrap bootstrap;
        /// <summary>
        /// True whenever Argument yields a non-null value for -captureViews. The value itself is
        /// the output directory the capture writes into.
        /// </summary>
        public static bool Requested =>
            Argument("-captureViews") != null;

        /// <summary>A potential subject nearer than this is part of the standing
        /// view, not its subject: a view with one this close gives reasons, not
        /// approval.</summary>
        public const float NoSubjectMaxDistance = 5f;
        const double AdoptedChaseStep = 0.2;
        const int AdoptedChaseFrames = 240;
        const float AdoptedChaseNear = 8f;
        const float AdoptedChaseFar = 26f;
        const float AdoptedChasePitch = 45f;
        const float AdoptedChaseFov = 35f;
        const float AdoptedChaseFit = 0.8f;
        const int AdoptedChaseHeadings = 12;
        const float AdoptedChaseField = 20f;

        /// <summary>
        /// Adds the component and hands it the bootstrap in one expression, so the bootstrap field
        /// is set before Unity calls any of the component's own callbacks.
        /// </summary>
        public static void Attach(SiteBootstrap bootstrap) =>
            bootstrap.gameObject.AddComponent<PlayerCapture>().bootstrap = bootstrap;

        /// <summary>Waits for the site, runs the capture the options name (a shot list, styles, phone states, or one
        /// of the scenes below), or else shoots the reference views with views.json beside them; then quits with the
        /// run's exit code.</summary>
        IEnumerator Start()
        {
            string output = ShotRecord.PictureFolder("-captureViews");
            Directory.CreateDirectory(output);
            float deadline = Time.realtimeSinceStartup + 60f;
            while ((bootstrap.View?.World == null || bootstrap.Building || bootstrap.CameraController == null) && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (bootstrap.View?.World == null || bootstrap.CameraController == null)
            {
                Debug.LogError($"Capture: no world at {bootstrap.siteId} within 60 s. {bootstrap.ConnectionError}");
                Application.Quit(1); yield break;
            }
            int code = 0, width = int.Parse(Argument("-captureWidth") ?? "1920"), height = int.Parse(Argument("-captureHeight") ?? "1080");
            var camera = Camera.main;
            var controller = bootstrap.CameraController;
            var view = bootstrap.View;
            var target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            var readback = new Texture2D(width, height, TextureFormat.RGB24, false);
            camera.targetTexture = HdrCapture.For(target);
            camera.aspect = (float)width / height;
            Action<string, bool> write = (name, jpeg) =>
            {
                camera.Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply();
                File.WriteAllBytes(Path.Combine(output, name + (jpeg ? ".jpg" : ".png")), jpeg ? readback.EncodeToJPG(95) : readback.EncodeToPNG());
            };
            Action<string> save = name => write(name, false);
            string dog = Argument("-captureDog");
            if (Argument("-shotList") is string list) yield return RunShotFile(list, camera, output, result => code = result);
            else if (Argument("-capturePhone") is string phones) yield return CapturePhone(phones, Argument("-capturePhoneAt") ?? "none", camera, output, result => code = result);
            else if (Argument("-captureStyles") is string styles) yield return CaptureStyles(styles, camera, output);
            else if (dog == "ambientlife") yield return CaptureAmbientLife(camera, save, hour => bootstrap.Lighting?.SetHour(hour));
            else if (dog == "chickenwalk") yield return CaptureChickenWalk(camera, save);
            else if (dog == "yardchickens") yield return CaptureYardChickens(camera, save);
            else if (Argument("-captureAdoptedChase") is string chase) yield return CaptureAdoptedChase(chase, camera, target, readback, width, height, output);
            else if (Argument("-captureBuildings") is string buildings) yield return CaptureBuildings(buildings, controller, camera, target, readback, width, height, output);
            else if (Argument("-captureCelestial") is string hourText) yield return CaptureCelestial(bootstrap.Lighting, camera, target, readback, width, height, output, hourText);
            else if (Argument("-captureDayCycle") is string cycle) yield return CaptureDayCycle(cycle, controller, camera, target, readback, width, height, output);
            else if (Argument("-captureDeadTrees") is string dead) yield return CaptureDeadTrees(dead, camera, target, readback, width, height, output);
            else if (Argument("-captureFellMapped") is string fell) yield return CaptureFellMapped(fell, camera, target, readback, width, height, output);
            else if (Argument("-captureFenceWear") is string wear) yield return CaptureFenceWear(view, camera, target, readback, width, height, output, wear);
            else if (Argument("-captureGoatJump") is string jump) yield return CaptureGoatJump(view, camera, target, readback, width, height, output, jump);
            else if (Argument("-captureGrowthLooks") is string growth) yield return CaptureGrowthLooks(growth, camera, target, readback, width, height, output);
            else if (Argument("-captureShade") is string at) yield return CaptureShade("shade", at, camera, target, readback, width, height, output);
            else if (Argument("-captureStumpGallery") is string stumps) yield return CaptureStumpGallery(stumps, camera, target, readback, width, height, output);
            else if (CommandLine.Has("-captureGrassPush")) yield return CaptureGrassPush(view, camera, save, name => write(name, true));
            else if (CommandLine.Has("-captureGoatCall")) yield return CaptureGoatCall(view, camera, target, readback, width, height, output);
            else if (CommandLine.Has("-captureGoats")) yield return CaptureGoats(view, camera, target, readback, width, height, output);
            else if (CommandLine.Has("-captureCreatures")) yield return CaptureCreatures(view, camera, target, readback, width, height, output);
            else if (CommandLine.Has("-captureTrunks")) yield return CaptureTrunks(camera, target, readback, width, height, output);
            else if (CommandLine.Has("-captureClouds")) yield return CaptureCloudVariants(controller, camera, target, readback, width, height, output);
            else if (CommandLine.Has("-captureGlobe")) yield return CaptureGlobe(bootstrap.Director, camera, target, readback, width, height, output);
            else if (CommandLine.Has("-captureSitePhotos")) yield return CaptureSitePhotos(camera, target, readback, width, height, output);
            else if (CommandLine.Has("-capturePhotoViews")) yield return CapturePhotoViews(camera, target, readback, width, height, output);
            else if (Argument("-captureTrees") is string treeViews && CommandLine.Has("-captureTreeViews")) foreach (var id in treeViews.Split(',')) yield return LodCheckCapture.TreeViews(bootstrap, id, camera, target, readback, output);
            else if (CommandLine.Has("-captureTrees")) yield return TreeLineupCapture.Run(bootstrap, Argument("-captureTrees"), camera, target, readback, width, height, output);
            else if (CommandLine.Has("-capturePreviews")) yield return PreviewCapture.Run(bootstrap, bootstrap.Controller, Argument("-capturePreviews"), camera, target, readback, width, height, output);
            else if (Argument("-lodCheck") is string lod) yield return LodCheckCapture.Run(bootstrap, lod, camera, target, readback, width, height, output);
            else
            {
                var views = new JArray();
                foreach (var (name, x, z, distance, pitch, yaw) in ReferenceViews.All(Argument("-captureFocus"), Argument("-captureOnly")))
                {
                    controller.Frame(SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + 4f, z), distance, pitch, yaw);
                    yield return SettleView(camera);
                    save(name);
                    views.Add(ViewRecord(name, camera, width, height, bootstrap));
                    Debug.Log($"Captured {name}");
                }
                File.WriteAllText(Path.Combine(output, "views.json"), new JObject { ["views"] = views, ["ground"] = GroundHeights(bootstrap) }.ToString());
            }
            RenderTexture.active = null;
            camera.targetTexture = null;
            camera.ResetAspect();
            Debug.Log($"Capture: done with exit code {code}; the pictures are in {output}.");
            Application.Quit(code);
        }

        /// <summary>How long the download phase may wait for the site's casts to
        /// finish packing.</summary>
        public const float CastPackWaitSeconds = 300f;

        static Keyboard shotKeyboard;

        /// <summary>
        /// Polls view.Goats every 0.25 s of real time for up to 60 s. It stops at the first goat
        /// that is live, active, has no deathAt and has a motion path of more than one point. It
        /// then shoots eight frames 0.25 s apart from beside that goat.
        /// </summary>
        IEnumerator CaptureGoats(WorldView view, Camera camera,
            RenderTexture target, Texture2D readback, int width, int height,
            string output)
        {
            float deadline = Time.realtimeSinceStartup + 60f;
            GameObject goat = null;
            while (goat == null && Time.realtimeSinceStartup < deadline)
            {
                foreach (var goatData in view.Goats)
                {
                    string name = goatData.Item1;
                    GameObject candidate = goatData.Item2;
                    JObject data = goatData.Item3;
                    // Dead, destroyed or hidden goats are skipped. A goat that has no motion
                    // object, or whose path has a single point, is standing still and is not
                    // followed.
                    if (candidate == null || !candidate.activeInHierarchy ||
                        data?["deathAt"] != null) continue;
                    var motion = data?["motion"] as JObject;
                    if (motion == null) continue;
                    if ((motion["path"] as JArray)?.Count > 1)
                    {
                        goat = candidate;
                        UnityEngine.Debug.Log("Capture: following " + name);
                        break;
                    }
                }
                // The wait happens only when no goat qualified on this pass. Once one is found,
                // the while condition ends the poll without a further delay.
                if (goat == null) yield return new WaitForSecondsRealtime(0.25f);
            }
            if (goat == null)
            {
                UnityEngine.Debug.Log("Capture: no moving goat within 60 s.");
                yield break;
            }
            for (int frame = 0; frame < 8; frame++)
            {
                // The camera aims at a point 0.8 m above the goat's origin and sits 6 m to its
                // right (Cross(up, forward) points right in Unity), 1.2 m higher than that point.
                // The framing is recomputed every frame, so it follows the goat as it walks.
                var at = goat.transform.position + Vector3.up * 0.8f;
                var side = Vector3.Cross(Vector3.up, goat.transform.forward).normalized;
                camera.transform.position = at + side * 6f + Vector3.up * 1.2f;
                camera.transform.LookAt(at);
                camera.Render();
                // ReadPixels copies from whichever RenderTexture is active, so the target must be
                // made active between Render and ReadPixels.
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply();
                File.WriteAllBytes(
                    Path.Combine(output, $"goat-{frame}.png"),
                    readback.EncodeToPNG());
                yield return new WaitForSecondsRealtime(0.25f);
            }
            UnityEngine.Debug.Log("Captured goats");
        }

        /// <summary>
        /// Builds the per-view sidecar entry. Both matrices are written row by row, so the measurer
        /// can compute projection * worldToCamera * point to place any world point on the image.
        /// Exposure is written as 0 when the bootstrap has no lighting.
        /// </summary>
        internal static JObject ViewRecord(string name, Camera camera,
            int width, int height, SiteBootstrap bootstrap)
        {
            return new JObject
            {
                ["name"] = name,
                ["width"] = width,
                ["height"] = height,
                ["position"] = new JArray(
                    camera.transform.position.x,
                    camera.transform.position.y,
                    camera.transform.position.z),
                ["worldToCamera"] = Matrix(camera.worldToCameraMatrix),
                ["projection"] = Matrix(camera.projectionMatrix),
                ["exposure"] = bootstrap.Lighting != null
                    ? bootstrap.Lighting.Exposure
                    : 0f
            };
        }

        /// <summary>Why a view's nearest potential subject is nothing, or null
        /// when the view has a subject.
        /// <para>Only a view that <c>-captureNoSubject</c> covers (given bare,
        /// or naming the view) is refused: under 5 metres always, and farther
        /// only when the camera height was lifted.</para></summary>
        public static string NoSubjectReason(string viewName, float distance,
            string[] args, bool liftedCamera = false)
        {
            // live-eye is refused whatever the arguments or the distance, before -captureNoSubject
            // is even looked at.
            if (viewName == "live-eye") return "live-eye stands at the focus";

            if (!NoSubjectTargets(viewName, args, out bool named)) return null;
            // With "-captureNoSubject ridge" and a distance of 3, view ridge gets "view ridge
            // gives -captureNoSubject". With the flag given bare, the same view gets the generic
            // under-5-metre reason. At 5 m or more, only a lifted camera yields a reason.
            if (distance < NoSubjectMaxDistance)
                return named
                    ? $"view {viewName} gives -captureNoSubject"
                    : $"view under {NoSubjectMaxDistance:0} m gives -captureNoSubject";
            return liftedCamera
                ? $"camera height set by -windowCameraY (-captureNoSubject)"
                : null;
        }

        /// <summary>True when the command line gives -captureNoSubject bare, or
        /// with a list of views that names this one.</summary>
        static bool NoSubjectTargets(string viewName, string[] args,
            out bool hasNames)
        {
            hasNames = false;
            if (args == null) return false;
            // Only the first occurrence of the flag counts. The next argument is taken as a view
            // list unless it is missing, blank or starts with '-'.
            int i = Array.IndexOf(args, "-captureNoSubject");
            if (i < 0) return false;
            var value = i + 1 < args.Length ? args[i + 1] : null;
            hasNames = !string.IsNullOrWhiteSpace(value) &&
                !value.StartsWith("-", StringComparison.Ordinal);
            if (!hasNames) return true;             // bare: every view in the batch
            // Names are split on commas, trimmed and compared case-sensitively. "a, b" matches
            // view "b", but "B" does not match it.
            return value.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Any(name => string.Equals(name.Trim(), viewName,
                    StringComparison.Ordinal));
        }

        /// <summary>The subject a report on this view is measured against: the
        /// view's own point when it was placed, or, for a live view, the
        /// -captureFocus mark. Clears the shot record's subject when none
        /// resolves.</summary>
        internal static void ViewSubject(
            (string name, float x, float z, float eye, float subjectX,
                float subjectZ) view,
            HashSet<string> placed, SiteBootstrap bootstrap,
            bool onScreen = false, bool liftedCamera = false)
        {
            // The aim point is taken from the view's own coordinates only when the view is in the
            // placed set. Otherwise, for a live- view, it comes from a -captureFocus value of
            // exactly two invariant-culture numbers "x,z". Any other case leaves no aim and clears
            // the subject.
            var culture = CultureInfo.InvariantCulture;
            Vector2? aim = null;
            if (placed.Contains(view.name))
                aim = new Vector2(view.x, view.z);
            else if (view.name.StartsWith("live-", StringComparison.Ordinal))
            {
                var focus = Argument("-captureFocus");
                var parts = focus?.Split(',');
                if (parts != null && parts.Length == 2 &&
                    float.TryParse(parts[0], NumberStyles.Float, culture, out float rx) &&
                    float.TryParse(parts[1], NumberStyles.Float, culture, out float rz))
                    aim = new Vector2(rx, rz);
            }
            if (aim is not Vector2 mark)
            {
                ShotRecord.ClearSubject();
                return;
            }
            var reason = NoSubjectReason(view.name, view.eye,
                CommandLine.All, liftedCamera);
            // This covers the case where the flag names or covers the view but no reason came
            // back, because the view stands at 5 m or more and the camera was not lifted. The log
            // explains why that view is still judged.
            if (reason == null &&
                NoSubjectTargets(view.name, CommandLine.All, out _) &&
                view.eye >= NoSubjectMaxDistance && !liftedCamera)
                UnityEngine.Debug.Log(
                    $"Shot record: -captureNoSubject does not skip {view.name} " +
                    $"at distance {view.eye.ToString("0.##", culture)} m " +
                    $"(views {NoSubjectMaxDistance.ToString("0", culture)} m or more away are still " +
                    $"judged; give -captureForeground for an intended foreground).");
            // The subject is stored as a single world point on the ground under the aim mark,
            // converted through SiteFrame. view.eye is passed as the distance, with whatever
            // refusal reason was found.
            ShotRecord.SetSubject($"{view.name} at {mark.x.ToString("0.##", culture)},{mark.y.ToString("0.##", culture)}",
                new[] { SiteFrame.ToUnity(mark.x, bootstrap.GroundY(mark.x, mark.y), mark.y) },
                view.eye, reason, onScreen);
        }

        /// <summary>The ground under the points -captureGroundAt names, given
        /// as "x,z;x,z".</summary>
        internal static JArray GroundHeights(SiteBootstrap bootstrap)
        {
            // Each ';'-separated entry must hold two comma-separated invariant-culture numbers.
            // float.Parse throws on anything else. With the flag absent, the empty string splits
            // into nothing and an empty array comes back.
            var heights = new JArray();
            foreach (string entry in
                     (CommandLine.Value("-captureGroundAt") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] xz = entry.Split(',');
                float x = float.Parse(xz[0], System.Globalization.CultureInfo.InvariantCulture);
                float z = float.Parse(xz[1], System.Globalization.CultureInfo.InvariantCulture);
                // Each result entry is [x, z, groundY]; for example "3,4" becomes [3, 4,
                // GroundY(3, 4)].
                heights.Add(new JArray(x, z, bootstrap.GroundY(x, z)));
            }
            return heights;
        }

        static JArray Matrix(Matrix4x4 m)
        {
            var rows = new JArray();
            // m[r, c] indexes row then column, so the JSON holds four rows in mathematical
            // row-major order rather than Unity's column-major storage order.
            for (int r = 0; r < 4; r++)
                rows.Add(new JArray(m[r, 0], m[r, 1], m[r, 2], m[r, 3]));
            return rows;
        }

        /// <summary>The frame should not show the scene still arriving: waits,
        /// up to ten seconds, for the near ground and its covers, then renders
        /// a few more frames so temporal history and exposure settle.</summary>
        internal static IEnumerator SettleView(Camera camera)
        {
            // Each pass queues surroundings and vegetation, renders, then yields. The settled
            // check runs only after the yield, so at least one frame always passes even when
            // everything was already ready.
            float until = Time.realtimeSinceStartup + 10f;
            do
            {
                Surroundings.QueueAll();
                Torlavex.Vegetation.VegetationRenderer.QueueAll();
                camera.Render();
                yield return null;
                if (NearGround.Settled && WorldView.CoversWaiting() <= 0) break;
            } while (Time.realtimeSinceStartup < until);
            int stillWaiting = WorldView.CoversWaiting();
            // Running out the ten seconds is not an error. The capture goes on and only logs how
            // many ground covers were still waiting.
            if (stillWaiting > 0 || !NearGround.Settled)
                UnityEngine.Debug.Log(
                    $"PlayerCapture: the view settled for 10 s and went on with {stillWaiting} ground covers " +
                    $"waiting (near ground settled: {NearGround.Settled})");
            // History is reset after the ground arrives, so the settle frames that follow build
            // temporal history only from the finished scene.
            ResetTemporalHistory(camera);
            for (int settle = 0; settle < SettleFrames; settle++)
            {
                Surroundings.QueueAll();
                Torlavex.Vegetation.VegetationRenderer.QueueAll();
                camera.Render();
                yield return null;
            }
            yield return ExposureSettle.Until(camera);
        }

        /// <summary>
        /// Read from -captureSettle. Only a positive integer is used; "0", "-3", a non-number or an
        /// absent flag all give 16.
        /// </summary>
        static int SettleFrames
        {
            get
            {
                string v = Argument("-captureSettle");
                return int.TryParse(v, out int n) && n > 0 ? n : 16;
            }
        }

        static void ResetTemporalHistory(Camera camera)
        {
            // resetHistory asks URP to drop the camera's accumulated temporal data on its next
            // render. A null camera is ignored.
            if (camera != null)
                camera.GetUniversalAdditionalCameraData().resetHistory = true;
        }

        IEnumerator CaptureCelestial(SiteLighting lighting, Camera camera,
            RenderTexture target, Texture2D readback,
            int width, int height, string output, string hourText)
        {
            // look at the moon when it is the main celestial body, the sun
            // otherwise: along the body's own azimuth, pitched by its
            // elevation held between 12 and 70 degrees
            var state = lighting.State;
            // When the moon is not the main body, the sun's direction is used. A body straight
            // overhead has no horizontal part, so the azimuth falls back to world forward.
            var body = state.MoonIsMain ? lighting.MoonInSky : state.toSun;
            var azimuth = new Vector3(body.x, 0f, body.z);
            azimuth = azimuth.sqrMagnitude > 1e-6f
                ? azimuth.normalized : Vector3.forward;
            // The elevation in degrees is asin of the body's vertical component. A sun at 5
            // degrees is framed at 12, and one at 80 is framed at 70. The negative angle about the
            // horizontal right axis tilts the view upward.
            float deg = Mathf.Asin(Mathf.Clamp(body.y, -1f, 1f)) * Mathf.Rad2Deg;
            var look = Quaternion.AngleAxis(
                -Mathf.Clamp(deg, 12f, 70f),
                Vector3.Cross(Vector3.up, azimuth)) * azimuth;
            // The camera stands 40 m above the ground at the site origin, so nearby terrain rarely
            // blocks the sky.
            var position = new Vector3(0f, bootstrap.GroundY(0f, 0f) + 40f, 0f);
            // Nine renders in all. The loop yields after the first eight only, so the ninth render
            // is the one read back, with no frame in between.
            for (int settle = 0; settle <= 8; settle++)
            {
                camera.transform.SetPositionAndRotation(
                    position, Quaternion.LookRotation(look, Vector3.up));
                Surroundings.QueueAll();
                Torlavex.Vegetation.VegetationRenderer.QueueAll();
                camera.Render();
                if (settle < 8) yield return null;
            }
            RenderTexture.active = target;
            readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            readback.Apply();
            File.WriteAllBytes(Path.Combine(output, "celestial-h" + hourText + ".png"),
                readback.EncodeToPNG());
        }

        IEnumerator CapturePhotoViews(Camera camera, RenderTexture target,
            Texture2D readback, int width, int height, string output)
        {
            // Photo views are shot only for the site whose id matches. Every other site returns
            // without rendering.
            if (bootstrap.Site.siteId != "pacific-flight") yield break;
            foreach (var view in PhotoViews)
            {
                // The eye and subject heights are both added to the ground under their own points,
                // so views stay correct on sloping ground.
                camera.transform.position = SiteFrame.ToUnity(view.x,
                    bootstrap.GroundY(view.x, view.z) + view.eye, view.z);
                camera.transform.LookAt(SiteFrame.ToUnity(view.subjectX,
                    bootstrap.GroundY(view.subjectX, view.subjectZ) + view.subjectEye,
                    view.subjectZ));
                ResetTemporalHistory(camera);
                for (int settle = 0; settle < 6; settle++)
                {
                    Surroundings.QueueAll();
                    camera.Render();
                    yield return null;
                }
                // After six settle frames, one more render runs immediately before readback, so
                // the image matches the current camera state.
                camera.Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply();
                File.WriteAllBytes(Path.Combine(output, view.name + ".png"),
                    readback.EncodeToPNG());
            }
            UnityEngine.Debug.Log($"Captured {PhotoViews.Length} photo views");
        }

        /// <summary>
        /// Even-odd ray casting in the site's x/z plane. A ray running in +x from the point flips
        /// inside at each footprint edge it crosses, and an odd count means inside. Horizontal
        /// edges fail the z test, so the division never sees a zero denominator. An empty footprint
        /// is never inside.
        /// </summary>
        bool InsideAnyStructure(Vector3 position)
        {
            var xz = SiteFrame.FromUnity(position);
            foreach (var s in bootstrap.Site.infrastructure ?? new List<SiteData.Structure>())
            {
                var f = s.footprint;
                bool inside = false;
                for (int a = 0, b = f.Count - 1; a < f.Count; b = a++)
                    if ((f[a].z > xz.z) != (f[b].z > xz.z) &&
                        xz.x < (f[b].x - f[a].x) * (xz.z - f[a].z) / (f[b].z - f[a].z) + f[a].x)
                        inside = !inside;
                if (inside) return true;
            }
            return false;
        }

        IEnumerator CaptureDayCycle(string viewName,
            SiteCameraController controller, Camera camera,
            RenderTexture target, Texture2D readback,
            int width, int height, string output)
        {
            // List.Find returns the default view when nothing matches, and its null name is what
            // the check below detects.
            (string name, float x, float z, float distance, float pitch, float yaw) view = ReferenceViews.All(Argument("-captureFocus"))
                .Find(v => v.Item1 == viewName);
            if (view.name == null)
            {
                UnityEngine.Debug.Log($"Capture: no view named {viewName}.");
                yield break;
            }
            var lighting = bootstrap.Lighting;
            // The view is framed from a point 4 m above the ground under its coordinates, with the
            // view's own yaw, pitch and height.
            controller.Frame(SiteFrame.ToUnity(
                view.x, bootstrap.GroundY(view.x, view.z) + 4f, view.z),
                view.distance, view.pitch, view.yaw);
            // the cycle drives the clock itself
            lighting.advanceTime = false;
            Color32[] previous = null;
            // mean and 99th percentile luma change per frame: a speckle of
            // blowing pixels shows as a large p99 with a small mean, and a
            // flicker every frame shows with both
            var changes = new List<(double mean, double p99)>();
            // per pixel: the last direction it changed in, up (+1) or down (-1),
            // and a count of how often that reversed. A flicker toggles around
            // its own threshold nearly every frame
            int[] lastSign = null;
            int[] reversals = null;
            // Without a valid -captureDayCycleHour the cycle starts at 15. The frame count needs
            // an integer above 1; otherwise it is 60.
            float startHour = float.TryParse(Argument("-captureDayCycleHour"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                ? parsed : 15f;
            int frames = int.TryParse(Argument("-captureDayCycleFrames"), out int n) && n > 1
                ? n : 60;
            // Saving every frame depends only on the flag being present. "-captureDayCycleFrames
            // 1" keeps 60 frames but still saves them all.
            bool saveAll = Argument("-captureDayCycleFrames") != null;
            var grid = new JArray();           // shadow grid per frame
            // A positive -captureDayCycleRung is handed to AutoQuality before any frame renders.
            if (int.TryParse(Argument("-captureDayCycleRung"), out int rung) && rung > 0)
                AutoQuality.ApplyRungsForCapture(rung);
            // Time.captureFramerate of 60 makes each frame advance exactly 1/60 s of game time,
            // matching the i / 60 used for the hour. The previous rate is put back after the loop.
            int savedCaptureRate = Time.captureFramerate;
            Time.captureFramerate = 60;
            lighting.hour = startHour;
            lighting.Apply();
            for (int i = 0; i < 30; i++) { yield return null; camera.Render(); }  // settle the light, held still
            for (int i = 0; i < frames; i++)
            {
                // -captureDayCycleRate speeds the clock; 1 keeps its own rate
                float rate = float.TryParse(
                    Argument("-captureDayCycleRate"),
                    NumberStyles.Float, CultureInfo.InvariantCulture,
                    out float parsedRate) ? parsedRate : 1f;
                // With a start of 15, hoursPerSecond of 0.01 and a rate of 1, frame 30 sits at
                // hour 15.005. A rate of 10 puts it at 15.05.
                lighting.hour = startHour + i / 60f * lighting.hoursPerSecond * rate;
                lighting.Apply();
                yield return null;
                camera.Render();
                // The shadow grid is sampled right after this frame's render, so its cascade
                // matrices belong to the image read back just below.
                grid.Add(ShadowGrid(lighting, camera));
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply();
                var now = readback.GetPixels32();
                if (previous != null)
                {
                    var luma = new int[now.Length];
                    long sum = 0;
                    lastSign ??= new int[now.Length];
                    reversals ??= new int[now.Length];
                    for (int p = 0; p < now.Length; p++)
                    {
                        // The brightness weights green twice, giving a range of 0 to 1020. Changes
                        // of 8 or less count as no direction. A pixel stepping +12, -10, +15 has
                        // two reversals.
                        int bright = now[p].r + now[p].g * 2 + now[p].b;
                        int was = previous[p].r + previous[p].g * 2 + previous[p].b;
                        int sign = bright - was > 8 ? 1 : bright - was < -8 ? -1 : 0;
                        if (sign != 0)
                        {
                            if (lastSign[p] != 0 && sign != lastSign[p]) reversals[p]++;
                            lastSign[p] = sign;
                        }
                        // The per-pixel change is the largest single-channel difference. Its mean
                        // and its 99th percentile are kept per frame.
                        luma[p] = Mathf.Max(Mathf.Abs(now[p].r - previous[p].r),
                            Mathf.Max(Mathf.Abs(now[p].g - previous[p].g),
                                Mathf.Abs(now[p].b - previous[p].b)));
                        sum += luma[p];
                    }
                    // After sorting, the p99 is the value at index (int)(count * 0.99). For 1920
                    // by 1080 that is 2052864 of 2073600.
                    Array.Sort(luma);
                    changes.Add((mean: (double)sum / now.Length,
                        p99: luma[(int)(luma.Length * 0.99)]));
                }
                // The first frame has no predecessor, so changes holds frames - 1 entries. Because
                // frames is at least 2, the Max and Average in the final log always have data.
                previous = now;
                // every tenth frame and frame 59; every frame when
                // -captureDayCycleFrames is given
                if (saveAll || (i % 10) == 0 || i == 59)
                    File.WriteAllBytes(Path.Combine(output, $"cycle-{i:00}.png"),
                        readback.EncodeToPNG());
            }
            Time.captureFramerate = savedCaptureRate;
            var result = new JArray();
            foreach (var change in changes)
                result.Add(new JObject { ["mean"] = System.Math.Round(change.mean, 3),
                    ["p99"] = change.p99 });
            // pixels whose brightness reversed at least three times through
            // the cycle
            int reversalPixels = reversals?.Count(count => count >= 3) ?? 0;
            File.WriteAllText(Path.Combine(output, "dayCycle.json"),
                new JObject { ["frames"] = result, ["flickeringPixels"] = reversalPixels,
                    ["shadowGrid"] = grid }.ToString());
            if (reversals != null)
            {
                // the same set as an image, for looking rather than counting
                var image = new Texture2D(width, height, TextureFormat.RGB24, false);
                var pixels = new Color32[reversals.Length];
                for (int p = 0; p < pixels.Length; p++)
                {
                    // Each reversal adds 60 to the grey level: one reversal is 60, four are 240,
                    // and five or more saturate at 255.
                    byte v = (byte)Mathf.Min(255, reversals[p] * 60);
                    pixels[p] = new Color32(v, v, v, 255);
                }
                // The pixels go in the readback's row order, so this image lines up one-to-one
                // with the cycle frames.
                image.SetPixels32(pixels);
                image.Apply();
                File.WriteAllBytes(Path.Combine(output, "cycle-flicker.png"),
                    image.EncodeToPNG());
            }
            UnityEngine.Debug.Log(
                $"Captured day cycle: worst p99 change {changes.Max(c => c.p99)}, mean {changes.Average(c => c.mean):0.000}, flickering pixels {reversalPixels}");
        }

        /// <summary>Where each shadow cascade sits, measured rather than
        /// trusted: the light's own matrices and the shadowmap size say which
        /// texel of which map a world point lands in, for the origin and for
        /// the controller's focus target.</summary>
        static JObject ShadowGrid(SiteLighting lighting, Camera camera)
        {
            // The cascade matrices and the shadowmap size are read from global shader state. The
            // result is therefore only meaningful right after a render that set them.
            var worldToShadow = Shader.GetGlobalMatrixArray(WorldToShadowId);
            var size = Shader.GetGlobalVector(ShadowmapSizeId);
            var cascades = new JArray();
            int count =
                (GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset)?
                    .shadowCascadeCount ?? 1;
            // Without the global matrix array, an empty cascade list is returned and the focus
            // entry is left out.
            if (worldToShadow == null) return new JObject { ["cascades"] = cascades };
            // The focus is the controller's target when the camera has one, and the camera
            // position otherwise.
            var focusTarget = camera.TryGetComponent(out SiteCameraController controller)
                ? controller.Target : camera.transform.position;
            // The count is limited by both the pipeline's cascade setting and the matrices
            // actually present, so neither array is overrun.
            for (int c = 0; c < Mathf.Min(count, worldToShadow.Length); c++)
            {
                var matrix = worldToShadow[c];
                JArray Texel(Vector3 point)
                {
                    // The shadow matrix maps a world point to shadowmap UV. Multiplying by size.z
                    // and size.w turns that into texel coordinates, rounded to four places.
                    var shadow = matrix.MultiplyPoint3x4(point);
                    return new JArray(System.Math.Round(shadow.x * size.z, 4),
                        System.Math.Round(shadow.y * size.w, 4));
                }
                var axisX = new Vector3(matrix.m00, matrix.m01, matrix.m02);
                // The length of the matrix's first row is UV per metre, and times size.z it is
                // texels per metre. With 0.001 and 2048 this gives 2.048, and texelMeters becomes
                // 1 / 2.048 = 0.48828.
                float texel = axisX.magnitude * size.z;    // one texel, metres
                // The recorded shift is used only when lighting has one for this cascade;
                // otherwise zero is written.
                var shift = c < lighting.ShadowGrid.Shift.Length
                    ? lighting.ShadowGrid.Shift[c] : Vector2.zero;
                cascades.Add(new JObject
                {
                    ["texelMeters"] = System.Math.Round(1f / Mathf.Max(texel, 1e-6f), 5),
                    ["origin"] = Texel(Vector3.zero),
                    ["focus"] = Texel(focusTarget),
                    // the cascade's snap shift as the lighting recorded it
                    ["shift"] = new JArray(System.Math.Round(shift.x, 4),
                        System.Math.Round(shift.y, 4))
                });
            }
            return new JObject { ["cascades"] = cascades,
                ["focus"] = new JArray(focusTarget.x, focusTarget.y, focusTarget.z) };
        }

        IEnumerator CaptureCloudVariants(SiteCameraController controller,
            Camera camera, RenderTexture target, Texture2D readback,
            int width, int height, string output)
        {
            // The volume manager singleton is read for its side effect only, and the value is
            // discarded.
            _ = VolumeManager.instance;
            var site = UnityEngine.Object.FindAnyObjectByType<Volume>();
            // The clouds override is looked up on the first Volume found. Without one, the run
            // logs and does nothing.
            VolumetricClouds clouds = site != null &&
                site.sharedProfile.TryGet(out VolumetricClouds c) ? c : null;
            if (clouds == null)
            {
                UnityEngine.Debug.Log("Capture: no volumetric clouds in the site volume.");
                yield break;
            }
            var variants = new[]
            {
                // (density, shape factor, shape scale, erosion factor,
                //  bottom altitude, altitude range)
                (0.40f, 0.92f, 5f, 0.80f, 800f, 1500f),
                (0.40f, 0.90f, 4f, 0.85f, 900f, 2200f),
                (0.50f, 0.93f, 6f, 0.90f, 700f, 2500f),
                (0.35f, 0.88f, 3.5f, 0.85f, 1000f, 3000f),
                (0.45f, 0.95f, 7f, 0.80f, 800f, 2000f),
                (0.30f, 0.90f, 4.5f, 0.75f, 600f, 1800f),
            };
            (string name, float x, float z, float distance, float pitch, float yaw) view = ReferenceViews.Site.First(v => v.Item1 == "horizon");
            for (int i = 0; i < variants.Length; i++)
            {
                var v = variants[i];
                // Each preset is written straight into the shared profile's parameters. The bottom
                // altitude is raised by the lighting's cloud offset: 800 plus an offset of 150
                // gives 950, or 800 when there is no lighting.
                clouds.densityMultiplier.value = v.Item1;
                clouds.shapeFactor.value = v.Item2;
                clouds.shapeScale.value = v.Item3;
                clouds.erosionFactor.value = v.Item4;
                clouds.bottomAltitude.value = v.Item5 + (bootstrap.Lighting?.CloudAltitudeOffset ?? 0f);
                clouds.altitudeRange.value = v.Item6;
                // Every preset is framed from the horizon view with the same fixed pitch of -0.08
                // rather than the view's own, so the images differ only in the clouds.
                controller.Frame(
                    SiteFrame.ToUnity(view.x, bootstrap.GroundY(view.x, view.z) + 4f, view.z),
                    view.distance, -0.08f, view.yaw);
                ResetTemporalHistory(camera);
                // Twenty-four frames let the volumetric clouds' temporal accumulation settle after
                // the history reset, before the final render that is read back.
                for (int settle = 0; settle < 24; settle++) { camera.Render(); yield return null; }
                camera.Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply();
                File.WriteAllBytes(Path.Combine(output, $"clouds-{i}.png"),
                    readback.EncodeToPNG());
            }
            UnityEngine.Debug.Log("Captured cloud variants");
        }
    }
}
