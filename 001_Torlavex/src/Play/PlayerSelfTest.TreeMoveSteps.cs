/*
 * Coroutines that play one move-a-tree round as a player would, all working on the shared
 * controller, hud, camera, cell and tree. StartMove taps into the move and saves the camera's
 * target and distance into backTarget and backDistance. DragTree drags the tree, and Shot takes a
 * numbered screenshot. CancelMove or ConfirmMove then ends the move and calls CheckZoomBack, which
 * compares against the saved view, so StartMove must run first. Each owner.Check records a result
 * and lets the coroutine go on; only DragTree stops early, when it finds no room to drag.
 */
using System;
using System.Collections;
using System.Linq;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class TreeHoldScene
        {

            /// <summary>
            /// While the tap settles, logs every controller change. When MoveHeld turns from true
            /// to false, it also appends six stack-trace lines after the first two, so the log
            /// shows what ended the move.
            /// </summary>
            internal IEnumerator StartMove(string how)
            {
                // Only if ProblemSequence rises during this call does the message show
                // LastProblem; otherwise it shows "none".
                var problems=controller.ProblemSequence;
                // The lambda updates wasMoving on each change, so an exit is judged against the
                // previous change, not against the start.
                var wasMoving=controller.MoveHeld;
                Action logChange=()=>
                {
                    var moving=controller.MoveHeld;
                    var exited=wasMoving&&!moving;
                    wasMoving=moving;
                    UnityEngine.Debug.Log($"SelfTest: {how}: frame {Time.frameCount}, moving {controller.MoveHeld}, hexes {controller.Selection.Count}, menu {hud.HoldMenuShown}"
                        +(exited?", ended at "+string.Join(" < ",System.Environment.StackTrace.Split('\n').Skip(2).Take(6).Select(l=>l.Trim())):""));
                };
                controller.Changed+=logChange;
                // CheckZoomBack later requires the camera to come back within 0.05 of these
                // values.
                backTarget=camera.Target;backDistance=camera.Distance;
                yield return owner.TapInterface(NamedButton("move-tree"),"Move tree ("+how+")");
                yield return Frames(5);
                // The hud is refreshed after the tap has had five frames, then given three more,
                // so the checks read the settled menu.
                hud.ForceRefresh();
                yield return Frames(3);
                // The handler is removed before the checks, so logging covers only the tap and the
                // refresh.
                controller.Changed-=logChange;
                // Requires exactly one selected hex, the tree's own, with the tree picked.
                owner.Check(
                        controller.MoveHeld&&controller.Selection.Count==1&&controller.Selection.Contains(cell.index)&&controller.PlantSelection.Contains(tree),
                        $"{how}: Move tree starts the move of the tree, with its hex selected and the tree picked (moving {controller.MoveHeld}; hexes {string.Join(",",controller.Selection)}; picked {string.Join(",",controller.PlantSelection)}; problem \"{(controller.ProblemSequence>problems?controller.LastProblem:"none")}\")");
                owner.Check(
                        owner.bootstrap.SelectionMarks.PlantOutlines>=1,
                        $"{how}: the tree shows green ({owner.bootstrap.SelectionMarks.PlantOutlines} picked plants drawn)");
                owner.Check(
                        NamedButton("move-confirm")!=null&&NamedButton("move-cancel")!=null&&NamedButton("move-tree")==null
                        &&NamedButton("select-similar-species")==null
                        &&(owner.Element(e=>e.ClassListContains("fr-hold-backdrop"))==null/*the world shows through while the view settles on the hex*/),
                        $"{how}: the menu turns into Cancel (×) and Confirm, with no backdrop over the field");
                // The check below repeats these conditions, so a wait that runs out shows up as a
                // failed check.
                yield return WaitFor(()=>!camera.Guiding&&MoveFocusDim.Amount>=1f,3);
                // Projects each corner of the hex, at its ground height, into viewport coordinates
                // from 0 to 1. Every corner must lie between 0.05 and 0.95 across and between
                // DecorFarMostInOneBin and 0.92 up. The hex must also span more than 0.45 on one
                // axis: corners from 0.20 to 0.70 across give 0.50 and pass.
                var hex=cell.boundary.Select(p=>(Vector2)Camera.main.WorldToViewportPoint(SiteFrame.ToUnity(p,owner.bootstrap.GroundY(p.x,p.z)))).ToList();
                owner.Check(owner.bootstrap.SelectionMarks.MoveFocusCell==cell&&MoveFocusDim.Amount>=1f&&!camera.Guiding
                        &&hex.All(c=>c.x>0.05f&&c.x<0.95f&&c.y>DecorFarMostInOneBin&&c.y<0.92f)
                        &&(hex.Max(c=>c.x)-hex.Min(c=>c.x)>0.45f||hex.Max(c=>c.y)-hex.Min(c=>c.y)>0.45f),
                        $"{how}: the focus view zooms to the hex and dims the rest (dim {MoveFocusDim.Amount:0.00}; from {backDistance:0.0} m to {camera.Distance:0.0} m; the hex spans {hex.Min(c=>c.x):0.00}-{hex.Max(c=>c.x):0.00} across and {hex.Min(c=>c.y):0.00}-{hex.Max(c=>c.y):0.00} up the screen)");
            }

            /// <summary>
            /// Adding Mathf.PI to turn gives the opposite direction, so a fallback start lies on
            /// the far side of the tree from where the finger goes.
            /// </summary>
            internal IEnumerator DragTree(string how,float turn)
            {
                var treeAt=TreeOnScreen();
                // If the tree's point is under the interface, start is null and the drag begins
                // from wsj's point instead of on the tree.
                var start=hud.InterfaceAt(treeAt)?(Vector2?)null:treeAt;
                var from=start??DragSpot(treeAt,turn+Mathf.PI,0f)?.Item1;
                // Item1 is where the finger goes; Item2 is the spot that MovingOffset is measured
                // against.
                var drag=from==null?null:DragSpot(from.Value,turn,LevelColourPlantElevation);
                owner.Check(from!=null&&drag!=null,$"{how}: the drag has room in the tree's hex (tree at {treeAt}, under the interface {hud.InterfaceAt(treeAt)}; from {from}; {(drag==null?dragMisses:$"to {drag.Value.Item1}")})");
                // The check above has already failed, so the round stops without dragging.
                if(from==null||drag==null)
                    yield break;
                var before=owner.ConfirmedPosition(cell,tree);
                var sent=controller.PlantMovesSentForTest;
                // The tree must end more than 0.1 closer to Item2 than before, and be drawn within
                // 0.05 of MovingOffset: 1.30 m before and 0.20 m after passes.
                var startAway=Vector2.Distance(controller.MovingOffset,drag.Value.Item2);
                var cameraTarget=camera.Target;
                yield return owner.Drag(1,from.Value,drag.Value.Item1,12);
                yield return new WaitForSecondsRealtime(CloseLookDown);
                var away=Vector2.Distance(controller.MovingOffset,drag.Value.Item2);
                owner.Check(away<startAway-0.1f&&Vector2.Distance(TreeOffset(),controller.MovingOffset)<0.05f,
                        $"{how}: one finger drags the tree, and the tree shows there ({startAway:0.00} m → {away:0.00} m from the finger; drawn at {TreeOffset()}, dragged to {controller.MovingOffset})");
                // A drag alone must leave the send count, the pending queue and the confirmed
                // position unchanged.
                owner.Check(
                        controller.PlantMovesSentForTest==sent&&controller.Session.Pending.Count==0&&owner.ConfirmedPosition(cell,tree)==before,
                        $"{how}: the drag sends nothing, and the authority's tree stays ({controller.PlantMovesSentForTest-sent} plant.move sent; {before} → {owner.ConfirmedPosition(cell,tree)})");
                owner.Check(Vector3.Distance(cameraTarget,camera.Target)<0.01f,$"{how}: the drag moves the tree, not the camera");
                owner.Check(controller.MoveHeld&&NamedButton("move-confirm")!=null&&NamedButton("move-cancel")!=null,$"{how}: Move stays on after the finger lifts, with Cancel and Confirm");
            }

            /// <summary>
            /// ++shot numbers the files in order, padded to two digits: the third shot named "drag"
            /// is "tmove-&lt;layout&gt;-03-drag".
            /// </summary>
            internal IEnumerator Shot(string name)
            {
                yield return owner.Snapshot($"tmove-{layout}-{++shot:00}-{name}",device);
                // Waits HudJobsStopAsksAbove frames and CloseLookDown real seconds, then refreshes
                // the hud, so the next step starts from a settled screen.
                yield return Frames(HudJobsStopAsksAbove);
                yield return new WaitForSecondsRealtime(CloseLookDown);
                hud.ForceRefresh();
                yield return Frames(3);
            }

            internal IEnumerator CancelMove(string how)
            {
                var before=owner.ConfirmedPosition(cell,tree);
                var sent=controller.PlantMovesSentForTest;
                yield return owner.TapInterface(NamedButton("move-cancel"),$"Cancel ({how})");
                yield return Frames(5);
                hud.ForceRefresh();
                yield return Frames(3);
                // WaitForSecondsRealtime counts real time, whatever Time.timeScale is.
                yield return new WaitForSecondsRealtime(CloseLookDown);
                // Cancel must send nothing, and the tree must be drawn within 0.05 of where it
                // stands.
                owner.Check(
                        !controller.MoveHeld&&!hud.HoldMenuShown&&controller.PlantMovesSentForTest==sent
                        &&controller.Session.Pending.Count==0&&owner.ConfirmedPosition(cell,tree)==before
                        &&Vector2.Distance(TreeOffset(),TreePosition())<0.05f&&controller.Selection.Contains(cell.index),
                        $"{how}: × ends the move and sends nothing; the tree shows back where it stood, and its hex stays selected (moving {controller.MoveHeld}; menu {hud.HoldMenuShown}; {controller.PlantMovesSentForTest-sent} sent; {before} → {owner.ConfirmedPosition(cell,tree)}; drawn at {TreeOffset()}, stands at {TreePosition()})");
                yield return CheckZoomBack(how);
            }

            /// <summary>
            /// MovingOffset is read before the tap, while the move is still on.
            /// </summary>
            internal IEnumerator ConfirmMove(string how)
            {
                var before=owner.ConfirmedPosition(cell,tree);
                var dragged=controller.MovingOffset;
                var sent=controller.PlantMovesSentForTest;
                yield return owner.TapInterface(NamedButton("move-confirm"),$"Confirm ({how})");
                yield return Frames(5);
                hud.ForceRefresh();
                yield return Frames(3);
                // Waits until nothing is pending and the confirmed position has changed, which
                // shows the move has been answered.
                yield return WaitFor(()=>controller.Session.Pending.Count==0&&owner.ConfirmedPosition(cell,tree)!=before,5);
                // Requires exactly one more send, with the tree standing within 0.01 of the
                // dragged spot.
                owner.Check(
                        !controller.MoveHeld&&!hud.HoldMenuShown&&controller.PlantMovesSentForTest==sent+1
                        &&owner.ConfirmedPosition(cell,tree)!=before&&Vector2.Distance(TreePosition(),dragged)<0.01f&&controller.Selection.Contains(cell.index),
                        $"{how}: Confirm sends one plant.move and ends the move; the authority's tree stands where it was dragged, and its hex stays selected (moving {controller.MoveHeld}; menu {hud.HoldMenuShown}; {controller.PlantMovesSentForTest-sent} sent; {before} → {owner.ConfirmedPosition(cell,tree)}, dragged to {dragged})");
                yield return CheckZoomBack(how);
            }

            internal IEnumerator CheckZoomBack(string how)
            {
                // Waits until the camera stops guiding and the dim is fully gone; the check then
                // also requires the focus cell to be cleared.
                yield return WaitFor(()=>!camera.Guiding&&MoveFocusDim.Amount<=0f,3);
                owner.Check(
                        MoveFocusDim.Amount<=0f&&owner.bootstrap.SelectionMarks.MoveFocusCell==null
                        &&Vector3.Distance(camera.Target,backTarget)<0.05f
                        &&Mathf.Abs(camera.Distance-backDistance)<0.05f,
                        $"{how}: the view zooms back out, and the dim goes (dim {MoveFocusDim.Amount:0.00}; {Vector3.Distance(camera.Target,backTarget):0.00} m from the view before, at {camera.Distance:0.0} m for {backDistance:0.0} m)");
            }
        }
    }
}
