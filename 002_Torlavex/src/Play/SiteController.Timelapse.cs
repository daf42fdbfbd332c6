/*
 * Drives placing and removing timelapse cameras, and the tutorial's marks, selection limits and
 * world pause. BeginTimelapse starts aiming. TickTimelapse runs every frame: it casts a ray from
 * the test aim, a touch or the mouse, works out the spot and its refusal through
 * TimelapseSpotUnder, and draws the ghost; a press on an unrefused spot stores TimelapseFoot.
 * SubmitTimelapse then sends a decor.place for that foot and works out the camera's number.
 * RemoveTimelapse sends a decor.remove and syncs the store. The tutorial members rebuild a
 * Tutorial only when the World object changes, and through AskPause keep worldTimeStands current.
 */
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        /// <summary>
        /// Drops the razeItems and prefetchedThrough entries whose id no longer matches any job
        /// handle. The ids are gathered into a list first and removed afterwards, so the keys are
        /// not changed while they are being enumerated.
        /// </summary>
        void Forget()
        {
            // Ordinal, so ids match only when they are exactly equal, case included.
            var remembered = new HashSet<string>(StringComparer.Ordinal);
            foreach (var h in jobs.Handles)
                remembered.Add(h.Id);
            var forgotten = new List<string>();
            foreach (string id in razeItems.Keys)
                if (!remembered.Contains(id))
                    forgotten.Add(id);
            foreach (string id in forgotten)
            {
                razeItems.Remove(id);
                prefetchedThrough.Remove(id);
            }
        }

        /// Aiming the timelapse.
        public bool TimelapsePlacing { get; private set; }
        /// The spot under the cursor, or nil where the camera cannot stand. `Refusal` names
        /// why a found spot still cannot be placed.
        public TimelapseSpot? TimelapseGhost { get; private set; }
        public TimelapseSpot? TimelapseFoot { get; private set; }

        /// Whether the camera can stand there, the world's word on it, asked once per world.
        string TimelapseCameraRefusal(JObject world, long t)
        {
            if (!ReferenceEquals(world, timelapseRefusalWorld))
            {
                timelapseRefusalWorld = world;
                timelapseCameraRefusal = Decor.CameraRefusal(world, "timelapse-camera", t, Site?.siteId);
            }
            return timelapseCameraRefusal;
        }

        /// For the play robot: aim as the cursor would.
        public void AimTimelapseForTest(Vector2 screen) => timelapseTestAim = screen;
        /// <summary>
        /// A press counts only after an aim has been set; TickTimelapse uses it once and then
        /// clears it.
        /// </summary>
        public void PressTimelapseForTest() => timelapseTestPress = timelapseTestAim != null;

        /// Starts aiming the timelapse; TickTimelapse ends it when a spot is chosen.
        public bool BeginTimelapse()
        {
            // Without photo mode or a view camera nothing changes and false is returned.
            if (!PhotoMode.Active || viewCamera == null) return false;
            TimelapsePlacing = true;
            // Clearing the cached world forces the refusal to be asked again for the new aim.
            timelapseRefusalWorld = null;
            TimelapseGhost = null;
            TimelapseFoot = null;
            // The starting yaw is the heading of the ray through the screen centre, rounded and
            // reduced modulo 360. For example, 359.6 rounds to 360, which becomes 0.
            timelapseYaw = Mathf.RoundToInt(
                CameraControl.Seat.Heading(viewCamera.ScreenPointToRay
                    (new Vector3(Screen.width / 2f, Screen.height / 2f)).direction)) % 360;
            return true;
        }

        /// <summary>
        /// Resets every piece of aiming state, including the test inputs and the key of the camera
        /// just placed, and hides the ghost.
        /// </summary>
        public void EndTimelapse()
        {
            TimelapsePlacing = false;
            TimelapseGhost = null;
            TimelapseFoot = null;
            timelapsePlacedKey = null;
            timelapseTestAim = null;
            timelapseTestPress = false;
            View?.Decor?.HideGhost();
        }

        /// Where the shutter will stand, drawn before it can be fired: the site's own
        /// ghost, green where the aim finds a spot, red where the world refuses. Clicking
        /// is the choice. Returns the spot and the refusal, where a click produced an answer.
        public (TimelapseSpot? spot, string refusal) TickTimelapse()
        {
            // (null, null) means "no answer this frame"; the caller keeps ticking.
            if (!TimelapsePlacing || viewCamera == null || cameraController == null)
                return (null, null);
            Ray? ray = null;
            Vector2? press = null;
            // Input precedence: the test aim first, then touch, then the mouse. When the pointer
            // is over the interface the ray stays null, so the previous ghost is left as it was.
            if (timelapseTestAim != null)
            {
                var aim = timelapseTestAim.Value;
                ray = viewCamera.ScreenPointToRay(aim);
                if (timelapseTestPress) press = aim;
                timelapseTestPress = false;
            }
            else if (TouchLayout)
            {
                // On touch the ray goes through the tap, or through the screen centre when there
                // is no tap. In both cases the point is mapped through FixedCanvas.Pointer first.
                if (cameraController.TouchTap is Vector2 tapped)
                    press = tapped;
                ray = viewCamera.ScreenPointToRay(
                    FixedCanvas.Pointer(press ?? new Vector2(Screen.width / 2f, Screen.height / 2f)));
            }
            else if (!PointerOverInterface())
            {
                ray = PointerRay();
                // A mouse choice is taken on the release of the left button, at the mouse position
                // read at that moment.
                if (cameraController.LeftClickReleased && MouseInput.Current is { } mouse)
                    press = mouse.position.ReadValue();
            }
            // The ghost spot is updated only when there is a ray; a ray that finds nothing sets it
            // to null.
            if (ray is Ray r) TimelapseGhost = TimelapseSpotUnder(r);
            if (TimelapseGhost is { } here)
                DrawTimelapseGhost(here);
            else if (ray != null)
                View?.Decor?.HideGhost();
            // A press with no spot answers "decor-invalid", and a refused spot answers with its
            // refusal; in both cases aiming goes on. Only a spot without a refusal becomes the
            // foot and ends aiming.
            if (press == null) return (null, null);
            if (TimelapseGhost is not { } spot) return (null, "decor-invalid");
            if (spot.Refusal is { } hold) return (null, hold);
            TimelapseFoot = spot;
            TimelapsePlacing = false;
            return (spot, null);
        }

        /// The world the overlay shows, falling back to the confirmed one.
        JObject TimelapseWorld => overlay.Shown ?? ConfirmedWorld ?? World;

        /// <summary>
        /// locator is set to null when there is no Site.
        /// </summary>
        internal void SetTimelapseTestContext(SpeciesCatalog catalog)
        {
            Catalog = catalog;
            locator = Site != null ? new CellLocator(Site) : null;
        }

        /// <summary>
        /// The test foot carries no floor, on or refusal, and has a yaw of 0.
        /// </summary>
        internal void SetTimelapseFootForTest(SiteData.Cell cell, long x, long z, Vector3 foot = default) =>
            TimelapseFoot = new TimelapseSpot(cell, x, z, null, null, 0, null, foot);

        /// The spot the ray lands on, with the world's refusal of a camera there, if any.
        TimelapseSpot? TimelapseSpotUnder(Ray ray)
        {
            // Both the surface hit and a spot that fits the camera's footprint must be found;
            // otherwise there is no spot.
            if (DecorSurfaceHit(ray, null) is not { } surface ||
                DecorSpotOf(surface, DecorFootCm("timelapse-camera")) is not { } found)
                return null;
            var (cell, x, z, floor, on) = found;
            JObject world = TimelapseWorld;
            long t = FallenTrees.RuleTime(world);
            // The refusal check uses a fixed framing (pitch 0, fov 10, hour 12), so only the
            // position and the aim yaw change between frames.
            JObject action = TimelapseAction(cell, x, z, floor, on, timelapseYaw, 0, 10, 12);
            string refusal = DecorRefusal(cell, action, world, t,
                WorldCells.Hex(world, cell.index) as JObject, null, false, true);
            // x and z are hundredths of a cell unit. For example, cell.x 4 with x 250 gives fx
            // 6.5.
            float fx = cell.x + x / 100f;
            float fz = cell.z + z / 100f;
            IDecorView decor = View?.Decor;
            // Without a decor view the foot lies on the flat plane at height 0 instead of the
            // item's stand pose.
            Vector3 foot = decor != null
                ? decor.StandPose("timelapse-camera", cell.index, fx, fz, timelapseYaw, floor, on, 0).Item1
                : SiteFrame.ToUnity(fx, 0f, fz);
            return new TimelapseSpot(cell, x, z, floor, on, timelapseYaw, refusal, foot);
        }

        void DrawTimelapseGhost(TimelapseSpot spot)
        {
            IDecorView decor = View?.Decor;
            if (decor == null) return;
            var (position, rotation) = decor.StandPose("timelapse-camera", spot.Cell.index,
                spot.Cell.x + spot.X / 100f, spot.Cell.z + spot.Z / 100f, spot.Yaw, spot.Floor, spot.On, 0);
            // The ghost shows as valid only when there is no refusal; the flag after it is set
            // when the spot sits on a floor or on another item.
            decor.SetGhost("timelapse-camera", 0, position, rotation, spot.Refusal == null, null, false,
                spot.Floor.HasValue || spot.On.HasValue, 0, null);
        }

        /// Keeps the chosen spot drawn while the shot is being framed.
        public void KeepTimelapseGhost()
        {
            // Draws only once a spot has been chosen; while aiming, TickTimelapse draws the ghost
            // instead.
            if (TimelapseFoot is { } foot)
                DrawTimelapseGhost(foot);
        }

        public string SubmitTimelapse(float yaw, float pitch, float fov, int hour) =>
            SubmitTimelapse(yaw, pitch, fov, hour, out _);

        /// Places the camera at the chosen spot with its framing; null on success, else
        /// the refusal.
        public string SubmitTimelapse(float yaw, float pitch, float fov, int hour, out TimelapseCamera.Spec placed)
        {
            placed = null;
            if (TimelapseFoot is not { } foot) return "decor-invalid";
            // Values are normalised before sending. A yaw of -30 gives (-30 + 360) % 360 = 330.
            // Pitch is clamped to -80..85, fov to 10..90, and an hour of 25 becomes 1 while -1
            // becomes 23.
            int y = (Mathf.RoundToInt(yaw) % 360 + 360) % 360;
            int p = Mathf.Clamp(Mathf.RoundToInt(pitch), -80, 85);
            int f = Mathf.Clamp(Mathf.RoundToInt(fov), 10, 90);
            int h = (hour % 24 + 24) % 24;
            var hex = WorldCells.Hex(TimelapseWorld, foot.Cell.index) as JObject;
            // Expected camera number: the hex's decor.next, or 1 when there is none. It goes up by
            // one for each pending decor.place on this cell that the overlay has not yet
            // predicted, since those take their numbers first.
            long expected = hex?["decor"]?["next"]?.Type == JTokenType.Integer
                ? hex["decor"]["next"].Value<long>()
                : 1L;
            var pending = Session?.Pending;
            if (pending != null)
                foreach (JObject step in pending)
                    if ((string)step["type"] == "decor.place" && (string)step["cell"] == foot.Cell.index &&
                        !overlay.IsPredicted((string)step["id"]))
                        expected++;
            JObject action = TimelapseAction(foot.Cell, foot.X, foot.Z, foot.Floor, foot.On, y, p, f, h);
            var (sent, _, reason) = Submit(action, null, true);
            if (!sent) return reason ?? "decor-invalid";
            // If the world already lists a later camera in this cell, its number wins. For
            // example, next 3 plus one unpredicted pending place gives 4, but a latest of 5 yields
            // n = 5.
            long n = LatestCameraNumber(TimelapseWorld, foot.Cell.index) is long latest && latest >= expected
                ? latest
                : expected;
            placed = new TimelapseCamera.Spec
            {
                Cell = foot.Cell.index, N = n, X = foot.X, Z = foot.Z, Floor = foot.Floor, On = foot.On,
                Yaw = y, Pitch = p, Fov = f, Hour = h, Foot = foot.Foot
            };
            // The foot keeps the submitted yaw with no refusal, so KeepTimelapseGhost draws the
            // camera as it was placed.
            TimelapseFoot = new TimelapseSpot(foot.Cell, foot.X, foot.Z, foot.Floor, foot.On, y, null, foot.Foot);
            // Remembered so that removing this same camera ends aiming.
            timelapsePlacedKey = (foot.Cell.index, n);
            return null;
        }

        /// <summary>
        /// Falls back to "site" when no Site is loaded.
        /// </summary>
        public string TimelapseSiteId => Site?.siteId ?? "site";

        public string TimelapseWorldKey
        {
            get
            {
                AuthorityClient client = Session?.Client;
                // Without a client the key is just the site id; otherwise the server key and world
                // namespace are folded in.
                if (client == null) return TimelapseSiteId;
                return ClientStreamIds.KeyFor(client.ServerKey, client.WorldNamespace, TimelapseSiteId);
            }
        }

        /// The cameras the world holds, less those with a removal still pending.
        public List<TimelapseCamera.Spec> TimelapseCameras()
        {
            JObject world = TimelapseWorld;
            // With no world there is an empty list, not null.
            if (world == null) return new List<TimelapseCamera.Spec>();
            var cameras = TimelapseCamera.FromWorld(world, FallenTrees.RuleTime(world), TimelapseSiteId);
            var pending = Session?.Pending;
            if (pending != null && cameras.Count > 0)
            {
                // Allocated only when a matching removal is actually found.
                HashSet<(string, long)> removing = null;
                bool compact = WorldCells.CompactOf(world) != null;
                var cells = world["cells"] as JObject;
                foreach (JObject step in pending)
                {
                    // Only decor.remove steps with a string cell and an integer n are considered.
                    if ((string)step["type"] != "decor.remove" || step["cell"]?.Type != JTokenType.String ||
                        step["n"]?.Type != JTokenType.Integer)
                        continue;
                    // A removal the overlay has already predicted is not subtracted again. In a
                    // compact world this holds only when the world's cells object holds that cell.
                    if (overlay.IsPredicted((string)step["id"]) &&
                        (!compact || cells?.ContainsKey((string)step["cell"]) == true))
                        continue;
                    (removing ??= new HashSet<(string, long)>()).Add(((string)step["cell"], step["n"].Value<long>()));
                }
                if (removing != null)
                    cameras.RemoveAll(c => removing.Contains((c.Cell, c.N)));
            }
            return cameras;
        }

        /// Removes a placed camera; null on success, else the refusal.
        public string RemoveTimelapse(string cell, long n)
        {
            // An empty cell or a non-positive n is refused before anything is sent.
            if (string.IsNullOrEmpty(cell) || n <= 0) return "decor-invalid";
            var (sent, _, reason) = Submit(new JObject { ["type"] = "decor.remove", ["cell"] = cell, ["n"] = n }, null, true);
            if (!sent) return reason ?? "decor-missing";
            // A removal can change what is refused at a spot, so the next refusal is asked afresh.
            timelapseRefusalWorld = null;
            // Removing the camera this session just placed also ends the aiming state.
            if (timelapsePlacedKey is { } placedKey && placedKey.Item1 == cell && placedKey.Item2 == n)
                EndTimelapse();
            // The store gets the camera list with pending removals already filtered out.
            TimelapseStore.SyncCameras(TimelapseWorldKey, TimelapseSiteId, TimelapseCameras(), null, null);
            return null;
        }

        /// <summary>
        /// Scans the cell's items from the end and returns the n of the last timelapse camera that
        /// has an integer n. Returns null when the hex or its items array is missing.
        /// </summary>
        static long? LatestCameraNumber(JObject world, string cell)
        {
            if ((WorldCells.Hex(world, cell) as JObject)?["decor"]?["items"] is not JArray items) return null;
            for (int i = items.Count - 1; i >= 0; i--)
                if (items[i] is JObject item && (string)item["item"] == "timelapse-camera" &&
                    item["n"]?.Type == JTokenType.Integer)
                    return item["n"].Value<long>();
            return null;
        }

        static JObject TimelapseAction(SiteData.Cell cell, long x, long z, long? floor, long? on,
            int yaw, int pitch, int fov, int hour)
        {
            var action = new JObject
            {
                ["type"] = "decor.place",
                ["cell"] = cell.index,
                ["item"] = "timelapse-camera",
                ["palette"] = 0,
                ["x"] = x,
                ["z"] = z
            };
            // floor and on are left out of the action when they have no value.
            if (floor.HasValue) action["floor"] = floor.Value;
            if (on.HasValue) action["on"] = on.Value;
            action["yaw"] = yaw;
            action["pitch"] = pitch;
            action["fov"] = fov;
            action["hour"] = hour;
            return action;
        }

        public List<string> CoachMarks { get; set; }
        public List<string> CoachRing { get; set; }

        /// What the guide marks on the site: the coach's own marks when a walkthrough
        /// leads, otherwise the tutorial's hexes. Empty while the player holds an item.
        public List<string> GuideMarks(TutorialGuide.YardGoal? marked, bool held)
        {
            // Nothing is marked while an item is held. Soldera and orchard walkthroughs use a copy of
            // CoachMarks when it is set.
            var tut = Tutorial;
            if (tut == null || held) return new List<string>();
            if ((tut.IsSoldera || tut.IsOrchard) && CoachMarks is { } coach)
                return new List<string>(coach);
            // Before the goal step the live World is read; from the goal step on, the confirmed
            // world is read, falling back to World.
            JObject shown = tut.Step < tut.GoalStep ? World : ConfirmedWorld ?? World;
            return TutorialGuide.Hexes(tut, shown, Site, Catalog, Selection, marked);
        }

        /// The hexes a tutorial focuses on: the marked ones where there are any, else
        /// those of the tutorial's current area.
        public static IReadOnlyList<string> TutorialFocus(Tutorial tutorial, IReadOnlyList<string> marked)
        {
            // No focus when there is no tutorial, once it is won, or when its area is "all".
            // Marked hexes always win over the area.
            if (tutorial == null || tutorial.Won || tutorial.Area == "all")
                return Array.Empty<string>();
            if (marked != null && marked.Count > 0) return marked;
            if (tutorial.IsSoldera || tutorial.IsOrchard) return Array.Empty<string>();
            var site = tutorial.Site;
            switch (tutorial.Area)
            {
                case "start": return new[] { site.startHex };
                // area2 returns the start hex first, followed by the area2 hexes.
                case "area2": return site.area2.Prepend(site.startHex).ToList();
                case "yard": return site.yard;
                default: return Array.Empty<string>();
            }
        }

        /// The Tutorial over the world on screen, cached by world identity so the hexes
        /// do not re-read every setting each frame.
        public Tutorial Tutorial
        {
            get
            {
                var w = World;
                // Rebuilt only when the World reference changes; a new object with the same
                // content still triggers a rebuild.
                if (!ReferenceEquals(w, tutorialWorld))
                    (tutorialWorld, tutorialNow) = (w, Tutorial.Of(Site, w));
                return tutorialNow;
            }
        }

        public bool WorldTimeStands => worldTimeStands;

        /// Whether the world stands still: the tutorial paused it, a pause is wanted
        /// here, or a pause asked of a connected session is still pending.
        void SyncWorldTimeStands(JObject world = null)
        {
            // A given world gets a fresh Tutorial that is not cached; with no world the cached one
            // is used.
            var t = world != null ? Torlavex.Play.Tutorial.Of(Site, world) : Tutorial;
            bool self = pauseWanted && t is { Pausable: true };
            bool stood = t is { Paused: true };
            // Counts only while connected and while a pending tutorial.pause step with paused true
            // is still queued.
            bool asked = t is { Pausable: true } && Session is { Connected: true } && HasPendingPauseStart();
            worldTimeStands = self || stood || asked;
        }

        bool HasPendingPauseStart()
        {
            var pending = Session?.Pending;
            if (pending == null) return false;
            for (int i = 0; i < pending.Count; i++)
                if ((string)pending[i]["type"] == "tutorial.pause" &&
                    (bool?)pending[i]["paused"] == true) return true;
            return false;
        }

        /// Asks the world to pause or run again. While the world still stands after a
        /// run was asked, the ask is repeated at most every five seconds.
        public void AskPause(bool wanted)
        {
            var t = Tutorial;
            // Wanting a pause is forced to false when there is no tutorial or it is not pausable.
            wanted &= t != null && t.Pausable;
            pauseWanted = wanted;
            // Sends when the wish changes. It also resends a request to run when the world still
            // stands 5 seconds after the last ask: asked at 10.0 s, no resend at 14 s, a resend at
            // 15.0 s.
            if (wanted != pauseAsked || (!wanted && t != null && t.Paused && Time.realtimeSinceStartup - pauseAskedAt >= PauseRetrySeconds))
            {
                pauseAsked = wanted;
                pauseAskedAt = Time.realtimeSinceStartup;
                var (sent, _, reason) = Submit(
                    new JObject { ["type"] = "tutorial.pause",
                        ["paused"] = wanted }, null, true);
                UnityEngine.Debug.Log("Tutorial: " + (wanted ? "Aunty's big card pauses the world" : "the world runs again") +
                    (sent ? "" : "; the request was refused (" + reason + ")") + ".");
            }
            // Runs on every call, so worldTimeStands follows the tutorial even when nothing was
            // sent.
            SyncWorldTimeStands();
        }

        /// Keeps only the hexes the tutorial lets be selected, and says so when taps are
        /// turned away.
        List<string> TutorialSelectionFilter(List<string> ids, SelectOp op)
        {
            // Removals, a single-hex Set, and tutorials with no selectable set pass through
            // unchanged.
            if (op == SelectOp.Remove || TutorialGuide.Selectable(Tutorial, World, Site, Catalog) is not { } blue
                || (op == SelectOp.Replace && ids.Count == 1))
                return ids;
            // A toggle of a hex that is already selected is kept so it can still be deselected.
            var kept = ids.Where(id => blue.Contains(id) || (op == SelectOp.Toggle && selection.Contains(id))).ToList();
            if (kept.Count == ids.Count) return ids;
            // The tip is shown at most once every 1.5 seconds of unscaled time, however many taps
            // are turned away.
            if (UnityEngine.Time.unscaledTime - tutorialTipAt > 1.5f)
            {
                tutorialTipAt = UnityEngine.Time.unscaledTime;
                ReportProblem("Only gold hexes can be added now.");
            }
            // When every hex was turned away the result is null, not an empty list.
            if (kept.Count == 0) return null;
            return kept;
        }

        /// Drops whatever is selected that is not on the tutorial's hexes now, but never
        /// what the same click is adding.
        void DropLookedAtHexes(IReadOnlyCollection<string> joining)
        {
            var blue = TutorialGuide.Selectable(Tutorial, World, Site, Catalog);
            if (blue == null) return;
            // The hexes in joining survive even when they are not selectable.
            selection.RemoveWhere(id => !blue.Contains(id) && !joining.Contains(id));
        }

        /// Puts back what a tutorial step wants selected: whatever else a stray tap
        /// knocked in is pushed out.
        public void KeepTutorialSelection()
        {
            var blue = TutorialGuide.Selectable(Tutorial, World, Site, Catalog);
            if (blue == null) return;
            var stray = selection.Where(id => !blue.Contains(id)).ToList();
            // Stray hexes are removed through ApplySelection rather than directly.
            if (stray.Count > 0)
                ApplySelection(stray, SelectOp.Remove, true);
            // Recorded after the removal, so the second list is the selection that remains.
            TutorialSelectionKeptForTest = (stray, selection.ToList());
        }

        /// Outcome of the last `KeepTutorialSelection`: the hexes it dropped and what the
        /// selection was after that (tests only).
        public (List<string>, List<string>)? TutorialSelectionKeptForTest { get; private set; }
    }
}
