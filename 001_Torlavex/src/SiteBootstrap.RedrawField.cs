/*
 * Redraws a site's field as a coroutine and moves the player from one site to another. RedrawField
 * remembers the site it started on and checks after every yield that this site is still current,
 * giving up silently if it is not. It starts the slow preparations as tasks and waits on them
 * frame by frame, then runs each main-thread drawing part in a frame of its own. SwitchSiteSteps
 * saves the controller's settings, tears down the old site's objects, rebuilds through BuildSteps
 * and AttachPlaySteps, and then restores the saved settings onto the new controller.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading.Tasks;
using Torlavex.Grass;
using Torlavex.Ground;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Torlavex
{
    public sealed partial class SiteBootstrap : MonoBehaviour,
        Play.ISiteHost, Play.ICharacterCreator, Play.ICharacterLab, Play.IDogLab, Play.IFieldOpening, Play.IGraphicsMap
    {
        /// Draws the current site's field again, open or closed: the slow preparation runs on workers, then each main-thread part gets a frame of its own,
        /// and the whole is timed and logged. Stops quietly when the site changes underneath it.
        IEnumerator RedrawField(bool open)
        {
            // Set for the whole run; the finally block clears it on every exit, including each
            // early yield break and an exception thrown by a part.
            FieldRedrawing = true;
            var site = Site;
            var total = Stopwatch.StartNew();
            var workersMs = 0d;
            var longestMs = 0d;
            var frames = 0;
            var longest = "";
            var part = new Stopwatch();

            // Stale is true once this component has been destroyed (Unity's == null) or once Site
            // no longer points to the site captured at the start.
            bool Stale() => this == null || Site != site;

            // Times one main-thread step, counts it as a frame and keeps the name of the slowest
            // step; these figures feed the log line and LastFieldRedraw.
            void Part(string name, Action work)
            {
                part.Restart();
                work();
                part.Stop();
                frames++;
                var ms = part.Elapsed.TotalMilliseconds;
                if (ms > longestMs) { longestMs = ms; longest = name; }
            }

            try
            {
                while (!Stale() && View.ShowingWorld) yield return null;
                if (Stale()) yield break;

                if (!open) StopFieldFlip();
                site.FieldDrawnOpen = open;
                // Reads ProjectCells and drops the value, so its getter runs here on the main
                // thread before any worker task starts.
                _ = site.ProjectCells;
                var wild = GrassSiteMaps.PrepareWildCover(site);
                // Null when grass is off or compute shaders are missing; the wait loop below
                // counts a null maps as done.
                Task<GrassSiteMaps> maps = !GrassRenderer.Enabled || !SystemInfo.supportsComputeShaders
                    ? null
                    : GrassSiteMaps.PrepareAsync(site, 260f, Ground?.Pads, wild);
                var restoration = RestorationField.PrepareAsync(site);
                var forestFloor = !ForestFloor.Enabled ? Task.FromResult<RestorationField>(null) : ForestFloor.PrepareAsync(site);
                RockRenderer.Prepare(this);

                while (!Stale() && (!wild.IsCompleted || maps != null && !maps.IsCompleted || !restoration.IsCompleted || !forestFloor.IsCompleted))
                    yield return null;
                if (Stale()) yield break;
                // Measured from the start, so this figure also includes the wait for the world
                // view to close, not only the worker time.
                workersMs = total.Elapsed.TotalMilliseconds;

                Part("hexes", () => DrawFieldHexes(site, wild, maps, restoration, forestFloor));
                yield return null;
                if (Stale()) yield break;

                Part("grass", () => DrawFieldGrass(maps));
                yield return null;
                if (Stale()) yield break;

                if (rockRenderer != null) DestroyImmediate(rockRenderer.gameObject);
                rockRenderer = null;
                // AttachSteps hands back the new renderer through the callback. Each MoveNext runs
                // in its own frame, and the final call that returns false still counts as one
                // frame.
                var rocks = RockRenderer.AttachSteps(this, attached => rockRenderer = attached, true);
                var more = true;
                while (more)
                {
                    Part("rocks", () => more = rocks.MoveNext());
                    yield return null;
                    if (Stale()) yield break;
                }

                Part("bird rocks", () => DrawBirdRocks(site));
                yield return null;
                if (Stale()) yield break;

                Part("canopy shadows", () => DrawCanopyShadows(site));
                yield return null;
                if (Stale()) yield break;

                Part("wildlife and camera", () => PlaceWildlifeAndCamera(site, open));
                LastFieldRedraw = (workersMs, frames, longestMs, longest, total.Elapsed.TotalMilliseconds);
                Debug.Log($"Field drawing: {site.siteId} drawn {(open ? "open" : "closed")}, {site.ProjectCellCount} hexes; workers {workersMs:0} ms, "
                    + $"then {frames} frames of main-thread parts, the longest {longestMs:0.0} ms ({longest}); {total.Elapsed.TotalMilliseconds:0} ms in all.");
                // Reached only when every part finished on an unchanged site, so listeners never
                // hear of a redraw that was abandoned.
                FieldDrawingChanged?.Invoke(open);
            }
            finally
            {
                FieldRedrawing = false;
            }

            // Runs after the finally, so FieldRedrawing is already false; it prefers the
            // controller's confirmed world and falls back to the session's.
            if (!Stale()) FollowFieldState(Controller != null ? Controller.ConfirmedWorld : Session?.World);
        }

        /// Leaves the current project for another site: the player's sound, tool, species and developer panel are carried over, everything built for the
        /// old site is torn down, and the new one is built and attached to play.
        public IEnumerator SwitchSiteSteps(string id)
        {
            // Captured before tear-down in this order: sound, tool, species, and whether the
            // developer panel was open. Item1 to Item4 below follow the same order.
            if (Controller != null)
                carried = (Controller.SoundOn, Controller.Tool, Controller.Species, Interface != null && Interface.DevPanelOpen);
            RetireSession("the player left the project", true);
            Session = null;
            GroundCoverLayout.Forget();
            traveled = true;
            VegetationSpecies.NewVisit();
            if (Interface != null) Destroy(Interface.gameObject);
            if (Controller != null) Destroy(Controller);
            if (ambience != null) Destroy(ambience.gameObject);
            Interface = null;
            Controller = null;
            boundController = null;
            heldWorld = null;
            newerThanPreparing = null;
            siteId = id;

            yield return BuildSteps(null, connectOnStart);

            // While CommandLine("-testStallSite") names this site, the switch waits here, after
            // the build and before play is attached.
            if (CommandLine("-testStallSite") == id) LoadingStatus.Set("Stalled by -testStallSite");
            while (CommandLine("-testStallSite") == id) yield return null;

            yield return AttachPlaySteps();

            using (PerfMarkers.Load("SwitchCarried").Auto())
            {
                if (carried.HasValue)
                {
                    var state = carried.Value;
                    Controller.SoundOn = state.Item1;
                    Tones.SoundOn = state.Item1;
                    // A species missing from the new site's catalog is skipped, which leaves the
                    // new controller's own choice in place.
                    if (Controller.Catalog.Species.Exists(entry => entry.id == state.Item3)) Controller.SetSpecies(state.Item3);
                    Controller.SetTool(state.Item2);
                    if (Interface != null)
                    {
                        Interface.RefreshSoundButton();
                        Interface.DevPanelOpen = state.Item4;
                    }
                }
            }
            using (PerfMarkers.Load("SwitchHeldWorld").Auto())
            {
                ApplyHeldWorld();
            }
            // Also clears the stall message set above.
            LoadingStatus.Clear();
        }
    }
}
