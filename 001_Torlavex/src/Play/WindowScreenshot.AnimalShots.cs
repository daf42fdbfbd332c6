/*
 * Camera, logging and setup helpers nested in WindowScreenshot, each holding public fields that
 * the capture coroutines fill in before calling its methods. PlacementScope frames a point from two
 * headings and saves one PNG per heading. DogWalkShots builds JSON dog rows, advances a manual or
 * millisecond clock every frame and keeps the camera on the dog's head. EventShots aims at a
 * wildlife event, and PortraitShots follows an animal and logs the portrait's layout per
 * screenshot. ForestFloorShots finds bare ground, then plants, grows and counts cells. The event
 * and forest-floor runs end by writing their log lines to output/log.txt and passing the exit code
 * to Application.Quit.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Ground;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        private sealed partial class PlacementScope
        {
            /// <summary>
            /// Returns the name of the placed item closest to the body, ranked by the squared
            /// distance between its position and the body's Nearest point to it. First throws when
            /// placed is empty; on ties the earlier item wins because OrderBy is stable.
            /// </summary>
            internal string NearestPlaced(Torlavex.Live.DecorSpace.Body body)
            {
                return placed.OrderBy((p) =>
                {
                    var closest = body.Nearest(p.Item2);
                    return (closest - p.Item2).sqrMagnitude;
                }).First().Item1;
            }

            /// <summary>
            /// Coroutine that photographs the point at from two headings and saves one file per
            /// heading as name plus suffix. The camera controller is disabled so it cannot move the
            /// main camera between the pose and the capture. The field of view and the controller
            /// are restored afterwards.
            /// </summary>
            internal System.Collections.IEnumerator ShootPair(string name, UnityEngine.Vector3 at, float distance)
            {
                var view = UnityEngine.Camera.main;
                var fov = view.fieldOfView;
                camera.enabled = false;
                // A narrow 25-degree view makes the subject larger at the same distance; the old
                // value is kept in fov.
                view.fieldOfView = 25f;
                // Each pair is a file suffix and a heading angle in radians: 0.6 for the plain
                // name and CarryProbeSeconds for the -b file.
                foreach ((string suffix, float c) in new[] { ("", 0.6f), ("-b", Torlavex.Play.WindowScreenshot.CarryProbeSeconds) })
                {
                    // Points from the target toward the camera: sin and cos of the angle on the
                    // ground plane plus a fixed 0.36 rise, so the camera looks down. The vector is
                    // not normalised. With c = 0.6 and distance 10, the offset is about (5.6, 3.6,
                    // 8.3), so the camera ends about 10.6 m away.
                    var heading = new UnityEngine.Vector3(UnityEngine.Mathf.Sin(c), 0.36f, UnityEngine.Mathf.Cos(c));
                    view.transform.position = at + heading * distance;
                    view.transform.LookAt(at);
                    // Two updates let the scene catch up with the new pose, and the end-of-frame
                    // wait lets rendering finish before SaveShot runs.
                    yield return null;
                    yield return null;
                    yield return new UnityEngine.WaitForEndOfFrame();
                    Torlavex.Play.WindowScreenshot.SaveShot(output, name + suffix + ".png");
                }

                view.fieldOfView = fov;
                camera.enabled = true;
                // Hands the view back to the controller and frames frameAt with 7, 0.5 and 0.6,
                // then waits one frame so the call takes effect before the coroutine ends.
                camera.Frame(frameAt, 7f, 0.5f, 0.6f);
                yield return null;
            }

            /// <summary>
            /// Returns the position of the single resting creature on this perch, or null. It
            /// returns null when there are no creatures, when a chicken is within 0.7 m of the
            /// perch site, or when more than one creature matches, so only an unambiguous match is
            /// returned.
            /// </summary>
            internal System.Nullable<UnityEngine.Vector3> RestingBirdAt(Torlavex.Live.DecorSpace.Perch perch)
            {
                var wild = living?.Creatures;
                if (wild == null) return null;
                if (scene.Chickens.Any((c) => (c.position - perch.Site).sqrMagnitude < (float)(0.7 * 0.7))) return null;
                System.Nullable<UnityEngine.Vector3> found = null;
                // TryPose is called with rising indices until it returns false, and every pose is
                // read at the same wild.Time.
                for (int index = 0; wild.TryPose(index, wild.Time, out var p); index += 1)
                    if (p.resting && p.legs > 0.5f && (p.position - perch.Top).sqrMagnitude < (float)(0.3 * 0.3))
                    {
                        // A second match makes the answer ambiguous, so null is returned at once.
                        if (found != null) return null;
                        found = p.position;
                    }

                return found;
            }
        }

        /// <summary>
        /// Pairs one chicken with the DecorShots used to test the space around it; both fields must
        /// be set before either method is called.
        /// </summary>
        private sealed class ChickenSlot
        {
            public Torlavex.Live.ChickenState c;
            public Torlavex.Play.WindowScreenshot.PlacementScope shots;
            public ChickenSlot()
            {
            }

            internal bool IsNeighbor(Torlavex.Live.ChickenState o)
            {
                // Another chicken is a neighbour when it is not away and lies within 6 m, compared
                // as squared distances against 36. The chicken itself also passes whenever it is
                // not away.
                return (!o.away && (o.position - c.position).sqrMagnitude < 6f * 6f);
            }

            internal bool FitsOffset(System.ValueTuple<string, UnityEngine.Vector2, int> s)
            {
                // Tests the spot offset from the chicken by the tuple's Vector2; the string and
                // int parts are not read here.
                return shots.IsFree(c.position + s.Item2);
            }
        }

        /// <summary>
        /// Setup for dog walk shots. A bootstrapped site's dog is driven by a manual clock, or an
        /// adopted dog is fed JSON rows. The capture code fills the fields.
        /// </summary>
        private sealed class DogWalkShots
        {
            public Torlavex.SiteBootstrap bootstrap;
            public Torlavex.Live.SiteAnimals animals;
            public float bridgeYaw;
            public Torlavex.Play.CapturePlace.Found place;
            public Torlavex.World.SiteData site;
            public string breed;
            public string home;
            /// <summary>
            /// Arrival time on the same millisecond scale as clock; once clock reaches it,
            /// StepAdopted switches to the standing rows.
            /// </summary>
            public double arrives;
            public string end;
            public UnityEngine.Vector2 from;
            public UnityEngine.Vector2 to;
            public Torlavex.Live.AdoptedDogs dogs;
            public double clock;
            /// <summary>
            /// Becomes true once the standing rows are applied, so Apply runs only once.
            /// </summary>
            public bool standing;
            public float adoptedYaw;
            public DogWalkShots()
            {
            }

            /// <summary>
            /// Asks the controller to frame the head, then also places the main camera directly so
            /// the pose holds in this frame. The camera sits meters back along the yaw heading and
            /// is raised by a 0.5 rad pitch. With meters 3 it sits about 2.63 m back and 1.44 m up,
            /// looking at the head.
            /// </summary>
            internal void FrameHead(UnityEngine.Vector3 head, float meters, float yaw)
            {
                bootstrap.CameraController.Frame(head, meters, 0.5f, yaw);
                // Without a main camera, only the controller call takes effect.
                if ((UnityEngine.Camera)(UnityEngine.Object)UnityEngine.Camera.main == null) return;
                var a = new UnityEngine.Vector3(UnityEngine.Mathf.Sin(yaw), 0f, UnityEngine.Mathf.Cos(yaw));
                Camera.main.transform.position = head
                    - a * (meters * UnityEngine.Mathf.Cos(0.5f)) + UnityEngine.Vector3.up * (meters * UnityEngine.Mathf.Sin(0.5f));
                Camera.main.transform.LookAt(head);
            }

            /// <summary>
            /// Per-frame step for the bridge shot. It advances the animals' manual clock by
            /// unscaled time, so the clock moves even when Time.timeScale is zero. It then reframes
            /// at MetersAt(t) and returns the head position and the panting value.
            /// </summary>
            internal System.ValueTuple<UnityEngine.Vector3, float> StepBridge(float t)
            {
                animals.ManualClock = animals.ManualClock + UnityEngine.Time.unscaledDeltaTime;
                FrameHead(animals.Dog.HeadPosition, Torlavex.Play.WindowScreenshot.MetersAt(t), bridgeYaw);
                return (animals.Dog.HeadPosition, animals.Dog.Panting);
            }

            internal void SetPlace(Torlavex.Play.CapturePlace.Found found) { place = found; }
            /// <summary>
            /// Index of the site cell whose x,z lies closest to p, or null when the site has no
            /// cells. Only a strictly smaller distance replaces the best, so on ties the first cell
            /// wins.
            /// </summary>
            internal string NearestCell(UnityEngine.Vector2 p)
            {
                string nearest = null;
                float best = float.MaxValue;
                foreach (var cell in site.cells)
                {
                    var d = new UnityEngine.Vector2(cell.x, cell.z);
                    var distance = (d - p).sqrMagnitude;
                    if (distance < best)
                    {
                        best = distance;
                        nearest = cell.index;
                    }
                }

                return nearest;
            }

            /// <summary>
            /// Builds a one-dog list in which dog-1 walks a single leg from home to end, along the
            /// points from and to. That leg has one distance of 21 and one arrival time.
            /// activityUntil equals arrives, so the walk activity lasts until arrival.
            /// </summary>
            internal Newtonsoft.Json.Linq.JArray WalkingDogs()
            {
                return new Newtonsoft.Json.Linq.JArray(
                new Newtonsoft.Json.Linq.JObject{
                    ["id"] = "dog-1", ["breed"] = breed, ["name"] = "Koa", ["homeIndex"] = home,
                    ["currentIndex"] = home, ["activity"] = "walk", ["activityUntil"] = arrives, ["walks"] = 1,
                    ["motion"] = new Newtonsoft.Json.Linq.JObject{
                        ["version"] = 2, ["id"] = "dog-1:0",
                        ["path"] = new Newtonsoft.Json.Linq.JArray(home, end),
                        ["points"] = new Newtonsoft.Json.Linq.JArray(
                            new Newtonsoft.Json.Linq.JArray(from.x, from.y),
                            new Newtonsoft.Json.Linq.JArray(to.x, to.y)),
                        ["distances"] = new Newtonsoft.Json.Linq.JArray(21f), ["arrivalTimes"] = new Newtonsoft.Json.Linq.JArray(arrives),
                        ["departedAt"] = 1500.0, ["fenceRevision"] = 0, ["reason"] = "roam",
                        ["gait"] = "trot", ["growthScaled"] = false,
                    },
                });
            }

            /// <summary>
            /// The same dog after arrival: at the to point in cell end, with no motion and an
            /// activityUntil of 1e12, so the stand does not run out during the capture.
            /// </summary>
            internal Newtonsoft.Json.Linq.JArray StandingDogs()
            {
                return new Newtonsoft.Json.Linq.JArray(
                new Newtonsoft.Json.Linq.JObject{
                    ["id"] = "dog-1", ["breed"] = breed, ["name"] = "Koa", ["homeIndex"] = home,
                    ["currentIndex"] = end, ["point"] = new Newtonsoft.Json.Linq.JArray(to.x, to.y),
                    ["activity"] = "stand", ["activityUntil"] = 1e12, ["walks"] = 1,
                    ["motion"] = null,
                });
            }

            /// <summary>
            /// Uses the visual's head while the visual exists and its Root is alive; Unity's null
            /// comparison also catches a destroyed Root. Otherwise it uses a point 0.4 m above the
            /// ground at the walk's start, so framing has a target before the visual is built.
            /// </summary>
            internal UnityEngine.Vector3 DogHead()
            {
                var current = dogs.VisualOf("dog-1");
                return current != null && current.Root != null
                    ? current.HeadPosition
                    : Torlavex.World.SiteFrame.ToUnity(from.x, bootstrap.GroundY(from.x, from.y) + 0.4f, from.y);
            }

            /// <summary>
            /// Advances clock in milliseconds and applies the standing rows once clock reaches
            /// arrives. It updates the dogs with the camera position when there is a main camera,
            /// and returns the head and the panting value (0 without a visual). At 60 fps, clock
            /// gains about 16.7 per frame.
            /// </summary>
            internal System.ValueTuple<UnityEngine.Vector3, float> StepAdopted()
            {
                clock += UnityEngine.Time.unscaledDeltaTime * 1000.0;
                if (!standing && clock >= arrives)
                {
                    dogs.Apply(StandingDogs());
                    standing = true;
                }

                dogs.Update(clock, UnityEngine.Time.unscaledDeltaTime,
                    Camera.main != null
                        ? UnityEngine.Camera.main.transform.position : null, 1f);
                return (DogHead(), dogs.VisualOf("dog-1")?.Panting ?? 0f);
            }

            /// <summary>
            /// The returned values are read before reframing; the camera is then placed 3 m from a
            /// fresh DogHead at adoptedYaw.
            /// </summary>
            internal System.ValueTuple<UnityEngine.Vector3, float> StepAdoptedFramed(float t)
            {
                var frame = StepAdopted();
                FrameHead(DogHead(), 3f, adoptedYaw);
                return frame;
            }
        }

        /// <summary>
        /// State for a wildlife event capture: the log, the output folder, which event kind to
        /// watch, and the current framing as target point, pitch, distance and yaw.
        /// </summary>
        private sealed class EventShots
        {
            public System.Collections.Generic.List<string> log;
            public string output;
            public bool nene;
            public bool blues;
            public float pitch;
            public float distance;
            public UnityEngine.Vector3 framed;
            /// <summary>
            /// Ends the run. It records why, writes every log line to output/log.txt, resets
            /// captureFramerate to 0 so time follows real time again, and quits with code.
            /// </summary>
            internal void Finish(int code, string why)
            {
                log.Add(why);
                UnityEngine.Debug.Log("Event capture: " + why);
                File.WriteAllLines(Path.Combine(output, "log.txt"), log);
                UnityEngine.Time.captureFramerate = 0;
                UnityEngine.Application.Quit(code);
            }

            /// <summary>
            /// Compares Kind as a number: 2 when nene is set, else 0 when blues is set, else 1. If
            /// both flags are set, nene decides.
            /// </summary>
            internal bool IsWatchedKind(Torlavex.Live.WildlifeEvents.Watched e) { return (int)e.Kind == (nene ? 2 : blues ? 0 : 1); }
            public Torlavex.SiteBootstrap bootstrap;
            public float yaw;
            public string framedWhat;
            public bool yawAsked;
            public bool keepInterface;
            public UnityEngine.Vector2 focus;
            public float lift;
            public System.Collections.Generic.List<float> frameTimes;
            /// <summary>
            /// Places the eye around framed from heading toward. The horizontal reach is cos(pitch)
            /// times distance and the height is sin(pitch) times distance above the target. With
            /// pitch 0.5 and distance 10, the eye sits about 8.8 m out and 4.8 m up. The heading
            /// used is kept in yaw.
            /// </summary>
            internal void FrameToward(float toward)
            {
                var flat = UnityEngine.Mathf.Cos(pitch) * distance;
                // The offsets are added in site x,z and then mapped back to Unity, so toward is a
                // heading in site coordinates.
                var (x, z) = Torlavex.World.SiteFrame.FromUnity(framed);
                bootstrap.CameraController.FrameEye(
                    Torlavex.World.SiteFrame.ToUnity(x + UnityEngine.Mathf.Sin(toward) * flat,
                        framed.y + UnityEngine.Mathf.Sin(pitch) * distance,
                        z + UnityEngine.Mathf.Cos(toward) * flat),
                    pitch, toward);
                yaw = toward;
            }

            /// <summary>
            /// Points the camera at point and records what is framed. With yawAsked, the planned
            /// heading is used as is. Otherwise ShotRecord.AimYaw tries headings through
            /// FrameToward and judges each with ShotRecord.Unseen on this single point.
            /// </summary>
            internal void Aim(UnityEngine.Vector3 point, float planned, string what)
            {
                framed = point;
                framedWhat = what;
                if (yawAsked) { FrameToward(planned); return; }
                var found = Torlavex.Play.ShotRecord.AimYaw(planned, FrameToward, () =>
                    Torlavex.Play.ShotRecord.Unseen(UnityEngine.Camera.main,
                            new[] { framed }, Torlavex.Play.ShotRecord.PointOnly, keepInterface),
                        log);
                // DeltaAngle compares the found and planned headings in degrees with wrap-around,
                // so only a real gap of more than 1 degree is noted.
                log.Add(found is { } y
                    ? string.Format(
                        "aim: yaw {0:0.00} shows {1}{2}", y, what,
                        UnityEngine.Mathf.Abs(UnityEngine.Mathf.DeltaAngle(y * Mathf.Rad2Deg, planned * Mathf.Rad2Deg)) > 1f
                            ? $" (the planned yaw {planned:0.00} did not)" : "")
                    : $"aim: no yaw of 8 shows {what}: the planned yaw {planned:0.00} stays, and the shot record fails its frames");
            }

            /// <summary>
            /// Squared site-plane distance from the cell to focus, used to rank cells without
            /// taking a square root.
            /// </summary>
            internal float FocusDistanceSq(Torlavex.World.SiteData.Cell c) { return (c.x - focus.x) * (c.x - focus.x) + (c.z - focus.y) * (c.z - focus.y); }
            /// <summary>
            /// Logs the main camera's position, its measured distance to framed next to the asked
            /// distance, and its downward angle taken from the forward vector. The same line adds
            /// the framing values and the controller's own pitch and distance, so any mismatch
            /// shows in one line. Nothing is logged without a main camera.
            /// </summary>
            internal void LogCamera()
            {
                var cam = Camera.main != null
                    ? UnityEngine.Camera.main.transform : null;
                if (cam != null)
                    log.Add(string.Format(
                            "camera at {0:0.0},{1:0.0},{2:0.0}, {3:0.00} m from {4} ({5:0.00} asked), looking {6:0} degrees down ",
                            cam.position.x, cam.position.y, cam.position.z,
                            UnityEngine.Vector3.Distance(cam.position, framed), framedWhat, distance,
                            UnityEngine.Mathf.Asin(-cam.forward.y) * Mathf.Rad2Deg)
                        + string.Format(
                            "(framed: target {0:0.0} m up, pitch {1:0.00}, yaw {2:0.00}{3}; the controller's pitch {4:0.00}, distance {5:0.0})",
                            lift, pitch, yaw, yawAsked ? " as asked" : "", bootstrap.CameraController.Pitch, bootstrap.CameraController.Distance));
            }

            /// <summary>
            /// Frame time at fraction p of the recorded list, or 0 when the list is empty. The
            /// index is p times (count - 1), truncated and clamped: p = 0.5 over 5 entries reads
            /// index 2, and p outside 0..1 reads an end.
            /// </summary>
            internal float FrameTimeAt(float p) { return frameTimes.Count == 0 ? 0 : frameTimes[UnityEngine.Mathf.Clamp((int)(p * (frameTimes.Count - 1)), 0, frameTimes.Count - 1)]; }
        }

        /// <summary>
        /// Takes screenshots while following an animal and logs one JSON-like line per shot
        /// describing the follow portrait.
        /// </summary>
        private sealed class PortraitShots
        {
            public SiteController controller;
            public Torlavex.SiteBootstrap bootstrap;
            public Torlavex.UI.Hud hud;
            public string output;
            public System.Collections.Generic.List<string> log;
            internal Newtonsoft.Json.Linq.JArray Rows(string field)
            {
                // Array field of the world JSON; null when the world is missing or the field is
                // absent or not an array.
                return controller.World?[field] as Newtonsoft.Json.Linq.JArray;
            }

            /// <summary>
            /// Id of the first row in field whose pest object is active in the hierarchy, or null
            /// when none is. Rows without an id are skipped.
            /// </summary>
            internal string FirstShownPest(string field)
            {
                var rows = Rows(field);
                return rows?.OfType<Newtonsoft.Json.Linq.JObject>()
                    .Select((r) => (string)r["id"]).FirstOrDefault((id) =>
                        id != null && bootstrap.View?.PestRoot(id) is { } g && g.activeInHierarchy);
            }

            public Torlavex.CameraControl.SiteCameraController cameraController;
            /// <summary>
            /// Builds a small JSON object holding x, y and width for each title-row part that
            /// exists and lacks the hidden class. Invariant culture keeps a dot as the decimal
            /// sign. Returns {} when there is no title row. prev and next are the pager's first and
            /// last children, so they are the same element when it has one child.
            /// </summary>
            internal string TitleRowBounds()
            {
                var title = hud.InterfaceRoot.Q(null, "action-title-row");
                if (title == null) return "{}";
                var rows = new System.Collections.Generic.List<string>();
                foreach ((string key, VisualElement e) in new[]
                {
                    ("name", title.Q(null, "action-title")),
                    ("i", title.Q("debug-info-button")),
                    ("prev", title.Q(null, "plant-pager")?.Children().FirstOrDefault()),
                    ("next", title.Q(null, "plant-pager")?.Children().LastOrDefault()),
                })
                    if (e != null && !e.ClassListContains("hidden"))
                        rows.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "\"{0}\": [{1:0.0}, {2:0.0}, {3:0.0}]", key, e.worldBound.x, e.worldBound.y,
                            e.worldBound.width));
                return "{" + string.Join(", ", rows) + "}";
            }

            internal System.Collections.IEnumerator Shoot(string file)
            {
                // Refreshes the HUD, then waits three frames and the end of frame so layout and
                // rendering settle before the canvas is captured.
                hud.ForceRefresh();
                for (int i = 0; i < 3; i++) yield return null;
                yield return new UnityEngine.WaitForEndOfFrame();
                var shot = WindowScreenshot.CanvasShot();
                File.WriteAllBytes(Path.Combine(output, file), shot.EncodeToPNG());
                var rt = FollowPortrait.Texture;
                var portrait = hud.FollowPortraitElement;
                // Scale from UI units to screenshot pixels, with Max guarding a zero-width root. A
                // 1920 px shot of a 960-wide root gives 2, so the portrait rect is logged in shot
                // pixels.
                var scale = shot.width / UnityEngine.Mathf.Max(1f, hud.InterfaceRoot.worldBound.width);
                var rect = portrait?.worldBound ?? default;
                // Braces are doubled because string.Format treats single braces as placeholders.
                log.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "  {{\"file\": \"{0}\", \"subject\": \"{1}\", \"shown\": {2}, \"texture\": \"{3}\", \"cameraDistance\": {4:0.00}, \"worldCamera\": {5:0.0}, \"portraitPx\": [{6:0}, {7:0}, {8:0}, {9:0}], \"cpuMs\": {10:0.000}, \"gpuMs\": {11:0.000}, \"whyHidden\": \"{12}\", \"marginsLRBT\": [{13:0}, {14:0}, {15:0}, {16:0}], \"titleRow\": {17}}}",
                        file, FollowPortrait.SubjectId, hud.FollowPortraitShown ? "true" : "false",
                        rt != null ? $"{rt.width}x{rt.height}" : "none",
                        FollowPortrait.CameraDistance, cameraController.Distance,
                        rect.x * scale, rect.y * scale, rect.width * scale, rect.height * scale,
                        FollowPortrait.CpuMs, FollowPortrait.GpuMs, hud.FollowPortraitWhyHidden ?? "",
                        FollowPortrait.LastMargins.x, FollowPortrait.LastMargins.y,
                        FollowPortrait.LastMargins.z, FollowPortrait.LastMargins.w, TitleRowBounds()));
                // log[^1] is the line just added.
                UnityEngine.Debug.Log("Follow portrait capture: portrait/" + file + ": " + log[^1].Trim());
                // The captured texture is destroyed once it has been written and logged.
                UnityEngine.Object.Destroy(shot);
            }

            /// <summary>
            /// Makes id the followed animal unless it already is one: selects it, waits a frame,
            /// then toggles follow. It frames the portrait's subject, or the controller's target
            /// when there is none, at the given distance and pitch with the current yaw. Then it
            /// waits 2.5 real seconds.
            /// </summary>
            internal System.Collections.IEnumerator Follow(string id, float distance, float pitch)
            {
                if (controller.FollowingName == null || controller.SelectedAnimal != id)
                {
                    controller.SelectAnimal(id);
                    yield return null;
                    controller.ToggleFollow();
                }

                var subject = FollowPortrait.Subject != null ? FollowPortrait.Subject.transform.position : cameraController.Target;
                cameraController.Frame(subject, distance, pitch, cameraController.Yaw);
                yield return new UnityEngine.WaitForSecondsRealtime(2.5f);
            }
        }

        /// <summary>
        /// Scripted dog state that moves around a 7 m circle about center at 2.5 per time unit,
        /// starting at angle 0 at t0.
        /// </summary>
        private sealed class ReviewCircle
        {
            public double t0;
            public UnityEngine.Vector2 center;
            internal Torlavex.Live.DogState StateAt(double t)
            {
                // The angle grows at speed over radius, 2.5 / 7 rad per unit of t; 7 units after
                // t0, theta is 2.5 rad.
                var theta = (float)((t - t0) * 2.5 / 7.0);
                // Facing is the counterclockwise tangent (-sin, cos), and the velocity is that
                // vector times 2.5, matching the angle rate times the 7 m radius.
                var look = new UnityEngine.Vector2(-UnityEngine.Mathf.Sin(theta), UnityEngine.Mathf.Cos(theta));
                return new Torlavex.Live.DogState
                {
                    position = center + new UnityEngine.Vector2(UnityEngine.Mathf.Cos(theta), UnityEngine.Mathf.Sin(theta)) * 7f,
                    forward = look, velocity = look * 2.5f, activity = "review",
                };
            }
        }

        private sealed partial class ForestFloorShots
        {
            public string output;
            public System.Collections.Generic.List<string> log;
            public SiteController controller;
            public Torlavex.World.SiteData site;
            /// <summary>
            /// Species ids planted in turn; next counts plantings and picks the species round
            /// robin.
            /// </summary>
            public System.Collections.Generic.List<string> trees;
            public int next;
            /// <summary>
            /// Sets ForestFloor.Strength back to 1 before writing the log and quitting with code.
            /// </summary>
            internal void Finish(int code)
            {
                Torlavex.Ground.ForestFloor.Strength = 1f;
                File.WriteAllLines(Path.Combine(output, "log.txt"), log);
                UnityEngine.Debug.Log($"Forest floor capture: {log.Count} log lines, exit {code}.");
                UnityEngine.Application.Quit(code);
            }

            public Torlavex.SiteBootstrap bootstrap;
            public UnityEngine.Vector3 target;
            internal Newtonsoft.Json.Linq.JToken HexOf(Torlavex.World.SiteData.Cell cell) { return Torlavex.Net.WorldCells.Hex(controller.World, cell.index); }
            /// <summary>
            /// Waits until the session has no pending items or seconds of real time have passed,
            /// whichever comes first, then waits one more real second.
            /// </summary>
            internal System.Collections.IEnumerator Settle(float seconds = 15f)
            {
                var limit = UnityEngine.Time.realtimeSinceStartup + seconds;
                while (controller.Session.Pending.Count > 0 && UnityEngine.Time.realtimeSinceStartup < limit) yield return null;
                yield return new UnityEngine.WaitForSecondsRealtime(1f);
            }

            /// <summary>
            /// Soil level of the cell as SoilValue computes it at the server's current time.
            /// </summary>
            internal int SoilLevel(Torlavex.World.SiteData.Cell cell)
            {
                return SoilValue.Level(controller.World, site, controller.Catalog, cell.index, controller.ServerNowMs);
            }

            /// <summary>
            /// Highest growth among the cell's residents. A missing growth counts as 0, an empty
            /// cell gives 0, and fractional growth is truncated.
            /// </summary>
            internal int GrowthStage(Torlavex.World.SiteData.Cell cell)
            {
                return System.Linq.Enumerable.Max(SiteRules.Residents(HexOf(cell)).Select(
                        (p) => (int)((double?)p["growth"] ?? 0)).DefaultIfEmpty(0));
            }

            /// <summary>
            /// True only for a catalog species that is not ground cover and is native in the site's
            /// region, using hawaii when the region is null.
            /// </summary>
            internal bool IsNativeTree(string s)
            {
                var species = s != null ? controller.Catalog.Get(s) : null;
                return species != null && !species.isGroundCover
                       && species.Status(site.Region ?? "hawaii") == "native";
            }

            /// <summary>
            /// Bare means plantable bare soil with no pasture, infrastructure, canopy, exclusion,
            /// resident or post, and soil level 0. The soil level is checked last, so it runs only
            /// for cells that pass every other test.
            /// </summary>
            internal bool IsBare(Torlavex.World.SiteData.Cell cell)
            {
                return SoilValue.BarePlantable(cell) && cell.pasture == null
                    && !(cell.infrastructure is { Count: > 0 }) && !(cell.canopies is { Count: > 0 })
                    && !cell.excluded && !(cell.exclusions is { Count: > 0 })
                    && SiteRules.Residents(HexOf(cell)).Count == 0 && !controller.IsPost(cell.index)
                    && SoilLevel(cell) == 0;
            }

            internal bool HasBarePatch(Torlavex.World.SiteData.Cell cell)
            {
                // True when at least 30 cells of HexSelection.Brush(cell, 3, site) are bare.
                return HexSelection.Brush(cell, 3, site).Count((c) => IsBare(c)) >= 30;
            }

            internal void Plant(Torlavex.World.SiteData.Cell cell)
            {
                // Plants the next species in round robin with centred placement. With 3 trees,
                // successive cells get species 0, 1, 2, 0. An empty trees list makes the modulo
                // throw.
                controller.Submit(new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = "plant", ["cell"] = cell.index,
                    ["species"] = trees[next++ % trees.Count], ["placement"] = "centered",
                }, null, true);
            }

            internal System.Collections.IEnumerator GrowAll()
            {
                // Asks for growth on everything through a dev action, then waits for the session
                // to settle.
                controller.DevAction(new Newtonsoft.Json.Linq.JObject { ["type"] = "debug.grow", ["all"] = true });
                yield return Settle();
            }

            internal string Census(System.Collections.Generic.IEnumerable<Torlavex.World.SiteData.Cell> cells)
            {
                // One entry per soil level and growth stage pair, ordered by soil and then by
                // stage, for example "soil 0/stage 0: 12 soil 1/stage 2: 3".
                return string.Join(" ", cells.GroupBy((c) => (SoilLevel(c), GrowthStage(c))).OrderBy((g) => g.Key)
                    .Select((g) => $"soil {g.Key.Item1}/stage {g.Key.Item2}: {g.Count()}"));
            }
        }
    }
}
