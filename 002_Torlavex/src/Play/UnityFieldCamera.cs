/*
 * Adapts a Unity Camera to IFieldCamera by passing each call straight to the wrapped camera or its
 * transform.
 */
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>A Unity camera, seen through <see cref="IFieldCamera"/>.</summary>
    public sealed class UnityFieldCamera : IFieldCamera
    {
        readonly Camera camera;
        public UnityFieldCamera(Camera camera) => this.camera = camera;

        /// <summary>
        /// Uses Unity's overloaded comparison, so a destroyed camera also reads as not alive; every
        /// other member touches the camera directly, so check Alive first when the camera may be
        /// gone.
        /// </summary>
        public bool Alive => camera != null;
        public Ray ScreenPointToRay(Vector3 screen) => camera.ScreenPointToRay(screen);
        public Vector3 WorldToScreenPoint(Vector3 world) => camera.WorldToScreenPoint(world);
        public Vector3 WorldToViewportPoint(Vector3 world) => camera.WorldToViewportPoint(world);

        public Vector3 Position => camera.transform.position;
        public Vector3 Right => camera.transform.right;
        public int pixelWidth => camera.pixelWidth;
        public int pixelHeight => camera.pixelHeight;
    }
}
