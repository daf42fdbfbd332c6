/*
 * The frame conversions of a bark surface: a yaw (degrees about world up, as placements carry it)
 * to and from a bearing in stage space (radians in the stage's xz plane, from +x toward +z), a
 * world point to stage space (undoing the foot warp), the world point and normal of a stage spot,
 * and a ray hit read back as a placement.
 */
using UnityEngine;

namespace Torlavex.Vegetation
{
    public readonly partial struct BarkSurface
    {
        /// <summary>The stage bearing a world yaw points along.</summary>
        public float BearingOf(float yawDegrees)
        {
            float radians = yawDegrees * Mathf.Deg2Rad;
            Vector3 stage = inverse.MultiplyVector(new Vector3(Mathf.Sin(radians), 0f, Mathf.Cos(radians)));
            return Mathf.Atan2(stage.z, stage.x);
        }

        /// <summary>The world yaw a stage bearing points along; the inverse of BearingOf.</summary>
        public float YawOf(float bearing)
        {
            Vector3 world = Matrix.MultiplyVector(new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)));
            return Mathf.Atan2(world.x, world.z) * Mathf.Rad2Deg;
        }

        /// <summary>A world point in stage space, the foot warp undone.</summary>
        public Vector3 ToStage(Vector3 point)
        {
            Vector3 drawn = inverse.MultiplyPoint3x4(point);
            return new Vector3(drawn.x, StageYOf(drawn.y), drawn.z);
        }

        /// <summary>The world point and outward normal of the bark at a stage bearing and height.</summary>
        public bool SpotAt(float bearing, float y, out Vector3 point, out Vector3 normal)
        {
            point = normal = default;
            if (!StageSpot(bearing, y, out Vector3 at, out Vector3 stageNormal)) return false;
            point = Matrix.MultiplyPoint3x4(Drawn(at));
            normal = inverse.transpose.MultiplyVector(stageNormal).normalized;
            return true;
        }

        /// <summary>A stage point and normal in world space, the foot warp applied; the inverse of ToStage.</summary>
        public void ToWorld(Vector3 stage, Vector3 stageNormal, out Vector3 point, out Vector3 normal)
        {
            point = Matrix.MultiplyPoint3x4(Drawn(stage));
            normal = inverse.transpose.MultiplyVector(stageNormal).normalized;
        }

        /// <summary>Where a ray of the given length first meets the bark, as a placement: yaw,
        /// height and the hit's distance from the axis, in metres.</summary>
        public bool Hit(Ray ray, float length, out float yawDegrees, out float upMeters, out float outMeters)
        {
            yawDegrees = upMeters = outMeters = 0f;
            if (!Ok) return false;
            bool met = Meet(ToStage(ray.origin), ToStage(ray.origin + ray.direction.normalized * length),
                out float bearing, out float y, out float off);
            yawDegrees = Mathf.Repeat(YawOf(bearing), 360f);
            upMeters = DrawnY(y) * PerMeter;
            outMeters = off * PerAcross;
            return met;
        }
    }
}
