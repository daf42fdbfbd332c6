/*
 * Runs in-game checks as coroutines that share the bootstrap's camera, controller and site. One
 * routine compares screen captures taken with groups of round buttons shown and then hidden, to
 * judge whether each button shows and whether its box corners are open. Another frames a fixed
 * site cell and feeds scripted offsets to ScriptedPath. A third lifts a decoration through the
 * controller's decor-height calls and compares how far its root and its seat's eye rose. Each
 * routine yields frames between steps and reports through Check and Debug.Log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using Torlavex;
namespace Torlavex.Play {
public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Takes a baseline capture, one capture per group with that group hidden, and a second
        /// baseline, then appends one result per button to into, in button order. Every button must
        /// fall in a group from RoundCornerGroups, or hidden[b] throws.
        /// </summary>
        IEnumerator RoundCornerMeasure(RoundCornerCapture capture, List<RoundButton> buttons,
            List<RoundCornerResult> into)
        {
            yield return RoundCornerRead(capture, 3);
            var before = capture.Pixels;
            var buttonOf = buttons.ToDictionary(b => b, b => RoundCornerMarks(b, b.Query<VisualElement>().ToList()).ToList());
            var hidden = new Dictionary<RoundButton, Color32[]>();

            // Hide only the panel that holds them — every other round button might be the one
            // lying in these corners. Buttons that have panels to themselves go together.
            foreach (var panel in RoundCornerGroups(buttons, buttonOf))
            {
                // Visibility is restored in finally, which runs when the read completes or the
                // enumerator is disposed.
                var restore = panel.Select(b => b.style.visibility).ToList();
                foreach (var b in panel) b.style.visibility = Visibility.Hidden;
                try
                {
                    yield return RoundCornerRead(capture, 2);
                }
                finally
                {
                    for (var i = 0; i < panel.Count; i++) panel[i].style.visibility = restore[i];
                }
                // Every button of the group shares the one capture taken while the group was
                // hidden.
                foreach (var b in panel) hidden[b] = capture.Pixels;
            }
            // Any patch that differs between the two baselines changes on its own and cannot be
            // credited to a button.
            yield return RoundCornerRead(capture, 2);
            var again = capture.Pixels;

            foreach (var b in buttons)
            {
                var r = new RoundCornerResult { Button = b };
                var face = b.Face.worldBound;
                var center = face.width > 0 ? face.center
                    : b.worldBound.center;
                // A button is seen when a 2×2 patch at its centre changes by more than 0.03 once
                // hidden, or when any of its marks has width.
                r.Seen = RoundCornerDiff(capture, before, hidden[b], new Rect(center - Vector2.one,
                    Vector2.one * 2)) > 0.03f
                    || RoundCornerMarks(b, buttonOf[b]).Any(e => e.worldBound.width > 0f);

                // The radius is half of the face's larger side, plus 1; for example, a 44×40 face
                // gives 44/2 + 1 = 23.
                var radius = (face.width > 0 ? Mathf.Max(face.width, face.height)
                    : b.Diameter * 1.2272727f) / 2f + 1f;
                var buttons_ = buttonOf[b].Where(e => e.worldBound.width > 0f).ToList();
                foreach (var (name, rect) in RoundCornerPatches(b.worldBound, center, radius))
                {
                    // Each corner gets exactly one entry. A score of 0 always carries a reason,
                    // and a null reason means the measured score stands.
                    if (rect.width <= 0f) { r.Corners.Add((name, 0f, "its disc reaches the corner")); continue; }
                    var under = buttons_.FirstOrDefault(e => e.worldBound.Overlaps(rect));
                    if (under != null) { r.Corners.Add((name, 0f, RoundCornerName(under) + " lies over it")); continue; }
                    var open = RoundCornerDiff(capture, before, hidden[b], rect);
                    // A negative difference is read as the patch lying outside the capture.
                    if (open < 0) { r.Corners.Add((name, 0f, "off the screen")); continue; }
                    // Drift between the baselines keeps the measured score but attaches a note.
                    if (RoundCornerDiff(capture, before, again, rect) > 0.03f)
                        r.Corners.Add((name, open, "it changes by itself"));
                    else r.Corners.Add((name, open, null));
                }
                into.Add(r);
            }
        }

        // The directions a person walks within sight of a point: straight ahead, and to either
        // side of it.
        IEnumerator ScriptedPaths(string directory)
        {
            var camera = bootstrap.CameraController;

            // Skip(40) starts at the 41st cell nearest the site origin, and First throws when the
            // site has 40 cells or fewer.
            var origin = bootstrap.Site.cells
                .OrderBy(c => c.x * c.x + c.z * c.z).Skip(40).First();
            camera.Frame(SiteFrame.ToUnity(origin.x, bootstrap.GroundY(origin.x, origin.z), origin.z), 420f, 0.6f, CloseLookDown);
            yield return Frames(90);

            // To either side of the direction the person is facing, in this world's units.
            var forward = camera.transform.forward;
            // The camera's forward vector is flattened, stepped one unit from the camera and
            // converted with SiteFrame, so heading is a unit vector in site coordinates.
            var (ax, az) = SiteFrame.FromUnity(camera.transform.position
                + new Vector3(forward.x, 0f, forward.z).normalized);
            var (sx, sz) = SiteFrame.FromUnity(camera.transform.position);
            var heading = new Vector2(ax - sx, az - sz).normalized;
            var start = new Vector2(origin.x, origin.z);

            // Step 10 lies 10 units along heading from start.
            yield return ScriptedPath("descent", walks: 150, (step) => (start + heading * step, 0f, 0f));

            // (-heading.y, heading.x) turns heading a quarter-turn. The offset falls by 0.82 per
            // step, from 1 at step 0 to about 0.14 at step 10.
            yield return ScriptedPath("sprint", walks: 240, (step) =>
                (start + new Vector2(-heading.y, heading.x) * Mathf.Pow(0.82f, step), 0f, 0f));

            // The second value is tan(min(step, 240 − step)·0.8π/240), which rises from 0 at step 0
            // to about 3.08 at step 120 and falls back toward 0 by the last step.
            yield return ScriptedPath("flight", walks: 240, (step) =>
                (start + new Vector2(-heading.y, heading.x) * Mathf.Pow(0.82f, step),
                 (float)Math.Tan(Math.Min(step, 240 - step) * Math.PI / 240.0 * 0.8), 0f));

            // Moves the view's target along the path a step a frame, the second value lifting it
            // over the ground and the third turning the view, and keeps each frame in the directory.
            IEnumerator ScriptedPath(string name, int walks, Func<int, (Vector2 at, float lift, float turn)> path)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(directory, name));
                for (var step = 0; step < walks; step++)
                {
                    var (at, lift, turn) = path(step);
                    camera.Frame(SiteFrame.ToUnity(at.x, bootstrap.GroundY(at.x, at.y) + lift, at.y), camera.Distance, camera.Pitch, camera.Yaw + turn);
                    yield return null;
                    yield return SaveWindow(System.IO.Path.Combine(name, $"f{step:0000}"));
                }
            }
        }

        // A seat whose piece stands on a lift raises it and its eye together: a camera frames
        // the eye, so an ornament lifted apart from its seat would nail the camera to the
        // ground while it rose.
        IEnumerator SeatFollowsLift(string id, string cell, long n, DecorView decor)
        {
            var platform = bootstrap.Controller;
            // Cell a with n 2 gives the key a/2-0. SeatAt reads it afresh on each call, so the
            // values before and after the lift can be compared.
            var key = string.Format("{0}/{1}-0", cell, n);
            Vector3? SeatAt() => decor.Seats.SelectMany(s => s).FirstOrDefault(s => s.Id == key)?.Eye;

            var seat = SeatAt();
            var root = decor.RootOf(cell, n);
            // A missing root gives NaN, so every rise and check built on it fails.
            var platformY = root != null ? root.position.y : float.NaN;
            Check(seat.HasValue, $"{id} has its seat ({key})");

            var lift = Mathf.Min(SwayMaskLayer, Decor.Catalog[id].HighestCm);
            const float grace = 15f;

            var tool = platform.DecorToolNow;
            platform.SetDecorTool(DecorTool.Edit);
            platform.SelectDecorForTest(cell, n);
            yield return Frames(3);
            platform.StartDecorHeight();
            // Steps by the gap between the target and the height shown, counting no shown height
            // as 0.
            platform.StepDecorHeight(lift - (platform.DecorHeightShown?.Item2 ?? 0));
            platform.CommitDecorHeight();
            // Waits for pending session changes to drain, giving up after 15 real seconds.
            var until = Time.realtimeSinceStartup + grace;
            while (platform.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                yield return null;
            yield return Frames(6);
            platform.SelectDecorForTest(null, 0);
            platform.SetDecorTool(tool);
            yield return Frames(4);

            // A missing cell, decor list or item leaves null, which fails the lift check.
            var item = (Net.WorldCells.Hex(platform.World, cell)?["decor"]?["items"] as JArray)
                ?.OfType<JObject>().FirstOrDefault(t =>
                    $"{t["cell"]}/{t["n"]}" == $"{cell}/{n}");
            Check((long?)item?["lift"] == lift, $"{id} takes a lift of {lift} cm ({item?["lift"]})");

            var risen = decor.RootOf(cell, n);
            var top = SeatAt();
            var platformRise = risen != null ? risen.position.y - platformY : float.NaN;
            var seatRise = top.HasValue && seat.HasValue ? top.GetValueOrDefault().y - seat.GetValueOrDefault().y : float.NaN;
            Debug.Log($"SelfTest: foundation {id}: a lift of {lift} cm raised the item "
                + $"{platformRise * ShotPanSpeed:0.0} cm and the eye of its seat {seatRise * ShotPanSpeed:0.0} cm.");
            // lift / ShotPanSpeed converts centimetres to position units, matching the log's
            // conversion back. Both rises must match it within 0.011, and the eye must also match
            // the item.
            Check(Mathf.Abs(platformRise - lift / ShotPanSpeed) <= 0.011f,
                $"{id} rises {lift} cm on its foundation ({platformRise * ShotPanSpeed:0.0} cm)");
            Check(Mathf.Abs(seatRise - lift / ShotPanSpeed) <= 0.011f
                && Mathf.Abs(seatRise - platformRise) <= 0.011f,
                $"the eye of the {id}'s seat rises with it ({seatRise * ShotPanSpeed:0.0} cm, "
                + $"the item {platformRise * ShotPanSpeed:0.0} cm)");
        }
    }
}
