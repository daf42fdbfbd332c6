/*
 * Drives the client's interface with queued mouse events and checks that panels, the Dev bar and
 * the dialogs they open scale and stay within the interface root. It also checks the change-only
 * world copy (the sync store) against the server, reading the store's cumulative counters before
 * and after each step. SyncRepairTest runs first: it waits for a first revision, corrupts one hex
 * and watches a planting reply replace it, runs an optional soak, then calls WorldSyncCheck.
 * WorldSyncCheck compares the copy with a full snapshot and the session's published world, then
 * corrupts hexes until a root check fails and a repair follows. Every routine is a coroutine and
 * must be stepped frame by frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play {
    public sealed partial class PlayerSelfTest {
        /// <summary>
        /// Double-clicks a handle. It aims at the point InterfaceClick.PointOn finds on the handle,
        /// or at the centre of the handle's bounds when that gives none, then converts the point
        /// from panel to window coordinates.
        /// </summary>
        IEnumerator DoubleClickHandle(VisualElement handle) {
            var panel = handle.panel;
            var point = InterfaceClick.PointOn(handle)
                ?? handle.worldBound.center;
            var window = PanelToWindow(panel, point);
            yield return MoveMouse(window);
            // Each click is a press frame followed by a release frame, at the same position. The
            // time argument of -1.0 is the Input System's default, which stamps each event with
            // the current time.
            for (var click = 0; click < 2; click++) {
                InputSystem.QueueStateEvent(mouse, new MouseState { position = window }.WithButton(
                    MouseButton.Left, true), -1.0);
                yield return Frames(1);
                InputSystem.QueueStateEvent(mouse, new MouseState { position = window }, -1.0);
                yield return Frames(1);
            }
            // The refresh and the six frames give the layout time to settle, so a caller that
            // reads bounds next sees the handle's effect.
            bootstrap.Interface.ForceRefresh();
            yield return Frames(6);
        }

        /// <summary>
        /// Only records a violation and never stops the run. The key is built as "offscreen|frame/"
        /// + name + "|" + state + "|" + size, so "tray", "largest" and "wide" give
        /// "offscreen|frame/tray|largest|wide".
        /// </summary>
        void CheckResizedInside(string name, VisualElement target, string state, string size) {
            var plane = bootstrap.Interface.InterfaceRoot.worldBound;
            var box = target.worldBound;
            if (!Within(box, plane)) {
                SurfaceViolation("offscreen|frame/" + name + "|" + state + "|" + size,
                    $"{name} {box} passes the window {plane}");
            }
        }

        /// Pixels in the Dev bar's own text, at its current scale.
        float DevBarTextHeight() {
            var hud = bootstrap.Interface;
            var devToggle = hud.InterfaceRoot.Q<VisualElement>(className: "dev-toggle");
            // A missing or hidden toggle gives 0, and CheckDevBarText then skips its ratio check.
            if (devToggle == null || !SurfaceShown(devToggle)) {
                return 0f;
            }
            return devToggle.worldBound.height;
        }

        /// The Dev bar's thickness grows its text at the thickness's own rate and its contents
        /// fit inside it at both ends of its knob.
        void CheckDevBarText(float startScale, float scale, float startText,
            string size, string end) {
            var hud = bootstrap.Interface;
            var bar = hud.InterfaceRoot.Q<VisualElement>(className: "developer-bar");
            var text = DevBarTextHeight();
            // The text must grow by the same factor as the bar, within 0.03 of the ratio. Example:
            // start scale 1.0 and 12 pt; at 1.5× the text must read about 18 pt, since 18/12 = 1.5
            // gives a difference of 0. At 18.6 pt the ratio is 1.55 and the check fails.
            if (startText > 0f && text > 0f) {
                Check(Mathf.Abs(text / startText - scale / startScale) < 0.03f,
                    $"{size}: the Dev bar's text scales with its thickness " +
                    $"({startText:0.0} → {text:0.0} pt for {startScale:0.00} → {scale:0.00}×)");
            }

            // The bar's contents fit inside it: Dev (or a feedback button), the feedback group.
            var box = bar.worldBound;
            // Hidden or zero-width elements are skipped, so collapsed placeholders never count as
            // spilling out. The names of any elements outside the bar go into the failure message.
            var spilled = bar.Query<VisualElement>().ToList()
                .Where(e => SurfaceShown(e) && e.worldBound.width > 0f
                            && !Within(e.worldBound, box)
                            // The bar's two edges are handle zones that overhang it.
                            && !e.ClassListContains("resize-edge"))
                .Select(SurfaceName).ToList();
            Check(spilled.Count == 0,
                $"{size}, Dev bar at its {end}: everything in it lies inside it " +
                $"({string.Join(", ", spilled)})");
            // The dev toggle may be missing or carry the "hidden" class. Otherwise it must be
            // shown, and the feedback group must always exist and be shown.
            var dev = bar.Q<VisualElement>(className: "dev-toggle");
            var feedback = bar.Q<VisualElement>(className: "feedback-group");
            Check(feedback != null && SurfaceShown(feedback)
                  && (dev == null || dev.ClassListContains("hidden") || SurfaceShown(dev)),
                $"{size}, Dev bar at its {end}: Dev and the feedback buttons show " +
                $"(level {hud.DevBarLevel})");

            // The Dev panel should show the bar's own scale clipped to the panel's cap. For
            // example, an own scale of 1.4 with a cap of 1.25 expects 1.25, within 0.02, and
            // DevBarOwnSize must also be set.
            float shown = hud.ShownPanelScale("dev"), own = hud.PanelScaleSet("devbar");
            float target = Mathf.Min(own, hud.PanelScaleCap("dev"));
            Check(hud.DevBarOwnSize && Mathf.Abs(shown - target) < 0.02f,
                $"{size}: the Dev panel takes the Dev bar's size ({shown:0.00}×, the bar's own " +
                $"{own:0.00}×, shown {scale:0.00}×, the panel's cap {hud.PanelScaleCap("dev"):0.00}×)");
        }

        /// <summary>
        /// Opens a dialog from a panel at its current size and checks the scale the dialog
        /// inherits. An explicit button class takes priority over the name mapping. When the name
        /// has no mapping and no button is given, the routine ends without a check.
        /// </summary>
        IEnumerator InheritedDialog(string name, string size, string button = null) {
            var hud = bootstrap.Interface;
            Func<VisualElement> control = button != null
                ? () => Reachable(e => e is Button
                    && e.ClassListContains(button))
                : name switch {
                    "tray" => () => Reachable(e => e is Button
                        && e.ClassListContains("all-seeds-button")),
                    "mission" => MissionsControl,
                    "devbar" => () => Reachable(e => e is Button
                        && e.ClassListContains("feedback-open")),
                    "coach" => () => Reachable(e => e is Button
                        && e.ClassListContains("coach-menu-button")),
                    _ => null
                };
            if (control == null) {
                yield break;
            }

            // Closing first makes the top dialog read before the press the baseline, so the wait
            // below can only succeed on a newly opened dialog.
            hud.CloseDialogsForTest();
            yield return Frames(3);
            // The restart control sits inside the coach menu, so that menu is opened first and
            // awaited as a dialog before the opener is looked up.
            if (button == "coach-menu-restart") {
                var coach = Reachable(e => e is Button && e.ClassListContains("coach-menu-button"));
                Check(coach != null,
                    $"{size}: Aunty's menu button shows and a pointer reaches it, for Restart tutorial");
                if (coach == null) {
                    yield break;
                }

                yield return SurfacePress(coach, "Aunty's menu, for Restart tutorial");
                yield return WaitFor(() => hud.TopDialogForTest != null, 5f);
                yield return Frames(3);
            }
            // The opener is looked up only now, after the optional menu press, so the search sees
            // the current interface tree.
            var opener = control();
            if (opener == null) {
                Check(false, $"{size}: the control that opens a dialog from {name} shows and a pointer reaches it");
                yield break;
            }

            var before = hud.TopDialogForTest;
            yield return SurfacePress(opener, $"the dialog control of {name}");
            // The wait asks for a top dialog different from the baseline and gives up after 5 s. A
            // timeout is caught by the null check on the dialog below.
            yield return WaitFor(() =>
                hud.TopDialogForTest is { } top && top != before, 5f);
            hud.ForceRefresh();
            yield return Frames(6);
            var dialog = hud.TopDialogForTest;
            Check(dialog != null, $"{size}: {SurfaceName(opener)} opens a dialog with {name} at its largest");
            if (dialog == null) {
                yield break;
            }

            // The dialog may exceed the panel's set scale by at most DecorFarMostChanged. A dialog
            // left at 1× under a set scale above 1× passes only if it could not grow: if growing
            // its box by 2% would still fit inside the root, the check fails.
            float set = hud.PanelScaleSet(name), got = hud.DialogScaleForTest(dialog);
            Check(got <= set + DecorFarMostChanged &&
                  (set <= 1.001f || got > 1.001f
                      || !Within(Grown(dialog.worldBound, 1.02f),
                          hud.InterfaceRoot.worldBound)),
                $"{size}: {SurfaceName(dialog)} takes {name}'s size where it fits ({got:0.00}×, {name} {set:0.00}×)");
            // The stem names both the fit check and the saved image, for example
            // "surfaces-dialog-from-devbar-" followed by the size, or
            // "dialog-from-coach-coach-menu-restart" when a button is given.
            var stem = button != null
                ? $"dialog-from-{name}-{button}" : $"dialog-from-{name}";
            CheckDialogFits(dialog, stem, size);
            SaveSized("surfaces-" + stem + "-" + size);
            // Closing and refreshing here lets the next call start with no dialog open.
            hud.CloseDialogsForTest();
            hud.ForceRefresh();
            yield return Frames(4);
        }

        /// The box scaled by the factor about its own centre.
        static Rect Grown(Rect box, float factor) {
            // Example: a box at (100, 50) measuring 200 × 100, grown by 1.02, keeps its centre
            // (200, 100) and becomes 204 × 102 at (98, 49).
            return new Rect(box.center.x - box.width * factor / 2f, box.center.y - box.height * factor / 2f,
                box.width * factor, box.height * factor);
        }

        /// <summary>
        /// Plants one tree to make the server send a reply that changes the world, without waiting
        /// for that reply. When no cell or tree species is available it only logs.
        /// </summary>
        void PlantOneTree() {
            var controller = bootstrap.Controller;
            var cell = EmptyPlantableCells(1, LevelColourPlantElevation).FirstOrDefault();
            // A species the catalog does not know counts as ground cover through the `?? true`, so
            // only known trees are chosen.
            var slot = ViewModelNow().Pouch.FirstOrDefault(p => p.Species != null
                && !(controller.Catalog.Get(p.Species)?.isGroundCover ?? true));
            if (cell == null || slot == null) {
                Debug.Log("SelfTest: no empty hex or tree species to change the world.");
                return;
            }

            // The debug seed grant comes before the planting so that the planting has a seed to
            // spend.
            controller.DevAction(new JObject {
                ["type"] = "debug.seed", ["species"] = slot.Species, ["amount"] = 1
            });
            controller.Submit(new JObject {
                ["type"] = "plant", ["cell"] = cell.index, ["species"] = slot.Species,
                ["placement"] = "centered"
            });
            Debug.Log($"SelfTest: planted one {slot.Species} in {cell.index} so that a reply changes the world.");
        }

        /// <summary>
        /// A missing sync store fails the check and ends the test. The wait that follows allows 10
        /// s for the store's first revision.
        /// </summary>
        IEnumerator SyncRepairTest() {
            var controller = bootstrap.Controller;
            var store = controller?.Session?.Client.Sync;
            Check(store != null, "world sync is on");
            if (store == null) {
                yield break;
            }

            yield return WaitFor(() => store.Revision != null, 10f);
            var cell = EmptyPlantableCells(1, LevelColourPlantElevation).FirstOrDefault();
            var slot = ViewModelNow().Pouch.FirstOrDefault(p => p.Species != null
                && !(controller.Catalog.Get(p.Species)?.isGroundCover ?? true));
            if (cell == null || slot == null) {
                Debug.Log(
                    $"SelfTest: no empty hex ({cell?.index}) or tree species ({slot?.Species}); skipped the overwrite case.");
            } else if (store.CorruptForTest(cell.index) != cell.index) {
                Debug.Log($"SelfTest: {cell.index} is not in the sync copy; skipped the overwrite case.");
            } else {
                // A planting reply names the hex it changed and ships its serialized state, so it
                // replaces a corrupted copy — the repair check must not discard it uninspected.
                var before = store.Counters;
                controller.DevAction(new JObject {
                    ["type"] = "debug.seed", ["species"] = slot.Species, ["amount"] = 1
                });
                controller.Submit(new JObject {
                    ["type"] = "plant", ["cell"] = cell.index, ["species"] = slot.Species,
                    ["placement"] = "centered"
                });
                yield return WaitFor(() => !store.CorruptedForTest(cell.index), 10f);
                var after = store.Counters;
                Debug.Log($"SelfTest: the planting reply replaced the corrupted hex {cell.index}: "
                          + $"{!store.CorruptedForTest(cell.index)}; "
                          + $"{after.Deltas - before.Deltas} replies, {after.Mismatches - before.Mismatches} root mismatches.");
                Check(!store.CorruptedForTest(cell.index),
                    "a reply that changes a corrupted hex replaces the corruption (the case the repair check must survive)");
                // Waiting up to 15 s for the store to settle keeps a pending repair from this case
                // out of the later checks.
                yield return WaitFor(() => !store.NeedsRepair, 15f);
            }

            // The soak length comes from a launch argument parsed with the invariant culture, so
            // "30.5" reads the same in every locale. A missing, unparsable or non-positive value
            // skips the soak.
            if (float.TryParse(LaunchArguments.Value("-syncSoakSeconds"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var soakSeconds) && soakSeconds > 0f) {
                yield return SyncSoak(store, soakSeconds);
            }

            yield return WorldSyncCheck();
        }

        /// Soaks the synced client: the sim advancing, plantings streaming deltas, and
        /// every reply's Merkle root checked against the authority. Memory is reported as
        /// the compact store's bytes of leaves.
        IEnumerator SyncSoak(WorldSyncStore store, float seconds) {
            // The soak plants immediately and then every 10 s of real time. The schedule advances
            // by 10 s from the previous slot, so a 35 s soak plants at 0, 10, 20 and 30 s, four
            // plantings in all. The loop stops early on the first new root mismatch.
            var start = store.Counters;
            var firstRevision = store.Revision;
            var until = Time.realtimeSinceStartup + seconds;
            var nextPlanting = Time.realtimeSinceStartup;
            var plantings = 0;
            while (Time.realtimeSinceStartup < until) {
                if (Time.realtimeSinceStartup >= nextPlanting) {
                    PlantOneTree();
                    plantings++;
                    nextPlanting += 10f;
                }
                if (store.Counters.Mismatches > start.Mismatches) {
                    break;
                }
                yield return null;
            }
            var counters = store.Counters;
            // Bytes are shown in MB by dividing by 1,048,576, so 3,145,728 bytes print as 3.00 MB.
            var (bytes, hexes) = store.CompactSize;
            Debug.Log($"SelfTest: sync soak of {seconds:0} s with {(WorldSyncStore.Compact ? "the compact store" : "JSON leaves")}: "
                      + $"{counters.Deltas - start.Deltas} deltas and {counters.FullReplies - start.FullReplies} full replies applied, revisions {firstRevision} to {store.Revision}, "
                      + $"{counters.Mismatches - start.Mismatches} root mismatches, {plantings} plantings; {hexes} hexes held in {bytes / 1048576.0:0.00} MB of compact leaves.");
            // A soak counts as having worked only with at least 5 new deltas and a higher revision
            // than at its start.
            Check(counters.Deltas - start.Deltas >= 5 && store.Revision > firstRevision,
                $"the soak applied replies ({counters.Deltas - start.Deltas} deltas, revision {firstRevision} to {store.Revision})");
            Check(counters.Mismatches == start.Mismatches,
                $"every reply's Merkle root equals the authority's over the soak ({counters.Mismatches - start.Mismatches} mismatches)");
        }

        IEnumerator WorldSyncCheck() {
            var session = bootstrap.Controller?.Session;
            var store = session?.Client.Sync;
            if (store == null) {
                Debug.Log("SelfTest: world sync is off (-worldSync off); snapshots are full.");
                yield break;
            }

            // Three real seconds give the session time to apply replies before the counters are
            // read.
            yield return new WaitForSecondsRealtime(3f);
            var counters = store.Counters;
            Check(counters.Deltas > 0 && counters.Worlds > 0,
                "the session uses change-only sync (" + counters.ToJson().ToString(Formatting.None) + ")");
            Check(counters.Mismatches == 0, $"every root check passed ({counters.Mismatches} mismatches)");

            // The sim keeps advancing between the sync reply and the full reply. Freeze the
            // animals for the comparison, and match the full reply against the copy
            // materialized at its own time — a mismatch then is the sync's, not the clock's.
            var thaw = !AnimalsFrozen;
            if (thaw) {
                yield return SetAnimalsFrozen(true, "the full snapshot comparison");
            }
            string difference = null;
            var compared = false;
            // Up to 20 attempts. A snapshot ahead of the store waits up to 5 s for the store to
            // catch up. A snapshot without a revision, or still at a different revision, waits 0.2
            // s and tries again.
            for (var attempt = 0; attempt < 20 && !compared; attempt++) {
                var request = session.Client.RequestAsync("GET", "snapshot", null, session.Stopping);
                yield return new WaitUntil(() => request.IsCompleted);
                // A failed request fails the check and ends the routine, thawing the animals first
                // if this routine froze them.
                if (request.IsFaulted) {
                    Check(false, "a full snapshot: " + request.Exception?.GetBaseException().Message);
                    if (thaw) {
                        yield return SetAnimalsFrozen(false, "the full snapshot comparison");
                    }
                    yield break;
                }

                var full = request.Result["world"] as JObject;
                var at = (long?)full?["revision"];
                if (at != null && at > store.Revision) {
                    yield return WaitFor(() => store.Revision >= at, 5f);
                }
                if (at == null || at != store.Revision) {
                    yield return new WaitForSecondsRealtime(0.2f);
                    continue;
                }
                // The copy is built at the snapshot's nextEcologyAt less 1_000 and at its
                // simulatedAt. It is compared only when the rebuilt copy carries the same
                // revision.
                var mine = store.MaterializeAt(
                    (long)full["nextEcologyAt"] - 1_000, (long?)full["simulatedAt"]);
                if ((long?)mine?["revision"] == at) {
                    compared = true;
                    difference = WorldDifference(mine, full);
                }
            }
            if (thaw) {
                yield return SetAnimalsFrozen(false, "the full snapshot comparison");
            }
            Check(compared, "a full snapshot at the sync copy's revision");
            if (compared) {
                Check(difference == null, $"the sync world equals a full snapshot at revision {store.Revision}" +
                    (difference == null ? "" : ": " + difference));
            }

            // The published world: the session's JObject must carry every hex the sync's copy
            // holds, and as many of them. Both sides are projected onto their discrete state —
            // at any instant a hex's countdown is mid-tick in one build and mid-flight in the
            // other, and SameJson would report that fractional state as a difference.
            string publishedDifference = null;
            // Polls every frame for up to 15 real seconds until the session's world reaches the
            // store's revision and carries a nextEcologyAt value.
            var checkedPublished = false;
            var until = Time.realtimeSinceStartup + 15f;
            while (!checkedPublished && Time.realtimeSinceStartup < until) {
                var published = session.World;
                if (published != null && (long?)published["revision"] == store.Revision
                                      && (long?)published["nextEcologyAt"] is long next) {
                    var mine = store.MaterializeAt(next - 1_000, null);
                    if ((long?)mine?["revision"] == (long?)published["revision"]) {
                        checkedPublished = true;
                        // Each hex of the rebuilt copy is looked up in the published world, and
                        // the first hex that differs after Discrete is recorded. A difference in
                        // hex count is checked only when every hex matched.
                        foreach (var (key, value) in mine["cells"] as JObject ?? new JObject()) {
                            if (!SameJson(Discrete(WorldCells.Hex(published, key)), Discrete(value))) {
                                publishedDifference = "hex " + key;
                                break;
                            }
                        }
                        if (publishedDifference == null
                            && WorldCells.Count(published) != (mine["cells"] as JObject)?.Count) {
                            publishedDifference = "hex count";
                        }
                    }
                }
                if (!checkedPublished) {
                    yield return null;
                }
            }
            Check(checkedPublished && publishedDifference == null,
                !checkedPublished
                    ? "the published world could not be compared: the session's world never matched the store's revision"
                    : $"the published world has every hex, stage, seed count and drop time " +
                      $"({store.Counters.ChangedHexes} hexes changed over {store.Counters.Worlds} worlds, " +
                      $"{store.Counters.FullBuilds} full builds)" +
                      (publishedDifference == null ? "" : ": " + publishedDifference + " differs"));

            // Overwrite one hex's sync copy: the next reply's root changes, the check fails, and a
            // repair request brings the area back.
            var before = store.Counters;
            // Corrupts hex 7, then 108, 209 and 310 on later attempts. A new hex is used each time
            // a reply replaced the previous corruption before a root check could fail.
            var corrupted = store.CorruptForTest(7);
            for (var attempt = 0; attempt < 4
                                  && store.Counters.Mismatches == before.Mismatches; attempt++) {
                if (attempt > 0) {
                    Debug.Log($"SelfTest: a reply replaced the corrupted hex {corrupted} before a root check; corrupting another hex.");
                    corrupted = store.CorruptForTest(7 + attempt * 101);
                }
                // Each attempt first waits 3 s for a mismatch or for the corruption to be
                // replaced.
                var deltasBefore = store.Counters.Deltas;
                yield return WaitFor(() => store.Counters.Mismatches > before.Mismatches
                                           || !store.CorruptedForTest(corrupted), 3f);
                if (store.Counters.Mismatches > before.Mismatches) {
                    break;
                }
                if (store.CorruptedForTest(corrupted)) {
                    // No reply has shipped since; a planting's reply does, and would replace the
                    // corrupted copy rather than mismatch — force one and watch for the failure.
                    PlantOneTree();
                    yield return WaitFor(() => store.Counters.Mismatches > before.Mismatches
                                               || !store.CorruptedForTest(corrupted), 10f);
                    // If both still hold after the forced planting, replies are passing over the
                    // corruption without a root failure. The loop stops there, and the final check
                    // then fails.
                    if (store.Counters.Mismatches == before.Mismatches && store.CorruptedForTest(corrupted)) {
                        Debug.Log($"SelfTest: {store.Counters.Deltas - deltasBefore} replies applied with the corruption in place and no root check failed.");
                        break;
                    }
                }
            }
            // A repair counts only once the repair counter has risen and nothing is still pending,
            // within 15 s.
            yield return WaitFor(() => store.Counters.Repairs > before.Repairs && !store.NeedsRepair, 15f);
            var after = store.Counters;
            Check(after.Mismatches > before.Mismatches && after.Repairs > before.Repairs && !store.NeedsRepair,
                $"a corrupted hex ({corrupted}) fails the root check and is repaired ({after.RepairRequests - before.RepairRequests} repair requests; {after.ToJson().ToString(Formatting.None)})");
        }

        /// The first difference between the sync copy and an authoritative snapshot, hex by hex
        /// (by value, never text), then the goats, then every field but the local ones; null when
        /// they are equal.
        static string WorldDifference(JObject mine, JObject full) {
            var cells = full["cells"] as JObject ?? new JObject();
            var mineCells = WorldCells.ToJson(mine);
            foreach (var (key, value) in cells) {
                if (!SameJson(mineCells[key], value)) {
                    return $"hex {key}: synced {mineCells[key]?.ToString(Formatting.None)}, full {value?.ToString(Formatting.None)}";
                }
            }
            foreach (var (key, _) in mineCells) {
                if (cells[key] == null) {
                    return $"hex {key} is only in the synced world";
                }
            }
            if (!SameJson(mine["goats"], full["goats"])) {
                return "goats differ";
            }
            // Top-level fields are compared in both directions, and keys in LocalFields are
            // skipped on both sides.
            foreach (var (key, value) in full) {
                if (!LocalFields.Contains(key) && !SameJson(mine[key], value)) {
                    return "field " + key + " differs";
                }
            }
            foreach (var (key, _) in mine) {
                if (!LocalFields.Contains(key) && full[key] == null) {
                    return "field " + key + " is only in the synced world";
                }
            }
            return null;
        }

        /// A hex's discrete state, for comparing two materializations of the same world: at any
        /// instant a tree's or ground cover's growth age and seed progress are mid-tick in one
        /// build and mid-flight in the other, and exact JSON equality reports that fractional
        /// state as a difference though at the game's grain nothing differs.
        static JToken Discrete(JToken cell) {
            // Works on a deep clone, so the caller's token is never modified. A null cell or a
            // non-object cell is returned as it is.
            var copy = cell?.DeepClone();
            if (copy is not JObject c) {
                return copy;
            }
            // Only growthAge and seedProgress are removed, from each tree in the trees array and
            // from each ground cover patch. Every other field is still compared exactly. Ground
            // cover is stripped only when the cell has a plants object.
            if (c["plants"] is JObject plants) {
                if (plants["trees"] is JArray trees) {
                    foreach (var tree in trees.OfType<JObject>()) {
                        tree.Remove("growthAge");
                        tree.Remove("seedProgress");
                    }
                }
                foreach (var patch in GroundCoverSlots.GroundCovers(c)) {
                    patch.Remove("growthAge");
                    patch.Remove("seedProgress");
                }
            }
            return copy;
        }
    }
}
