/*
 * Builds the configured site from its data behind the loading screen, one group of systems per
 * step: the site and its project, the asset loads, the sky, the ground, the structures, the land
 * and sea around, the mapped trees, the world view and the camera; then connects when asked. Each
 * step sets a loading line and yields a frame so the screen redraws, and records a step mark;
 * Building stays true until play is attached (FinishBuilding) or, for a synchronous Build, until
 * the last step. A build for another site first takes down what the previous build left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Torlavex.CameraControl;
using Torlavex.Grass;
using Torlavex.Ground;
using Torlavex.Live;
using Torlavex.Photo;
using Torlavex.Vegetation;
using Torlavex.World;

namespace Torlavex
{
    public sealed partial class SiteBootstrap
    {
        /// <summary>
        /// Builds siteId's site from its files and leaves Site, WorldRoot, Lighting, Seasons, Ground,
        /// Infrastructure, Vegetation, Canopies, View, CameraController and Timelapse set, with the
        /// grass maps and wild cover preparing on workers; connects the world session when
        /// <paramref name="connect"/> is set. <paramref name="targetCamera"/> defaults to the main camera.
        /// </summary>
        IEnumerator BuildSteps(Camera targetCamera, bool connect)
        {
            Building = true;
            var steps = new LoadSteps();
            var wall = Stopwatch.StartNew();

            // What an earlier build left (SwitchSiteSteps has already taken play down).
            if (WorldRoot != null) Destroy(WorldRoot.gameObject);
            // The grass and the rocks hang under this object, not under the world root.
            if (grassRenderer != null) Destroy(grassRenderer.gameObject);
            if (rockRenderer != null) Destroy(rockRenderer.gameObject);
            grassRenderer = null; rockRenderer = null;
            WorldRoot = null; Lighting = null; Seasons = null; Ground = null; Infrastructure = null;
            Vegetation = null; Canopies = null; View = null;
            DrawnGround.Surface = null;

            LoadingStatus.Set("Reading the site");
            yield return null;
            using (PerfMarkers.Load("SiteData").Auto()) Site = SiteData.LoadProject(siteId);
            SiteProps.SetProject(Site);
            var models = ModelLibrary.Load();
            siteSpecies = SpeciesIds(Site).ToList();
            ownSpecies = Site.species?.Select(entry => entry.id).Where(id => id != null).ToList() ?? new List<string>();
            demandSpecies = PlantSpeciesDemand.Active ? PlantSpeciesDemand.SiteSpecies(Site).ToList() : null;
            steps.Mark("site data");
            yield return StartLoadingAssets(Site, models, siteSpecies, demandSpecies, ownSpecies);
            steps.Mark("asset loads started");

            WorldRoot = new GameObject("Site " + Site.siteId).transform;

            LoadingStatus.Set("Lighting the sky");
            yield return null;
            using (PerfMarkers.Load("Lighting").Auto()) Lighting = SiteLighting.Create(WorldRoot, skyboxMaterial, Site.siteId, Site.seaY);
            Seasons = new SiteSeasons(() => ServerNow, () => View?.World, Site);
            Lighting.Seasons = Seasons;
            steps.Mark("sky");

            LoadingStatus.Set("Shaping the ground");
            yield return null;
            // The worker preparations that need only the site start before the ground takes the main thread.
            var restoration = RestorationField.PrepareAsync(Site);
            var forestFloor = !ForestFloor.Enabled ? Task.FromResult<RestorationField>(null) : ForestFloor.PrepareAsync(Site);
            yield return GroundBuilder.BuildOverFrames(Site, groundMaterial, landMaterial, WorldRoot, built => Ground = built);
            DrawnGround.Surface = Ground.Surface;
            LastDataAndGround = (Site.siteId, wall.Elapsed.TotalMilliseconds);
            // The grass maps need the ground's building pads; they bake on a worker until the grass attaches.
            WildCover = GrassSiteMaps.PrepareWildCover(Site);
            GrassMaps = !GrassRenderer.Enabled || !SystemInfo.supportsComputeShaders
                ? null
                : GrassSiteMaps.PrepareAsync(Site, 260f, Ground.Pads, WildCover);
            RockRenderer.Prepare(this);
            steps.Mark("ground");

            LoadingStatus.Set("Building the structures");
            yield return null;
            yield return InfrastructureBuilder.BuildOverFrames(Site, GroundY, structureMaterial, WorldRoot, Ground.Pads,
                root => Infrastructure = root);
            steps.Mark("structures");

            LoadingStatus.Set("Laying out the land and sea around");
            yield return null;
            yield return FarLand.BuildOverFrames(Site, Ground.Surface, WorldRoot, oceanMaterial, FarLand.Requested, _ => { });
            steps.Mark("surroundings");

            LoadingStatus.Set("Planting the trees");
            yield return null;
            // The shared plant renderer needs compute shaders; without them the mapped trees fall back to their models.
            if (SystemInfo.supportsComputeShaders)
            {
                var plants = new GameObject("Vegetation");
                plants.transform.SetParent(WorldRoot, false);
                Vegetation = plants.AddComponent<VegetationRenderer>();
            }
            using (PerfMarkers.Load("MappedCanopies").Auto())
                Canopies = MappedCanopies.Build(Site, models, GroundY, WorldRoot, Vegetation);
            steps.Mark("trees");

            LoadingStatus.Set("Preparing the world");
            yield return null;
            while (!restoration.IsCompleted || !forestFloor.IsCompleted) yield return null;
            var viewObject = new GameObject("World view");
            viewObject.transform.SetParent(WorldRoot, false);
            View = viewObject.AddComponent<WorldView>();
            using (PerfMarkers.Load("WorldView").Auto())
                View.Initialize(Site, models, Canopies, Ground, GroundY, () => ServerNow, structureMaterial, ghostMaterial,
                    Vegetation, Settled(restoration), Settled(forestFloor));
            if (Play.SiteController.RibbonsOn) viewObject.AddComponent<RibbonView>().Initialize(View);
            steps.Mark("world view");

            LoadingStatus.Set("Placing the camera");
            yield return null;
            var camera = targetCamera != null ? targetCamera : Camera.main;
            ConfigureCamera(camera);
            CameraController = camera.GetComponent<SiteCameraController>();
            if (CameraController == null) CameraController = camera.gameObject.AddComponent<SiteCameraController>();
            CameraController.GroundY = GroundY;
            CameraController.StandY = DrawnGround.Standing(GroundY);
            CameraController.Obstacles = CameraObstacles(Site, GroundY, null, out var gates);
            CameraController.Roofs = CameraRoofs(Site, GroundY);
            WatchGates(gates, CameraController.Obstacles);
            SetPanLimits();
            var framing = Framing;
            CameraController.maxDistance = framing.MaxDistance;
            framedAspect = camera.aspect;
            CameraController.Frame(framing.Target, framing.Distance, framing.Pitch, framing.Yaw);
            if (Timelapse == null)
            {
                Timelapse = gameObject.AddComponent<TimelapseRecorder>();
                Timelapse.Initialize(this);
            }
            steps.Mark("camera");
            Debug.Log($"Site build: {Site.siteId}: {steps}.");

            // The world the session sends while play is still attaching waits in heldWorld (ApplyWorldState).
            if (connect) _ = ConnectAsync();
        }
    }
}
