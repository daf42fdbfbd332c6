/*
 * Runs a scripted capture of two dogs panting, then exits with a code telling whether the checks
 * held. It checks the site, camera, lighting, controller, animals, audio listener and ambience
 * first, and quits with code 2 if any is missing. It fixes the light at 11:00, narrows the camera,
 * and hangs a recorder on the listener so both segments hear the same mix. Bridge is recorded on a
 * manual clock after her chase, then released; an adopted breed walks a clear stretch and is
 * recorded next. Both segments go into a hand-built JSON manifest, and the exit code is 0 on pass
 * and 3 on fail.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// A dog with a breed model, panting aloud with its mouth open, captured at the moment of the pant.
    /// </summary>
    public sealed partial class WindowScreenshot
    {
        /// <summary>
        /// Records Bridge and then an adopted dog, and checks that each pants aloud only with its mouth open.
        /// </summary>
        private IEnumerator DogPantCapture(string folder)
        {
            var pantFolder = Path.Combine(folder, "dog-pant");
            Directory.CreateDirectory(pantFolder);
            var schedule = GetComponent<SiteBootstrap>();
            var animals = SiteAnimals.Active;
            // The `is not { } lighting` pattern fails on null and binds the non-null value to
            // `lighting` for the rest of the method.
            if (schedule == null || schedule.CameraController == null || schedule.Lighting is not { } lighting
                || schedule.Controller == null || animals == null || animals.Dog == null || animals.Schedule == null)
            {
                Debug.LogError("Window dog pant: needs the site, its camera, lighting and controller, and Bridge (Pacific Flight with its ambientAnimals).");
                Application.Quit(2);
                yield break;
            }
            // Hiding each UI document's root keeps the interface out of the pictures.
            if (LaunchArguments.Has("-windowHideInterface"))
            {
                foreach (var document in UnityEngine.Object.FindObjectsByType<UnityEngine.UIElements.UIDocument>(FindObjectsSortMode.None))
                {
                    if (document.rootVisualElement != null)
                    {
                        document.rootVisualElement.style.display = UnityEngine.UIElements.DisplayStyle.None;
                    }
                }
            }
            var listener = UnityEngine.Object.FindAnyObjectByType<AudioListener>();
            if (listener == null)
            {
                Debug.LogError("Window dog pant: no audio listener.");
                Application.Quit(2);
                yield break;
            }
            // The recorder is added to the listener's own GameObject, so it captures the mix the
            // listener hears, ambience included.
            var recorder = listener.gameObject.AddComponent<MixRecorder>();
            schedule.Controller.SoundOn = true;
            Ambience.Prepare();
            var ambience = Ambience.Current;
            if (ambience == null)
            {
                Debug.LogError("Window dog pant: no ambience on the site.");
                Application.Quit(2);
                yield break;
            }
            // Stopping time at hour 11 keeps the lighting the same across both segments.
            lighting.advanceTime = false;
            lighting.hour = 11f;
            lighting.Apply();
            var sampleRate = AudioSettings.outputSampleRate;
            // The manifest is built as text: the opening here, one object per segment, and the
            // closing with breed and place after the adopted dog.
            var manifest = new StringBuilder("{\n \"segments\": [\n");
            var ok = true;
            schedule.CameraController.enabled = false;
            // The old field of view is kept so it can be restored once both segments are done.
            var fov = Camera.main != null ? Camera.main.fieldOfView : 60f;
            if (Camera.main != null) { Camera.main.fieldOfView = 35f; }
            // The walk's state and its steps live in DogWalkShots.
            var walk = new DogWalkShots { bootstrap = schedule, animals = animals };
            // Bridge: two seconds after her next chase ends.
            animals.Drive = null;
            // A manual clock already set takes precedence over the live time when looking for the
            // next chase.
            var now = animals.ManualClock ?? animals.Now;
            var nextChase = animals.Schedule.NextChase(now);
            if (nextChase == null)
            {
                Debug.LogError("Window dog pant: Bridge's schedule has no chase in the next blocks.");
                Application.Quit(2);
                yield break;
            }
            // Adding 0.01 places the lookup just inside the chase that starts at that time, so
            // `ChaseAt` returns that chase.
            var chase = animals.Schedule.ChaseAt(nextChase.Value + 0.01);
            animals.ManualClock = chase.end + 2;
            walk.bridgeYaw = -2.2f;
            float chased = 0;
            // The manual clock moves forward by real frame time for six seconds while the camera
            // follows at 3 m. Recording therefore starts about eight seconds after the chase ends.
            while (chased < 6f)
            {
                animals.ManualClock += Time.unscaledDeltaTime;
                walk.FrameHead(animals.Dog.HeadPosition, 3f, walk.bridgeYaw);
                yield return null;
                chased += Time.unscaledDeltaTime;
            }
            var bridge = new Segment("bridge", NaturalFrame);
            yield return Record(bridge, pantFolder, recorder, ambience, sampleRate, walk.StepBridge);
            manifest.Append(bridge.Json()).Append(",\n");
            // A Bridge failure is logged here, but the run goes on so the adopted dog is still
            // recorded.
            if (bridge.PantedAt(3f) == 0)
            {
                ok = false;
                Debug.LogError("Window dog pant: Bridge did not pant aloud at 3 m after her chase.");
            }
            // The adopted dog: the first breed the model library carries.
            animals.ManualClock = null;
            var models = ModelLibrary.Load();
            walk.breed = null;
            // The list is tried in order, and the first breed whose model loads is used.
            foreach (var name in new[] { "beagle", "labrador-retriever", "border-collie", "golden-retriever" })
            {
                if (models != null && models.Animal(SiteAnimals.BreedModel(name)) != null)
                {
                    walk.breed = name;
                    break;
                }
            }
            if (walk.breed == null)
            {
                Debug.LogError("Window dog pant: the model library has no breed model (dog-beagle, dog-labrador-retriever, …).");
                Application.Quit(2);
                yield break;
            }
            // `place` is cleared first so only the callback of this search can set it. A null
            // afterwards means no clear place was found.
            walk.place = null;
            yield return CapturePlace.Find(schedule, new CapturePlace.Subject
            {
                Name = "the trotting dog",
                Behind = 0f,
                Ahead = 21f,
                Heights = new[] { 0.3f, 0.6f },
                Clearance = OwlLean
            }, new[] { new CapturePlace.View("side", 3f, 0f, 0.6f, false, float.NegativeInfinity, float.PositiveInfinity) }, new Vector2(1f, 0f), walk.SetPlace, null);
            if (walk.place == null)
            {
                Debug.LogError("Window dog pant: no clear place for the trot.");
                Application.Quit(2);
                yield break;
            }
            // The walk in: 21 animal-metres along the place's own frame, arriving after
            // 8.5 animal-seconds.
            const double WalkAnimalSeconds = 8.5d;
            const float WalkMetres = 21f;
            walk.site = schedule.Site;
            // Both ends of the walk come from the place's own frame, 0 m and 21 m along it, and
            // each has its ground yaw.
            walk.from = walk.place.At(0f);
            walk.to = walk.place.At(WalkMetres);
            walk.home = walk.NearestCell(walk.from);
            walk.end = walk.NearestCell(walk.to);
            var dogRoot = new GameObject("Dog pant capture");
            walk.dogs = new AdoptedDogs(dogRoot.transform, walk.site, schedule.GroundY, models, null);
            // `arrives` is in milliseconds, so 8.5 animal-seconds gives 8500.
            walk.arrives = WalkAnimalSeconds * 1000d;
            walk.dogs.Apply(walk.WalkingDogs());
            walk.clock = 0;
            walk.standing = false;
            // Atan2 of the heading's y over x gives the yaw in radians, and the camera keeps it at
            // 3 m from the dog.
            walk.adoptedYaw = Mathf.Atan2(walk.place.Heading.y, walk.place.Heading.x);
            float adopted = 0;
            while (adopted < 1.2f)
            {
                walk.StepAdoptedFramed(adopted);
                yield return null;
                adopted += Time.unscaledDeltaTime;
            }
            // The segment covers the rest of the walk plus ten seconds. For example, with `clock`
            // at 1200 after the warm-up, it lasts (8500 − 1200) / 1000 + 10 = 17.3.
            var adoptedSegment = new Segment("adopted", (float)(walk.arrives - walk.clock) / 1000f + 10f);
            yield return Record(adoptedSegment, pantFolder, recorder, ambience, sampleRate, walk.StepAdoptedFramed);
            manifest.Append(adoptedSegment.Json()).Append("\n ],\n");
            manifest.Append(FormattableString.Invariant($" \"breed\": \"{walk.breed}\",\n \"place\": \"{walk.place}\"\n}}\n"));
            // The manifest is written before the checks, so it exists on a fail as well.
            File.WriteAllText(Path.Combine(pantFolder, "pant.json"), manifest.ToString());
            if (adoptedSegment.PantedAt(3f) == 0)
            {
                ok = false;
                Debug.LogError("Window dog pant: the adopted dog never panted aloud while its mouth was open.");
            }
            if (adoptedSegment.SilentWhileShut > 0)
            {
                ok = false;
                Debug.LogError($"Window dog pant: the adopted dog panted aloud in {adoptedSegment.SilentWhileShut} pictures with its mouth shut (a 0.4 s fade-out allowed).");
            }
            // Bridge's mouth-shut check waits until here, so both segments are recorded before any
            // verdict.
            if (bridge.SilentWhileShut > 0)
            {
                ok = false;
                Debug.LogError($"Window dog pant: Bridge panted aloud in {bridge.SilentWhileShut} pictures with her mouth shut (a 0.4 s fade-out allowed).");
            }
            // The adopted dogs and their root are destroyed, and the camera is restored before
            // quitting.
            walk.dogs.Destroy();
            UnityEngine.Object.Destroy(dogRoot);
            schedule.CameraController.enabled = true;
            if (Camera.main != null) { Camera.main.fieldOfView = fov; }
            Debug.Log($"Window dog pant: done ({(ok ? "pass" : "fail")}). {bridge.Summary()} | {adoptedSegment.Summary()}");
            // Exit code 0 means every check passed and 3 means at least one failed. Setup failures
            // above quit with 2.
            Application.Quit(ok ? 0 : 3);
        }
    }
}
