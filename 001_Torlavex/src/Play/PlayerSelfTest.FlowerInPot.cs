/*
 * Waits on the server session, switches the decor tool, and checks that a flower placed in a
 * terracotta pot stands upright and sits rooted in the pot. Small helper classes each hold the
 * captured state of one test step (a pot, a target, a limit, a camera pose) and expose methods
 * that serve as LINQ predicates, selectors or callbacks. Placed items are read straight from the
 * world JSON as decor item objects matched by their "item" id and "n" number. Camera helpers
 * frame, restore or pin the view before screenshots, and the interface helpers press controls and
 * read the status line for touch and pointer layouts alike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Torlavex.Grass;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using static Torlavex.World.SiteData;
using UnityEngine.UIElements;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class DecorScene
        {
            public PlayerSelfTest test;

            public SiteController controller;
            public DecorView decor;

            // The ground, and the height a decoration stands at, at a site point.
            internal float GroundAt(float x, float z) => test.bootstrap.GroundY(x, z);
            internal float StandAt(float x, float z) => decor.StandY(x, z);
            // Puts the camera back on a saved pose: target, distance, pitch and yaw.
            internal void TakePose((Vector3, float, float, float, Vector3) pose) => test.AimAt(pose.Item1, pose.Item2, pose.Item3, pose.Item4);
            // A placed decoration's record in the shown world.
            internal JObject Record(SiteData.Cell cell, long n) => test.DecorOn(cell).FirstOrDefault(i => (long?)i["n"] == n);
            IEnumerator DecorMode(bool on)
            {
                if (controller.DecorMode == on) yield break;
                controller.SetDecorMode(on);
                yield return Frames(4);
            }

            // Waits until the authority has answered every pending edit, then lets its echo land.
            internal IEnumerator AwaitAuthority()
            {
                // The deadline uses real time, so it still runs out when the game's time scale is
                // slowed or paused.
                float pending = Time.realtimeSinceStartup + 15f;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < pending)
                    yield return null;
                // Reports a failure only after the wait, with the count still pending, and then
                // carries on so the rest of the test still runs.
                if (controller.Session.Pending.Count > 0) test.Check(false, $"the authority answers each edit within 15 s ({controller.Session.Pending.Count} waiting)");
                // Even when nothing is pending, these frames let the echoed edit reach the world
                // data and the view before the caller inspects them.
                yield return Frames(4);
            }

            internal IEnumerator SetMode(bool edit)
            {
                yield return DecorMode(true);
                // Already in the wanted tool: no key is pressed, so a Tab that toggles can't flip
                // it the wrong way.
                if (controller.DecorEditing == edit) yield break;
                yield return test.Press(Key.Tab);
                yield return Frames(4);
                // One Tab press is expected to switch tools; if it does not, this check records
                // the failure.
                test.Check(controller.DecorEditing == edit, "Tab takes the " + (edit ? "Edit" : "Place") + " tool");
            }
        }

        private sealed class RockSink
        {
            public RockTops rockNow;
            public DecorScene test;

            internal float Sunk(Vector2 p)
            {
                // Rock top minus the ground at the same point; a positive result means the rock
                // stands that far above it.
                return rockNow.At(p.x, p.y) - test.GroundAt(p.x, p.y);
            }
        }

        private sealed class RestLimit
        {
            public float limit;
            public DecorScene test;

            internal bool ClearOfRest(Vector2 p)
            {
                // Samples the point and four neighbours 0.05 away; every one must leave more than
                // 2 degrees of margin over the limit; a pot that finds no fit asks 0.
                return new[] { Vector2.zero, Vector2.left, Vector2.right, Vector2.up, Vector2.down }
                    .All(d => DecorRest.AskedDegrees(DecorLooks.LookOf("terracotta-pot"), p.x + d.x * 0.05f, p.y + d.y * 0.05f, test.decor.StandY) > limit + 2f);
            }

            internal bool Exceeds((float, Vector2) s)
            {
                return s.Item1 > limit;
            }
        }

        private sealed class PotTrack
        {
            public (Cell, long, float, float) pot;
            public DecorScene test;

            internal bool IsPot((string, long) s)
            {
                // Matches on both cell index and item number, because numbers are only compared
                // within one cell.
                return s.Item1 == pot.Item1.index && s.Item2 == pot.Item2;
            }

            internal bool FarFromPot(Vector2 p)
            {
                // True beyond 0.9 units from the pot's recorded position, measured in the site's x
                // and z.
                return (p - new Vector2(pot.Item3, pot.Item4)).magnitude > 0.9f;
            }

            internal float Drop(Vector2 p)
            {
                // Height difference of zku between the point and the pot, as an absolute value, so
                // both a rise and a drop count.
                return Mathf.Abs(test.StandAt(p.x, p.y) - test.StandAt(pot.Item3, pot.Item4));
            }

            internal JObject Follow((Cell, JObject) e)
            {
                // Keeps the pot's recorded position but takes the cell and number of the entry,
                // and returns the JSON unchanged so it can be used inside a Select.
                pot = (e.Item1, (long)e.Item2["n"], pot.Item3, pot.Item4);
                return e.Item2;
            }

            internal bool HostedByPot(JObject i)
            {
                // Reading "host" as a nullable long makes an item with no host fail the match
                // instead of throwing.
                return (long?)i["host"] == pot.Item2;
            }
        }

        private sealed class FlowerCheck
        {
            public (Cell, long, float, float)? flower;
            public Vector2 target;
            public PotTrack track;

            internal void CheckRest(string when)
            {
                // A missing flower record and a flower with no drawn root both end as the same
                // single failure, and no further checks run.
                if (!(flower is { } at) || !(track.test.decor.RootOf(at.Item1.index, at.Item2) is { } root))
                {
                    track.test.test.Check(false, when + ": the flower is drawn");
                    return;
                }
                JObject placed = track.test.Record(at.Item1, at.Item2);
                // Lean is measured against world up, not against the pot, so a tilted pot doesn't
                // excuse a tilted flower.
                float lean = Vector3.Angle(root.up, Vector3.up);
                Transform potRoot = track.test.decor.RootOf(track.pot.Item1.index, track.pot.Item2);
                if (potRoot == null)
                {
                    track.test.test.Check(false, when + ": the pot is drawn");
                    return;
                }
                float tilt = Vector3.Angle(potRoot.up, Vector3.up);
                // The flower's root position is brought into the pot's local frame, so x and z are
                // its offset from the pot's axis and y its height along that axis whatever the
                // pot's tilt.
                Vector3 foot = potRoot.InverseTransformPoint(root.position);
                Debug.Log($"SelfTest: rest: {when}: the flower leans {lean:0.0}° in a pot that tilts {tilt:0.0}°; its foot is {new Vector2(foot.x, foot.z).magnitude * ShotPanSpeed:0.0} cm off the pot's axis, {foot.y * ShotPanSpeed:0.0} cm up it.");
                track.test.test.Check((long?)placed?["host"] == track.pot.Item2, $"{when}: the pot carries the flower ({placed?.ToString(Formatting.None)})");
                track.test.test.Check(lean < 0.5f, $"{when}: the flower stands upright ({lean:0.0}°)");
                // Rooted means within 0.05 of the axis and more than 0.1 up it; the log above
                // prints the same values scaled by ShotPanSpeed.
                track.test.test.Check(new Vector2(foot.x, foot.z).magnitude < 0.05f && foot.y > 0.1f, $"{when}: the flower is rooted in the pot's soil ({foot})");
            }

            internal bool PotNearTarget((Cell, JObject) e)
            {
                // Item x and z are stored as integers relative to the cell, so dividing by
                // ShotPanSpeed and adding the cell's position gives site coordinates to compare
                // with the target within SwayCalmLevel.
                if ((string)e.Item2["item"] == "terracotta-pot" && e.Item2["x"] != null)
                    return (new Vector2(e.Item1.x + (long)e.Item2["x"] / ShotPanSpeed, e.Item1.z + (long)e.Item2["z"] / ShotPanSpeed) - target).magnitude < SwayCalmLevel;
                return false;
            }
        }

        private sealed class TiltSample
        {
            public List<float> asked;
            public float limit;

            internal float PercentOver(float degrees)
            {
                // An empty sample returns 0 instead of dividing by zero; otherwise it gives the
                // count above the threshold over the total, scaled by ShotPanSpeed.
                if (asked.Count != 0)
                    return ShotPanSpeed * asked.Count(a => a > degrees) / asked.Count;
                return 0f;
            }

            internal float Quantile(float share)
            {
                // Index is count times share, clamped to the last entry: with 10 samples a share
                // of 0.9 picks index 9, and a share of 1 gives 10, clamped to 9.
                if (asked.Count != 0)
                    return asked[Mathf.Min(asked.Count - 1, (int)(asked.Count * share))];
                return 0f;
            }

            internal bool Exceeds(float a)
            {
                return a > limit;
            }
        }

        private sealed class RestItem
        {
            public string id;

            /// <summary>
            /// Same match by "item" id as the other small matcher classes; each one captures the id
            /// for a LINQ filter.
            /// </summary>
            internal bool Matches(JObject i)
            {
                return (string)i["item"] == id;
            }
        }

        private sealed class CameraAims
        {
            /// <summary>
            /// The saved pose is handed back through TakePose, so Restore returns the camera to exactly
            /// where it was captured.
            /// </summary>
            public (Vector3, float, float, float, Vector3) pose;
            public Vector3 focus;
            public float heading;
            public (Vector3, float, float, float, Vector3)? operatorView;
            public DecorScene test;

            internal void Restore()
            {
                test.TakePose(pose);
            }

            internal void AimClose()
            {
                test.test.AimAt(focus, 3f, GrassStreakRows, heading);
            }

            internal void AimAsOperator()
            {
                // Uses the fourth element of the operator's recorded view as heading when one was
                // recorded, else the stored heading.
                test.test.AimAt(focus, 3f, FallFrameMedianLimit, operatorView.HasValue ? operatorView.GetValueOrDefault().Item4 : heading);
            }
        }

        private sealed class BowlDistance
        {
            public Vector2[] theirs;
            public int bowl;

            internal float DistanceToBowl(Vector2 p)
            {
                return (p - theirs[bowl]).magnitude;
            }
        }

        private sealed class LanaiDistance
        {
            public Vector2 lanai;

            internal float DistanceToLanai(Vector2 p)
            {
                return (p - lanai).magnitude;
            }
        }

        private sealed class EyePin
        {
            public Vector3? stand;
            public Transform eye;

            internal void PinEye(ScriptableRenderContext context, Camera rendered)
            {
                // Runs only for the watched camera and only while a stand point is set,
                // overwriting its position just before it renders so other camera movement can't
                // shift the shot.
                if (stand is { } at && rendered.transform == eye)
                    eye.position = at;
            }
        }

        private sealed class GrassScene
        {
            public DecorView decor;
            public Cell home;
            public GrassRenderer grass;
            public PlayerSelfTest owner;

            internal float StandY(float x, float z)
            {
                return decor.StandY(x, z);
            }

            internal float Slope(float x, float z)
            {
                // Central differences one unit wide give the height gradient, and its arctangent
                // in degrees is the slope: a rise of 0.2 across x and none across z gives about
                // 11.3°.
                return Mathf.Atan(new Vector2(StandY(x + 0.5f, z) - StandY(x - 0.5f, z), StandY(x, z + 0.5f) - StandY(x, z - 0.5f)).magnitude) * Mathf.Rad2Deg;
            }

            internal (Cell, float) WithSlope(Cell c)
            {
                return (c, Slope(c.x, c.z));
            }

            internal float DistanceFromHome((Cell, float) c)
            {
                // Flat x and z distance between cells; height plays no part.
                return (new Vector2(c.Item1.x, c.Item1.z) - new Vector2(home.x, home.z)).magnitude;
            }

            internal int DensityAt(float x, float z)
            {
                Vector3 at = SiteFrame.ToUnity(x, 0f, z);
                // Returns -1 when there is no grass renderer, so callers can tell "no grass
                // system" from a real density of 0.
                if (grass == null) return -1;
                return grass.DensityAt(at.x, at.z);
            }

            internal float StandAt(Vector3 point)
            {
                // Converts back from Unity space to site x and z before asking for the stand
                // height, the inverse of the conversion in DensityAt.
                var (x, z) = SiteFrame.FromUnity(point);
                return decor.StandY(x, z);
            }
        }

        private sealed class GrassAim
        {
            public string id;
            public Vector3 aim;
            public float reach;
            public float heading;
            public GrassScene scene;

            internal bool Matches(JObject i)
            {
                return (string)i["item"] == id;
            }

            internal void AimAtItem()
            {
                // Distance grows with the item's reach but never drops below 3, so small items are
                // still framed from a usable distance.
                scene.owner.AimAt(aim, Mathf.Max(3f, reach * 2f + FallFrameStepLimit), 0.5f, heading);
            }
        }

        private sealed class ShowcaseScene
        {
            public SiteController controller;
            public bool touch;
            public PlayerSelfTest owner;
            public Hud hud;
            public Cell area;
            public Cell north;
            public VisualElement documentRoot;
            public WorldView view;

            internal IEnumerator AwaitAuthority(float seconds = 15f)
            {
                float until = Time.realtimeSinceStartup + seconds;
                // Unlike the other waits, a timeout here records no failure; the method simply
                // continues after the frames.
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                    yield return null;
                yield return Frames(4);
            }

            internal void FrameAt(float x, float z, float distance, float pitch = 0.55f)
            {
                // Aims half a unit above ground level at the given point, so the view centres on
                // what stands there rather than on the terrain surface.
                owner.bootstrap.CameraController.Frame(SiteFrame.ToUnity(x, owner.bootstrap.GroundY(x, z) + 0.5f, z), distance, pitch, CloseLookDown);
            }

            internal bool NotArea(Cell c)
            {
                // Compares by reference, so only the very same Cell object is excluded.
                return !ReferenceEquals(c, area);
            }

            internal bool NotNorth(Cell c)
            {
                return !ReferenceEquals(c, north);
            }

            /// <summary>
            /// Finds buttons by the "decor-tile-pick" class with no name filter, then keeps only
            /// those that are displayed.
            /// </summary>
            internal List<Button> Entries() => UQueryExtensions.Query<Button>(documentRoot, null, "decor-tile-pick").ToList()
                .Where(Displayed).ToList();

            internal bool ShowsDecoration((string, long, string) p)
            {
                // Both the "decoration" state and a drawn model are required, so an item that has
                // the state but isn't rendered doesn't count.
                return view.Decor.StateOf(p.Item1, p.Item2) == "decoration" && view.Decor.DrawsModel(p.Item1, p.Item2);
            }

            internal IEnumerator ResetShowcase()
            {
                controller.SetDecorMode(false);
                // Only touch runs force an interface layout, so only they need it cleared.
                if (touch) InterfaceLayout.Force(null);
                yield return owner.SetAnimalsFrozen(false, "decor showcase");
            }

            internal IEnumerator Press(VisualElement element, string what)
            {
                if (touch) yield return owner.TapInterface(element, what, false, false, null, null);
                else yield return owner.ClickInterface(element, null, 1);
                // These frames let the interface react to the press before the caller reads it.
                yield return Frames(4);
            }

            internal IEnumerator Shoot(string name)
            {
                hud.ForceRefresh();
                // The refreshed HUD needs a few frames to render before the window is saved.
                yield return Frames(3);
                yield return owner.SaveWindow(name);
            }
        }

        private sealed class GroupTab
        {
            public string group;

            internal bool IsTab(VisualElement e)
            {
                // Tab elements are named "decor-tab-" followed by the group.
                return e.name == "decor-tab-" + group;
            }
        }

        private sealed class ShowcaseItem
        {
            public string id;

            internal bool Matches(JObject i)
            {
                return (string)i["item"] == id;
            }
        }

        private sealed class PickedItem
        {
            public string id;

            internal bool Matches(JObject i)
            {
                return (string)i["item"] == id;
            }
        }

        private sealed partial class DeckScene
        {
            public bool touch;
            public PlayerSelfTest owner;
            public SiteController controller;
            public Hud hud;
            public Camera camera;
            public Cell area;
            public WorldView view;
            public float deckX;
            public float deckZ;
            public long deckLevel;
            public Cell chairCell;
            public Cell wallHex;
            public long tableN;

            internal IEnumerator AwaitAuthority()
            {
                float until = Time.realtimeSinceStartup + 15f;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                    yield return null;
                yield return Frames(4);
            }

            internal JArray Items(Cell cell)
            {
                // Any missing link, from cell to decor to items, gives a fresh empty array
                // detached from the world, so callers can enumerate without null checks.
                return WorldCells.Hex(controller.World, cell.index)?["decor"]?["items"] as JArray ?? new JArray();
            }

            internal JObject LastItem(Cell cell)
            {
                // Last item in stored order, or null when the cell has none.
                return Items(cell).OfType<JObject>().LastOrDefault();
            }

            internal JObject ItemNumbered(Cell cell, long n)
            {
                // The nullable cast lets items without "n" be skipped; returns null when no item
                // carries that number.
                return Items(cell).OfType<JObject>().FirstOrDefault(i => (long?)i["n"] == n);
            }

            internal void Frame(float x, float y, float z, float distance)
            {
                owner.bootstrap.CameraController.Frame(SiteFrame.ToUnity(x, y, z), distance, GrassStreakRows, CloseLookDown);
            }

            internal Vector2 ScreenPoint(Vector3 world)
            {
                // Depth is dropped, so the returned point alone can't show whether the world point
                // is in front of the camera.
                Vector3 screen = camera.WorldToScreenPoint(world);
                return new Vector2(screen.x, screen.y);
            }

            internal IEnumerator Capture(string n, string w)
            {
                return owner.WindowShot($"{n}-{w}");
            }

            internal string StatusText()
            {
                // Touch and pointer layouts name the status element differently; IsStatus applies
                // the same naming rule.
                return (owner.InterfaceElement(e => e.name == (touch ? "frame-decor-status" : "decor-status")) as TextElement)?.text;
            }

            internal bool IsStatus(VisualElement e)
            {
                return e.name == (touch ? "frame-decor-status" : "decor-status");
            }

            internal bool OpenCell(Cell c)
            {
                // Open means neither the test area itself nor a cell that has a pasture.
                return !ReferenceEquals(c, area) && c.pasture == null;
            }

            internal Vector3 StandPoint(Cell cell)
            {
                return SiteFrame.ToUnity(cell.x, view.Decor.StandY(cell.x, cell.z), cell.z);
            }

            internal HashSet<(string, long)> ConnectedWalls()
            {
                // Collects (cell index, item number) for every connected wall that has a path and
                // is not marked gone, as a set so repeated pairs collapse.
                return controller.Site.CellsByIndex.Keys
                    .SelectMany(index => Items(controller.Site.CellsByIndex[index]).OfType<JObject>()
                        .Where(i => (string)i["item"] == ConnectWallId && i["path"] != null && i["gone"] == null)
                        .Select(i => (index, (long)i["n"])))
                    .ToHashSet();
            }

            internal bool FarFromDeck((float, float, long) s)
            {
                return new Vector2(s.Item1 - deckX, s.Item2 - deckZ).magnitude > BoulderNear;
            }

            internal int DeckTier((float, float, long) s)
            {
                // Levels within 2 of the deck's level fall in tier 0, others in tier 1: with the
                // deck at 4, level 6 is tier 0 and level 7 tier 1.
                return Mathf.Abs(s.Item3 - deckLevel) <= 2f ? 0 : 1;
            }

            internal bool AwayFromWall(Cell c)
            {
                return !ReferenceEquals(c, area) && !ReferenceEquals(c, wallHex);
            }
        }
    }
}
