/*
 * The decor view contract. Placed items are keyed by a pair of cell string and long number, which
 * Select, Hover, ItemsOf and every Preview method share. Moving or editing an existing item goes
 * through the Preview methods and ends with EndPreview for the same key. Placing something new
 * uses a ghost shown by SetGhost and removed by HideGhost, and walls use their own part-numbered
 * ghost. Ray and ground queries return nullable tuples, null when nothing applies. The pose
 * methods only compute a position and rotation. SetCatalog supplies the species catalog together
 * with the world.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using UnityEngine;

namespace Torlavex.Play
{
    public interface IDecorView
    {
        void SetMode(bool on);
        /// <summary>
        /// Replaces the selection with exactly these keys, so an empty collection selects nothing.
        /// </summary>
        void Select(IReadOnlyCollection<(string, long)> chosen);
        void Hover(string cell = null, long n = 0);
        (string, long)? ItemAt(float x, float z);
        (string, long)? EpiphyteUnder(Ray ray, float reach);
        IEnumerable<(string, long)> ItemsOf(string id);
        /// <summary>
        /// floor and holder are optional. Leaving both null places the preview without a support.
        /// </summary>
        void PreviewAt(string cell, long n, float x, float z, int yaw, bool ok, long? floor = null, (string, long)? holder = null);
        (Vector3 Position, Quaternion Rotation) EpiphytePose(string id, string tree, Vector3 foot, float height, int yaw, int? up, int variant = 0, bool soon = false, int outMm = 0, int yawFine = 0);
        void PreviewOnTree(string cell, long n, string tree, Vector3 foot, float height, int yaw, bool ok, int? up = null, int outMm = 0, int yawFine = 0);
        void SetGhostRoots(string id, string tree, Vector3 foot, float height, int yaw, int? up, int outMm = 0, int yawFine = 0);
        void SetGhostRootsCarried(string id, string cell, long host, int spot, int yaw);
        void PreviewYaw(string cell, long n, int yaw, int? outMm = null, int? yawFine = null);
        void PreviewLift(string cell, long n, int cm);
        void PreviewUp(string cell, long n, int cm, int? outMm = null, int? yaw = null, int? yawFine = null);
        int? UpOnTree(string cell, long n);
        int OutOnTree(string cell, long n);
        /// <summary>
        /// Closes a preview begun by any Preview call for the same cell and number.
        /// </summary>
        void EndPreview(string cell, long n);
        void SetGhost(string id, int palette, Vector3 position, Quaternion rotation, bool ok, IReadOnlyList<int> lightColors, bool lightTest = false, bool raised = false, int variant = 0, string species = null);
        int FlowerVersions(string id);
        MountCard MountOf(string id, int variant);
        void HoldGhostLight(string id, int palette, IReadOnlyList<int> lightColors, bool lightTest);
        bool GhostShown { get; }
        Bounds? GhostBounds();
        Bounds? HoldBounds(string cell, long n);
        void TestLights(IReadOnlyList<(string cell, long n)> selected);
        void PreviewTilt(string cell, long n, int degrees);
        void PreviewLightColors(string cell, long n, IReadOnlyList<int> colors);
        void HideGhost();
        /// <summary>
        /// part numbers start at zero, matching fromPart in HideWallGhost, which also defaults to
        /// zero.
        /// </summary>
        void SetWallGhost(IReadOnlyList<Vector2> points, IReadOnlyList<bool> corners, int heightCm, int palette, int part = 0, (string cell, long n)? replacing = null);
        void HideWallGhost(int fromPart = 0);
        SpeciesCatalog Catalog { get; }
        /// <summary>
        /// Catalog is read back from here, so callers set it with the world it belongs to.
        /// </summary>
        void SetCatalog(SpeciesCatalog value, JObject world);
        float StandY(float x, float z);
        (Vector3 pos, Quaternion rot) GroundPose(string id, float x, float z, int yaw);
        (Vector3, Quaternion) StandPose(string id, string cell, float x, float z, int yaw, long? floor, long? on, int liftCm = 0);
        (string holder, long cell, float meters, Vector2 point)? HolderUnder(Ray ray, float before, ICollection<(string, long)> skip);
        (string, long)? ModelUnder(Ray ray, float before);
        (string cell, long n, int spot)? PlaceUnder(Ray ray, float before, bool soilOnly, (string cell, long n)? moving, int step);
        (Vector3 at, Quaternion rotation)? CarriedPose(string id, string cell, long host, int spot, int yaw, int variant = 0);
        (float point, int top, int height, bool held)? StumpHit(string trunk, Ray ray);
        (Vector3 at, Quaternion rotation)? StumpPose(string id, string trunk, int yaw, int? up, bool middle = false, int variant = 0);
        bool OnRockWall(float x, float z);
        /// <summary>
        /// OnRockWall is a yes or no, while RockWallAt returns an int for the same point.
        /// </summary>
        int RockWallAt(float x, float z);
        void PreviewPose(string cell, long n, Vector3 position, Quaternion rotation, bool ok);
        Vector3? FootOf(string cell, long n);
        void ClearGhostRoots();
    }
}
