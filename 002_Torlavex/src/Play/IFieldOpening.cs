/*
 * Describes what a scene's opening rig needs from the field: a redraw flag, a gate hold, a timed
 * flip, the list of gates, and optional birds that land on perches as the gates open. FieldGate
 * carries one gate's position, direction, outline and perches as an immutable value.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>What the field brings to the opening the scene's rig performs.</summary>
    public interface IFieldOpening
    {
        bool Redrawing { get; }

        /// <summary>Holds the gates at this amount until told otherwise; null lets go.</summary>
        void HoldGates(float? amount);

        /// <summary>Starts the flip and returns its seconds.</summary>
        float StartFlip();
        bool Flipping { get; }
        void StopFlip();

        /// <summary>The gates: mid-gap point, outward normal, and the outline's points.</summary>
        IReadOnlyList<FieldGate> Gates { get; }

        /// <summary>Lands perches as the gates open; how many arrived. Zero for a rig with none.</summary>
        int StartGateBirds(IReadOnlyList<Vector3> perches, Vector3 eye, float holdSeconds) => 0;
        /// <summary>
        /// The default bodies make the birds optional: a rig without them returns 0 from
        /// StartGateBirds, ignores StopGateBirds and reports 0 landed.
        /// </summary>
        void StopGateBirds(bool immediate) { }
        int GateBirdsLanded => 0;
    }

    /// <summary>One corridor opening: where it is, which way out, and the outline's own points.</summary>
    public readonly struct FieldGate
    {
        public readonly Vector3 Middle;
        public readonly Vector3 Outward;
        /// <summary>
        /// Points is stored as given and may be null; only WallPerches is replaced when missing.
        /// </summary>
        public readonly IReadOnlyList<Vector3> Points;
        public readonly string Id;
        public readonly IReadOnlyList<Vector3> WallPerches;

        public FieldGate(Vector3 middle, Vector3 outward, IReadOnlyList<Vector3> points,
            string id = null, IReadOnlyList<Vector3> wallPerches = null)
        {
            Middle = middle;
            Outward = outward;
            Points = points;
            Id = id;
            // A missing perch list becomes an empty array, so WallPerches can be looped over
            // without a null check, except on default(FieldGate), which skips this constructor and
            // leaves it null.
            WallPerches = wallPerches ?? System.Array.Empty<Vector3>();
        }
    }
}
