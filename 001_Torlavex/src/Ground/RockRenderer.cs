/*
 * Draws the site's rocks (RockLayout) with the unit rock meshes (RockMeshes), instanced per shape
 * and detail level, and keeps the site's RockField (where each rock stands once the keep-outs of
 * pads, plants and paths have moved it). Prepare starts the layout on a worker while the ground
 * builds; AttachSteps makes the renderer over a few frames; the rocks the keep-outs move are placed
 * again a budget at a time (ContinueInitialPlacement) until none is pending. Each frame picks a
 * level per shown rock from its size on screen and counts the copies and triangles drawn, which the
 * benchmarks read (LastCounts, LastTriangles).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torlavex.Grass;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Ground
{
    public sealed class RockRenderer : MonoBehaviour
    {
        /// <summary>The site's rock renderer; null while none is attached.</summary>
        public static RockRenderer Active { get; private set; }
        /// <summary>GpuCost switches: skip the colour draws, skip the shadow draws, cull hidden rocks.</summary>
        public static bool SkipMainDraws;
        public static bool SkipShadowDraws;
        public static bool Occlusion = LaunchArguments.Value("-rockOcclusion") != "off";
        /// <summary>Instance bytes sent to the device so far.</summary>
        public static long UploadedBytes;

        /// <summary>Counters per shape: one per detail level, then the shadow copies.</summary>
        const int PerShape = RockMeshes.Levels + 1;
        /// <summary>Screen share (radius over distance, in focal lengths) above which a rock takes level 0 and level 1.</summary>
        const float Level0Share = 0.06f, Level1Share = 0.015f;
        /// <summary>Milliseconds a frame spends placing moved rocks.</summary>
        const double PlacementBudgetMs = 2.0;

        static Task<RockLayout> prepared;
        static string preparedFor;

        /// <summary>
        /// True while the first placement of the attached rocks still has rocks to move: the
        /// site is not shown as ready until they stand where they belong.
        /// </summary>
        public static bool InitialPlacementPending => Active != null && Active.placing;

        /// <summary>The site seed the ground and rock compute shaders vary by: its low and high halves.</summary>
        public static Vector4 GroundSeedVector =>
            new Vector4(RockField.SiteSeed & 0xFFFF, RockField.SiteSeed >> 16, 0f, 0f);

        /// <summary>
        /// How far a rock drawn on the far ground sits from its near seat, in whole centimetres
        /// (far minus near).
        /// </summary>
        public static float FarShiftCentimeters(float groundY, float farGroundY) =>
            Mathf.Round((farGroundY - groundY) * 100f);

        RockLayout layout;
        RockField rockField;
        bool placing;
        readonly Mesh[,] meshes = new Mesh[RockMeshes.Count, RockMeshes.Levels];
        Material material;
        Matrix4x4[] matrices = Array.Empty<Matrix4x4>();
        readonly List<Matrix4x4>[] batches = new List<Matrix4x4>[RockMeshes.Count * PerShape];
        uint[] counts = new uint[RockMeshes.Count * PerShape];
        long triangles, shadowTriangles;
        readonly Plane[] planes = new Plane[6];

        /// <summary>The rocks shown.</summary>
        public int Count
        {
            get
            {
                if (rockField == null) return 0;
                int shown = 0;
                for (int i = 0; i < rockField.Count; i++) if (rockField.Shown(i)) shown++;
                return shown;
            }
        }

        /// <summary>Copies drawn last frame: per shape, each level's, then the shadow copies.</summary>
        public uint[] LastCounts() => (uint[])counts.Clone();

        /// <summary>Triangles drawn last frame in the colour pass and in the shadow pass.</summary>
        public (long main, long shadow) LastTriangles() => (triangles, shadowTriangles);

        /// <summary>Starts laying out the site's rocks on a worker, from the ground just built.</summary>
        public static void Prepare(SiteBootstrap bootstrap)
        {
            var site = bootstrap.Site;
            var ground = bootstrap.Ground;
            if (site == null || ground == null) { prepared = null; preparedFor = null; return; }
            var near = RockLayout.NearGround(ground.Surface);
            var far = RockLayout.FarGround(ground.Surface);
            var pads = new List<SitePad>(ground.Pads);
            var profile = GroundProfile.Current.rocks;
            float seaY = site.seaY;
            preparedFor = site.siteId;
            prepared = Task.Run(() => new RockLayout(RockLayout.ForSite(site, near, seaY, pads, profile, far),
                SiteGardenFeatures.LoadRockPiles(site.siteId)));
        }

        /// <summary>The site's rock layout: the one Prepare started, else laid out here.</summary>
        public static RockLayout LayoutFor(SiteBootstrap bootstrap)
        {
            var site = bootstrap.Site;
            if (site == null) return null;
            if (Active != null && Active.layout != null && preparedFor == site.siteId) return Active.layout;
            if (prepared == null || preparedFor != site.siteId) Prepare(bootstrap);
            return prepared?.Result;
        }

        /// <summary>
        /// Makes the site's rock renderer over several steps (one a frame): the layout, the
        /// rockField, then each shape's meshes. It is handed to made as soon as it exists. With
        /// placeNow the keep-outs are answered before the last step; otherwise the rocks they
        /// move are placed over the next frames (ContinueInitialPlacement).
        /// </summary>
        public static IEnumerator AttachSteps(SiteBootstrap bootstrap, Action<RockRenderer> made, bool placeNow)
        {
            var layout = LayoutFor(bootstrap);
            yield return null;
            if (layout == null) yield break;
            var holder = new GameObject("Rocks");
            holder.transform.SetParent(bootstrap.transform, false);
            var rocks = holder.AddComponent<RockRenderer>();
            rocks.layout = layout;
            var surface = bootstrap.Ground?.Surface;
            rocks.rockField = surface != null
                ? new RockField(layout, RockLayout.NearGround(surface), RockLayout.FarGround(surface))
                : new RockField(layout, (x, z) => bootstrap.GroundY(x, z));
            RockField.SiteSeed = GroundRandom.SiteSeed(bootstrap.Site.siteId);
            RockField.Active = rocks.rockField;
            Active = rocks;
            made?.Invoke(rocks);
            var resources = GrassResources.Load();
            var shader = resources != null && resources.rocks != null ? resources.rocks : Shader.Find("Torlavex/LavaRock");
            if (shader != null) rocks.material = new Material(shader) { name = "Rocks", enableInstancing = true };
            for (int shape = 0; shape < RockMeshes.Count; shape++)
            {
                for (int level = 0; level < RockMeshes.Levels; level++)
                    rocks.meshes[shape, level] = RockMeshes.Build(shape, level);
                yield return null;
            }
            rocks.PlaceAll();
            rocks.placing = rocks.rockField.Pending;
            if (placeNow && rocks.placing)
            {
                rocks.Place(rocks.rockField.Resolve());
                rocks.placing = false;
            }
        }

        /// <summary>Places another budget of the rocks the keep-outs moved, on the attached renderer.</summary>
        public static void ContinueInitialPlacement()
        {
            var rocks = Active;
            if (rocks == null || rocks.rockField == null) return;
            if (rocks.rockField.Pending) rocks.Place(rocks.rockField.Resolve(PlacementBudgetMs));
            if (!rocks.rockField.Pending) rocks.placing = false;
        }

        void PlaceAll()
        {
            matrices = new Matrix4x4[rockField.Count];
            for (int i = 0; i < rockField.Count; i++) matrices[i] = RockLayout.Placement(rockField.Rock(i), rockField.Position(i), rockField.GroundY(i));
            UploadedBytes += (long)matrices.Length * 64;
        }

        void Place(List<int> changed)
        {
            if (changed == null) return;
            foreach (var i in changed)
                if (i >= 0 && i < matrices.Length)
                    matrices[i] = RockLayout.Placement(rockField.Rock(i), rockField.Position(i), rockField.GroundY(i));
            UploadedBytes += (long)changed.Count * 64;
        }

        void Update()
        {
            if (rockField != null && rockField.Pending && !placing) Place(rockField.Resolve(PlacementBudgetMs));
        }

        void LateUpdate()
        {
            Array.Clear(counts, 0, counts.Length);
            triangles = shadowTriangles = 0;
            var camera = Camera.main;
            if (rockField == null || camera == null) return;
            foreach (var batch in batches) batch?.Clear();
            Vector3 eye = camera.transform.position;
            float focal = 1f / Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float shadowFar = QualityTier.ShadowFar;
            GeometryUtility.CalculateFrustumPlanes(camera, planes);
            for (int i = 0; i < matrices.Length; i++)
            {
                if (!rockField.Shown(i)) continue;
                var rock = rockField.Rock(i);
                Vector3 centre = matrices[i].MultiplyPoint3x4(new Vector3(0f, 0.5f, 0f));
                float distance = Mathf.Max(Vector3.Distance(eye, centre), 0.01f);
                float share = rock.Radius * focal / distance;
                int level = share >= Level0Share ? 0 : share >= Level1Share ? 1 : 2;
                int at = rock.Shape * PerShape;
                bool seen = !Occlusion || GeometryUtility.TestPlanesAABB(planes, new Bounds(centre, Vector3.one * (2f * rock.Radius)));
                if (seen)
                {
                    counts[at + level]++;
                    triangles += Triangles(rock.Shape, level);
                    (batches[at + level] ??= new List<Matrix4x4>()).Add(matrices[i]);
                }
                if (distance < shadowFar)
                {
                    counts[at + RockMeshes.Levels]++;
                    shadowTriangles += Triangles(rock.Shape, RockMeshes.Levels - 1);
                    (batches[at + RockMeshes.Levels] ??= new List<Matrix4x4>()).Add(matrices[i]);
                }
            }
            if (material == null) return;
            for (int shape = 0; shape < RockMeshes.Count; shape++)
            {
                for (int level = 0; level < RockMeshes.Levels; level++)
                {
                    var batch = batches[shape * PerShape + level];
                    if (SkipMainDraws || batch == null || batch.Count == 0 || meshes[shape, level] == null) continue;
                    var parameters = new RenderParams(material) { camera = camera, shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true };
                    Graphics.RenderMeshInstanced(parameters, meshes[shape, level], 0, batch);
                }
                var shadows = batches[shape * PerShape + RockMeshes.Levels];
                if (SkipShadowDraws || shadows == null || shadows.Count == 0) continue;
                var mesh = meshes[shape, RockMeshes.Levels - 1];
                if (mesh == null) continue;
                var shadowParameters = new RenderParams(material) { camera = camera, shadowCastingMode = ShadowCastingMode.ShadowsOnly };
                Graphics.RenderMeshInstanced(shadowParameters, mesh, 0, shadows);
            }
        }

        long Triangles(int shape, int level)
        {
            var mesh = meshes[shape, level];
            return mesh == null ? 0 : (long)mesh.GetIndexCount(0) / 3;
        }

        void OnDestroy()
        {
            if (Active == this)
            {
                Active = null;
                if (RockField.Active == rockField) RockField.Active = null;
            }
            foreach (var mesh in meshes) if (mesh != null) Destroy(mesh);
            if (material != null) Destroy(material);
        }
    }
}
