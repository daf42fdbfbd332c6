/*
 * Holds the data the felling simulation works on: body and joint records stored by value, and a
 * ground built from a regular height grid. A body converts its local points and its inverse
 * inertia to world axes, and a joint keeps its compliance, load, plastic and break state. The
 * ground clamps queries to its grid, interpolates bilinearly, and turns its steepest neighbour
 * step into reach factors for the simulation's pruning tests.
 */
using System;

namespace Torlavex.Vegetation.Fallen
{
    /// <summary>
    /// One capsule of the felled tree: pose, velocity, mass and inertia, and
    /// its contact samples.
    /// </summary>
    public struct FallBody
    {
        /// <summary>
        /// x and q are centre and orientation, with the capsule axis along local y. xPrev and qPrev
        /// hold the pose at the substep's start, and vPre and wPre the velocities before gravity.
        /// </summary>
        public FV3 x, v, xPrev, w, vPre, wPre;
        public FQ q, qPrev;
        public F mass, invMass, drag;
        public FV3 invI;
        public F half, radius;
        /// <summary><c>samples</c> contact points along the axis; bit k of
        /// <c>skip</c> turns sample k off.</summary>
        public int samples, skip;
        /// <summary>
        /// Inactive bodies are skipped and break their joints; a body with collides false gets no
        /// contacts and is never culled by Lost.
        /// </summary>
        public bool active, collides;
        /// <summary>The body gets no stump contact.</summary>
        public bool noStump;
        /// <summary>No longer connected to the anchor body, as marked by
        /// <see cref="FallSim.MarkFree"/>.</summary>
        public bool free;
        public int kind;

        /// <summary>Inverse rotational inertia applied in world axes: the body's
        /// inverse-inertia tensor is diagonal in its own frame, so rotating an
        /// impulse into the body frame, scaling by the diagonal, and rotating back
        /// is exact for the diagonal case.</summary>
        public FV3 InvIWorld(FV3 v)
        {
            FV3 local = q.Conj.Rotate(v);
            local = new FV3(local.x * invI.x, local.y * invI.y, local.z * invI.z);
            return q.Rotate(local);
        }

        /// <summary>World position of a point stated in this body's own frame.</summary>
        public FV3 Point(FV3 local) => x + q.Rotate(local);
    }

    /// <summary>One joint between a body and the one before it—or the world,
    /// for the first: a bend hinge with stiffness; a pin (a joint constrained in
    /// position alone); or a plane constraint (a point held at an offset along a
    /// fixed normal).</summary>
    public struct FallJoint
    {
        /// <summary>
        /// With a at -1 the joint is to the world and ra is a world point; rb is always in b's
        /// frame.
        /// </summary>
        public int a, b;
        public FV3 ra, rb;
        public FQ rest;
        /// <summary>
        /// alpha is the compliance SetStiffness derives from k. damp is a per-second rate, and beta
        /// adds the Baumgarte term when k is positive.
        /// </summary>
        public F k, alpha, yield, rupture, plasticMax, plastic, damp, beta;

        /// <summary>Sets the stiffness and the compliance derived from it.</summary>
        public void SetStiffness(F stiffness)
        {
            k = stiffness;
            // Example: stiffness 1000 gives alpha 0.5184; zero or negative gives zero compliance,
            // a rigid bend with no rupture or yield.
            alpha = stiffness.raw > 0
                ? CompliancePerKilo / stiffness : F.Zero;
        }

        private static readonly F CompliancePerKilo = F.Ratio(5184, 10);
        /// <summary>
        /// If plane is set it wins over pin.
        /// </summary>
        public bool broken, pin, plane;
        public FV3 normal;   // unit normal; plane joints only
        public F offset;     // distance along the normal the point is held at
        public F release;    // the pin breaks once b's rotation from bStart
                             // exceeds this; zero never releases
        public FQ bStart;    // b's rotation at pin activation, the release's
                             // reference
        public F radius;
        public F peak, load;
        /// <summary>Mass fraction of A in the pair: B's inverse mass over the
        /// pair's sum, One for a joint to the world. Damping shares its removal
        /// by it.</summary>
        public F shareB;
        /// <summary>
        /// Valid only while broken is set; PoseHash folds it.
        /// </summary>
        public int breakFrame;
        public int kind;
    }

    /// <summary>
    /// The ground for the fell: a heightfield (Y-up) with bilinear
    /// <c>Height</c>, from a grid of fixed-point heights starting at
    /// (<see cref="x0"/>, <see cref="z0"/>) with square cells.
    /// </summary>
    public sealed class FallGround
    {
        public F x0, z0, cell, invCell;
        public int nx, nz;
        /// <summary>
        /// Row-major: column ix of row iz sits at iz·nx + ix. The array is kept by reference, so
        /// later writes change the ground while the reach factors stay as first computed.
        /// </summary>
        public F[] h;

