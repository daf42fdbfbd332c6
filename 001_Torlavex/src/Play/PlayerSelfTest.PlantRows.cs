/*
 * Helpers for the player self-test's coroutines: turning plant names into list rows and ids,
 * comparing drawn and stored plant positions, and driving clicks, double-clicks, Shift-held clicks
 * and arrow nudges. The wait classes hold a count sampled before a step (problems shown,
 * log-folder openings, shots), so their conditions turn true only on something new. GoatWatch
 * follows one goat by id, and a coroutine running every frame records when its vanishing copy
 * appears and measures it once. The shortcut helper checks three things together: the shortcut
 * context is the expected one, no two bindings clash, and each verb button's key label matches the
 * map's hint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        sealed partial class PlantRowScope
        {
            public PlayerSelfTest test;
            public SiteController controller;
            public Torlavex.UI.Hud hud;
            public Torlavex.World.SiteData.Cell a;
            public string nextTree;
            // The next tree's confirmed position before the move, and the plant rows shown now.
            public string nextStood;
            List<(string Key, string Text, bool Selected)> rows => hud.PlantRowsShown.ToList();

            /// <summary>
            /// Pairs each row with its index and keeps rows whose label starts with the catalog
            /// name plus " - ". It returns the index of the nth match, or -1 when there are not
            /// enough matches. For example, with matches at 2 and 5, nth 1 gives 5 and nth 2 gives
            /// -1.
            /// </summary>
            internal int RowOf(string species, int nth = 0)
            {
                return rows.Select((row, i) => (row: row, i: i))
                    .Where(t => t.row.Item2.StartsWith(controller.Catalog.Name(species) + " - "))
                    .Select(t => t.i)
                    .Skip(nth).DefaultIfEmpty(-1).First();
            }

            internal string IdAt(int slot)
            {
                // ElementAt throws when slot is past the rows shown, so slots must come from the
                // current list.
                return hud.PlantRowsShown.ElementAt(slot).Item1;
            }

            internal string Selected()
            {
                // Sorting makes the string independent of selection order, so it can be compared
                // directly with IdsAt.
                return string.Join(",", controller.PlantSelection.OrderBy(k => k));
            }

            internal string IdsAt(int[] slots)
            {
                // Sorted like Selected, so slots {3,1} give the same string as a selection holding
                // those two ids in either order.
                return string.Join(",", slots.Select(IdAt).OrderBy(k => k));
            }

            internal Vector2 Drawn(string id)
            {
                // NaN on both axes marks a plant with no drawn extent; NaN equals nothing, so a
                // position comparison fails rather than passing on zero.
                if (!controller.View.PlantExtent(id, null, out Vector3 c, out _, out _)) return new Vector2(float.NaN, float.NaN);
                // The drawn centre is converted back to site coordinates and then made relative to
                // a's x and z.
                var (x, z) = SiteFrame.FromUnity(c);
                return new Vector2(x - a.x, z - a.z);
            }

            internal Vector2 Stored(string id)
            {
                // First throws when no stored entry has this id; a missing position or axis reads
                // as 0.
                JToken p = SiteRules.Residents(WorldCells.Hex(controller.World, a.index)).First(t => (string)t["id"] == id)["position"];
                return new Vector2((float?)p?["x"] ?? 0f, (float?)p?["z"] ?? 0f);
            }

            internal bool Settled()
            {
                // True only when nothing is pending and the confirmed position for nextTree no
                // longer equals nextStood.
                return controller.Session.Pending.Count == 0 && test.ConfirmedPosition(a, nextTree) != nextStood;
            }

            internal IEnumerator Move(SiteData.Cell cell, bool shift = false)
            {
                // Wait out the hover wait and its reprojection, so the hex under the cursor IS the one we asked for.
                yield return new WaitForSecondsRealtime(0.45f);
                // With shift, the same click runs inside WithKey so Left Shift is held for its
                // whole duration.
                if (shift)
                    yield return test.WithKey(Key.LeftShift, test.Click(test.ScreenOf(cell)));
                else
                    yield return test.Click(test.ScreenOf(cell));
            }

            internal IEnumerator DoubleClickCell(SiteData.Cell cell, bool shift = false)
            {
                if (shift)
                    yield return test.WithKey(Key.LeftShift, test.DoubleClick(test.ScreenOf(cell)));
                else
                    yield return test.DoubleClick(test.ScreenOf(cell));
                // Three frames let the double-click take effect before the caller inspects the
                // result.
                yield return Frames(3);
            }

            /// Press the first arrow whose neighbour is within reach; one press is one nudge.
            internal IEnumerator Nudge(string what)
            {
                (int dq, int dr, Key k)[] three = { (1, 0, Key.RightArrow), (-1, 0, Key.LeftArrow), (0 , 1, Key.UpArrow), (0, -1, Key.DownArrow) };
                // Tries right, left, up, down in that order; the first direction with reach over
                // 0.1 gets exactly one press, then the coroutine ends, so one call is at most one
                // nudge.
                foreach (var (dq, dr, k) in three)
                    if (controller.NudgeReach(dq, dr) > 0.1f) { yield return test.Press(k); yield return Frames(2); yield break; }
                // Reached only when no direction has reach, and records a failed check.
                test.Check(false, $"move: an arrow key can nudge {what}");
            }

            /// A plant-list click on the row itself. `shift` holds the modifier while clicking.
            internal IEnumerator Row(int slot, bool shift = false)
            {
                var element = hud.PlantRowElement(slot);
                // A missing row records a failure and stops without clicking anything.
                if (element == null) { test.Check(false, $"row {slot} shows"); yield break; }
                // Windowed runs click through the pointer at the row's panel centre; otherwise the
                // click is sent straight to the element, with Shift faked through a queued
                // keyboard state.
                if (!Application.isBatchMode)
                {
                    if (shift) yield return test.WithKey(Key.LeftShift, test.Click(test.PanelCenter(element)));
                    else yield return test.Click(test.PanelCenter(element));
                }
                else
                {
                    // Shift is queued before the null yield so the input system has processed it
                    // by the time the click is sent.
                    if (shift) InputSystem.QueueStateEvent(test.keyboard, new KeyboardState(Key.LeftShift));
                    yield return null;
                    // A null result means the click reached nothing; WhyNot supplies the reason
                    // for the failure message.
                    if (InterfaceClick.Click(element, shift ? EventModifiers.Shift : EventModifiers.None, 1) == null)
                        test.Check(false, $"a click reaches row {slot} ({InterfaceClick.WhyNot(element)})");
                    yield return null;
                    // release the modifier again before the next input
                    if (shift) InputSystem.QueueStateEvent(test.keyboard, default(KeyboardState));
                    // Two frames let the row click and the Shift release settle before the next
                    // input.
                    yield return Frames(2);
                }
            }
        }

        /// <summary>
        /// shown is the number of problems already displayed before the flight step, so the problem
        /// checks fire only for a later problem that carries a title.
        /// </summary>
        sealed class FlightWait
        {
            public PlayerSelfTest owner;
            public GameDirector director;
            public int shown;

            internal Hud Interface() { return owner.bootstrap.Interface; }

            internal bool Landed() { return owner.Landed(director, "pacific-flight"); }

            internal bool DevButtonShown() { return owner.DevButtonShown(); }

            internal bool OnPlanet() { return director.Current == GameDirector.Mode.Globe && !director.Traveling && !director.Cover.Active; }

            internal bool ProblemShown()
            {
                // A missing Hud counts as zero problems, so the wait keeps going instead of
                // throwing.
                if ((Interface()?.ProblemsShown ?? 0) > shown) return Interface()?.ProblemTitle != null;
                return false;
            }

            internal bool Synced()
            {
                WorldSession session = owner.bootstrap.Session;
                // Synced needs a session that exists and is connected, and no changes still
                // pending.
                return session != null && session.Connected && session.Pending.Count == 0;
            }

            internal bool OnPlanetAgain() { return director.Current == GameDirector.Mode.Globe && !director.Traveling && !director.Cover.Active; }

            internal bool ProblemShownAgain()
            {
                if ((Interface()?.ProblemsShown ?? 0) > shown) return Interface()?.ProblemTitle != null;
                return false;
            }

            /// <summary>
            /// Same planet conditions as OnPlanet, plus no loading step still in progress.
            /// </summary>
            internal bool Settled() { return director.Current == GameDirector.Mode.Globe && !director.Traveling && !director.Cover.Active && LoadingStatus.Step == null; }

            internal bool LandedOrProblem()
            {
                // Landing wins; otherwise a new titled problem also ends the wait, so the caller
                // can tell failure from success afterwards.
                if (!owner.Landed(director, "pacific-flight"))
                {
                    if ((Interface()?.ProblemsShown ?? 0) > shown) return Interface()?.ProblemTitle != null;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Polls for a problem newer than the count in shown, as FlightWait does.
        /// </summary>
        sealed class ProblemWait
        {
            public PlayerSelfTest owner;
            public int shown;

            internal Hud Interface() { return owner.bootstrap.Interface; }

            internal bool ProblemShown()
            {
                if ((Interface()?.ProblemsShown ?? 0) > shown) return Interface()?.ProblemTitle != null;
                return false;
            }
        }

        sealed class LogWait
        {
            public int opened;

            /// <summary>
            /// opened is the count sampled beforehand, so this turns true once the log folder has
            /// been opened again.
            /// </summary>
            internal bool LogFolderOpened() { return LogFolder.Opened > opened; }
        }

        /// <summary>
        /// Tracks one goat, id, from selection through its vanishing copy; WatchVanish fills
        /// ghostSeen, ghostInWorld, start and atPoint for the caller to check.
        /// </summary>
        sealed class GoatWatch
        {
            public WorldView view;
            public Camera unityCamera;
            public (string id, GameObject body, JObject node) target;
            public PlayerSelfTest owner;
            public Vector3 point;
            public string id;
            public Vector3 eye;
            public bool ghostSeen;
            public float start;
            public bool ghostInWorld;
            public (float size, float away, float scale, bool hits)? atPoint;
            public int shotsBefore;

            internal bool AnyGoatAlive()
            {
                // A goat counts as alive when its node has no deathAt and it has a body that is
                // active in the hierarchy.
                return view.Goats.Any(g => g.State?["deathAt"] == null && g.Root != null && g.Root.activeInHierarchy);
            }

            internal Vector3 TargetOnScreen()
            {
                // Aims half the body's height above its transform along its up axis; a y scale of
                // 2 aims 1 unit up.
                return unityCamera.WorldToScreenPoint(target.body.transform.position + target.body.transform.up * 0.5f * target.body.transform.localScale.y);
            }

            internal bool PointerFindsTarget()
            {
                // The assignment keeps the screen point that was tested, so a later click can use
                // that same point.
                return owner.bootstrap.Controller.AnimalAt(point = TargetOnScreen()) == id;
            }

            internal bool TargetSelected()
            {
                return owner.bootstrap.Controller.SelectedAnimal == id;
            }

            internal float FromEye(Vector3 p)
            {
                // Horizontal distance only; height differences are ignored.
                return new Vector2(p.x - eye.x, p.z - eye.z).magnitude;
            }

            internal IEnumerator WatchVanish()
            {
                // Loops without end, so the caller must stop this coroutine.
                while (true)
                {
                    (string id, GameObject body, float size, float extent) gone = view.VanishingGoats.FirstOrDefault(g => g.id == id);
                    if (gone.body == null)
                    {
                        GameObject live = view.Goats.FirstOrDefault(g => g.Id == id).Root;
                        // Until the ghost is seen, start follows the live goat's distance from
                        // eye; after that it stays frozen.
                        if (!ghostSeen && live != null) start = FromEye(live.transform.position);
                    }
                    else
                    {
                        // Both flags are OR-ed, so one frame is enough to set them and they never
                        // clear.
                        ghostSeen |= gone.body.activeInHierarchy;
                        ghostInWorld |= view.Goats.Any(g => g.Id == id);
                        // Measures once, on the first frame the extent reaches 0.6: a ray through
                        // a point CloseLookDown above the ghost records extent, distance from eye,
                        // size and whether PickGoat finds the target.
                        if (!atPoint.HasValue && gone.extent >= 0.6f)
                        {
                            var look = unityCamera.ScreenPointToRay(unityCamera.WorldToScreenPoint(gone.body.transform.position + Vector3.up * PlayerSelfTest.CloseLookDown));
                            atPoint = (gone.extent, FromEye(gone.body.transform.position), gone.size, view.PickGoat(look, float.MaxValue) == id);
                        }
                    }
                    yield return null;
                }
            }

            internal bool Shot() { return RealisticShoo.Shots > shotsBefore; }

            internal bool TargetGone()
            {
                // True only when the confirmed world has a goats array with no entry for id; a
                // missing array keeps the wait going.
                return owner.bootstrap.Controller.ConfirmedWorld?["goats"] is JArray all && all.All(NotTarget);
            }

            internal bool NotTarget(JToken g) { return (string)g["id"] != id; }

            internal bool NotTargetEntry(JToken g) { return (string)g["id"] != id; }

            internal bool TargetGhostShows((string id, GameObject body, float size, float extent) g) { return g.id == id && g.body != null && g.body.activeInHierarchy; }

            internal bool IsTargetGoat((string id, GameObject body, JObject node) g) { return g.id == id; }

            internal bool MeasuredOrGone()
            {
                // Ends the wait once a measurement exists or no vanishing copy of the target
                // remains.
                return atPoint.HasValue || !view.VanishingGoats.Any(IsTargetGhost);
            }

            internal bool IsTargetGhost((string id, GameObject body, float size, float extent) g) { return g.id == id; }

            internal bool GhostGone()
            {
                return !view.VanishingGoats.Any(IsTargetVanishing);
            }

            internal bool IsTargetVanishing((string id, GameObject body, float size, float extent) g) { return g.id == id; }

            internal bool IsVanishingTarget((string id, GameObject body, float size, float extent) g) { return g.id == id; }
        }

        sealed partial class ShortcutScope
        {
            public SiteController controller;
            public List<SiteData.Cell> hexes;
            public PlayerSelfTest test;
            public Hud hud;
            public ShortcutMap map;
            public Button cancel;
            public Button yes;
            public Button everything;
            public Button deselect;

            /// <summary>
            /// An unknown species gives null, and null is not false, so it is excluded along with
            /// ground cover.
            /// </summary>
            internal bool IsNotGroundCover(string s) { return controller.Catalog.Get(s)?.isGroundCover == false; }

            internal bool AllPlanted()
            {
                // Every hex needs at least one resident and the session must have nothing pending.
                return controller.Session.Pending.Count == 0 && hexes.All(HasResidents);
            }

            internal bool HasResidents(SiteData.Cell h) { return SiteRules.Residents(WorldCells.Hex(test.World, h.index)).Count > 0; }

            internal bool RazeAll() { return controller.RazeFilter == "all"; }

            internal void CheckShortcuts(ShortcutContext expected, string how)
            {
                // Refreshing first makes the verb labels read below match the current context.
                hud.ForceRefresh();
                ShortcutContext now = controller.ShortcutContextNow;
                List<(ShortcutBinding a, ShortcutBinding b)> clashes = map.Conflicts(now, true);
                // For each listed verb that has a button, the verb-key label is compared with the
                // map's hint; a missing label or hint counts as empty, so a button with no label
                // passes only when the map has no hint.
                List<string> seen = new[] { Verb.Collect, Verb.Fertilize, Verb.Fence, Verb.Raze, Verb.Shoo, Verb.Move, Verb.Follow, Verb.Delete, Verb.Brush }
                    .Select(v => (v, again: (hud.VerbButton(v)?.Q<Label>("verb-key"))?.text ?? "", hint: controller.ShortcutHint(SiteController.VerbShortcutId(v)) ?? ""))
                    .Where(t => hud.VerbButton(t.v) != null && t.again != t.hint)
                    .Select(t => $"{t.v} shows \"{t.again}\", the map \"{t.hint}\"")
                    .ToList();
                // All three conditions go into a single check, and the message lists every clash
                // and every label mismatch.
                test.Check(now == expected && clashes.Count == 0 && seen.Count == 0,
                    $"{how}: the keys go to {now}, no key has two owners ({string.Join("; ", clashes.Select(c => $"{c.a} and {c.b}"))}), and the hints are the map's ({string.Join("; ", seen)})");
            }

            internal (Verb v, string, string) VerbKeys(Verb v)
            {
                // Builds the same label-and-hint pair as CheckShortcuts, but passes -1 to
                // VerbShortcutId and reads the label through KeyMarkLabel.
                return (v, ((TextElement)KeyMarkLabel(hud.VerbButton(v), "verb-key"))?.text ?? "", controller.ShortcutHint(SiteController.VerbShortcutId(v, -1)) ?? "");
            }

            internal bool KeyDiffers((Verb v, string, string hint) t)
            {
                // A verb with no button never counts as differing.
                return hud.VerbButton(t.v) != null && t.Item2 != t.hint;
            }
        }
    }
}
