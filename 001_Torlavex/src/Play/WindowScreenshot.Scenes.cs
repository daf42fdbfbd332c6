/*
 * Nested scene classes bundle the state that the screenshot and check coroutines of
 * WindowScreenshot read and write, and give them small helpers. Callers fill the public fields
 * before running a coroutine. Most coroutines follow one pattern: wait some frames, wait for the
 * end of the frame, grab the window with CanvasShot, write a PNG or JPG into output, then destroy
 * the texture. The job, HUD, moon, whale and wildlife scenes differ in what they set up or log
 * around that capture. SeaSight tests sight lines over tree crowns, and PueoScene checks that the
 * owl perches on the nearest seated tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        /// <summary>
        /// Holds the camera, site and job state for the job progress-bar captures. Frame, Shot and
        /// WaitUntil all depend on camera, bootstrap, controller and output being set first.
        /// </summary>
        private sealed partial class JobsScene
        {
            public CameraControl.SiteCameraController camera;
            public SiteBootstrap bootstrap;
            public string output;
            public SiteController controller;
            public List<string> log;
            public SiteData site;
            /// <summary>
            /// Cell indices from the dry run. They feed the planting job, the camera centre and the
            /// raze scope.
            /// </summary>
            public List<string> targets;
            /// <summary>
            /// Set before the fence search and ordering relies on it, so it must be assigned first.
            /// </summary>
            public global::Torlavex.World.SiteData.Cell start;
            /// <summary>
            /// Mean neighbour distance in metres. It scales the fence camera distance.
            /// </summary>
            public float spacing;
            public Func<global::Torlavex.World.SiteData.Cell, float> byRingError;
            public Func<string, bool> notTarget;

            /// <summary>
            /// Converts site x,z into a Unity point at ground height, so the camera always aims at
            /// the terrain surface rather than at y = 0.
            /// </summary>
            internal void Frame(float x, float z, float distance, float pitch, float yaw = -1.2f)
            {
                camera.Frame(SiteFrame.ToUnity(x, bootstrap.GroundY(x, z), z), distance, pitch, yaw);
            }

            internal IEnumerator Shot(string name, string note)
            {
                // Three plain frames let the camera move and the UI bars update before the
                // capture. WaitForEndOfFrame then makes sure rendering is finished before the
                // window is read.
                for (int i = 0; i < 3; i++)
                {
                    yield return null;
                }

                yield return new WaitForEndOfFrame();
                // Each CanvasShot allocates a new texture, so it is destroyed right after encoding
                // to keep repeated shots from piling up.
                var shot = CanvasShot();
                File.WriteAllBytes(Path.Combine(output, name + ".png"), shot.EncodeToPNG());
                Destroy(shot);
                // Builds one log line, for example "a: note | server 12000 | bars 1 (item 3 0.50
                // at 640,360) | running Plant 1200/3000". The bar progress uses two decimals and
                // the screen position is rounded to whole pixels.
                var bars = bootstrap.Interface.JobBarsShown;
                var line = name + ": " + note
                    + " | server " + controller.ServerNowMs
                    + " | bars " + bars.Count
                    + (bars.Count > 0 ? " (" + string.Join(", ", bars.Select(b => "item " + b.Item2 + " " + b.Item3.ToString("0.00")
                        + " at " + b.Item4.x.ToString("0") + "," + b.Item4.y.ToString("0"))) + ")" : "")
                    + " | running " + string.Join(", ", controller.Jobs.Running.Select(
                        j => j.Verb + " " + j.DoneAt(controller.ServerNowMs) + "/" + j.Total));
                log.Add(line);
                Debug.Log("Jobs capture: " + line);
            }

            /// <summary>
            /// Polls once per frame until the server clock reaches the job's start plus offset
            /// milliseconds. It gives up after 60 real seconds so a stalled server cannot hang the
            /// capture. A timeout ends the coroutine silently, exactly as success does.
            /// </summary>
            internal IEnumerator WaitUntil(JobHandle handle, long offset)
            {
                float limit = Time.realtimeSinceStartup + 60.0f;
                while (controller.ServerNowMs < handle.StartedAtMs + offset && Time.realtimeSinceStartup < limit)
                {
                    yield return null;
                }
            }

            /// <summary>
            /// A cell counts as bare only if it is bare-plantable and has no pasture,
            /// infrastructure or canopies, where a null list counts as empty. It must also have no
            /// JObject hex in the live world state.
            /// </summary>
            internal bool IsBare(global::Torlavex.World.SiteData.Cell cell)
            {
                if (!(SoilValue.BarePlantable(cell) && cell.pasture == null && (cell.infrastructure == null || cell.infrastructure.Count <= 0)
                    && (cell.canopies == null || cell.canopies.Count <= 0)))
                {
                    return false;
                }

                return !(WorldCells.Hex(controller.World, cell.index) is JObject);
            }

            /// <summary>
            /// Compares squared distances against 30 squared to avoid a square root. The cell
            /// itself is included, since its distance is 0. Every site cell is scanned on each
            /// call.
            /// </summary>
            internal bool IsClearAround(global::Torlavex.World.SiteData.Cell cell)
            {
                return site.cells.Where(other =>
                    (other.x - cell.x) * (other.x - cell.x) + (other.z - cell.z) * (other.z - cell.z) < 30.0f * 30.0f).All(IsBare);
            }

            internal global::Torlavex.World.SiteData.Cell CellOf(string id)
            {
                // The dictionary indexer throws for an unknown id, unlike DistanceOf, which
                // returns 0.
                return site.CellsByIndex[id];
            }

            internal bool IsFreeBare(global::Torlavex.World.SiteData.Cell cell)
            {
                return IsBare(cell) && !this.targets.Contains(cell.index);
            }

            /// <summary>
            /// Gives the straight-line distance from the start cell. Unknown ids yield 0, so they
            /// rank as if they sat on the start cell.
            /// </summary>
            internal float DistanceOf(string id)
            {
                return site.CellsByIndex.TryGetValue(id, out var cell)
                    ? Mathf.Sqrt(
                        (cell.x - this.start.x) * (cell.x - this.start.x) + (cell.z - this.start.z) * (cell.z - this.start.z))
                    : 0.0f;
            }

            /// <summary>
            /// Measures how far a cell lies from a ring of radius 30 × spacing around start. For
            /// example, with spacing 2 the ring is at 60, so a cell 55 away scores 5.
            /// </summary>
            internal float RingError(global::Torlavex.World.SiteData.Cell cell)
            {
                return Mathf.Abs(
                    Mathf.Sqrt(
                        (cell.x - this.start.x) * (cell.x - this.start.x) + (cell.z - this.start.z) * (cell.z - this.start.z))
                    - 30.0f * this.spacing);
            }

            internal bool IsNotTarget(string id)
            {
                return !targets.Contains(id);
            }
        }

        /// <summary>
        /// Holds the HUD and output folder. Shot forces a HUD refresh before waiting, so the image
        /// shows current values rather than stale ones.
        /// </summary>
        private sealed class HudScene
        {
            public Hud hud;
            public string output;

            internal IEnumerator Shot(string name)
            {
                hud.ForceRefresh();
                for (int i = 0; i < 3; i++)
                {
                    yield return null;
                }

                yield return new WaitForEndOfFrame();
                var shot = CanvasShot();
                File.WriteAllBytes(Path.Combine(output, name + ".png"), shot.EncodeToPNG());
                Destroy(shot);
            }
        }

        private sealed class MoonScene
        {
            public float[] place;
            public Camera camera;
            public string output;

            /// <summary>
            /// "camera" and "toward" are accepted only when place is set. This method does not trim
            /// its input.
            /// </summary>
            internal bool IsKnownView(string v)
            {
                return v == "moon" || v == "land" || (this.place != null && (v == "camera" || v == "toward"));
            }

            internal bool IsUnknownView(string v)
            {
                // Trims surrounding whitespace before the check, so " moon " counts as known. A
                // null string throws here.
                return !IsKnownView(v.Trim());
            }

            internal IEnumerator Shot(Vector3 from, Vector3 look, string name, int settleFrames)
            {
                // The near clip is pinned to 0.5 for every moon shot.
                camera.nearClipPlane = 0.5f;
                // The pose is re-applied on every settle frame, so any other script that moves the
                // camera meanwhile is overridden. With settleFrames 0 the camera is never posed at
                // all.
                for (int i = 0; i < settleFrames; i++)
                {
                    camera.transform.SetPositionAndRotation(from, Quaternion.LookRotation(look, Vector3.up));
                    yield return null;
                }

                yield return new WaitForEndOfFrame();
                var shot = CanvasShot();
                File.WriteAllBytes(Path.Combine(output, name + ".png"), shot.EncodeToPNG());
                Destroy(shot);
                Debug.Log("Window capture: moon/" + name + ".png");
            }
        }

        /// <summary>
        /// Holds the clock, geometry and seed state used to stage whale events and passing ships
        /// for the sea-view captures.
        /// </summary>
        private sealed class HumpbackScene
        {
            public SiteBootstrap bootstrap;
            public double t0;
            public Vector2 spot;
            public float heading;
            public uint seed;
            public Vector2 lanai;
            public Vector2 toSea;
            public Vector2 across;
            public float second0;
            public double clock;
            public string output;
            public Camera camera;
            public Func<Humpbacks.Event, bool> runningFilter;

            internal float Ground(float x, float z)
            {
                return bootstrap.GroundY(x, z);
            }

            /// <summary>
            /// Start time is t0 plus at seconds, in milliseconds. The position moves 1.2 units per
            /// second of at along (sin heading, −cos heading). For example, heading 0 and at 10
            /// give spot + (0, −12). The seed post-increments, so call order decides each event's
            /// seed.
            /// </summary>
            internal Humpbacks.Event MakeEvent(Humpbacks.Kind kind, double at, float seconds)
            {
                return new Humpbacks.Event()
                {
                    kind = kind,
                    startMs = t0 + at * 1000.0,
                    seconds = seconds,
                    at = spot + new Vector2(Mathf.Sin(heading), -Mathf.Cos(heading)) * (float)(1.2 * at),
                    heading = heading,
                    seed = seed++,
                };
            }

            internal ShipTracks.Track MakeTrack(string kind, float length, float beam, float tow, float distance, float aside,
                float knots, float side)
            {
                // Converts knots to metres per second.
                float speed = knots * 0.514444f;
                // Backs the start off by 300 seconds of travel. With samples every 30 s, sample 10
                // (t = 300) lands exactly on lanai + toSea·distance + across·aside. For example,
                // 10 knots gives about 5.14 m/s and a 1543 m offset. The sign of side picks the
                // direction of travel.
                var start = lanai + toSea * distance + across * aside - across * (speed * 300.0f * side);
                var p = new Vector2[16];
                float[] t = new float[16];
                // Sixteen samples cover 0 to 450 seconds in 30-second steps along a straight line.
                for (int i = 0; i < 16; i++)
                {
                    t[i] = 30.0f * i;
                    p[i] = start + across * (speed * 30.0f * i * side);
                }

                return new ShipTracks.Track
                {
                    kind = kind,
                    length = length,
                    beam = beam,
                    tow = tow,
                    t = t,
                    p = p,
                    seed = Humpbacks.Fnv(kind)
                };
            }

            /// <summary>
            /// Adds second0 − 300 to every time, so the sample that sits at the aside point falls
            /// at second0. The track is changed in place, so calling this twice shifts it twice.
            /// </summary>
            internal void ShiftTrack(ShipTracks.Track track)
            {
                for (int k = 0; k < track.t.Length; k++)
                {
                    track.t[k] += second0 - 300.0f;
                }
            }

            internal double Now()
            {
                return this.clock;
            }

            /// <summary>
            /// Waits one frame, then saves a JPG at quality 90. The file name is used as given, so
            /// it must already include its extension.
            /// </summary>
            internal IEnumerator Shot(string file)
            {
                yield return null;
                yield return new WaitForEndOfFrame();
                var shot = CanvasShot();
                File.WriteAllBytes(Path.Combine(output, file), shot.EncodeToJPG(90));
                Destroy(shot);
            }

            /// <summary>
            /// Sixty frames give the whale and ship animations time to settle before the shot.
            /// </summary>
            internal IEnumerator SettleAndShot(string file)
            {
                for (int k = 0; k < 60; k++)
                {
                    yield return null;
                }

                yield return Shot(file);
            }

            /// <summary>
            /// The camera looks from from toward at, with world up as the up vector.
            /// </summary>
            internal void Aim(Vector3 from, Vector3 at, float fov)
            {
                camera.fieldOfView = fov;
                camera.transform.SetPositionAndRotation(from, Quaternion.LookRotation(at - from, Vector3.up));
            }

            /// <summary>
            /// The running window is half-open: an event is active from startMs up to, but not
            /// including, EndMs.
            /// </summary>
            internal bool IsRunning(Humpbacks.Event b)
            {
                return clock >= b.startMs && clock < b.EndMs;
            }
        }

        /// <summary>
        /// Returns the squared distance to wanted, which is enough for ordering candidates without
        /// a square root. NearestSample below behaves identically.
        /// </summary>
        private sealed class NearestSpot
        {
            public Vector2 wanted;

            internal float DistanceSquared(Vector2 s)
            {
                return (s - wanted).sqrMagnitude;
            }
        }

        private sealed class NearestSample
        {
            public Vector2 wanted;

            internal float DistanceSquared(Vector2 s)
            {
                return (s - wanted).sqrMagnitude;
            }
        }

        /// <summary>
        /// Approximates whether a standing eye can see target over nearby tree crowns, treating
        /// each crown as a disc with a top height.
        /// </summary>
        private sealed class SeaSight
        {
            public Vector2 from;
            public Func<float, float, float> ground;
            public Vector2 target;
            public List<(Vector2 foot, float radius, float top)> crowns;
            public float across;
            public float seaY;
            public float below;

            /// <summary>
            /// Keeps only canopies within 520 units of from.
            /// </summary>
            internal bool IsNear(SiteData.MappedCanopy c)
            {
                return ((new Vector2(c.x, c.z)) - from).sqrMagnitude < 520.0f * 520.0f;
            }

            /// <summary>
            /// The radius is half the crown diameter plus a 1-unit margin. When height is missing,
            /// the top is at least 5 or 0.75 × diameter above ground; for example, diameter 10 with
            /// height 0 gives radius 6 and top ground + 7.5.
            /// </summary>
            internal (Vector2 foot, float radius, float top) Crown(SiteData.MappedCanopy c)
            {
                return (new Vector2(c.x, c.z), c.crownDiameterMeters * 0.5f + 1.0f,
                    ground(c.x, c.z) + (c.heightMeters > 0.0f ? c.heightMeters : Mathf.Max(5.0f, c.crownDiameterMeters * 0.75f)));
            }

            /// <summary>
            /// The eye sits 1.6 above ground, and the sight line rises or falls toward seaY + 3 at
            /// the target. With no crowns in the list the result is true.
            /// </summary>
            internal bool SeesSea(Vector2 eye)
            {
                Vector2 toward = (target - eye).normalized;
                float eyeHeight = ground(eye.x, eye.y) + 1.6f;
                float total = (target - eye).magnitude;
                foreach (var (foot, radius, top) in crowns)
                {
                    Vector2 to = foot - eye;
                    float along = Vector2.Dot(to, toward);
                    // Skips crowns well behind the eye or more than 400 along the sight line.
                    if (along < -radius || along > 400.0f)
                    {
                        continue;
                    }

                    // Crowns just behind the eye are treated as being at the eye, so the corridor
                    // and sight-line terms start from zero.
                    float reach = Mathf.Max(0.0f, along);
                    // The 2D cross product gives the perpendicular distance from the sight line.
                    // The blocking corridor widens by across per unit of distance along the line.
                    if (Mathf.Abs(to.x * toward.y - to.y * toward.x) >= radius + reach * this.across)
                    {
                        continue;
                    }

                    // Interpolates the sight-line height at this crown. For example, eye 10, sea 0
                    // (target height 3), total 200 and reach 100 give 6.5. The crown blocks if its
                    // top exceeds that height minus below × reach.
                    float rising = eyeHeight + (this.seaY + 3.0f - eyeHeight) * reach / total;
                    if (top > rising - reach * this.below)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Holds the camera, wildlife and JSON builder for animal captures. first controls the
        /// comma separators between JSON entries in views.
        /// </summary>
        private sealed class WildlifeScene
        {
            public SiteBootstrap bootstrap;
            public Wildlife wildlife;
            public string output;
            public Camera camera;
            public StringBuilder views;
            public bool first;
            public float bestScore;

            internal Vector3 AboveGround(float x, float z, float height)
            {
                return SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + height, z);
            }

            /// <summary>
            /// Takes two passes: the first with animals visible, saved as name.png, and the second
            /// with them hidden, saved as name-hidden.png. Only the visible pass appends a JSON
            /// entry.
            /// </summary>
            internal IEnumerator Shot(string name, Vector3 subject, uint species, float score)
            {
                for (int pass = 0; pass < 2; pass++)
                {
                    wildlife.Hidden = pass == 1;
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    var frame = CanvasShot();
                    File.WriteAllBytes(Path.Combine(output, name + (pass == 1 ? "-hidden" : "") + ".png"),
                        frame.EncodeToPNG());
                    if (pass == 0)
                    {
                        // The scale maps camera pixels to texture pixels. y is flipped because
                        // Unity screen coordinates start at the bottom, while the recorded y
                        // counts down from the image top.
                        var screen = camera.WorldToScreenPoint(subject);
                        float scale = frame.width / (float)Mathf.Max(1, camera.pixelWidth);
                        views.Append(first ? "" : ",\n");
                        first = false;
                        views.Append(FormattableString.Invariant(
                            $"  {{\"name\": \"{name}\", \"species\": {(species == uint.MaxValue ? -1L : species)}, \"distance\": {Vector3.Distance(camera.transform.position, subject):0.00}, \"x\": {screen.x * scale:0.0}, \"y\": {frame.height - screen.y * scale:0.0}, \"visibility\": {score:0.0}}}"));
                    }

                    Destroy(frame);
                }

                // Leaves animals visible whatever the last pass set.
                wildlife.Hidden = false;
            }

            internal float HeightAboveGround(Vector3 at)
            {
                (float x, float z) = SiteFrame.FromUnity(at);
                return at.y - bootstrap.GroundY(x, z);
            }

            /// <summary>
            /// Walks the near list in order, skipping skip and any animal of the wrong bird-or-not
            /// kind. An animal must have a pose within 3.5 of the ground and stay resting at every
            /// 0.1 s step across hold seconds. Returns the first match, or −1 if none qualifies.
            /// With hold 0 the inner loop never runs, so any low pose qualifies.
            /// </summary>
            internal int FindResting(bool bird, float hold, int skip)
            {
                for (int k = 0; k < wildlife.NearCount; k++)
                {
                    int index = wildlife.NearIndex(k);
                    if (index == skip || WildlifeFlight.IsBird(wildlife.SpeciesOf(index)) != bird)
                    {
                        continue;
                    }

                    if (!wildlife.TryPose(index, wildlife.Time, out var pose) || this.HeightAboveGround(pose.position) > 3.5f)
                    {
                        continue;
                    }

                    bool resting = true;
                    for (float t = wildlife.Time; t < wildlife.Time + hold && resting; t += 0.1f)
                    {
                        resting = wildlife.TryPose(index, t, out var at) && at.resting;
                    }

                    if (resting)
                    {
                        return index;
                    }
                }

                return -1;
            }

            /// <summary>
            /// Places the camera distance away at the given angle around the target and height
            /// above ground, and renders once with animals shown and once hidden. VisibilityScore
            /// compares the two frames around the target's scaled screen point. The result
            /// overwrites bestScore on every call.
            /// </summary>
            internal IEnumerator Score(Vector3 target, float distance, float angle, float height)
            {
                (float tx, float tz) = SiteFrame.FromUnity(target);
                camera.transform.position = AboveGround(
                    tx + Mathf.Cos(angle) * distance, tz + Mathf.Sin(angle) * distance, height);
                camera.transform.LookAt(target);
                wildlife.Hidden = false;
                yield return null;
                yield return new WaitForEndOfFrame();
                var shown = CanvasShot();
                wildlife.Hidden = true;
                yield return null;
                yield return new WaitForEndOfFrame();
                var empty = CanvasShot();
                wildlife.Hidden = false;
                var screen = camera.WorldToScreenPoint(target);
                float scale = shown.width / (float)Mathf.Max(1, camera.pixelWidth);
                bestScore = Difference(shown, empty, new Vector2(screen.x * scale, screen.y * scale), 14);
                Destroy(shown);
                Destroy(empty);
            }
        }

        /// <summary>
        /// Carries the data that Stamp records into info.
        /// </summary>
        private sealed class PueoInfo
        {
            public string named;
            public JObject info;
            public SiteLighting lighting;
            public Wildlife wildlife;

            internal bool IsNamed((PlantIndex.Plant Plant, float Height) t)
            {
                return t.Plant.Id == this.named;
            }

            /// <summary>
            /// Records hour, daylight and wildlife time under key only the first time. Later calls
            /// with the same key keep the earliest moment.
            /// </summary>
            internal void Stamp(string key)
            {
                if (info[key] == null)
                {
                    info[key] = new JObject
                    {
                        ["hour"] = lighting.hour,
                        ["daylight"] = lighting.Daylight,
                        ["time"] = wildlife.Time,
                    };
                }
            }
        }

        private sealed class PueoScene
        {
            public LivingWorld living;
            public Vector3 placeA;
            public JArray results;
            public bool passed;
            public SiteBootstrap bootstrap;
            public Wildlife wildlife;
            public CameraControl.SiteCameraController controller;
            public float yaw;
            public string output;
            public Func<(PlantIndex.Plant Plant, float Height), float> byDistanceToA;

            /// <summary>
            /// Picks the seated tree whose top is closest in flat distance to look and within
            /// reach. Ties break by ordinal Id, so the choice is repeatable. The nullable cast
            /// makes FirstOrDefault return null when no tree qualifies.
            /// </summary>
            internal (PlantIndex.Plant Plant, float Height)? Nearest(Vector3 look, float within)
            {
                return living.PueoTrees
                    .Where(t => WindowScreenshot.FlatDistance(WindowScreenshot.TreePosition(t), look) < within && living.PueoSeated(t.Item1))
                    .OrderBy(t => WindowScreenshot.FlatDistance(WindowScreenshot.TreePosition(t), look))
                    .ThenBy(t => t.Item1.Id, StringComparer.Ordinal)
                    .Cast<(PlantIndex.Plant Plant, float Height)?>()
                    .FirstOrDefault();
            }

            internal float DistanceToA((PlantIndex.Plant Plant, float Height) t)
            {
                return WindowScreenshot.FlatDistance(WindowScreenshot.TreePosition(t), placeA);
            }

            /// <summary>
            /// The result is added to results before any test, so failures are still reported. With
            /// no expected tree it fails at once and takes no screenshot.
            /// </summary>
            internal IEnumerator Check(string name, string label, Vector3 look,
                (PlantIndex.Plant Plant, float Height)? expected)
            {
                var result = new JObject
                {
                    ["check"] = name,
                    ["place"] = label,
                    ["look"] = new JArray(look.x, look.z),
                    ["trees"] = living.PueoTrees.Count,
                };
                results.Add(result);
                (PlantIndex.Plant Plant, float Height) want;
                if (!expected.HasValue)
                {
                    result["expected"] = null;
                    result["pass"] = false;
                    passed = false;
                    Debug.LogError($"Pueo nearest: {name} at {label}: no tree within reach of ({look.x:0.0}, {look.z:0.0}).");
                    yield break;
                }

                want = expected.Value;
                var at = WindowScreenshot.TreePosition(want);
                float ground = bootstrap.GroundY(want.Plant.WorldX, want.Plant.WorldZ);
                result["expected"] = new JObject
                {
                    ["id"] = want.Plant.Id,
                    ["species"] = want.Plant.Species,
                    ["height"] = want.Height,
                    ["mapTree"] = want.Plant.PreExisting,
                    ["distance"] = WindowScreenshot.FlatDistance(at, look),
                };
                result["visit"] = living.PueoVisitId;
                // Waits up to 25 real seconds for the owl to have landed more than 2 wildlife
                // seconds ago.
                float waitUntil = Time.realtimeSinceStartup + 25.0f;
                while (Time.realtimeSinceStartup < waitUntil)
                {
                    var visit = wildlife.OwlVisit;
                    if (visit.HasValue && wildlife.Time > visit.Value.Landed + 2.0f)
                    {
                        break;
                    }

                    yield return null;
                }

                var visitNow = wildlife.OwlVisit;
                // landed is re-evaluated after the wait, so a timeout can still pass if the owl
                // landed in under 2 seconds.
                bool landed = visitNow.HasValue && wildlife.Time > visitNow.Value.Landed;
                // With no visit the perch is the origin, which usually makes across large and
                // fails the check.
                var perch = visitNow.HasValue ? visitNow.Value.perch.position : Vector3.zero;
                float across = WindowScreenshot.FlatDistance(perch, at);
                float up = perch.y - ground;
                // A pass needs the visit to target the expected tree, a landing, the perch within
                // 8 horizontally of the tree top, and at least 2 above ground. For example, across
                // 3.2 and up 6.1 pass.
                bool ok = living.PueoVisitId == want.Plant.Id && landed && across <= 8.0f && up >= 2.0f;
                result["landed"] = landed;
                result["perch"] = new JObject { ["across"] = Math.Round(across, 2), ["up"] = Math.Round(up, 2) };
                result["pass"] = ok;
                // passed only ever goes from true to false, so one failed check fails the whole
                // run.
                this.passed &= ok;
                // Frames the perch at max(up − 1, 1) above ground from 25 units away, so a low or
                // missing perch still gives a usable view.
                controller.Frame(
                    SiteFrame.ToUnity(want.Plant.WorldX, ground + Mathf.Max(up - 1.0f, 1.0f), want.Plant.WorldZ),
                    25.0f, 0.3f, yaw);
                // Two frames let the camera move before the end-of-frame capture.
                yield return null;
                yield return null;
                yield return new WaitForEndOfFrame();
                WindowScreenshot.SaveShot(output, name + "-" + label + ".png");
                Debug.Log($"Pueo nearest: {name} at {label} ({look.x:0.0}, {look.z:0.0}): expected {want.Plant.Species} {want.Plant.Id} {WindowScreenshot.FlatDistance(at, look):0.0} m away, visit {living.PueoVisitId}, " +
                                                  $"perch {across:0.0} m across, {up:0.0} m up: {(ok ? "pass" : "FAIL")}.");
            }
        }

        private sealed partial class ReviewScene
        {
            /// <summary>
            /// Fields shared by the review captures. The caller sets them; these helpers only read
            /// them.
            /// </summary>
            public string viewName;
            public SiteBootstrap bootstrap;
            public GameObject goat;
            public LodCheckCapture.Walk lodWalk;
            public int frames;
            public DrivePath drive;
            public float hz;
            public string path;
            public List<(string Name, GameObject Object)> cows;
            public CameraControl.SiteCameraController controller;
            public int leaveFrame;
            public (Vector3 Position, float Yaw) eyePose;
            public Wildlife reviewWildlife;
            public Vector2 focus;
            public Vector3 goatStart;
            public float zoomNear;
            public float zoomFar;
            public float zoomPitch;
            public float zoomYaw;
            public (string Name, float Distance, float Pitch, float Yaw, float SettleAfter, float SettleSeconds) start;
            public float panMeters;

            /// <summary>
            /// Matches a view by exact, case-sensitive name.
            /// </summary>
            internal bool IsNamedView((string Name, float Distance, float Pitch, float Yaw, float SettleAfter, float SettleSeconds) v)
            {
                return v.Name == this.viewName;
            }

            /// <summary>
            /// Gives an eye point 4 units above the terrain at x,z.
            /// </summary>
            internal Vector3 Eye(float x, float z)
            {
                return SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + 4.0f, z);
            }

            /// <summary>
            /// Compares by object reference, not by name.
            /// </summary>
            internal bool IsGoat((string Name, GameObject Object, JObject Meta) g)
            {
                return g.Object == goat;
            }
        }
    }
}
