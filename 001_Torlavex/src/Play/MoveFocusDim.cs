/*
 * The dim over the site while a tree is moved: everything outside the moving tree's hex darkens
 * by the eased amount, and the tree itself stays lit. It is drawn from shader globals: the hex
 * outline (up to 16 corners, site x/z), its middle, the tree's foot and radius, and the amount;
 * Hide sets the amount to 0.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Play
{
    public static class MoveFocusDim
    {
        public const int MaxCorners = 16;
        static readonly int AmountId = Shader.PropertyToID("_MoveFocusAmount");
        static readonly int MiddleId = Shader.PropertyToID("_MoveFocusMiddle");
        static readonly int TreeId = Shader.PropertyToID("_MoveFocusTree");
        static readonly int CornersId = Shader.PropertyToID("_MoveFocusCorners");
        static readonly int CornerCountId = Shader.PropertyToID("_MoveFocusCornerCount");
        static readonly Vector4[] corners = new Vector4[MaxCorners];

        /// <summary>The amount shown now, 0 when hidden.</summary>
        public static float Amount { get; private set; }

        /// <summary>Dims all but the hex with this outline (site x/z) and the tree (foot xyz, radius w) by @amount (0 to 1).</summary>
        public static void Show(IReadOnlyList<Vector2> boundary, Vector2 middle, Vector4 tree, float amount)
        {
            int count = boundary == null ? 0 : Mathf.Min(boundary.Count, MaxCorners);
            for (int i = 0; i < MaxCorners; i++)
                corners[i] = i < count ? new Vector4(boundary[i].x, boundary[i].y, 0f, 0f) : Vector4.zero;
            Amount = Mathf.Clamp01(amount);
            Shader.SetGlobalVectorArray(CornersId, corners);
            Shader.SetGlobalInt(CornerCountId, count);
            Shader.SetGlobalVector(MiddleId, new Vector4(middle.x, middle.y, 0f, 0f));
            Shader.SetGlobalVector(TreeId, tree);
            Shader.SetGlobalFloat(AmountId, Amount);
        }

        /// <summary>Takes the dim away.</summary>
        public static void Hide()
        {
            Amount = 0f;
            Shader.SetGlobalFloat(AmountId, 0f);
        }
    }
}
