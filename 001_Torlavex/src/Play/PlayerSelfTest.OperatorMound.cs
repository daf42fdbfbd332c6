/*
 * Drives a scripted in-play check through the same controller, world and decor views the interface
 * uses. The mound coroutine first aims the camera and marches a ray down to find a spot on the
 * ground. It then razes the project cells around that spot, waits for the session's pending queue
 * to drain, and tries placement aims in rings until the placed count rises by one. Next it checks
 * that the placed record and its root stand on the ground, optionally pictures each view at two
 * times of day, lifts the seat and pictures it again. The tutorial coroutines follow the
 * controller's tutorial step, close its card, then fall back to an acknowledgement or to clearing
 * the selection before the queue settles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using Torlavex.Net;

namespace Torlavex.Play
{
    /// Proof-of-play only. Everything interesting here is reachable through Bus,
    /// World, Actor and the real SiteController — the same surface the UI uses —
    /// so no shortcut into either player's machinery is added for the test.
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// A stand-on test for a large item that sits on the operator's mound:
        /// the ground around it is razed, the stump seat is placed, and the
        /// actor on it must stand on it. With a capture directory the views are
        /// pictured, then again with the seat lifted.
        private IEnumerator OperatorMound(SiteController controller, DecorView decor, bool after)
        {
            DecorLooks.Look underLook = DecorLooks.LookOf("stump-seat");
            Transform eye = bootstrap.CameraController.transform;
            Camera eyeCamera = eye.GetComponent<Camera>();
            (string file, float yaw, Action aim, Vector3 mark)[] views =
            {
                ("report", 21.36f, null, new Vector3(-164.95f, -7.82f, -2.75f)),
                ("above", 23.27f, null, new Vector3(-166.77f, -8.33f, -7.42f)),
            };
            // Orbits the camera's current target: yaw and pitch in degrees, distance in metres.
            void Look(float yaw, float pitch, float distance) => bootstrap.CameraController.Frame(
                bootstrap.CameraController.Target, distance, pitch * Mathf.Deg2Rad, yaw * Mathf.Deg2Rad);
            // Elements of a value-tuple array are variables, so each aim field can be filled in
            // place after the literal.
            views[0].aim = () => Look(148f, 10.54f, 1.2f);
            views[1].aim = () => Look(243f, 45f, 8.2f);
            controller.SetDecorMode(false);
            // Re-aiming for 20 frames lets the camera settle on the "above" view, because the ray
            // below is cast from the camera's current transform.
            for (int step = 0; step < 20; step++)
            {
                views[1].aim();
                yield return null;
            }
            var ray = eyeCamera.ViewportPointToRay(new Vector3(0.52f, 0.45f, 0f));
            Vector3 point = ray.origin;
            // The ray is walked in 0.01 steps for at most 1000 steps, so at most 10 units. If the
            // ground is never crossed, the spot is simply wherever the walk ended.
            for (int step = 0; step < 1000; step++)
            {
                var xy = SiteFrame.FromUnity(point);
                if (point.y <= bootstrap.GroundY(xy.x, xy.z)) break;
                point = point + ray.direction * 0.01f;
            }
            var spot = SiteFrame.FromUnity(point);
            float spotX = spot.x, spotZ = spot.z;
            Debug.Log($"SelfTest: foundation: the operator's stump stood near ({spotX:0.00}, {spotZ:0.00}), ground {bootstrap.GroundY(spotX, spotZ):0.00}.");
            int razed = 0;
            // Every project cell except the two listed indices is razed with target "all". The
            // count is of submissions, not of confirmed razes.
            foreach (var cell in bootstrap.Site.ProjectCells.Where(v => v.index is not "-2;12" and not "-2;13"))
            {
                controller.Submit(new JObject { ["type"] = "raze", ["cell"] = cell.index, ["target"] = "all" });
                razed++;
            }
            // The wait ends on an empty queue or on the deadline, then a fixed 4 s follows. Items
            // still pending at the deadline show up in the log below.
            float deadline = Time.realtimeSinceStartup + LevelColourPlantElevation;
            while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSecondsRealtime(4f);
            Debug.Log($"SelfTest: foundation: razed {razed} hexes within 12 m of the operator's stump ({controller.Session.Pending.Count} pending).");

            controller.SetDecorMode(true);
            controller.ChooseDecor("stump-seat");
            // Yaw 20 must match the Quaternion.Euler(0, 20f, 0) passed to GroundUnder, or the
            // outline being tested will not be the placed one.
            controller.SetDecorYawForTest(20);
            yield return Frames(4);
            string host = null; SiteData.Cell cell0 = null;
            var aims = new List<Vector2>();
            // r takes 0, 0.15, 0.30, 0.45 and about 0.60, the last still under 0.61. Radius 0
            // yields one aim and each other radius yields 8 aims 45° apart, so 33 aims in all,
            // nearest first.
            for (float r = 0f; r <= 0.61f; r += 0.15f)
                for (int a = 0; a < (r == 0 ? 1 : 8); a++)
                    aims.Add(new Vector2(spotX + r * Mathf.Cos(a * Mathf.PI / 4f), spotZ + r * Mathf.Sin(a * Mathf.PI / 4f)));
            foreach (var aim in aims)
            {
                controller.AimDecorForTest(aim);
                // Only a ghost with no Problem is tried, and success means DecorPlacedForTest rose
                // by exactly one. Host and cell come from that ghost.
                if (controller.DecorGhost is var ghost && ghost != null && ghost.Value.problem == null)
                {
                    int before = controller.DecorPlacedForTest;
                    controller.PlaceDecor();
                    if (controller.DecorPlacedForTest == before + 1) { host = ghost.Value.cell.index; cell0 = ghost.Value.cell; break; }
                }
            }
            Check(host != null, $"the stump seat placed on the operator's mound (last problem \"{controller.LastProblem}\")");
            if (host == null) yield break;
            deadline = Time.realtimeSinceStartup + 15f;
            while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < deadline) yield return null;
            yield return Frames(6);
            // The large item is on the mound: its record, its root, and the
            // actor on it — the height test, restated for a mound.
            var placed = Torlavex.Net.WorldCells.Hex(controller.World, host)?["decor"]?["items"] as JArray;
            // Of the stump-seat records on the hex, the last one in the list is taken.
            var rec = placed?.OfType<JObject>().LastOrDefault(i => (string)i["item"] == "stump-seat");
            if (rec == null) { Check(false, "stump-seat on the mound has its record"); yield break; }
            var imp = decor.RootOf(host, (long)rec["n"]);
            // The record's x and z are divided by ShotPanSpeed and added to the cell's coordinates
            // to give the point tested below.
            float tx = cell0.x + (long)rec["x"] / ShotPanSpeed, tz = cell0.z + (long)rec["z"] / ShotPanSpeed;
            // GroundUnder returns the lowest and highest ground under the outline. Their spread,
            // scaled back by ShotPanSpeed, is logged as centimetres.
            var soh = DecorView.GroundUnder(underLook, tx, tz, Quaternion.Euler(0, 20f, 0), decor.StandY); float gLow = soh.Item1, gTop = soh.Item2;
            Debug.Log($"SelfTest: foundation: the operator's mound at {host} ({tx:0.00}, {tz:0.00}): the ground falls {(gTop - gLow) * ShotPanSpeed:0} cm under the stump seat's outline.");
            CheckStand("stump-seat", "mound", host, underLook, imp, tx, tz, decor, after);

            // With no capture directory the test ends here, and decor mode stays on as it was set
            // above.
            if (CaptureDirectory == null) yield break;
            // The same proof in pictures, at the view's own time and at noon.
            controller.ChooseDecor(null);
            controller.SetDecorMode(false);
            yield return Frames(10);
            // Every picture holds on a point SwayCalmLevel above the seat's root.
            Vector3 actorAbove = imp.position + Vector3.up * SwayCalmLevel;
            // Each view's yaw value is passed as the time of day, then FootstepsWalkSeconds is
            // used, which the file name calls noon: two pictures per view.
            foreach (var view in views)
            foreach (float at in new[] { view.yaw, FootstepsWalkSeconds })
            {
                bootstrap.Interface.SetTimeOfDayForTest(at);
                yield return HeldPicture($"foundation-stump-seat-mound-{view.file}-{(at == FootstepsWalkSeconds ? "noon" : "theirs")}", view.aim, actorAbove, view.mark);
            }
            // And one with a take: the seat lifted, by default to its highest.
            int highest = Decor.Catalog["stump-seat"].HighestCm;
            // A parsable -moundLift overrides the catalog's highest, and a missing or unparsable
            // one falls back to it. A lift of 0 skips the lifted pass.
            int lift = int.TryParse(LaunchArguments.Value("-moundLift"), out int t) ? t : highest;
            if (lift != 0)
            {
                long n = (long)rec["n"];
                controller.Submit(new JObject { ["type"] = "decor.edit", ["cell"] = host, ["n"] = n, ["lift"] = lift });
                deadline = Time.realtimeSinceStartup + 15f;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < deadline) yield return null;
                yield return Frames(10);
                var live = Torlavex.Net.WorldCells.Hex(controller.World, host)?["decor"]?["items"] as JArray;
                // The record is matched on both item and n, so the check reads the same seat even
                // when others share the hex.
                var took = live?.OfType<JObject>().FirstOrDefault(i => (string)i["item"] == "stump-seat" && (long?)i["n"] == n);
                // A missing record or lift gives null, which never equals lift, so the check
                // fails.
                Check((long?)took?["lift"] == lift, $"the stump seat on the mound takes a lift of {lift} cm ({took?.ToString(Formatting.None)})");
                // The root is looked up again, since the lift moves it.
                actorAbove = decor.RootOf(host, n).position + Vector3.up * SwayCalmLevel;
                foreach (var view in views)
                foreach (float at in new[] { view.yaw, FootstepsWalkSeconds })
                {
                    bootstrap.Interface.SetTimeOfDayForTest(at);
                    yield return HeldPicture($"foundation-stump-seat-mound-{view.file}-{(at == FootstepsWalkSeconds ? "noon" : "theirs")}-lifted", view.aim, actorAbove, view.mark);
                }
                // MoundHighest runs only when the applied lift equals the catalog highest.
                if (lift == highest) yield return MoundHighest(controller, host, n, highest);
            }
            controller.SetDecorMode(true);
        }

        /// If the tutorial still sits at the step once its card is closed, the
        /// acknowledgement is sent as the card's Next sends it.
        private IEnumerator OrchardAckIfStill(int step)
        {
            var controller = bootstrap.Controller;
            // Holds until the tutorial's step is at most the given step, for up to 5. A null
            // tutorial counts as not yet.
            yield return WaitFor(() => step >= (controller.Tutorial?.Step ?? step + 1), 5);
            // Only a tutorial sitting exactly at this step goes on to the card.
            if (controller.Tutorial == null || controller.Tutorial.Step != step) yield break;
            yield return CloseTeachCard($"step {step}", 3);
            yield return WaitFor(() => controller.Tutorial == null || controller.Tutorial.Step != step, 5);
            // Closing the card may already have moved the tutorial on, and then no acknowledgement
            // is sent.
            if (controller.Tutorial == null || controller.Tutorial.Step != step) yield break;
            Log($"step {step}: no card's Next ended it; tutorial.ack as the card's Next sends it");
            // Submit's middle result is not used. Sent and reason feed the check, and a null
            // reason reads "sent".
            var (sent, _, reason) = controller.Submit(new JObject { ["type"] = "tutorial.ack", ["step"] = step });
            Check(sent, $"step {step}: the acknowledgement goes in ({reason ?? "sent"})");
        }

        /// Waits out the tutorial, closes its card, clears any selection and
        /// lets the queue settle.
        private IEnumerator OrchardEndWalk(string what)
        {
            var controller = bootstrap.Controller;
            // Ends when the tutorial is gone or has reached step 17, or after 15.
            yield return WaitFor(() => controller.Tutorial == null || controller.Tutorial.Step >= 17, 15);
            yield return CloseTeachCard(what, 3);
            if (controller.Selection.Count > 0)
            {
                // In touch play the selection is cleared directly, otherwise Escape is pressed as
                // a keyboard player would.
                if (playTouch) controller.ClearSelection(); else
                {
                    yield return Press(Key.Escape);
                }
                yield return Frames(6);
            }
            yield return WaitQueueIdle(what);
        }
    }
}
