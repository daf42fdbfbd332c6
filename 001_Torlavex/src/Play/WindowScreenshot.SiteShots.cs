/*
 * Part of a MonoBehaviour that drives the play window's captures and checks. The shot capture
 * loads the island's shot set, photographs the dev panel once, and hides every UI document. It
 * then pins the hour, frames each chosen shot, saves one PNG per shot and one JSON list, and quits
 * with code 0, or 2 on missing input. The travel-memory coroutine forces collections after a wait
 * and logs heap, asset and component counts. The UI helpers check clicks, overlay-stack membership
 * and toast label fit. The loudness helpers turn an interleaved sample mix into per-window dBFS
 * values and report them as JSON.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play {
    public sealed partial class WindowScreenshot : MonoBehaviour {
        /// <summary>
        /// Everything the render is made on that is not in the picture: exposure, grade,
        /// night, the sun, sky light, where the shaded side faces, fog, skybox, camera HDR,
        /// clear flags and post-processing.
        /// </summary>
        static string RenderState() {
            // RenderSettings.sun can be null; the light part of the report then reads "none".
            Light sun = RenderSettings.sun;
            Color[] sky = new Color[1];
            // Evaluating the ambient spherical-harmonics probe in the single direction Vector3.up
            // fills the one-slot array with the sky light arriving from straight above.
            RenderSettings.ambientProbe.Evaluate(new[] { Vector3.up }, sky);
            Camera camera = Camera.main;
            // The URP camera data is only looked up when a main camera exists; without one,
            // post-processing is reported as false.
            UniversalAdditionalCameraData additional = camera != null
                ? CameraExtensions.GetUniversalAdditionalCameraData(camera)
                : null;
            // Each setting is written as a name and its value, all on one comma-separated line;
            // with no main camera, the HDR part reads false and the clear-flags part reads "-".
            return $"exposure {Shader.GetGlobalFloat("_TorlavexExposure"):0.000}, grade {Shader.GetGlobalFloat("_TorlavexGrade"):0}, "
                 + $"night {Shader.GetGlobalFloat("_TorlavexNight"):0.00}, light {(sun != null ? $"{sun.name} {sun.intensity:0.000} {sun.color} enabled {sun.isActiveAndEnabled}" : "none")}, "
                 + $"sky light up {sky[0]}, shade side: {World.SiteLighting.ShadeSideReport}, fog {RenderSettings.fog}, skybox {(RenderSettings.skybox != null ? RenderSettings.skybox.shader.name : "none")}, "
                 + $"camera hdr {camera != null && camera.allowHDR}, clear {(camera != null ? camera.clearFlags.ToString() : "-")}, post {additional != null && additional.renderPostProcessing}";
        }

        /// <summary>
        /// The value of one launch argument: absent when missing or last.
        /// </summary>
        static string Argument(string name) {
            // The launch arguments are searched as one flat array, with a flag's value being the
            // element right after it.
            string[] all = LaunchArguments.All;
            // IndexOf finds only the first occurrence, so a repeated flag uses its first value.
            int at = Array.IndexOf(all, name);
            // For example, with arguments [-a, x, -windowHours], at is 2 and at + 1 is 3, which is
            // not below the length of 3, so the result is null. A flag followed by another flag
            // returns that next flag as its value.
            return at < 0 || at + 1 >= all.Length ? null : all[at + 1];
        }

        /// <summary>
        /// After a capture's travel, a settle time (15 seconds unless given) so the travel's
        /// garbage settles, then into the log: the live managed heap, the memory summary,
        /// and the counts of meshes, textures, materials, game objects and components.
        /// </summary>
        static IEnumerator TravelMemory(int leg, string site, string folder) {
            // An absent argument is null, which fails TryParse, so the settle time falls back to
            // 15 seconds; the invariant culture makes "2.5" parse the same on every locale.
            float settle = float.TryParse(Argument("-windowTravelSettle"),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float given)
                ? given : 15f;
            // The wait is in real time, so it holds regardless of Time.timeScale or a fixed
            // capture frame rate.
            yield return new WaitForSecondsRealtime(settle);
            // The first collection finds the garbage. Waiting for finalizers lets objects with
            // finalizers release what they hold, and the second collection then reclaims that too.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            // GetTotalMemory(true) collects once more before reading. The byte count is shifted
            // right by StepsBefore, and the log labels the result in MB.
            long live = GC.GetTotalMemory(true) >> StepsBefore;
            Debug.Log($"Window capture: after travel {leg} to {site}: live managed heap {live} MB; {PerfLog.MemorySummary()}");
            // The detailed memory report is written only when requested, labelled by leg and site,
            // into the capture folder.
            if (MemoryReport.Requested) MemoryReport.Log($"travel{leg}-{site}", folder);
            // What the Torlavex scripts still hold after the settle, by class: a count that
            // grows leg by leg is the undestroyed part.
            var counts = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(c => c != null && (c.GetType().Namespace?.StartsWith("Torlavex") ?? false))
                .GroupBy(c => c.GetType().Name)
                .Select(g => (name: g.Key, count: g.Count()))
                .OrderByDescending(g => g.count).ThenBy(g => g.name);
            // Resources.FindObjectsOfTypeAll also counts assets and inactive or hidden objects,
            // not only those in the loaded scene.
            Debug.Log($"Window capture: after travel {leg}: {Resources.FindObjectsOfTypeAll<Mesh>().Length} meshes, {Resources.FindObjectsOfTypeAll<Texture>().Length} textures, "
                      + $"{Resources.FindObjectsOfTypeAll<Material>().Length} materials, {Resources.FindObjectsOfTypeAll<GameObject>().Length} game objects; components: "
                      + string.Join(", ", counts.Select(g => $"{g.name} {g.count}")));
            // The census counts and paths are logged only when LeakCensus is on.
            if (LeakCensus.On) Debug.Log($"Window capture: after travel {leg}: live objects {LeakCensus.Counts()}");
            // Where each of the site's structures is held, not just how many objects there are.
            if (LeakCensus.On) {
                // The name site2 avoids the site parameter. With no SiteBootstrap in the scene,
                // the path logging is skipped.
                SiteBootstrap site2 = UnityEngine.Object.FindAnyObjectByType<SiteBootstrap>();
                if (site2 != null) {
                    // The Overlay entry is null when the bootstrap has no controller; the value
                    // goes to Paths as it is.
                    foreach (var (label, value) in new (string label, object value)[] {
                        ("WorldSession", site2.Session), ("WorldView", site2.View), ("WorldOverlay", site2.Controller?.Overlay),
                        ("GroundBuilder", site2.Ground), ("SiteData", site2.Site) }) {
                        // Each structure gets its own log line, so the lines can be compared leg
                        // by leg.
                        Debug.Log($"Window capture: after travel {leg}: {LeakCensus.Paths(label, value, 20_000_000)}");
                    }
                }
            }
        }

        /// <summary>
        /// Which is either "all" or a comma-separated list of shot ids. The coroutine always ends
        /// by quitting the application.
        /// </summary>
        IEnumerator ShotsCapture(string folder, string which) {
            string output = System.IO.Path.Combine(folder, "shots");
            // CreateDirectory does nothing when the folder already exists, so a rerun writes over
            // the earlier shots.
            System.IO.Directory.CreateDirectory(output);
            SiteBootstrap bootstrap = GetComponent<SiteBootstrap>();
            // The island's shots: a shot is where one place's reference photo was taken
            // from, so the set is the island's.
            CameraControl.SiteShots shots = CameraControl.SiteShots.Load(bootstrap != null && bootstrap.Site != null ? bootstrap.Site.siteId : null);
            // Load receives a null id when there is no site, so every missing input ends up here,
            // in one message.
            if (bootstrap == null || bootstrap.CameraController == null || shots == null) {
                Debug.LogError("Shots capture: no site, camera controller or shots file (site "
                    + (bootstrap?.Site?.siteId ?? "none") + "; StreamingAssets/Torlavex/SiteShots/SITE.json).");
                // Quit does not stop the running coroutine inside the editor, so yield break is
                // needed to end it.
                Application.Quit(2); yield break;
            }
            // For example, "a, b" becomes the set {a, b} after trimming; a null set stands for
            // every shot.
            var wanted = which == "all" ? null : which.Split(',').Select(id => id.Trim()).ToHashSet();
            // The chosen shots keep the order of the shots file, not the order of the argument.
            // Repeated ids select a shot only once.
            var chosen = shots.shots.Where(shot => wanted == null || wanted.Contains(shot.id)).ToList();
            // Unknown ids are dropped silently as long as at least one id matches; only a list
            // with no match at all is an error.
            if (chosen.Count == 0) {
                Debug.LogError("Shots capture: no shot named " + which + ". The shots: " + string.Join(", ", shots.shots.Select(shot => shot.id)) + ".");
                Application.Quit(2); yield break;
            }
            // The panel itself, once: how a framed shot lands on it.
            var hud = bootstrap.Interface;
            // The panel picture uses the first chosen shot. Without a HUD, the panel picture is
            // skipped.
            if (hud != null) {
                hud.DevPanelOpen = true;
                hud.ShotsPanelOpen = true;
                hud.ShowShot(chosen[0]);
                // Thirty frames and then four real seconds give the panels time to lay out and
                // render before the grab.
                for (int frame = 0; frame < 30; frame++) yield return null;
                yield return new WaitForSecondsRealtime(4);
                // The grab waits for the end of the frame, so CanvasShot reads a finished frame.
                yield return new WaitForEndOfFrame();
                Texture2D panel = CanvasShot();
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(output, "dev-panel.png"), panel.EncodeToPNG());
                // The texture is destroyed right after encoding; the managed collector does not
                // free a Texture2D on its own.
                Destroy(panel);
                // The panels close in the reverse of the order they opened.
                hud.ShotsPanelOpen = false;
                hud.DevPanelOpen = false;
            }
            // The interface off, so every shot is the land alone.
            foreach (UIDocument document in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                if (document.rootVisualElement != null) document.rootVisualElement.style.display = DisplayStyle.None;

            // The same hour for every shot, so two renders line up: the first of
            // -windowHours, noon by default.
            World.SiteLighting lighting = bootstrap.Lighting;
            // Without a lighting component, the shots are taken at whatever hour the scene
            // currently has.
            if (lighting != null) {
                // Stopping the clock keeps the hour from drifting between shots.
                lighting.advanceTime = false;
                string raw = Argument("-windowHours") ?? "12";
                // For example, "-windowHours 6.5,18" gives 6.5; an unparsable first value falls
                // back to 12.
                lighting.hour = float.TryParse(raw.Split(',')[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float one) ? one : 12f;
                // Apply pushes the new hour into the scene lighting before the first shot.
                lighting.Apply();
            }

            var view = CameraControl.ShotView.For(bootstrap.CameraController);
            Camera camera = bootstrap.CameraController.GetComponent<Camera>();
            // The JSON list is built by hand. A comma follows each entry except the last, through
            // the i + 1 < Count test.
            var json = new StringBuilder("[\n");
            for (int i = 0; i < chosen.Count; i++) {
                CameraControl.SiteShots.Shot shot = chosen[i];
                // Show places the camera for the shot relative to the bootstrap's ground height.
                view.Show(shot, bootstrap.GroundY);
                // Sixty frames and then four real seconds let the view settle before each grab.
                for (int frame = 0; frame < 60; frame++) yield return null;   // the quality settings and the streamed ground settle
                yield return new WaitForSecondsRealtime(4);
                yield return new WaitForEndOfFrame();
                // The pixel size stored in the JSON is that of the grabbed texture, so it matches
                // the saved PNG.
                Texture2D pixels = CanvasShot();
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(output, shot.id + ".png"), pixels.EncodeToPNG());
                // FOV and aspect per shot, so the comparison can recompute either side.
                json.Append(FormattableString.Invariant($"  {{\"id\": \"{shot.id}\", \"videoSeconds\": {shot.videoSeconds:0.00}, \"width\": {pixels.width}, \"height\": {pixels.height}, \"verticalFovDegrees\": {camera.fieldOfView:0.000}, \"horizontalFovDegrees\": {shot.horizontalFovDegrees:0.000}, \"aspect\": {camera.aspect:0.0000}}}{(i + 1 < chosen.Count ? "," : "")}\n"));
                Debug.Log($"Shots capture: {shot.id} ({shot.label}) saved, {pixels.width}x{pixels.height}.");
                Destroy(pixels);
            }
            // Leave is called once, after the last shot.
            view.Leave();
            // shots.json is written only after every shot is done, so a run that quits early
            // leaves PNGs but no list.
            System.IO.File.WriteAllText(System.IO.Path.Combine(output, "shots.json"), json.Append("]\n").ToString());
            // Exit code 0 marks a completed run; the error paths above use 2.
            Application.Quit(0);
        }

        /// <summary>
        /// One real pointer down-and-up over the clip's button, checked to pick that button
        /// and nothing else — what a press of the mouse does.
        /// </summary>
        static IEnumerator ClickSound(UI.Hud hud, string clip, Action<bool, string> check) {
            // The sound list is refreshed first, so the clip's button exists before the lookup.
            hud.RefreshSoundsNow();
            Button button = hud.SoundButton(clip);
            // A clip without a button counts as a failed check, and the click is not attempted.
            if (button == null) { check(false, clip + " has a button"); yield break; }
            // The list scrolls the button into view and waits, as a reader's would before
            // hearing it: the checked spot is the one that plays.
            button.GetFirstAncestorOfType<ScrollView>()?.ScrollTo(button);
            // Two frames let the scroll offset and the layout apply before the button's world
            // bounds are used.
            yield return null;
            yield return null;
            // Click sends a real pointer down and up at the button and returns the element the
            // pick landed on.
            VisualElement at = InterfaceClick.Click(button, EventModifiers.None, 1);
            // The check passes only on the button itself; a child, a neighbour or an overlay on
            // top fails it. The message carries the button's size in points.
            check(at == button, $"the pointer over {clip}'s button picks it ({button.worldBound.width:0} × {button.worldBound.height:0} points)");
            // One more frame lets the click's handlers run before the next check.
            yield return null;
        }

        /// <summary>
        /// One frame of the window, written to the output folder as name.png.
        /// </summary>
        static IEnumerator Shot(string output, string name) {
            // The grab waits for the end of the frame, so the rendered frame is complete.
            yield return new WaitForEndOfFrame();
            Texture2D pixels = CanvasShot();
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(output, name + ".png"), pixels.EncodeToPNG());
            Destroy(pixels);
        }

        /// <summary>
        /// Where a clicked element sits: the overlay-stack entry it belongs to, or null.
        /// The proof that a click order brought an overlay to the front is on the stack,
        /// not in a picture of it.
        /// </summary>
        static UI.OverlayStack.Entry StackEntryOf(UI.Hud hud, VisualElement element) {
            // StackForTest can be null, and then no entry is found.
            var entries = hud.StackForTest?.Entries;
            if (entries == null) return null;
            // The walk goes from the element up to the root, and the first ancestor that is an
            // entry's element wins, so a nested overlay resolves to the innermost entry. The cost
            // is depth times the number of entries.
            for (var node = element; node != null; node = node.parent)
                foreach (UI.OverlayStack.Entry entry in entries)
                    if (entry.Element == node) return entry;
            return null;
        }

        /// <summary>
        /// Where something sits, from the element up: its id or classes, else the type.
        /// Clicks are found by what the control means, not by where it happens to live.
        /// </summary>
        static string ElementPath(VisualElement element) {
            var parts = new System.Collections.Generic.List<string>();
            // At most four levels are kept, the element first, for example "#play < .toolbar <
            // VisualElement".
            for (var node = element; node != null && parts.Count < 4; node = node.parent) {
                string classes = string.Join(" ", node.GetClasses().Select(c => "." + c));
                // A name is preferred, then the classes joined with dots, then the type name for
                // elements that have neither.
                parts.Add(!string.IsNullOrEmpty(node.name) ? "#" + node.name : classes.Length > 0 ? classes : node.GetType().Name);
            }
            return string.Join(" < ", parts);
        }

        /// <summary>
        /// Whether a toast's label is narrower than its widest word, with the measures behind it.
        /// </summary>
        static (bool clipped, string message) ToastFit(UI.ActionToast toast) {
            // Q<Label> takes the first label under the toast's element.
            Label label = toast.Element.Q<Label>();
            string text = label?.text ?? "";
            // A toast without a label counts as not clipped.
            if (label == null) return (false, "no label");
            // The widest word, measured alone the way any single-word label is.
            float widestWord = text.Split(' ').Where(w => w.Length > 0)
                .Select(w => label.MeasureTextSize(w, 10000f, VisualElement.MeasureMode.AtMost, 0f, VisualElement.MeasureMode.Undefined).x)
                .DefaultIfEmpty(0f).Max();
            Rect box = label.layout;
            // The label is clipped when the box the shrink left it is narrower than its widest word.
            bool clipped = box.width + 0.5f < widestWord;
            // Invariant formatting keeps the decimal point fixed in the log whatever the locale.
            return (clipped, FormattableString.Invariant($"label {box.width:0.#} x {box.height:0.#}, box {toast.Element.layout.width:0.#}, natural {toast.NaturalWidth:0.#}, widest word {widestWord:0.#}; {ToastMeasures(toast, text)}"));
        }

        /// <summary>
        /// The width a label measure reports for the same string at three measure
        /// parameters, so a run says which parameter the label lost its words at.
        /// </summary>
        static string ToastMeasures(UI.ActionToast toast, string text) {
            // A null toast or a toast with no label reports "no label".
            Label label = toast == null ? null : toast.Element.Q<Label>();
            // Width is only called once label is known to be non-null, because the condition below
            // checks label first.
            float Width(float width, VisualElement.MeasureMode mode) =>
                label.MeasureTextSize(text, width, mode, 0f, VisualElement.MeasureMode.Undefined).x;
            return label == null ? "no label"
                : FormattableString.Invariant($"\"{text}\" measured 0/Undefined {Width(0f, VisualElement.MeasureMode.Undefined):0.#}, NaN/Undefined {Width(float.NaN, VisualElement.MeasureMode.Undefined):0.#}, 10000/AtMost {Width(10000f, VisualElement.MeasureMode.AtMost):0.#}; font {label.resolvedStyle.fontSize:0.#}, white-space {label.resolvedStyle.whiteSpace}");
        }

        /// <summary>
        /// The loudness in one recording's mix, in dBFS per LoudnessWindow: the ambience in
        /// the second before the first action, and the loudest window in the 0.6 seconds
        /// after each item's end, also against the ambience's peak.
        /// A recording with no samples reports no loudness at all.
        /// </summary>
        public static JObject TastyLoudness(float[] mix, int channels, int rate, float firstAction, System.Collections.Generic.IReadOnlyList<float> ends) {
            // The recorded flag reflects only whether samples exist; with a bad channel count or
            // rate, the report still stops after it.
            var report = new JObject { ["recorded"] = mix != null && mix.Length > 0 };
            if (mix == null || mix.Length <= 0 || channels < 1 || rate < 1) return report;
            // The window is in frames and never less than one.
            int window = Mathf.Max(1, Mathf.RoundToInt(LoudnessWindow * rate));
            // A trailing partial window is dropped. For example, 10 stereo samples with 2-frame
            // windows give 5 frames, so 2 windows, and the last frame is ignored.
            int windows = mix.Length / channels / window;
            var db = new float[windows];
            for (int w = 0; w < windows; w++) {
                double sum = 0;
                // The samples are interleaved, so window w spans window times channels samples,
                // with all channels pooled into one RMS.
                for (int i = w * window * channels; i < (w + 1) * window * channels; i++) sum += mix[i] * mix[i];
                double rms = Math.Sqrt(sum / (window * channels));
                // An RMS of 1e-5 is -100 dBFS; anything at or below it is marked with the -99
                // floor, which the later tests treat as silence.
                db[w] = rms > 1e-5 ? (float)(20 * Math.Log10(rms)) : -99f;
            }
            // At turns seconds into a window index clamped to 0 through windows, so times past the
            // end give an empty range.
            int At(float seconds) => Mathf.Clamp(Mathf.FloorToInt(seconds * rate / window), 0, windows);
            float Loudest(int from, int to) {
                float loudest = -99f;
                for (int s = from; s < to && s < windows; s++) loudest = Mathf.Max(loudest, db[s]);
                return loudest;
            }
            // The ambience is the second before the first action, starting no earlier than 0; a
            // first action at 0 gives an empty range and -99.
            int ambienceFrom = At(Mathf.Max(0f, firstAction - 1f)), ambienceTo = At(firstAction);
            double energy = 0;
            // The windows are averaged in power, not in dB. For example, windows at -20 and -40 dB
            // are powers 0.01 and 0.0001, with a mean of 0.00505, which is -23.0 dB.
            for (int i = ambienceFrom; i < ambienceTo; i++) energy += Math.Pow(10, db[i] / 10f);
            float ambienceDb = ambienceTo > ambienceFrom && energy > 0
                ? (float)(10 * Math.Log10(energy / (ambienceTo - ambienceFrom))) : -99f;
            float ambiencePeakDb = Loudest(ambienceFrom, ambienceTo);
            report["ambienceDb"] = Math.Round(ambienceDb, 1);
            report["ambiencePeakDb"] = Math.Round(ambiencePeakDb, 1);
            var itemsDb = new JArray();
            var overAmbience = new JArray();
            foreach (float end in ends) {
                // Each item is the loudest window from its end to 0.6 seconds later, or -99 if
                // that range is silent or past the recording.
                float item = Loudest(At(end), At(end + 0.6f));
                itemsDb.Add(Math.Round(item, 1));
                // The difference is taken against the ambience peak. Silent ambience with a heard
                // item reports 99, and a silent item reports -99.
                overAmbience.Add(item > -99f && ambiencePeakDb > -99f ? Math.Round(item - ambiencePeakDb, 1) : (item > -99f ? 99 : -99));
            }
            report["itemsDb"] = itemsDb;
            report["overAmbienceDb"] = overAmbience;
            return report;
        }

        /// <summary>
        /// The loudest window, in dBFS.
        /// </summary>
        static float LoudestDb(float[] mix, int channels, int rate) {
            // Here the window is counted in samples, channels included, and only whole windows are
            // measured.
            int window = Mathf.Max(1, Mathf.RoundToInt(LoudnessWindow * rate)) * Mathf.Max(1, channels);
            float loudest = -99f;
            for (int w = 0; w + window <= mix.Length; w += window) {
                double sum = 0;
                for (int i = w; i < w + window; i++) sum += (double)mix[i] * mix[i];
                double rms = Math.Sqrt(sum / window);
                // Windows at or below the floor are skipped, so a silent mix or one shorter than a
                // window returns -99.
                if (rms > 1e-5) loudest = Mathf.Max(loudest, (float)(20 * Math.Log10(rms)));
            }
            return loudest;
        }

        /// <summary>
        /// A felled tree's loudness in one recording's mix: the ambience in the second
        /// before the raze, the loudest window of each fall sound against it, the job
        /// sound and how long before the crack it came, and the loudest window from the
        /// raze on.
        /// </summary>
        public static JObject TimberLoudness(float[] mix, int channels, int rate, float razeAt, System.Collections.Generic.IReadOnlyList<(string role, float at)> events) {
            var report = new JObject { ["recorded"] = mix != null && mix.Length > 0 };
            if (mix == null || mix.Length <= 0 || channels < 1 || rate < 1) return report;
            // Frames are counted as whole samples per channel; the windows work as in
            // TastyLoudness.
            int frames = mix.Length / channels, window = Mathf.Max(1, Mathf.RoundToInt(LoudnessWindow * rate));
            int windows = frames / window;
            var db = new float[windows];
            for (int w = 0; w < windows; w++) {
                double sum = 0;
                for (int i = w * window * channels; i < (w + 1) * window * channels; i++) sum += mix[i] * mix[i];
                double rms = Math.Sqrt(sum / (window * channels));
                db[w] = rms > 1e-5 ? (float)(20 * Math.Log10(rms)) : -99f;
            }
            int At(float seconds) => Mathf.Clamp(Mathf.FloorToInt(seconds * rate / window), 0, windows);
            float Loudest(int from, int to) {
                float loudest = -99f;
                for (int s = from; s < to && s < windows; s++) loudest = Mathf.Max(loudest, db[s]);
                return loudest;
            }
            // A raze less than a second in gives a negative start, which At clamps to window 0.
            int beforeAt = At(razeAt - 1f), afterAt = At(razeAt);
            double energy = 0;
            for (int s = beforeAt; s < afterAt; s++) energy += Math.Pow(10, db[s] / 10f);
            float ambienceDb = afterAt > beforeAt && energy > 0 ? (float)(10 * Math.Log10(energy / (afterAt - beforeAt))) : -99f;
            float ambiencePeakDb = Loudest(beforeAt, afterAt);
            // The duration covers the whole frames only.
            report["seconds"] = Math.Round((double)frames / rate, 2);
            report["ambienceDb"] = Math.Round(ambienceDb, 1);
            report["ambiencePeakDb"] = Math.Round(ambiencePeakDb, 1);
            float fallPeakDb = -99f;
            // Each role takes the loudest window within one second after any of its events. A role
            // with no audible event is left out of the report.
            foreach (string role in new[] { "crack", "crash", "snap" }) {
                float loudest = -99f;
                foreach (var (held, at) in events) if (held == role) loudest = Mathf.Max(loudest, Loudest(At(at), At(at + 1f)));
                if (loudest <= -99f) continue;
                report[role + "Db"] = Math.Round(loudest, 1);
                fallPeakDb = Mathf.Max(fallPeakDb, loudest);
            }
            // As for items, silent ambience with an audible fall gives 99, and no audible fall
            // gives -99.
            report["fallOverAmbienceDb"] = fallPeakDb > -99f && ambiencePeakDb > -99f ? Math.Round(fallPeakDb - ambiencePeakDb, 1) : (fallPeakDb > -99f ? 99 : -99);
            // With no matching event, FirstOrDefault on the tuple list returns the default tuple,
            // whose role is null; the test below depends on that.
            var job = events.FirstOrDefault(e => e.role.StartsWith("job "));
            var crack = events.FirstOrDefault(e => e.role == "crack");
            if (job.role != null) {
                report["jobDb"] = Math.Round(Loudest(At(job.at), At(job.at + 0.6f)), 1);
                // The gap is negative when the crack came before the job sound.
                if (crack.role != null) report["jobToCrackSeconds"] = Math.Round(crack.at - job.at, 3);
            }
            // The loudest window from the raze on, and when it came.
            float referenceDb = -99f;
            int referenceAt = -1;
            // The strict comparison keeps the earliest of equal peaks. Silent windows never beat
            // the starting -99, so referenceAt stays -1 when everything from the raze on is
            // silent.
            for (int s = afterAt; s < windows; s++) if (db[s] > referenceDb) { referenceDb = db[s]; referenceAt = s; }
            report["peakDb"] = Math.Round(referenceDb, 1);
            // A window's index times the window size, divided by the rate, gives its start in
            // seconds; -1 means no peak.
            report["peakAt"] = referenceAt >= 0 ? Math.Round((double)referenceAt * window / rate, 2) : -1;
            return report;
        }

        static readonly float[] IconSheetScales = { 0.45f, 0.75f, 1.5f, 3f, 4.5f };

        /// <summary>
        /// Caching the property id saves hashing the name on every shader access.
        /// </summary>
        static readonly int WindStrengthId = Shader.PropertyToID("_WindStrength");

        public static int MotionFrame = -1;

        static readonly string[] TreeIds = {
            "metrosideros-polymorpha", "acacia-koa", "wiliwili", "kiawe", "eucalyptus-deglupta",
            "koaia", "aalii", "macadamia-sp", "litchi-chinensis", "dimocarpus-longan"
        };

        /// <summary>
        /// Waits frame by frame until done, or until the given seconds have passed.
        /// </summary>
        internal static IEnumerator WaitFor(Func<bool> done, float seconds = 10) {
            // The timer is in real time, so it ignores timeScale. When done is already true, no
            // frame is waited; the caller cannot tell a timeout from success without checking done
            // again.
            float started = Time.realtimeSinceStartup;
            while (!done() && Time.realtimeSinceStartup - started < seconds) yield return null;
        }

        /// <summary>
        /// The horizontal axis perpendicular to the quarter's direction, turned to the
        /// sun's side.
        /// </summary>
        internal static Vector2 WindAcross(Vector2 quarter, Vector2 sun) {
            // (-y, x) is the quarter's direction turned 90 degrees counterclockwise; a zero
            // quarter gives a zero vector.
            Vector2 wind = new Vector2(-quarter.y, quarter.x).normalized;
            // For example, a quarter of (1, 0) gives (0, 1); with a sun of (0, -1) the dot product
            // is -1, so the result flips to (0, -1).
            return Vector2.Dot(wind, sun) >= 0 ? wind : -wind;
        }

        /// <summary>
        /// A finder for a button under the root, asked again on every call.
        /// </summary>
        internal static Func<VisualElement> Finder(Func<VisualElement, Button> find, VisualElement root) {
            // The find runs on each call, so a button that was rebuilt is found fresh rather than
            // kept stale.
            return () => root != null ? find(root) : null;
        }

        /// <summary>
        /// An element counts as shown when it is displayed and has a positive laid-out width;
        /// visibility and opacity are not checked.
        /// </summary>
        internal static bool Shown(VisualElement e) => e != null && e.resolvedStyle.display != DisplayStyle.None && e.worldBound.width > 0;

        /// <summary>
        /// Which of three looks a cow (by its seed) shows.
        /// </summary>
        internal static int CowFace(string cow) {
            // The breed comes from a hash of the cow's string, so the same cow always gets the
            // same face. The two Holstein breeds map to 0 and 1, and every other breed maps to 2.
            return Live.CowLook.Breed(Live.GoatLook.Hash(cow)) switch {
                Live.CowBreed.HolsteinMostlyBlack => 0, Live.CowBreed.HolsteinMostlyWhite => 1,
                _ => 2
            };
        }

        /// <summary>
        /// Distance on the ground between two points, in meters.
        /// </summary>
        internal static float GroundDistance(Vector3 a, Vector3 b) =>
            Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        /// <summary>
        /// Whether a flight species is a goose.
        /// </summary>
        internal static bool IsGoose(int species) => Live.WildlifeFlight.IsGoose((uint)species);

        /// <summary>
        /// Whether a flight species is a bird other than species 2 and the geese.
        /// </summary>
        internal static bool IsCirclingBird(int species) =>
            Live.WildlifeFlight.IsBird((uint)species) && species != 2 && !IsGoose(species);
    }
}
