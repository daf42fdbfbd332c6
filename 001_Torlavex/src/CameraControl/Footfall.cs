/*
 * One foot meeting the ground, as SiteCameraController's walk raises it through FootDown for the
 * footstep sounds. The point is a 2D ground position whose y is the world z; the height is the
 * Unity y of the feet.
 */
using UnityEngine;

namespace Torlavex.CameraControl
{
    /// <summary>
    /// A step, take-off or landing: where and how hard the foot came down, with which foot, and
    /// whether on a wall's or a built thing's top.
    /// </summary>
    public readonly struct Footfall
    {
        public enum Kinds { Step, TakeOff, Landing }

        public readonly Kinds Kind;
        /// <summary>Ground position; y is the world z.</summary>
        public readonly Vector2 Point;
        /// <summary>Unity y of the feet.</summary>
        public readonly float Height;
        /// <summary>Walking speed at the step, in m/s.</summary>
        public readonly float Speed;
        /// <summary>Speed of a landing's fall; 0 for steps and take-offs.</summary>
        public readonly float Impact;
        /// <summary>0 for one foot, 1 for the other.</summary>
        public readonly int Foot;
        public readonly bool OnWall;
        public readonly bool OnTop;
        /// <summary>Seconds the step already lies behind the frame that raised it.</summary>
        public readonly float Late;

        public Footfall(Kinds kind, Vector2 point, float height, float speed, float impact, int foot,
            bool onWall, bool onTop, float late)
        {
            Kind = kind; Point = point; Height = height; Speed = speed; Impact = impact; Foot = foot;
            OnWall = onWall; OnTop = onTop; Late = late;
        }

        /// <summary>The ground position, flat.</summary>
        public Vector2 Flat => Point;

        /// <summary>The foot's position in Unity space.</summary>
        public Vector3 Unity => Torlavex.World.SiteFrame.ToUnity(Point.x, Height, Point.y);
    }
}
