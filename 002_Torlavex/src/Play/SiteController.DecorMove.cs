/*
 * Previews a drag of selected decorations. AimDecorMove skips aims that match the last one.
 * Otherwise it plans the move, sends each planned step to the decor view and raises Changed.
 * PlanDecorMove keeps a scratch stock table only while PlanDecorSteps runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Torlavex.Presentation;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        private void AimDecorMove(Vector2 target, Ray? ray = null)
        {
            // A call without a ray keeps the last stored ray.
            if (ray.HasValue) decorMoveRay = ray.Value;

            const float PlaneQ = 100f;
            Vector2 d = target - decorMoveFrom;
            int cursor = 0;
            // Cursor direction counts only when one piece is moving, so with several selected
            // pieces, turning the ray alone never re-plans.
            if (decorSelection.Count == 1 && decorMoveRay.HasValue)
            {
                Vector3 dir = decorMoveRay.Value.direction;
                cursor = new Vector3Int(Mathf.RoundToInt(dir.x * 2000f),
                                        Mathf.RoundToInt(dir.y * 2000f),
                                        Mathf.RoundToInt(dir.z * 2000f)).GetHashCode();
            }
            // The offset is rounded to hundredths: d.x of 1.234 becomes 123. The low bit of the
            // last field holds the free-placement flag.
            var key = ((long)Math.Round(d.x * PlaneQ),
                       (long)Math.Round(d.y * PlaneQ), decorMoveTurn,
                       cursor * 2 + (DecorPlacesFreely ? 1 : 0));
            if (decorMoveAimed.HasValue && decorMoveAimed.Value == key) return;
            decorMoveAimed = key;

            decorMoveTo = target;
            PlanDecorMove(target, d);
            // The previews count as allowed only when planning set no refusal.
            bool construction = DecorMoveRefusal == null;
            foreach (DecorMoveStep step in decorMovePlan)
            {
                // A pose wins first, then a tree foot; otherwise the piece previews on the ground
                // or a holder.
                if (step.Pose is { } pose)
                    View?.Decor?.PreviewPose(step.From.cell, step.From.n, pose.Item1, pose.Item2, construction);
                else if (step.Foot is { } foot)
                    View?.Decor?.PreviewOnTree(step.From.cell, step.From.n, step.Tree, foot,
                        step.Height, step.Yaw, construction, step.Up, step.Out, step.YawFine);
                else
                    View?.Decor?.PreviewAt(step.From.cell, step.From.n, step.X, step.Z,
                        step.Yaw, construction, step.Floor, step.PreviewHolder);
            }
            Changed?.Invoke();
        }

        private void PlanDecorMove(Vector2 target, Vector2 delta)
        {
            // A new ordinal table for each plan.
            decorPlanStock = new Dictionary<string, long>(StringComparer.Ordinal);
            decorPlanShortOf = null;
            // The shortage is kept only for a "decor-no-stock" refusal. The table is dropped even
            // if planning throws.
            try { PlanDecorSteps(target, delta); }
            finally { DecorMoveShortOf = DecorMoveRefusal == "decor-no-stock" ? decorPlanShortOf : null; decorPlanStock = null; }
        }
    }
}
