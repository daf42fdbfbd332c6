/*
 * Holds the state and helpers behind a review capture run, which poses the dog, steps the
 * simulation clock by hand, renders the camera into a target texture and writes PNG stills.
 * Session is the shared hub: it owns the camera, the render target, the CPU readback texture and
 * the output folder, and every render path queues surroundings and vegetation before calling
 * camera.Render. Coroutines such as Advance, CountOutline and FilmChicken must be driven with
 * yield so that each rendered frame completes before pixels are read. The small sealed classes
 * capture fixed spots, facings and start times, and their State(t) methods turn a clock time into
 * a DogState for a scripted review pose or path.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlavex.Live;
using Torlavex.Vegetation;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        // A cell at least nine metres from the one already chosen.
        sealed class FarCell
        {
            /// <summary>
            /// The chosen cell that later candidates are measured against.
            /// </summary>
            public SiteData.Cell cell;

            /// <summary>
            /// Compares squared distance with 81 instead of taking a square root, and the test is
            /// inclusive. Cells 9 apart on one axis give exactly 81 and count as far, while cells 6
            /// apart on both axes give 72 and do not.
            /// </summary>
            internal bool IsFar(SiteData.Cell other)
            {
                return (other.x - cell.x) * (other.x - cell.x) + (other.z - cell.z) * (other.z - cell.z) >= 81f;
            }
        }

        // How far a cell lies behind the chosen one, along the tour's behind direction.
        sealed class BehindCell
        {
            public SiteData.Cell cell;
            public CaptureRun tour;

            /// <summary>
            /// Dot product of the offset from the chosen cell with tour.behind, whose y component
            /// pairs with the cell's z. With behind (1, 0), a chosen cell at x 10 and a candidate
            /// at x 13 gives 3, and negative results lie ahead. The result is in metres only if
            /// behind has unit length.
            /// </summary>
            internal float Behind(SiteData.Cell c)
            {
                return (c.x - cell.x) * tour.behind.x + (c.z - cell.z) * tour.behind.y;
            }
        }

        /// <summary>
        /// Per-run capture context passed between the capture coroutines. The found spots start
        /// null and are filled in by the search callbacks.
        /// </summary>
        sealed class Session
        {
            /// <summary>
            /// Requested capture modes, where the entry "all" enables every mode.
            /// </summary>
            public HashSet<string> wanted;
            public SiteAnimals animals;
            public SiteLighting lighting;
            public PlayerCapture capture;
            public Camera camera;
            public RenderTexture target;
            /// <summary>
            /// CPU-side copy of the frame, which must be at least width by height for the reads
            /// below.
            /// </summary>
            public Texture2D readback;
            public int width;
            public int height;
            public string output;
            public CapturePlace.Found sheetSpot;
            /// <summary>
            /// Clock reference for the times printed by RestLine.
            /// </summary>
            public double start;
            public CapturePlace.Found strideSpot;
            /// <summary>
            /// Sample heights handed to CapturePlace as Subject.Heights for the dog searches.
            /// </summary>
            public float[] dogHeights;
            public CapturePlace.Found thumpSpot;
            public CapturePlace.Found moodSpot;

            internal bool Wants(string mode)
            {
                return wanted.Contains("all") || wanted.Contains(mode);
            }

            /// <summary>
            /// Needs both the dog and her schedule, and logs a warning instead of throwing when
            /// either is missing, so callers can just skip the mode.
            /// </summary>
            internal bool WantsDog(string mode)
            {
                if (!Wants(mode))
                    return false;
                if (animals.Dog != null && animals.Schedule != null)
                    return true;
                Debug.LogWarning("Capture: -captureDog " + mode + " skipped: Bridge is not drawn on this site (-scheduleBridge on draws her from her schedule where an adopted Bridge took her place).");
                return false;
            }

            internal void SetHour(float hour)
            {
                if (lighting == null)
                    return;
                // Freezing time first keeps the lighting from drifting away from the requested
                // hour after Apply.
                lighting.advanceTime = false;
                lighting.hour = hour;
                lighting.Apply();
            }

            internal float Ground(float x, float z)
            {
                return capture.bootstrap.GroundY(x, z);
            }

            /// <summary>
            /// The Vector2 holds site x and z, so p.y is the site z, and height is added on top of
            /// the ground height there before conversion to Unity space.
            /// </summary>
            internal Vector3 Above(Vector2 p, float height)
            {
                return SiteFrame.ToUnity(p.x, Ground(p.x, p.y) + height, p.y);
            }

            internal void Shoot(string name)
            {
                // Surroundings and vegetation are queued for each explicit render, so skipping
                // these calls would leave them out of the frame.
                Surroundings.QueueAll();
                VegetationRenderer.QueueAll(camera);
                camera.Render();
                // ReadPixels reads from the active render texture, so target must be active first,
                // and it stays active afterwards.
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                readback.Apply();
                // An existing file with the same name is overwritten.
                File.WriteAllBytes(Path.Combine(output, name + ".png"), readback.EncodeToPNG());
                Debug.Log("Captured " + name);
            }

            // Writes a square crop around the focus, sized so that it spans the given metres there.
            internal void ShootAround(string name, Vector3 focus, float span, bool render = true, RenderTexture from = null)
            {
                // With render false, the last frame already in the source texture is cropped,
                // which lets several crops share one render.
                if (render)
                {
                    Surroundings.QueueAll();
                    VegetationRenderer.QueueAll(camera);
                    camera.Render();
                }
                RenderTexture.active = from != null ? from : target;
                readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                readback.Apply();
                Vector3 viewport = camera.WorldToViewportPoint(focus);
                // A focus behind the camera gives a negative viewport z. The 0.5 floor keeps the
                // size formula finite and positive in that case and when the focus is very close.
                float depth = Mathf.Max(0.5f, viewport.z);
                // Visible height at the focus depth is 2·depth·tan(fov/2), and span divided by
                // that, times the frame height, gives the crop size in pixels. With a 60° fov,
                // depth 10 and span 10, the visible height is about 11.55 m and the crop is 0.866
                // × 1080 ≈ 935 px at 1080 high. The result is then held between 64 and the frame
                // height.
                int size = Mathf.Clamp(Mathf.RoundToInt(span / (2f * depth * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad)) * height), 64, height);
                // The crop is centred on the focus and then shifted to stay inside the frame, so
                // the focus sits off-centre near the edges.
                int x = Mathf.Clamp(Mathf.RoundToInt(viewport.x * width) - size / 2, 0, width - size);
                int y = Mathf.Clamp(Mathf.RoundToInt(viewport.y * height) - size / 2, 0, height - size);
                Texture2D crop = new Texture2D(size, size, TextureFormat.RGB24, false);
                crop.SetPixels(readback.GetPixels(x, y, size, size));
                crop.Apply();
                File.WriteAllBytes(Path.Combine(output, name + ".png"), crop.EncodeToPNG());
                // The temporary crop texture is destroyed once encoded, so repeated shots do not
                // pile up textures.
                Object.Destroy(crop);
                Debug.Log("Captured " + name);
            }

            /// <summary>
            /// Spreads seconds evenly over frames, and each step renders once and then waits a real
            /// frame. Advance(0.5, 15) adds 1/30 s per step, Advance(0, n) re-renders n times with
            /// the clock held still, and zero frames does nothing.
            /// </summary>
            internal IEnumerator Advance(double seconds, int frames)
            {
                for (int i = 0; i < frames; i++)
                {
                    animals.ManualClock += seconds / frames;
                    Surroundings.QueueAll();
                    VegetationRenderer.QueueAll(camera);
                    camera.Render();
                    yield return null;
                }
            }

            internal void SetSheetSpot(CapturePlace.Found found)
            {
                sheetSpot = found;
            }

            /// <summary>
            /// Prints the rest's name with its first time measured from start and rounded to whole
            /// seconds, so a rest at start + 125.4 reads "name at 125 s".
            /// </summary>
            internal string RestLine((double, double, string, DogSchedule.Rest) rest)
            {
                return string.Format("{0} at {1:0} s", rest.Item3, rest.Item1 - start);
            }

            internal IEnumerator FindStrideSpot()
            {
                // The search runs at most once per session, and later calls reuse the cached spot.
                if (strideSpot != null)
                    yield break;
                CapturePlace.Subject subject = new CapturePlace.Subject
                {
                    Name = "the dog's stride films",
                    Behind = 9.5f,
                    Ahead = 4f,
                    Heights = dogHeights,
                    Clearance = 1.5f,
                    MaxRise = 0.5f,
                };
                CapturePlace.View[] views = new[]
                {
                    new CapturePlace.View("side", 3f, 0f, 0.45f, false, float.NegativeInfinity, float.PositiveInfinity),
                    new CapturePlace.View("play", 6.4f, -4.8f, 3.1f, false, float.NegativeInfinity, float.PositiveInfinity),
                    new CapturePlace.View("stills", -4f, 0f, 0.28f, false, float.NegativeInfinity, float.PositiveInfinity),
                };
                // The callback stores the result, so strideSpot is only set once the yielded
                // search has finished.
                yield return CapturePlace.Find(capture.bootstrap, subject, views, new Vector2(1f, 0f), found => strideSpot = found, null);
            }

            /// <summary>
            /// The dog's root position raised 0.3 m, used as an aim point.
            /// </summary>
            internal Vector3 DogCentre()
            {
                return animals.Dog.Root.transform.position + Vector3.up * 0.3f;
            }

            // A 520 pixel square of the frame around a point.
            internal Color[] Patch(Vector3 around)
            {
                // Renders a fresh frame every call, so two calls made without the camera moving
                // give pixel arrays that line up index for index.
                Surroundings.QueueAll();
                VegetationRenderer.QueueAll(camera);
                camera.Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                readback.Apply();
                Vector3 viewport = camera.WorldToViewportPoint(around);
                // 260 is half of 520, so the patch is centred on the point and then clamped into
                // the frame, which has to be at least 520 pixels in each direction.
                int x = Mathf.Clamp(Mathf.RoundToInt(viewport.x * width) - 260, 0, width - 520);
                int y = Mathf.Clamp(Mathf.RoundToInt(viewport.y * height) - 260, 0, height - 520);
                return readback.GetPixels(x, y, 520, 520);
            }

            // Counts the pixels that turn green when the dog's outline is on.
            internal IEnumerator CountOutline(Vector3 from, Vector3 toward, System.Action<int> result)
            {
                // The camera is placed once and reused for both renders, so the two patches differ
                // only by the outline.
                camera.transform.position = from;
                camera.transform.LookAt(toward);
                FollowOutline.ReviewTarget = animals.Dog.Root;
                // Two still frames after switching the outline let the change show up before the
                // pixels are read.
                yield return Advance(0d, 2);
                Color[] outlined = Patch(toward);
                // The outline is cleared before the plain render and stays cleared when the method
                // returns.
                FollowOutline.ReviewTarget = null;
                yield return Advance(0d, 2);
                Color[] plain = Patch(toward);
                int count = 0;
                for (int i = 0; i < outlined.Length; i++)
                {
                    float green = outlined[i].g - plain[i].g;
                    float red = outlined[i].r - plain[i].r;
                    float blue = outlined[i].b - plain[i].b;
                    // A pixel counts when green rises by more than 0.06 and by more than twice the
                    // rise in red and in blue. Outlined (0.30, 0.50, 0.30) over plain (0.25, 0.30,
                    // 0.28) gives rises of 0.05, 0.20 and 0.02, so it counts.
                    if (green > 0.06f && green > 2f * red && green > 2f * blue)
                        count++;
                }
                // The count reaches the caller only through this callback, because coroutines
                // cannot return values.
                result(count);
            }

            /// <summary>
            /// pixels is a count already measured elsewhere and is only printed. CopyCount is read
            /// while the outline is still on.
            /// </summary>
            internal IEnumerator FilmOutline(string name, Vector3 from, Vector3 toward, int pixels)
            {
                camera.transform.position = from;
                camera.transform.LookAt(toward);
                FollowOutline.ReviewTarget = animals.Dog.Root;
                yield return Advance(0d, 2);
                // Both crops span 10 m around the aim point, so the on and off images frame the
                // dog alike.
                ShootAround("dog-outline-" + name + "-on", toward, 10f, true, null);
                Debug.Log(string.Format("Capture: outline {0}: {1} outline pixels; {2} outline meshes.", name, pixels, FollowOutline.CopyCount));
                FollowOutline.ReviewTarget = null;
                yield return Advance(0d, 2);
                ShootAround("dog-outline-" + name + "-off", toward, 10f, true, null);
            }

            internal void SetThumpSpot(CapturePlace.Found found)
            {
                thumpSpot = found;
            }

            internal void SetMoodSpot(CapturePlace.Found found)
            {
                moodSpot = found;
            }

            // Films a chicken from the first clear angle around her and logs how she stands on the ground.
            internal IEnumerator FilmChicken(int i, string name, float distance)
            {
                (float distance, Transform bird, Vector3 forward, float size) shot = default;
                shot.distance = distance;
                // Half a second of clock over 15 rendered frames lets the chicken move and settle
                // before her transform is read.
                yield return Advance(0.5, 15);
                shot.bird = animals.Chickens[i].Root.transform;
                // Her facing is flattened onto the ground plane so that a tilted body does not
                // tilt the camera placement.
                shot.forward = Vector3.ProjectOnPlane(shot.bird.forward, Vector3.up).normalized;
                shot.size = animals.Chickens[i].Look.Size;
                // The 75° placement is the fallback when none of the tried angles is clear.
                Vector3 from = Sun(75f, shot.bird, shot.forward, shot.distance, shot.size);
                // Angles are tried in this order and the first clear one wins.
                foreach (float angle in new float[] { 75f, -75f, 120f, -120f, AdoptedChaseFov, -35f })
                {
                    if (Clear(Sun(angle, shot.bird, shot.forward, shot.distance, shot.size), shot.bird))
                    {
                        from = Sun(angle, shot.bird, shot.forward, shot.distance, shot.size);
                        break;
                    }
                }
                camera.transform.position = from;
                // The aim point is raised by 0.2 of the bird's size above her root, so it scales
                // with larger birds.
                camera.transform.LookAt(shot.bird.position + Vector3.up * 0.2f * shot.size);
                yield return SettleView(camera);
                Shoot(name);
                // Clearances are read after the shot and printed in centimetres with one decimal,
                // so 0.034 m prints as 3.4 cm.
                var (body, leftFoot, rightFoot) = animals.Chickens[i].GroundClearance(null);
                Debug.Log(string.Format("Capture: {0}: body {1:0.0} cm above the ground, feet {2:0.0} and {3:0.0} cm.", name, body * 100f, leftFoot * 100f, rightFoot * 100f));
            }

            /// <summary>
            /// Paints a filled disc into the CPU readback only. Points at or behind the camera
            /// plane are skipped, and pixels outside the frame are dropped one by one, so a radius
            /// of 2 paints up to 13 pixels.
            /// </summary>
            internal void Mark(Vector3 world, Color colour, int radius)
            {
                Vector3 screen = camera.WorldToScreenPoint(world);
                if (screen.z <= 0f)
                    return;
                for (int dx = -radius; dx <= radius; dx++)
                {
                    for (int dy = -radius; dy <= radius; dy++)
                    {
                        int x = Mathf.RoundToInt(screen.x) + dx;
                        int y = Mathf.RoundToInt(screen.y) + dy;
                        if (dx * dx + dy * dy <= radius * radius && x >= 0 && y >= 0 && x < width && y < height)
                            readback.SetPixel(x, y, colour);
                    }
                }
            }

            /// <summary>
            /// Depends on strideSpot, so FindStrideSpot has to have finished first. MaxRise is left
            /// at its default here, unlike the stride subject.
            /// </summary>
            internal IEnumerator FindSlopeSpot(string name, CapturePlace.View[] views, System.Action<CapturePlace.Found> done)
            {
                CapturePlace.Subject subject = new CapturePlace.Subject
                {
                    Name = name,
                    Behind = 9.5f,
                    Ahead = 4f,
                    Heights = dogHeights,
                    Clearance = 1.5f,
                };
                List<(Vector2, IReadOnlyList<Vector2>)> places = new List<(Vector2, IReadOnlyList<Vector2>)>();
                // Each slope place offers both sideways directions across its slope as candidates.
                foreach (var (place, along, _) in capture.SlopePlaces(strideSpot.Place, 90f))
                {
                    Vector2 across = CapturePlace.RightOf(along);
                    places.Add((place, new Vector2[] { across, -across }));
                }
                // The first place's first sideways direction is passed as the preferred direction,
                // and the full list limits the search to these places.
                yield return CapturePlace.Find(capture.bootstrap, subject, views, places[0].Item2[0], done, places);
            }
        }

        sealed class ReviewSpot
        {
            public Vector2 spot;
            public Vector2 facing;

            /// <summary>
            /// t is ignored, so the dog holds still for the whole time.
            /// </summary>
            internal DogState State(double t)
            {
                return new DogState
                {
                    position = spot,
                    forward = facing,
                    look = spot + facing * 6f - CapturePlace.RightOf(facing) * 2f,
                    activity = "review",
                };
            }
        }

        sealed class Stance
        {
            public Vector2 at;
            public Vector2 face;
        }

        sealed class PosedStance
        {
            public DogPose pose;
            public float weight;
            public Stance stance;

            /// <summary>
            /// A fixed stance in which weight sets how far the given pose is blended in.
            /// </summary>
            internal DogState State(double t)
            {
                return new DogState
                {
                    position = stance.at,
                    forward = stance.face,
                    pose = pose,
                    poseWeight = weight,
                    look = stance.at + stance.face * 6f,
                    activity = "review",
                };
            }
        }

        /// <summary>
        /// west is kept alongside the sitting facing so that WestPose can reuse the same spot
        /// turned another way.
        /// </summary>
        sealed class SitSpot
        {
            public Vector2 spot;
            public Vector2 west;
            public Vector2 facing;

            internal DogState State(double t)
            {
                return new DogState
                {
                    position = spot,
                    forward = facing,
                    pose = DogPose.Sit,
                    poseWeight = 1f,
                    look = spot + facing * 6f,
                    activity = "review",
                };
            }
        }

        sealed class WestPose
        {
            public DogPose pose;
            public SitSpot sitSpot;

            /// <summary>
            /// The same spot as the sit, facing west. Stand gets weight 0 and every other pose gets
            /// full weight.
            /// </summary>
            internal DogState State(double t)
            {
                return new DogState
                {
                    position = sitSpot.spot,
                    forward = sitSpot.west,
                    pose = pose,
                    poseWeight = pose == DogPose.Stand ? 0f : 1f,
                    look = sitSpot.spot + sitSpot.west * 6f,
                    activity = "review",
                };
            }
        }

        sealed class ShadeSit
        {
            public Vector2 shade;
            public SitSpot sitSpot;

            /// <summary>
            /// Sits at the shade point while keeping the sit spot's facing.
            /// </summary>
            internal DogState State(double t)
            {
                return new DogState
                {
                    position = shade,
                    forward = sitSpot.facing,
                    pose = DogPose.Sit,
                    poseWeight = 1f,
                    look = shade + sitSpot.facing * 6f,
                    activity = "review",
                };
            }
        }

        sealed class RecordedPath
        {
            public List<DogState> path;
            public double t0;

            internal DogState State(double t)
            {
                // The path is sampled at 30 states per second from t0. 1.25 s in gives index 37,
                // and times before t0 or past the end hold the first or last state.
                return path[Mathf.Clamp((int)System.Math.Floor((t - t0) * 30d), 0, path.Count - 1)];
            }
        }

        sealed class SlopeSpot
        {
            public Vector2 slopeAt;
        }

        sealed class SlopePose
        {
            public Vector2 facing;
            public DogPose pose;
            public SlopeSpot slope;

            /// <summary>
            /// Stand uses weight 0 and other poses full weight, as in WestPose.
            /// </summary>
            internal DogState State(double t)
            {
                return new DogState
                {
                    position = slope.slopeAt,
                    forward = facing,
                    pose = pose,
                    poseWeight = pose == DogPose.Stand ? 0f : 1f,
                    look = slope.slopeAt + facing * 6f,
                    activity = "review",
                };
            }
        }

        sealed class SideLie
        {
            public Vector2 spot;
            public Vector2 facing;

            internal DogState State(double t)
            {
                return new DogState
                {
                    position = spot,
                    forward = facing,
                    pose = DogPose.LieSide,
                    poseWeight = 1f,
                    look = spot + facing * 6f,
                    activity = "review",
                };
            }
        }

        sealed class LookSpot
        {
            public Vector2 spot;
            public Vector2 facing;
        }

        sealed class ReviewPose
        {
            public DogPose pose;
            public ReviewSpot review;

            /// <summary>
            /// Puts a pose on the review spot, again with Stand at weight 0.
            /// </summary>
            internal DogState State(double t)
            {
                return new DogState
                {
                    position = review.spot,
                    forward = review.facing,
                    pose = pose,
                    poseWeight = pose == DogPose.Stand ? 0f : 1f,
                    look = review.spot + review.facing * 6f,
                    activity = "review",
                };
            }
        }

        sealed class LookingPose
        {
            public DogPose pose;
            public Vector2 lookAt;
            public LookSpot lookSpot;

            /// <summary>
            /// The gaze goes to a fixed point rather than along the facing, so the head can turn
            /// away from the body.
            /// </summary>
            internal DogState State(double t)
            {
                return new DogState
                {
                    position = lookSpot.spot,
                    forward = lookSpot.facing,
                    pose = pose,
                    poseWeight = 1f,
                    look = lookAt,
                    activity = "review",
                };
            }
        }

        sealed class PathWalk
        {
            public double t0;
            public float speed;
            public DogSchedule.Path path;

            internal DogState State(double t)
            {
                // Distance along the path is elapsed time times speed, so 3 s at 2 m/s is 6 m.
                float along = (float)((t - t0) * speed);
                Vector2 position = path.At(along);
                Vector2 direction = path.DirectionAt(along);
                return new DogState
                {
                    position = position,
                    forward = direction,
                    velocity = along < path.Length ? direction * speed : Vector2.zero,
                    look = position + direction * 6f,
                    activity = "review",
                };
            }
        }

        sealed class SitHere
        {
            public Vector2 spot;
            public Vector2 facing;

            internal DogState State(double t)
            {
                return new DogState
                {
                    position = spot,
                    forward = facing,
                    pose = DogPose.Sit,
                    poseWeight = 1f,
                    look = spot + facing * 6f,
                    activity = "review",
                };
            }
        }

        sealed class Stride
        {
            public Vector2 heading;
        }

        sealed class StrideRun
        {
            public float speed;
            public Vector2 begin;
            public double t0;
            public Stride stride;

            internal DogState State(double t)
            {
                // Straight-line motion from begin with no end. At 4 m/s along (1, 0), 2.5 s after
                // t0 puts the dog 10 m along x from begin.
                Vector2 position = begin + stride.heading * speed * (float)(t - t0);
                return new DogState
                {
                    position = position,
                    forward = stride.heading,
                    velocity = stride.heading * speed,
                    look = position + stride.heading * 6f,
                    activity = "review",
                    pant = speed > 3f ? 1 : 0,
                };
            }
        }

        sealed class Dash
        {
            public Vector2 heading;
        }

        sealed class DashRun
        {
            public float speed;
            public Vector2 begin;
            public double t0;
            public Dash dash;

            /// <summary>
            /// Works the same way as StrideRun but uses its own heading holder.
            /// </summary>
            internal DogState State(double t)
            {
                Vector2 position = begin + dash.heading * speed * (float)(t - t0);
                return new DogState
                {
                    position = position,
                    forward = dash.heading,
                    velocity = dash.heading * speed,
                    look = position + dash.heading * 6f,
                    activity = "review",
                    pant = speed > 3f ? 1 : 0,
                };
            }
        }

        sealed class SlopeStillsSpot
        {
            public CapturePlace.Found slopeStills;

            /// <summary>
            /// Fits the found callback of a CapturePlace search.
            /// </summary>
            internal void SetSlopeStills(CapturePlace.Found found)
            {
                slopeStills = found;
            }
        }

        sealed class ReplayPath
        {
            public List<DogState> path;
            public double t0;

            internal DogState State(double t)
            {
                // Sampled at 30 states per second and clamped at both ends, like RecordedPath.
                return path[Mathf.Clamp((int)System.Math.Floor((t - t0) * 30d), 0, path.Count - 1)];
            }
        }

        sealed class FlockWatch
        {
            public Vector2 flock;

            /// <summary>
            /// Stands 4 m along negative x and 3 m along z from the flock, facing positive x.
            /// </summary>
            internal DogState State(double t)
            {
                return new DogState
                {
                    position = flock + new Vector2(-4f, 3f),
                    forward = new Vector2(1f, 0f),
                    activity = "review",
                };
            }
        }

        sealed class MissingModels
        {
            public ModelLibrary library;
            public Session session;

            internal bool IsMissing(string model)
            {
                // A model counts as missing when the library returns no value for it.
                return !library.Animal(model).HasValue;
            }
        }

        sealed class Ahead
        {
            /// <summary>
            /// A shared heading used by AheadSpot and, through KindFilter, by BestSpot.
            /// </summary>
            public Vector2 forward2;
        }

        sealed class AheadSpot
        {
            public Vector2 spot;
            public Ahead ahead;

            internal DogState State(double t)
            {
                return new DogState
                {
                    position = spot,
                    forward = ahead.forward2,
                    look = spot + ahead.forward2 * 6f,
                    activity = "review",
                };
            }
        }

        sealed class OutlineScore
        {
            public int score;

            /// <summary>
            /// Has the shape of CountOutline's result callback, so it can receive the pixel count.
            /// </summary>
            internal void SetScore(int value)
            {
                score = value;
            }
        }

        sealed class KindFilter
        {
            public string kind;
            public Ahead ahead;

            /// <summary>
            /// Only the string part of the candidate is compared, and the match is exact and
            /// case-sensitive.
            /// </summary>
            internal bool Matches((int, Vector2, Vector3, string) candidate)
            {
                return candidate.Item4 == kind;
            }
        }

        sealed class BestSpot
        {
            public (int, Vector2, Vector3, string) best;
            public KindFilter filter;

            /// <summary>
            /// Stands at the best candidate's 2D position and faces along the filter's shared
            /// heading.
            /// </summary>
            internal DogState State(double t)
            {
                return new DogState
                {
                    position = best.Item2,
                    forward = filter.ahead.forward2,
                    look = best.Item2 + filter.ahead.forward2 * 6f,
                    activity = "review",
                };
            }
        }

        sealed partial class ScriptedAct
        {
            public Vector2 spot;
            public Vector2 facing;
            public double t0;
            /// <summary>
            /// Each entry pairs a float and a name with a function that produces a DogState from a
            /// float.
            /// </summary>
            public List<(float, string, System.Func<float, DogState>)> script;
        }
    }
}
