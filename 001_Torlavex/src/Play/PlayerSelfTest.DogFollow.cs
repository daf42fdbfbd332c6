/*
 * Runs one long coroutine that checks the camera's follow mode on a single adopted dog whose walk
 * the test drives itself. It clicks her, presses F, and then samples her on-screen offset at the
 * end of frames while it feeds keyboard and mouse state events for turning, tilting, zooming and
 * orbiting, waiting after each for the camera to settle. Each step records a pass or fail through
 * Check, or Inconclusive when the camera window was too slow, and saves a numbered snapshot. The
 * order matters: later steps rely on her still being selected and followed, and the debug-info
 * preference, the drive hooks and the selection are put back along the way or at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Live;
using Torlavex.Presentation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        System.Collections.IEnumerator FollowTest()
        {
            SiteController ctl = bootstrap.Controller;
            Torlavex.CameraControl.SiteCameraController camera = bootstrap.CameraController;
            var hud = bootstrap.Interface;
            yield return SetAnimalsFrozen(false, "follow");
            yield return Frames(3);
            AdoptedDogs adopted = bootstrap.View?.AdoptedDogs;
            // Takes the first drawn dog id that IsBridge accepts; Item1 of each entry is the id,
            // so with no adopted view or no match this stays null.
            string bridge = adopted?.Dogs.Select(d => d.Item1).FirstOrDefault(IsBridge);
            Check(bridge != null, $"Bridge is on this site as an adopted dog ({bootstrap.Site?.name}; {adopted?.Count ?? 0} dogs drawn)");
            // The failed Check above is already recorded; every step below needs her root, so the
            // test ends here.
            if (bridge == null) yield break;
            Transform root = adopted.RootOf(bridge).transform;
            // Her start in site coordinates; center is replaced later by the chosen rough-ground
            // circle.
            var (x0, y0) = SiteFrame.FromUnity(root.position);
            var center = new Vector2(x0, y0);
            // The test drives her itself, so her walk is the same on every run.
            double? t0 = null;
            // Both hooks stay set for the whole test and are cleared only at the end; the ten
            // frames let the driven walk take hold before the camera is framed.
            adopted.DrivenId = bridge;
            adopted.Drive = TestDrive;
            yield return Frames(10);
            // Clearing first makes the click below the thing that selects her, not a leftover
            // selection.
            ctl.ClearSelection();
            // Aims 4 m above her root, so the click at the camera centre lands on her body.
            camera.Frame(root.position + Vector3.up * 4f, LevelColourPlantElevation, 0.9f, camera.Yaw);
            yield return Frames(5);
            var cam = camera.GetComponent<Camera>();
            var bodyMesh = new Mesh();
            var bodyVertices = new List<Vector3>();
            float settledAfter = 0f;
            int settledFrames = 0;
            var endOfFrame = new WaitForEndOfFrame();
            // A click on her.
            yield return Single(CameraCenter());
            yield return Frames(3);
            Check(ctl.Focus?.Kind == "ambient" && ctl.SelectedAnimal == bridge, $"a click on Bridge selects her ({ctl.Focus?.Kind ?? "nothing clicked"}, {ctl.SelectedAnimal ?? "nothing"} selected)");
            Check(hud.ActionTitleText?.StartsWith("Bridge") ?? false, $"the action bar names her (\"{hud.ActionTitleText}\")");
            yield return Snapshot("follow-01-selected");
            // With an animal selected F is Follow, not Fence.
            var follow = hud.VerbButton(Verb.Follow);
            var fence = hud.VerbButton(Verb.Fence);
            // Follow must be enabled and labelled F, while Fence must have lost its F label,
            // because the key moves to Follow only while an animal is selected.
            Check(follow != null && !follow.ClassListContains("verb-disabled")
                && follow.Q<Label>(null, "verb-key")?.text == "F" && fence?.Q<Label>(null, "verb-key")?.text == "",
                "with an animal selected the action bar shows F on Follow, not on Fence");
            // Ids shown in the title bar for the title-row checks below, put back afterwards.
            bool idsShown = DebugInfo.Preference;
            DebugInfo.Preference = true;
            hud.ForceRefresh();
            yield return Frames(3);
            // Captured before F is pressed, so TitleRowStays can compare the row after following
            // starts.
            var titleRow = TitleRowPlaces();
            yield return Press(Key.F);
            yield return Frames(3);
            Check(camera.Following && hud.FollowChipShown, $"F follows her and shows the chip (\"Following {camera.FollowName}\")");
            Check(FollowOutline.Target == root.gameObject && FollowOutline.CopyCount > 0,
                $"following her draws her green outline where she is hidden ({FollowOutline.CopyCount} outline meshes)");
            t0 = adopted.Now;
            yield return new WaitForSecondsRealtime(ClickRiseRatio);
            float maxMid = 0f, stepSum = 0f;
            Vector2 maxMidAt = Vector2.zero;
            Vector3 prevRoot = root.position;
            float stepped = Time.realtimeSinceStartup;
            // For 3 s of real time it samples once per frame after rendering. maxMid keeps the
            // largest offset vector for the message, and stepSum adds her per-frame root movement,
            // so the check also proves she really walked more than 4 m.
            while (Time.realtimeSinceStartup - stepped < 3f)
            {
                yield return endOfFrame;
                Vector2 offset = SpinAway();
                if (offset.magnitude > maxMid) { maxMid = offset.magnitude; maxMidAt = offset; }
                stepSum += Vector3.Distance(prevRoot, root.position);
                prevRoot = root.position;
            }
            // 0.05 is the "5 %" in the message; following must still be on after the walk.
            Check(camera.Following && stepSum > 4f && maxMid < 0.05f,
                $"while she trots her body stays in the middle of the view between the top bar and the dock (she moved {stepSum:0.0} m; worst {Grade(maxMidAt)}; limit 5 %; {camera.Distance:0} m, pitch {camera.Pitch:0.00})");
            yield return Snapshot("follow-02-chip");
            yield return FollowPortraitShows(root.gameObject);
            yield return TitleRowStays(titleRow);
            // Restored here, before the view tests, so the later snapshots use the user's own
            // setting.
            DebugInfo.Preference = idsShown;
            // Turning the view.
            float yaw0 = camera.Yaw;
            // Holding Q is a state event with the key down; a second empty state releases it after
            // 0.6 s of real time. Yaw must then differ by more than 0.2 rad.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Q));
            yield return new WaitForSecondsRealtime(0.6f);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return Settled("turning the view");
            yield return endOfFrame;
            Check(camera.Following && Mathf.Abs(camera.Yaw - yaw0) > 0.2f && SpinAway().magnitude < 0.05f,
                $"turning the view keeps her in the middle ({yaw0:0.00} → {camera.Yaw:0.00} rad; {Grade(SpinAway())}; settled after {settledAfter:0.0} s)");
            // Tilting it.
            float pitch0 = camera.Pitch;
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Z));
            yield return new WaitForSecondsRealtime(0.5f);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return Settled("tilting toward the horizon");
            yield return endOfFrame;
            // Z must lower the pitch by more than 0.2 while keeping her centred.
            Check(camera.Following && camera.Pitch < pitch0 - 0.2f && SpinAway().magnitude < 0.05f,
                $"tilting toward the horizon keeps her in the middle (pitch {pitch0:0.00} → {camera.Pitch:0.00}; {Grade(SpinAway())}; settled after {settledAfter:0.0} s)");
            yield return Snapshot("follow-03-low-pitch");
            // Zooming with the wheel, the pointer off to her side.
            float distance0 = camera.Distance;
            // Twenty frames of upward wheel scroll, 0.5 each, with the pointer 80 px right and
            // SwayPopLimit up from the camera centre. Zooming toward the pointer must still not
            // pull her off centre.
            for (int clicks = 0; clicks < 20; clicks++)
            {
                InputSystem.QueueStateEvent(mouse, new MouseState
                {
                    position = CameraCenter() + new Vector2(80f, SwayPopLimit),
                    scroll = new Vector2(0f, 0.5f),
                });
                yield return null;
            }
            // Puts the pointer back at the centre with no scroll before waiting, so no further
            // zoom arrives while it settles.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = CameraCenter() });
            yield return Settled("zooming");
            yield return endOfFrame;
            Vector2 zoomed = SpinAway();
            // The distance must drop by more than a tenth, e.g. from 40 m it must end below 36 m.
            Check(camera.Following && camera.Distance < distance0 * 0.9f && zoomed.magnitude < 0.05f,
                $"zooming keeps following and keeps her in the middle ({distance0:0} → {camera.Distance:0} m; {Grade(zoomed)}; settled after {settledAfter:0.0} s)");
            // Per-axis minimum and maximum of her offset over 2 s after the zoom; they are only
            // logged, not checked.
            Vector2 swayMin = zoomed, swayMax = zoomed;
            float swayStart = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - swayStart < 2f)
            {
                yield return endOfFrame;
                swayMin = Vector2.Min(swayMin, SpinAway());
                swayMax = Vector2.Max(swayMax, SpinAway());
            }
            Debug.Log($"SelfTest: zoomed in to {camera.Distance:0.0} m (pitch {camera.Pitch:0.00}), her offset over the next 2 s: {swayMin.x * ShotPanSpeed:0.0} to {swayMax.x * ShotPanSpeed:0.0} % across, {swayMin.y * ShotPanSpeed:0.0} to {swayMax.y * ShotPanSpeed:0.0} % up.");
            yield return Snapshot("follow-04-zoomed");
            // The roughest open circle of ground that is still walkable, for the eye-level follow.
            Vector2 origin = Vector2.zero;
            Vector2 best = center;
            float bestRise = -1f;
            // Rings start at 10 m and grow by 6 m up to SwayPopLimit, with 16 candidates per ring
            // every π/8 (22.5°); for example i = 4 at radius 10 gives (0, 10).
            for (float radius = 10f; radius <= SwayPopLimit; radius += 6f)
            {
                for (int i = 0; i < 16; i++)
                {
                    Vector2 candidate = origin + new Vector2(Mathf.Cos(i * Mathf.PI / 8f), Mathf.Sin(i * Mathf.PI / 8f)) * radius;
                    float low = float.MaxValue, high = float.MinValue;
                    bool open = true;
                    // Each candidate is probed at 16 points on a 7 m circle. One blocked point
                    // marks the circle as not open and ends the probe loop.
                    for (int j = 0; j < 16 & open; j++)
                    {
                        Vector2 at = candidate + new Vector2(Mathf.Cos(j * Mathf.PI / 8f), Mathf.Sin(j * Mathf.PI / 8f)) * 7f;
                        if (SiteAnimals.Blocked(bootstrap.Site, at)) open = false;
                        float ground = bootstrap.GroundY(at.x, at.y);
                        low = Mathf.Min(low, ground);
                        high = Mathf.Max(high, ground);
                    }
                    // It keeps the candidate with the largest ground spread that is still under 3
                    // m, so the follow is tested on the roughest ground that still qualifies.
                    if (open && high - low < 3f && high - low > bestRise)
                    {
                        bestRise = high - low;
                        best = candidate;
                    }
                }
            }
            center = best;
            Debug.Log($"SelfTest: her circle for the eye-level follow: ({center.x:0.0}, {center.y:0.0}), the ground on it rises and falls {bestRise:0.00} m.");
            // The same measurement is run at two shot widths, 10.8 and then 10.
            foreach (float shotWidth in new[] { 10.8f, 10f })
            {
                // Frames a point on the circle's 7 m edge, east of its centre and 4 m above the
                // ground there, then waits 2 s before measuring.
                camera.Frame(SiteFrame.ToUnity(center.x + 7f, bootstrap.GroundY(center.x + 7f, center.y) + 4f, center.y), shotWidth, 0.35f, camera.Yaw);
                yield return new WaitForSecondsRealtime(2f);
                yield return endOfFrame;
                Vector2 bodyMin = SpinAway();
                Vector2 bodyMax = bodyMin, midMin = bodyMin, midMax = bodyMin;
                int frames = 0;
                float frameTime = 0f;
                Vector2 meanMin = OffsetOf(VertexMean());
                Vector2 meanMax = meanMin;
                Vector2 boundsMin = BoundsAway();
                Vector2 boundsMax = boundsMin;
                bool shotTaken = false;
                float started = Time.realtimeSinceStartup;
                // Each frame is measured twice. After the null yield the offset is read before the
                // camera's LateUpdate; at end of frame it is read again. At end of frame the body
                // offset, the vertex mean and the bounds middle are also kept as per-axis
                // extremes.
                while (Time.realtimeSinceStartup - started < 10f)
                {
                    yield return null;
                    // Mid-frame: before the camera's LateUpdate.
                    Vector2 midFrame = SpinAway();
                    midMin = Vector2.Min(midMin, midFrame);
                    midMax = Vector2.Max(midMax, midFrame);
                    yield return endOfFrame;
                    frames++;
                    frameTime += Time.unscaledDeltaTime;
                    Vector2 body = SpinAway();
                    bodyMin = Vector2.Min(bodyMin, body);
                    bodyMax = Vector2.Max(bodyMax, body);
                    Vector2 mean = OffsetOf(VertexMean());
                    meanMin = Vector2.Min(meanMin, mean);
                    meanMax = Vector2.Max(meanMax, mean);
                    Vector2 bounds = BoundsAway();
                    boundsMin = Vector2.Min(boundsMin, bounds);
                    boundsMax = Vector2.Max(boundsMax, bounds);
                    // One snapshot after 5 s; shifting started forward by its duration keeps the
                    // measured window at ten seconds.
                    if (!shotTaken && Time.realtimeSinceStartup - started > 5f)
                    {
                        shotTaken = true;
                        float snapStart = Time.realtimeSinceStartup;
                        yield return Snapshot($"follow-05-eye-{shotWidth:0.0}m");
                        // The snapshot's own time does not count toward the ten seconds.
                        started += Time.realtimeSinceStartup - snapStart;
                    }
                }
                // worst is the largest distance from the middle on either axis in either
                // direction, and rise is the vertical spread. For example, y from -0.01 to 0.015
                // gives worst 0.015 but rise 0.025, so the 0.02 check fails.
                float worst = Mathf.Max(Mathf.Max(-bodyMin.y, bodyMax.y), Mathf.Max(-bodyMin.x, bodyMax.x));
                float rise = bodyMax.y - bodyMin.y;
                Debug.Log(
                    $"SelfTest: following at {camera.Distance:0.0} m (eye weight {camera.EyeWeight:0.00}) for 10 s on rough ground: her body {bodyMin.x * ShotPanSpeed:0.0} to {bodyMax.x * ShotPanSpeed:0.0} % across, {bodyMin.y * ShotPanSpeed:0.0} to {bodyMax.y * ShotPanSpeed:0.0} % up; " +
                    $"the mean of her mesh's vertices {meanMin.x * ShotPanSpeed:0.0} to {meanMax.x * ShotPanSpeed:0.0} % across, {meanMin.y * ShotPanSpeed:0.0} to {meanMax.y * ShotPanSpeed:0.0} % up; her bounds' middle (the old measure) {boundsMin.x * ShotPanSpeed:0.0} to {boundsMax.x * ShotPanSpeed:0.0} % across, {boundsMin.y * ShotPanSpeed:0.0} to {boundsMax.y * ShotPanSpeed:0.0} % up; " +
                    $"her body measured mid-frame (before the camera's LateUpdate) {midMin.x * ShotPanSpeed:0.0} to {midMax.x * ShotPanSpeed:0.0} % across, {midMin.y * ShotPanSpeed:0.0} to {midMax.y * ShotPanSpeed:0.0} % up; " +
                    $"{frames} frames, {frameTime / Mathf.Max(1, frames) * 1000f:0.0} ms each.");
                Check(camera.Following && worst < 0.02f && rise < 0.02f,
                    $"following at {shotWidth} m on rough ground keeps her within 2 % of the middle for 10 s ({bodyMin.x * ShotPanSpeed:0.0} to {bodyMax.x * ShotPanSpeed:0.0} % across, {bodyMin.y * ShotPanSpeed:0.0} to {bodyMax.y * ShotPanSpeed:0.0} % up)");
            }
            // Stops following so the camera can be placed freely for the eye-level start.
            ctl.StopFollow();
            yield return Frames(3);
            // Standing at eye level beside her, then following from there.
            var (sx, sy) = SiteFrame.FromUnity(root.position);
            // Stands 3 m east of her, 4 m above the ground there, with yaw -π/2.
            camera.Frame(SiteFrame.ToUnity(sx + 3f, bootstrap.GroundY(sx + 3f, sy) + 4f, sy), 3f, 0.05f, -Mathf.PI / 2f);
            yield return Frames(3);
            Check(!camera.Following && camera.EyeWeight > 0.99f, $"the camera stands at eye level beside her ({camera.Distance:0.0} m)");
            yield return Press(Key.F);
            yield return Frames(3);
            yield return Settled("following from eye level");
            yield return endOfFrame;
            // A positive screen-space z from WorldToScreenPoint means the point is in front of the
            // camera, so this catches a follow that starts facing away from her.
            bool inFront = cam.WorldToScreenPoint(BodyCentre()).z > 0f;
            Vector2 fromEye = SpinAway();
            // Besides keeping her centred, following from eye level must back the camera out past
            // 9.5 m.
            Check(camera.Following && inFront && fromEye.magnitude < 0.05f && camera.Distance > 9.5f,
                $"Follow from eye level looks at her: she is {(inFront ? "in front of" : "behind")} the camera, {Grade(fromEye)} ({camera.Distance:0.0} m, pitch {camera.Pitch:0.00}; settled after {settledAfter:0.0} s, {settledFrames} frames)");
            yield return Snapshot("follow-06-from-eye-level");
            // The chip's Stop button.
            var stop = hud.GetComponent<UIDocument>().rootVisualElement.Query<Button>()
                .Where(b => b.ClassListContains("follow-stop")).First();
            Check(stop != null, "the chip has a Stop button");
            // The release count is taken before Stop, so FollowPortraitStopped can tell whether
            // stopping released the portrait textures.
            int released = FollowPortrait.TexturesReleased;
            if (stop != null)
                yield return Single(PanelCenter(stop));
            yield return Frames(3);
            Check(!camera.Following && !hud.FollowChipShown, "Stop on the chip stops following");
            Check(FollowOutline.Target == null && FollowOutline.CopyCount == 0, "stopping removes her outline");
            yield return FollowPortraitStopped(root.gameObject, released);
            yield return Press(Key.F);
            yield return Frames(3);
            // She is still selected after Stop, so F restarts following without another click.
            Check(camera.Following, "F follows her again (she stays selected)");
            // Orbiting with the pan keys.
            yaw0 = camera.Yaw;
            // The D key is held for the CameraWindow's span. If the window reports TooSlow, the
            // pan result is recorded as inconclusive with its reason instead of failing.
            var pane = new CameraWindow(0.6f);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.D));
            yield return During(pane, null);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return Settled("orbiting with D");
            yield return endOfFrame;
            string panned = $"a pan with D orbits her and keeps following ({yaw0:0.00} → {camera.Yaw:0.00} rad in {pane}; {Grade(SpinAway())}; settled after {settledAfter:0.0} s)";
            if (pane.TooSlow)
                Inconclusive(panned, pane.Why);
            else
                Check(camera.Following && camera.Yaw > yaw0 + 0.2f && SpinAway().magnitude < 0.05f, panned);
            pitch0 = camera.Pitch;
            var tilt = new CameraWindow(CloseLookDown);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
            yield return During(tilt, null);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return Settled("orbiting up with W");
            yield return endOfFrame;
            string tilted = $"a pan with W goes up over her and keeps following (pitch {pitch0:0.00} → {camera.Pitch:0.00} in {tilt}; {Grade(SpinAway())}; settled after {settledAfter:0.0} s)";
            if (tilt.TooSlow)
                Inconclusive(tilted, tilt.Why);
            else
                Check(camera.Following && camera.Pitch > pitch0 + 0.1f && SpinAway().magnitude < 0.05f, tilted);
            yield return Snapshot("follow-07-orbit");
            Check(camera.Following, "still following before Esc");
            yield return Press(Key.Escape);
            // Checked straight after the press, with no extra frames.
            Check(!camera.Following, "Esc stops following");
            // Selecting hexes takes the selection off her, and F goes back to Fence.
            var cell = OpenArea();
            // OpenArea may find no cell; the hex-selection check is then skipped.
            if (cell != null)
            {
                // Replacing the selection with one hex must drop the animal selection and move the
                // F label back to Fence.
                ctl.ApplySelection(new[] { cell.index }, SiteController.SelectOp.Replace, true);
                yield return Frames(3);
                Check(ctl.SelectedAnimal == null && hud.VerbButton(Verb.Fence)?.Q<Label>(null, "verb-key")?.text == "F",
                    "with hexes selected the animal is no longer selected and F shows on Fence");
                ctl.ClearSelection();
            }
            // Releases her from the test's drive now that every follow check is done, then gives
            // it three frames before the next test.
            adopted.Drive = null;
            adopted.DrivenId = null;
            Destroy(bodyMesh);
            yield return Frames(3);
            yield return HighlightBeamIgnoresClicks();

            bool IsBridge(string id) => adopted.NameOf(id) == "Bridge";
            // Her scripted walk round the current centre, from t0 on.
            DogState TestDrive(double now) => WalkAround(center, t0, now);
            Vector2 CameraCenter() => cam.pixelRect.center;
            Vector3 BodyCentre() => adopted.BodyCentre(bridge) ?? root.position;
            // A point's offset from the view's middle, as fractions of the view.
            Vector2 OffsetOf(Vector3 world)
            {
                Vector3 p = cam.WorldToViewportPoint(world);
                return new Vector2(p.x - 0.5f, p.y - 0.5f);
            }
            Vector2 SpinAway() => OffsetOf(BodyCentre());
            SkinnedMeshRenderer Skin() => root.GetComponentInChildren<SkinnedMeshRenderer>();
            // The mean of her posed mesh's vertices, in the world.
            Vector3 VertexMean()
            {
                var skin = Skin();
                if (skin == null) return BodyCentre();
                skin.BakeMesh(bodyMesh);
                bodyMesh.GetVertices(bodyVertices);
                if (bodyVertices.Count == 0) return BodyCentre();
                var sum = Vector3.zero;
                foreach (var v in bodyVertices) sum += v;
                return skin.transform.TransformPoint(sum / bodyVertices.Count);
            }
            Vector2 BoundsAway() => OffsetOf(Skin()?.bounds.center ?? BodyCentre());
            // Waits until the view holds still on her for five frames (at most 5 s), timing it.
            IEnumerator Settled(string what)
            {
                float from = Time.realtimeSinceStartup;
                int still = 0;
                settledFrames = 0;
                var last = (camera.Yaw, camera.Pitch, camera.Distance, SpinAway());
                while (still < 5 && Time.realtimeSinceStartup - from < 5f)
                {
                    yield return null;
                    settledFrames++;
                    var now = (camera.Yaw, camera.Pitch, camera.Distance, SpinAway());
                    still = Mathf.Abs(now.Item1 - last.Item1) < 0.001f && Mathf.Abs(now.Item2 - last.Item2) < 0.001f
                            && Mathf.Abs(now.Item3 - last.Item3) < 0.01f && (now.Item4 - last.Item4).magnitude < 0.002f ? still + 1 : 0;
                    last = now;
                }
                settledAfter = Time.realtimeSinceStartup - from;
                if (still < 5) Debug.Log($"SelfTest: the view had not settled {settledAfter:0.0} s after {what}.");
            }
        }

        /// <summary>A dog's scripted walk: standing on the east of a 7 m circle about the centre until t0, then trotting round it.</summary>
        private static DogState WalkAround(Vector2 center, double? t0, double now)
        {
            const float radius = 7f, speed = 2f;
            // now and t0 are the dogs' clock, in milliseconds.
            float angle = t0.HasValue ? (float)System.Math.Max(0.0, now - t0.Value) / 1000f * speed / radius : 0f;
            var forward = new Vector2(-Mathf.Sin(angle), Mathf.Cos(angle));
            return new DogState
            {
                position = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius,
                forward = forward,
                velocity = t0.HasValue ? forward * speed : Vector2.zero,
                turnRate = t0.HasValue ? speed / radius : 0f,
                activity = t0.HasValue ? "walk" : "stand",
            };
        }

        /// <summary>An offset from the view's middle, as fractions of the view, read as percentages across and up.</summary>
        private static string Grade(Vector2 offset) =>
            $"{offset.magnitude * 100f:0.0} % off the middle ({offset.x * 100f:0.0} % across, {offset.y * 100f:0.0} % up)";
    }
}
