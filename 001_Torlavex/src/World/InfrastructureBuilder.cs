/*
 * Builds a site's infrastructure under one new root object as a coroutine. It applies the road
 * mask, resets the shared per-site registries, and then runs walk surfaces, building designs,
 * garden features and stand tops as worker tasks that it polls, while fences, stone walls and
 * props are built on the main thread between them. All geometry goes into one BuildingMesh, which
 * the worker steps and the main-thread steps use in turn and which becomes a single mesh at the
 * end. Each stage is timed, and the totals go to LastMs and LastParts. Build drives the same
 * routine to completion in one call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Torlavex.World.Buildings;
using UnityEngine;
using static Torlavex.Workers;
using Debug = UnityEngine.Debug;

namespace Torlavex.World
{
    public static class InfrastructureBuilder
    {
        /// <summary>
        /// The buildings' material, loaded from Resources.
        /// </summary>
        public const string MaterialResource = "Buildings/Building";

        /// <summary>
        /// Runs <see cref="BuildOverFrames"/> to its end at once, nested routines included, and returns its root.
        /// </summary>
        public static GameObject Build(SiteData site, Func<float, float, float> groundY,
            Material fallback, Transform parent, IReadOnlyList<SitePad> pads = null)
        {
            GameObject result = null;
            var routines = new Stack<IEnumerator>();
            routines.Push(BuildOverFrames(site, groundY, fallback, parent, pads, root => result = root));
            while (routines.Count > 0)
            {
                // A finished routine is popped so that its caller resumes, and a yielded
                // IEnumerator is pushed and run first. Any other yielded value, null included,
                // just moves on, so the waits on worker tasks become a busy loop on the calling
                // thread.
                if (!routines.Peek().MoveNext()) { routines.Pop(); }
                else if (routines.Peek().Current is IEnumerator nested) { routines.Push(nested); }
            }
            return result;
        }

        /// <summary>
        /// Builds a site's roads, buildings, fences, walls, garden features and props, spreading the work
        /// over frames; the heavy parts run on a worker while the routine yields.
        /// <paramref name="done"/> is given the root object at once.
        /// </summary>
        public static IEnumerator BuildOverFrames(SiteData site, Func<float, float, float> groundY,
            Material fallback, Transform parent, IReadOnlyList<SitePad> pads,
            System.Action<GameObject> done)
        {
            var steps = new Torlavex.LoadSteps();
            var clock = Time.frameCount;
            // Cleared first so that LastMs stays null for as long as this build runs, and also
            // after an empty or disabled site, which ends before the totals are set.
            LastMs = null;
            LastParts = null;
            LastSiteId = site.siteId;
            var root = new GameObject("Infrastructure");
            // The caller gets the root before any yield, so it can hold or remove the root even if
            // the routine is stopped early.
            done(root);
            root.transform.SetParent(parent, false);
            FenceClearance.ClearSiteLines();
            SiteFences.Forget();

            var fences = SiteFences.Load(site.siteId);
            var roads = SiteRoad.Load(site.siteId);
            // The road mask is applied before the empty check, so even a site with nothing to
            // build gets it.
            yield return RoadMask.ApplyOverFrames(roads, SiteGroundArea.Load(site.siteId, site.mappedCanopies),
                SiteGroundCover.Load(site.siteId, site), SiteProps.LoadHedges(site.siteId),
                SiteRoad.LoadGravelColor(site.siteId), SiteRoad.LoadDirtColor(site.siteId),
                RoadMask.WallFeet(site.siteId, pads), site.siteId);
            steps.Mark("road mask");
            var empty = (site.infrastructure is null || site.infrastructure.Count == 0)
                        && (pads is null || pads.Count == 0)
                        && roads.Count == 0 && fences.Count == 0
                        && SiteProps.LoadProps(site.siteId).Count == 0;
            // These registries are reset before the early exit, so an empty site keeps nothing
            // from the site built before it.
            DrawnGround.Walk = null;
            DrawnGround.Tops = null;
            StandTops.LastBaked = null;
            FixedSeats.Clear();
            SitePlanters.Clear();
            HungLights.Clear();
            // CommandLine takes the argument after -buildings, so "-buildings off" skips every
            // structure.
            if (empty || CommandLine("-buildings") == "off") { yield break; }

            var footbridges = SiteGardenFeatures.LoadFootbridges(site.siteId);
            // Walk surfaces on roads, footbridges and walk-in floors are computed on a worker.
            var floors = new System.Collections.Generic.List<(Vector3[] Polygon, WalkMaterial Material)>();
            foreach (var walkIn in SiteProps.WalkIns(site, groundY))
            {
                floors.Add((walkIn.Floor, walkIn.Material));
            }
            var timing = new Timing();
            var surfaces = Run(() => WalkSurfaces.Build(roads, footbridges, groundY, floors), timing);
            // Each worker task is polled once per step of the routine; a failure is rethrown on
            // the calling thread as its innermost exception, which ends the routine.
            while (!surfaces.IsCompleted) { yield return null; }
            if (surfaces.Exception is { } surfacesFailure) { throw surfacesFailure.GetBaseException(); }
            var walkSurfaces = surfaces.Result;
            steps.Mark($"walk surfaces ({timing})");
            // With -walkSurfaces off the surfaces are still computed and timed; they are only not
            // handed to DrawnGround.
            var walkOff = LaunchArguments.Value("-walkSurfaces") == "off";
            DrawnGround.Walk = walkSurfaces.IsEmpty || walkOff ? null : walkSurfaces;
            if (walkOff) { Debug.Log("Walk surfaces: off (-walkSurfaces off)."); }
            else if (!walkSurfaces.IsEmpty)
            {
                Debug.Log($"Walk surfaces: {walkSurfaces.Points} points {WalkSurfaces.Cell} m apart on roads, "
                    + $"footbridges and {floors.Count} walk-in floors.");
            }
            var buildings = Resources.Load<Material>(MaterialResource);
            if (buildings == null)
            {
                Debug.LogError("Resources/Buildings/Building.mat is missing, so buildings use the plain structure material. "
                    + "Run `unity/tools/gb.sh setup`.");
                buildings = fallback;
            }
            // A copy of its own, so the noise texture and the photos set on it leave the loaded asset alone.
            buildings = new Material(buildings) { name = "Buildings" };
            buildings.SetTexture("_NoiseTex", BuildingNoise.Create());
            BuildingPhotos.Start(site.siteId);
            var mesh = new BuildingMesh();
            var structures = site.infrastructure ?? new List<SiteData.Structure>();
            var designing = new Timing();
            // The designs write into mesh on the worker, and the main thread does not touch mesh
            // again until this task has completed.
            var inputs = Run(() =>
            {
                foreach (var structure in structures) { BuildingDesigns.Add(mesh, site, structure, groundY); }
                BuildingDesigns.AddSharedRoofs(mesh, site, groundY);
                BuildingDesigns.AddPads(mesh, pads, groundY);
                BuildingDesigns.AddRoads(mesh, roads, groundY, footbridges);
            }, designing);
            while (!inputs.IsCompleted) { yield return null; }
            if (inputs.Exception is { } designFailure) { throw designFailure.GetBaseException(); }
            steps.Mark($"buildings ({designing})");
            BuildingPhotos.Apply(site.siteId, buildings);
            // Seats, planters and hung lights are taken from the mesh only now, after the design
            // worker has finished writing to it.
            FixedSeats.Add(mesh);
            SitePlanters.Add(mesh);
            HungLights.Add(mesh);
            BuildingDesigns.AddFences(mesh, fences, groundY);
            var trunks = FenceClearance.MapTrunks(site);
            // Barbed-wire fences also keep clear of the trees around the site.
            if (fences.Exists(f => f.Rendered && f.Style == "barbed-wire"))
            {
                // The surrounding trunks are gathered over frames and appended to the trunks
                // mapped on the site, and only when a rendered fence has this style.
                yield return FenceClearance.SurroundingTrunksOverFrames(site, added => trunks.AddRange(added));
            }
            yield return null;
            yield return SiteFences.BuildOverFrames(fences, mesh, groundY, root.transform, trunks, buildings);
            // Only rendered fences register their runs as site lines.
            foreach (var fence in fences) { if (fence.Rendered) { FenceClearance.AddSiteLines(fence.Runs()); } }
            steps.Mark("fences");
            var modules = UnityEngine.Resources.Load<ModelLibrary>("TorlavexModelLibrary");
            var stoneWalls = DryStoneWall.Walls(site.siteId, modules);
            // Walls laid from modules, which the garden features then leave out.
            var laidFromModules = new HashSet<string>();
            foreach (var wall in stoneWalls) { laidFromModules.Add(wall.Id); }
            var garden = new Timing();
            var gardenInputs = Run(() => SiteGardenFeatures.Build(mesh, site.siteId, groundY,
                laidFromModules), garden);
            while (!gardenInputs.IsCompleted) { yield return null; }
            if (gardenInputs.Exception is { } gardenFailure) { throw gardenFailure.GetBaseException(); }
            steps.Mark($"garden ({garden})");
            // One tops surface for the whole site: the structures, garden features and props.
            var tops = new WalkSurfaces();
            var bakeOnly = LaunchArguments.Value("-bakeDecorTops");
            if (bakeOnly != null || LaunchArguments.Has("-decorStackTest"))
            {
                // A bake is set up for -bakeDecorTops or -decorStackTest before the tops and props
                // are made, and it is taken down once it has the floors and walls.
                DecorTopsBake.Active = new DecorTopsBake();
            }
            var tiling = new Timing();
            var topFaces = 0;
            var topsTask = Run(() =>
            {
                // topFaces is written on the worker and read only after the task has been awaited;
                // the props then add their own face count to it.
                topFaces = StandTops.Add(tops, mesh, groundY);
                return topFaces;
            }, tiling);
            // The stone walls are built on the main thread while the tops are computed on the worker.
            yield return DryStoneWall.BuildOverFrames(stoneWalls, modules, groundY, root.transform);
            var prototype = LaunchArguments.Value("-wallProto");
            if (prototype != null)
            {
                yield return WallPath.BuildOverFrames(WallPath.ReadPrototype(prototype), modules, groundY, root.transform);
            }
            steps.Mark("dry stone walls");
            // Waiting only here lets the worker run through the whole stone-wall build; the props
            // below also write into tops, so they must come after this wait.
            while (!topsTask.IsCompleted) { yield return null; }
            if (topsTask.Exception is { } topsFailure) { throw topsFailure.GetBaseException(); }
            steps.Mark($"stand tops ({tiling})");
            DecorTopsBake.Active?.Add(mesh, groundY);
            {
                using var step = PerfMarkers.Load("Props").Auto();
                SiteProps.Build(site.siteId, buildings, groundY, root.transform, tops, out var propFaces);
                topFaces = topFaces + propFaces;
            }
            steps.Mark("props");
            var topsOff = LaunchArguments.Value("-standTops") == "off";
            var bakedMs = 0.0;
            if (DecorTopsBake.Active is { } bake)
            {
                // Timed on its own so that the bake can be left out of LastMs and reported
                // separately.
                var halfTimer = Stopwatch.StartNew();
                foreach (var (polygon, _) in floors) { bake.AddFloor(polygon); }
                foreach (var wall in stoneWalls) { bake.AddWall(wall.Line(), wall.Thickness, wall.Height * 1.011f, groundY); }
                bake.Clip(site.ProjectCells.Select(cell => new Vector2(cell.x, cell.z)), GroundBuilder.HexRadius(site) + 0.5f);
                DecorTopsBake.Active = null;
                DecorTopsBake.LastBaked = bake;
                bakedMs = halfTimer.Elapsed.TotalMilliseconds;
                if (bakeOnly != null)
                {
                    System.IO.File.WriteAllText(bakeOnly, bake.ToJson());
                    Debug.Log($"Decor tops: {bake.Cells} cells of {bake.Faces} faces written to {bakeOnly}.");
                    // With -bakeDecorTops the bake is written as JSON to the path given after that
                    // argument, and the application is asked to quit with exit code 0.
                    Application.Quit(0);
                }
            }
            // LastBaked keeps the tops even with -standTops off; only DrawnGround goes without
            // them.
            StandTops.LastBaked = tops.IsEmpty ? null : tops;
            DrawnGround.Tops = tops.IsEmpty || topsOff ? null : tops;
            if (topsOff)
            {
                Debug.Log("Stand tops: off (-standTops off).");
            }
            else
            {
                Debug.Log($"Stand tops: {tops.Points} points {WalkSurfaces.Cell} m apart on {topFaces} faces of the "
                    + $"structures, garden features and props, {tops.Tiles} tiles of 16 KB ({tiling}).");
            }
            // An empty mesh makes no Buildings object and adds no mesh step to the timings.
            if (!mesh.IsEmpty)
            {
                using (PerfMarkers.Load("BuildingMesh").Auto())
                {
                    TerrainBuilder.MeshObject("Buildings", mesh.ToMesh($"{site.siteId} buildings"), buildings, root.transform, true);
                }
                steps.Mark("mesh");
                Debug.Log($"Buildings: {structures.Count} structures, {roads.Count} roads, {fences.Count} fences, "
                    + $"{mesh.TriangleCount} triangles, {mesh.VertexCount} vertices.");
            }
            // Example: a 3000 ms build that spent 800 ms baking records LastMs as 2200, and the
            // log names the 800 ms separately.
            LastMs = steps.TotalMs - bakedMs;
            var elapsed = steps.ToString();
            var baked = bakedMs > 0 ? $"; {bakedMs:0} ms of it the decoration tops' bake, not counted" : "";
            // The load-average part is left out when CpuLoadAverage gives null.
            var cores = CpuLoadAverage() is { } load
                ? $"; CPU load average {load.ToString("0.0", CultureInfo.InvariantCulture)} on "
                    + $"{SystemInfo.processorCount} cores" : "";
            LastParts = $"{elapsed} over {Time.frameCount - clock} frames{baked}{cores}";
            Debug.Log($"Houses and roads: {LastParts}.");
        }

        /// <summary>
        /// The value after <c>name</c> among the launch arguments, or null.
        /// </summary>
        static string CommandLine(string name)
        {
            // Example: with "-buildings off" among the arguments this returns "off"; a name that
            // is absent, or that is the last argument, gives null.
            var arguments = LaunchArguments.All;
            var index = Array.IndexOf(arguments, name);
            return index >= 0 && index + 1 < arguments.Length ? arguments[index + 1] : null;
        }

        /// <summary>
        /// Milliseconds the last build took, without the decoration tops' bake; null while a build runs.
        /// </summary>
        public static double? LastMs { get; private set; }

        /// <summary>
        /// The last build's step timings, as logged.
        /// </summary>
        public static string LastParts { get; private set; }
        /// <summary>
        /// Set as each build starts, before any yield, so it names the site even while LastMs is
        /// still null.
        /// </summary>
        public static string LastSiteId { get; private set; }

        /// <summary>Forgets the last build's timings and site.</summary>
        public static void ForgetLast()
        {
            LastMs = null;
            LastParts = null;
            LastSiteId = null;
        }
    }
}
