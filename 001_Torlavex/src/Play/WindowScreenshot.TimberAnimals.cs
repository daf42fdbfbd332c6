/*
 * Runs a scripted capture coroutine that waits for a connected site and its graphics test map,
 * shows one test with goats and chickens, and can also stage a dog held at one spot. It then razes
 * a grown tree near the test's camera point and records until the animals settle. Every frame it
 * logs each watched animal's position and yaw and updates per-animal arrays that share their index
 * with the animals list; the crash time comes only from a Crashed handler that is subscribed for
 * the recording. On a timer it grabs canvas pictures, encodes them on the thread pool, waits for
 * every write, then writes CSVs, the sound log and a JSON summary, and fails or quits by rules on
 * the reactions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        /// <summary>
        /// <c>-windowTimberAnimals</c>. Shows a graphics test with animals, razes a grown
        /// tree near its camera point and records the fall on every goat and chicken of
        /// the test: pictures at <c>-windowTimberFps</c>, one CSV of where each of them
        /// was on every frame, the calls heard, and a summary of what moved.
        ///
        /// <c>-windowTimberAnimalsDog &lt;breed&gt;</c> also asks the world to adopt one
        /// dog of that breed and holds her at <c>-windowTimberDogAt &lt;x,z&gt;</c>
        /// (default 128.6,0.6) for the whole run, recording her first call after the
        /// crash and the nearest a goat came to her.
        /// </summary>
        private IEnumerator TimberAnimalsCapture(string folder)
        {
            // The test id comes from the command line, and the map's tests are matched against it
            // by exact id.
            var name = Argument("-windowTimberAnimalsTest") ?? "tree-fall-animals";
            var shots = Path.Combine(folder, "timber-animals");
            Directory.CreateDirectory(shots);

            var bootstrap = GetComponent<SiteBootstrap>();
            SiteController controller = null;

            // Local check used as the loop condition below; it also refreshes the captured
            // controller on every call, so the last successful check leaves it set for the raze.
            bool SiteUp()
            {
                controller = bootstrap.Controller;
                return controller && bootstrap.View?.World != null;
            }

            // Polls once per frame for at most 90 real seconds, so time scale or paused simulation
            // cannot stretch the wait.
            var done = Time.realtimeSinceStartup + 90f;
            while (!SiteUp() && Time.realtimeSinceStartup < done) yield return null;
            if (!SiteUp() || bootstrap.CameraController == null)
            {
                Fail("no connected site with its dead trees within 90 s.");
                yield break;
            }
            // The warmup tour runs at most once per bootstrap; when it is already done the capture
            // goes straight on.
            if (!SiteWarmup.Done(bootstrap)) yield return SiteWarmup.Tour(bootstrap);

            IGraphicsMap map = bootstrap;
            map.OpenMap();
            // Reuses the deadline variable; the wait ends early once the map reports a problem
            // while no longer busy.
            done = Time.realtimeSinceStartup + CelGoatModelYaw;
            while (!map.OnMap && (map.Problem == null || map.Busy) &&
                   Time.realtimeSinceStartup < done) yield return null;
            if (!map.OnMap)
            {
                // Reports the map's problem first, then its busy text, and only then the timeout
                // wording.
                Fail("the graphics test map did not open: " +
                     (map.Problem ?? map.BusyText ?? "no answer within 180 s"));
                yield break;
            }

            var test = map.Tests.FirstOrDefault(t => t.id == name);
            // A missing test and a test without animals end the capture the same way, listing
            // every test id the map does have.
            if (test?.animals == null)
            {
                Fail($"the map has no test {name} with animals. It has: " +
                     string.Join(", ", map.Tests.Select(t => t.id)) + ".");
                yield break;
            }

            bootstrap.ShowGraphicsTest(test, false);
            // Null goat or chicken lists count as zero wanted, so a test with only one kind still
            // passes the standing check.
            var wantGoats = test.animals.goats?.Count ?? 0;
            var wantBirds = test.animals.chickens?.Count ?? 0;

            // Counts are lower bounds: more goats or chickens than the test asks for still count
            // as standing.
            bool StandingUp() =>
                (bootstrap.View?.ReviewGoats.Count() ?? 0) >= wantGoats &&
                (SiteAnimals.Active?.Chickens.Count ?? 0) >= wantBirds;

            done = Time.realtimeSinceStartup + 60f;
            while (!StandingUp() && Time.realtimeSinceStartup < done) yield return null;
            if (!StandingUp())
            {
                Fail("the test's animals did not stand within 60 s: " +
                     $"{bootstrap.View?.ReviewGoats.Count() ?? 0} of {wantGoats} goats, " +
                     $"{SiteAnimals.Active?.Chickens.Count ?? 0} chickens of {wantBirds}.");
                yield break;
            }

            var view = bootstrap.View;
            var deadTrees = view.DeadTrees;
            var site = bootstrap.Site;
            // Eight real seconds pass after the animals stand and before the tree is chosen and
            // anything is recorded.
            yield return new WaitForSecondsRealtime(8f);

            // The tree to drop: the first grown one among the cells nearest
            // the test's camera point.
            SiteData.Cell tree = null;
            JObject treeEntry = null;
            // Searches only the 40 cells nearest the camera, in order of distance, and keeps the
            // first holding a tree entry with growth 4 or more; a tree with no growth value counts
            // as growth 1 and is skipped. For example, cells at 2 m with growth 3 and at 5 m with
            // growth 6 give the one at 5 m.
            foreach (var cell in ActionJobs.OrderByDistance(site.cells, test.camera.x, test.camera.z).Take(40))
            {
                treeEntry = SiteRules.Entries(Torlavex.Net.WorldCells.Hex(controller.World, cell.index))
                                     .Where(e => e.Item1 == "tree" && (e.Item2["growth"]?.Value<int?>() ?? 1) >= 4)
                                     .Select(e => e.Item2).FirstOrDefault();
                if (treeEntry != null) { tree = cell; break; }
            }
            if (treeEntry == null)
            {
                Fail($"no big tree near the camera point of {name}.");
                yield break;
            }
            // The id ties the crash event to this tree; crashes of any other tree are ignored by
            // the handler below.
            var treeId = (string)treeEntry["id"];

            // Every animal watched: the goats first, then the chickens. The dog,
            // if any, joins below, once she is standing.
            var animals = new List<(string name, Transform root)>();
            // Every goat the view holds is watched, even beyond the wanted count, while only the
            // first wantBirds chickens are; indexes in the arrays below follow this order.
            var goatObjects = view.ReviewGoats.ToList();
            for (var g = 0; g < goatObjects.Count; g++)
                animals.Add(($"goat-{g + 1}", goatObjects[g].transform));
            for (var c = 0; c < wantBirds; c++)
                animals.Add(($"chicken-{c + 1}", SiteAnimals.Active.Chickens[c].Root.transform));

            // The dog the capture stages, when one is asked for: adopted, then
            // held at one place while the tree falls and the animals move.
            string dogId = null;
            var dogBreed = Argument("-windowTimberAnimalsDog");
            if (dogBreed != null)
            {
                // The dog ids already drawn are taken first, so the new one
                // can be told apart from them.
                controller.Submit(new JObject { ["type"] = "progression.god", ["on"] = true });
                var known = new HashSet<string>(view.AdoptedDogs?.Dogs.Select(d => d.Item1) ?? Enumerable.Empty<string>());
                var (dogOk, _, dogError) = controller.Submit(new JObject
                {
                    ["type"] = "dogs.adopt", ["breed"] = dogBreed, ["name"] = "Koa",
                });
                if (!dogOk)
                {
                    Fail($"dogs.adopt {dogBreed} was refused: {dogError}.");
                    yield break;
                }

                // A missing z falls back to 0.6, and an unparsable part falls back to its default
                // through ParseFloat.
                var at = (Argument("-windowTimberDogAt") ?? "128.6,0.6").Split(',');
                var dogPlace = new Vector2(
                    ParseFloat(at[0], 128.6f),
                    ParseFloat(at.Length > 1 ? at[1] : null, 0.6f));

                // Polls for up to 20 real seconds for a drawn dog whose id was not in the set
                // taken before adopting; FirstOrDefault on the tuples yields a default tuple whose
                // id is null, which keeps the loop going.
                done = Time.realtimeSinceStartup + 20f;
                while (Time.realtimeSinceStartup < done)
                {
                    dogId = view.AdoptedDogs?.Dogs.FirstOrDefault(d => !known.Contains(d.Item1)).Item1;
                    if (dogId != null) break;
                    yield return null;
                }
                if (dogId == null)
                {
                    Fail($"the adopted {dogBreed} was not drawn within 20 s.");
                    yield break;
                }

                // The Drive callback returns the same fixed state every time it is asked, so the
                // dog stays at dogPlace with zero heading and zero velocity for the whole run.
                view.AdoptedDogs.DrivenId = dogId;
                view.AdoptedDogs.Drive = _ => new DogState { position = dogPlace, forward = Vector2.up, velocity = Vector2.zero };
                // Four seconds let the driven dog reach her place before her transform is added as
                // the last watched animal.
                yield return new WaitForSecondsRealtime(4f);
                animals.Add(("dog-1", view.AdoptedDogs.Dogs.First(d => d.Item1 == dogId).Item2.transform));
                Debug.Log($"Timber animals capture: {dogId} ({dogBreed}) stands at " +
                          $"{dogPlace.x:0.0},{dogPlace.y:0.0}.");
            }

            // Fixed here, so every per-animal array below has one slot per goat, chicken and dog.
            var watched = animals.Count;
            // A non-positive fps turns pictures off, since the shot branch needs fps above zero;
            // the recording window is clamped to 5 to 120 s, default 45.
            var fps = Mathf.Max(0f, ParseFloat(Argument("-windowTimberFps"), 15f));
            var wanted = Mathf.Clamp(ParseFloat(Argument("-windowTimberSeconds"), 45f), 5f, 120f);
            var reaction = AnimalStartle.On;
            // Sound is turned on before waiting for the ambience, so calls during the fall can
            // reach its log.
            if (bootstrap.Controller != null) bootstrap.Controller.SoundOn = true;

            // Wait for the ambience to play, so every call made during the fall
            // lands in its log.
            for (var frames = 0; frames < 120 && Ambience.Current?.Playing != true; frames++) yield return null;
            var ambience = Ambience.Current;
            // The call log is created if absent so counts and reads below never see a null list on
            // a present ambience.
            if (ambience != null) ambience.CallLog ??= new List<string>();
            // Only calls logged after this count go to sounds.csv and are counted as squawks.
            var soundsBefore = ambience?.CallLog.Count ?? 0;

            Debug.Log($"Timber animals capture: {name}, {(string)treeEntry["id"]} " +
                      $"({(string)treeEntry["species"]}, growth {(int?)treeEntry["growth"]}) in {tree.index}, " +
                      $"{goatObjects.Count} goats and {wantBirds} chickens, the reaction " +
                      $"{(reaction ? "on" : "off (-animalStartle off)")}.");

            // Stays -1 until the handler sees this tree crash; every post-crash branch in the loop
            // tests it.
            var crashAt = -1f;
            var strike = Vector3.zero;

            void OnCrash(string id, Vector3 point, Vector3 direction, float size)
            {
                // Only the first crash of the chosen tree is kept; later events for it or other
                // trees leave the time and point untouched.
                if (id != treeId || crashAt >= 0f) return;
                crashAt = Time.realtimeSinceStartup;
                strike = point;
            }

            // Subscribed just before the loop and removed right after it, so the handler only sees
            // crashes during the recording.
            deadTrees.Crashed += OnCrash;

            var frames_ = new List<string> { "shot,seconds" };
            var animals_ = new List<string> { "frame,seconds,sinceCrash,animal,x,y,z,yaw" };

            // Where each animal stood on the first frame after the crash.
            var start = new Vector3[watched];
            var startYaw = new float[watched];

            // When each animal first moved after the crash; -1 s while it has not.
            var moved = Enumerable.Repeat(-1f, watched).ToArray();
            // Farthest horizontal distance and highest rise from the start; till and tilted hold
            // the previous frame's position and yaw for the stillness test.
            var farthest = new float[watched];
            var highest = new float[watched];
            var till = new Vector3[watched];
            var tilted = new float[watched];
            // Seconds since the crash at which all animals last came to rest, or -1.
            var tremorEnded = -1f;

            // The dog, when the capture adopted one: her first call after the
            // crash and the nearest a goat came to her. She is the last animal
            // watched.
            var dogWatch = dogId != null ? watched - 1 : -1;
            var dogBark = (call: (string)null, seconds: -1f);
            // Starts at the largest float, so any measured goat distance replaces it.
            var nearestDog = float.MaxValue;
            // A second cursor into the call log, advanced only while a dog is watched, used to
            // find her first call after the crash.
            var callsBefore = ambience?.CallLog.Count ?? 0;
            // Picture writes run as background tasks and are all awaited before any CSV or summary
            // is written.
            var writing = new List<Task>();

            // A short settle before the raze.
            var startedAt = Time.realtimeSinceStartup;
            const float settleSeconds = 2f;
            var settled = false;
            var startTaken = false;
            var frame = 0;
            var firstShot = 0;
            var nextShot = 0f;
            // Runs for the settle plus the wanted seconds at most; the loop can also break early
            // once the animals have rested after the crash.
            while (Time.realtimeSinceStartup - startedAt < settleSeconds + wanted)
            {
                var since = Time.realtimeSinceStartup - startedAt;

                // The raze is requested once, on the first frame at or past two seconds, with the
                // chosen cell and its x and z as the point.
                if (!settled && since >= settleSeconds)
                {
                    controller.SetTool(Tool.Raze);
                    controller.RequestRaze(new[] { tree }, new Vector2(tree.x, tree.z));
                    // The confirmation the raze asks for is answered at once:
                    // the player's Yes.
                    controller.ConfirmRazeJob((string)treeEntry["regionStatus"] != "invasive");
                    settled = true;
                    LongFrameLog.Note("the raze's Yes");
                }

                // Stays -1 until the crash, and is written as such in the animal rows.
                var tSinceCrash = crashAt >= 0f ? Time.realtimeSinceStartup - crashAt : -1f;
                var stillMoving = false;
                for (var a = 0; a < watched; a++)
                {
                    // A destroyed animal gets no row that frame and keeps its last tracked values.
                    if (animals[a].root == null) continue;
                    var position = animals[a].root.position;
                    var yaw = animals[a].root.eulerAngles.y;
                    animals_.Add($"{frame},{Format(since, "0.000")}," +
                                 $"{Format(tSinceCrash, "0.000")}," +
                                 $"{animals[a].name},{Format(position.x, "0.000")}," +
                                 $"{Format(position.y, "0.000")},{Format(position.z, "0.000")}," +
                                 $"{Format(yaw, "0.0")}");

                    // The start values are taken only once, on the first post-crash frame, because
                    // startTaken is set after all animals are seen.
                    if (crashAt >= 0f && !startTaken)
                    {
                        start[a] = till[a] = position;
                        startYaw[a] = tilted[a] = yaw;
                    }
                    if (crashAt >= 0f)
                    {
                        var distance = new Vector2(position.x - start[a].x, position.z - start[a].z).magnitude;
                        // The first frame that passes any threshold sets the time, for example
                        // 0.05 m of horizontal step, more than 4 degrees of turn or 0.03 m of
                        // rise; it is never overwritten.
                        if (moved[a] < 0f)
                        {
                            // The time an animal began moving: a step, a turn or a lift.
                            if (distance > 0.03f || Mathf.Abs(Mathf.DeltaAngle(yaw, startYaw[a])) > 4f ||
                                position.y - start[a].y > 0.03f)
                                moved[a] = tSinceCrash;
                        }
                        farthest[a] = Mathf.Max(farthest[a], distance);
                        highest[a] = Mathf.Max(highest[a], position.y - start[a].y);

                        // Still moving since the last frame.
                        var step = position - till[a];
                        // One animal stepping over 0.002 m or turning over half a degree since the
                        // last frame counts the whole group as still moving.
                        if (step.magnitude > 0.002f || Mathf.Abs(Mathf.DeltaAngle(yaw, tilted[a])) > 0.5f)
                            stillMoving = true;
                        till[a] = position;
                        tilted[a] = yaw;
                    }
                }
                // Set after the animal loop so every animal takes its start on the same frame.
                if (crashAt >= 0f) startTaken = true;

                // The goat distance uses only x and z, measured every frame, before and after the
                // crash alike.
                if (dogWatch >= 0 && animals[dogWatch].root != null)
                {
                    var p = animals[dogWatch].root.position;
                    for (var g = 0; g < goatObjects.Count; g++)
                        if (goatObjects[g] != null)
                            nearestDog = Mathf.Min(nearestDog,
                                new Vector2(p.x - goatObjects[g].transform.position.x,
                                            p.z - goatObjects[g].transform.position.z).magnitude);

                    if (ambience != null)
                        while (callsBefore < ambience.CallLog.Count)
                        {
                            // A call counts as the dog's when its fourth comma field equals her
                            // id; only the first after the crash is kept, with the seconds since
                            // the crash.
                            if (crashAt >= 0f && dogBark.call == null &&
                                ambience.CallLog[callsBefore].Split(',')[3] == dogId)
                                dogBark = (ambience.CallLog[callsBefore], Time.realtimeSinceStartup - crashAt);
                            // Calls are consumed even before the crash, so pre-crash calls can
                            // never count as her first call after it.
                            callsBefore++;
                        }
                }

                // The first still frame sets the rest time, later still frames keep it, and any
                // movement resets it to -1.
                if (crashAt >= 0f)
                    // When the animals last came to rest; -1 while any still moves.
                    tremorEnded = stillMoving ? -1f :
                        tremorEnded < 0f ? tSinceCrash : tremorEnded;

                // Stops once more than 6 s have passed since the crash and the animals have rested
                // over 3 s; for example a rest starting at 4 s ends the run after 7 s.
                if (crashAt >= 0f && tSinceCrash > 6f && tremorEnded >= 0f && tSinceCrash - tremorEnded > 3f)
                    break;

                if (fps > 0f && since >= nextShot)
                {
                    // Advances by one period but never lags over half a period behind; at 15 fps
                    // with nextShot 0.5 and since 1.0, it becomes 0.9667 instead of 0.5667, so
                    // late frames do not trigger a burst of shots.
                    nextShot = Mathf.Max(nextShot + 1f / fps, since - 0.5f / fps);
                    // The canvas is read at the end of the frame, so the picture holds this
                    // frame's rendering.
                    yield return new WaitForEndOfFrame();

                    var picture = CanvasShot();
                    // Pixels and size are copied out before the texture is destroyed, so the
                    // background encoder never touches it.
                    var pixels = picture.GetRawTextureData<byte>().ToArray();
                    var format = picture.graphicsFormat;
                    var width = (uint)picture.width;
                    var height = (uint)picture.height;
                    Destroy(picture);
                    // Shots are numbered from zero with four digits, and frames.csv maps each
                    // number to its seconds.
                    var path = Path.Combine(shots, $"{firstShot:0000}.jpg");
                    writing.Add(Task.Run(() =>
                        File.WriteAllBytes(path, ImageConversion.EncodeArrayToJPG(pixels, format, width, height))));
                    frames_.Add($"{firstShot},{Format(since, "0.000")}");
                    firstShot++;
                }
                else yield return null;
                frame++;
            }
            deadTrees.Crashed -= OnCrash;

            // Every picture must be on disk before the answer is counted.
            var drained = Task.WhenAll(writing);
            while (!drained.IsCompleted) yield return null;
            // A single failed write fails the capture before any CSV or summary is written.
            if (drained.IsFaulted)
            {
                Fail("a frame was not written: " + drained.Exception?.GetBaseException().Message);
                yield break;
            }
            File.WriteAllLines(Path.Combine(shots, "frames.csv"), frames_);
            File.WriteAllLines(Path.Combine(shots, "animals.csv"), animals_);
            // The long-frame log is written only when it is on, with lines taken relative to the
            // recording's start.
            if (LongFrameLog.On)
                File.WriteAllLines(Path.Combine(shots, "long-frames.txt"), LongFrameLog.Lines(startedAt));

            // What every watched animal did, which the pictures do not say.
            var animalsJson = new JArray();
            var moving = 0;
            var near = 0;
            var chickensNear = 0;
            for (var a = 0; a < watched; a++)
            {
                // Horizontal distance from the animal's start to the strike point, or -1 when
                // there was no crash.
                var offset = crashAt >= 0f
                    ? new Vector2(start[a].x - strike.x, start[a].z - strike.z).magnitude : -1f;
                var didMove = moved[a] >= 0f;
                // Moving animals are split by a 15 m reach: within it they count as moving, beyond
                // it as near.
                if (didMove && offset <= 15f) moving++;
                if (didMove && offset > 15f) near++;
                // Chickens within reach are counted whether or not they moved; they set the
                // expectation of a squawk.
                if (animals[a].name.StartsWith("chicken-") && offset >= 0f && offset <= 15f) chickensNear++;
                animalsJson.Add(new JObject
                {
                    ["animal"] = animals[a].name,
                    ["metersFromStrike"] = Math.Round(offset, 2),
                    ["within"] = offset <= 15f,
                    ["firstMoveMs"] = didMove ? (int?)Mathf.RoundToInt(moved[a] * 1000f) : null,
                    ["farthestMeters"] = Math.Round(farthest[a], 2),
                    ["highestMeters"] = Math.Round(highest[a], 2),
                    ["endedMetersAway"] =
                        Math.Round(new Vector2(till[a].x - start[a].x, till[a].z - start[a].z).magnitude, 2)
                });
            }

            // The calls heard since the ambience started playing.
            var callLog = ambience != null
                ? ambience.CallLog.Skip(soundsBefore).ToList() : new List<string>();
            // The header is written even when no ambience played and the log is empty.
            File.WriteAllLines(Path.Combine(shots, "sounds.csv"),
                new[] { "seconds,id,clip,from,meters" }.Concat(callLog));
            // A squawk is a logged call whose second comma field is "chicken-squawk".
            var squawks = callLog.Count(line => line.Split(',')[1] == "chicken-squawk");

            // What went wrong, or nothing.
            var failed = crashAt < 0f
                ? $"{treeId} did not crash within {wanted:0} s of its raze"
                : reaction && moving == 0 ? "no animal within reach of the strike moved"
                : near > 0 ? $"{near} animals beyond reach of the strike moved"
                : !reaction && moving > 0 ? $"{moving} animals moved with the reaction off"
                : reaction && chickensNear > 0 && squawks == 0 ?
                  $"none of the {chickensNear} chickens within reach of the strike squawked " +
                  $"(sound {(ambience != null && ambience.Playing ? "on" : "off")})"
                : !reaction && squawks > 0 ? $"{squawks} squawks played with the reaction off"
                : null;

            // The strike point is converted from Unity coordinates to site x and z for the
            // summary.
            var (sx, sz) = SiteFrame.FromUnity(strike);
            // Crash seconds are measured from the recording's start, and the strike is null
            // without a crash.
            File.WriteAllText(Path.Combine(shots, "summary.json"), new JObject
            {
                ["test"] = name,
                ["tree"] = treeId,
                ["species"] = (string)treeEntry["species"],
                ["reaction"] = reaction,
                ["fps"] = fps,
                ["shots"] = firstShot,
                ["crashSeconds"] = crashAt >= 0f ? (double?)Math.Round(crashAt - startedAt, 3) : null,
                ["strike"] = crashAt >= 0f ? new JObject { ["x"] = Math.Round(sx, 2), ["z"] = Math.Round(sz, 2) } : null,
                ["tree_x"] = Math.Round(tree.x, 2),
                ["tree_z"] = Math.Round(tree.z, 2),
                ["soundOn"] = ambience != null && ambience.Playing,
                ["squawks"] = squawks,
                ["animals"] = animalsJson,
                ["failed"] = failed,
                ["dog"] = dogId == null ? null : new JObject
                {
                    ["id"] = dogId,
                    ["breed"] = dogBreed,
                    ["calls"] = callLog.Count(u => (u.Split(',')[1] == "dog-bark" && u.Split(',')[3] == dogId) ||
                        (u.Split(',')[1] == "dog-death" && u.Split(',')[3] == dogId)),
                    ["barks"] = callLog.Count(u => u.Split(',')[1] == "dog-bark" && u.Split(',')[3] == dogId),
                    ["firstBarkAfterCrashSeconds"] = dogBark.call != null
                        ? (double?)Math.Round(dogBark.seconds, 3) : null,
                    ["firstBark"] = dogBark.call,
                    ["leastLevelMetersToAGoat"] = goatObjects.Count > 0
                        ? (double?)Math.Round(nearestDog, 2) : null
                }
            }.ToString());
            // The summary is written before failing, so a failed run still leaves its evidence on
            // disk.
            if (failed != null) { Fail($"{failed}."); yield break; }

            Debug.Log($"Timber animals capture: done, {firstShot} pictures, {moving} animals moved, {squawks} squawks.");
            // Only a run that passes every rule quits with code zero.
            Application.Quit(0);
        }
    }
}
