/*
 * Picks test cells by stacking checks: Buildable is the base filter, and Plantable, Ringed, the
 * distance checks and the route checks add neighbour, screen and route tests on top. The screen
 * checks need fieldCamera and hud set and the camera framed, for example by FrameOn. The fields
 * single, start, next, farRoute and spur carry picks from one step to the next, so the checks that
 * read them need them set first. Screenshot names are built from layout and the shot counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Torlavex.Net;
using Torlavex.World;
using Torlavex.UI;
using Torlavex.CameraControl;
using Cell = Torlavex.World.SiteData.Cell;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Incremented before each Snap, so the first screenshot is numbered 01.
        /// </summary>
        int shot;
        SiteController controller;
        HashSet<string> removed;
        SiteCameraController camera;
        Camera fieldCamera;
        Hud hud;
        string layout;
        InterfaceLayout.Profile? device;
        VisualElement lineMark;
        Cell single;
        Cell start;
        Cell next;
        string firstLine;
        List<string> farRoute;
        List<string> farLines;
        Cell spur;

        /// <summary>
        /// A numbered screenshot of the centre run, then a settle and a refreshed HUD.
        /// </summary>
        IEnumerator Snap(string name) { yield return Snapshot($"tcentre-{layout}-{++shot:00}-{name}", device); yield return Frames(HudJobsStopAsksAbove); yield return new WaitForSecondsRealtime(CloseLookDown); hud.ForceRefresh(); yield return Frames(3); }
        // How far a plant stands from its hex's centre, in metres; NaN when it is not drawn.
        float OffCentre(Cell cell, string id) => bootstrap.View.PlantExtent(id, null, out Vector3 foot, out _, out _)
            ? Vector2.Distance(new Vector2(SiteFrame.FromUnity(foot).Item1, SiteFrame.FromUnity(foot).Item2), new Vector2(cell.x, cell.z)) : float.NaN;
        // The tallest drawn plant in the hex, in metres.
        float HeightAt(Cell cell) => SiteRules.Residents(WorldCells.Hex(World, cell.index))
            .Select(p => bootstrap.View.PlantExtent((string)p["id"], null, out _, out float height, out _) ? height : 0f).DefaultIfEmpty(0f).Max();
        string OffCentreLine(Cell cell, JObject p) => $"{p["id"]} {p["species"]} {OffCentre(cell, (string)p["id"]):0.000} m off the centre";
        /// <summary>
        /// Cells and seedlings are paired by index, so seedlings needs an entry for every cell. A
        /// cell counts as grown only if it rose more than 0.5 m, so 1.20 → 1.71 passes and 1.20 →
        /// 1.70 fails. An empty list gives true.
        /// </summary>
        bool SeedlingsGrew(IReadOnlyList<Cell> cells, List<float> seedlings) => cells.Select((c, i) => HeightAt(c) > seedlings[i] + 0.5f).All(grew => grew);
        string SeedlingLine(Cell c, int i, List<float> seedlings) => $"{c.index} {seedlings[i]:0.00} → {HeightAt(c):0.00} m";

        Cell CellAt(string id)
        {
            Cell c;
            // A null id is turned away before the lookup, and an unknown id also gives null, which
            // every caller then rejects.
            if (id == null || !bootstrap.Site.CellsByIndex.TryGetValue(id, out c)) return null;
            return c;
        }
        /// <summary>
        /// A cell a post can go on: no pasture, no post, empty, and no placement problem.
        /// </summary>
        bool Buildable(Cell c) => c != null && c.pasture == null && !controller.IsPost(c.index) && Empty(c) && SiteRules.PostPlacementProblem(c, WorldCells.Hex(World, c.index), removed) == null;
        /// <summary>
        /// Aims 4 units above the ground height at the cell, converting site coordinates through
        /// SiteFrame.ToUnity.
        /// </summary>
        void FrameOn(Cell cell, float distance) { camera.Frame(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z) + 4f, cell.z), distance, 0.9f, 0f); }
        /// <summary>
        /// A screen point inside the field camera's view, clear of its edges and of the interface.
        /// </summary>
        bool OnField(Vector2 p)
        {
            Rect r = fieldCamera.pixelRect;
            // FootstepsWalkSeconds is used as a pixel inset on all four sides, and the comparisons
            // are strict, so a point exactly on the inset is rejected.
            return p.x > r.xMin + FootstepsWalkSeconds && p.y > r.yMin + FootstepsWalkSeconds && p.x < r.xMax - FootstepsWalkSeconds && p.y < r.yMax - FootstepsWalkSeconds && !hud.InterfaceAt(p);
        }
        string WordText(string name) => VerbWordText(name);
        /// <summary>
        /// An element that isn't found counts as not lit.
        /// </summary>
        bool CellOn(string name) => Element(e => e.name == name + "-cell")?.ClassListContains("fr-on") ?? false;
        bool CellDim(string name) => Element(e => e.name == name + "-cell")?.ClassListContains("fr-dim") ?? false;
        IEnumerator Tap(Cell cell) => Tap(NextInterfaceTouch(), ScreenOf(cell));
        IEnumerator FenceShot(string name) => Snapshot("tfence-" + layout + "-" + name, device);
        bool LineMarkShows() => lineMark != null && Frame5Shows(lineMark);
        /// <summary>
        /// A bare plantable cell with nothing built, growing, fenced off or grazing on it.
        /// </summary>
        bool Plantable(Cell c)
        {
            if (Buildable(c) && SoilValue.BarePlantable(c) && c.infrastructure.Count == 0 && c.canopies.Count == 0)
            {
                // A null exclusion list and an empty one are both accepted.
                if (c.exclusions == null || c.exclusions.Count <= 0)
                {
                    // Goats are checked first and other animals only after, so either kind blocks
                    // planting.
                    if (controller.GoatsInCell(c.index) == 0)
                        return controller.AnimalsIn(c).Count == 0;
                }
            }
            return false;
        }
        bool BuildableId(string id) => Buildable(CellAt(id));
        bool NothingPending() => controller.Session.Pending.Count == 0;
        /// <summary>
        /// A cell whose six neighbours can all take a post.
        /// </summary>
        bool Ringed(Cell c) => c.neighbors.Count == 6 && c.neighbors.All(BuildableId);
        /// <summary>
        /// Needs single set, and measures distance in the x–z plane only.
        /// </summary>
        bool FarFromSingle(Cell c) => c != single && Buildable(c) && Vector2.Distance(new Vector2(c.x, c.z), new Vector2(single.x, single.z)) > SwayPopLimit;
        bool BuildableOnField(Cell c) => Buildable(c) && OnField(ScreenOf(c));
        bool NextCandidate(Cell c) => c != start && Buildable(c) && OnField(ScreenOf(c));
        /// <summary>
        /// Squared distance is enough for ordering and skips the square root: offsets of 3 and 4
        /// give 25.
        /// </summary>
        float SqrDistanceToNext(Cell c) => (c.x - next.x) * (c.x - next.x) + (c.z - next.z) * (c.z - next.z);
        bool FirstLineLaid() => Segments().Contains(firstLine);
        /// <summary>
        /// i must be at least 1, since it joins route cell i−1 to route cell i.
        /// </summary>
        string FarSegment(int i) => SiteRules.SegmentKey(farRoute[i - 1], farRoute[i]);
        /// <summary>
        /// Judged against the server clock, not local time.
        /// </summary>
        bool FencingRunning(JobHandle h) => h.Verb == JobVerb.Fence && h.RunningAt(controller.ServerNowMs);
        /// <summary>
        /// Unlike OffFarRoute, this also rejects start.
        /// </summary>
        bool SpurCandidate(Cell c) => Buildable(c) && c != start && !farRoute.Contains(c.index) && OnField(ScreenOf(c));
        bool OffFarRoute(Cell c) => Buildable(c) && !farRoute.Contains(c.index) && OnField(ScreenOf(c));
        /// <summary>
        /// A cell on the site's edge: fewer than six neighbours, or one that is not on the site.
        /// </summary>
        bool AtEdge(Cell c) => c.neighbors.Count < 6 || c.neighbors.Any(Missing);
        bool Missing(string n) => CellAt(n) == null;
        bool BordersMissing(Cell c) => c.neighbors.Any(Missing);
    }
}
