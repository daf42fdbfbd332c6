/*
 * Keeps one static list of camera seats taken from building meshes: Add appends each seat a mesh
 * reports, Clear empties the list, and Current exposes it read-only. Each eye is raised .7 above
 * the seat point, and the footprint runs across the facing direction, half the width to either
 * side, with HalfDepth as its radius.
 */
using System.Collections.Generic;
using Torlavex.CameraControl;
using Torlavex.World.Buildings;
using UnityEngine;
namespace Torlavex.World
{
    /// <summary>
    /// Built-in seats of building meshes, listed as camera seats with ids 'fixed-N': an eye above
    /// each seat, the heading it faces, and a footprint across its width.
    /// </summary>
    public static class FixedSeats
    {
        const float HalfDepth = .30f;

        static readonly List<Seat> seats = new List<Seat>();
        public static IReadOnlyList<Seat> Current => seats;

        public static void Clear() => seats.Clear();

        public static void Add(BuildingMesh mesh)
        {
            foreach (var (eye, outward, half) in mesh.Seats)
            {
                var flat = new Vector3(outward.x, 0f, outward.z);
                var span = Vector3.Cross(Vector3.up, flat);
                // A vertical facing has no horizontal span, so the footprint collapses to the seat
                // point.
                var gap = span.sqrMagnitude > 1e-8f ? span.normalized * half : Vector3.zero;
                seats.Add(new Seat
                {
                    Id = $"fixed-{seats.Count}",
                    Eye = eye + Vector3.up * .7f,
                    Yaw = Seat.Heading(outward),
                    FootFrom = eye - gap,
                    FootTo = eye + gap,
                    FootRadius = HalfDepth,
                });
            }
        }
    }
}
