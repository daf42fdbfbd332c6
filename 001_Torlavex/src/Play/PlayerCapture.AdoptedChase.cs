/*
 * Waits up to 120 s of real time for site animals with adopted chases and a drawn adopted dog. It
 * then stands the camera 8 m from the chase spot on a heading from AdoptedChaseHeading, and waits
 * on the animals' clock for a new episode that carries a chase. With more than 12 s to spare it
 * swings the view across the line from the chase spot to the target chicken. It then films from
 * 2.5 s before the gallop to 3 s after it, saving numbered PNGs and one JSON record per frame. The
 * nested classes hold state for lambdas: director and cover gates, step tests, collected answers
 * and matching answers by id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        private sealed partial class ShotSession
        {
            /// <summary>Closes the startup screen and any open character or dog lab stage.</summary>
            internal void CloseStages()
            {
                DropStartup();
                ((ICharacterLab)owner.bootstrap).CloseLabStage();
                ((IDogLab)owner.bootstrap).CloseDogStage();
            }

            /// <summary>
            /// Runs WaitFor with the site-mode, no-travel, no-cover condition for up to the given
            /// seconds and stops if waited is false afterwards. Otherwise it pauses 2 s, disables
            /// the bootstrap's camera controller, and only then aims the camera and attaches the panels again.
            /// </summary>
            internal IEnumerator WaitForLanding(float seconds)
            {
                yield return WaitFor(() => director.Current == GameDirector.Mode.Site && !director.Traveling && !director.Cover.Active, seconds);
                if (!waited)
                    yield break;
                // Measured in real time, so a paused or scaled game clock neither stretches nor
                // shortens the 2 s pause.
                float settle = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < settle)
                    yield return null;
                controller = owner.bootstrap.CameraController;
                controller.enabled = false;
                AimCamera();
                AttachPanels();
            }

            /// <summary>
            /// Does nothing when already in planet mode; a capture reset goes to the HUD only for
            /// non-desktop shots, before the planet view is shown.
            /// </summary>
            internal void ShowGlobe()
            {
                if (director.Current == GameDirector.Mode.Globe)
                    return;
                if (!shot.Desktop)
                    hud.PhoneCaptureReset();
                director.ShowPlanetForCapture();
            }

            /// <summary>
            /// Returns false when no adopted dog has a drawn GameObject or the step has no View.
            /// Otherwise it aims the eye at a head point DogHeight above the first drawn dog's
            /// root. The first View value goes to EyeToward and SetSubject, and the second and
            /// third go to both EyeToward and FrameEye.
            /// </summary>
            internal bool FrameDog(ShotList.Step at)
            {
                WorldView view = owner.bootstrap.View;
                AdoptedDogs dogs = view is null ? null : view.AdoptedDogs;
                GameObject dog = dogs == null
                    ? null
                    : dogs.Dogs.Select(d => d.Item2).FirstOrDefault(r => r != null);
                if (dog == null || !at.View.HasValue)
                    return false;
                (float, float, float) framing = at.View.Value;
                Vector3 position = dog.transform.position;
                Vector3 head = position + Vector3.up * at.DogHeight;
                controller.FrameEye(EyeLevel.EyeToward(head, framing.Item1, framing.Item2, framing.Item3), framing.Item2, framing.Item3);
                (float x, float z) = SiteFrame.FromUnity(position);
                CultureInfo invariant = CultureInfo.InvariantCulture;
                // Invariant "0.##" keeps the label free of locale commas: x 3.456 prints as "3.46"
                // and 2.0 as "2".
                ShotRecord.SetSubject("adopted dog at " + x.ToString("0.##", invariant) + "," + z.ToString("0.##", invariant),
                    new[] { position }, framing.Item1, null, false, null, head);
                return true;
            }

            internal bool CoverPictureSettled()
            {
                // Since && binds tighter than ||, this is true either while the cover loads with a
                // settled picture, or when the cover is neither active nor loading.
                return director.Interface.CoverLoading && director.Interface.CoverPicture.Settled
                    || !director.Cover.Active && !director.Interface.CoverLoading;
            }

            internal bool NoTravelOrCover()
            {
                return !director.Traveling && !director.Cover.Active;
            }
        }

        private sealed class StepConditions
        {
            public ShotList.Step step;
            public ShotSession run;

            internal bool CoverReached()
            {
                // True once the cover amount has reached the step's Number.
                return run.director.Cover.Amount >= step.Number;
            }

            internal bool ElementFound()
            {
                return !(FindElement(step.Name) is null);
            }

            internal bool PhraseFound()
            {
                return !(FindText(step.Phrase) is null);
            }
        }

        private sealed class AnswerLog
        {
            /// <summary>
            /// Each entry holds the sent id, the ok flag, the reply text and the session's
            /// LastResultRevision at the time of the answer.
            /// </summary>
            public List<(string, bool, string, long)> answers;
            public WorldSession session;
            public long revision;

            internal void AddAnswer(JObject sent, bool ok, string said)
            {
                // The id comes from the sent JObject's "id" field cast to string.
                answers.Add(((string)sent["id"], ok, said, session.LastResultRevision));
            }

            internal bool RevisionReached()
            {
                // A missing world or revision counts as -1, so this stays false for any revision
                // of 0 or more until the world reports one.
                return ((long?)session.World?["revision"] ?? -1L) >= revision;
            }
        }

        private sealed class AnswerMatch
        {
            public string id;
            public AnswerLog answerLog;
            public Func<(string, bool, string, long), bool> matchesId;

            internal bool Answered()
            {
                // Builds the IsAnswerToId delegate on first use and caches it in matchesId, so later
                // polls reuse it.
                return answerLog.answers.Any(matchesId ?? (matchesId = IsAnswerToId));
            }

            internal bool IsAnswerToId((string, bool, string, long) answer)
            {
                return answer.Item1 == id;
            }

            internal bool IsAnswerToIdAgain((string, bool, string, long) answer)
            {
                return answer.Item1 == id;
            }
        }

        private IEnumerator CaptureAdoptedChase(string argument, Camera camera, RenderTexture target, Texture2D readback,
            int width, int height, string output)
        {
            // The chase spot, the episode filmed, the chasing dog and its chicken.
            Vector2 chaseSpot;
            Vector3 spot = default;
            AdoptedDogChases.Episode episode;
            GameObject dogRoot;
            Transform chicken = null;
            // A chicken near enough the chase spot to be one of its sight lines.
            bool NearSpot(Vector3 at) => Vector3.Distance(at, spot) <= AdoptedChasePitch;
            string DogLine((string id, GameObject root, DogState state) dog) =>
                $"{dog.id} {dog.state.action} at {dog.state.position.x:0.0},{dog.state.position.y:0.0}";
            bool Chasing((string id, GameObject root, DogState state) dog) => GoatMotion.IdHash(dog.id) == episode.dog;
            // The distance that holds two subjects this far apart in the chase's field of view.
            float Reach(float apart) =>
                Mathf.Clamp(apart * 0.5f / Mathf.Tan(AdoptedChaseFov * 0.5f * Mathf.Deg2Rad) / AdoptedChaseFit, AdoptedChaseNear, AdoptedChaseFar);
            // Where the film aims: between the dog and its chicken, or at the dog.
            Vector3 Aim() => chicken != null ? (dogRoot.transform.position + chicken.position) * 0.5f : dogRoot.transform.position;
            // How far the dog is from its chicken; -1 without one.
            float Apart() => chicken != null ? Vector3.Distance(dogRoot.transform.position, chicken.position) : -1f;
            // The argument is the wait limit in seconds of the animals' clock; "300" gives 300,
            // while "-5", "0" or unparsable text gives 900.
            double limit = double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) && parsed > 0d
                ? parsed
                : 900d;
            // Refuses to run when the animals' clock is offset or fixed, since every wait below is
            // measured with animals.Now.
            if (SiteAnimals.ClockOffset != 0d || SiteAnimals.FixedClock.HasValue)
            {
                Debug.LogError("Capture: -captureAdoptedChase needs the animals on the authority's clock: drop -dogClock.");
                yield break;
            }

            double began = Time.realtimeSinceStartupAsDouble;
            SiteAnimals animals = null;
            AdoptedDogs dogs = null;
            // Polls once per frame until the day is laid, chases exist and some adopted dog is
            // active in the hierarchy.
            while (Time.realtimeSinceStartupAsDouble - began < 120d)
            {
                animals = bootstrap.Animals;
                dogs = bootstrap.View != null ? bootstrap.View.AdoptedDogs : null;
                if (animals?.DayLaid == true && animals.AdoptedChases != null && dogs != null
                    && dogs.Dogs.Any(d => d.Item2 != null && d.Item2.activeInHierarchy))
                    break;
                yield return null;
            }
            // Checked again because the loop also ends on timeout.
            if (animals?.AdoptedChases == null || dogs == null
                || !dogs.Dogs.Any(d => d.Item2 != null && d.Item2.activeInHierarchy))
            {
                Debug.LogError("Capture: -captureAdoptedChase found no adopted dog chasing chickens here within 120 s: it needs Pacific Flight with an adopted dog (world.dogs) and no -scheduleBridge.");
                yield break;
            }

            animals.ManualClock = null;
            AdoptedDogChases chases = animals.AdoptedChases;
            Vector3 flat = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up);
            // Falls back to world forward when the camera looks almost straight up or down, since
            // the flattened vector is then near zero (squared length at or below 0.0001).
            Vector3 playerForward = flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward;
            chaseSpot = animals.Config.byId[animals.Config.chaseFrom].point;
            // The config point's x and y are the site's x and z; the height comes from the ground.
            spot = SiteFrame.ToUnity(chaseSpot.x, bootstrap.GroundY(chaseSpot.x, chaseSpot.y), chaseSpot.y);
            var sights = new List<Vector3> { spot };
            sights.AddRange(animals.Chickens.Select(c => c.Root.transform.position).Where(NearSpot));
            (Vector3 heading, int hidden) = AdoptedChaseHeading(playerForward, spot, sights, AdoptedChaseNear);
            Debug.Log(string.Format("Capture: -captureAdoptedChase stands {0:0} degrees round from the player's view; {1} of {2} sight lines to the chase spot and its chickens hidden.",
                Vector3.SignedAngle(-playerForward, Vector3.ProjectOnPlane(heading, Vector3.up), Vector3.up), hidden, sights.Count));
            Vector3 centre = spot;
            float distance = AdoptedChaseNear;
            float fov = camera.fieldOfView;
            // The player's field of view is kept in fov and put back on every exit after this
            // point.
            camera.fieldOfView = AdoptedChaseFov;
            camera.transform.position = centre + heading * distance;
            camera.transform.LookAt(centre);
            yield return SettleView(camera);

            double mean = chases.Mean;
            // Mean is set to 10 only for the wait and restored right after it.
            chases.Mean = 10d;
            double waitStart = animals.Now;
            // The last episode at the start is remembered so that an episode already in the list
            // is never taken; comparison is by reference.
            AdoptedDogChases.Episode before = chases.Episodes.Count > 0 ? chases.Episodes[chases.Episodes.Count - 1] : null;
            episode = null;
            // Waiting progress is logged every 60 s of the animals' clock.
            double nextReport = waitStart + 60d;
            while (animals.Now - waitStart < limit)
            {
                AdoptedDogChases.Episode latest = chases.Episodes.Count > 0 ? chases.Episodes[chases.Episodes.Count - 1] : null;
                if (latest != null && !ReferenceEquals(latest, before) && latest.chase != null)
                {
                    episode = latest;
                    break;
                }
                if (animals.Now >= nextReport)
                {
                    nextReport += 60d;
                    string states = string.Join("; ", dogs.Dogs.Select(DogLine));
                    Debug.Log(string.Format("Capture: -captureAdoptedChase waiting {0:0} s: {1}.", animals.Now - waitStart, states));
                }
                yield return null;
            }
            chases.Mean = mean;
            if (episode == null)
            {
                camera.fieldOfView = fov;
                Debug.LogError(string.Format("Capture: -captureAdoptedChase saw no chase in {0:0} s of the clock (a chase needs a dog resting awake within {1:0} m of the chase spot and a chicken in the field).",
                    limit, AdoptedChasePitch));
                yield break;
            }

            DogSchedule.Chase run = episode.chase;
            (string, GameObject, DogState) chaser = dogs.Dogs.FirstOrDefault(Chasing);
            string dogId = chaser.Item1;
            dogRoot = chaser.Item2;
            // A negative or out-of-range target leaves chicken null, and the film then frames the
            // dog alone.
            chicken = run.sim.Target >= 0 && run.sim.Target < animals.Chickens.Count
                ? animals.Chickens[run.sim.Target].Root.transform
                : null;
            Debug.Log(string.Format("Capture: -captureAdoptedChase: {0} sets off at {1:0.0} s (clock), gallops at {2:0.0} s for {3:0.0} s, caught at {4:0.0} s, chicken {5}; episode ends at {6:0.0} s.",
                dogId, episode.start, run.start, run.end - run.start, run.sim.CatchTime, run.sim.Target, episode.end));
            if (dogRoot == null)
            {
                camera.fieldOfView = fov;
                Debug.LogError("Capture: -captureAdoptedChase: the chasing dog " + dogId + " is not drawn.");
                yield break;
            }

            // Turns only when more than 12 s remain before filming starts: a gallop at 100 s seen
            // at 80 s leaves 100 - 2.5 - 80 = 17.5 s, so the view turns.
            if (chicken != null && run.start - 2.5 - animals.Now > 12d)
            {
                var pair = new List<Vector3> { spot, chicken.position };
                float reach = Reach(Vector3.Distance(spot, chicken.position));
                Vector3 toChicken = Vector3.ProjectOnPlane(chicken.position - spot, Vector3.up);
                // Horizontal perpendicular to the spot-to-chicken line, flipped onto the player's
                // side. It falls back to the player's forward when the chicken stands straight
                // above the spot.
                Vector3 across = toChicken.sqrMagnitude > 0.0001f ? Vector3.Cross(Vector3.up, toChicken.normalized) : playerForward;
                if (Vector3.Dot(across, playerForward) < 0f)
                    across = -across;
                // The view now centres on the midpoint between spot and chicken, at the distance
                // Reach gives for their separation.
                centre = (spot + chicken.position) * 0.5f;
                (heading, hidden) = AdoptedChaseHeading(across, centre, pair, reach);
                Debug.Log(string.Format("Capture: -captureAdoptedChase turns to {0:0} degrees from the player's view, across the chase to chicken {1} {2:0.0} m away; {3} of 2 sight lines hidden.",
                    Vector3.SignedAngle(-playerForward, Vector3.ProjectOnPlane(heading, Vector3.up), Vector3.up), run.sim.Target, toChicken.magnitude, hidden));
                distance = reach;
                camera.transform.position = centre + heading * distance;
                camera.transform.LookAt(centre);
                yield return SettleView(camera);
            }
            else
            {
                Debug.Log(string.Format("Capture: -captureAdoptedChase keeps the view over the chase spot: {0:0.0} s to the film is too short to settle a turn.",
                    run.start - 2.5 - animals.Now));
            }

            // If the clock is already past the gallop start, the error is logged but filming still
            // goes ahead.
            double filmStart = Math.Max(animals.Now, run.start - 2.5);
            if (filmStart > run.start)
                Debug.LogError(string.Format("Capture: -captureAdoptedChase starts {0:0.0} s into the gallop: the film misses its start.", filmStart - run.start));
            // A gallop from 100 s to 130 s films from 97.5 s to 133 s; no film runs past 47.8 s
            // after its start.
            double filmEnd = Math.Min(run.end + 3d, filmStart + 47.800000000000004);
            StringBuilder json = new StringBuilder("{\"dog\":\"").Append(dogId).Append("\",\"step\":")
                .Append(AdoptedChaseStep.ToString(CultureInfo.InvariantCulture)).Append(",\"frames\":[");
            int frames = 0;
            int blocked = 0;
            // Steps by AdoptedChaseStep on the animals' clock and stops at filmEnd or after
            // AdoptedChaseFrames frames.
            for (double at = filmStart; at <= filmEnd && frames < AdoptedChaseFrames; at += AdoptedChaseStep)
            {
                // Frames wait for the clock, so a frame's recorded t can run later than its
                // nominal time.
                while (animals.Now < at)
                    yield return null;
                yield return new WaitForEndOfFrame();

                // The centre moves halfway toward Aim() each frame, smoothing the camera's
                // track.
                centre = Vector3.Lerp(centre, Aim(), 0.5f);
                Vector3[] subjects = chicken != null
                    ? new[] { dogRoot.transform.position, chicken.position }
                    : new[] { dogRoot.transform.position };
                // Spread is the largest offset of any subject from the viewport centre, scaled so
                // the centre gives 0 and the edge 1; viewport x 0.9 gives 0.8.
                float spread = 0f;
                foreach (Vector3 subject in subjects)
                {
                    Vector3 viewport = camera.WorldToViewportPoint(subject);
                    spread = Mathf.Max(spread, Mathf.Abs(viewport.x - 0.5f) / 0.5f, Mathf.Abs(viewport.y - 0.5f) / 0.5f);
                }
                // Aims for distance × spread / AdoptedChaseFit, clamped between 8 and
                // AdoptedChaseFar, and moves 40% of the way there. With a fit of 0.5, distance 10
                // and spread 0.8, the aim is 16 and the new distance is 12.4.
                distance = Mathf.Lerp(distance, Mathf.Clamp(distance * spread / AdoptedChaseFit, 8f, AdoptedChaseFar), 0.4f);
                camera.transform.position = centre + heading * distance;
                camera.transform.LookAt(centre);
                // Surroundings and vegetation are queued before the explicit Render so they appear
                // in this frame's image.
                Surroundings.QueueAll();
                VegetationRenderer.QueueAll(camera);
                camera.Render();
                RenderTexture.active = target;
                // ReadPixels reads from the active render texture, which is why target is made
                // active first.
                readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                readback.Apply();
                // Frame numbers are zero-padded to three digits, so frame 7 is saved as
                // adopted-chase-007.png.
                File.WriteAllBytes(Path.Combine(output, string.Format("adopted-chase-{0:000}.png", frames)), readback.EncodeToPNG());

                // The blocker is checked after rendering, from the camera's final position to each
                // subject.
                string blocker = AdoptedChaseBlocker(camera.transform.position, subjects);
                if (blocker != null)
                    blocked++;
                // A comma separates entries, so the frames array holds no trailing or leading
                // comma.
                if (frames > 0)
                    json.Append(',');
                json.Append("{\"t\":").Append((animals.Now - filmStart).ToString("0.000", CultureInfo.InvariantCulture))
                    .Append(",\"settled\":").Append(NearGround.Settled ? "true" : "false")
                    .Append(",\"apart\":").Append(Apart().ToString("0.0", CultureInfo.InvariantCulture))
                    .Append(",\"distance\":").Append(distance.ToString("0.0", CultureInfo.InvariantCulture))
                    .Append(",\"dog\":").Append(AdoptedChaseOnScreen(camera, dogRoot.transform.position))
                    .Append(",\"chicken\":").Append(chicken != null ? AdoptedChaseOnScreen(camera, chicken.position) : "null")
                    .Append(",\"hidden\":").Append(blocker == null ? "null" : "\"" + blocker.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")
                    .Append('}');
                frames++;
            }

            camera.fieldOfView = fov;
            // The JSON is written even with no frames, in which case its frames array is empty.
            File.WriteAllText(Path.Combine(output, "adopted-chase.json"), json.Append("]}").ToString());
            if (frames == 0)
            {
                Debug.LogError("Capture: -captureAdoptedChase saved no frame: the chase was over before the film began.");
                yield break;
            }
            // The logged span is filmEnd - filmStart on the animals' clock, not the time actually
            // filmed when the frame cap stops the loop early.
            Debug.Log(string.Format("Captured adopted-chase: {0} frames, {1:0.0} s of the clock from {2:0.0} s, {3} with a crown, building or rise of ground on a sight line (adopted-chase.json has each frame's time and blocker).",
                frames, filmEnd - filmStart, filmStart, blocked));
        }
    }
}
