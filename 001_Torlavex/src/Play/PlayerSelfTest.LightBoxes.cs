/*
 * Drives the decorative-lights self-test through small helper objects whose methods act as
 * predicates and coroutines. Match objects hold a name, box number or item key and compare it with
 * UI Toolkit element names or with JSON items read from the world state. Scope objects carry
 * shared state such as the element-name prefix, the touch flag and the controller. Their
 * coroutines open the lights page, force an interface refresh, look up the target element and then
 * act on it by touch or by mouse. Key helpers queue keyboard state through the Input System and
 * wait for the session's pending edits to drain before a check is made.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class ClipScope
        {
            public SuiteScope scope;
            public int clipFrame;
            public string clipPrefix;

            // Every screenshot this test takes is named with the test and the frame,
            // so a reader can tell which clip a picture came from.
            const string Clip = "lights-clip-{0:000}";

            /// <summary>
            /// Saves one numbered screenshot on each pass until the real-time span runs out, so
            /// Time.timeScale does not affect it. clipFrame is advanced on every save and never
            /// reset here, so a second call continues the numbering where the first stopped. With
            /// zero or negative seconds the loop never runs and nothing is saved.
            /// </summary>
            internal IEnumerator ClipWindow(float seconds)
            {
                var end = Time.realtimeSinceStartup + seconds;
                while (Time.realtimeSinceStartup < end)
                {
                    yield return scope.owner.SaveWindow(string.Format(Clip, clipFrame++));
                    yield return Frames(1);
                }
            }

            /// <summary>
            /// The element searched for is clipPrefix + "-" + name, so prefix "p" and name "all"
            /// look for "p-all". The refresh runs before the lookup so the search sees the page as
            /// it was just redrawn.
            /// </summary>
            internal IEnumerator TapLight(string name)
            {
                var match = new LightNameMatch { scope = this, name = name };
                yield return scope.owner.OpenDecorLights();
                scope.owner.bootstrap.Interface.ForceRefresh();
                yield return Frames(2);

                var element = scope.owner.InterfaceElement(match.Matches);
                scope.owner.Check(element != null, match.name + " is there");
                // A missing element has already been recorded as a failed check, so the coroutine
                // stops here rather than tapping or clicking a null element.
                if (element == null) yield break;
                // The touch path taps the element, and the mouse path sends a single click with
                // count 1.
                if (scope.touch) yield return scope.owner.TapInterface(element, match.name, false, false, null, null);
                else yield return scope.owner.ClickInterface(element, null, 1);
            }
        }

        private sealed class ItemKindMatch
        {
            public string id;

            /// <summary>
            /// A missing "item" field reads as null, and null matches only when id is also null.
            /// </summary>
            internal bool Matches(JObject i)
            {
                return (string)i["item"] == id;
            }
        }

        private sealed class LightNameMatch
        {
            public string name;
            public ClipScope scope;

            internal bool Matches(VisualElement e)
            {
                return e.name == scope.clipPrefix + "-" + name;
            }
        }

        private sealed class LightBoxMatch
        {
            public int box;
            public ClipScope scope;

            internal bool Matches(VisualElement e)
            {
                // Box numbers are 0-based in element names, so prefix "p" and box 4 give
                // "p-light-box-4".
                return e.name == string.Format("{0}-light-box-{1}", scope.clipPrefix, box);
            }
        }

        /// <summary>
        /// Each Keep method stores a texture in one of three slots, which lets a caller pass a
        /// method wherever a Texture2D receiver is wanted. A later call overwrites the earlier
        /// texture in that slot.
        /// </summary>
        private sealed class NoonShots
        {
            public Texture2D offAtNoon;
            public Texture2D offAgain;
            public Texture2D onAtNoon;

            internal void KeepOffAtNoon(Texture2D t)
            {
                offAtNoon = t;
            }

            internal void KeepOffAgain(Texture2D t)
            {
                offAgain = t;
            }

            internal void KeepOnAtNoon(Texture2D t)
            {
                onAtNoon = t;
            }
        }

        private sealed class SpotItemMatch
        {
            public System.ValueTuple<string, string, long> spotItem;

            /// <summary>
            /// Only Item3 of the tuple is compared, against the item's "n" field, and the two
            /// string parts play no role. Unlike the long? cast in ItemNumbered, this cast does not
            /// turn a missing "n" into a plain non-match.
            /// </summary>
            internal bool Matches(JObject i)
            {
                return (long)i["n"] == spotItem.Item3;
            }
        }

        private sealed class LightBoxScope
        {
            public string prefix;
            public int only;
            public int filled;
            public Torlavex.World.SiteData.Cell spare;
            public SuiteScope scope;

            internal bool IsFirstBox(VisualElement e)
            {
                return e.name == prefix + "-light-box-0";
            }

            internal int CountAt(int i)
            {
                // Indices below 3 use only and the rest use filled, so CountAt(2) returns only and
                // CountAt(3) returns filled. Negative indices also return only.
                return i < 3 ? only : filled;
            }

            internal bool IsAll(VisualElement e)
            {
                return e.name == prefix + "-light-all";
            }

            internal bool IsWords(VisualElement e)
            {
                return e.name == prefix + "-light-words";
            }

            internal bool IsTest(VisualElement e)
            {
                return e.name == prefix + "-light-test";
            }

            internal List<int> CursorBoxes()
            {
                // Checks box indices 0 through 11 and keeps those whose element carries the
                // decor-light-cursor class. A box with no element counts as having no cursor
                // because of the ?. and ?? false in HasCursor.
                return Enumerable.Range(0, 12).Where(HasCursor).ToList();
            }

            internal bool HasCursor(int i)
            {
                return scope.owner.InterfaceElement(e => e.name == string.Format("{0}-light-box-{1}", prefix, i))?.ClassListContains("decor-light-cursor") ?? false;
            }

            internal JObject LastSpotlight()
            {
                // Returns null when the spare cell has no hex, no decor, or an items value that is
                // not an array. Otherwise it returns the last solar-spotlight item, which means
                // the one added most recently in list order.
                var items = Torlavex.Net.WorldCells.Hex(scope.controller.World, spare.index)?["decor"]?["items"] as JArray;
                if (items == null) return null;
                return items.OfType<JObject>().LastOrDefault(i => (string)i["item"] == "solar-spotlight");
            }

            internal IEnumerator StepBoxDown(int box)
            {
                var match = new BoxMatch { scope = this, box = box };
                yield return scope.owner.OpenDecorLights();
                scope.owner.bootstrap.Interface.ForceRefresh();
                yield return Frames(3);
                // The panel is looked up even on the touch path, because its presence is checked
                // there too. The message adds 1 to the box number, so box 0 is reported as "box
                // 1".
                var panel = scope.owner.InterfaceElement(match.Matches);
                scope.owner.Check(panel != null, string.Format("box {0} is there", match.box + 1));
                if (panel == null) yield break;

                if (scope.touch)
                {
                    // Touch steps the box by calling the controller directly with -1, while the
                    // mouse path right-clicks the panel's centre.
                    scope.controller.StepDecorLightBox(match.box, -1);
                }
                else
                {
                    yield return scope.owner.RightClick(scope.owner.PanelCenter(panel));
                }
                yield return Frames(3);
            }

            internal IEnumerator HoldBox(int box)
            {
                var hold = new BoxHold { scope = this, box = box };
                yield return scope.owner.OpenDecorLights();
                scope.owner.bootstrap.Interface.ForceRefresh();
                yield return Frames(3);
                var panel = scope.owner.InterfaceElement(hold.Matches);
                scope.owner.Check(panel != null, string.Format("box {0} is there", hold.box + 1));
                if (panel == null) yield break;

                // The snapshot must be taken before any input is sent; if it were taken after the
                // hold, Changed would compare against an already edited world and could never
                // report a change.
                hold.before = scope.WorldJson();
                if (scope.touch)
                {
                    // HoldInterface is given Changed as its condition, so the hold can end once
                    // the world JSON differs from the snapshot.
                    yield return scope.owner.HoldInterface(panel, string.Format("box {0}", hold.box + 1), hold.Changed);
                }
                else
                {
                    // The pointer is moved to the panel centre first. Two clicks then follow, with
                    // counts 1 and 2, and both use whatever modifiers are held at that moment.
                    yield return scope.owner.MoveMouse(scope.owner.PanelCenter(panel));
                    InterfaceClick.Click(panel, scope.owner.HeldModifiers(), 1);
                    InterfaceClick.Click(panel, scope.owner.HeldModifiers(), 2);
                }
                yield return Frames(3);
                yield return new WaitForSecondsRealtime(0.35000002f);
            }
        }

        private sealed class NameMatch
        {
            public string name;

            internal bool Matches(VisualElement e)
            {
                return e.name == name;
            }
        }

        private sealed class BoxMatch
        {
            public int box;
            public LightBoxScope scope;

            internal bool Matches(VisualElement e)
            {
                return e.name == string.Format("{0}-light-box-{1}", scope.prefix, box);
            }
        }

        private sealed class BoxHold
        {
            public int box;
            public string before;
            public LightBoxScope scope;

            internal bool Matches(VisualElement e)
            {
                return e.name == string.Format("{0}-light-box-{1}", scope.prefix, box);
            }

            internal bool Changed()
            {
                // The whole serialized world is compared as a string, so a change anywhere in the
                // world counts, not only a change to this box.
                return scope.scope.WorldJson() != before;
            }
        }

        /// <summary>
        /// The lights suite's shared state: the test, the controller, whether it plays by touch,
        /// and reads of the world that its steps compare before and after an input.
        /// </summary>
        private sealed class SuiteScope
        {
            public PlayerSelfTest owner;
            public SiteController controller;
            public bool touch;

            /// <summary>The whole world serialized, so any edit anywhere shows as a different string.</summary>
            internal string WorldJson() => controller.World?.ToString(Newtonsoft.Json.Formatting.None);

            /// <summary>The decor item numbered at.Item2 in hex at.Item1, named by id, as its record reads now.</summary>
            internal string DescribeAt(System.ValueTuple<string, long> at, string id)
            {
                var item = (Torlavex.Net.WorldCells.Hex(controller.World, at.Item1)?["decor"]?["items"] as JArray)?
                    .OfType<JObject>().FirstOrDefault(i => (long?)i["n"] == at.Item2);
                return id + " at " + at.Item1 + "/" + at.Item2 + ": " + (item?.ToString(Newtonsoft.Json.Formatting.None) ?? "no record");
            }
        }

        private sealed class BoxIndexMatch
        {
            public int i;
            public LightBoxScope scope;

            internal bool Matches(VisualElement e)
            {
                return e.name == string.Format("{0}-light-box-{1}", scope.prefix, i);
            }
        }

        private sealed class SeveralScope
        {
            public List<string> severalIds;
            public int allOf;
            public System.ValueTuple<string, long> oldKey;
            public Vector3 oldFoot;
            public LightBoxScope scope;

            internal string DescribeSeveral(System.ValueTuple<string, long> at, int i)
            {
                // An index outside severalIds throws instead of returning a description.
                return scope.scope.DescribeAt(at, severalIds[i]);
            }

            internal bool IsAllOf(string c)
            {
                // Matches the exact bracketed count, so allOf 4 matches "[4]" but not "4" or "[4]
                // ".
                return c == string.Format("[{0}]", allOf);
            }

            internal JObject OldItem()
            {
                var items = Torlavex.Net.WorldCells.Hex(scope.scope.controller.World, oldKey.Item1)?["decor"]?["items"] as JArray;
                if (items == null) return null;
                // Looks in the cell named by Item1 for the first item whose "n" equals Item2. It
                // returns null when that cell's decor items are missing.
                return items.OfType<JObject>().FirstOrDefault(i => (long)i["n"] == oldKey.Item2);
            }

            internal bool NearOldFoot(System.ValueTuple<Vector3, Vector3> b)
            {
                // Only the first vector of the pair is compared with oldFoot, and the test is
                // strict: 0.5 away counts as near, 0.6 away does not.
                return Vector3.Distance(b.Item1, oldFoot) < 0.6f;
            }
        }

        private sealed class PageNameMatch
        {
            public string name;

            internal bool Matches(VisualElement e)
            {
                return e.name == name;
            }
        }

        private sealed class KeyScope
        {
            public SiteController controller;
            public PlayerSelfTest owner;
            public Torlavex.UI.Hud hud;
            public string[] hosts;
            public Torlavex.Live.WorldView view;

            internal IEnumerator PressKey(Key key)
            {
                // The key-down state and the empty all-keys-up state are queued in separate
                // frames, with one yield between them, so the press and the release never arrive
                // together.
                InputSystem.QueueStateEvent(owner.keyboard, new KeyboardState(key));
                yield return null;
                InputSystem.QueueStateEvent(owner.keyboard, default(KeyboardState));
                hud.ForceRefresh();
                yield return Frames(3);
            }

            internal IEnumerator PressKeyTimes(Key key, int times)
            {
                // A count of zero or less presses nothing.
                for (var i = 0; i < times; i++)
                {
                    yield return PressKey(key);
                }
            }

            internal JObject TreeOfSpecies(Torlavex.World.SiteData.Cell cell, string species)
            {
                // Returns the first "tree" entry in the cell's hex whose species matches, or null
                // when there is none.
                return SiteRules.Entries(Torlavex.Net.WorldCells.Hex(controller.World, cell.index))
                    .Where(e => e.Item1 == "tree" && (string)e.Item2["species"] == species)
                    .Select(e => e.Item2)
                    .FirstOrDefault();
            }

            internal JObject ItemNumbered(Torlavex.World.SiteData.Cell cell, long n)
            {
                // A missing items array is replaced by an empty one, and the long? cast lets items
                // without "n" simply fail to match, so this returns null instead of throwing.
                var items = Torlavex.Net.WorldCells.Hex(controller.World, cell.index)?["decor"]?["items"] as JArray ?? new JArray();
                return items.OfType<JObject>().FirstOrDefault(i => (long?)i["n"] == n);
            }

            internal string DecorStatus()
            {
                // Returns null when the element is missing or is not a Label.
                return (owner.InterfaceElementAny(e => e.name == "decor-status") as Label)?.text;
            }

            internal bool Frozen()
            {
                // Both Frozen and Thawed also require an empty pending queue, so a HUD state is
                // only accepted once every edit has been answered.
                return hud.GrowthFrozen && controller.Session.Pending.Count == 0;
            }

            internal bool Thawed()
            {
                return !hud.GrowthFrozen && controller.Session.Pending.Count == 0;
            }

            internal IEnumerator WaitForAuthority()
            {
                // Polls once per frame for up to 15 seconds of real time. On timeout it records a
                // failed check with the number still waiting, but it does not stop, and the final
                // frames are yielded in both cases.
                var stop = Time.realtimeSinceStartup + 15f;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < stop) yield return null;
                if (controller.Session.Pending.Count > 0)
                    owner.Check(false, string.Format("the authority answers each edit within 15 s ({0} waiting)", controller.Session.Pending.Count));
                yield return Frames(4);
            }
        }

        private sealed class HeightScope
        {
            public int h;
            public KeyScope scope;
        }

        private sealed partial class TreeScope
        {
            public string treeId;
            public Torlavex.World.SiteData.Cell cell;
            public long n;
            public int reachedLow;
            public int reachedTop;
            public string reachedWhy;
            public int yaw;
            public int floor;
            public Dictionary<string, float> drawn;
            public Vector3 foot;
            public Vector3 along;
            public Torlavex.Vegetation.BarkSurface bark;
            public int under;
            public HeightScope scope;

            internal bool OnTree(JObject i)
            {
                return (string)i["tree"] == treeId;
            }

            internal bool StillOnTree(JObject i)
            {
                return (string)i["tree"] == treeId;
            }

            internal bool UnderOnTree(JObject i)
            {
                // An item matches only when it is on this tree and its "up" value equals under, so
                // under 2 matches {"tree": treeId, "up": 2}. A missing "up" reads as null and
                // never matches.
                if ((string)i["tree"] == treeId)
                {
                    return (long?)i["up"] == under;
                }
                return false;
            }
        }
    }
}
