/*
 * Gives the self-test's run its polling predicates and input steps, so it can tell when the game
 * has reached a given state. Run's methods read a tree's fall phase from the dead-tree view, check
 * the world's decay rate against the status line, and press a button, then wait for the status
 * line to show a result. The small helper classes each hold the value one predicate needs (a cell,
 * a map id, a result text) next to the shared Run, so a method such as StatusWait.done can be
 * handed to WaitFor. Phases that pass quickly are latched into Run flags (koaTipped, played), so a
 * phase seen during polling still counts after it ends. WeatherStep switches a weather cell on,
 * and DogsStep checks the confirmed world's dogs against the HUD count, the list rows, dismissal
 * and where the camera is.
 */
using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.UI;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class Run
        {
            public PlayerSelfTest test;

            public SiteController controller;
            public Torlavex.UI.Hud hud;
            public Torlavex.Live.WorldView view;

            public bool played;

            public bool koaTipped;
            // The koa (its cell, species and map id), the area the run works near, and the cells already used.
            public (Cell, string, string) koa;
            public Cell area;
            public System.Collections.Generic.HashSet<string> taken = new System.Collections.Generic.HashSet<string>();

            // A free cell, and with neighbours, one whose neighbours are free too.
            internal bool freeSpot(Cell c, bool neighbours) => c != null && !taken.Contains(c.index)
                && (!neighbours || new FreeCell { cell = c, run = this }.isFree(c));
            internal bool mayDie(JObject plant) => FallenTrees.MappedCanDie(plant, JobSchedule.Status(controller.Catalog, (string)plant["species"]));
            // What the Dev panel's status line says now.
            internal string statusLine() => hud.DevResultText ?? "";
            // The plant record with this id in the cell's hex.
            internal JObject treeNode(Cell c, string id) => SiteRules.Entries(Torlavex.Net.WorldCells.Hex(controller.World, c.index)).FirstOrDefault(e => (string)e.Plant["id"] == id).Plant;
            internal IEnumerator settle() => Settle();

            /// <summary>
            /// Sets koaTipped once the tree with map id koa.Item3 is seen in the Hinge phase;
            /// nothing here clears it, so later polls still see the tip.
            /// </summary>
            internal void noteTipped()
            {
                var fall = view.DeadTrees.FallOf(koa.Item3);
                if (fall.HasValue && fall.Value.Item1 == DeadTreeView.Fall.Hinge)
                    koaTipped = true;
            }

            /// <summary>
            /// Calling noteTipped first means a Hinge phase on this very poll counts; an untracked
            /// tree gives a null phase, which matches neither Play nor Lay, so the result is
            /// false.
            /// </summary>
            internal bool koaDown()
            {
                noteTipped();
                if (koaTipped) return true;
                var fall = view.DeadTrees.FallOf(koa.Item3)?.Item1;
                return fall == DeadTreeView.Fall.Play || fall == DeadTreeView.Fall.Lay;
            }

            internal bool koaStill()
                => view.DeadTrees.FallOf(koa.Item3)?.Item1 == DeadTreeView.Fall.Still;

            internal bool freeForDrop(Cell c) => freeSpot(c, true);

            /// <summary>
            /// Squared distance over x and z with no square root, so it can only rank cells: a cell
            /// 3 along x and 4 along z from the area gives 25, not 5.
            /// </summary>
            internal float distanceFromArea(Cell c)
                => (c.x - area.x) * (c.x - area.x) + (c.z - area.z) * (c.z - area.z);

            /// <summary>
            /// The bool? cast reads a missing or null preExisting as null, so only an explicit true
            /// passes, and mayDie runs only for trees.
            /// </summary>
            internal bool preExistingThatMayDie((string, JObject) e)
                => e.Item1 == "tree" && (bool?)e.Item2["preExisting"] == true && mayDie(e.Item2);

            /// <summary>
            /// Both the world's rate and the status text must agree, so this passes only once the
            /// model and the display have both changed.
            /// </summary>
            internal bool decayIsOn()
                => FallenTrees.WorldDecayRate(controller.World) == 10L && statusLine().Contains("is on");

            internal JObject koaNode((Cell, string, string) t) => treeNode(t.Item1, t.Item3);

            internal bool decayIsOff()
                => FallenTrees.WorldDecayRate(controller.World) == 1L && statusLine().Contains("is off");

            /// <summary>
            /// The wait uses real time, so a changed time scale does not shorten the close look
            /// before settle.
            /// </summary>
            internal IEnumerator lookAt(Cell cell)
            {
                yield return test.Click(test.ScreenOf(cell));
                yield return new WaitForSecondsRealtime(CloseLookDown);
                yield return settle();
            }

            /// <summary>
            /// Checks in two stages. Two frames after the click, the status must differ from the
            /// text read before it and show "sent", "Waiting" or the result. It then waits up to 10
            /// seconds for the result itself, and the failure message quotes the Dev panel text.
            /// </summary>
            internal IEnumerator pressAndRead(Button button, string what, string result, Action watch = null)
            {
                var wait = new StatusWait { run = this, watch = watch, result = result };
                var before = statusLine();
                yield return test.PlayerClick(button, what);
                yield return Frames(2);
                var now = statusLine();
                test.Check(now != before && (now.Contains("sent") || now.Contains("Waiting")
                                             || now.Contains(result, StringComparison.OrdinalIgnoreCase)),
                    what + ": the status line answers at once (“" + now + "”)");
                // StatusWait.done runs watch on every poll, so a callback such as noteTipped can
                // latch a brief phase while the status is still pending.
                yield return WaitFor(wait.done, 10f);
                test.Check(statusLine().Contains(result, StringComparison.OrdinalIgnoreCase),
                    what + ": the status line says “" + result + "” (“" + statusLine() + "”; Dev panel: “" + hud.DevResultText + "”)");
                yield return settle();
            }
        }

        /// <summary>
        /// cell is the cell being placed; isFree tests candidate c. It rejects null, unplantable,
        /// excluded or pastured cells and any cell with infrastructure or canopy entries (a null
        /// list counts as empty). It also rejects c when its index is in run.taken or a neighbour's
        /// index is taken, except for the placed cell's own index.
        /// </summary>
        private sealed class FreeCell
        {
            public Cell cell;
            public Run run;

            internal bool isFree(Cell c)
                => c != null && SoilValue.BarePlantable(c) && !c.excluded && c.pasture == null
                   && (c.infrastructure == null || c.infrastructure.Count <= 0)
                   && (c.canopies == null || c.canopies.Count <= 0)
                   && !run.taken.Contains(c.index)
                   && c.neighbors.All(neighbourFree);

            internal bool neighbourFree(string n) => n == cell.index || !run.taken.Contains(n);
        }

        /// <summary>
        /// Same test as Run.preExistingThatMayDie, except canDie picks either the trees that may
        /// die or the ones that may not.
        /// </summary>
        private sealed class PreExistingTree
        {
            public bool canDie;
            public Run run;

            internal bool matches((string, JObject) e)
                => e.Item1 == "tree" && (bool?)e.Item2["preExisting"] == true && run.mayDie(e.Item2) == canDie;
        }

        private sealed class StatusWait
        {
            public Action watch;
            public string result;
            public Run run;

            internal bool done()
            {
                watch?.Invoke();
                return run.statusLine().Contains(result, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// notePlayed writes run.played, which every FallWatch on the same Run shares, so a Play
        /// phase seen by one watch satisfies playedOrStill on the others.
        /// </summary>
        private sealed class FallWatch
        {
            public string mapId;
            public Run run;

            internal void notePlayed()
            {
                var fall = run.view.DeadTrees.FallOf(mapId);
                if (fall.HasValue && fall.Value.Item1 == DeadTreeView.Fall.Play)
                    run.played = true;
            }

            internal bool playedOrStill()
            {
                notePlayed();
                if (run.played) return true;
                return run.view.DeadTrees.FallOf(mapId)?.Item1 == DeadTreeView.Fall.Still;
            }

            /// <summary>
            /// Fails only while the tree is in Play and the phase's second value is 1 or less; any
            /// other phase, or an untracked tree, passes.
            /// </summary>
            internal bool playedLongEnough()
            {
                var fall = run.view.DeadTrees.FallOf(mapId);
                if (fall.HasValue && fall.Value.Item1 == DeadTreeView.Fall.Play)
                    return fall.Value.Item2 > 1f;
                return true;
            }

            internal bool still() => run.view.DeadTrees.FallOf(mapId)?.Item1 == DeadTreeView.Fall.Still;
        }

        private sealed class WeatherStep
        {
            public Hud hud;
            public string prefix;
            public PlayerSelfTest test;

            internal string weatherLine() => hud.WeatherLineForTest;

            /// <summary>
            /// The cell is looked up by prefix, a hyphen and word. In touch mode, it is scrolled
            /// fully into view and three frames pass for layout before the tap. The "on" class is
            /// checked only after WeatherHoldSeconds of real time.
            /// </summary>
            internal IEnumerator turnOn(string word)
            {
                var cell = hud.WeatherCellForTest(prefix + "-" + word);
                test.Check(cell != null, "the " + word + " cell is there");
                if (cell == null) yield break;
                if (test.playTouch)
                {
                    var scroll = cell.GetFirstAncestorOfType<ScrollView>();
                    if (scroll != null)
                    {
                        ScrollFullyTo(scroll, cell);
                        yield return Frames(3);
                    }
                    yield return test.TapInterface(cell, word, false, true, null, null);
                }
                else
                {
                    yield return test.PlayerClick(cell, word);
                }
                yield return new WaitForSecondsRealtime(WeatherHoldSeconds);
                test.Check(cell.ClassListContains("on"), "the " + word + " cell shows it is in force");
                hud.ForceRefresh();
                yield return Frames(2);
            }
        }

        private sealed partial class DogsStep
        {
            public bool captures;
            public PlayerSelfTest test;
            public string layout;
            public SiteController controller;
            public Hud hud;
            public int cap;
            public string lani;
            public string koa;
            public VisualElement root;
            public float near;
            public AdoptedDogs dogsView;

            /// <summary>
            /// A missing world, a missing dogs key or a non-array value gives an empty array, and
            /// entries that are not objects are dropped.
            /// </summary>
            internal JObject[] dogs()
                => (controller.ConfirmedWorld?["dogs"] as JArray)?.OfType<JObject>().ToArray() ?? new JObject[0];

            internal bool dogsButtonShown() => hud.DogsButtonShownForTest;

            /// <summary>
            /// Two confirmed dogs with cap 3 give "2/3", which countShown and countUpdated compare
            /// exactly with the HUD text.
            /// </summary>
            internal string dogsCount() => string.Format("{0}/{1}", dogs().Length, cap);

            internal bool countShown() => hud.DogsCountForTest == dogsCount();

            /// <summary>
            /// Only active objects count; when none match, FirstOrDefault yields a default tuple
            /// whose null Item2 is returned.
            /// </summary>
            internal GameObject dogNode(string id)
            {
                var adopted = test.bootstrap.View?.AdoptedDogs;
                if (adopted == null) return null;
                return adopted.Dogs.FirstOrDefault(d => d.Item1 == id && d.Item2 != null && d.Item2.activeInHierarchy).Item2;
            }

            internal bool bothHere() => dogNode(lani) != null && dogNode(koa) != null;

            internal string rowName(string id)
                => root.Q<VisualElement>("dog-row-" + id)?.Q<Label>(null, "dog-list-name")?.text;

            /// <summary>
            /// Prefers the view's body centre, falls back to 0.45 above the dog's transform, and
            /// gives the zero vector when the dog is absent.
            /// </summary>
            internal Vector3 laniCentre()
            {
                var centre = test.bootstrap.View?.AdoptedDogs?.BodyCentre(lani);
                if (centre.HasValue) return centre.Value;
                var node = dogNode(lani);
                if (node == null) return Vector3.zero;
                return node.transform.position + Vector3.up * 0.45f;
            }

            internal Vector3 laniOnScreen()
            {
                if (Camera.main == null || dogNode(lani) == null) return new Vector3(-1f, -1f, -1f);
                return Camera.main.WorldToViewportPoint(laniCentre());
            }

            /// <summary>
            /// z above 0 keeps points behind the camera out, and the dog must lie in the middle 70%
            /// of the viewport. The (-1,-1,-1) sentinel therefore fails, as does (0.5, 0.9, 12)
            /// since 0.9 exceeds 0.85.
            /// </summary>
            internal bool laniInView()
            {
                var v = laniOnScreen();
                return v.z > 0f && v.x > 0.15f && v.x < 0.85f && v.y > 0.15f && v.y < 0.85f;
            }

            internal float laniDistance()
            {
                // Infinity makes laniNear false when there is no camera or dog.
                if (Camera.main == null || dogNode(lani) == null) return float.PositiveInfinity;
                return Vector3.Distance(Camera.main.transform.position, laniCentre());
            }

            internal bool laniNear() => laniDistance() < near;

            internal bool sawKoa(JObject d) => (string)d["id"] == koa;

            internal bool koaListed(JObject d) => (string)d["id"] == koa;

            /// <summary>
            /// Also true when no dogs are confirmed at all.
            /// </summary>
            internal bool othersWereLeft() => dogs().All(notKoa);

            internal bool notKoa(JObject d) => (string)d["id"] != koa;

            internal bool oneAway(JObject d) => (string)d["id"] != koa;

            /// <summary>
            /// The cast to a nullable tuple makes FirstOrDefault return null rather than a default
            /// tuple when koa is not leaving.
            /// </summary>
            internal (string, GameObject, float, float, int)? leavingKoa()
            {
                var leaving = dogsView;
                if (leaving == null) return null;
                return leaving.LeavingDogs.Where(d => d.Item1 == koa)
                    .Select(d => ((string, GameObject, float, float, int)?)d)
                    .FirstOrDefault();
            }

            internal bool isKoaLeaving((string, GameObject, float, float, int) d) => d.Item1 == koa;

            internal bool koaGoneOrLeaving() => leavingKoa().HasValue || dogNode(koa) == null;

            internal bool isLani(JObject d) => (string)d["id"] == lani;

            internal bool countUpdated() => hud.DogsCountForTest == dogsCount();

            /// <summary>
            /// Opens the list only if it is closed, waiting five frames for rows to build, then
            /// requires a Dismiss button with exactly that text before scrolling its row's
            /// ScrollView to it and pressing.
            /// </summary>
            internal IEnumerator dismissKoa()
            {
                if (!hud.DogListOpen)
                {
                    hud.OpenDogsEntry();
                    yield return Frames(5);
                }
                var dismiss = root.Q<Button>("dog-dismiss-" + koa);
                test.Check(dismiss != null && dismiss.text == "Dismiss", "Koa's row has Dismiss (\"" + dismiss?.text + "\")");
                if (dismiss == null) yield break;
                root.Q<VisualElement>("dog-row-" + koa)?.GetFirstAncestorOfType<ScrollView>()?.ScrollTo(dismiss);
                yield return Frames(3);
                yield return press(dismiss, "Dismiss on Koa's row", false);
            }

            internal IEnumerator pressDogs(string what)
            {
                var button = hud.DogsButtonForTest;
                if (test.playTouch)
                    yield return test.TapInterface(button, what, false, false, null, null);
                else
                    yield return test.ClickInterface(button, null, 1);
                yield return Frames(5);
            }

            /// <summary>
            /// In touch mode, changes is passed on to TapInterface; the mouse path always clicks
            /// once and ignores it. Both paths then wait five frames.
            /// </summary>
            internal IEnumerator press(Button button, string what, bool changes = false)
            {
                if (test.playTouch)
                    yield return test.TapInterface(button, what, changes, false, null, null);
                else
                    yield return test.ClickInterface(button, null, 1);
                yield return Frames(5);
            }
        }
    }
}
