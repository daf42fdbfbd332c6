/*
 * A long solid near the photo eye (a fence run or a decor piece), as the host's CollectPhotoSolids
 * reports it in Unity coordinates; PhotoMove pushes the eye out of it with
 * PhotoRules.PushFromSegment.
 */
using UnityEngine;

namespace Torlavex.CameraControl
{
    /// <summary>
    /// An upright capsule wall: ground ends A and B (Unity x, z), its radius, and the Unity heights
    /// of its base and top.
    /// </summary>
    public readonly struct PhotoSolidSegment
    {
        public readonly Vector2 A, B;
        public readonly float Radius, BaseY, TopY;

        public PhotoSolidSegment(Vector2 a, Vector2 b, float radius, float baseY, float topY)
        {
            A = a; B = b; Radius = radius; BaseY = baseY; TopY = topY;
        }
    }
}
