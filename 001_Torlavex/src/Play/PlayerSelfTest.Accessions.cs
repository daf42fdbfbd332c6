/*
 * Drives two in-game checks as coroutines that yield between steps so the world and interface can
 * update. One places a decoration on a tree's bark through the world controller, finds it again in
 * the cell's decor list by its number, optionally records sway clips and a pop, then removes it by
 * that same number. The other fills the seed bank with accessions and opens the accession history
 * from the Storage station. It then checks where the history sits, that it scrolls at several
 * window sizes, and that Escape and its Close button each shut it while the bank stays open.
 * Outcomes are reported through Check rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class BarkOrchidRun
        {
            public SiteController controller;
            public Torlavex.Live.WorldView view;
            public PlayerSelfTest test;
            // The clips to record (null: all of them), and how long each runs.
            public HashSet<string> wanted;
            public float seconds;

            // Waits until the authority has answered what was sent, or 15 s pass.
            internal IEnumerator Answered()
            {
                float until = Time.realtimeSinceStartup + 15f;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until) yield return null;
                yield return Frames(2);
            }

            /// <summary>
            /// Stops early, after a failed Check, if the bark gives no spot at yaw 35 and the given
            /// height, if placement is refused, or if no decor item can be read back; otherwise it
            /// always ends by submitting decor.remove for the placed item.
            /// </summary>
            internal IEnumerator OrchidOnBark(string orchidId, string label, SiteData.Cell cell, string treeId, float up, bool clips, bool pop)
            {
                Vector3 spot = default;
                Vector3 facing = default;
                if (!this.view.BarkSurfaceOf(treeId, out BarkSurface bark) || !bark.Spot(35f, up, out spot, out facing))
                {
                    this.test.Check(false, $"the bark answers at {up} m on {treeId}");
                    yield break;
                }

                // Yaw matches the 35 passed to Spot so the item is placed where the bark was
                // sampled; the height is sent as a whole number, up scaled by ShotPanSpeed and
                // rounded.
                JObject place = new JObject
                {
                    ["type"] = "decor.place", ["cell"] = cell.index, ["item"] = orchidId, ["palette"] = 0,
                    ["tree"] = treeId, ["yaw"] = 35, ["up"] = Mathf.RoundToInt(up * ShotPanSpeed)
                };
                bool placed = this.controller.Submit(place, null, true).Item1;
                this.test.Check(placed, $"{orchidId} goes on {treeId} at {up} m ({this.controller.LastProblem})");
                if (!placed)
                    yield break;
                yield return this.Answered();

                // Takes the last item in the cell's decor list as the one just placed; its n is
                // the handle used for the mount lookup, the clips, the pop and the removal.
                JObject item = WorldCells.Hex(this.controller.World, cell.index)?["decor"]?["items"] is JArray items
                    ? items.OfType<JObject>().LastOrDefault() : null;
                if (item == null)
                {
                    this.test.Check(false, orchidId + " is in the world");
                    yield break;
                }
                long n = (long)item["n"];
                yield return Frames(SwayMaskLayer);

                var mount = this.view.Decor.MountForTest(cell.index, n);
                // Framing aims at the centre of the mount's bounds, or at the bark matrix's
                // translation column when no mount is found.
                Vector3 middle = mount.HasValue ? mount.Value.Item4.center : (Vector3)bark.Matrix.GetColumn(3);
                // Drops the vertical part of the bark facing so framing stays level; for example,
                // facing (0.6, 0.8, 0) becomes (1, 0, 0).
                Vector3 level = new Vector3(facing.x, 0f, facing.z).normalized;

                if (clips)
                {
                    foreach (var (name, hold, distance, side) in SwayClips)
                    {
                        // A null wanted set records every clip; otherwise only the clips named in
                        // it are recorded.
                        if (this.wanted != null && !this.wanted.Contains(name))
                            continue;
                        yield return this.test.SwayClip(label + "-" + name, hold, this.seconds, cell.index, n,
                            () => this.test.SwayFrame(middle, level, distance, side), middle);
                    }
                }

                if (pop)
                    yield return this.test.SwayPop(orchidId, cell.index, n, middle, level);

                // Removes by the item's n so the tree is left as it was before placement.
                this.controller.Submit(new JObject { ["type"] = "decor.remove", ["cell"] = cell.index, ["n"] = n }, null, true);
                yield return this.Answered();
            }
        }

        private IEnumerator AccessionsTest()
        {
            Hud hud = this.bootstrap.Interface; SiteController controller = this.bootstrap.Controller;

            VisualElement History() => this.InterfaceElement(e => e.ClassListContains("seed-bank-accessions"));
            VisualElement Bank() => this.InterfaceElement(e => e.ClassListContains("sb-overlay"));
            // The accessions the bank holds.
            int Accessioned(SiteController c) => (c.SeedBank?["accessions"] as JArray)?.Count ?? 0;
            // The adds to a pouch slot still waiting for the authority.
            // Lays the bank out again at the size just set.
            IEnumerator Refresh()
            {
                hud.ForceRefresh();
                yield return Frames(4);
            }
            int TotalOf(SiteController c, string slot) => c.Session.Pending.Count(action => (string)action["slotId"] == slot);

            // Uses the first pouch slot that names a species; without one the deposits are skipped
            // and the later count check fails.
            JObject slot = controller.SeedBank?["pouch"] is JArray freight
                ? System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<JObject>(freight), s => (string)s["species"] != null) : null;
            this.Check(slot != null, "the pouch has a species for the deposits");
            int before = Accessioned(controller);
            if (slot != null)
            {
                string slotId = (string)slot["id"];
                string species = (string)slot["species"];
                for (int i = 0; i < 6; i++)
                    controller.DevAction(new JObject { ["type"] = "debug.seeds.add", ["slotId"] = slotId, ["species"] = species });
                yield return WaitFor(() => TotalOf(controller, slotId) <= 0, 15f);
                for (int i = 0; i < SwayMaskLayer; i++)
                    controller.Submit(new JObject { ["type"] = "seed.deposit", ["slotId"] = slotId, ["species"] = species, ["quantity"] = 1 });
            }
            // Waits up to 20 seconds for 20 accessions beyond the starting count; the check that
            // follows asks only for 20 in total.
            yield return WaitFor(() => Accessioned(controller) >= before + 20, 20f);
            this.Check(Accessioned(controller) >= 20, $"the bank has accessions for the list ({Accessioned(controller)})");

            yield return this.OpenSeedBankStorage("accessions");
            VisualElement see = this.InterfaceElement(e => e is Button b && b.text.Contains("See all accessions"));
            this.Check(see != null, "See all accessions is on the Storage station");
            // Recorded before the click so the later check can tell that the bank's dialog was
            // already open and was not opened by the history.
            bool behind = hud.DialogOpen;
            if (see != null)
                yield return this.ClickInterface(see);
            yield return Frames(6);
            VisualElement modal = History();
            this.Check(modal != null, "a click opens the accession history");
            // Containment in the sb-overlay element is what shows that the history is nested in
            // the bank rather than shown as a separate screen.
            this.Check(modal != null && Bank() is VisualElement bank && bank.Contains(modal),
                "the accession history is inside the Seed Bank, and the Seed Bank stays open behind it");
            this.Check(behind && hud.DialogOpen && this.InterfaceElement(e => e.ClassListContains("inventory-dialog")) == null,
                "no other dialog or screen opens");

            yield return this.AtSize(1280, 800, 1f, Refresh);
            ScrollView list = modal?.Q<ScrollView>(null, "sb-accession-list");
            // Scroll range is content height minus viewport height; for example, 1400 of content
            // in a 500 viewport leaves 900 to scroll, and zero or less means the list fits.
            float scrollable = list == null ? 0f : list.contentContainer.layout.height - list.contentViewport.layout.height;
            this.Check(scrollable > 0f, $"a long list is taller than the modal and scrolls ({scrollable:0} points to scroll)");
            // Jumping to the bottom and reading the offset back after four frames confirms that
            // the ScrollView kept a nonzero offset.
            if (list != null) list.scrollOffset = new Vector2(0f, scrollable);
            yield return Frames(4);
            this.Check(list != null && list.scrollOffset.y > 0f, $"the list scrolls ({list?.scrollOffset.y:0})");
            yield return this.AtSize(1280, 800, 1f, Refresh);
            // A narrow, tall size checks that the layout still holds before the close tests.
            yield return this.AtSize(560, 900, 1f, Refresh);

            // Escape closes the history; the Seed Bank stays open behind it.
            yield return this.Press(Key.Escape);
            yield return Frames(4);
            this.Check(History() == null && Bank() != null, "Escape closes the accession history; the Seed Bank stays open");
            // Reopens the history so the Close button is tested on its own.
            if (see != null)
                yield return this.ClickInterface(see);
            yield return Frames(4);
            Button closeSet = History()?.Q<Button>("seed-bank-accessions-close");
            if (closeSet != null)
                yield return this.ClickInterface(closeSet);
            yield return Frames(4);
            this.Check(History() == null && Bank() != null, "Close closes the accession history; the Seed Bank stays open");
            yield return this.AtSize(1280, 800, 1f, Refresh);
            // Closes every dialog so later tests start without the bank open.
            hud.CloseDialogsForTest();
        }
    }
}