        /// <summary>The cell and fractions of a point, clamped to the grid;
        /// <paramref name="inX"/> and <paramref name="inZ"/> are false where the
        /// point was clamped on that axis.</summary>
        private void Cell(F x, F z, out int ix, out int iz, out F tx, out F tz,
                          out bool inX, out bool inZ)
        {
            // Off-grid points use the edge cell with the fraction pinned to 0 or 1, so edge
            // heights extend outward. Example: x0 -16, cell 1, nx 33 and x 20 give fx 36, clamped
            // to cell 31 with tx 1.
            F fx = (x - x0) * invCell, fz = (z - z0) * invCell;
            ix = fx.FloorToInt();
            iz = fz.FloorToInt();
            tx = fx.Frac;
            tz = fz.Frac;
            inX = inZ = true;
            if (ix < 0) { ix = 0; tx = F.Zero; inX = false; }
            if (iz < 0) { iz = 0; tz = F.Zero; inZ = false; }
            if (ix > nx - 2) { ix = nx - 2; tx = F.One; inX = false; }
            if (iz > nz - 2) { iz = nz - 2; tz = F.One; inZ = false; }
        }

        public F HeightAt(F x, F z)
        {
            Cell(x, z, out int ix, out int iz, out F tx, out F tz, out _, out _);
            F h00 = h[iz * nx + ix], h10 = h[iz * nx + ix + 1];
            F h01 = h[(iz + 1) * nx + ix], h11 = h[(iz + 1) * nx + ix + 1];
            F h0 = h00 + (h10 - h00) * tx;
            F h1 = h01 + (h11 - h01) * tx;
            return h0 + (h1 - h0) * tz;
        }

        public F Height(F x, F z, out FV3 normal)
        {
            Cell(x, z, out int ix, out int iz, out F tx, out F tz,
                 out bool inX, out bool inZ);
            F h00 = h[iz * nx + ix], h10 = h[iz * nx + ix + 1];
            F h01 = h[(iz + 1) * nx + ix], h11 = h[(iz + 1) * nx + ix + 1];
            F h0 = h00 + (h10 - h00) * tx;
            F h1 = h01 + (h11 - h01) * tx;
            // The bilinear patch's derivative is zeroed along a clamped axis, where the extended
            // surface is flat.
            F dhdx = inX ? ((h10 - h00) * (F.One - tz) + (h11 - h01) * tz) * invCell
                         : F.Zero;
            F dhdz = inZ ? (h1 - h0) * invCell : F.Zero;
            normal = new FV3(-dhdx, F.One, -dhdz).Normalized();
            return h0 + (h1 - h0) * tz;
        }

        /// <summary>Multipliers of a body's radius and half-length that bound
        /// how far above the ground it can still touch it; set from the steepest
        /// grade of the grid.</summary>
        public F reachFactor = F.Two, climbFactor = F.Two;

        public FallGround(F x0, F z0, F cell, int nx, int nz, F[] heights)
        {
            if (nx < 2 || nz < 2 || heights.Length != nx * nz)
                throw new ArgumentException(
                    "FallGround needs at least 2 x 2 heights, nx·nz of them.");
            this.x0 = x0; this.z0 = z0; this.cell = cell;
            this.nx = nx; this.nz = nz; h = heights;
            invCell = F.One / cell;
            // grad is the largest height difference between grid neighbours along x or z.
            F grad = F.Zero;
            for (int iz = 0; iz < nz; iz++)
                for (int ix = 0; ix < nx; ix++)
                {
                    if (ix + 1 < nx) grad = F.Max(grad, F.Abs(h[iz * nx + ix + 1] - h[iz * nx + ix]));
                    if (iz + 1 < nz) grad = F.Max(grad, F.Abs(h[(iz + 1) * nx + ix] - h[iz * nx + ix]));
                }
            // The steepest step between neighbours, as a slope, widens the
            // reach along the diagonal, plus a tenth to spare.
            F ixc = grad * invCell;
            // Example: a steepest step of 0.1 on unit cells gives reachFactor ≈ 1.110 and
            // climbFactor ≈ 1.242.
            reachFactor = F.Sqrt(F.One + ixc * ixc * 2) + F.Ratio(1, 10);
            climbFactor = F.One + ixc * F.Ratio(1415, 1000) + F.Ratio(1, 10);
        }
    }
}
