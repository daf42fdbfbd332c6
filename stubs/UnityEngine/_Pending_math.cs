// Stands in for Unity: placeholder until the input helper's Camera lands on main. Delete then.
namespace UnityEngine
{
    public class Camera
    {
        public Matrix4x4 projectionMatrix { get; set; }
        public Matrix4x4 worldToCameraMatrix { get; set; }
    }
}
