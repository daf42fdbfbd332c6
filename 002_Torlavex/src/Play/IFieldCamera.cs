/*
 * Wraps the field camera's projections in both directions, screen to ray and world to screen or
 * viewport, along with its position, right vector, pixel size and an Alive flag.
 */
using UnityEngine;

namespace Torlavex.Play
{
    public interface IFieldCamera
    {
        bool Alive { get; }
        Ray ScreenPointToRay(Vector3 screen);
        Vector3 WorldToScreenPoint(Vector3 world);
        Vector3 WorldToViewportPoint(Vector3 world);
        Vector3 Position { get; }
        Vector3 Right { get; }
        int pixelWidth { get; }
        int pixelHeight { get; }
    }
}
