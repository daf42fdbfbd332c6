/*
 * Two self-test coroutines drive the live viewer and record each result through Check. The
 * corner-turn step frames a start cell and taps the on-screen turn buttons through TapInterface.
 * It then compares the camera's yaw, pitch, distance, target and transform with a snapshot taken
 * before the tap, and uses a CornerTurnBookkeeping trace to judge how smoothly the turn ran. The
 * cows step asks the authority, through a developer action, to pack a herd, then watches the drawn
 * cows for a while, tracking the closest pair, the smallest body gap and the walks the world
 * reports. Both yield frames between steps so that the view can update, and both stop early when a
 * precondition fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play {
    public sealed partial class PlayerSelfTest : MonoBehaviour {
        /// <summary>
        /// Runs three scenarios: one tap, three taps, and a tap that reverses the turn. Each one
        /// starts from frameOn(start) and a few frames, so no turn carries over from the last
        /// scenario; tablet is used only when pictures are captured.
        /// </summary>
        IEnumerator CornerTurnSteps(Cell start, Action<Cell> frameOn, bool tablet)
        {
            var t = new CornerTurnBookkeeping(bootstrap);
            var camera = bootstrap.CameraController;
            var right = FrameCell("frame-turn-right");
            var left = FrameCell("frame-turn-left");
            Check(right != null && left != null, "the frame shows both corner Turn buttons");
            // The failed check is already recorded, and there is nothing to tap, so the coroutine
            // ends here.
            if (right == null || left == null) yield break;
            t.trace = new List<(float, float, bool)>();
            t.tracing = false;
            frameOn(start);
            yield return Frames(5);

            // Baseline for every check after the first tap.
            float yaw0 = camera.Yaw;
            float pitch0 = camera.Pitch;
            float distance0 = camera.Distance;
            Vector3 target0 = camera.Target;
            Vector3 position0 = camera.transform.position;
            Quaternion rotation0 = camera.transform.rotation;
            var camera0 = camera.GetComponent<Camera>();
            // toCamera is the flattened direction from the target to the camera, so forward is a
            // ground point 15 m out on the near side. After a counter-clockwise screen turn, that
            // point's screen x must end more than 5 pixels right of the target's.
            var toCamera = new Vector3(position0.x - target0.x, 0, position0.z - target0.z).normalized;
            var forward = target0 + toCamera * 15;
            t.TraceReset();
            yield return TapInterface(right, "Turn right");
            yield return t.Finish();
            Debug.Log($"SelfTest: corner turn, one tap: {t.Describe()}");
            // The argument matches the sign the yaw is checked to move: -1 for Turn right here,
            // and 1 for the Turn left runs below.
            var turn = t.TurnSpan(-1);
            float screenX(Vector3 feature) => camera0.WorldToScreenPoint(feature).x;
            float nearSide = screenX(forward), middle = screenX(target0);
            Check(nearSide > middle + 5, $"Turn right turns the map counter-clockwise on the screen, as Mini's does (the near side ends at x {nearSide:0}, the middle at {middle:0})");
            // Yaw is in radians. DeltaAngle wraps the difference into -180..180, so a yaw of 10°
            // going to 250° reads as -120, not 240.
            float turned = Mathf.DeltaAngle(yaw0 * Mathf.Rad2Deg, camera.Yaw * Mathf.Rad2Deg);
            Check(Mathf.Abs(turned + 120f) < 0.5f, $"a tap on Turn right turns the view by 120° (yaw {turned:0.0}°)");
            // A 120° turn spread over at least 8 frames, each under 20°, rules out a jump in a
            // single frame.
            Check(turn.frames >= 8 && turn.worst < 20, $"the tap's turn is animated: {turn.frames} frames, at most {turn.worst:0.0}° in one");
            Check(turn.direction < 0.01f && turn.turns == 1, $"the tap's turn goes one way and once (back {turn.direction:0.00}°, {turn.turns} turn(s))");
            // Pitch must stay almost exactly the same; distance may drift only by the fraction
            // DecorFarMostChanged of its starting value.
            Check(Mathf.Abs(camera.Pitch - pitch0) < 0.0001f && Mathf.Abs(camera.Distance - distance0) < DecorFarMostChanged * distance0,
                $"the turn keeps the pitch and the distance (pitch {pitch0:0.0000} → {camera.Pitch:0.0000}, {distance0:0.00} → {camera.Distance:0.00} m)");
            Check(Vector3.Distance(camera.Target, target0) < 0.01f, $"the turn keeps the point the camera looks at ({Vector3.Distance(camera.Target, target0) * ShotPanSpeed:0.0} cm)");
            var position = camera.transform.position;
            Check(Mathf.Abs(position.y - position0.y) < 0.05f, $"the turn keeps the camera's height ({position0.y:0.00} → {position.y:0.00} m)");
            // eulerAngles.x is the downward tilt; DeltaAngle keeps a wrap near 0°/360° from
            // reading as a large change.
            Check(Mathf.Abs(Mathf.DeltaAngle(rotation0.eulerAngles.x, camera.transform.rotation.eulerAngles.x)) < 0.1f, $"the view looks down as steeply ({rotation0.eulerAngles.x:0.00}° → {camera.transform.rotation.eulerAngles.x:0.00}°)");
            // Vector2.Angle is unsigned (0..180), so this check proves a 120° orbit at a constant
            // radius, and the screen-side check above supplies the direction.
            var from = new Vector2(position0.x - target0.x, position0.z - target0.z);
            var to = new Vector2(position.x - target0.x, position.z - target0.z);
            Check(Mathf.Abs(Vector2.Angle(from, to) - 120f) < 0.5f && Mathf.Abs(from.magnitude - to.magnitude) < 0.05f,
                $"the camera circles the point it looks at by 120° ({Vector2.Angle(from, to):0.0}°, {from.magnitude:0.00} → {to.magnitude:0.00} m out)");
            frameOn(start);
            yield return Frames(5);

            // Three taps on Turn left, the second and third during the turn: one unbroken turn all the way round
            float yaw2 = camera.Yaw;
            Vector3 position2 = camera.transform.position;
            Quaternion rotation2 = camera.transform.rotation;
            // Tracing starts just before the first tap, so all three taps land in one trace.
            t.TraceReset();
            yield return TapInterface(left, "Turn left");
            // mid records TurningThirds just before each extra tap. If the turn had already ended,
            // the later taps would start separate turns and would not test extending the running
            // one.
            var mid = new List<bool>();
            for (int n = 0; n < 2; n++) {
                mid.Add(camera.TurningThirds);
                yield return TapInterface(left, "Turn left, during the turn");
            }
            yield return t.Finish();
            Debug.Log($"SelfTest: corner turn, three taps: {t.Describe()}");
            // Three left turns of 120° add up to 360°, so the view must end where it began. The
            // per-frame limit of 35° is looser than the single tap's 20°.
            turn = t.TurnSpan(1);
            Check(mid.All(d => d), $"the second and third taps came during the turn ({string.Join(", ", mid)})");
            turned = Mathf.DeltaAngle(yaw2 * Mathf.Rad2Deg, camera.Yaw * Mathf.Rad2Deg);
            Check(Mathf.Abs(turned) < 0.5f && Vector3.Distance(camera.transform.position, position2) < 0.05f && Quaternion.Angle(rotation2, camera.transform.rotation) < 0.5f, $"three taps on Turn left bring the view back to where it began ({turned:0.00}°, {Vector3.Distance(camera.transform.position, position2) * ShotPanSpeed:0.0} cm, {Quaternion.Angle(rotation2, camera.transform.rotation):0.00}°)");
            Check(turn.turns == 1 && turn.direction < 0.01f && turn.worst < 35, $"the taps during the turn add to it with no stop ({turn.turns} turn(s), back {turn.direction:0.00}°, at most {turn.worst:0.0}° in one frame, {turn.frames} frames)");
            frameOn(start);
            yield return Frames(5);

            // A tap the other way during a turn brings the view back
            float yaw3 = camera.Yaw;
            t.TraceReset();
            yield return TapInterface(right, "Turn right, before turning back");
            // Read right after the right tap, this shows that the left tap reaches a turn still in
            // progress.
            bool during = camera.TurningThirds;
            yield return TapInterface(left, "Turn left, during the turn");
            yield return t.Finish();
            turn = t.TurnSpan(1);
            // Right then left cancels out: the net yaw must be near 0, with one unbroken turn in
            // the trace.
            turned = Mathf.DeltaAngle(yaw3 * Mathf.Rad2Deg, camera.Yaw * Mathf.Rad2Deg);
            Check(during && Mathf.Abs(turned) < 0.5f && turn.turns == 1 && turn.worst < 35, $"Turn left during a right turn brings the view back ({turned:0.00}°; the tap came {(during ? "during" : "after")} the turn; {turn.turns} turn(s), at most {turn.worst:0.0}° in one frame)");
            // Pictures are taken only when CaptureDirectory is set.
            if (CaptureDirectory != null) yield return CornerTurnPictures(start, frameOn, tablet, right);
            frameOn(start);
            yield return Frames(3);
        }
        /// <summary>
        /// Packs 24 cows through the authority, waits 3 s, captures pictures, then watches for
        /// WatchSeconds of real time. It requires a minimum centre spacing of 2.9 m, body gaps
        /// above zero and at least one reported walk.
        /// </summary>
        IEnumerator CowsTest()
        {
            var t = new WalkerBookkeeping(bootstrap);
            Vector2 Planar(GameObject cow) => FlatXZ(cow.transform.position);
            // The herd's pictures, framed on its middle; only with a capture folder.
            IEnumerator ProtectedReads(string name, float distance, float pitch)
            {
                if (CaptureDirectory == null) yield break;
                t.Frame(distance, pitch);
                yield return Frames(20);
                yield return SaveWindow(name);
            }
            var controller = bootstrap.Controller;
            // The authority's site, and the authority allows the action: not the screen's word for it
            if (!(World?["cows"] is Newtonsoft.Json.Linq.JArray)) { Check(false, "cows: this site has a herd (run with -site ohia-lani)"); yield break; }
            Check(controller.DeveloperToolsEnabled, "cows: the authority allows developer actions");
            // A walk and not a frozen pose, because a walk is what spreads them out
            if (AnimalsFrozen) yield return SetAnimalsFrozen(false, "cows");
            // The wait below allows up to 15 s for at least 24 cows to have game objects; fewer
            // ends the test after the check.
            controller.DevAction(new Newtonsoft.Json.Linq.JObject { ["type"] = "debug.cows.gather", ["count"] = 24 });
            yield return WaitFor(() => bootstrap.View.Cows.Count(c => c.Root != null) >= 24, 15f);
            var drawn = bootstrap.View.Cows.Where(c => c.Root != null).ToList();
            Check(drawn.Count >= 24, $"cows: the authority packed {24} cows together ({drawn.Count} drawn)");
            if (drawn.Count < 24) yield break;
            // Three seconds for them to walk off together and start pushing
            float packed = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - packed < 3f) yield return null;
            // Start positions keyed by cow id; ToDictionary throws if two drawn cows share an id.
            var start = drawn.ToDictionary(c => c.Id, c => Planar(c.Root));
            // Centroid of the start positions: cows at (0,0), (3,0) and (0,3) give (1,1).
            t.middle = start.Values.Aggregate(Vector2.zero, (sum, p) => sum + p) / start.Count;
            yield return ProtectedReads("cows-packed-near", 22f, 0.45f);
            yield return ProtectedReads("cows-packed-above", 45f, BoulderNear);

            // And for a while: still one body per cow, and still walking
            float closest = float.MaxValue, narrowest = float.MaxValue;
            string closestPair = "", narrowestPair = "";
            int frames = 0;
            var walking = new HashSet<string>();
            float watching = Time.realtimeSinceStartup;
            bool whileDrawn = false;
            // Real time is used, so the watch is unaffected by Time.timeScale.
            while (Time.realtimeSinceStartup - watching < WatchSeconds) {
                var active = bootstrap.View.Cows.Where(c => c.Root != null && c.Root.activeInHierarchy).ToList();
                // Each unordered pair is checked once per frame: 24 active cows give 276 pairs.
                for (int n = 0; n < active.Count; n++) for (int m = n + 1; m < active.Count; m++) {
                    var u = active[n].Root.transform; var v = active[m].Root.transform;
                    // distance is centre to centre on the ground plane; gap comes from
                    // CowBody.Gap, and the final check treats a gap of zero or less as an overlap.
                    float distance = (Planar(active[n].Root) - Planar(active[m].Root)).magnitude;
                    float gap = Torlavex.Live.CowBody.Gap(u, v);
                    if (distance < closest) { closest = distance; closestPair = $"{active[n].Id} and {active[m].Id} at {Time.realtimeSinceStartup - watching:0.0} s"; }
                    if (gap < narrowest) { narrowest = gap; narrowestPair = $"{active[n].Id} and {active[m].Id} at {Time.realtimeSinceStartup - watching:0.0} s"; }
                }
                frames++;
                // Collects the distinct ids of the motion objects the world reports on cows, so a
                // walk seen in many frames counts once.
                foreach (var cow in (World?["cows"] as Newtonsoft.Json.Linq.JArray)?.OfType<Newtonsoft.Json.Linq.JObject>() ?? Enumerable.Empty<Newtonsoft.Json.Linq.JObject>())
                    if (cow["motion"] is Newtonsoft.Json.Linq.JObject motion && (string)motion["id"] is string id) walking.Add(id);
                // Mid-watch pictures are taken once, after OfflineStartSeconds; whileDrawn stops
                // them from repeating.
                if (!whileDrawn && Time.realtimeSinceStartup - watching > OfflineStartSeconds) { whileDrawn = true; yield return ProtectedReads("cows-60s-near", 22f, 0.45f); }
                yield return null;
            }
            // Counts only cows that are still drawn, were present at the start, and ended more
            // than 2 m from where they began.
            int moved = bootstrap.View.Cows.Count(c => c.Root != null && start.TryGetValue(c.Id, out var origin) && (Planar(c.Root) - origin).magnitude > 2);
            Debug.Log($"SelfTest: cows: {frames} frames over {WatchSeconds:0} s; closest drawn pair {closest:0.000} m ({closestPair}); smallest body gap {narrowest:0.000} m ({narrowestPair}); {moved} of {drawn.Count} moved more than 2 m; {walking.Count} walk(s)");
            Check(closest >= 2.9f, $"cows: no two drawn cows came closer than {2.9f:0.0} m (closest {closest:0.000} m: {closestPair})");
            Check(narrowest > 0, $"cows: no two cow bodies overlapped (smallest gap {narrowest:0.000} m: {narrowestPair})");
            Check(walking.Count >= 1, $"cows: packed cows still walk ({walking.Count} walk(s) in {WatchSeconds:0} s; {moved} cows moved more than 2 m)");
            // Closing pictures after the watch, matching the earlier pair of pictures taken while
            // the herd was packed.
            yield return ProtectedReads("cows-120s-near", 22f, 0.45f);
            yield return ProtectedReads("cows-120s-above", 45f, BoulderNear);
        }

        /// <summary>The herd's middle, and the camera framed on it.</summary>
        private sealed class WalkerBookkeeping
        {
            readonly SiteBootstrap bootstrap;
            public Vector2 middle;

            public WalkerBookkeeping(SiteBootstrap bootstrap) { this.bootstrap = bootstrap; }

            internal void Frame(float distance, float pitch)
            {
                var camera = bootstrap.CameraController;
                camera.Frame(SiteFrame.ToUnity(middle.x, bootstrap.GroundY(middle.x, middle.y), middle.y), distance, pitch, camera.Yaw);
            }
        }

        /// <summary>
        /// Traces the camera's yaw every frame from TraceReset until Finish, as (yaw in degrees,
        /// seconds since the reset, a turn running), and reads the turns out of the trace.
        /// </summary>
        private sealed class CornerTurnBookkeeping
        {
            readonly SiteBootstrap bootstrap;
            public List<(float, float, bool)> trace;
            public bool tracing;
            float began;

            public CornerTurnBookkeeping(SiteBootstrap bootstrap) { this.bootstrap = bootstrap; }

            internal void TraceReset()
            {
                trace.Clear();
                began = Time.realtimeSinceStartup;
                if (!tracing) bootstrap.StartCoroutine(Trace());
                tracing = true;
            }

            IEnumerator Trace()
            {
                var camera = bootstrap.CameraController;
                while (tracing)
                {
                    trace.Add((camera.Yaw * Mathf.Rad2Deg, Time.realtimeSinceStartup - began, camera.TurningThirds));
                    yield return null;
                }
            }

            // Waits for the turn to end, five seconds at most, then three frames more, and stops the trace.
            internal IEnumerator Finish()
            {
                float until = Time.realtimeSinceStartup + 5f;
                while (bootstrap.CameraController.TurningThirds && Time.realtimeSinceStartup < until) yield return null;
                yield return Frames(3);
                tracing = false;
            }

            /// <summary>
            /// Frames that moved, the largest step of one frame, the degrees moved against sign,
            /// and how many separate runs of moving frames there were.
            /// </summary>
            internal (int frames, float worst, float direction, int turns) TurnSpan(int sign)
            {
                int frames = 0, turns = 0;
                float worst = 0f, direction = 0f;
                bool moving = false;
                for (int i = 1; i < trace.Count; i++)
                {
                    float step = Mathf.DeltaAngle(trace[i - 1].Item1, trace[i].Item1);
                    bool moved = Mathf.Abs(step) > 0.001f;
                    if (moved)
                    {
                        frames++;
                        worst = Mathf.Max(worst, Mathf.Abs(step));
                        if (step * sign < 0f) direction += Mathf.Abs(step);
                        if (!moving) turns++;
                    }
                    moving = moved;
                }
                return (frames, worst, direction, turns);
            }

            internal string Describe() => trace.Count == 0 ? "nothing traced"
                : $"{trace.Count} frames over {trace[trace.Count - 1].Item2:0.00} s, yaw {trace[0].Item1:0.0}° → {trace[trace.Count - 1].Item1:0.0}°, turning in {trace.Count(f => f.Item3)}";
        }
    }
}
