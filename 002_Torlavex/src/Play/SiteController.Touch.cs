/*
 * Works out which hex would block the next leg of a planned route, turns a refused or failed
 * action into a note on the blocking hex or a plain problem report, keeps the hover's blocked
 * colouring current, copies the selected hex ids to the clipboard, and aims a fence route for
 * screenshots. PathPreviewBlocker and RefreshHoverBlock each keep a key of everything their answer
 * depends on, so they can be polled every frame without replanning. OnScreen decides whether a hex
 * note would be seen at all, and Ring walks neighbour lists outward for the capture aim.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using Cell = Torlavex.World.SiteData.Cell;

namespace Torlavex.Play
{
    /// <summary>
    /// Route preview blockers, blocked-hex notes and hover, the hex id copy, and aiming for captures.
    /// </summary>
    public sealed partial class SiteController
    {
        /// <summary>
        /// Returns the hex blocking a leg from the route's last corner to the pending touch target
        /// (touch layout) or the hovered hex; null when there is no route, no target, the target is
        /// already the last corner, or the leg plans without a problem.
        /// </summary>
        public Cell PathPreviewBlocker()
        {
            var corners = PathCorners;
            if (corners == null || corners.Count == 0) return null;
            var to = TouchLayout ? PathPending : HoveredCell;
            if (to == null || to == corners[^1]) return null;
            // The world's revision joins the cache key, so a changed world in the same object
            // still forces a fresh plan; with no world or no revision it reads as null.
            var revision = (long?)World?["revision"];
            // Same last corner, target, world object and revision means the cached answer still
            // holds and PathLeg is not rerun.
            if (corners[^1] == previewBlockerFrom && to == previewBlockerTo && World == previewBlockerWorld
                && revision == previewBlockerRevision) return previewBlocker;
            (previewBlockerFrom, previewBlockerTo, previewBlockerWorld, previewBlockerRevision) = (corners[^1], to, World, revision);
            var (legs, problem) = PathLeg(corners[^1], to);
            // Only a leg that reports a problem is handed to RouteBlocker; the result, null or
            // not, is cached under the key stored just above.
            return previewBlocker = problem == null ? null : RouteBlocker(legs);
        }

        /// <summary>Say a finished job's problem by the hex it blocked, while it is still on screen.</summary>
        private void NoteBlocker(Cell blocker, string problem)
        {
            // A hex with pasture, or one off screen, gets the full problem in the problem report
            // rather than a hex note.
            if (blocker.pasture != null || !OnScreen(blocker))
            {
                ReportProblem(GameText.Problem(problem));
                return;
            }
            // A tree problem, or a blocker with no infrastructure, is labelled a tree; only a hex
            // with infrastructure and another problem counts as a building. The full problem rides
            // along with the note.
            var reason = GameText.ShortProblem(problem) == "Tree in the way" || (blocker.infrastructure?.Count ?? 0) == 0
                ? "Tree in the way" : "Building in the way";
            AddHexNote(blocker.x, blocker.z, reason, problem);
        }

        private bool OnScreen(Cell cell)
        {
            if (viewCamera == null) return false;
            // Projects the hex at its ground height: z above zero means in front of the camera, x
            // and y within 0..1 mean inside the view.
            var view = viewCamera.WorldToViewportPoint(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z));
            return view.z > 0f && view.x >= 0f && view.x <= 1f && view.y >= 0f && view.y <= 1f;
        }

        /// <summary>Where a hex's centre shows in the view (0..1 across and up), projected at its ground height as OnScreen does.</summary>
        private Vector2 ViewportPoint(Cell cell)
        {
            var view = viewCamera.WorldToViewportPoint(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z));
            return new Vector2(view.x, view.y);
        }

        /// <summary>Whether this hex has a live note with this reason.</summary>
        public bool NotedNow(Cell cell, string reason) => cell != null && hexNotes.Exists(note =>
            note.Reason == reason && note.At >= Time.unscaledTime && Math.Abs(note.X - cell.x) < 0.01 && Math.Abs(note.Z - cell.z) < 0.01);

        /// <summary>Whether anything queued touches this hex, or could touch any hex (raze, reset, debug).</summary>
        private bool PendingTouches(string index)
        {
            if (Session == null) return false;
            foreach (JObject pending in Session.Pending)
            {
                var type = (string)pending["type"];
                // Any queued raze, reset or debug action counts as touching every hex; otherwise
                // the cell, from or to field must equal this index.
                if (type == "raze" || type == "reset" || type.StartsWith("debug.")) return true;
                if ((string)pending["cell"] == index || (string)pending["from"] == index || (string)pending["to"] == index) return true;
            }
            return false;
        }

        /// <summary>Recheck the blocked colouring when it could change: a new hover, a layout change, or a new block state.</summary>
        private void RefreshHoverBlock()
        {
            // The key joins hover index, layout and block state, so the check reruns only when one
            // of them changes.
            var key = $"{HoveredCell?.index}|{TouchLayout}|{BlockKey()}";
            if (key == hoverBlockKey) return;
            hoverBlockKey = key;
            // No hover, the touch layout or a held move all leave nothing blocked.
            var blocked = HoveredCell == null || TouchLayout || MoveHeld ? null : BlockReason(HoveredCell);
            View?.Cells.SetBlocked(blocked != null ? HoveredCell.index : null);
            // The view is updated on every key change, but listeners hear only when the reason
            // itself changes.
            if (blocked == HoverBlock) return;
            HoverBlock = blocked;
            Changed?.Invoke();
        }

        /// <summary>If the tool is blocked on this hex, say why and send nothing.</summary>
        private bool RefuseBlocked(Cell cell)
        {
            var reason = BlockReason(cell);
            // Returning true tells the caller to send nothing; the note carries the species only
            // for the plant tool.
            if (reason == null) return false;
            DebugMessage($"Not sent: {Tool} on {cell.index} is blocked ({reason}).");
            ActionBlocked?.Invoke(cell, reason);
            NoteAt(cell.x, cell.z, Tool == Tool.Plant ? Species : null, reason);
            return true;
        }

        /// <summary>The selected hex ids, one per line, for the copy button.</summary>
        public string SelectedHexIdsText()
        {
            // Ordinal sorting gives a stable order; at most 5000 ids are copied.
            var ids = selection.OrderBy(id => id, StringComparer.Ordinal).Take(5000).ToList();
            return string.Join("\n", ids);
        }

        /// <summary>Write the selected hex ids to the system clipboard and say so. Returns how many went.</summary>
        public int CopySelectedHexIds()
        {
            var text = SelectedHexIdsText();
            if (text.Length == 0) { ShowInActionBox("Nothing selected to copy"); return 0; }
            GUIUtility.systemCopyBuffer = text;
            HexIdsCopiedAt = Time.unscaledTime;
            // Ids are joined by newlines, so the count is newlines plus one: three ids hold two
            // newlines and report 3.
            var copied = text.Count(ch => ch == '\n') + 1;
            Changed?.Invoke();
            return copied;
        }

        /// <summary>Give the hover to one hex, exactly as if the pointer were over it. For screenshots only.</summary>
        public void SetHoverForTest(Cell cell) { captureHover = cell; Changed?.Invoke(); }

        /// <summary>Aim the capture's fence ghost along a four-leg route from an on-screen hex to one three rings out,
        /// the flattest on screen. Returns the hex aimed, or null if none is on screen.</summary>
        public Cell AimFenceLegForCapture(Cell near)
        {
            if (near == null || viewCamera == null) return null;
            // Rings around near are searched outward to radius 12 for an on-screen start; for
            // each, targets three rings out must be on screen and plan cleanly in exactly four
            // legs.
            for (var radius = 0; radius <= 12; radius++)
            foreach (var start in Ring(near, radius).Where(OnScreen))
            {
                var from = ViewportPoint(start);
                var target = Ring(start, 3).Where(OnScreen)
                    .Where(c => { var (legs, problem) = PathLeg(start, c); return problem == null && legs.Count == 4; })
                    .OrderBy(c => { var to = ViewportPoint(c) - from; return Mathf.Abs(to.y) / Mathf.Max(0.0001f, Mathf.Abs(to.x)); })
                    .FirstOrDefault();
                if (target == null) continue;
                StartPath(start);
                // The target is set the same way PathPreviewBlocker reads it: the pending target
                // in touch layout, the hover otherwise.
                if (TouchLayout) PathPending = target;
                else captureHover = target;
                Changed?.Invoke();
                var overTo = ViewportPoint(target);
                Debug.Log(string.Format(CultureInfo.InvariantCulture, "Capture: fence ghost leg {0} to {1}, viewport ({2:0.000}, {3:0.000}) to ({4:0.000}, {5:0.000})",
                    start.index, target.index, from.x, from.y, overTo.x, overTo.y));
                return target;
            }
            return null;
        }

        /// <summary>
        /// Returns only the hexes exactly n steps out: each pass replaces found with unseen
        /// neighbours, so ring 0 is the centre alone and inner rings drop away. Ids missing from
        /// the site and null neighbour lists are skipped.
        /// </summary>
        private List<Cell> Ring(Cell centre, int n)
        {
            var seen = new HashSet<string> { centre.index };
            var found = new List<Cell> { centre };
            for (var i = 0; i < n; i++)
            {
                found = found.SelectMany(c => (c.neighbors ?? new List<string>())
                    .Select(id => Site.CellsByIndex.TryGetValue(id, out var cell) ? cell : null)
                    .Where(k => k != null)).Where(c => seen.Add(c.index)).ToList();
            }
            return found;
        }
    }
}
