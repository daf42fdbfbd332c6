/*
 * Holds the small state objects the self-test's coroutine steps share, one per check. Each bundles
 * the live objects a check reads and the values it records, and offers two kinds of method. Some
 * are predicates a wait loop can poll until the HUD, camera, session or globe settles. Others are
 * measurements whose results feed Check calls and the failure report. DescentTrace samples the
 * camera against the ground and keeps running extremes. DecorScope runs the decor collection rules
 * and waits out pending session actions. ClearanceScope measures boxes against the frame outline
 * or the screen's edges and gathers problems as it goes. Several predicates under different names
 * read the same HUD flag, so they answer identically whenever they are polled.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest
    {
        /// <summary>A held W watched for a launch: the camera's launch and highest height seen.</summary>
        private sealed class LaunchWatch
        {
            public PlayerSelfTest test;
            public SiteCameraController camera;
            public bool released, launched;
            public float highest;

            /// <summary>
            /// Every call raises launched and highest to the extremes seen so far. The key press is
            /// queued only on the first call.
            /// </summary>
            internal void PressAndWatch()
            {
                // released guards the press, so the W key state is queued only once however often
                // this runs.
                if (!released)
                {
                    released = true;
                    // The -1 time is the Input System's default, leaving the event to be stamped
                    // when it is queued.
                    InputSystem.QueueStateEvent(test.keyboard,
                        new KeyboardState(Key.W), -1d);
                }
                // The OR keeps a launch seen on any earlier call recorded, even after the camera's
                // Launching flag turns false again.
                launched |= camera.Launching;
                highest = Mathf.Max(highest, camera.HeightAboveGround);
            }
        }

        /// <summary>
        /// sink, landHigh and landAhead only ever grow, and tight and landLow only ever shrink, so
        /// their starting values bound the results. last, before and time act as the previous
        /// sample, and the first Record measures its drop and velocity from whatever they hold.
        /// </summary>
        private sealed class DescentTrace
        {
            public PlayerSelfTest test;
            public SiteCameraController camera;
            public float sink, last, tight, landLow, landHigh;
            public CameraWindow window;
            public float time;
            public Vector2 before;
            public float landAhead;
            public List<string> lines;

            /// <summary>
            /// Returns the camera's world height, the ground height under its flat XZ position, and
            /// that position.
            /// </summary>
            internal (float height, float land, Vector2 at) Sample()
            {
                Vector2 at = test.FlatXZ(camera.transform.position);
                return (camera.transform.position.y, test.bootstrap.GroundY(at.x, at.y), at);
            }

            internal void Record()
            {
                var (height, land, at) = Sample();
                // sink is the largest drop between two samples. For example, last 12 and height
                // 11.2 give 0.8, while a rise gives a negative value and leaves sink alone.
                sink = Mathf.Max(sink, last - height);
                last = height;
                // tight is the smallest clearance above the ground seen so far. It goes negative
                // if the camera ever dipped below the land.
                tight = Mathf.Min(tight, height - land);
                landLow = Mathf.Min(landLow, land);
                landHigh = Mathf.Max(landHigh, land);

                float dt = window.FrameEnd - time;
                // Two samples sharing one frame end would give dt of zero, so velocity is skipped
                // rather than divided by it.
                if (dt > 0.0001f)
                {
                    Vector2 velocity = (at - before) / dt;
                    // The camera's planar velocity is projected 0.45 s ahead. Moving from (2,0) to
                    // (3,0) in 0.1 s gives velocity (10,0) and a look-ahead point of (7.5,0).
                    Vector2 ahead = at + velocity * 0.45f;
                    // Keeps the highest ground found either under the camera or at the projected
                    // point.
                    landAhead = Mathf.Max(landAhead,
                        Mathf.Max(land, test.bootstrap.GroundY(ahead.x, ahead.y)));
                }

                // These update even when velocity was skipped, so the next sample measures from
                // this one.
                before = at;
                time = window.FrameEnd;
                // Adds one formatted trace line per sample for the report.
                lines.Add(Trace(time, height, land));
            }

            /// <summary>One report line: the time, the camera's height and the ground's, in metres.</summary>
            static string Trace(float time, float height, float land) =>
                string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.000},{1:0.00},{2:0.00}", time, height, land);
        }

        private sealed class DecorScope
        {
            public SiteController controller;
            public PlayerSelfTest test;
            public string collectName;
            public SiteData site;

            internal long Stock() =>
                Decor.Stock(controller.World, "pua-kala");

            /// <summary>
            /// A missing hex, a missing decor or items key, or items that are not a JArray all give
            /// an empty array. Entries that are not objects are dropped.
            /// </summary>
            internal JObject[] ItemsAt(SiteData.Cell cell) =>
                Net.WorldCells.Hex(controller.World, cell.index)?["decor"]?["items"] is JArray a
                    ? a.OfType<JObject>().ToArray() : new JObject[0];

            /// <summary>
            /// The cast gives null when the matching element is not a Label. Elements whose
            /// resolved display is None never match.
            /// </summary>
            internal Label CountLabel() =>
                test.InterfaceElement(e =>
                    (e.name == "decor-item-count"
                     || e.name == "frame-decor-item-count")
                    && e.resolvedStyle.display != DisplayStyle.None)
                as Label;

            internal VisualElement CollectControl() =>
                test.InterfaceElementAny(e => e.name == collectName);

            internal bool IsCollect(VisualElement e) => e.name == collectName;

            /// <summary>
            /// The rule time comes from FallenTrees and the clock argument always returns 0. A null
            /// reason means the collection is allowed, which is how Verdict turns it into "ready".
            /// </summary>
            internal (string reason, long take) Collect((string name, long index) item) =>
                Decor.Collect(
                    Net.WorldCells.Hex(controller.World, item.name),
                    item.name, item.index, FallenTrees.RuleTime(controller.World),
                    () => 0, site.siteId, Decor.Lives(controller.World, item.name));

            /// <summary>
            /// Items are tried lazily in chosen order, and trying stops at the first refusal. The
            /// result is null when every item is accepted or chosen is empty.
            /// </summary>
            internal string FirstRefusal(IEnumerable<(string name, long index)> chosen) => chosen
                .Select(item => Collect(item).reason)
                .FirstOrDefault(reason => reason != null);

            internal bool NothingToCollect((string name, long index) item) =>
                Collect(item).reason == "decor-nothing-to-collect";

            internal string Verdict((string name, long index) item) =>
                Collect(item).reason ?? "ready";

            /// <summary>
            /// Polls once per frame until no session actions are pending or 15 s of real time pass.
            /// Real time is used so the deadline ignores Time.timeScale. A timeout records a failed
            /// check rather than stopping. Four more frames always follow, either way.
            /// </summary>
            internal IEnumerator AwaitAuthority()
            {
                float deadline = Time.realtimeSinceStartup + 15f;
                while (controller.Session.Pending.Count > 0
                       && Time.realtimeSinceStartup < deadline)
                    yield return null;
                if (controller.Session.Pending.Count > 0)
                    test.Check(false, $"the authority answers within 15 s ({controller.Session.Pending.Count} actions waiting)");
                yield return PlayerSelfTest.Frames(4);
            }
        }

        /// <summary>
        /// Callers record how far the view moved before any input, after a click and after a drag
        /// into the three fields, and compare them.
        /// </summary>
        private sealed class ClickScope
        {
            public Hud hud;
            public SiteCameraController camera;
            public PlayerSelfTest test;
            public SiteController controller;
            public float baseline, afterClick, afterDrag;

            /// <summary>
            /// Returns null when the HUD occupies that window point, so a click sent there would
            /// land on the interface instead of the world.
            /// </summary>
            internal Vector2? WindowPoint(Vector2 canvas)
            {
                Vector2 window = FixedCanvas.ToWindow(canvas);
                return hud.InterfaceAt(window) ? null : (Vector2?)window;
            }

            /// <summary>
            /// Frames the camera on the site origin, 4 units above its ground height. It then
            /// deselects so a selection left from an earlier step cannot change how the next click
            /// is handled.
            /// </summary>
            internal void FrameOrigin()
            {
                camera.Frame(
                    SiteFrame.ToUnity(
                        0f,
                        test.bootstrap.GroundY(0f, 0f) + 4f,
                        0f),
                    300f, 0.9f, 0f);
                controller.Deselect();
            }

            internal void SetBaseline(float moved) => baseline = moved;

            internal bool Idle() => controller.Session.Pending.Count == 0;

            internal void SetAfterClick(float moved) => afterClick = moved;

            internal void SetAfterDrag(float moved) => afterDrag = moved;
        }

        private sealed class MovedScope
        {
            public List<(string name, Rect box)> after;

            /// <summary>
            /// A box whose name is absent from after yields the default tuple with a null name, and
            /// counts as moved. Otherwise a shift of position or width over 0.5 counts as moved,
            /// and height changes are ignored.
            /// </summary>
            internal bool Moved((string name, Rect box) b) {
                var before = after.FirstOrDefault(a => a.name == b.name);
                return before.name == null ||
                       Vector2.Distance(before.box.position, b.box.position) > 0.5f ||
                       Mathf.Abs(before.box.width - b.box.width) > 0.5f;
            }
        }

        private sealed class HudScope
        {
            public PlayerSelfTest test;
            public Hud hud;
            /// <summary>
            /// god holds the god-mode value taken before the check, so GodRestored can tell when it
            /// has been put back.
            /// </summary>
            public bool god;

            internal bool NotGod() => !GameplayConfig.God(test.World);
            /// <summary>
            /// Q returns null when no RoundButton with that name is in the interface.
            /// </summary>
            internal VisualElement Brush() => hud.InterfaceRoot.Q<RoundButton>("frame-brush");
            internal bool MissionOpen() => !hud.Frame5MissionFoldedForTest;
            internal bool MissionFolded() => hud.Frame5MissionFoldedForTest;
            internal bool MissionStillFolded() => hud.Frame5MissionFoldedForTest;
            internal bool MissionReopened() => !hud.Frame5MissionFoldedForTest;
            internal bool MissionStillOpen() => !hud.Frame5MissionFoldedForTest;
            internal bool HoldMenuShown() => hud.HoldMenuShown;
            internal bool PouchShown() => hud.PouchListShown;
            internal bool PouchSettled() => hud.PouchListSettled;
            internal bool PouchHidden() => !hud.PouchListShown;
            internal bool GodRestored() => GameplayConfig.God(test.World) == god;

		internal bool GraphsLoaded()
		{
			return !hud.GraphsLoading;
		}
	
        }

        private sealed class SeedScope
        {
            public List<SpeciesCatalog.Entry> wanted;
            public SiteController controller;

            /// <summary>
            /// All over an empty wanted list is true, so AllStocked passes trivially when no
            /// species are wanted.
            /// </summary>
            internal bool AllStocked() => wanted.All(s => SiteRules.SeedCount(controller.SeedBank, s.id, 0, 0) > 0);
            internal bool Stocked(SpeciesCatalog.Entry s) => SiteRules.SeedCount(controller.SeedBank, s.id, 0, 0) > 0;
            internal bool StockedAgain(SpeciesCatalog.Entry s) => SiteRules.SeedCount(controller.SeedBank, s.id, 0, 0) > 0;
        }

        private sealed class RimScope
        {
            public Vector2 centre;
            public float rim;

            /// <summary>
            /// The rim is inclusive. With centre (0,0) and rim 5, the point (3,4) lies at distance
            /// exactly 5 and counts as inside.
            /// </summary>
            internal bool Inside(Vector2 c) => (c - centre).magnitude <= rim;
        }

        private sealed class CompostScope
        {
            public bool on;
            public HudScope hudScope;

            /// <summary>
            /// on holds the compost state to compare against. Toggled and Settled are exact
            /// opposites for the same on, so exactly one of them is true at any moment.
            /// </summary>
            internal bool Toggled() => hudScope.test.bootstrap.Controller.CompostOn != on;
            internal bool Settled() => hudScope.test.bootstrap.Controller.CompostOn == on;
        }

        private sealed class DevNodeScope
        {
            public PlayerSelfTest test;
            public List<string> nodes;

            /// <summary>
            /// Fails when QueueRoomy fails, when there is no current ProgressionState, or when its
            /// DevNodes is null. With those met, an empty node list passes.
            /// </summary>
            internal bool AllUnlocked() =>
                test.QueueRoomy() && ProgressionState.Current?.DevNodes is { } dev
                && nodes.All(id => dev.Contains(id));
        }

        private sealed class DevScope
        {
            public IReadOnlyList<string> dev;

            internal bool Unlocked(string id) => dev.Contains(id);
        }

        private sealed class VerbScope
        {
            public VisualElement ui;
            public Dictionary<string, Rect> verbs;
            public float slack;

            /// <summary>
            /// Only the verb name is lowercased, and spaces are kept. "Turn right" becomes
            /// "frame-turn right-cell".
            /// </summary>
            internal VisualElement Cell(string name) =>
                ui.Q("frame-" + name.ToLowerInvariant() + "-cell");
        }

        private sealed class GearScope
        {
            public string name;
            public Rect place;
            public float gearRadius;
            public VerbScope verbScope;

            /// <summary>
            /// other must be a key of verbs, or the indexer throws. With other 40 wide, gearRadius
            /// 12 and slack 2, centres closer than 30 crowd each other. The gear never crowds
            /// itself.
            /// </summary>
            internal bool Crowds(string other) =>
                other != name && Vector2.Distance(
                    verbScope.verbs[other].center, place.center) <
                    verbScope.verbs[other].width / 2f + gearRadius - verbScope.slack;

            /// <summary>
            /// "Turn right" is never allowed to meet the gear. Every other pairing is decided by
            /// Frame5Layout.GearMayMeet.
            /// </summary>
            internal bool MayMeet(string other) =>
                other != "Turn right" && Frame5Layout.GearMayMeet(
                    name, other, place.center, verbScope.verbs[other]);
        }

        private sealed class PouchScope
        {
            public PlayerSelfTest test;
            public VisualElement ui;
            public Rect box, listBox;
            public SiteData.Cell underList;
            public SiteController controller;
            public Hud hud;

            internal Vector2 PanelPoint(SiteData.Cell cell)
            {
                Vector2 s = test.ScreenOf(cell);
                // Flips y by Screen.height, turning the bottom-origin screen point into the
                // top-origin one that ScreenToPanel takes.
                return RuntimePanelUtils.ScreenToPanel(
                    ui.panel, new Vector2(s.x, Screen.height - s.y));
            }

            internal bool MissionFolded() => hud.Frame5MissionFoldedForTest;
            internal bool MissionStillFolded() => hud.Frame5MissionFoldedForTest;
            /// <summary>
            /// Squared distances rank cells in the same order as true distances without taking a
            /// square root. The same holds for DistanceToList and DistanceToView.
            /// </summary>
            internal float DistanceToBox(SiteData.Cell c) => (PanelPoint(c) - box.center).sqrMagnitude;
            internal bool MissionOpen() => !hud.Frame5MissionFoldedForTest;
            internal bool MissionStillOpen() => !hud.Frame5MissionFoldedForTest;
            internal bool PouchSettled() => hud.PouchListSettled;
            internal float DistanceToList(SiteData.Cell c) => (PanelPoint(c) - listBox.center).sqrMagnitude;
            internal bool CameraSettled() => ((ISiteCamera)test.bootstrap.CameraController).Settled;
            /// <summary>
            /// The cell's panel x, less LevelColourPlantElevation, must sit at or right of the
            /// pouch list's right edge.
            /// </summary>
            internal bool ClearOfList() => PanelPoint(underList).x - LevelColourPlantElevation >=
                ui.Q("frame5-pouch-list").worldBound.xMax;
            internal bool CameraSettledAgain() => ((ISiteCamera)test.bootstrap.CameraController).Settled;
            /// <summary>
            /// Measures from a point 35% across and halfway down the interface root.
            /// </summary>
            internal float DistanceToView(SiteData.Cell c) =>
                (PanelPoint(c) - new Vector2(ui.worldBound.width * 0.35f,
                                       ui.worldBound.height * 0.5f)).sqrMagnitude;
            internal bool RazeConfirms() => !controller.RazeSkipsConfirmation;

            public PlayerSelfTest owner;
            public PouchSlotView slot;
            public string name;
            public string species;
            public SiteData.Cell area;

            internal bool IsCatalogSeed(PouchSlotView p)
            {
                // A null species gives false. A species missing from the catalog turns into true
                // through ?? and is negated to false. So only catalog species that are not ground
                // cover pass.
                if (p.Species != null)
                    return !(controller.Catalog.Get(p.Species)?.isGroundCover ?? true);
                return false;
            }

            internal bool SeedPouched()
            {
                // Requires an empty pending queue, so seeds predicted only on the client do not
                // satisfy the check before the server confirms them.
                return controller.Session.Pending.Count == 0 && owner.ViewModelNow().Pouch[slot.Index].Seeds > 0;
            }

            internal Button Slot(int index)
            {
                // Returns null when the slots container is absent. ElementAtOrDefault also yields
                // null for an index beyond the cards found, so callers must handle a missing
                // button.
                VisualElement slots = hud.InterfaceRoot.Q(className: "inventory-slots");
                if (slots == null) return null;
                return slots.Query<Button>(className: "pouch-card").ToList().ElementAtOrDefault(index);
            }

            internal Button InventoryButton()
            {
                // Picks the first inventory row that contains any label whose text equals name
                // exactly.
                VisualElement row = hud.InterfaceRoot.Query(className: "inventory-row").ToList().FirstOrDefault(NamesSeed);
                if (row == null) return null;
                return row.Q<Button>(className: "inventory-button");
            }

            internal bool NamesSeed(VisualElement row)
            {
                return row.Query<Label>().ToList().Any(IsName);
            }

            internal bool IsName(Label l)
            {
                return l.text == name;
            }

            internal bool IsSpeciesView(CarriedView c)
            {
                return c.Species == species;
            }

            internal bool SlotEmptied()
            {
                // Passes once nothing is pending and the watched slot holds no species.
                return controller.Session.Pending.Count == 0 && owner.ViewModelNow().Pouch[slot.Index].Species == null;
            }

            internal bool IsSpeciesViewLater(CarriedView c)
            {
                return c.Species == species;
            }

            internal bool IsSpeciesViewLast(CarriedView c)
            {
                return c.Species == species;
            }

            internal bool SlotCarries()
            {
                // Passes once nothing is pending and the watched slot carries the expected
                // species.
                return controller.Session.Pending.Count == 0 && owner.ViewModelNow().Pouch[slot.Index].Species == species;
            }

            internal bool AreaPlanted()
            {
                // Pairs an empty pending queue with Planted on area, so a planting that exists
                // only locally is not accepted.
                return controller.Session.Pending.Count == 0 && owner.Planted(area, species);
            }

            internal IEnumerator CloseInventory()
            {
                // Clicks the first button with the inventory-close class, then waits three frames
                // for the panel to close.
                yield return owner.ClickInterface(owner.Find(e => e is Button && e.ClassListContains("inventory-close")), null, 1);
                yield return Frames(3);
            }

            internal IEnumerator PickSlot()
            {
                // The all-seeds view must be opened first so that the pouch cards exist when Slot
                // looks them up by index. The frame waits between the clicks let the UI rebuild.
                yield return owner.ClickInterface(owner.Find(e => e is Button && e.ClassListContains("all-seeds-button")), null, 1);
                yield return Frames(5);
                yield return owner.ClickInterface(Slot(slot.Index), null, 1);
                yield return Frames(5);
            }
        
        }

        private sealed class MenuScope
        {
            public Rect box;
            public PlayerSelfTest test;
            public Hud hud;
            public VisualElement ui;
            public float missionLine;
            public List<Rect> topDiscs;
            public float verbFoot;

            /// <summary>
            /// A null element fails the pattern and returns false. Each edge may stray 0.5 past the
            /// box.
            /// </summary>
            internal bool InsideBox(VisualElement element) =>
                element is { } candidate
                && candidate.worldBound.xMin >= box.xMin - 0.5f
                && candidate.worldBound.xMax <= box.xMax + 0.5f
                && candidate.worldBound.yMin >= box.yMin - 0.5f
                && candidate.worldBound.yMax <= box.yMax + 0.5f;

            internal void CheckChoicesFit(string what, VisualElement menu)
            {
                // Only Buttons carrying the fr-hold-choice class are checked. Text is measured
                // with no width limit, so its natural width is compared against the laid-out width
                // plus 0.5. For example, 82.3 fits in 82.0, but 83 does not.
                foreach (var c in menu.Query<Button>(null, "fr-hold-choice").ToList())
                {
                    float needed = c.MeasureTextSize(c.text, 0f,
                        VisualElement.MeasureMode.Undefined, 0f,
                        VisualElement.MeasureMode.Undefined).x;
                    test.Check(
                        needed <= c.layout.width + 0.5f,
                        $"{what}: \"{c.text}\" fits its choice ({needed} in {c.layout.width})");
                }
            }

            internal bool HoldMenuShown() => hud.HoldMenuShown;
            internal bool HoldMenuStillShown() => hud.HoldMenuShown;
            internal bool MissionOpen() => !hud.Frame5MissionFoldedForTest;
            internal bool MissionStillOpen() => !hud.Frame5MissionFoldedForTest;
            internal VisualElement Verb(string n) => ui.Q("frame-" + n.ToLowerInvariant());
            internal bool FilterOpen() => hud.FilterMenuOpen;
            internal VisualElement Named(string n) => ui.Q(n);
            /// <summary>
            /// Panel y grows downward, so the rect must start at or below missionLine and overlap
            /// none of the top discs.
            /// </summary>
            internal bool BelowMission(Rect r) => r.yMin >= missionLine - 0.5f
                && topDiscs.All(d => !d.Overlaps(r));
            /// <summary>
            /// The rect's bottom must fall between the box's bottom and verbFoot, with 0.5 of
            /// tolerance at each end.
            /// </summary>
            internal bool AboveVerbs(Rect r) => r.yMax >= box.yMax - 0.5f
                && r.yMax <= verbFoot + 0.5f;
            internal bool FilterStillOpen() => hud.FilterMenuOpen;
        }

        private sealed class SlotScope
        {
            public VisualElement ui;
            public Hud hud;

            /// <summary>
            /// Each slot's box is its parent's world bound. A missing slot gives an empty Rect, so
            /// the array always has HudJobsStopAsksAbove entries and indices stay aligned with slot
            /// numbers.
            /// </summary>
            internal Rect[] SlotBoxes() => Enumerable.Range(0, HudJobsStopAsksAbove)
                .Select(i => ui.Q($"frame-slot-{i}")?.parent.worldBound ?? default)
                .ToArray();

            /// <summary>
            /// frame-slot-9 is the tenth slot, since slots are numbered from 0.
            /// </summary>
            internal bool TenthSlotShown() => ui.Q("frame-slot-9") != null;
            internal bool HoldMenuShown() => hud.HoldMenuShown;
            internal bool TenthSlotGone() => ui.Q("frame-slot-9") == null;

            public int index;
            public long now;

            internal string Report(string name, JToken world)
            {
                // Any missing level of seedBank.pouch, or an index past the end, leaves slot null.
                var slot = (world?["seedBank"]?["pouch"] as JArray)?.OfType<JObject>().ElementAtOrDefault(index);
                if (slot == null)
                {
                    return name + ": no slot";
                }
                var halfLife = SiteRules.FreshHalfLife(world);
                var freshAt = (long?)slot["freshAt"];
                // Elapsed time since freshAt in sixteenths of a half-life, using integer division:
                // 3000 ms elapsed with a 12000 ms half-life gives 4. It is "-" when the half-life
                // is not positive or freshAt is missing.
                var sixteenths = halfLife > 0L && freshAt.HasValue ? ((now - freshAt.Value) * 16L / halfLife).ToString() : "-";
                return $"{name}: {slot["species"]} fresh {slot["fresh"]} dry {slot["dry"]} freshMilli {slot["freshMilli"]} freshAt {freshAt} "
                    + $"(count now {SiteRules.Fresh(slot, now, halfLife)}, half-life {halfLife} ms, {sixteenths} sixteenths since freshAt)";
            }

            internal bool IsSlot(PouchSlotView p)
            {
                return p.Index == index;
            }
        
        }

        private sealed class ProfileScope
        {
            public Rect screen;
            public InterfaceLayout.Profile profile;
            public Dictionary<string, Rect> rest;
            public Rect strip;

            /// <summary>
            /// Left and top are tested against 0 rather than screen.xMin and screen.yMin, with 0.01
            /// of tolerance on every side. Each rect that strays records its own failed check,
            /// naming the layout case, the profile's size and the state.
            /// </summary>
            internal void CheckInsideScreen(string state, Dictionary<string, Rect> places, PlayerSelfTest test, string layoutCase)
            {
                foreach (var (who, at) in places)
                {
                    if (at.xMin < -0.01f || at.yMin < -0.01f
                        || at.xMax > screen.xMax + 0.01f || at.yMax > screen.yMax + 0.01f)
                        test.Check(false,
                            $"{layoutCase}: {who} stands inside the {profile.Width}×{profile.Height} screen, {state} ({at})");
                }
            }

            /// <summary>
            /// s must be a key of rest, or the indexer throws.
            /// </summary>
            internal bool ClearOfStrip(string s) => !rest[s].Overlaps(strip);
        }

        private sealed class NameScope
        {
            public string want;

            internal bool Matches(VisualElement p) => p.name == want;
        }

        private sealed class StockScope
        {
            public Hud hud;
            public Rect root;
            public float slack;
            public VisualElement tab;
            public Button handle;
            public bool economy;
            public string paletteWas;
            public SiteController controller;
            public bool chipperWas, compostWas;

            internal bool StockOpen() => !hud.Frame5StockFoldedForTest;

            /// <summary>
            /// Subtracts the root's position, so bounds compare in root-relative terms with the
            /// plan's rects.
            /// </summary>
            internal Rect Local(VisualElement e)
            {
                Rect b = e.worldBound;
                b.position -= root.position;
                return b;
            }

            internal bool Near(float a, float b) => Mathf.Abs(a - b) <= slack;

            /// <summary>
            /// Every field must agree within slack. With slack 1, (10.4, 5) against (11, 5.8) at
            /// equal size counts as the same.
            /// </summary>
            internal bool Same(Rect a, Rect b) =>
                Mathf.Abs(a.x - b.x) <= slack && Mathf.Abs(a.y - b.y) <= slack
                && Mathf.Abs(a.width - b.width) <= slack
                && Mathf.Abs(a.height - b.height) <= slack;

            internal string Describe(Dictionary<string, Rect> plan) =>
                $"tab {Local(tab)}, the plan {plan["stock handle"]}; " +
                $"touch area {Local(handle)}, the plan {plan["stock handle touch"]}";

            /// <summary>
            /// The plan must hold both "stock handle" and "stock handle touch", or the indexer
            /// throws.
            /// </summary>
            internal bool MatchesPlan(Dictionary<string, Rect> plan) =>
                Same(Local(tab), plan["stock handle"])
                && Same(Local(handle), plan["stock handle touch"]);

            /// <summary>
            /// Expects the open handle look for whichever economy setting is stored in economy.
            /// </summary>
            internal bool LookMatches() =>
                hud.Frame5StockHandleLookForTest ==
                    Hud.StockHandleLookForTest(false, economy);

            internal float TabHeight((VisualElement tab, Label) i) => Local(i.tab).height;

            internal bool LookOpenPlain() =>
                hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(false, false);

            internal bool LookOpenEconomy() =>
                hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(false, true);

            internal bool StockFolded() => hud.Frame5StockFoldedForTest;

            internal bool LookFoldedPlain() =>
                hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(true, false);

            internal bool LookFoldedEconomy() =>
                hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(true, true);

            internal bool LookFoldedPlainAgain() =>
                hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(true, false);

            internal bool StockReopened() => !hud.Frame5StockFoldedForTest;

            /// <summary>
            /// paletteWas is the palette recorded before the switch. The check passes once id's
            /// handle colour is no longer Close to that palette's colour.
            /// </summary>
            internal bool PaletteChanged(string id) =>
                !Close(Hud.StockHandleColorForTest(id),
                       Hud.StockHandleColorForTest(paletteWas));

            /// <summary>
            /// Both toggles must be back to the values recorded before the check.
            /// </summary>
            internal bool TogglesRestored() =>
                controller.ChipperOn == chipperWas
                && controller.CompostOn == compostWas;

            public long at;
            public long halfLife;

            internal string Describe(JObject stock)
            {
                // Reports the fresh count as SiteRules.Fresh works it out at time at with the
                // given half-life, beside the stored dry count.
                return $"{stock["species"]} fresh {SiteRules.Fresh(stock, at, halfLife)} dry {stock["dry"]}";
            }
        

            public Dictionary<string, string> sent;
            public List<string> refused;
            public int amount;

            /// <summary>
            /// Only refusals whose id was recorded in sent are kept, as the sent description
            /// followed by ": " and the reason; accepted replies and unknown ids are ignored.
            /// </summary>
            internal void OnReply(string id, bool accepted, string reason)
            {
                if (!accepted && id != null && sent.TryGetValue(id, out string what))
                {
                    refused.Add(what + ": " + reason);
                }
            }

            /// <summary>
            /// A flower is scarce when stock is strictly below amount: with amount 5, a stock of 4
            /// is scarce and a stock of 5 is not.
            /// </summary>
            internal bool IsScarceFlower(Decor.Entry entry)
            {
                return entry.IsFlower && Decor.Stock(controller.World, entry.Id) < amount;
            }
        
        }

        private sealed class GlobeScope
        {
            public GameDirector director;
            public GlobeHud globe;

            /// <summary>
            /// Playing requires play mode with no cover shown and no travel under way.
            /// </summary>
            internal bool Playing() =>
                director.Current == GameDirector.Mode.Site
                && !director.Cover.Active && !director.Traveling;

            /// <summary>
            /// Every project needs a pin, and the markers must have settled. With no projects, only
            /// the settled flag decides.
            /// </summary>
            internal bool PinsSettled() =>
                director.Globe.Data.projects.All(p => globe.PinForTest(p.id) != null)
                && globe.MarkersSettledForTest;

            internal bool Pinned(GlobeData.Project p) => globe.PinForTest(p.id) != null;

		public GlobeController input;
		public int clicks;
		public Vector2 middle;
		public PlayerSelfTest test;
		public List<Vector2> outline;
		public GlobeData.Project project;
		public Vector2?[] spot;

		internal bool AtGlobe()
		{
			// Only counts as at the globe once the mode is Globe, the cover is gone and no travel
			// is running.
			return director.Current == GameDirector.Mode.Globe && !director.Cover.Active && !director.Traveling;
		}

		internal bool Settled()
		{
			// Settled means no scripted flight and a rotation speed below 1e-4 in magnitude.
			return input.Flight == null && System.Math.Abs(input.LogVelocity) < 0.0001;
		}

		internal void CountClick(Vector2 at)
		{
			// Only the number of clicks is kept; the position is ignored.
			clicks++;
		}

		/// <summary>
		/// Presses button at from (or middle), optionally holding left Alt, and slides the mouse by
		/// a tenth of move per frame. It releases the button at start + move and writes to
		/// result[0] the globe's rotation angle in radians and how closely its axis lines up with
		/// the forward axis.
		/// </summary>
		internal IEnumerator Drag(MouseButton button, bool option, Vector2 move, (float, float)[] result, Vector2? from = null)
		{
			Vector2 start = from ?? middle;
			UnityEngine.InputSystem.InputSystem.QueueStateEvent(test.mouse, new MouseState { position = start });
			yield return Frames(2);
			// The orientation is recorded only after the pointer has settled at the start, so the
			// hover itself is not counted as rotation.
			Quaternion before = director.Globe.Orientation;
			if (option)
			{
				UnityEngine.InputSystem.InputSystem.QueueStateEvent(test.keyboard, new KeyboardState(Key.LeftAlt));
			}
			yield return Frames(2);
			UnityEngine.InputSystem.InputSystem.QueueStateEvent(test.mouse, new MouseState { position = start }.WithButton(button, true));
			yield return Frames(2);
			for (int i = 1; i <= HudJobsStopAsksAbove; i++)
			{
				UnityEngine.InputSystem.InputSystem.QueueStateEvent(test.mouse, new MouseState { position = start + move * i / 10f }.WithButton(button, true));
				yield return null;
			}
			// This state has no button set, which releases the button at the final position.
			UnityEngine.InputSystem.InputSystem.QueueStateEvent(test.mouse, new MouseState { position = start + move });
			yield return Frames(2);
			if (option)
			{
				// A default keyboard state releases Alt.
				UnityEngine.InputSystem.InputSystem.QueueStateEvent(test.keyboard, default(KeyboardState));
			}
			yield return Frames(3);
			float angle;
			Vector3 axis;
			(director.Globe.Orientation * Quaternion.Inverse(before)).ToAngleAxis(out angle, out axis);
			// The rotation is folded to the shorter way round. For example, 350° counts as 10°.
			if (angle > 180f)
			{
				angle = 360f - angle;
			}
			result[0] = (angle * Mathf.Deg2Rad, Mathf.Abs(Vector3.Dot(axis.normalized, Vector3.forward)));
		}

		internal void ProjectOutline()
		{
			outline.Clear();
			foreach (double[] point in project.boundary)
			{
				(float x, float y, bool visible) = input.Project(point[0], point[1], false);
				if (visible)
				{
					// The projection's -1 to 1 coordinates are turned into pixels. For example, x
					// = 0 lands at half the screen width.
					outline.Add(new Vector2((x + 1f) * 0.5f * Screen.width, (y + 1f) * 0.5f * Screen.height));
				}
			}
		}

		/// <summary>
		/// Tries the interior points of a 7 × 7 grid over the outline's bounding box and hovers
		/// each one. It keeps the first where the globe input is neither blocked nor travelling.
		/// spot[0] stays null if nothing fits or if fewer than three boundary points are visible.
		/// </summary>
		internal IEnumerator FindFreeSpot()
		{
			spot[0] = null;
			ProjectOutline();
			if (outline.Count < 3)
			{
				yield break;
			}
			float x0 = outline.Min(p => p.x);
			float x1 = outline.Max(p => p.x);
			float y0 = outline.Min(p => p.y);
			float y1 = outline.Max(p => p.y);
			int tried = 0;
			for (int j = 1; j < 8 && !spot[0].HasValue; j++)
			{
				for (int i = 1; i < 8 && !spot[0].HasValue; i++)
				{
					Vector2 p = new Vector2(Mathf.Lerp(x0, x1, i / 8f), Mathf.Lerp(y0, y1, j / 8f));
					// Points outside the outline or over the interface are skipped without moving
					// the mouse and do not count as tried.
					if (!EyeLevel.Inside(outline, p) || director.Interface.PointerOverInterfaceAt(p, false))
					{
						continue;
					}
					tried++;
					UnityEngine.InputSystem.InputSystem.QueueStateEvent(test.mouse, new MouseState { position = p });
					yield return Frames(2);
					if (!input.PointerBlocked() && !input.TravelActive())
					{
						spot[0] = p;
					}
					else if (tried == 1)
					{
						Debug.Log(string.Format("SelfTest: {0} is blocked: over the interface {1}, dialog {2}, cover {3:0.00}, mouse inside {4}, travel {5}, input on {6}.",
							p, director.Interface.PointerOverInterface(false), director.Interface.DialogOpen, director.Cover.Amount,
							FixedCanvas.MouseInside, input.TravelActive(), input.enabled));
					}
				}
			}
			Debug.Log(string.Format("SelfTest: outline box {0:0}–{1:0} × {2:0}–{3:0}; {4} free candidates tried; found {5}.",
				x0, x1, y0, y1, tried, spot[0]?.ToString() ?? "none"));
		}

		internal bool Leaving()
		{
			// True as soon as travel starts or the mode has already switched to Site.
			return director.Traveling || director.Current == GameDirector.Mode.Site;
		}
	
        }

        private sealed class ClearanceScope
        {
            public List<(string name, Rect box)> named;
            public IReadOnlyList<FrameOutline.Section> sections;
            public Vector2 screen;
            public List<string> problems;

            internal bool Alone((string name, Rect box) o) => !named.Any(n => o.box.Overlaps(n.box));

            internal bool Crowded((string name, Rect box) o) => named.Any(n => o.box.Overlaps(n.box));

            /// <summary>
            /// When sections exist, a box within 7 pt of a band is recorded as a problem. With no
            /// sections, the box must instead stay inside the screen, with 0.5 pt of tolerance.
            /// Problems are added on each call, so measuring one box twice records its problem
            /// twice.
            /// </summary>
            internal float Clearance(string what, Rect box)
            {
                float inside = FrameClearance(sections, box, screen);
                if (sections != null
                    && FrameClear.Overlap(sections, box, 7f) is { } breach)
                    problems.Add(
                        $"{what} {FrameClearBox(box)} within 7 pt of the {breach.Item1.ToString().ToLowerInvariant()} band ({breach.Item2:0.#} pt)");
                if (sections == null && inside < -0.5f)
                    problems.Add($"{what} {FrameClearBox(box)} reaches {-inside:0.#} pt past the screen's edge");
                return inside;
            }

            /// <summary>
            /// Calls Clearance, so describing a box can also add its problems.
            /// </summary>
            internal string Describe((string name, Rect box) n) =>
                $"{n.name} {FrameClearBox(n.box)} {Clearance(n.name, n.box):0.#} pt";

            internal (string name, Rect box, float inside) Measure((string name, Rect box) o) =>
                (o.name, o.box, Clearance(o.name, o.box));

            internal float ClearanceOf((string name, Rect box) o) => Clearance(o.name, o.box);
        }
    }
}
