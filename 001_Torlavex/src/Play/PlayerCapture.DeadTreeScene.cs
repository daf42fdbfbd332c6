/*
 * Stages dead trees and checks them at each life phase. Each tree's phase worked out from its dead
 * record and the server clock is set against the phase the view actually shows, and mismatches are
 * logged. ActAndWait sends a dev action to chosen trees and then polls the server records, which
 * fills the shared dead map and died set. SaveStill saves one still per shot, MeasureDyingCost
 * measures GPU time with falling leaves on and off, and FilmFallClip saves one tree's fall as
 * numbered JPG frames. All of them share the trees list of (label, cell, plant id) and the camera,
 * render target, readback texture, view and clock reached through scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Live;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using Cell = Torlavex.World.SiteData.Cell;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        /// <summary>
        /// A capture flag's number, read with the invariant culture; a missing or unreadable one
        /// gives the shipped value.
        /// </summary>
        internal static float Fraction(string text, float otherwise) =>
            float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value) ? value : otherwise;

        /// <summary>The mean of GPU frame times in milliseconds, or -1 when there are none (a batch player).</summary>
        internal static double MeanMs(List<double> times) => times.Count > 0 ? times.Average() : -1d;

        /// <summary>
        /// The dead-tree capture's scene: the site and view, the camera and its render target, the
        /// output folder and the notes written beside the frames.
        /// </summary>
        private sealed class DeadTreeScene
        {
            public PlayerCapture owner;
            public SiteController controller;
            public SiteData site;
            public WorldView view;
            public Camera camera;
            public CameraControl.SiteCameraController cameraControl;
            public RenderTexture target;
            public Texture2D readback;
            public int width;
            public int height;
            public string outputDir;
            public float yaw;
            public List<string> notes = new List<string>();

            internal void Note(string line)
            {
                notes.Add(line);
                Debug.Log("Dead-tree capture: " + line);
            }

            /// <summary>Waits until the actions sent have been answered, at most the given real seconds.</summary>
            internal IEnumerator AwaitSent(float seconds)
            {
                float until = Time.realtimeSinceStartup + seconds;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until) yield return null;
            }

            /// <summary>The dead-tree entry in the hex whose id matches, or null when there is none.</summary>
            internal JObject DeadTreeOf(string hex, string id) =>
                FallenTrees.DeadTrees(WorldCells.Hex(controller.World, hex)).FirstOrDefault(p => (string)p["id"] == id);

            /// <summary>The ground under a site point.</summary>
            internal Vector3 GroundPoint(Vector2 p) => SiteFrame.ToUnity(p.x, owner.bootstrap.GroundY(p.x, p.y), p.y);
        }

        private sealed partial class DeadTreeRun
        {
            public DeadTreeScene scene;
            public List<(string, Cell, string)> trees;
            /// <summary>Every tree that has had a dead-tree record.</summary>
            public HashSet<string> died;
            /// <summary>The dead-tree records as last read, by plant id.</summary>
            public Dictionary<string, JObject> dead;

            /// <summary>The tree's dead-tree record as last read, or null.</summary>
            internal JObject RecordOf(string id) => dead.TryGetValue(id, out JObject record) ? record : null;

            /// <summary>
            /// Builds the one-line state text used in logs and errors: the phase from the rules
            /// plus a detail, then the view's phase in brackets.
            /// </summary>
            internal string StateText(string id)
            {
                JObject j = this.RecordOf(id);
                if (j == null)
                {
                    // With no record, a tree listed in died once had a record, so it is reported
                    // as gone along with whatever the view still shows; otherwise it never died.
                    return this.died.Contains(id)
                        ? "gone (view: " + (this.scene.view.DeadTrees.PhaseOf(id) is FallenTrees.Phase gone
                            ? FallenTrees.PhaseName(gone)
                            : "none") + ")"
                        : "living";
                }
                FallenTrees.Times times = FallenTrees.TimesOf(j, this.scene.site.siteId);
                // Server time is floored to whole milliseconds so it matches the integer times in
                // the record.
                long now = (long)System.Math.Floor(this.scene.owner.bootstrap.ServerNow);
                FallenTrees.Phase? phase = this.scene.view.DeadTrees.PhaseOf(id);
                FallenTrees.Phase at = FallenTrees.PhaseAt(times, now);
                // Dying shows progress from diedAt to BareAt: with diedAt 1000, BareAt 11000 and
                // now 6000, p is 5000/10000 = 0.50. Max(1, …) keeps a zero-length span from
                // dividing by zero. Standing shows seconds until FallAt. Lying shows the class and
                // AgeBp divided by 100 as a percent, so 2550 prints as 25.5 %.
                string detail = at == FallenTrees.Phase.Dying
                    ? string.Format(" p {0:0.00}", (now - (long)j["diedAt"]) /
                        (double)System.Math.Max(1L, times.BareAt - (long)j["diedAt"]))
                    : at == FallenTrees.Phase.Snag ? string.Format(" falls in {0:0} s", (times.FallAt - now) / 1000.0)
                    : at == FallenTrees.Phase.Log
                        ? string.Format(" class {0}, age {1:0.0} %", FallenTrees.ClassAt(times, now), FallenTrees.AgeBp(times, now) / 100.0)
                    : "";
                return FallenTrees.PhaseName(at) + detail + " (view: " +
                    (phase.HasValue ? FallenTrees.PhaseName(phase.Value) : "none") + ")";
            }

            /// <summary>
            /// Frames the whole cluster and times GPU frames with falling leaves toggled, then logs
            /// leaf counts and mean timings.
            /// </summary>
            internal IEnumerator MeasureDyingCost(List<ValueTuple<string, Cell, string>> cluster, long killedAt)
            {
                Vector2 middle = new Vector2((float)cluster.Average(t => t.Item2.x), (float)cluster.Average(t => t.Item2.z));
                // The camera aims at the average cell position, and its distance is the farthest
                // tree's offset from that point plus 12, scaled by 1.6 when framing. Trees at
                // offsets up to 8 give 20, so the camera sits 32 away.
                float distance = cluster.Max(t => Vector2.Distance(middle, new Vector2(t.Item2.x, t.Item2.z))) + 12f;
                this.scene.cameraControl.Frame(SiteFrame.ToUnity(middle.x, this.scene.owner.bootstrap.GroundY(middle.x, middle.y) + 4f, middle.y),
                    distance * 1.6f, 0.35f, this.scene.yaw);
                yield return PlayerCapture.SettleView(this.scene.camera);
                // Waits until 30 s of server time have passed since killedAt, but gives up after
                // 60 s of real time so a stalled clock cannot hang the run.
                float until = Time.realtimeSinceStartup + 60f;
                while (this.scene.owner.bootstrap.ServerNow < killedAt + 30000 && Time.realtimeSinceStartup < until)
                {
                    yield return null;
                }

                FrameTiming[] timings = new FrameTiming[1];
                // The current leaf setting is saved so the finally block can put it back after the
                // toggling.
                bool shown = VegetationRenderer.ShowFallingLeaves;
                List<double> on = new List<double>();
                List<double> off = new List<double>();
                int dying = 0;
                try
                {
                    for (int pair = 0; pair < 6; pair++)
                    {
                        foreach (bool show in new[] { true, false })
                        {
                            VegetationRenderer.ShowFallingLeaves = show;
                            // Each half runs 48 frames but skips the first 8 after a toggle. That
                            // leaves at most 40 samples per half and 240 per setting over six
                            // on/off pairs. Frames that report no positive GPU time are dropped.
                            for (int frame = 0; frame < 48; frame++)
                            {
                                yield return null;
                                FrameTimingManager.CaptureFrameTimings();
                                if (frame >= 8 && FrameTimingManager.GetLatestTimings(1, timings) > 0 &&
                                    timings[0].gpuFrameTime > 0.0)
                                {
                                    (show ? on : off).Add(timings[0].gpuFrameTime);
                                }
                            }
                            // Recounted after every half, so the logged count is the one taken
                            // after the last "off" run.
                            dying = cluster.Count(t => this.ShownAs(t, FallenTrees.Phase.Dying));
                        }
                    }
                }
                finally
                {
                    // Runs even if the coroutine is stopped partway through, so the global leaf
                    // setting never stays forced on or off.
                    VegetationRenderer.ShowFallingLeaves = shown;
                }

                VegetationRenderer renderer = VegetationRenderer.Active.FirstOrDefault();
                // Triangles and vertices are derived from the quad count as ×2 and ×6, so 500
                // quads log 1000 and 3000. With no active renderer all three print -1.
                this.scene.Note(
                    string.Format("cost: {0} kiawe planted, {1} dying at the measurement, {2} leaf slots each; leaf quads drawn {3} ",
                        cluster.Count,
                        dying,
                        10,
                        renderer != null ? renderer.LeafQuadsDrawn : -1) +
                    string.Format("({0} triangles, {1} vertices); GPU ms on {2:0.00} off {3:0.00} ",
                        renderer != null ? renderer.LeafQuadsDrawn * 2 : -1,
                        renderer != null ? renderer.LeafQuadsDrawn * 6 : -1,
                        PlayerCapture.MeanMs(on),
                        PlayerCapture.MeanMs(off)) +
                    string.Format("({0} and {1} frames; -1: no GPU timing, a batch player); mobile tier {2}; {3}x{4}",
                        on.Count,
                        off.Count,
                        QualityTier.Mobile,
                        Screen.width,
                        Screen.height));
            }

            /// <summary>
            /// Returns points along where the tree lies for framing shots. Without a record it
            /// returns the single point for the cluster middle.
            /// </summary>
            internal Vector3[] LyingPoints(ValueTuple<string, Cell, string> tree, Vector2 middle)
            {
                JObject j = this.RecordOf(tree.Item3);
                if (j == null)
                {
                    return new[] { this.scene.GroundPoint(middle) };
                }
                (double originX, double originZ) = FallenTrees.Base(tree.Item2, j);
                (long unitX, long unitZ) = FallenTrees.Direction(FallenTrees.Bearing(tree.Item3));
                long lengthCm = FallenTrees.LengthCm(j, this.scene.site);
                Vector3[] sample = new Vector3[3];
                // The points sit at 1/4, 2/4 and 3/4 of the length, using integer division on
                // centimetres, so 2000 cm gives 500, 1000 and 1500.
                for (int segment = 0; segment < 3; segment++)
                {
                    (double x, double z) = FallenTrees.PointAt(
                        (originX, originZ), (unitX, unitZ), lengthCm * (segment + 1) / 4);
                    sample[segment] = this.scene.GroundPoint(new Vector2((float)x, (float)z));
                }
                return sample;
            }

            /// <summary>
            /// Renders one still for the current phase, saves it as dead-{phase}-{name}.png, and
            /// adds living/dead triangle counts to triangles.
            /// </summary>
            internal void SaveStill(string name, string phase, List<string> triangles)
            {
                // Surroundings and vegetation are queued before Render so this render draws them.
                Surroundings.QueueAll();
                VegetationRenderer.QueueAll(null);
                this.scene.camera.Render();
                // ReadPixels reads from the active render texture, so the target must be made
                // active first.
                RenderTexture.active = this.scene.target;
                this.scene.readback.ReadPixels(new Rect(0f, 0f, this.scene.width, this.scene.height), 0, 0);
                this.scene.readback.Apply();
                File.WriteAllBytes(Path.Combine(this.scene.outputDir, "dead-" + phase + "-" + name + ".png"),
                    this.scene.readback.EncodeToPNG());
                ShotRecord.Record();
                (long living, long dead, _) = VegetationRenderer.LastTriangles();
                triangles.Add(name + " " + living + "/" + dead);
                // Only the "play" and "far" shots check dead-copy levels. If the view shows any
                // tree in a dead phase but no level comes back, that is logged as an error.
                if (name == "play" || name == "far")
                {
                    List<string> linger = VegetationRenderer.DeadCopyLevels(
                        this.scene.camera.transform.position, this.scene.camera.fieldOfView);
                    foreach (string level in linger)
                    {
                        this.scene.Note(phase + " " + name + " level: " + level);
                    }
                    if (linger.Count == 0 &&
                        this.trees.Any(t => this.scene.view.DeadTrees.PhaseOf(t.Item3) != null))
                    {
                        Debug.LogError("Dead-tree capture: " + phase + " " + name +
                            ": the view draws dead trees, but the renderer reports no dead copy's level.");
                    }
                }
            }

            internal string TreeStateLine(ValueTuple<string, Cell, string> t)
            {
                return t.Item1 + " " + this.StateText(t.Item3);
            }

            /// <summary>
            /// Sends dev action type for every tree that need selects, then waits until every tree
            /// satisfies done. Any tree still not done after the wait is logged with its state and
            /// the word what.
            /// </summary>
            internal IEnumerator ActAndWait(string type, Func<ValueTuple<string, Cell, string>, bool> need, Func<ValueTuple<string, Cell, string>, bool> done, string what)
            {
                // The selection is turned into a list first, so need is judged for all trees
                // before any action goes out.
                foreach (ValueTuple<string, Cell, string> t in this.trees.Where(need).ToList())
                {
                    this.scene.controller.DevAction(new JObject
                    {
                        ["type"] = type,
                        ["cell"] = t.Item2.index,
                        ["plantId"] = t.Item3,
                    });
                }
                yield return this.scene.AwaitSent(10f);
                // Polls for at most 15 s of real time and rereads every tree's record from the
                // server each frame.
                float until = Time.realtimeSinceStartup + 15f;
                while (Time.realtimeSinceStartup < until)
                {
                    foreach (ValueTuple<string, Cell, string> t in this.trees)
                    {
                        JObject record = this.scene.DeadTreeOf(t.Item2.index, t.Item3);
                        if (record != null)
                        {
                            // died only ever grows, so a tree whose record later disappears is
                            // still known to have died.
                            this.dead[t.Item3] = record;
                            this.died.Add(t.Item3);
                        }
                        else
                        {
                            // A missing record drops the tree from dead; its entry in died stays.
                            this.dead.Remove(t.Item3);
                        }
                    }
                    if (this.trees.All(done))
                    {
                        break;
                    }
                    yield return null;
                }
                // done is judged again after the loop, so trees that only fail because time ran
                // out are reported too.
                foreach (ValueTuple<string, Cell, string> t in this.trees.Where(t2 => !done(t2)))
                {
                    Debug.LogError("Dead-tree capture: after " + type + ", " + t.Item1 + " " + t.Item3 + " is not " +
                        what + ": " + this.StateText(t.Item3) + ".");
                }
            }

            /// <summary>
            /// True only when the tree has a record and the view shows exactly the given phase.
            /// </summary>
            internal bool ShownAs(ValueTuple<string, Cell, string> tree, FallenTrees.Phase phase)
            {
                return this.RecordOf(tree.Item3) != null && this.scene.view.DeadTrees.PhaseOf(tree.Item3) == phase;
            }

            /// <summary>
            /// Size class at the current server time, or 0 for a tree with no record.
            /// </summary>
            internal int LogClassNow(string id)
            {
                JObject j = this.RecordOf(id);
                return j == null
                    ? 0
                    : FallenTrees.ClassAt(FallenTrees.TimesOf(j, this.scene.site.siteId), (long)System.Math.Floor(this.scene.owner.bootstrap.ServerNow));
            }

            internal bool ShownAsDying(ValueTuple<string, Cell, string> t)
            {
                return this.ShownAs(t, FallenTrees.Phase.Dying);
            }

            internal bool HasRecord(ValueTuple<string, Cell, string> t)
            {
                return this.RecordOf(t.Item3) != null;
            }

            /// <summary>
            /// Needs a record; with none, indexing the null result throws.
            /// </summary>
            internal long RecordDiedAt(ValueTuple<string, Cell, string> t)
            {
                return (long)this.RecordOf(t.Item3)["diedAt"];
            }

            internal bool HasRecordForSpan(ValueTuple<string, Cell, string> t)
            {
                return this.RecordOf(t.Item3) != null;
            }

            /// <summary>
            /// How long dying lasts in milliseconds, from diedAt to BareAt; also needs a record.
            /// </summary>
            internal long DyingSpan(ValueTuple<string, Cell, string> t)
            {
                return FallenTrees.TimesOf(this.RecordOf(t.Item3), this.scene.site.siteId).BareAt - (long)this.RecordOf(t.Item3)["diedAt"];
            }

            internal IEnumerator FilmFallClip(int fps)
            {
                // The tree index comes from -captureFallClipTree, or else -captureDyingClipTree,
                // defaulting to 0 and clamped into the list, so at least one tree is required.
                ValueTuple<string, Cell, string> tree = this.trees[Mathf.Clamp(
                    (int)PlayerCapture.Fraction(PlayerCapture.Argument("-captureFallClipTree") ??
                        PlayerCapture.Argument("-captureDyingClipTree"), 0f), 0, this.trees.Count - 1)];
                JObject died = this.RecordOf(tree.Item3);
                if (died == null)
                {
                    Debug.LogError("Dead-tree capture: fall clip: " + tree.Item1 + " " + tree.Item3 +
                        " has no dead record: " + this.StateText(tree.Item3) + ".");
                    yield break;
                }
                FallenTrees.Times times = FallenTrees.TimesOf(died, this.scene.site.siteId);
                // A tree whose times say it stands never falls, so there is nothing to film.
                if (times.Stands)
                {
                    Debug.LogError("Dead-tree capture: fall clip: " + tree.Item1 + " " + tree.Item3 +
                        " is kept and stands for ever, so it has no fall to film.");
                    yield break;
                }
                // Lead is the seconds to start before the fall and rest the seconds to keep
                // filming after it settles; both default to 3 and cannot go below 0.
                float lead = Mathf.Max(0f, PlayerCapture.Fraction(PlayerCapture.Argument("-captureFallClipLead"), 3f));
                float rest = Mathf.Max(0f, PlayerCapture.Fraction(PlayerCapture.Argument("-captureFallClipRest"), 3f));
                (double originX, double originZ) = FallenTrees.Base(tree.Item2, died);
                (long unitX, long unitZ) = FallenTrees.Direction(FallenTrees.Bearing(tree.Item3));
                // middle is the centre of the lying trunk: the base plus half the length (cm/100)
                // along the fall direction.
                Vector2 away = new Vector2(unitX, unitZ).normalized;
                float length = FallenTrees.LengthCm(died, this.scene.site) / 100f;
                Vector2 middle = new Vector2((float)originX, (float)originZ) + away * (length * 0.5f);
                // Camera bearing taken from the fall direction for viewing the fall from the side.
                float bearing = Mathf.Atan2(away.y, -away.x);
                // The sum equals cos(bearing − yaw). When it is negative the bearing is more than
                // 90° from the configured yaw, so it is flipped to the opposite side.
                if (Mathf.Sin(bearing) * Mathf.Sin(this.scene.yaw) + Mathf.Cos(bearing) * Mathf.Cos(this.scene.yaw) < 0f)
                {
                    bearing += Mathf.PI;
                }
                // Default distance is the larger of 14 and 1.5 × length, so a 20 m tree is filmed
                // from 30.
                float distance = PlayerCapture.Fraction(PlayerCapture.Argument("-captureFallClipDistance"),
                    Mathf.Max(14f, length * 1.5f));
                float fallPitch = PlayerCapture.Fraction(PlayerCapture.Argument("-captureFallClipPitch"), 0.05f);
                UnityEngine.Vector3[] fallPts = { SiteFrame.ToUnity(middle.x, this.scene.owner.bootstrap.GroundY(middle.x, middle.y), middle.y) };
                // Heights checked above the ground point: 0.4, and 0.45 × length with at least
                // 1.5.
                float[] fallHeights = { 0.4f, Mathf.Max(1.5f, length * 0.45f) };
                // Tries the chosen side, then the opposite one, and keeps the first where Unseen
                // returns null. If neither does, the camera stays on the second side.
                foreach (float bearingTo in new[] { bearing, bearing + Mathf.PI })
                {
                    this.scene.cameraControl.Frame(SiteFrame.ToUnity(middle.x,
                        this.scene.owner.bootstrap.GroundY(middle.x, middle.y) + length * 0.45f, middle.y),
                        distance, fallPitch, bearingTo);
                    yield return PlayerCapture.SettleView(this.scene.camera);
                    if (ShotRecord.Unseen(this.scene.camera, fallPts, fallHeights, false) == null)
                    {
                        break;
                    }
                }
                ShotRecord.SetSubject(tree.Item1 + " fall clip", fallPts, (float?)distance, null, false, fallHeights, (UnityEngine.Vector3?)null);
                // The clip starts lead seconds before the rules' fall time: FallAt 100000 with
                // lead 3 starts at 97000 ms.
                double startAt = times.FallAt - lead * 1000.0;
                float until = Time.realtimeSinceStartup + 150f;
                while (this.scene.owner.bootstrap.ServerNow < startAt && Time.realtimeSinceStartup < until)
                {
                    yield return null;
                }
                // More than 1 s late means the lead shot is short. Starting at 99500 against
                // FallAt 100000 logs −0.5 s instead of −3.0 s.
                if (this.scene.owner.bootstrap.ServerNow > startAt + 1000.0)
                {
                    Debug.LogError(string.Format("Dead-tree capture: fall clip: it starts {0:0.0} s from the fall of {1} {2}, not {3:0.0} s.",
                        (this.scene.owner.bootstrap.ServerNow - times.FallAt) / 1000.0, tree.Item1, tree.Item3, -lead));
                }

                string clipDir = Path.Combine(this.scene.outputDir, "fall-clip");
                Directory.CreateDirectory(clipDir);
                int savedRate = Time.captureFramerate;
                // With a capture frame rate, game time advances 1/fps per frame however long each
                // frame takes to save, so the frames play back at fps.
                Time.captureFramerate = fps;
                // Starting every entry at "" makes the first frame log every tree's state.
                Dictionary<string, string> shown = this.trees.ToDictionary(t => t.Item3, _ => "");
                // Trees already lying before filming are excluded from the closing check for logs
                // that appeared without a fall.
                HashSet<string> lyingBefore = new HashSet<string>(this.trees.Where(t =>
                    this.scene.view.DeadTrees.PhaseOf(t.Item3) == FallenTrees.Phase.Log).Select(t => t.Item3));
                // Collects trees whose view ever showed a Play or Hinge fall during the clip.
                HashSet<string> played = new HashSet<string>();
                int frames = 0;
                int stillAt = -1;
                float started = Time.realtimeSinceStartup;
                // Ends after 40 s worth of frames or CastPackWaitSeconds of real time, whichever
                // comes first, unless the rest period ends it sooner.
                while (frames < 40 * fps && Time.realtimeSinceStartup < started + PlayerCapture.CastPackWaitSeconds)
                {
                    yield return null;
                    foreach (ValueTuple<string, Cell, string> t in this.trees)
                    {
                        (Live.DeadTreeView.Fall, float start, float end)? transition = this.scene.view.DeadTrees.FallOf(t.Item3);
                        string now = (this.scene.view.DeadTrees.PhaseOf(t.Item3)?.ToString() ?? "none") + " " +
                            (transition?.Item1.ToString() ?? "none");
                        if (transition != null && (transition.Value.Item1 == Live.DeadTreeView.Fall.Play || transition.Value.Item1 == Live.DeadTreeView.Fall.Hinge))
                        {
                            played.Add(t.Item3);
                        }
                        // A tree's phase and fall are logged only when they change, with the
                        // offset from the rules' fall time.
                        if (now != shown[t.Item3])
                        {
                            shown[t.Item3] = now;
                            this.scene.Note(string.Format("fall clip frame {0} ({1:0.00} s from the rules' fall): {2} {3} {4}",
                                frames, (this.scene.owner.bootstrap.ServerNow - times.FallAt) / 1000.0, t.Item1, t.Item3, now));
                        }
                    }
                    Surroundings.QueueAll();
                    VegetationRenderer.QueueAll(null);
                    this.scene.camera.Render();
                    RenderTexture.active = this.scene.target;
                    this.scene.readback.ReadPixels(new Rect(0f, 0f, this.scene.width, this.scene.height), 0, 0);
                    this.scene.readback.Apply();
                    // frames is incremented after it names the file, so the first file is
                    // frame-00000.jpg.
                    File.WriteAllBytes(Path.Combine(clipDir, string.Format("frame-{0:00000}.jpg", frames++)),
                        this.scene.readback.EncodeToJPG(92));
                    // Marks the frame count at which the filmed tree first comes to rest (Rest or
                    // Still).
                    if (stillAt < 0 && this.scene.view.DeadTrees.FallOf(tree.Item3)?.Item1 is Live.DeadTreeView.Fall.Rest or Live.DeadTreeView.Fall.Still)
                    {
                        stillAt = frames;
                    }
                    // With fps 30 and rest 3, a tree settling at count 120 stops the clip at 210.
                    if (stillAt >= 0 && frames >= stillAt + rest * fps)
                    {
                        break;
                    }
                }

                ShotRecord.Record();
                // The original capture frame rate is restored only after the loop finishes.
                Time.captureFramerate = savedRate;
                this.scene.Note(
                    string.Format("fall clip: {0} frames at {1} fps ({2:0.0} s of frame time; the server clock ran {3:0} s), ",
                        frames,
                        fps,
                        frames / (float)fps,
                        Time.realtimeSinceStartup - started) +
                    string.Format("{0} {1} {2:0.0} m long, from {3:0} m square to its fall; {4}",
                        tree.Item1,
                        tree.Item3,
                        length,
                        distance,
                        this.StateText(tree.Item3)));
                if (stillAt < 0)
                {
                    Debug.LogError("Dead-tree capture: fall clip: " + tree.Item1 + " " + tree.Item3 +
                        " did not come to rest: " + this.StateText(tree.Item3) + ".");
                }
                // A tree that became lying during the clip without ever showing Play or Hinge
                // reached the log state with no fall drawn.
                foreach (ValueTuple<string, Cell, string> t in this.trees.Where(x =>
                    this.scene.view.DeadTrees.PhaseOf(x.Item3) == FallenTrees.Phase.Log && !lyingBefore.Contains(x.Item3) && !played.Contains(x.Item3)))
                {
                    Debug.LogError("Dead-tree capture: fall clip: " + t.Item1 + " " + t.Item3 +
                        " lies as a log with no fall played: " + this.scene.view.DeadTrees.FallOf(t.Item3) + ".");
                }
            }

            internal bool ShownAsSnag(ValueTuple<string, Cell, string> t)
            {
                return this.ShownAs(t, FallenTrees.Phase.Snag);
            }

            internal bool NotShownAsSnag(ValueTuple<string, Cell, string> t)
            {
                return !this.ShownAs(t, FallenTrees.Phase.Snag);
            }

            internal bool HasRecordForTimes(ValueTuple<string, Cell, string> t)
            {
                return this.RecordOf(t.Item3) != null;
            }

            internal FallenTrees.Times RecordTimes(ValueTuple<string, Cell, string> t)
            {
                return FallenTrees.TimesOf(this.RecordOf(t.Item3), this.scene.site.siteId);
            }

            internal bool NotShownAsLog(ValueTuple<string, Cell, string> t)
            {
                return !this.ShownAs(t, FallenTrees.Phase.Log);
            }

            internal bool ShownAsLog(ValueTuple<string, Cell, string> t)
            {
                return this.ShownAs(t, FallenTrees.Phase.Log);
            }

            internal bool WillLeaveTrunk(string id)
            {
                JObject j = this.RecordOf(id);
                return j != null && FallenTrees.LeavesTrunk(j);
            }

            internal bool TreeLeavesTrunk(ValueTuple<string, Cell, string> t)
            {
                return this.WillLeaveTrunk(t.Item3);
            }

            internal bool LeavesTrunkWithRecord(ValueTuple<string, Cell, string> t)
            {
                return this.WillLeaveTrunk(t.Item3) && this.RecordOf(t.Item3) != null;
            }

            /// <summary>
            /// Trees that never leave a trunk count as done at once; the rest only once the view
            /// shows Down.
            /// </summary>
            internal bool DownOrNoTrunk(ValueTuple<string, Cell, string> t)
            {
                return !this.WillLeaveTrunk(t.Item3) || this.scene.view.DeadTrees.PhaseOf(t.Item3) == FallenTrees.Phase.Log;
            }

            internal bool StillHasRecord(ValueTuple<string, Cell, string> t)
            {
                return this.RecordOf(t.Item3) != null;
            }

            /// <summary>
            /// A tree with no record, or none shown by the view (treated as Hinging), counts along
            /// with trees shown as Hinging.
            /// </summary>
            internal bool ShownSnagOrUnrecorded(ValueTuple<string, Cell, string> t)
            {
                return this.RecordOf(t.Item3) == null ||
                    (this.scene.view.DeadTrees.PhaseOf(t.Item3) ?? FallenTrees.Phase.Snag) == FallenTrees.Phase.Snag;
            }
        }
    }
}
