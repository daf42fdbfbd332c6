/*
 * Three capture coroutines, each polling live world state once per frame against a real-time
 * deadline, posing the camera and saving pictures for review. The fence run sends every shot and
 * event poll through one ExposeCell. It waits for a newly broken segment and lets 1.9 s of server
 * time pass before the worn shot. It then lays the Fence tool's leg and waits until the segment
 * stands and has left the broken list. The goat call picks a free standing goat and shoots four
 * frames around SpeakForReview with the near clip narrowed. The goat jump follows one goat on a
 * jump route, keeps a raw frame as each JumpPhases distance is passed, and encodes the PNGs and
 * jump.json only after the run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using USite = Torlavex.World.SiteData;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        /// <summary>A fence segment wears out and is mended: the capture waits for
        /// a segment to break on this client, photographs it worn, then mends it
        /// through MassActions.FenceLegs, the Fence tool's own legs between the
        /// segment's two posts, and photographs it standing again.</summary>
        private IEnumerator CaptureFenceWear(WorldView view, Camera camera, RenderTexture target, Texture2D readback,
            int width, int height, string output, string argument)
        {
            // The argument must be exactly five comma-separated numbers, read with the invariant
            // culture so a decimal point parses the same in every locale; for example
            // "90,12.5,-3,14,-2" gives a 90 s wait, eye (12.5,-3) and look (14,-2).
            string[] parts = argument.Split(',');
            float[] numbers = new float[parts.Length];
            // When the count is not five, parsed starts false, the loop never runs and the error
            // below fires.
            bool parsed = parts.Length == 5;
            for (int i = 0; parsed && i < parts.Length; i++)
                parsed = float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]);
            // A zero or negative wait is refused along with unparsable parts.
            if (!parsed || numbers[0] <= 0f)
            {
                Debug.LogError($"-captureFenceWear {argument}: give SECONDS,EX,EZ,LX,LZ (browser frame), as fence-scene.mjs prints it.");
                yield break;
            }
            float seconds = numbers[0];
            // One ExposeCell carries the camera, target, readback, size and output for every shot
            // and event read in this run.
            FenceWearCapture evidence = new FenceWearCapture { view = view, camera = camera, target = target, readback = readback, width = width, height = height, output = output, capture = this };
            (float ex, float ez, float lx, float lz) = (numbers[1], numbers[2], numbers[3], numbers[4]);
            // The eye stands 1.6 above the ground under it, and it looks at a point
            // AdoptedChaseFit above the ground under the look position, both converted from the
            // browser frame by SiteFrame.ToUnity.
            camera.transform.position = SiteFrame.ToUnity(ex, bootstrap.GroundY(ex, ez) + 1.6f, ez);
            camera.transform.LookAt(SiteFrame.ToUnity(lx, bootstrap.GroundY(lx, lz) + AdoptedChaseFit, lz));

            // The frame records for this run start empty before the first shot.
            evidence.frames = new JArray();
            yield return evidence.Shoot("fence-1-before");

            // The segments already worn out when the wait begins: only one that
            // breaks after this counts.
            HashSet<string> before = new HashSet<string>(
                evidence.List("brokenFenceSegments").OfType<JObject>().Select(entry => (string)entry["key"]));
            // The standing count is only logged; nothing below depends on it.
            Debug.Log($"Capture: waiting up to {seconds:0} s for a fence segment to wear out ({evidence.List("fenceSegments").Count} stand).");

            // The wait is measured in real time, so it ends after the given seconds even if frames
            // are slow.
            float deadline = Time.realtimeSinceStartup + seconds;
            JObject worn = null;
            while (worn == null && Time.realtimeSinceStartup < deadline)
            {
                // Events() runs before every read of the broken list, so each frame's check
                // follows the latest poll.
                evidence.Render();
                // A segment qualifies only if its key was not already broken when the wait began
                // and Standing still reports it true; the first such entry wins.
                worn = evidence.List("brokenFenceSegments").OfType<JObject>()
                    .FirstOrDefault(entry => !before.Contains((string)entry["key"]) && evidence.IsStanding((string)entry["key"]));
                if (worn == null)
                    yield return null;
            }
            if (worn == null)
            {
                Debug.LogError($"Capture: no fence segment wore out within {seconds:0} s.");
                // The failure is recorded with no segment key and reason "no-wear", then the
                // application exits with code 3.
                evidence.WriteResult(null, "no-wear");
                Application.Quit(3);
                yield break;
            }

            // The key holds the segment's two post cell indices joined by '|', which are split
            // apart before the mend.
            string legs = (string)worn["key"];
            Debug.Log($"Capture: {legs} wore out (brokenAt {worn["brokenAt"]}, vanishAt {worn["vanishAt"]}).");
            // The broken event carries its own server time, so the wait below is
            // the game's, not this client's wall clock: a slow frame then ends the
            // wait late rather than the picture early.
            double brokenAt = worn["brokenAt"] ?.ToObject<double?>() ?? bootstrap.ServerNow;

            // The worn shot is taken 1.9 s of server time after the break.
            while (bootstrap.ServerNow < brokenAt + 1900)
            {
                // Events keep being polled through the server-time wait, so the lists are current
                // when the worn shot is taken.
                evidence.Render();
                yield return null;
            }
            yield return evidence.Shoot("fence-2-worn");

            // The mend needs exactly two posts, both found among this site's cells, and a site
            // controller; otherwise the run ends as "no-mend" with exit code 3.
            string[] posts = legs.Split('|');
            Dictionary<string, USite.Cell> cells = bootstrap.Site.CellsByIndex;
            if (posts.Length != 2 || !cells.TryGetValue(posts[0], out USite.Cell from) || !cells.TryGetValue(posts[1], out USite.Cell to)
                || bootstrap.Controller == null)
            {
                Debug.LogError($"Capture: cannot mend {legs}: its posts are not on this site, or there is no site controller.");
                evidence.WriteResult(legs, "no-mend");
                Application.Quit(3);
                yield break;
            }

            // The player's act: the Fence tool's own legs between the segment's
            // two posts. The picture shows the segment standing again once the
            // site has written it.
            MassActions.Result mend = MassActions.FenceLegs(bootstrap.Controller, new List<USite.Cell> { from, to });
            // Queued and refused counts are only logged: a refused leg is not treated as failure
            // here, and the wait below decides the outcome.
            Debug.Log($"Capture: the Fence tool connects {posts[0]} to {posts[1]}: {mend.Queued} queued, {mend.Refused} refused {mend.RefusedReason}");

            // A real-time limit of 60 seconds for the site to write the mended segment.
            float deadlineMs = Time.realtimeSinceStartup + 60f;
            // The segment counts as mended only when it is standing and its key no longer appears
            // among the broken segments.
            while ((!evidence.IsStanding(legs) || evidence.List("brokenFenceSegments").OfType<JObject>().Any(entry => (string)entry["key"] == legs)) && Time.realtimeSinceStartup < deadlineMs)
            {
                evidence.Render();
                yield return null;
            }
            // The same test is repeated because the loop above also ends when the deadline passes.
            if (!evidence.IsStanding(legs) || evidence.List("brokenFenceSegments").OfType<JObject>().Any(entry => (string)entry["key"] == legs))
            {
                Debug.LogError($"Capture: {legs} did not stand again within 60 s of the Fence tool's leg.");
                evidence.WriteResult(legs, "no-mend");
                Application.Quit(3);
                yield break;
            }
            yield return evidence.Shoot("fence-3-mended");

            // Success is recorded under the segment key with reason "mended".
            evidence.WriteResult(legs, "mended");
            Debug.Log($"Captured the wear and mend of {legs}");
        }

        /// <summary>A goat's call: a standing goat is found, the near clip opened,
        /// and frames are taken around the call it speaks for review — shut, then
        /// open-1 to open-3. The near clip is restored however the capture ends.</summary>
        private IEnumerator CaptureGoatCall(WorldView view, Camera camera, RenderTexture target, Texture2D readback,
            int width, int height, string output)
        {
            // The search polls every 0.25 s of real time for up to 60 s.
            float deadline = Time.realtimeSinceStartup + 60f;
            string id = null;
            GameObject goat = null;
            while (goat == null && Time.realtimeSinceStartup < deadline)
            {
                // Any goat standing free in the world: present, alive and on no route.
                foreach ((string candidate, GameObject instance, JObject state) in view.Goats)
                {
                    // Missing, inactive or dead goats are skipped.
                    if (instance == null || !instance.activeInHierarchy || state?["deathAt"] != null)
                        continue;
                    // A goat with no motion path is taken as standing; a goat with no state at all
                    // also passes this test.
                    if ((state?["motion"] as JObject)?["path"] == null)
                    {
                        (goat, id) = (instance, candidate);
                        // The break leaves only the foreach; the while then ends because goat is
                        // set.
                        break;
                    }
                }
                if (goat == null)
                    yield return new WaitForSecondsRealtime(0.25f);
            }
            if (goat == null)
            {
                Debug.LogError("Capture: no standing goat within 60 s.");
                yield break;
            }

            // The near clip opens so the goat can be seen as close as a figure is.
            float savedNear = camera.nearClipPlane;
            // Whatever the camera had before is held in savedNear and put back in the finally
            // block.
            camera.nearClipPlane = 0.05f;
            try
            {
                // One second of real time passes before the shut frame.
                yield return new WaitForSecondsRealtime(1f);
                ShootCall("shut", view, camera, target, readback, width, height, output, id, goat);
                // The open frames follow the call at 0.25, 0.6 and 1.0 s of real time, as the
                // waits below add up.
                view.SpeakForReview(id, 3f);
                yield return new WaitForSecondsRealtime(0.25f);
                ShootCall("open-1", view, camera, target, readback, width, height, output, id, goat);
                yield return new WaitForSecondsRealtime(0.35f);
                ShootCall("open-2", view, camera, target, readback, width, height, output, id, goat);
                yield return new WaitForSecondsRealtime(0.4f);
                ShootCall("open-3", view, camera, target, readback, width, height, output, id, goat);
            }
            finally
            {
                // A failure here must not strand the camera with the opened near clip.
                camera.nearClipPlane = savedNear;
            }
            Debug.Log($"Captured the call of {id}");
        }

        /// <summary>A goat's jump: waits for a goat on a route with a jump, poses
        /// the camera at the given place or on the crossing, and takes one frame
        /// per jump phase. The frames and jump.json are written with each frame's
        /// distance from the crossing, its height above the ground and whether the
        /// near ground had settled.</summary>
        private IEnumerator CaptureGoatJump(WorldView view, Camera camera, RenderTexture target, Texture2D readback,
            int width, int height, string output, string argument)
        {
            // The argument must be one number (SECONDS) or five (SECONDS,EX,EZ,LX,LZ), each parsed
            // with the invariant culture, and the first must be positive.
            string[] parts = argument.Split(',');
            float[] numbers = new float[parts.Length];
            // Split always yields at least one part, so the count and positive-seconds checks run
            // on the first pass and a bad count fails there.
            for (int i = 0; i < parts.Length; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])
                    || (parts.Length != 1 && parts.Length != 5) || numbers[0] <= 0f)
                {
                    Debug.LogError($"-captureGoatJump {argument}: give SECONDS, or SECONDS,EX,EZ,LX,LZ (browser frame).");
                    yield break;
                }

            // A fixed camera from the argument, or one placed on the crossing once
            // a jumping goat is found.
            (Vector2 eye, Vector2 look)? site = parts.Length == 5
                ? (new Vector2(numbers[1], numbers[2]), new Vector2(numbers[3], numbers[4])) : null;
            // A fixed pose is applied before the wait and temporal history reset, so the rendering
            // during the search already shows that view.
            if (site.HasValue)
            {
                Pose(site.Value, camera);
                ResetTemporalHistory(camera);
            }
            // The search deadline uses the SECONDS value in real time.
            float deadline = Time.realtimeSinceStartup + numbers[0];

            string id = null;
            JObject route = null;
            while (route == null && Time.realtimeSinceStartup < deadline)
            {
                // Keep rendering while the world gathers, so the scene settles
                // before the jump.
                Surroundings.QueueAll();
                VegetationRenderer.QueueAll();
                camera.Render();
                foreach ((string candidate, GameObject instance, JObject state) in view.Goats)
                {
                    // Unlike the call capture, inactive goats are accepted here; only missing or
                    // dead ones are skipped.
                    if (instance == null || state?["deathAt"] != null)
                        continue;
                    // Any goat whose motion carries a jump entry is taken, and its motion becomes
                    // the route followed below.
                    if (state?["motion"] is JObject walk && walk["jump"] != null)
                    {
                        (id, route) = (candidate, walk);
                        break;
                    }
                }
                if (route == null)
                    yield return null;
            }
            if (route == null)
            {
                Debug.LogWarning($"Capture: no goat on a jump route within {numbers[0]:0} s.");
                // With a fixed camera the last rendered view is still saved as jump-none.png;
                // without one nothing is written.
                if (site.HasValue)
                {
                    RenderTexture.active = target;
                    readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                    File.WriteAllBytes(Path.Combine(output, "jump-none.png"), readback.EncodeToPNG());
                    Debug.Log("Captured jump-none");
                }
                yield break;
            }

            // The route needs at least three points and a jump key naming two cells on this site.
            JArray points = (JArray)route["points"];
            string[] crossing = ((string)route["jump"]).Split('|');
            if (points.Count < 3 || crossing.Length != 2
                || !bootstrap.Site.CellsByIndex.TryGetValue(crossing[0], out USite.Cell onCell)
                || !bootstrap.Site.CellsByIndex.TryGetValue(crossing[1], out USite.Cell offCell))
            {
                Debug.LogError($"Capture: {id}'s jump route {route["id"]} has no crossing on this site.");
                yield break;
            }
            // The route's first three points: the two sides of the crossing and the rise.
            Vector2 onSide = JumpPoint(points, 0), offSide = JumpPoint(points, 1), rise = JumpPoint(points, 2);
            // over is the distance between the two sides of the crossing, logged as the distance
            // to the rail and subtracted from the route distance below.
            float over = Vector2.Distance(onSide, offSide);

            (Vector2 eye, Vector2 look) pose = site ?? JumpCamera(onSide, offSide, rise, new Vector2(onCell.x, onCell.z), new Vector2(offCell.x, offCell.z));
            // The pose from the argument is kept if given; otherwise JumpCamera places it from the
            // crossing points and cells.
            Pose(pose, camera);
            ResetTemporalHistory(camera);
            Debug.Log($"Capture: {id} jumps {route["path"]?[0]} > {route["path"]?[1]} over {route["jump"]}, {over:0.00} m to the rail; " +
                      $"camera {pose.eye.x:0.00},{pose.eye.y:0.00} looking at {pose.look.x:0.00},{pose.look.y:0.00}");

            // Frames are kept as raw bytes during the jump, so PNG encoding and file writes run
            // only after the goat has been followed.
            List<(string name, byte[] frame, float distance, float height, bool settled)> frames = new List<(string, byte[], float, float, bool)>();
            int next = 0;
            // A 30 s real-time cutoff bounds the whole jump.
            float cutoff = Time.realtimeSinceStartup + 30f;
            while (next < JumpPhases.Length && Time.realtimeSinceStartup < cutoff)
            {
                Surroundings.QueueAll();
                VegetationRenderer.QueueAll();
                camera.Render();
                JObject gone = null;
                GameObject body = null;
                foreach ((string candidate, GameObject instance, JObject state) in view.Goats)
                {
                    // The same goat is looked up by id each frame to read its current state and
                    // body.
                    if (candidate == id)
                    {
                        gone = state;
                        body = instance;
                        break;
                    }
                }
                // The run stops if the goat is gone, has no motion, or its motion is now a
                // different route.
                if ((gone?["motion"] is not JObject walk) || (string)walk["id"] != (string)route["id"])
                {
                    Debug.LogError($"Capture: {id} left its jump route before {JumpPhases[next].name}.");
                    break;
                }
                // The position is sampled at the server's current time, not the client clock.
                GoatMotion.Sample at = GoatMotion.SampleAt(gone, bootstrap.ServerNow);
                JArray distances = (JArray)walk["distances"];
                // A finished sample uses the route's last cumulative distance; otherwise a missing
                // distance counts as zero. For example, with over 1.2 and a sampled distance 1.5,
                // along is 0.3.
                float along = (float)((at.Done ? (double)distances[distances.Count - 1] : at.Distance.GetValueOrDefault()) - over);

                // Phases are taken in order, each once along reaches its distance.
                if (along >= JumpPhases[next].progress)
                {
                    // The pixels read are those just rendered by camera.Render this frame.
                    RenderTexture.active = target;
                    readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                    (float atX, float atZ) = SiteFrame.FromUnity(body.transform.position);
                    // The lift is the body's height above the ground under its site position.
                    float lift = body.transform.position.y - bootstrap.GroundY(atX, atZ);
                    // Phases passed within the same frame are logged and skipped: if along reaches
                    // two phase distances at once, the first is logged and the frame takes the
                    // second's name.
                    while (next + 1 < JumpPhases.Length && along >= JumpPhases[next + 1].progress)
                        Debug.Log($"Capture: {JumpPhases[next++].name} passed within one frame.");
                    // NearGround.Settled is recorded with each frame at the moment it was read.
                    frames.Add((JumpPhases[next].name, readback.GetRawTextureData<byte>().ToArray(), along, lift, NearGround.Settled));
                    next++;
                }
                // Done: end the run.
                if (at.Done)
                    break;
                // One frame passes before the next sample.
                yield return null;
            }

            JArray frameRecords = new JArray();
            List<string> cold = new List<string>();
            foreach ((string name, byte[] pixels, float along, float lift, bool settled) in frames)
            {
                // The stored bytes go back into the same readback texture they came from, so each
                // frame encodes at that texture's size and format.
                readback.LoadRawTextureData(pixels);
                File.WriteAllBytes(Path.Combine(output, $"jump-{name}.png"), readback.EncodeToPNG());
                frameRecords.Add(new JObject
                {
                    ["name"] = name,
                    ["fromCrossing"] = Math.Round(along, 3),
                    ["height"] = Math.Round(lift, 3),
                    ["settled"] = settled
                });
                // Unsettled frames are collected by name for the warning below.
                if (!settled)
                    cold.Add(name);
            }
            // A frame whose near ground had not settled can show the far ground:
            // the file is still written and named, and the frame is marked.
            if (cold.Count > 0)
                Debug.LogWarning($"Capture: the near ground had not settled around the camera at {string.Join(", ", cold)}: those pictures can show the far ground. Give the camera (SECONDS,EX,EZ,LX,LZ) to stand there before the jump.");
            // jump.json holds the goat id, the whole route object and one record per kept frame,
            // with distances and heights rounded to three decimals.
            File.WriteAllText(Path.Combine(output, "jump.json"), new JObject
            {
                ["goat"] = id,
                ["route"] = route,
                ["frames"] = frameRecords
            }.ToString());
            // Fewer frames than phases remain when the goat left its route, the cutoff passed, the
            // route finished early or phases passed within one frame.
            Debug.Log($"Captured the jump of {id}: {frames.Count} of {JumpPhases.Length} phases");
        }

        /// <summary>Stands the eye 1.6 m over the ground and looks at the look point AdoptedChaseFit over it.</summary>
        void Pose((Vector2 eye, Vector2 look) at, Camera camera)
        {
            camera.transform.position = SiteFrame.ToUnity(at.eye.x, bootstrap.GroundY(at.eye.x, at.eye.y) + 1.6f, at.eye.y);
            camera.transform.LookAt(SiteFrame.ToUnity(at.look.x, bootstrap.GroundY(at.look.x, at.look.y) + AdoptedChaseFit, at.look.y));
        }

        /// <summary>A route point, [x, z], as a site position.</summary>
        static Vector2 JumpPoint(JArray points, int i) => new Vector2((float)points[i][0], (float)points[i][1]);

        /// <summary>Frames the goat's head from 1.5 m before it and writes call-NAME.png.</summary>
        static void ShootCall(string name, WorldView view, Camera camera, RenderTexture target, Texture2D readback,
            int width, int height, string output, string id, GameObject goat)
        {
            var head = goat.transform.position + Vector3.up * 0.6f;
            camera.transform.position = head + goat.transform.forward * 1.5f;
            camera.transform.LookAt(head);
            Surroundings.QueueAll();
            VegetationRenderer.QueueAll();
            camera.Render();
            RenderTexture.active = target;
            readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            readback.Apply();
            File.WriteAllBytes(Path.Combine(output, $"call-{name}.png"), readback.EncodeToPNG());
        }
    }
}
