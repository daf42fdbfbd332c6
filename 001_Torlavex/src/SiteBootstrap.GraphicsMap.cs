/*
 * Watches the tutorial's field state and swings the field between open and closed. It keeps camera
 * panning on the land, builds each gate's geometry and its wall-top bird perches, and runs the
 * graphics review map. That map connects a session for a test's world, frames the camera, sets
 * time, sky and month, and places the test's goats and chickens, then restores the player's own
 * picture and world on Leave. Safe-start markers bracket a start's world load so a start that
 * never finished can come up without its world. A command-line-aware flag decides world caching,
 * and per-session keys file cached worlds. Flags such as graphicsRequesting, graphicsLeaving and
 * graphicsWaitSession are shared across the map's async steps, so their set and reset order
 * matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Torlavex
{
    public sealed partial class SiteBootstrap : MonoBehaviour, ISiteHost, ICharacterCreator, ICharacterLab, IDogLab, IFieldOpening, IGraphicsMap
    {
        /// <summary>
        /// Fails with a message when no Dog Lab stage is open; otherwise the stage's own capture
        /// supplies both the result and the error text.
        /// </summary>
        bool Torlavex.Play.IDogLab.CaptureDogScreenshot(string outputPath, out string error)
        {
            if (dogLabStage == null) { error = "Dog Lab stage is not open."; return false; }
            return dogLabStage.CaptureScreenshot(outputPath, out error);
        }

        /// <summary>
        /// While true, FollowFieldState starts no further redraw, so a swing already under way is
        /// never doubled.
        /// </summary>
        public bool FieldRedrawing { get; private set; }
        public event Action<bool> FieldDrawingChanged;
        /// <summary>
        /// The most recent turn-around: when the open gates were first seen closed,
        /// how many frames they were closed, when the redraw began, whether the close
        /// was seen by polling, and how long the whole swing took.
        /// </summary>
        public (double firstClosedAt, int framesClosed, double redrawAt,
            string detectedVia, double seconds)? LastFieldRedraw { get; private set; }
        /// <summary>
        /// Follows the field's drawn state as a player leaves it: a run that began
        /// with the sign on board sees it erased out in plain view when the chalk is
        /// a second worth of dust, its birds flown, its inscription done. Both ways.
        /// </summary>
        void FollowFieldState(JObject world)
        {
            // A site whose tutorial defines no field has nothing to follow, whether the definition
            // is null or empty.
            var definition = Site?.tutorial?.field;
            if (definition == null || definition.Count == 0) return;
            // Skipped while a redraw runs, while building, or before a view exists, so the
            // comparison below only runs against a settled scene.
            if (world == null || FieldRedrawing || Building || View == null) return;
            // The read that replaced these lines ran on every state read: each
            // evaluated every action card and every condition in the tutorial's set —
            // dictionary walks and plant scans, and rebuilding the list matched by
            // eleven steps' conditions alone — out of a fresh descendant scan of the
            // whole world tree. The gate and the chickens read once and still read
            // once (docs/play.md, 2026-08-11), which a watcher ticking every frame
            // would have undone.
            var open = Tutorial.FieldOpen(Site, world);
            // A redraw starts only when the tutorial's verdict differs from what is drawn; for
            // example, drawn closed (false) with the tutorial now reporting open (true) starts a
            // redraw toward open, while equal values do nothing.
            if (open != Site.FieldDrawnOpen) StartCoroutine(RedrawField(open));
        }

        /// <summary>Pan stays on the stewarded land: the plots plus their frame.
        /// The gates open on the stewardship boundary when the month draws it; the letters it bounds
        /// are the court's (docs/locations.md); otherwise the site's own boundary, as before.</summary>
        void SetPanLimits()
        {
            // The dome view opens on the camera's AABB — the project's straight
            // hexes — so a field drawn out to its round boundary (the pacific
            // flight's does; docs/locations.md names the court's letters as its
            // edge) lost the corners between the two. Its own outline is part
            // of the view (the showcase, 2026-08-08), so take it and what it
            // adds: it can only make the opening view wider. The box still
            // bounds — it contains the shape.
            var x0 = float.MaxValue; var x1 = float.MinValue;
            // Seeded with the extremes so the first cell sets both ends of each range.
            var z0 = float.MaxValue; var z1 = float.MinValue;
            foreach (var c in Site.ProjectCells)
            { x0 = Mathf.Min(x0, c.x); x1 = Mathf.Max(x1, c.x); z0 = Mathf.Min(z0, c.z); z1 = Mathf.Max(z1, c.z); }
            // Site x maps to the rect's x and site z to its y; cells spanning x 0..10 and z -5..5
            // give a rect at (0, -5) with width 10 and height 10.
            CameraController.PanBounds = Rect.MinMaxRect(x0, z0, x1, z1);
            // A fresh list on every call keeps an earlier outline's points from piling up in
            // PanArea.
            CameraController.PanArea = new List<Vector2>();
            // The stewardship outline is used only when the field is drawn open and that outline
            // has at least three points, enough to enclose an area; otherwise the site's own
            // boundary applies.
            var outline = Site.FieldDrawnOpen && Site.stewardshipBoundary != null && Site.stewardshipBoundary.Count > 2
                        ? Site.stewardshipBoundary : Site.boundary;
            // With no outline at all, PanArea stays empty and only the box bounds the pan.
            if (outline != null)
                foreach (var p in outline) CameraController.PanArea.Add(new Vector2(p.x, p.z));
        }

        /// <summary>
        /// The host serves as its own field-opening, so all the members below share this object's
        /// state.
        /// </summary>
        IFieldOpening Torlavex.Play.ISiteHost.FieldOpening => this;

        bool Torlavex.Play.IFieldOpening.Redrawing => FieldRedrawing;

        /// <summary>
        /// Returns how long the flip will run, or zero when nothing is started.
        /// </summary>
        float Torlavex.Play.IFieldOpening.StartFlip()
        {
            // Any running flip is torn down first, so at most one FieldFlip exists at a time.
            StopFieldFlip();
            // A flip is only attached over a field currently drawn open, and only when there is a
            // world root to hang it on.
            if (Site?.FieldDrawnOpen != true || WorldRoot == null) return 0f;
            // Quest one's closed field is the case that mattered: the old
            // route dealt only the open field's chalk lines and bail
            // buckets, so closing it left the sign standing and refused to
            // wind the flag down.
            fieldFlip = FieldFlip.Attach(WorldRoot, Site, GroundY, ghostMaterial);
            // Attach can produce no flip, in which case callers get zero seconds.
            return fieldFlip != null ? fieldFlip.Seconds : 0f;
        }

        bool Torlavex.Play.IFieldOpening.Flipping => fieldFlip != null && fieldFlip.Running;

        void Torlavex.Play.IFieldOpening.StopFlip() => StopFieldFlip();

        /// <summary>
        /// A value pins the gates at that openness; null releases the hold and snaps them to fully
        /// open (1) when the field is drawn open, or shut (0) otherwise.
        /// </summary>
        void Torlavex.Play.IFieldOpening.HoldGates(float? amount)
        {
            // The held amount is kept even when no gates exist yet.
            gatesHeld = amount;
            SiteProps.SwingingGates gates = SiteProps.Gates;
            if (gates != null) gates.SetOpen(amount ?? (Site?.FieldDrawnOpen == true ? 1f : 0f));
        }

        /// <summary>
        /// Rebuilt on every read from the site data, so each access returns a new list.
        /// </summary>
        IReadOnlyList<FieldGate> Torlavex.Play.IFieldOpening.Gates => FieldGates(Site, GroundY);

        int Torlavex.Play.IFieldOpening.StartGateBirds(IReadOnlyList<Vector3> perches, Vector3 eye, float holdSeconds)
        {
            // Gives zero birds when there is no living-world component.
            return living?.StartGateBirds(perches, eye, holdSeconds) ?? 0;
        }

        void Torlavex.Play.IFieldOpening.StopGateBirds(bool immediate) => living?.StopGateBirds(immediate);

        int Torlavex.Play.IFieldOpening.GateBirdsLanded => living?.GateBirdsLanded ?? 0;

        /// <summary>The site's gates as field gates, each carrying where its walls meet it — the walls being
        /// the signs (impromptu: on the land). Kaiwiki drives by them; a test reads the seams it stakes.
        /// Laid from the project's own gates list: the ordinary hexes hang no fence, and the old map
        /// read the terrain's obstacles, whose projection name placement and rules still spell with their
        /// old geometry; so the tested distances stood while the rendered letters moved on.</summary>
        public static List<FieldGate> FieldGates(SiteData site, System.Func<float, float, float> ground)
        {
            // ground maps a site (x, z) pair to a terrain height; every point below is lifted onto
            // it.
            var raw = new List<FieldGate>();
            // Only the one site id named here, and only with obstacle data, yields gates; anything
            // else gives an empty list.
            if (site?.siteId != "backyard" || site.animalObstacles == null) return raw;
            // Walls are loaded at most once, on the first gate actually found, so sites without
            // gates never read them.
            List<SiteGardenFeatures.RockWallLine> walls = null;
            foreach (var o in site.animalObstacles)
            {
                // Only wooden gates with at least three points form a shape; other obstacles and
                // short outlines are skipped.
                if (o.kind != "wooden-gate" || o.points is not { Count: >= 3 }) continue;
                // The outline is flattened to site x and z, dropping height, for the planar maths
                // below.
                var apex = new Vector2[o.points.Count];
                for (int i = 0; i < apex.Length; i++)
                    apex[i] = new Vector2(o.points[i].x, o.points[i].z);
                // GateAxes supplies the gate's middle point and the direction it spans; its third
                // value is unused here.
                var (middle, along, _) = GateAxes(apex);
                var world = Gateway(apex).Item2; // The outward normal, by its own name.
                float half = 0f;
                // half is the largest absolute projection of any outline point onto along;
                // projections of -1.2, 0.3 and 1.5 give 1.5.
                foreach (var p in apex) half = Mathf.Max(half, Mathf.Abs(Vector2.Dot(p - middle, along)));
                var points = new List<Vector3>();
                // Every point is set on the terrain at its own spot and converted into Unity
                // space.
                void Flat(Vector2 corner) => points.Add(SiteFrame.ToUnity(corner.x, ground(corner.x, corner.y), corner.y));
                foreach (var p in apex) Flat(p);
                // These two extra corners sit at both ends of the span, set back by half against
                // the outward direction, closing the shape behind the gate.
                Flat(middle + along * half - world * half);
                Flat(middle - along * half - world * half);
                // Converting two points one normal apart and subtracting turns the site-space
                // normal, reversed, into a Unity-space direction, whatever axis change SiteFrame
                // makes; height is zeroed so it stays level.
                var drift = SiteFrame.ToUnity(middle.x - world.x, 0f, middle.y - world.y) - SiteFrame.ToUnity(middle.x, 0f, middle.y);
                drift.y = 0f;
                // The gate's reference point sits 0.65 above the terrain at its middle.
                var ahead = SiteFrame.ToUnity(middle.x, ground(middle.x, middle.y) + 0.65f, middle.y);
                walls ??= SiteGardenFeatures.LoadRockWalls(site.siteId);
                // Each gate carries its reference point, unit direction, outline, obstacle id and
                // perches; the perch list may be empty.
                raw.Add(new FieldGate(ahead, drift.normalized, points, o.id,
                    GateWallPerches(middle, along, half, walls, ground)));
            }
            return raw;
        }

        /// <summary>
        /// Where a gate's two birds stand: one on each arm's stones as they go
        /// out from that side of the swing — the wall's own highest surface
        /// under the spot, so a sloped wall puts its bird on its crest — or
        /// nowhere, where a side has no wall. Further along than two stones
        /// read as standing at the gate but are not; no wall built there
        /// leaves the house birds to perch where they always did.
        /// </summary>
        public static List<Vector3> GateWallPerches(Vector2 middle, Vector2 along, float half,
            IReadOnlyList<SiteGardenFeatures.RockWallLine> walls, System.Func<float, float, float> ground)
        {
            // The result holds one perch per entry of GatePerchSpots, or none at all.
            var perches = new List<Vector3>();
            // Every bird has a body: on a g.sens site the line borders nothing at all,
            // and a bird the AI drives nowhere floats where it has been put — which
            // on a stone wall was for the whole month the stones were vectors
            // (docs/plants.md: 2026-08-05). A wall with no path at all is a care
            // state: "this gate has no wall" names neither family, and bundling both
            // gates' walls to carry a link nothing reads (2026-08-12) restarted the
            // flap only when some other wall edit moved the shared hash. And when no
            // gate has them — every unstaked site then sends its two birds to the
            // house's former spot.
            if (walls == null || walls.Count == 0) return perches;
            // Each arm's working line is the wall's own height over the middle-line
            // work — one gate's links sum weigh-and-lines, another prefabs — so the
            // work is built once, and the perch reads it wherever its spot falls.
            var lines = new List<(List<Vector2> line, float height)>();
            // Each usable wall's middle line is taken once here, so the per-spot search below only
            // walks segments.
            foreach (var wall in walls)
            {
                var line = wall?.Points;
                // A missing wall, or one with fewer than two points, has no segment and is left
                // out.
                if (line == null || line.Count < 2) continue;
                lines.Add((wall.MiddleLine(), wall.Height));
            }
            // A string's length spurs height too, so each bird stands where its
            // spot is nearest a live wall, clamped to the arm's own end: the two
            // apexes are themselves vectors, and a string half the visible stub's
            // length below them hops two screens when a built wall's finish sits
            // a few centimetres under the stale plan.
            // Neither end past the middle spreads both birds onto the one wall.
            foreach (var (beyond, side) in GatePerchSpots)
            {
                // With half 1.5, beyond 0.5 and side -1, the spot lies 2 units from the middle
                // toward the negative end of along.
                var spot = middle + along * side * (half + beyond);
                // Infinity means no segment has been measured yet; an empty lines list leaves it
                // there and the reach test below rejects the spot.
                var found = float.PositiveInfinity;
                Vector2 foot = default;
                float top = 0f;
                foreach (var arm in lines)
                    for (int i = 0; i + 1 < arm.line.Count; i++)
                    {
                        var a = arm.line[i]; var b = arm.line[i + 1];
                        // The floor on the squared length stops a zero-length segment from
                        // dividing by zero; the clamp then pins its foot to the start.
                        var denom = Mathf.Max((b - a).sqrMagnitude, 1e-6f);
                        // Clamping keeps the foot on the segment: a=(0,0), b=(4,0) and spot=(5,1)
                        // give 20/16 = 1.25, clamped to 1, so the foot is (4,0) at about 1.41
                        // away.
                        var along_ = Mathf.Clamp01(Vector2.Dot(spot - a, b - a) / denom);
                        var at = a + (b - a) * along_;
                        var dist = (at - spot).magnitude;
                        // Strictly nearer only, so on a tie the first wall and segment found keep
                        // the perch.
                        if (dist < found) { found = dist; foot = at; top = arm.height; }
                    }
                // One side out of reach drops both perches, so a gate never ends up with a single
                // bird.
                if (found > GatePerchReach) return new List<Vector3>(); // No wall this side: none no more.
                // The bird stands at terrain height plus the wall's height scaled by WallStoneTop,
                // taken at the nearest point on the wall line.
                perches.Add(SiteFrame.ToUnity(foot.x, ground(foot.x, foot.y) + top * WallStoneTop, foot.y));
            }
            return perches;
        }

        /// <summary>The test's handle on the beat: whether it is redrawing, and the chalk
        /// still drawing on a flip (null once it has dried — the frame is read, not waited on).</summary>
        public FieldFlip FieldFlipForTest => fieldFlip;

        /// <summary>
        /// Clearing the reference right away makes Flipping false this frame, since Unity only
        /// removes a destroyed object at the end of the frame.
        /// </summary>
        void StopFieldFlip()
        {
            if (fieldFlip != null) Destroy(fieldFlip.gameObject);
            fieldFlip = null;
        }

        bool IGraphicsMap.OnMap => GraphicsMapShown;

        /// <summary>
        /// A connection error always clears Busy; otherwise it holds while requesting or leaving,
        /// while the map is set but not yet shown, or while the watched session is current and its
        /// world has not shown.
        /// </summary>
        bool IGraphicsMap.Busy => ConnectionError == null
            && (graphicsRequesting || graphicsLeaving || (graphicsMap != null && !GraphicsMapShown)
                || (graphicsWaitSession != null && Session == graphicsWaitSession && !WaitedWorldShown));

        /// <summary>
        /// No busy text is given when the map is not busy, even if an older text is still stored.
        /// </summary>
        string IGraphicsMap.BusyText => ((IGraphicsMap)this).Busy ? graphicsBusyText : null;

        /// <summary>
        /// Falls back to an empty list, so callers never see null.
        /// </summary>
        IReadOnlyList<GraphicsTest> IGraphicsMap.Tests => graphicsMap?.Tests ?? NoTests;
        GraphicsTest IGraphicsMap.Current => graphicsMap == null ? null : graphicsCurrent;
        /// <summary>
        /// An explicit problem wins; a connection error only reports here while the map is open.
        /// </summary>
        string IGraphicsMap.Problem => graphicsProblem
            ?? (graphicsMap != null && ConnectionError != null
                ? "The graphics test map's world did not connect: " + ConnectionError : null);
        /// <summary>
        /// Shown needs all of these together: a map, this being its site, the watched session in
        /// use, its world up, and the director neither traveling nor under cover.
        /// </summary>
        public bool GraphicsMapShown => graphicsMap != null && siteId == graphicsMap.Site
            && Session != null && Session == graphicsWaitSession
            && WaitedWorldShown
            && !(Director != null && (Director.Traveling || Director.Cover.Active));

        bool WaitedWorldShown
        {
            get
            {
                // Latched: once seen, it stays true until WatchGraphicsMapSession resets it for a
                // new session.
                if (graphicsWaitShown) return true;
                // Assigns and returns together; the world counts as shown once a snapshot has
                // arrived and nothing is still preparing, showing or building.
                return graphicsWaitShown = graphicsWaitArrived && View?.World != null
                    && !PreparingWorld && !View.ShowingWorld && !Building;
            }
        }
    
        // The map asks for its test by name, and (by a call) for the world when
        // it leaves for one. A test that will not happen goes nowhere: leaving
        // for a world we hold reloads it now; leaving for one we do not hold
        // travels the player there first — their own world afterward.
        async Task OpenGraphicsMapAsync(string map)
        {
            // A second open while the world is still being prepared is ignored.
            if (graphicsRequesting) return;
            // The session's client asks the server to build the map on this site, under the
            // map's own namespace (POST debug/graphics-map), and the reply lists its tests.
            var client = Session?.Client;
            if (client == null) { graphicsProblem = "The graphics test map needs this site's world connected first."; return; }
            var mapNamespace = GraphicsTests.MapNamespaceFor(authority.WorldNamespace);
            ConnectionError = null;
            // The finally releases the flag even when preparation throws, so later opens are not
            // blocked for good.
            graphicsRequesting = true;
            JObject reply;
            try { reply = await client.PostGraphicsMapAsync(mapNamespace, siteId, System.Threading.CancellationToken.None, map); }
            catch (Exception error)
            {
                var refusal = error as AuthorityException;
                graphicsProblem = GraphicsTests.RefusalText(refusal?.Status ?? 0, refusal?.Reply, error.Message);
                return;
            }
            finally { graphicsRequesting = false; }
            var tests = GraphicsTests.Parse(reply?["tests"]);
            // An empty set of tests reports the failure and connects nothing.
            if (tests.Count == 0) { graphicsProblem = "No graphics tests: the server's graphics test map has none."; return; }
            // Placements the map's hexes refused stay as the problem while the map is open.
            graphicsProblem = GraphicsTests.RefusedText(reply["refused"]);
            // The first open and a move between tests get different busy texts.
            graphicsBusyText = graphicsMap == null ? "Opening the graphics tests…" : "Moving through the world…";
            // Only the first open records the player's site and picture; moving between tests
            // keeps that first record, so Leave restores what was there before the map.
            if (graphicsMap == null)
            {
                ownSite = siteId;
                // Without Lighting, 15 is stored as the hour and no time-following is recorded.
                pictureBeforeMap = (
                    relinquish: Lighting != null && Lighting.advanceTime,
                    hour: Lighting != null ? Lighting.hour : 15f,
                    sky: Seasons.WeatherChoice,
                    month: Seasons.MonthChoice);
            }
            // Each test arrives off the connection for its own world — every
            // arrival a Watch, so no test's stray could push its portal through
            // the Director's guard (and nothing else did: on the touch logs a
            // test's world framed up as the course went down, 2026-07-06) — so
            // the test waits where it lands for that world's own frame.
            graphicsMap = new GraphicsMapVisit { Namespace = mapNamespace, Site = siteId, Tests = tests };
            graphicsCurrent = null;
            // With leaving cleared, the watch takes the new session only because its namespace
            // matches the map's. graphicsMap is set before SessionConfig is built, so the session
            // connects to the map's namespace rather than the player's.
            graphicsLeaving = false;
            RetireSession(); Session = null;
            await ConnectAsync();
        }
    
        // The world a test names for itself wins; any other world passes its
        // own namespace through unchanged.
        string WorldNamespaceFor(string site, string own)
            => graphicsMap != null && site == graphicsMap.Site ? graphicsMap.Namespace : own;

        AuthorityConfig SessionConfig()
        {
            // The map's namespace applies only when the current site is the map's site.
            var world = WorldNamespaceFor(siteId, authority.WorldNamespace);
            // A changed namespace gets its own config; null or an unchanged one keeps the launch
            // authority as it is.
            return world != null && world != authority.WorldNamespace ? authority.WithWorld(world) : authority;
        }

        void WatchGraphicsMapSession(WorldSession session)
        {
            // A session is watched only if it is the map's world, or if it is the first session
            // after a Leave.
            if (!(graphicsMap != null && session.Client.WorldNamespace == graphicsMap.Namespace) && !graphicsLeaving) return;
            // The leaving flag is spent on this one session, so later sessions are not watched by
            // accident.
            graphicsLeaving = false;
            graphicsWaitSession = session;
            graphicsWaitArrived = false;
            graphicsWaitShown = false;
            // The identity check means a replaced session's late snapshot cannot mark the current
            // one as arrived.
            session.SnapshotChanged += _ =>
            {
                if (graphicsWaitSession == session) graphicsWaitArrived = true;
            };
        }
    
        /// <summary>
        /// The task is not awaited; its outcome reaches callers only through Problem, Busy and
        /// OnMap.
        /// </summary>
        void Torlavex.Play.IGraphicsMap.OpenMap(string map) => OpenGraphicsMapAsync(map);
    
        void Torlavex.Play.IGraphicsMap.Leave()
        {
            // Braking wheels (2026-07-06): repnow rides every Leave press, the
            // old return ran once, and a second press then opened a connection
            // that no later path (which saw the map gone) ever closed — a siren
            // that then beat the site's own arrival back onto the map.
            if (graphicsMap == null || graphicsRequesting) return;
            // Clearing the map first makes a repeated Leave return at the guard above.
            graphicsMap = null;
            graphicsCurrent = null;
            graphicsProblem = null;
            graphicsBusyText = "Back to your world…";
            // The picture is restored before any reconnect or travel begins.
            RestorePictureAfterMap();
            // Falls back to the current site when no own site was recorded.
            var site = ownSite ?? siteId;
            ownSite = null;
            // Set so that whichever session comes next, by reconnect or by travel, is taken by
            // WatchGraphicsMapSession.
            graphicsLeaving = true;
            // Already on the player's site: the old session is retired and a fresh connection
            // made; otherwise the player travels there through the globe.
            if (site == siteId) { RetireSession(); Session = null; ConnectAsync(); }
            else StartCoroutine(TravelForGraphicsMap(site));
        }
    
        void RestorePictureAfterMap()
        {
            // Clouds, the scale post and the lens are reset even when no picture was saved.
            VolumetricCloudsURP.VolumetricCloudsPass.DriftHeld = false;
            graphicsPost?.Hide();
            if (CameraController != null) CameraController.SetRestLens(42f);
            // Nothing further is restored when no picture was recorded; clearing it below makes a
            // second call do only the resets above.
            if (pictureBeforeMap is not var (relinquish, hour, sky, month)) return;
            pictureBeforeMap = null;
            if (Lighting != null)
            {
                // Time-following is handed back as it was; a fixed hour is set only if time was
                // not following the world.
                Lighting.advanceTime = relinquish;
                if (relinquish) Lighting.FollowWorldHour();
                else Lighting.SetHour(hour);
                Lighting.Apply();
            }
            Seasons?.ChooseWeather(sky);
            Seasons?.ChooseMonth(month);
        }
    
        IEnumerator TravelForGraphicsMap(string site)
        {
            // Without a director there is no way to travel, so the map reports the failure.
            if (Director == null) { GraphicsTripFailed("The graphics test map is at " + site + ": travel there first."); yield break; }
            Director.ReturnToGlobe();
            // The deadline runs on real time, so it holds even when game time is paused or scaled.
            var until = Time.realtimeSinceStartup + WorldForPacksSeconds;
            while ((Director.Current != Torlavex.Globe.GameDirector.Mode.Globe || Director.Traveling) && Time.realtimeSinceStartup < until) yield return null;
            // Checked again after the loop because it also ends when the deadline passes.
            if (Director.Current != Torlavex.Globe.GameDirector.Mode.Globe) { GraphicsTripFailed("The trip to " + site + " did not start: the planet view did not open within " + (int)WorldForPacksSeconds + " s."); yield break; }
            Director.Enter(site);
        }
    
        void GraphicsTripFailed(string why)
        {
            graphicsProblem = why;
            // The map is dropped only if the player is not already on its site, so a failed trip
            // never strands a shown map.
            if (graphicsMap != null && siteId != graphicsMap.Site) { graphicsMap = null; RestorePictureAfterMap(); }
            graphicsLeaving = false;
            Debug.LogError("Graphics test map: " + why);
        }

        // A test's animals stand where its site's terrain holds the spot, as the
        // animal stones do and for the same reason: every spot's host was checked
        // to hold it this cycle, and a spot elsewhere is the defect. They keep
        // their ground after the test's own world comes up (docs/locations.md).
        void TendGraphicsAnimals()
        {
            // Animals are wanted only while the map is shown and its current test lists some.
            var wanted = graphicsMap != null && graphicsCurrent?.animals != null && GraphicsMapShown ? graphicsCurrent : null;
            // Nothing wanted and nothing placed: nothing to do.
            if (wanted == null && graphicsAnimalsOf == null) return;
            // A new test or a new view removes the goats from the view that holds them, since they
            // belong to that view.
            if (wanted != graphicsAnimalsOf || View != graphicsGoatView)
            {
                if (graphicsGoatView != null && graphicsGoats.Count > 0) graphicsGoatView.RemoveReviewGoats(graphicsGoats);
                graphicsGoats.Clear();
                graphicsGoatView = null;
            }
            // The chickens are pinned where their home's world is the one standing.
            var scene = wanted != null ? Animals?.Scene : null;
            // A new test or a changed flock scene unpins the old scene before any new pin.
            if (wanted != graphicsAnimalsOf || scene != graphicsChickenScene)
            {
                graphicsChickenScene?.Pin(null);
                graphicsChickenScene = null;
            }
            graphicsAnimalsOf = wanted;
            // With nothing wanted, the clean-up above is all that happens.
            if (wanted == null) return;
            // Their matrix takes a beat to come up: try each frame until it is there.
            if (graphicsGoatView == null && View != null && View.ReviewGoatsReady)
            {
                // The view is recorded even if some goats fail, so placement is not retried on
                // later frames.
                graphicsGoatView = View;
                // A test without goats places none.
                var goats = wanted.animals.goats ?? new List<GraphicsTest.AnimalPlace>();
                for (int i = 0; i < goats.Count; i++)
                {
                    // The index selects each goat's facing, so goats at the same spot still face
                    // as the test lists them.
                    var standing = View.AddStandingReviewGoat(new Vector2(goats[i].x, goats[i].z), goats[i].Facing(i));
                    // A goat outside every hex is logged with a 1-based number and skipped; the
                    // others still stand.
                    if (standing != null) graphicsGoats.Add(standing);
                    else Debug.LogError(FormattableString.Invariant($"Graphics test {wanted.id}: goat {i + 1} at {goats[i].x}, {goats[i].z} is in no hex of the site, so it does not stand."));
                }
            }
            // Refused when the site's flock is not in its world's index (docs/plants.md),
            // which happens for a frame or two at each world's changeover: the settling
            // sweep comes back and asks again. The flock's hex barriers put the last of
            // them in place with it, so halving its checking by moving it off this
            // read (devblog/2095) cost the chickens their hexes.
            if (graphicsChickenScene == null && scene != null)
            {
                // The scene is recorded before pinning, so the pin happens once per scene and
                // test.
                graphicsChickenScene = scene;
                var chickens = wanted.animals.chickens ?? new List<GraphicsTest.AnimalPlace>();
                scene.Pin(chickens.Select((place, i) => (new Vector2(place.x, place.z), place.Facing(i))).ToList());
                // Chickens beyond the flock's size are logged; the earlier ones still stand.
                if (chickens.Count > scene.Chickens.Length) Debug.LogError($"Graphics test {wanted.id}: it names {chickens.Count} chickens and the site's flock has {scene.Chickens.Length}, so the last ones do not stand.");
            }
        }

        void IGraphicsMap.Show(GraphicsTest test, bool eased) => ShowGraphicsTest(test, eased);

        public void ShowGraphicsTest(GraphicsTest test, bool eased)
        {
            // Nothing changes without a test or a camera controller.
            if (test == null || CameraController == null) return;
            graphicsCurrent = test;
            // Pose gives the look-at, distance, pitch and yaw the test asks for.
            var (target, distance, pitch, yaw) = GraphicsTests.Pose(test, GroundY);
            CameraController.SetRestLens(GraphicsTests.FieldOfView(test));
            // A test given in metres from the eye frames by eye position, then reads the resulting
            // target, distance and pitch back; the yaw is kept as asked.
            if (test.camera.metres is float metres)
            {
                // The current frame is saved first, because FrameEye moves the camera at once.
                var behind = CameraController.Target; var e0 = CameraController.Distance;
                var p0 = CameraController.Pitch; var y0 = CameraController.Yaw;
                CameraController.FrameEye(EyeLevel.EyeToward(GraphicsTests.Point(test, GroundY), metres, pitch, yaw), pitch, yaw);
                target = CameraController.Target; distance = CameraController.Distance; pitch = CameraController.Pitch;
                if (eased)
                {
                    CameraController.Frame(behind, e0, p0, y0); // back to the old frame to animate from
                    CameraController.GuideTo(target, distance, pitch, yaw, ObstacleTop);
                }
            }
            else if (eased) CameraController.GuideTo(target, distance, pitch, yaw, ObstacleTop);
            else CameraController.Frame(target, distance, pitch, yaw);
            // The camera's own lift carries the look-at, so the post's foot rides
            // its height back to the body it is said to stand on (brought back
            // 2026-08-19, after the lift went everywhere: the lens mark sat one
            // tenth above the feet, on Test's and on every tour's beat, and the
            // post- test could not see the difference it drew).
            var liftAt = EyeLevel.Radius(distance, EyeLevel.Weight(distance)) * Mathf.Cos(EyeLevel.OrbitPitch(pitch, distance));
            // The post appears only when the test defines one and posts are wanted; it is created
            // once under this object and reused, and hidden otherwise.
            if (GraphicsTests.Post(test, GroundY, liftAt) is var (upper, lower) && ScalePost.Wanted)
            { graphicsPost ??= ScalePost.Create(transform); graphicsPost?.At(upper, lower); }
            else graphicsPost?.Hide();
            if (Lighting != null)
            {
                // Time stops advancing so the test's hour holds.
                Lighting.advanceTime = false;
                Lighting.SetHour(test.hour);
            }
            Seasons?.ChooseWeather(GraphicsTests.Sky(test.weather));
            Seasons?.ChooseMonth(test.month);
            // Cloud drift stays held until RestorePictureAfterMap releases it.
            VolumetricCloudsURP.VolumetricCloudsPass.DriftHeld = true;
            Debug.Log("Graphics test " + test.id + ": " + GraphicsTests.Conditions(test) + ". Look: " + test.look);
        }
    
        // Whether a world set on the garden's start — the hens tend — opens
        // through the network start: only when that start last finished
        // opening this site's world (LoadMarker). After a crash or a close
        // mid-load the world itself is what hangs the next start
        // (docs/locations.md: 2026-07-13), so this start brings the site up
        // without its world; the player asks for the world with the world's
        // button, on a start that finished the same way (devblog/2091).
        bool SafeStart(bool connect, bool startOnGlobe)
        {
            // Only a start that both connects and starts on the globe is checked; any other keeps
            // its connect value.
            if (!connect || !startOnGlobe) return connect;
            var entry = LoadMarker.Found;
            // No marker, or one left by another site, lets the start connect as asked.
            if (entry == null || entry.Site != siteId) return connect;
            Debug.Log("Safe start: " + siteId + " did not finish loading last time; the start builds it without its world.");
            // A marker left by this site means its last start did not finish, so this start comes
            // up without its world.
            return false;
        }

        void BeginStartMarker()
        {
            // The flag lets EndStartMarker close only a marker that this run opened.
            startMarkerOpen = true;
            LoadMarker.Begin(LaunchServer?.Server, AuthorityConfigFor(siteId).WorldNamespace, siteId, "start");
        }

        void EndStartMarker(bool shown, string why)
        {
            // Ends the marker at most once per begin; later calls do nothing.
            if (!startMarkerOpen) return;
            startMarkerOpen = false;
            LoadMarker.End(siteId, "start", shown, why);
        }

        void TickLoadMarker()
        {
            // The marker closes as shown once a world exists and nothing is still building,
            // preparing or showing it.
            if (startMarkerOpen && !Building && View?.World != null && !PreparingWorld && !View.ShowingWorld)
                EndStartMarker(true, "the start showed its world");
        }

        public static int WorldCacheFilesForgotten { get; private set; }

        /// <summary>
        /// Read once and cached. A "-worldCache" value of on or off, in any case, decides; any
        /// other value or none enables caching unless a capture, self-test, benchmark, flythrough,
        /// load benchmark or screenshot run was requested.
        /// </summary>
        public static bool WorldCacheEnabled
            => worldCacheEnabled ??= (LaunchArguments.Value("-worldCache")?.ToLowerInvariant() switch
            {
                "on" => true,
                "off" => false,
                _ => !PlayerCapture.Requested && !PlayerSelfTest.Requested && !PlayerBenchmark.Requested
                    && !Play.Flythrough.Requested && !LoadBenchmark.Requested && !WindowScreenshot.Requested,
            });

        /// <summary>
        /// The bench swaps the address at runtime between scenarios (R); the
        /// key belongs to the session, so the address is the session's own
        /// rather than the launch configuration's. Identity-keyed sessions
        /// only — a visitor session has no key to file a world under.
        /// </summary>
        internal WorldCache.Key KeyFor(WorldSession session)
        {
            // A missing session or one without an identity key gets no key, so nothing is cached
            // for it.
            if (session?.Client.IdentityKey == null) return null;
            // The address comes from the session's client, not the launch configuration; ruleset
            // version and site-data hash can be overridden on the command line, or else use a
            // fixed default and the site's own hash.
            return new WorldCache.Key
            {
                Server = session.Client.ServerKey, Address = session.Client.BaseUrl,
                World = session.Client.WorldNamespace, Site = siteId,
                UserId = session.Client.IdentityKey,
                RulesetVersion = CommandLine("-testRulesetVersion") ?? "pac-flight-272",
                SiteDataSha256 = CommandLine("-testSiteDataSha256") ?? Site?.WorldSiteDataSha256,
            };
        }
    }
}
