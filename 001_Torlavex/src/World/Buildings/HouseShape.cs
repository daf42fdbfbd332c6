/*
 * Works out a house's floor height, wall lines and optional corner porch from a rectangular
 * footprint and its look, then turns them into site-coordinate outlines and walkable pieces.
 * PartialLanai is the single gate: it filters the structure, faces the plan, builds a HouseShape
 * and returns null unless a porch cut results. WalledOutline, LanaiRoofOutline and LanaiWalkIns
 * all start from it, so walls, roof and deck agree on the same numbers. All arithmetic is in the
 * plan frame, with x along the length and z across the width and the front at +z. Browser and
 * Floored convert points to site coordinates only at the end.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static Torlavex.World.SiteData;
using static Torlavex.World.SiteProps;

namespace Torlavex.World.Buildings
{
    /// <summary>
    /// The shape a house is built on, and the covered porch cut into it.
    ///
    /// All of the arithmetic is in the plan frame. A caller builds one and asks it for the size of
    /// the floor, where the walls stop, where the cut is, and the outlines of the walled part and the
    /// porch roof, so the walls and the roof are laid out from one set of numbers.
    /// </summary>
    public readonly struct HouseShape
    {
        /// <summary>
        /// Floor heights in metres, chosen by Big through the Floor property.
        /// </summary>
        public const float BigFloor = 0.6f;
        public const float SmallFloor = 0.4f;
        /// <summary>
        /// Fraction of the structure height at which the porch roof sits before subtracting the
        /// roof thickness.
        /// </summary>
        public const float EaveShare = 0.8f;
        public const float RoofThickness = 0.15f;
        public const float StairWidth = 1.6f;
        /// <summary>
        /// StairGap extends the beam past the stair centre, and StairInset places the stair centre
        /// in from the porch's inner end.
        /// </summary>
        public const float StairGap = 0.85f;
        public const float StairInset = 1f;

        /// <summary>How far the end post stands in from the open end of the porch.</summary>
        public const float PostInset = 0.1f;

        /// <summary>How far the post line stands back from the front of the living area.</summary>
        public const float PostBack = 0.05f;

        /// <summary>How far the deck reaches past the front line.</summary>
        public const float DeckLip = 0.1f;

        /// <summary>The footprint's length along and width across its broad way.</summary>
        public readonly float Length;

        public readonly float Width;
        /// <summary>How far the walls are set in from the plan's edges: 0.07 of the width, so 45-75 centimetres.</summary>
        public readonly float Overhang;

        /// <summary>How deep the porch is cut into the plan; only big plans get one.</summary>
        public readonly float Lanai;

        /// <summary>The wall lines, set in from the plan's edges by the overhang.</summary>
        public readonly float X0;

        public readonly float X1;
        public readonly float Z0;
        /// <summary>
        /// ZFront is the front wall line, and Z1 is the back edge of the porch, one Lanai depth
        /// behind it; without a porch the two are equal.
        /// </summary>
        public readonly float ZFront;
        public readonly float Z1;

        /// <summary>The porch's extent along the plan: the whole wall run until a cut is set.</summary>
        public readonly float Porch0;

        public readonly float Porch1;
        /// <summary>Which end of the plan the porch is cut from; zero when there is none.</summary>
        public readonly float PorchSign;

        /// <summary>
        /// True only when the plan is at least 12 by 7 m; gates both the porch depth and the higher
        /// floor.
        /// </summary>
        public readonly bool Big;

        public HouseShape(Footprint plan, Look look)
        {
            Length = plan.Length;
            Width = plan.Width;
            Big = Length >= 12f && Width >= 7f;
            // For example, a 9 m width gives 0.63, and widths under about 6.4 m or over about 10.7
            // m hit the clamp.
            Overhang = Mathf.Clamp(0.07f * Width, 0.45f, 0.75f);
            // For example, a 9 m width gives 1.98, which is clamped up to 2 m.
            Lanai = Big ? Mathf.Clamp(0.22f * Width, 2f, 2.8f) : 0f;

            // With a 14 by 9 plan and a 0.63 overhang: X0 = -6.37, X1 = 6.37, Z0 = -3.87, ZFront =
            // 3.87, Z1 = 1.87.
            X0 = -Length / 2f + Overhang;
            X1 = Length / 2f - Overhang;
            Z0 = -Width / 2f + Overhang;
            ZFront = Width / 2f - Overhang;
            Z1 = ZFront - Lanai;
            Porch0 = X0;
            Porch1 = X1;
            PorchSign = 0f;
            // The depth comes from size, but the porch length along the plan comes from the look;
            // both are needed for a cut.
            if (Lanai > 0f && look.LanaiMeters is float lanai)
            {
                // The look's 2D direction becomes (x, 0, -y). Without one, -Along is used, whose
                // dot with Along is negative, so the porch goes to the -x end.
                Vector3 toward = look.LanaiToward is Vector2 t ? new Vector3(t.x, 0f, -t.y) : -plan.Along;
                // A zero dot product counts as the +x end.
                PorchSign = Vector3.Dot(plan.Along, toward) >= 0f ? 1f : -1f;
                // Measured from the plan's edge, not the wall line. For a 14 m length and a 4 m
                // porch at +x, edge = 3, so the porch runs from 3 to X1 = 6.37.
                float edge = PorchSign * (Length / 2f - lanai);
                if (PorchSign > 0f) Porch0 = edge; else Porch1 = edge;
            }
        }

        /// <summary>
        /// False both for small plans and for looks without a porch length.
        /// </summary>
        public bool Partial => PorchSign != 0f;

        /// <summary>The cut end of the living area and the open end of the porch.</summary>
        public float InnerX => PorchSign > 0f ? Porch0 : Porch1;

        /// <summary>
        /// The porch end at the wall line, where the end post stands.
        /// </summary>
        public float OuterX => PorchSign > 0f ? Porch1 : Porch0;

        /// <summary>The stair's centre, set out from the inner end of the porch.</summary>
        public float StairX => InnerX + PorchSign * StairInset;

        /// <summary>
        /// For the 14 by 9 example, ZPost = 3.82 and ZLip = 3.97.
        /// </summary>
        public float ZPost => ZFront - PostBack;

        public float ZLip => ZFront + DeckLip;

        /// <summary>The floor's height above the ground where the building stands.</summary>
        public float Floor => Big ? BigFloor : SmallFloor;

        /// <summary>
        /// The plan and shape of a hip-roofed rectangular structure whose look cuts a porch into it,
        /// with the plan faced across toward the origin; null when there is no such porch.
        /// </summary>
        public static (Footprint, HouseShape)? PartialLanai(Structure structure)
        {
            // Anything without at least three footprint points, or not of kind "hip-roof", is
            // rejected before the look is read.
            if (structure?.footprint is not { Count: >= 3 } || structure.kind != "hip-roof") return null;

            var look = SiteLooks.For(structure.id);
            if (look.LanaiMeters is null) return null;

            var plan = Footprint.From(structure.footprint);
            if (!plan.IsRectangle) return null;

            // Called before the shape is built, because the constructor reads plan.Along to choose
            // the porch end.
            plan.FaceAcrossToward(Vector3.zero);
            var shape = new HouseShape(plan, look);
            // Null when the plan is too small, even if the look asks for a porch.
            return shape.Partial ? (plan, shape) : null;
        }

        /// <summary>
        /// The outline of the walled part of the plan, with the porch corner cut away, in site coordinates.
        /// </summary>
        public static Vector2[] WalledOutline(Structure structure)
        {
            if (PartialLanai(structure) is not (var plan, var shape)) return null;

            // The outer corners use the plan's full half-extents, while the cut corner uses Z1 and
            // InnerX, giving a six-corner L shape.
            float hl = shape.Length / 2f, hw = shape.Width / 2f;
            float cut = shape.PorchSign * hl;
            return new[]
            {
                Browser(plan, -cut, -hw), Browser(plan, cut, -hw),
                Browser(plan,  cut, shape.Z1), Browser(plan, shape.InnerX, shape.Z1),
                Browser(plan, shape.InnerX, hw), Browser(plan, -cut, hw)
            };
        }

        /// <summary>
        /// The outline of the porch corner cut from the plan, in site coordinates.
        /// </summary>
        public static Vector2[] LanaiRoofOutline(Structure structure)
        {
            if (PartialLanai(structure) is not (var plan, var shape)) return null;

            // ex is the plan edge at the porch end, so the roof covers from InnerX out to that
            // edge and from Z1 to the front edge.
            float hw = shape.Width / 2f, ex = shape.PorchSign * shape.Length / 2f;
            return new[]
            {
                Browser(plan, ex, shape.Z1), Browser(plan, shape.InnerX, shape.Z1),
                Browser(plan, shape.InnerX, hw), Browser(plan, ex, hw)
            };
        }

        /// <summary>The height above the base of the porch roof's underside.</summary>
        public static float Underside(Structure structure)
        {
            // For a height of 4 m: 0.8 × 4 − 0.15 = 3.05. Heights below 1 m are treated as 1 m,
            // giving 0.65.
            return EaveShare * Mathf.Max(1f, structure.heightMeters) - RoofThickness;
        }

        // A plan point in site coordinates.
        static Vector2 Browser(Footprint plan, float x, float z)
        {
            // plan.P maps plan coordinates to a Unity point, and SiteFrame.FromUnity gives its
            // site x and z.
            var (bx, bz) = SiteFrame.FromUnity(plan.P(x, 0f, z));
            return new Vector2(bx, bz);
        }

        /// <summary>
        /// Same mapping as Browser, but it keeps a height y for floor corners.
        /// </summary>
        static Vector3 Floored(Footprint plan, float x, float z, float y)
        {
            var (bx, bz) = SiteFrame.FromUnity(plan.P(x, 0f, z));
            return new Vector3(bx, y, bz);
        }

        /// <summary>
        /// The porch deck, with its beam and end post as walls under it, and the steps down from its lip.
        /// </summary>
        public static IEnumerable<PlacedWalkIn> LanaiWalkIns(
            Structure structure, Func<float, float, float> groundY)
        {
            // Lazy: nothing is computed until enumerated, and structures without a porch yield
            // nothing.
            if (PartialLanai(structure) is not (var plan, var s)) yield break;

            float eave = EaveShare;
            // The ground is sampled once, at the structure centre, and every height below is
            // offset from it.
            float baseY = groundY(structure.center.x, structure.center.z);
            float floorY = baseY + s.Floor;

            // The deck runs from the cut line to the lip past the front, under the porch roof.
            var deck = new PlacedWalkIn
            {
                Id       = structure.id + "#lanai",
                Floor    = new[]
                {
                    Floored(plan, s.Porch0, s.Z1, floorY), Floored(plan, s.Porch1, s.Z1, floorY),
                    Floored(plan, s.Porch1, s.ZLip, floorY), Floored(plan, s.Porch0, s.ZLip, floorY)
                },
                Material = WalkMaterial.Wood,
                Roof     = new[]
                {
                    Browser(plan, s.Porch0, s.Z1), Browser(plan, s.Porch1, s.Z1),
                    Browser(plan, s.Porch1, s.ZLip), Browser(plan, s.Porch0, s.ZLip)
                },
                RoofEave = baseY + Underside(structure),
                RoofApex = baseY + Underside(structure)
            };

            // In the example: postX = 6.27, StairX = 4, and beamEnd = 4.85.
            float postX = s.OuterX - s.PorchSign * PostInset;
            float beamEnd = s.StairX + s.PorchSign * StairGap;
            // Both pieces are 0.12 m thick. The beam runs along ZPost, and the end post runs back
            // from ZPost to Z1 at postX. Min and max order the beam's ends for either porch side.
            foreach (var (name, x0, z0, x1, z1) in new[]
            {
                // The beam along the post line, from the end post to the stair.
                ("post", Mathf.Min(postX, beamEnd), s.ZPost - 0.06f, Mathf.Max(postX, beamEnd), s.ZPost + 0.06f),
                ("wall", postX - 0.06f, s.Z1, postX + 0.06f, s.ZPost)
            })
            {
                var corners = new[]
                {
                    Browser(plan, x0, z0), Browser(plan, x1, z0), Browser(plan, x1, z1), Browser(plan, x0, z1)
                };
                // Each piece reaches from the centre ground height up to the deck floor.
                deck.Walls.Add((corners, baseY, floorY));
            }

            // The deck is yielded only after its walls are added, so consumers see them complete.
            yield return deck;

            // The stair run is 0.28 m for each riser plus one.
            float outer = s.ZLip + 0.28f * (BuildingKit.StepCount(s.Floor) + 1);
            var (sx, sz) = SiteFrame.FromUnity(plan.P(s.StairX, 0f, outer));
            // Ground is sampled at the stair foot, so the step surface slopes from the deck floor
            // down to that point.
            float groundAtStairs = groundY(sx, sz);
            // The steps span EaveShare (0.8) either side of StairX, 1.6 m in all.
            yield return new PlacedWalkIn
            {
                Id       = structure.id + "#steps",
                Floor    = new[]
                {
                    Floored(plan, s.StairX - eave, s.ZLip, floorY), Floored(plan, s.StairX + eave, s.ZLip, floorY),
                    Floored(plan, s.StairX + eave, outer, groundAtStairs), Floored(plan, s.StairX - eave, outer, groundAtStairs)
                },
                Material = WalkMaterial.Wood
            };
        }
    }
}
