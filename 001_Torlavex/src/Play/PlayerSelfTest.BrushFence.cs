using Torlavex.World;
using static Torlavex.World.SiteData;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

#if UNITY_EDITOR
using Torlavex.Generation.SiteAreas;
using UnityEngine.Rendering;
#endif

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        IEnumerator BrushFenceTest()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            var windowed = !Application.isBatchMode;
            // Open ground a brush may paint.
            bool Allows(Cell c) => IsOpen(c);
            // The camera's right, on the site's plane.
            Vector2 Right() { var r = bootstrap.CameraController.transform.right; return new Vector2(r.x, -r.z); }
            // Starts a case with nothing selected, the camera over the hex.
            IEnumerator OpenHere(Cell c)
            {
                controller.ClearSelection();
                Frame(c, SwayPopLimit);
                yield return Frames(5);
            }
            IEnumerator OpenBrush(int size)
            {
                controller.SetTouchBrush(size);
                yield return Frames(3);
                Check(controller.BrushSelect && controller.BrushSize == size, "the brush opens at size " + size + " (" + controller.BrushSize + ")");
            }
            // A stroke from the hex's point on screen, offset by pixels.
            IEnumerator DragTo(Cell c, Vector2 offset)
            {
                var at = ScreenOf(c);
                yield return Drag(at, at + offset, UnityEngine.InputSystem.LowLevel.MouseButton.Left);
            }
            IEnumerator Fence() => ClickInterface(hud.VerbButton(Verb.Fence));
            // After the brush painted hexes, act stages a fence job around them.
            IEnumerator StagedLine(string what, IEnumerator act, int hexes)
            {
                Check(controller.Selection.Count == hexes, what + ": the brush painted " + hexes + " hexes (" + controller.Selection.Count + ")");
                int before = controller.Jobs.Handles.Count(h => h.Verb == JobVerb.Fence);
                yield return act;
                yield return WaitFor(() => controller.Jobs.Handles.Count(h => h.Verb == JobVerb.Fence) > before, 5f);
                Check(controller.Jobs.Handles.Count(h => h.Verb == JobVerb.Fence) > before, what + ": a fence line is staged around them");
                controller.StopBrush();
                controller.ClearSelection();
            }

            yield return Frames(5);
            var start = OpenArea();
            Check(start != null, "found an open area");
            if (start == null) yield break;
            var origins = new List<Cell> { start };
            var pool = HexSelection.Brush(start, 40, bootstrap.Site);
            foreach (var candidate in pool)
            {
                if (origins.Count >= 6 || !Allows(candidate)) continue;
                if (HexSelection.Brush(candidate, 3, bootstrap.Site).Count(Allows) >= 37 &&
                    origins.All(other => H3Path.GridDistance(candidate.index, other.index) >= 7))
                    origins.Add(candidate);
            }
            Check(origins.Count >= 6, "found six open places for the cases (" + origins.Count + ")");
            if (origins.Count < 6) yield break;

            yield return OpenHere(origins[0]);
            yield return OpenBrush(1);
            yield return DragTo(origins[0], Vector2.zero);
            yield return StagedLine("the 7-hex brush, then F with the brush still on", Press(Key.F), 7);

            // Esc ends brush mode; the painted hexes stay what F acts on.
            yield return OpenHere(origins[1]);
            yield return OpenBrush(1);
            yield return DragTo(origins[1], Vector2.zero);
            yield return Press(Key.Escape);
            Check(!controller.BrushSelect && controller.Selection.Count >= 7, "Esc ends the brush and keeps the painted hexes");
            yield return StagedLine("the 7-hex brush, Esc, then F", Press(Key.F), 7);

            yield return OpenHere(origins[2]);
            yield return OpenBrush(1);
            yield return DragTo(origins[2], Vector2.zero);
            yield return StagedLine("the 7-hex brush, then a click on Fence with the brush on", Fence(), 7);
            yield return OpenHere(origins[3]);
            yield return OpenBrush(2);
            yield return DragTo(origins[3], Vector2.zero);
            yield return StagedLine("the 19-hex brush, then F", Press(Key.F), 19);

            yield return OpenHere(origins[4]);
            yield return OpenBrush(1);
            yield return DragTo(origins[4], new Vector2(0f, 30f));
            yield return DragTo(origins[4], new Vector2(0f, -30f));
            yield return StagedLine("two strokes, then a click on Fence", Fence(), 7);

            yield return OpenHere(origins[5]);
            yield return new WaitForSecondsRealtime(0.45f);
            yield return Click(ScreenOf(origins[5]));
            Check(controller.Selection.Count == 1, "a click selects one hex first");
            yield return OpenBrush(1);
            var beside = origins[5].neighbors.Select(i => bootstrap.Site.CellsByIndex[i])
                .OrderByDescending(cell =>
                    Vector2.SignedAngle(Right(), new Vector2(cell.x - origins[5].x, cell.z - origins[5].z)))
                .First();
            yield return DragTo(beside, new Vector2(20f, 0f));
            // A stroke that starts on a selected hex adds to the whole
            // selection rather than replacing it.
            yield return StagedLine("a stroke that adds to a clicked hex, then F", Press(Key.F), 7);

            Cell building = bootstrap.Site.cells.FirstOrDefault(c => c.infrastructure != null && c.infrastructure.Count > 0);
            Check(building != null, "the site has a building");
            if (building != null)
            {
                yield return OpenHere(building);
                yield return new WaitForSecondsRealtime(0.45f);
                yield return Click(ScreenOf(building));
                hud.ForceRefresh();
                yield return Frames(3);
                yield return Snapshot("building-clicked");

                var buttons = hud.InterfaceRoot.Query<TextElement>().ToList().Select(t => t.text ?? "").ToList();
                Check(controller.Focus?.Kind == "building" &&
                      controller.FocusVerbs().Count == 0 &&
                      hud.FocusButtons.Count == 0 &&
                      !buttons.Any(t => t.Contains("Open seed bank")),
                    "a click on a building (" + controller.Focus?.Kind + ") shows no action in the action box (" +
                    controller.FocusVerbs().Count + " actions, " + hud.FocusButtons.Count + " buttons)");

                controller.ClearSelection();
            }
        }
    }
}
