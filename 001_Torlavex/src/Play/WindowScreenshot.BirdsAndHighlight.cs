/*
 * Two coroutines each run one capture and then quit with an exit code: 0 on success, 2 when the
 * site lacks what the capture needs within 60 seconds, and 3 when no suitable landing is found.
 * The ground bird routine scans the wildlife simulation ahead in time to choose one landing. It
 * parks the camera beside the walk, then fixes the frame step at 1/30 s so that each saved JPEG
 * and CSV row matches one simulated frame. The highlight routine searches camera positions until
 * every animal point passes BirdHint, then hands each chosen eye and aim to WindowView. Both
 * disable the camera controller and set HideHover, so nothing moves the camera or highlights
 * between placement and capture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        /// <summary>
        /// Films a ground bird landing into folder/ground-birds. It picks the creature whose landing
        /// walks in most clearly, or the one nearest the coordinates given after -windowGroundBirds.
        /// It then places the camera beside the walk. At 30 frames a second it saves each frame and a
        /// CSV row comparing the feet with the drawn ground.
        /// </summary>
        private IEnumerator GroundBirdCapture(string folder)
        {
            string output = Path.Combine(folder, "ground-birds");
            Directory.CreateDirectory(output);
            SiteBootstrap site = GetComponent<SiteBootstrap>();
            // The deadline uses real time, not game time, so a paused or slowed simulation cannot
            // stall it; the loop leaves as soon as creatures and the camera controller exist.
            float outAt = Time.realtimeSinceStartup + 60f;
            while ((site?.Living?.Creatures == null || site.Living.Creatures.CreatureCount == 0 || site.CameraController == null)
                && Time.realtimeSinceStartup < outAt)
                yield return null;
            Wildlife wildlife = site?.Living?.Creatures;
            // Lighting is checked only after the wait, so a site without lighting fails here with
            // exit code 2 even though the loop never waited for it.
            if (wildlife == null || wildlife.CreatureCount == 0 || site.Lighting == null || site.CameraController == null)
            {
                Debug.LogError("Ground birds capture: no wildlife, lighting or camera after 60 s.");
                Application.Quit(2);
                yield break;
            }

            // Hiding every UI root keeps panels out of the saved frames; documents whose root is
            // null are left alone.
            var documents = UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
            foreach (var document in documents)
                if (document.rootVisualElement != null)
                    document.rootVisualElement.style.display = DisplayStyle.None;
            SiteController.HideHover = true;

            SiteCameraController controller = site.CameraController;
            Camera cam = controller.GetComponent<Camera>() ?? Camera.main;
            // The controller is disabled so it cannot override the transform set further down; the
            // 0.03 near plane lets the camera sit close to the ground without clipping the feet.
            controller.enabled = false;
            cam.nearClipPlane = 0.03f;
            cam.fieldOfView = 42f;

            SiteLighting lighting = site.Lighting;
            lighting.advanceTime = false;
            // Only the first comma-separated value of -windowHours is used, so "14,18" gives hour
            // 14; a missing or unparsable value falls back to 10.5.
            string[] hours = (Argument("-windowHours") ?? "10.5").Split(',');
            lighting.hour = hours.Length > 0 && float.TryParse(hours[0], NumberStyles.Float,
                CultureInfo.InvariantCulture, out float capturedHour) ? capturedHour : 10.5f;
            lighting.Apply();
            // The pause happens before wildlife.Time is read as t0, so the look-ahead scan starts
            // from the simulation time reached after it.
            yield return new WaitForSecondsRealtime(8f);

            // Coordinates optional: "lat,lon" places the capture.
            float? capturedLat = null, capturedLon = null;
            // Exactly two parseable numbers are needed; anything else leaves both coordinates
            // null, and the score then falls back to the depth rule.
            string[] parts = (Argument("-windowGroundBirds") ?? "").Split(',');
            if (parts.Length == 2
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float la)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float lo))
            { capturedLat = la; capturedLon = lo; }

            // Look ahead for a ground bird that comes to rest on the ground and keeps walking there.
            float t0 = wildlife.Time;
            int bestOwl = -1;
            float bestOwlTime = 0f, bestScore = float.MinValue;
            List<Vector3> bestPath = new List<Vector3>();
            int landings = 0;
            var candidate = new List<Vector3>();
            const float owlScanAhead = 60f;
            for (int i = 0; i < wildlife.CreatureCount; i++)
            {
                // Only creatures whose species passes IsFlockSpecies are scanned.
                if (!IsFlockSpecies(wildlife.SpeciesOf(i))) continue;
                bool grounded = false;
                // Poses are sampled every 0.1 s from 2 s ahead, to 60 s ahead when coordinates
                // were given or 40 s otherwise; the first failed pose ends the scan for that
                // creature.
                for (float time = t0 + 2f; time < t0 + (capturedLat.HasValue ? owlScanAhead : 40f); time += 0.1f)
                {
                    if (!wildlife.TryPose(i, time, out var flying)) break;
                    // A landing is a sample where resting turns true after a non-resting one.
                    // Because grounded starts false, the time test keeps a creature that is
                    // already resting at the first sample from counting as a landing.
                    bool landing = flying.resting && !grounded && time > t0 + 2.05f;
                    grounded = flying.resting;
                    if (!landing) continue;
                    // A landing more than 0.5 above GroundUnder is discarded; for example, y 12.8
                    // over ground at 12.1 is skipped.
                    if (flying.position.y - GroundUnder(flying.position, site.GroundY) > 0.5f) continue;   // landed above the ground
                    // Follow the walk after landing.
                    candidate.Clear();
                    float candidateLow = float.MinValue;                       // the deepest the feet go below the drawn ground
                    float candidateLowest = float.MaxValue;
                    float candidateHighest = float.MinValue;
                    // Up to 6 s of resting samples, about 60 of them, are collected after the
                    // landing; the walk ends at the first non-resting or unavailable pose.
                    for (float step = time; step < time + 6f; step += 0.1f)
                    {
                        if (!wildlife.TryPose(i, step, out var ground) || !ground.resting) break;
                        candidate.Add(ground.position);
                        float under = GroundUnder(ground.position, site.GroundY);
                        // under minus y is positive when the feet are below the drawn ground, so
                        // the maximum is the deepest sink, while lowest and highest track the
                        // range of ground height along the walk.
                        candidateLow = Mathf.Max(candidateLow, under - ground.position.y);
                        candidateLowest = Mathf.Min(candidateLowest, under);
                        candidateHighest = Mathf.Max(candidateHighest, under);
                    }
                    // Walks shorter than StepsBefore samples are skipped and are not counted in
                    // landings.
                    if (candidate.Count < StepsBefore) continue;
                    landings++;
                    (float cx, float cz) = SiteFrame.FromUnity(flying.position);
                    // Nearest the requested spot when one was given; otherwise how deep the feet sink, or how much the ground rises along the walk.
                    float score = capturedLat.HasValue
                        ? -Vector2.Distance(new Vector2(capturedLat.Value, capturedLon.Value), new Vector2(cx, cz))
                        : (candidateLow > LoudnessWindow ? candidateLow : candidateHighest - candidateLowest - 1f);
                    // Without coordinates, a walk whose feet sink 0.12 scores 0.12 when that
                    // exceeds LoudnessWindow; otherwise ground rising from 3.0 to 3.6 scores 0.6 -
                    // 1 = -0.4. With coordinates, the negative distance makes the nearest landing
                    // win. The strict > keeps the first of equal scores.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestOwl = i;
                        bestOwlTime = time;
                        // The path is copied because candidate is cleared and reused for the next
                        // landing.
                        bestPath.Clear();
                        bestPath.AddRange(candidate);
                    }
                }
            }
            if (bestOwl < 0)
            {
                // The 60 or 40 in the message mirrors the scan length chosen in the loop above.
                Debug.LogError(string.Format("Ground birds capture: no ground bird lands on the ground in the next {0} s ({1} creatures).",
                    capturedLat.HasValue ? 60 : 40, wildlife.CreatureCount));
                Application.Quit(3);
                yield break;
            }
            (float landX, float landZ) = SiteFrame.FromUnity(bestPath[0]);
            Debug.Log("Ground birds capture: " + landings + " landings; creature " + bestOwl + " (species " + wildlife.SpeciesOf(bestOwl) + ") lands at x " + landX.ToString("0.00", CultureInfo.InvariantCulture) + ", z " + landZ.ToString("0.00", CultureInfo.InvariantCulture) + " at " + bestOwlTime.ToString("0.0", CultureInfo.InvariantCulture) + " s (score " + bestScore.ToString("0.000", CultureInfo.InvariantCulture) + ").");

            // Stand three metres to the side of the walk, looking at the middle of the feet.
            Vector3 feet = Vector3.zero;
            // Averaging every walk position gives the point the camera aims at.
            foreach (Vector3 step in bestPath) feet += step;
            feet /= bestPath.Count;
            // The walk's direction runs from where it starts to its farthest point.
            Vector3 farthest = bestPath[0];
            // The farthest sample from the first one sets the walk direction, so a walk that loops
            // back still gets its widest extent.
            foreach (Vector3 step in bestPath)
                if ((step - bestPath[0]).sqrMagnitude > (farthest - bestPath[0]).sqrMagnitude) farthest = step;
            Vector3 runAway = new Vector3(farthest.x - bestPath[0].x, 0f, farthest.z - bestPath[0].z);
            // A walk that moves under 1 cm horizontally (sqrMagnitude 1e-4) falls back to world
            // forward, so normalising never works on a near-zero vector.
            runAway = runAway.sqrMagnitude > 1e-4f ? runAway.normalized : Vector3.forward;
            // side is runAway turned 90° in the horizontal plane; for example, runAway (0,0,1)
            // gives side (1,0,0).
            Vector3 side = new Vector3(runAway.z, 0f, -runAway.x);
            Vector3 stand = feet + side * 3f;
            Vector3 otherSide = feet - side * 3f;
            // the side where the ground is lower
            stand = GroundUnder(stand, site.GroundY) <= GroundUnder(otherSide, site.GroundY) ? stand : otherSide;
            // The two spots are compared by ground height first; the chosen one is then lifted to
            // its ground height plus OwlLean.
            stand.y = GroundUnder(stand, site.GroundY) + OwlLean;
            // The camera aims 8 cm above the mean foot position.
            Vector3 look = feet + Vector3.up * 0.08f;
            cam.transform.SetPositionAndRotation(stand, Quaternion.LookRotation(look - stand, Vector3.up));

            while (wildlife.Time < bestOwlTime - 2.5f) yield return null;
            Time.captureDeltaTime = 1f / 30f;

            while (wildlife.Time < bestOwlTime - CarryToleranceDb) yield return null;
            StringBuilder csv = new StringBuilder(
                "frame,seconds,resting,x,z,feetY,drawnGroundY,underBy\n");
            int frame = 0;
            float deepest = float.MinValue;
            // Recording runs until 6 s after the landing, the same span the scan followed.
            while (wildlife.Time < bestOwlTime + 6f)
            {
                // Waiting for the end of the frame lets CanvasShot read a fully rendered frame.
                yield return new WaitForEndOfFrame();
                wildlife.TryPose(bestOwl, wildlife.Time, out WildlifeFlight.Pose pose);
                float drawnHere = GroundUnder(pose.position, site.GroundY);
                (float x, float z) = SiteFrame.FromUnity(pose.position);
                // deepest counts only resting samples, so frames in flight cannot raise it; if no
                // recorded frame rests, it stays float.MinValue in the final log.
                if (pose.resting) deepest = Mathf.Max(deepest, drawnHere - pose.position.y);
                // Columns follow the header; underBy is drawnGroundY minus feetY, positive when
                // the feet are below the drawn ground.
                csv.Append(frame).Append(',').Append((wildlife.Time - bestOwlTime).ToString("0.000", CultureInfo.InvariantCulture)).Append(',')
                   .Append(pose.resting ? 1 : 0).Append(',').Append(x.ToString("0.000", CultureInfo.InvariantCulture)).Append(',')
                   .Append(z.ToString("0.000", CultureInfo.InvariantCulture)).Append(',').Append(pose.position.y.ToString("0.0000", CultureInfo.InvariantCulture)).Append(',')
                   .Append(drawnHere.ToString("0.0000", CultureInfo.InvariantCulture)).Append(',').Append((drawnHere - pose.position.y).ToString("0.0000", CultureInfo.InvariantCulture)).Append('\n');
                Texture2D shot = CanvasShot();
                File.WriteAllBytes(Path.Combine(output, "frame-" + frame.ToString("0000") + ".jpg"), shot.EncodeToJPG(90));
                // Each texture is destroyed right after encoding, so memory does not grow with the
                // frame count.
                UnityEngine.Object.Destroy(shot);
                frame++;
                // Yielding null moves on to the next frame, so each pass of the loop captures
                // exactly one frame.
                yield return null;
            }
            // Setting it back to 0 restores normal real-time stepping before the CSV is written
            // and the application quits.
            Time.captureDeltaTime = 0f;

            File.WriteAllText(Path.Combine(output, "ground-birds.csv"), csv.ToString());
            Debug.Log("Ground birds capture: " + frame + " frames; on the ground the feet went down to " + deepest.ToString("0.000", CultureInfo.InvariantCulture) + " m under the drawn ground.");
            Application.Quit(0);
        }

        /// <summary>
        /// Frames views of the highlighted animals into folder/highlight. The far view holds Bridge,
        /// the chickens and the goats, followed by a plain far view. Close views of Bridge and of the
        /// chickens come next and, when goat marks load, a view of the goats. The views are listed in
        /// views.json.
        /// </summary>
        private IEnumerator HighlightCapture(string folder)
        {
            string output = Path.Combine(folder, "highlight");
            Directory.CreateDirectory(output);
            var bootstrap = GetComponent<SiteBootstrap>();
            // One 60 s deadline covers both waits below, so time spent in the first shortens the
            // second.
            float outAt = Time.realtimeSinceStartup + 60f;
            while ((bootstrap?.Interface == null || bootstrap.View?.World == null || bootstrap.CameraController == null) && Time.realtimeSinceStartup < outAt) yield return null;
            SiteAnimals animals = SiteAnimals.Active;
            while (animals != null && animals.Chickens.Count > 0 && !animals.Chickens[0].Root.activeInHierarchy && Time.realtimeSinceStartup < outAt) yield return null;
            if (bootstrap?.Interface == null || bootstrap.CameraController == null
                || animals?.Dog == null || animals.Chickens.Count == 0)
            {
                Debug.LogError("Highlight capture: the site needs an interface, a camera, Bridge and the chickens (Pacific Flight).");
                Application.Quit(2);
                yield break;
            }
            var hud = bootstrap.Interface;
            var controller = bootstrap.CameraController;
            Camera cam = controller.GetComponent<Camera>() ?? Camera.main;
            controller.enabled = false;                        // hold the camera where the views are placed
            SiteController.HideHover = true;                   // nothing on screen is being pointed at
            SiteLighting captureLighting = bootstrap.Lighting;
            // Lighting is optional here. An unparsable hour leaves lighting.hour unchanged, and
            // the default of 10 applies only when the argument is absent.
            if (captureLighting != null)
            {
                captureLighting.advanceTime = false;           // the sun keeps the supplied site hour while the window is held
                string[] hours = (Argument("-windowHours") ?? "10").Split(',');
                if (hours.Length > 0 && float.TryParse(hours[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float capturedHour))
                    captureLighting.hour = capturedHour;
                captureLighting.Apply();
            }
            var documents = UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
                .Where(d => d.rootVisualElement != null).ToList();
            List<string> views = new List<string>();
            var shots = new HighlightShots { documents = documents, animals = animals, hud = hud, camera = cam, output = output, views = views, bootstrap = bootstrap };

            var twinMarks = GoatHighlights();
            // everyone joins the goat marks, the chicken points and the dog's center, and every
            // far view must fit it. anchor is the midpoint of the flock center and the dog.
            List<Vector3> everyone = twinMarks.Concat(shots.ChickenPositions()).Append(shots.DogPosition()).ToList();
            Vector3 anchor = (Centroid(shots.ChickenPositions()) + shots.DogPosition()) / 2f;
            Vector3 cluster = Centroid(everyone);
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "Highlight capture: {0} goats ({1:0}–{2:0} m from Bridge and the flock), Bridge {3:0} m from the middle of the {4} chickens.",
                twinMarks.Count,
                twinMarks.Count > 0 ? twinMarks.Min(p => Vector3.Distance(p, anchor)) : 0f,
                twinMarks.Count > 0 ? twinMarks.Max(p => Vector3.Distance(p, anchor)) : 0f,
                Vector3.Distance(shots.DogPosition(), Centroid(shots.ChickenPositions())),
                shots.ChickenPositions().Count));

            // The far view circles Bridge and the flock 145 metres out and takes the narrowest
            // field of view that holds every animal.
            const float defaultFarView = 60f;                  // degrees; the fallback
            const float farDistance = 145f;
            const float defaultHeight = 40f;
            Vector3 farEye = Vector3.zero, farAim = anchor;
            float farView = 85f;
            // Each of the 16 headings is tried with both aims. Fields of view start at 40° and
            // rise in 5° steps, always staying below the best found so far, so a later candidate
            // wins only with a strictly narrower view. For example, once one fits at 55°, later
            // candidates are tried only at 40, 45 and 50.
            for (int step = 0; step < 16; step++)              // 22.5° steps
            {
                float heading = step * Mathf.PI / 8f;
                Vector3 candidate = anchor + new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading)) * farDistance;
                (float east, float north) = SiteFrame.FromUnity(candidate);
                // Each candidate eye sits 40 above the ground under it.
                candidate.y = bootstrap.GroundY(east, north) + defaultHeight;
                foreach (Vector3 aim in new[] { anchor, cluster })
                {
                    cam.transform.position = candidate;
                    cam.transform.LookAt(aim);
                    for (float view = 40f; view < farView; view += 5f)
                    {
                        cam.fieldOfView = view;
                        if (everyone.All(shots.InView))
                        { farView = view; farEye = candidate; farAim = aim; break; }
                    }
                }
            }
            // farView starts at 85 and drops to 80 or less only when a candidate fits, so anything
            // above 80 means nothing fitted. The fallback then looks from the -z side at 60°, and
            // farAim is still anchor.
            if (farView > 80f)
            {
                Debug.LogWarning("Highlight capture: no view from 145 m holds every animal; the far view looks at Bridge and the flock.");
                farView = defaultFarView;
                farEye = anchor + Vector3.back * farDistance;
                (float east, float north) = SiteFrame.FromUnity(farEye);
                farEye.y = bootstrap.GroundY(east, north) + defaultHeight;
            }
            cam.fieldOfView = farView;
            Debug.Log("Highlight capture: far view " + Vector3.Distance(farEye, anchor).ToString("0", CultureInfo.InvariantCulture)
                + " m from Bridge and the flock, field of view " + farView.ToString("0", CultureInfo.InvariantCulture) + "°.");

            // Both far shots share the same eye and aim and differ only in the last WindowView
            // argument.
            shots.anchor = anchor; shots.farEye = farEye; shots.farAim = farAim;
            yield return shots.Capture("far", () => (farEye, farAim), true);
            yield return shots.Capture("far-plain", () => (farEye, farAim), false);

            // A close view on Bridge.
            cam.fieldOfView = 42f;
            // Close views use a 42° field of view, set once before the dog's view and kept for the
            // chickens and goats.
            yield return shots.Capture("bridge", shots.DogPose, false);

            // A close view on the chickens.
            yield return shots.Capture("chickens", shots.ChickenPose, false);

            // The goats, when their marks loaded.
            if (twinMarks.Count > 0)
                yield return shots.Capture("goat", () =>
                {
                    // The goat view turns on the animal highlight inside its own placement
                    // callback, and it stays on until after views.json is written.
                    hud.SetHighlightAnimalsForTest(true);
                    Vector3 flock = Centroid(shots.ChickenPositions());
                    Vector3 eye = anchor;
                    // The eye orbits 2.5 m around anchor, 11 above the ground, looking at the
                    // flock center. The first position where every goat mark passes InView is
                    // kept; if none passes, the last one tried, at 345°, is used.
                    for (int orbit = 0; orbit < 24; orbit++)   // every 15° of the full circle
                    {
                        float angle = orbit * Mathf.PI / 12f;
                        eye = anchor + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 2.5f;
                        (float offEast, float offNorth) = SiteFrame.FromUnity(eye);
                        eye.y = bootstrap.GroundY(offEast, offNorth) + 11f;
                        cam.transform.position = eye;
                        cam.transform.LookAt(flock);
                        if (twinMarks.All(shots.InView)) break;
                    }
                    return (eye, flock);
                }, false);

            // views.json is written as a JSON array whose elements are the entries of views joined
            // by commas.
            File.WriteAllText(Path.Combine(output, "views.json"), "[\n" + string.Join(",\n", views) + "\n]\n");
            hud.SetHighlightAnimalsForTest(false);
            // Exit code 0 follows the final file write and the highlight reset.
            Application.Quit(0);
        }
    }
}
