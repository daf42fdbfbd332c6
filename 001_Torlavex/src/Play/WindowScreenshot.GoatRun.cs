/*
 * Records a review goat's gaits as a series of screenshots. The coroutine waits for the site view,
 * camera and goat model, hides every UI document and fixes the lighting hour. It then picks a spot
 * and, for each chosen gait and each of that gait's shot names, spawns one goat, captures JPEG
 * frames and records one JSON entry per frame. Only after every shot passes its motion check is
 * frames.json written and the app quits with 0. Bad setup or arguments quit with 2, and a leap or
 * lie that shows too little body movement quits with 3.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        /// <summary>
        /// Walks review goats through each gait along an open stretch, saves
        /// the frames as JPEGs under goat-run and indexes them in frames.json.
        /// </summary>
        private IEnumerator GoatRunCapture(string folder)
        {
            string gaitFolder = Path.Combine(folder, "goat-run");
            Directory.CreateDirectory(gaitFolder);
            var bootstrap = GetComponent<SiteBootstrap>();
            // Polls once per frame against real time, so the 60 s limit holds whatever the time
            // scale is.
            float deadline = Time.realtimeSinceStartup + 60f;
            while ((bootstrap?.View == null || !bootstrap.View.ReviewGoatsReady ||
                       bootstrap.CameraController == null ||
                       bootstrap.Site == null) && Time.realtimeSinceStartup < deadline)
                yield return null;
            SiteLighting lighting = bootstrap?.View != null ? bootstrap.Lighting : null;
            // The wait loop can also end on the deadline, so every condition is checked again
            // here.
            if (lighting == null || bootstrap.Site == null ||
                bootstrap.CameraController == null || !bootstrap.View.ReviewGoatsReady)
            {
                UnityEngine.Debug.LogError("Goat run capture: no world view, lighting, site, camera or goat model after 60 s.");
                Application.Quit(2);
                yield break;
            }
            WorldView view = bootstrap.View;
            // Hiding all UI documents keeps overlays out of the captured frames.
            foreach (UIDocument document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                if (document.rootVisualElement != null)
                    document.rootVisualElement.style.display = DisplayStyle.None;
            SiteController.HideHover = true;
            // leapHalf is the clock step per pinned frame, so 200 frames cover one
            // GoatLeap.Seconds(CarryProbeSeconds) span.
            float leapHalf = GoatLeap.Seconds(CarryProbeSeconds) / StepsALeap;
            // Each tuple holds a name, clip seconds and a duration in seconds. The path length is
            // clip × (duration + 3), so lie, with clip 0, gets a path of zero length.
            var known = new[]
            {
                ("run", CarryProbeSeconds, 5f),
                ("walk", 0.75f, 5f),
                ("leap", CarryProbeSeconds, 5f),
                ("lie", 0f, 8f),
                ("steps", CarryProbeSeconds, 2f * (0.77777773f + leapHalf * 300f) - 3f),
            };
            // Without -windowGoatGaits every gait except steps is recorded; steps runs only when
            // it is named.
            var gaits = known.Where(g => g.Item1 != "steps").ToArray();
            string wanted = Argument("-windowGoatGaits");
            if (wanted != null)
            {
                var names = wanted.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
                // Blank entries are dropped first, so "run, ,walk" gives run and walk. An empty
                // result or any unknown name quits with 2.
                if (names.Length == 0 || names.Any(name => !known.Any(g => g.Item1 == name)))
                {
                    UnityEngine.Debug.LogError("Goat run capture: -windowGoatGaits " + wanted +
                                      ": name some of run, walk, leap, lie and steps, with commas.");
                    Application.Quit(2);
                    yield break;
                }
                // Distinct keeps the first occurrence of each name, so "leap,run,leap" records
                // leap, then run.
                gaits = names.Distinct().Select(name => known.First(g => g.Item1 == name)).ToArray();
            }

            // Half of the longest path among the chosen gaits, and never below 3. For walk alone,
            // 0.75 × (5 + 3) = 6, halved to 3.
            float stretch = Mathf.Max(3f, gaits.Max(g => g.Item2 * (g.Item3 + 3f)) / 2f);
            var at = new Vector2(-45f, -10f);
            string[] point = (Argument("-windowGoatRun") ?? "").Split(',');
            float atX = 0f, atZ = 0f;
            // Exactly two comma-separated invariant-culture numbers are required. Anything else
            // keeps the default point and triggers the open-stretch search below.
            bool given = point.Length == 2 &&
                float.TryParse(point[0], NumberStyles.Float, CultureInfo.InvariantCulture, out atX) &&
                float.TryParse(point[1], NumberStyles.Float, CultureInfo.InvariantCulture, out atZ);
            if (given)
                at = new Vector2(atX, atZ);
            // Only the first comma-separated value of -windowHours is used; a missing or
            // unparsable value falls back to 10.5.
            float hour = float.TryParse((Argument("-windowHours") ?? "10.5").Split(',')[0],
                NumberStyles.Float, CultureInfo.InvariantCulture, out float argHour) ? argHour : 10.5f;
            // Disabling camera control and the advance of time keeps the view and light identical
            // across frames.
            bootstrap.CameraController.enabled = false;
            lighting.advanceTime = false;
            lighting.hour = hour;
            lighting.Apply();

            Vector3 ground = SiteFrame.ToUnity(at.x, bootstrap.GroundY(at.x, at.y), at.y);
            Vector3 sun = SiteLighting.SunDirection(hour);
            (float sx, float sz) = SiteFrame.FromUnity(ground);
            (float nx, float nz) = SiteFrame.FromUnity(ground + new Vector3(sun.x, 0f, sun.z));
            var towardSun = new Vector2(nx - sx, nz - sz).normalized;
            // towardSun rotated 90° counterclockwise, so goats move across the sun direction. For
            // example, towardSun (1,0) gives facing (0,1).
            var facing = new Vector2(-towardSun.y, towardSun.x);
            if (!given)
            {
                // The search is centred on the default point and runs only when no point was
                // given.
                Vector2? found = FlatStretch(bootstrap, at, facing, towardSun, stretch);
                if (found == null)
                {
                    UnityEngine.Debug.LogError(string.Format("Goat run capture: no open stretch within {0:0} m of " +
                                      "{1:0.#},{2:0.#}. Give -windowGoatRun X,Z on open ground.", SearchRadius, at.x, at.y));
                    Application.Quit(2);
                    yield break;
                }
                at = found.Value;
            }
            var eye = Vector3.zero;
            var look = Vector3.zero;
            var frames = new List<string>();
            foreach ((string name, float clipSeconds, float duration) in gaits)
            {
                string[] shots = name == "lie" ? new[] { "close" }
                    : name == "steps" ? new[] { "close", "play", "low" }
                    : new[] { "close", "play", "top", "quarter" };
                foreach (string shot in shots)
                {
                    bool pinned = name == "steps";
                    double frozenAt = bootstrap.ServerNow + (pinned ? 0 : StepsLead);
                    // The path is centred on at. For walk, length 6 puts start 3 m behind at along
                    // facing.
                    float length = clipSeconds * (duration + 3f);
                    Vector2 start = at - facing * (length / 2);
                    // Walking goats need the hex under their start point; when there is none, goat
                    // stays null and the capture quits.
                    string under = CellLocator.For(bootstrap.Site).Find(start.x, start.y)?.index;
                    // Lie uses a standing goat placed at the spot. Leap and steps also pass at to
                    // the walking goat, while run and walk pass null.
                    GameObject goat = name == "lie"
                        ? view.AddStandingReviewGoat(at, facing)
                        : under == null ? null
                        : view.AddWalkingReviewGoat(under, start,
                            start + facing * length, frozenAt, clipSeconds, name == "walk" ? "walk" : "run",
                            (name == "leap" || pinned) ? at : (Vector2?)null);
                    if (goat == null)
                    {
                        UnityEngine.Debug.LogError(string.Format("Goat run capture: no hex under {0:0.#},{1:0.#}, " +
                                          "or no goat model. Give -windowGoatRun X,Z on open ground.", start.x, start.y));
                        Application.Quit(2);
                        yield break;
                    }
                    Transform bodyBone = GoatGait.Find(goat.transform, "root");
                    float lift = 0f;
                    float bodyFirst = float.NaN, bodyLowest = float.MaxValue;
                    int kept = 0;
                    // Records the root bone's height relative to this component, keeping its
                    // maximum, first and lowest values. Because lift starts at 0, heights below
                    // zero never raise it. Without the bone, nothing is recorded.
                    void SampleLift()
                    {
                        if (bodyBone == null) return;
                        float bodyY = bodyBone.position.y - transform.position.y;
                        lift = Mathf.Max(lift, bodyY);
                        if (float.IsNaN(bodyFirst)) bodyFirst = bodyY;
                        bodyLowest = Mathf.Min(bodyLowest, bodyY);
                    }
                    if (pinned)
                    {
                        // The goat clock is driven by hand here: each frame advances the tick by
                        // leapHalf seconds (in milliseconds), with a zero step on frame 0. Frames
                        // 0–279 are only sampled, and frames 280–580 are saved, 301 images.
                        for (int frame = 0; frame <= 580; frame++)
                        {
                            double tick = frozenAt + frame * leapHalf * 1000d;
                            view.ReviewGoatTime = (tick, frame == 0 ? 0f : leapHalf);
                            yield return null;
                            SampleLift();
                            if (frame < 280)
                                continue;
                            // Waiting for end of frame lets rendering finish before CanvasShot
                            // reads the screen.
                            yield return new WaitForEndOfFrame();
                            Texture2D picture = CanvasShot();
                            string png = $"{name}-{shot}-{kept:0000}.jpg";
                            File.WriteAllBytes(Path.Combine(gaitFolder, png), picture.EncodeToJPG(90));
                            // Each texture is destroyed right after encoding so textures don't
                            // pile up over hundreds of frames.
                            Destroy(picture);
                            frames.Add(string.Format(CultureInfo.InvariantCulture,
                                "{{\"file\": \"{0}\", \"seconds\": {1:0.0000}, \"progress\": {2:0.0000}, \"leapProgress\": {3:0.0000}}}",
                                png, (frame - StepsLead + StepsBefore) * leapHalf, (frame - StepsLead) / 200d,
                                view.ReviewGoatLeap(goat, tick).Progress));
                            kept++;
                        }
                        // Clearing the override hands the goat clock back to the view.
                        view.ReviewGoatTime = null;
                    }
                    // Non-pinned shots first sample for 2.3 s of real time without saving, then
                    // capture for duration seconds.
                    float frozen = Time.realtimeSinceStartup + 2.3f;
                    if (!pinned)
                    {
                        while (Time.realtimeSinceStartup < frozen)
                        {
                            SampleLift();
                            yield return null;
                        }
                        while (Time.realtimeSinceStartup - frozen < duration)
                        {
                            if (name == "lie")
                            {
                                float since = Time.realtimeSinceStartup - frozen;
                                // Lying is on from 1 s to 5.5 s of the 8 s window, so the frames
                                // show the goat lying down and getting up again.
                                view.SetReviewGoatLying(goat, since >= 1f && since < 5.5f);
                            }
                            SampleLift();
                            yield return new WaitForEndOfFrame();
                            float seconds = Time.realtimeSinceStartup - frozen;
                            Texture2D picture = CanvasShot();
                            string png = $"{name}-{shot}-{kept:0000}.jpg";
                            File.WriteAllBytes(Path.Combine(gaitFolder, png), picture.EncodeToJPG(90));
                            Destroy(picture);
                            frames.Add(string.Format(CultureInfo.InvariantCulture,
                                "{{\"file\": \"{0}\", \"seconds\": {1:0.0000}}}", png, seconds));
                            kept++;
                            // Yielding here moves the next capture on to a later frame.
                            yield return null;
                        }
                    }
                    // kept is declared inside the shot loop, so it counts only this shot's frames.
                    UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                              "Goat run capture: {0} {1}, {2} frames in {3} s; root up to {4:0.00} m, body bone down {5:0.00} m",
                              name, shot, kept, duration, lift, bodyFirst - bodyLowest));
                    view.RemoveReviewGoats(new[] { goat });
                    // && binds tighter than ||. Leap and steps need a lift of at least 0.5 m, and
                    // lie needs the body to drop more than 0.2 m. A NaN drop, from a missing bone,
                    // also fails this check. The goat has already been removed when this check
                    // quits.
                    if ((name == "leap" || pinned) && lift < 0.5f || name == "lie" && !(bodyFirst - bodyLowest > 0.2f))
                    {
                        UnityEngine.Debug.LogError("Goat run capture: the " + name + " shot shows no " +
                            (name != "lie" ? "leap (root under 0.5 m up)" : "lying down (body bone lowered under 0.2 m)") + ".");
                        Application.Quit(3);
                        yield break;
                    }
                }
            }
            // The frame entries are joined by hand into one JSON array, written only after every
            // shot has passed.
            File.WriteAllText(Path.Combine(gaitFolder, "frames.json"), "[\n" + string.Join(",\n", frames) + "\n]\n");
            Application.Quit(0);
        }
    }
}
