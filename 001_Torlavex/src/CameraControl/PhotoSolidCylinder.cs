/*
 * A round solid near the photo eye (a stem, trunk or post), as the host's CollectPhotoSolids
 * reports it in Unity coordinates; PhotoMove pushes the eye out of it with
 * PhotoRules.PushFromCylinder.
 */
namespace Torlavex.CameraControl
{
    /// <summary>
    /// An upright cylinder: axis at (X, Z), its radius, and the Unity heights of its base and top.
    /// </summary>
    public readonly struct PhotoSolidCylinder
    {
        public readonly float X, Z, Radius, BaseY, TopY;

        public PhotoSolidCylinder(float x, float z, float radius, float baseY, float topY)
        {
            X = x; Z = z; Radius = radius; BaseY = baseY; TopY = topY;
        }
    }
}
