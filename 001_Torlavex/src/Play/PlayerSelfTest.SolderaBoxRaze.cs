/*
 * Runs one scripted player check, as a coroutine, of razing a box dragged from the edge of the
 * closed Soldera area. It picks a target hex outside Soldera, turns the camera until both ends of the
 * drag land on open field, and drags with touch or mouse. It then splits the selection into closed
 * and open hexes and snapshots the plant counts of the closed ones. After answering the raze
 * question, it compares those counts and the removed-canopy totals again in both the authority's
 * world and the shown world.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using static Torlavex.Play.SiteRules;

namespace Torlavex.Play
{
    /// <summary>A box drawn from Soldera's edge and razed keeps the plants of its closed
    /// hexes and every mapped tree, in the shown and the authority's worlds.</summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        IEnumerator SolderaBoxRaze(Cell start)
        {
            var controller = bootstrap.Controller;
            var site = bootstrap.Site;
            var board = controller.Tutorial.Site;
            // A hex's trees and ground covers in a world, the authority's or the shown one.
            int Trees(JToken world, string id) => SiteRules.Entries(Torlavex.Net.WorldCells.Hex(world, id)).Count(e => e.Kind == "tree");
            int Covers(JToken world, string id) => SiteRules.Entries(Torlavex.Net.WorldCells.Hex(world, id)).Count(e => e.Kind == "groundCover");
            var from = new Vector2(start.x, start.z);
            // Ties in distance fall back to ordinal index order, so the same hex is picked on
            // every run.
            var nearestTree = site.CellsByIndex.Values.Where(c => !controller.Tutorial.Closed(c.index) && Trees(controller.ConfirmedWorld, c.index) > 0).OrderBy(c => Vector2.Distance(new Vector2(c.x, c.z), from)).ThenBy(c => c.index, StringComparer.Ordinal).FirstOrDefault();
            var gap = nearestTree == null ? 0f : Vector2.Distance(new Vector2(nearestTree.x, nearestTree.z), from);
            Debug.Log($"SelfTest: the nearest mapped tree outside Soldera is in {nearestTree?.index ?? "none"}, {gap:0} m from the start hex.");
            // A mapped tree closer than 150 m becomes the far corner. Otherwise the far corner is
            // the lowest-indexed non-Soldera hex within four hexes of the start, and that range must
            // hold at least one such hex.
            var across = nearestTree != null && gap < 150f ? nearestTree : HexSelection.Brush(start, 4, site).Where(c => !controller.Tutorial.Closed(c.index)).OrderBy(c => c.index, StringComparer.Ordinal).First();
            var middle = (from + new Vector2(across.x, across.z)) / 2f;
            var framer = bootstrap.CameraController;
            controller.Deselect();
            Vector2 fromScreen = default, lastScreen = default, shift = default;
            var onField = false;
            for (var attempt = 0; attempt < 8 && !onField; attempt++)
            {
                // The view distance is 1.8 times the span, but never under 50. A 40 m span gives
                // 72, and a 20 m span gives 50. Every retry adds a quarter turn to the current
                // yaw.
                framer.Frame(SiteFrame.ToUnity(middle.x, bootstrap.GroundY(middle.x, middle.y) + 2f, middle.y), Mathf.Max(50, Vector2.Distance(from, new Vector2(across.x, across.z)) * 1.8f), 1f, framer.Yaw + (attempt == 0 ? 0 : Mathf.PI / 4));
                yield return new WaitForSecondsRealtime(ClickRiseRatio);
                fromScreen = ScreenOf(start);
                lastScreen = ScreenOf(across);
                // Pushing the drag's end 24 pixels past the target, along the drag direction,
                // makes the box reach beyond that hex's centre.
                shift = (lastScreen - fromScreen).normalized * 24f;
                // Both drag ends must be on screen and clear of interface elements, or the drag
                // would miss the field.
                onField = InsideScreen(fromScreen) && InsideScreen(lastScreen + shift) && !bootstrap.Interface.InterfaceAt(fromScreen) && !bootstrap.Interface.InterfaceAt(lastScreen + shift);
            }
            Check(onField, $"the box's corners are on the field ({fromScreen} to {lastScreen + shift})");
            if (!onField) yield break;
            if (playTouch) yield return HoldDrag(1, fromScreen, lastScreen + shift, WallStartMeters, HudJobsStopAsksAbove);
            else yield return Drag(fromScreen, lastScreen + shift);
            yield return Frames(5);
            // Mapping the selection through the board gives the authority's cells, so their plant
            // lists are live and reread after the raze.
            var chosen = controller.Selection.Select(id => site.CellsByIndex[id]).ToList();
            var closedInside = chosen.Where(c => controller.Tutorial.Closed(c.index)).ToList();
            var openInside = chosen.Where(c => !controller.Tutorial.Closed(c.index)).ToList();
            // The tree condition is only checked and never stops the run. Only a box lacking
            // closed or open hexes ends it.
            Check(closedInside.Count > 0 && openInside.Count > 0 && (across != nearestTree || chosen.Contains(nearestTree)), $"a box from Soldera's edge takes in closed hexes ({chosen.Count} hexes: {closedInside.Count} closed, {openInside.Count} open with plants; the mapped tree {(across == nearestTree ? "in it" : "too far")})");
            if (closedInside.Count == 0 || openInside.Count == 0) yield break;
            // Counts are copied now, because the same cell objects are compared after the raze.
            var before = closedInside.ToDictionary(c => c.index, c => (Trees(controller.ConfirmedWorld, c.index), Covers(controller.ConfirmedWorld, c.index)));
            var removedBefore = RemovedCanopies(controller.ConfirmedWorld);
            yield return Act(ToolButton(Verb.Raze), "Raze (the box)");
            yield return WaitFor(() => controller.PendingRaze != null, 5f);
            // With no pending raze, an empty list makes the following check fail.
            var asked = controller.PendingRaze?.Cells.Select(c => c.index).ToList() ?? new List<string>();
            Check(asked.Count > 0 && !asked.Any(id => controller.Tutorial.Closed(id)), $"the raze question asks only about Soldera's hexes ({asked.Count(id => controller.Tutorial.Closed(id))} closed of {asked.Count})");
            yield return SaveTutorialCapture("select-bounds-soldera-box-question");
            // The raze-all button is preferred, and RazeYes is the fallback when no such button is
            // found.
            var answer = InterfaceElementAny(e => e is Button && e.name == "raze-all");
            if (controller.PendingRaze != null) yield return Act(answer ?? RazeYes(), "Raze everything (the box)");
            yield return new WaitForSecondsRealtime(2f);
            // Waits until the first asked hex has no trees in the shown world. The limit grows by
            // three seconds per asked hex, so four hexes allow 12 s plus
            // LevelColourPlantElevation.
            yield return WaitFor(() => Trees(controller.World, asked[0]) == 0, asked.Count * 3f + LevelColourPlantElevation);
            yield return new WaitForSecondsRealtime(2f);
            Check(openInside.Any(c => Trees(controller.ConfirmedWorld, c.index) == 0), "the raze cleared Soldera's hexes in the box");
            // Losing even one tree or bush in a closed hex counts as a loss.
            var lost = closedInside.Where(c => Trees(controller.ConfirmedWorld, c.index) < before[c.index].Item1 || Covers(controller.ConfirmedWorld, c.index) < before[c.index].Item2).ToList();
            Check(lost.Count == 0, $"every closed hex in the box keeps its plants and grass, in the authority's world ({lost.Count} of {closedInside.Count} lost some)");
            // The shown world is looked up by index, since its cells are separate from the
            // board's.
            var lostShown = closedInside.Where(c => Trees(controller.World, c.index) < before[c.index].Item1 || Covers(controller.World, c.index) < before[c.index].Item2).ToList();
            Check(lostShown.Count == 0, $"and in the shown world ({lostShown.Count} of {closedInside.Count})");
            // The removed-canopy totals must match the baseline from before the raze, in both
            // worlds.
            Check(RemovedCanopies(controller.ConfirmedWorld) == removedBefore && RemovedCanopies(controller.World) == removedBefore, $"no mapped tree went, in either world ({removedBefore} → {RemovedCanopies(controller.ConfirmedWorld)}, shown {RemovedCanopies(controller.World)})");
            yield return SaveTutorialCapture("select-bounds-soldera-box-razed");
            // Clearing the selection leaves a clean state for whatever runs next.
            controller.Deselect();
            yield return Frames(3);
        }
    }
}
