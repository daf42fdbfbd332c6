/*
 * Drives the height and plinth checks of the in-game self-test by queuing key presses and calling
 * the controller's test hooks, then comparing what the HUD shows, what the authority's record
 * stores and what the scene draws. Coroutines yield frames or Settle between steps, so each check
 * reads state only after the controller has acted. The fields cell, n, hosts[h], foot and along,
 * and the list filled by PlaceAGrid, carry the current subject from one step to the next. When a
 * capture directory is set outside batch mode, pictures are saved with the interface hidden.
 */
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        int reachedLow;
        int reachedTop;
        string reachedWhy;
        UnityEngine.Vector3 focus;
        // The current subject: item n on the host hosts[h], its foot and the way the camera looks along it.
        long n;
        string[] hosts;
        int h;
        Vector3 foot;
        Vector3 along;
        string treeId;
        Torlavex.Vegetation.BarkSurface bark;
        int floor;
        System.Collections.Generic.Dictionary<string, float> drawn = new System.Collections.Generic.Dictionary<string, float>();
        // The plinth pictures' framing and their scale post, and the point the cells are chosen near.
        float heading;
        ScalePost post;
        Vector2 near;
        DecorView decor => bootstrap.View.Decor;
        DecorLooks.Look look => DecorLooks.LookOf(PlinthId);

        // The record of item n in the cell, as the world holds it.
        JObject Tree(Torlavex.World.SiteData.Cell c, long n) => ItemsOf(c).OfType<JObject>().FirstOrDefault(i => (long?)i["n"] == n);
        IEnumerator Enter() => Press(Key.Enter);
        void FrameFocus() => AimAt(focus, TopApproachMeters, 0.42f, heading);

        /// <summary>
        /// Runs one height case on the current host: turn Height on, hold a key for a number of
        /// steps, check where the steps stopped and what the status line says, commit, then compare
        /// the stored record and optionally save pictures. With floorThere the expected height is
        /// not known ahead of time and is worked out from the record after the commit.
        /// </summary>
        IEnumerator KeepHeight(Key key, int presses, int want, string name, string says = null, bool floorThere = false)
        {
            yield return Press(Key.H);
            Check(controller.DecorHeightOn, name + " on the " + hosts[h] + ": H turns Height on");
            yield return Hold(key, presses);
            // The shown value is read here, before H and Enter end the tool, so it reflects where
            // the held steps stopped rather than anything after the commit.
            int? shown = controller.DecorHeightShown?.Item2;
            // With floorThere the want passed in is only a placeholder, so this check is skipped
            // and made again further down once want is known.
            if (!floorThere)
                Check(shown == want, name + " on the " + hosts[h] + ": the steps stop at the " + name
                    + " height (want " + want + " cm, shown " + shown + ")");
            Check(Status()?.Contains("up the trunk") ?? false, name + " on the " + hosts[h]
                + ": the status line gives the height on the trunk (" + Status() + ")");
            if (says != null)
                Check(Status()?.Contains(says) ?? false, name + " on the " + hosts[h]
                    + ": the status line says \"" + says + "\" (" + Status() + ")");
            yield return Press(Key.H);
            yield return Enter();
            yield return Frames(HudJobsStopAsksAbove);

            if (floorThere)
            {
                var record = Tree(cell, n);
                int? yaw = (int?)record?["yaw"];
                // The expected height becomes the Low end of the orchid band at the yaw found in
                // the record; if the record has no yaw, want is -1 and both later checks fail.
                want = yaw is int g
                    ? controller.OrchidBandForTest(treeId, g, "phalaenopsis", 0, null, 0, 0).Low
                    : -1;
                reachedLow = want;
                var after = Tree(cell, n);
                if (yaw is int stoppedAt && after != null)
                {
                    // Recomputes the band using the record's stored up, out and yawFine, with 0
                    // where out or yawFine are missing, so the log can report how high the band
                    // reaches and why.
                    var band = controller.OrchidBandForTest(treeId, stoppedAt, "phalaenopsis",
                        0, (int?)after["up"], (int?)after["out"] ?? 0, (int?)after["yawFine"] ?? 0);
                    reachedTop = Mathf.Max(band.Low, band.High);
                    reachedWhy = band.HighWhy;
                }
                Debug.Log("SelfTest: " + name + " on the " + hosts[h] + ": the walk down came to " + yaw
                    + " degrees, whose bottom is " + want + " cm (placed at " + this.yaw + " degrees, whose bottom is "
                    + floor + " cm); its record: up " + (after?["up"]) + ", out " + (after?["out"]) + " mm, yawFine "
                    + (after?["yawFine"]) + "; the band there goes up to " + reachedTop + " cm (" + reachedWhy + ")");
                Check(shown == want, name + " on the " + hosts[h]
                    + ": the steps stop at the bottom of the side they reach (want " + want + " cm, shown "
                    + shown + ")");
            }
            var recorded = Tree(cell, n)?["up"];
            // Runs in both modes; in the floorThere case want has just been replaced by the band's
            // Low.
            Check(recorded != null && (int)recorded == want, name + " on the " + hosts[h] + ": the authority's record has the "
                + name + " height (want " + want + ", record " + recorded + ")");

            var spot = view.Decor.DrawnAt(cell.index, n);
            if (spot != null)
                drawn[name] = spot.Value.Item1.y - foot.y;

            if (CaptureDirectory != null && !Application.isBatchMode)
            {
                hud.SetInterfaceHiddenForTest(true);
                var shot = view.Decor.DrawnAt(cell.index, n);
                if (shot != null)
                    AtEye(shot.Value.Item1, along, 3f, foot.y);
                yield return Frames(20);
                yield return SaveWindow("orchid-height-" + hosts[h] + "-" + name);
                if (name == "top")
                {
                    // If the bark reading is not Ok, a 2 m trunk is assumed. For a 3 m trunk the
                    // eye aims at 1.5 m above the foot from max(4, 6.6) = 6.6 m away, so the whole
                    // tree fits in the picture.
                    float trunk = bark.Ok ? bark.TopMeters : 2f;
                    AtEye(foot + Vector3.up * (trunk * 0.5f), along,
                        Mathf.Max(4f, trunk * 2.2f), foot.y);
                    yield return Frames(20);
                    yield return SaveWindow("orchid-height-" + hosts[h] + "-tree");
                }
                hud.SetInterfaceHiddenForTest(false);
                yield return Frames(3);
            }
        }

        /// <summary>
        /// Points the camera at a placed item. It aims at the ground under the item's x and z, from
        /// the low side turned by a further 0.6, and does nothing if the item is not drawn.
        /// </summary>
        IEnumerator InPlace((Torlavex.World.SiteData.Cell, long, float, float) at)
        {
            var t = decor.RootOf(at.Item1.index, at.Item2);
            if (t == null)
                yield break;
            AimAt(new Vector3(t.position.x, StandY(at.Item3, at.Item4), t.position.z),
                TopApproachMeters, 0.42f, LowSideHeading(at.Item3, at.Item4, decor.StandY) + 0.6f);
            yield return Frames(20);
        }
        float StandY(float x, float z) => decor.StandY(x, z);
        float StandY(Vector3 point)
        {
            // Turns a Unity position into site x and z before sampling the ground height.
            var (x, z) = SiteFrame.FromUnity(point);
            return decor.StandY(x, z);
        }

        bool IsSteep(Torlavex.World.SiteData.Cell c) => SlopeDeg(c.x, c.z) < 2f;
        float Nearest(Torlavex.World.SiteData.Cell c)
            => (new Vector2(c.x, c.z) - near).magnitude;

        /// <summary>
        /// Slope in degrees from central differences half a unit either side. The span is 1, so
        /// each difference is already a rise per unit: with r - l = 0.2 and f - n = 0, atan(0.2)
        /// gives about 11.3 degrees.
        /// </summary>
        float SlopeDeg(float x, float z)
        {
            const float g = 0.5f;
            float l = decor.StandY(x - g, z), r = decor.StandY(x + g, z);
            float n = decor.StandY(x, z - g), f = decor.StandY(x, z + g);
            return Mathf.Atan(new Vector2(r - l, f - n).magnitude) * Mathf.Rad2Deg;
        }

        (Torlavex.World.SiteData.Cell, float) Slope(Torlavex.World.SiteData.Cell c)
            => (c, SlopeDeg(c.x, c.z));


        /// <summary>
        /// Scores a cell by how far its slope is from 35 degrees, weighted by 4, plus its distance
        /// to near divided by 50. A 30 degree cell 100 away scores 5 * 4 + 2 = 22.
        /// </summary>
        float Measure((Torlavex.World.SiteData.Cell, float) c)
            => Mathf.Abs(c.Item2 - 35f) * 4f + Nearest(c.Item1) / 50f;

        /// <summary>
        /// Reads the decor items from the world's cell data, and gives an empty array when the
        /// cell, decor or items are missing.
        /// </summary>
        JArray ItemsOf(Torlavex.World.SiteData.Cell cell)
            => Torlavex.Net.WorldCells.Hex(controller.World, cell.index)?["decor"]?["items"] as JArray ?? new JArray();

        (float, float, float, bool) Clearance((Torlavex.World.SiteData.Cell, long, float, float) at, string what)
        {
            var root = decor.RootOf(at.Item1.index, at.Item2);
            if (root == null)
            {
                Check(false, what + ": it is drawn");
                return default;
            }
            var (lowest, highest) = DecorView.GroundUnder(look, at.Item3, at.Item4, root.rotation, decor.StandY);
            float top = root.position.y + 0.03f;
            var shaft = root.GetComponentsInChildren<MeshRenderer>(false)
                .Where(r => r.transform.parent?.name == "foundation").ToList();
            // With no visible foundation renderers, bottom is NaN, so the third value returned is
            // NaN too.
            float bottom = shaft.Count == 0 ? float.NaN : shaft.Min(r => r.bounds.min.y);
            // The lift comes from the item in the cell's record whose n matches, and is 0 when
            // there is none.
            long lift = ((long?)ItemsOf(at.Item1).OfType<JObject>()
                .FirstOrDefault(i => (long?)i["n"] == at.Item2)?["lift"]).GetValueOrDefault();
            Debug.Log(string.Format("SelfTest: plinth: {0} at ({1:0.00}, {2:0.00}), slope {3:0.0}°, lift {4} cm: its top stands {5:0.0} cm over the highest ground ",
                    what, at.Item3, at.Item4, SlopeDeg(at.Item3, at.Item4), lift, (top - highest) * ShotPanSpeed)
                + string.Format("under its cap and {0:0.0} cm over the lowest; the shaft is {1}, its foot {2:0.0} cm under the lowest ground; ",
                    (top - lowest) * ShotPanSpeed, shaft.Count > 0 ? "shown" : "hidden", (lowest - bottom) * ShotPanSpeed)
                + string.Format("tilt {0:0.00}°.", Vector3.Angle(root.up, Vector3.up)));
            return (top - highest, top - lowest, lowest - bottom, Vector3.Angle(root.up, Vector3.up) < 0.05f);
        }

        /// <summary>
        /// Steps a placed item's height through the controller and commits it. If decor mode did
        /// not start editing, it sends a Tab press, down for one frame and then released, before
        /// selecting the item.
        /// </summary>
        IEnumerator StepHeight((Torlavex.World.SiteData.Cell, long, float, float) at, int by)
        {
            controller.SetDecorMode(true);
            if (!controller.DecorEditing)
            {
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Tab));
                yield return null;
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(6);
            }
            controller.SelectDecorForTest(at.Item1.index, at.Item2);
            yield return Frames(3);
            controller.StartDecorHeight();
            controller.StepDecorHeight(by);
            // Read before the commit, while the tool still shows the stepped value.
            int? shown = controller.DecorHeightShown?.Item2;
            controller.CommitDecorHeight();
            yield return Settle();
            // Clears the selection so the next case starts with nothing chosen.
            controller.SelectDecorForTest(null, 0);
            Debug.Log(string.Format("SelfTest: plinth: the Height tool stepped {0} cm and showed {1}.", by, shown));
            yield return Frames(HudJobsStopAsksAbove);
        }

        /// <summary>
        /// Saves one framed picture of a placed item. This is skipped in batch mode or when no
        /// capture directory is set.
        /// </summary>
        IEnumerator Picture(string name, (Torlavex.World.SiteData.Cell, long, float, float) at, float lookUp)
        {
            if (Application.isBatchMode || CaptureDirectory == null)
                yield break;
            controller.ChooseDecor(null, 0);
            controller.SetDecorMode(false);
            // Moves the pointer to the top-right corner before framing.
            yield return MoveMouse(new Vector2(Screen.width - 6f, Screen.height - 6f));
            var root = decor.RootOf(at.Item1.index, at.Item2);
            if (root == null)
            {
                controller.SetDecorMode(true);
                yield break;
            }
            // The focus sits halfway between the ground and the item's root, raised by lookUp.
            focus = new Vector3(root.position.x,
                Mathf.Lerp(StandY(at.Item3, at.Item4), root.position.y, 0.5f) + lookUp, root.position.z);
            heading = LowSideHeading(at.Item3, at.Item4, decor.StandY) + 0.6f;
            FrameFocus();
            yield return Frames(3);
            if (post != null)
            {
                var drawnBounds = decor.DrawnBounds(at.Item1.index, at.Item2, null);
                if (drawnBounds is Bounds box)
                {
                    // Lifts the box's floor to no lower than 10 cm under the ground, so the box
                    // handed to post does not reach far underground.
                    box.SetMinMax(new Vector3(box.min.x, Mathf.Max(box.min.y, StandY(at.Item3, at.Item4) - 0.1f), box.min.z),
                        box.max);
                    post.Beside(box, bootstrap.CameraController.transform.position - focus, StandY);
                }
            }
            yield return HeldPicture(name, FrameFocus, focus, null);
            post?.Hide();
            controller.SetDecorMode(true);
            yield return Frames(4);
        }

        /// <summary>
        /// Places one plinth on the first usable cell among at most 80. The ghost must have no
        /// reason in Item6, Item7 or Item8 and must sit on the aimed cell. A placement counts only
        /// when the placed counter rises by exactly one.
        /// </summary>
        IEnumerator PlaceAGrid(System.Collections.Generic.IEnumerable<Torlavex.World.SiteData.Cell> cells,
            int palette, string what, System.Collections.Generic.List<(Torlavex.World.SiteData.Cell, long, float, float)> into)
        {
            controller.ChooseDecor(PlinthId, palette);
            controller.SetDecorYawForTest(20);
            string why = null;
            foreach (var c in cells.Take(80))
            {
                controller.AimDecorForTest(new Vector2(c.x, c.z));
                var g = controller.DecorGhost;
                if (g != null && g.Value.Item6 == null && g.Value.Item8 == null
                    && g.Value.Item7 == null && g.Value.Item1.index == c.index)
                {
                    var before = controller.DecorPlacedForTest;
                    controller.PlaceDecor();
                    if (controller.DecorPlacedForTest == before + 1)
                    {
                        yield return Settle();
                        // Takes the last item with an n, which is the one just placed, and turns
                        // its x and z offsets into site coordinates by dividing by ShotPanSpeed.
                        var last = ItemsOf(c).OfType<JObject>().LastOrDefault(o => o["n"] != null);
                        if (last?["x"] == null)
                            break;
                        into.Add((c, (long)last["n"], c.x + (long)last["x"] / ShotPanSpeed,
                            c.z + (long)last["z"] / ShotPanSpeed));
                        // Stops after the first placed plinth, so into gains at most one entry per
                        // call.
                        yield break;
                    }
                }
                else
                    why = g?.Item6 ?? "no ghost";
            }
            // Reached only when no cell gave a placement, or when the placed item had no x.
            Check(false, what + ": a plinth was placed (" + why + ")");
        }
    }
}
