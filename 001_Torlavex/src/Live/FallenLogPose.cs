/*
 * Computes where a felled trunk rests on sampled ground and how it is turned, how a point of the
 * trunk moves as it decays, and its species' wood colours. Fall holds the stump point, horizontal
 * direction and length. Support fits a resting line from an upper hull of ground samples, and Lay
 * builds the world matrix from that line, Stretch and the standing matrix. Down and Decayed then
 * work in the laid log's local space. Support keeps its samples in two shared static lists and
 * refills them on every call.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Live
{
    // A downed log's shape — math only, no mesh.
    public static partial class FallenLogPose
    {
        public const float Sink = 0.2f;
        public const float SampleStep = 0.5f; // m
        public const float Balance = 0.4f;

        public readonly partial struct Fall : IEquatable<Fall>
        {
            public readonly Vector2 Base;      // horizontal, m — the stump
            public readonly Vector2 Direction; // horizontal unit
            public readonly float Length;

            public Fall(Vector2 basePoint, Vector2 direction, float length)
            {
                Base = basePoint;
                Direction = direction;
                Length = length;
            }

            /// <summary>
            /// Direction comes in units of 1/10000 and length in centimetres, so both are divided
            /// here to give a unit vector and metres; the bearing is taken from the plant's id, so
            /// it is the same for a given plant every time.
            /// </summary>
            public static Fall Of(SiteData site, SiteData.Cell cell, JObject plant)
            {
                var (left, up) = FallenTrees.Base(cell, plant);
                var (x, z) = FallenTrees.Direction(FallenTrees.Bearing((string)plant["id"]));
                return new Fall(
                    new Vector2((float)left, (float)up),
                    new Vector2(x, z) / 10000f,
                    FallenTrees.LengthCm(plant, site) / 100f);
            }

            public override bool Equals(object other) => other is Fall f && Equals(f);
            public bool Equals(Fall other) => Base == other.Base && Direction == other.Direction && Length == other.Length;
            /// <summary>
            /// Hashes the same three fields that a Fall is built from.
            /// </summary>
            public override int GetHashCode() => HashCode.Combine(Base, Direction, Length);
        }


        // Where to put the log. The trunk is laid along the fall, tilted onto
        // the ground's support line, with its foot riding the ground at the
        // stump. Two cases:
        //   1. a line axis is given (lineTop): rotate that axis onto the fall
        //      and roll the crown to one side of the slope.
        //   2. otherwise rotate the up axis onto the fall, then turn the crown
        //      about the vertical so it lies along the fall's direction.
        // world = TRS(end, rotation) × standing (no translation) × S × anchor.
        public static Matrix4x4 Lay(
            Matrix4x4 standing, float stageHeight, Vector3 crownCenter, float trunkRadius,
            Fall fall, Func<float, float, float> groundY,
            Vector3 stem = default, bool keepSize = false, Vector3? lineTop = null)
        {
            // The standing matrix with its translation zeroed, so only its rotation and scale
            // carry into the laid log.
            var always = standing;
            always.SetColumn(3, new Vector4(0f, 0f, 0f, 1f));
            // The tree's height is the stage height times the scale of the standing matrix's y
            // column; for example 5 × 2 gives 10 m.
            float height = stageHeight * ((Vector3)standing.GetColumn(1)).magnitude;
            float stretch = Stretch(standing, stageHeight, fall, keepSize);
            // Keeping its size, the log is as long as the standing tree is tall.
            if (keepSize && height > 1e-4f)
                fall = new Fall(fall.Base, fall.Direction, height);

            var slope = SiteToUnity(fall.Direction);
            var anchor = Matrix4x4.Translate(-stem);                  // anchor local → trunk local
            // The half-width used for ground clearance is the trunk radius under the x-column
            // scale and the fall stretch.
            float halfBase = trunkRadius * ((Vector3)standing.GetColumn(0)).magnitude * stretch;
            var (intercept, gradient) = Support(fall, halfBase, groundY);

            // The horizontal fall direction tilted by the support gradient; a gradient of 0.1
            // rises 0.1 m per metre, about 5.7°.
            var fell = (slope + Vector3.up * gradient).normalized;
            // The stump point in Unity axes, raised to the support line's height at the stump.
            var end = SiteToUnity(fall.Base) + Vector3.up * intercept;
            // This stays zero when no line axis is given or when it equals the stem, and both
            // cases take branch 2.
            var axis = lineTop.HasValue ? always.MultiplyVector(lineTop.Value - stem) : Vector3.zero;

            // 1. a line axis: turn it onto the fall, then roll the crown to
            //    whichever side of the slope needs the smaller rotation.
            if (axis.sqrMagnitude > 1e-8f)
            {
                var turn = Quaternion.FromToRotation(axis, fell);
                var crown = always.MultiplyVector(crownCenter - stem);
                // Only the crown's offset across the axis matters for the roll, so its part along
                // the axis is removed.
                crown -= Vector3.Project(crown, axis);
                // Offsets under 2% of the height, for example 0.2 m on a 10 m tree, are too small
                // to roll by and the plain turn is kept.
                if (crown.magnitude > 0.02f * height)
                {
                    var lift = turn * crown;
                    // The horizontal direction at right angles to the fall, which defines the two
                    // sides of the slope.
                    var toSlope = Vector3.Cross(Vector3.up, slope);
                    var left = Quaternion.AngleAxis(
                        Vector3.SignedAngle(lift, toSlope, fell), fell) * turn;
                    var right = Quaternion.AngleAxis(
                        Vector3.SignedAngle(lift, -toSlope, fell), fell) * turn;
                    // Of the two sides, the one with the smaller rotation.
                    turn = Quaternion.Angle(Quaternion.identity, left)
                        <= Quaternion.Angle(Quaternion.identity, right)
                        ? left : right;
                }
                return Matrix4x4.TRS(end, turn, Vector3.one)
                    * always * Matrix4x4.Scale(Vector3.one * stretch) * anchor;
            }

            // 2. the up axis: lay it onto the fall, then turn the crown about
            //    the vertical so it points along the fall's direction.
            {
                var crown = always.MultiplyVector(crownCenter - stem);
                crown.y = 0f;
                float turn = 0f;
                if (crown.magnitude > 0.02f * height)
                {
                    // Despite its name this is horizontal, at right angles to the fall.
                    var up = Vector3.Cross(Vector3.up, slope);
                    // Takes the side of that perpendicular nearest the crown, so the turn stays
                    // below 180°.
                    var lift = Vector3.Dot(crown, up) >= 0f ? up : -up;
                    turn = Vector3.SignedAngle(crown, lift, Vector3.up);
                }
                // The yaw about the vertical, on the right, is applied first and the tilt onto the
                // fall after it.
                var rotation = Quaternion.FromToRotation(Vector3.up, fell)
                    * Quaternion.AngleAxis(turn, Vector3.up);

                var log = Matrix4x4.TRS(end, rotation, Vector3.one)
                    * always * Matrix4x4.Scale(Vector3.one * stretch) * anchor;
                // Where the crown lands, measured horizontally from the stump.
                var lifted = log.MultiplyPoint3x4(crownCenter) - end;
                lifted.y = 0f;
                if (lifted.sqrMagnitude < 1e-8f)
                    return log;
                // A final yaw about the vertical, applied after the tilt, turns that landed crown
                // onto the fall direction; a crown directly above the stump skips it.
                return Matrix4x4.TRS(end,
                        Quaternion.AngleAxis(Vector3.SignedAngle(lifted, slope, Vector3.up), Vector3.up)
                        * rotation, Vector3.one)
                    * always * Matrix4x4.Scale(Vector3.one * stretch) * anchor;
            }
        }

        // The scale that makes the standing tree as long as the fall.
        public static float Stretch(
            Matrix4x4 standing, float stageHeight, Fall fall, bool keepSize = false)
        {
            if (keepSize) return 1f;
            float height = stageHeight * ((Vector3)standing.GetColumn(1)).magnitude;
            // A zero height or a non-positive fall length leaves the scale at 1; otherwise, for
            // example, an 8 m fall and a 10 m tree give 0.8.
            return height > 1e-4f && fall.Length > 0f ? fall.Length / height : 1f;
        }

        // World down carried into the log's local space, flattened onto the
        // local horizontal plane. w is the trunk's own half-width off that axis.
        public static Vector4 Down(Matrix4x4 log, float trunkRadius)
        {
            var local = log.inverse.MultiplyVector(Vector3.down);
            local.y = 0f;
            // When world down lies along the log's local y axis nothing is left after flattening,
            // so forward is used instead.
            local = local.sqrMagnitude > 1e-12f ? local.normalized : Vector3.forward;
            return new Vector4(local.x, 0f, local.z, trunkRadius);
        }

        // A point of the log after decay, with lean in the middle: `p` rides
        // the log's own axis; `down` and `lean` are log-local.
        public static Vector3 Decayed(
            Vector3 p, float x, Vector4 down, Vector2 lean, float height)
        {
            // These decay class starts are divided by 10000 so they compare with x on the same 0
            // to 1 span.
            float bend = FallenTrees.ClassStartsBp[3] / 10000f;
            float over = FallenTrees.ClassStartsBp[4] / 10000f;

            float section = FallenLogParts.Section(x);
            // Up to `bend` the drop equals the section; between `bend` and `over` it falls by up
            // to Sink, and past `over` by up to another 0.25, so at x = 1 it is 0.55 × section.
            float drop = (1f - Sink * Mathf.Clamp01((x - bend) / (over - bend)) - 0.25f * Mathf.Clamp01((x - over) / (1f - over))) * section;
            // Sideways spread grows as the drop shrinks; at x = 1 it is (1 + 0.6 × 0.45) = 1.27 ×
            // section.
            float shear = (1f + 0.6f * (1f - drop / Mathf.Max(section, 1e-4f))) * section;
            var axis = new Vector3(lean.x, 1f, lean.y).normalized;
            // The point and down are carried into the leaning axis's frame,
            // deformed there and carried back; for the upright log ToStem is
            // the identity.
            var q = ToStem(p, axis, 1f);
            var dn = ToStem(new Vector3(down.x, down.y, down.z), axis, 1f);
            var along = new Vector3(dn.x, 0f, dn.z);
            // With a leaning axis the down direction is flattened in the axis frame; upright, or
            // if that leaves nothing, the given down is used.
            var up = axis.y < 1f && along.sqrMagnitude > 1e-12f
                ? along.normalized : new Vector3(down.x, down.y, down.z);
            var aside = Vector3.Cross(Vector3.up, up);
            var span = new Vector3(q.x, 0f, q.z);
            float passed = Vector3.Dot(span, up);
            float over0 = Vector3.Dot(span, aside);
            // The trunk's half-width tapers with height to no less than 30% of `down.w`, the same
            // taper Support uses.
            float reach = down.w * Mathf.Max(0.3f, 1f - 0.7f * q.y / Mathf.Max(height, 1e-3f));
            // Along `up` the point blends from its own offset toward the tapered reach as the drop
            // falls; across it the offset is scaled by the shear, and its height is kept.
            return ToStem(
                new Vector3(0f, q.y, 0f) + up * (passed * drop + reach * (1f - drop))
                    + aside * (over0 * shear), axis, -1f);
        }

        // v measured from the up axis with `s` as its reverse, back along `way`
        // (±1 takes it forward and back). For the upright axis this is the
        // identity.
        private static Vector3 ToStem(Vector3 v, Vector3 s, float way)
        {
            var e = new Vector3(-s.z, 0f, s.x);
            // When s is the up axis, e is zero and v comes back unchanged; `way` of -1 turns the
            // rotation back.
            return v * s.y + way * Vector3.Cross(e, v) + e * (Vector3.Dot(e, v) / (1f + s.y));
        }

        private static Vector3 SiteToUnity(Vector2 site)
        {
            // Site y grows the opposite way to Unity z, hence the sign flip.
            return new Vector3(site.x, 0f, -site.y);
        }

        /// <summary>
        /// Shared work buffers, cleared at the start of each Support call.
        /// </summary>
        private static readonly List<Vector2> points = new List<Vector2>();
        private static readonly List<Vector2> hull = new List<Vector2>();

        // The line the rigid trunk rests on: its height at the stump and its
        // rise per metre along the fall.
        public static (float intercept, float gradient) Support(Fall fall,
            float radius, Func<float, float, float> groundY)
        {
            points.Clear();
            // The 1 cm floor keeps the taper's division away from zero.
            float fallen = Mathf.Max(fall.Length, 0.01f);
            // For example a 3.2 m fall gives 7 steps, sampling at 0, 0.5, … 3.0 and then 3.2.
            int samples = Mathf.Max(1, Mathf.CeilToInt(fallen / SampleStep));
            for (int i = 0; i <= samples; i++)
            {
                float d = Mathf.Min(i * SampleStep, fallen); // the end is always sampled
                var p = fall.Base + fall.Direction * d;
                float half = radius * Mathf.Max(0.3f, 1f - 0.7f * d / fallen);
                // Each sample sits 80% of the local half-width above the ground.
                points.Add(new Vector2(d, groundY(p.x, p.y) + half * 0.8f));
            }

            // Upper convex hull of the ground — the rigid trunk's touch points
            hull.Clear();
            foreach (var p in points)
            {
                // The samples arrive in increasing distance, so dropping any point that makes a
                // left turn or a straight line leaves the upper hull.
                while (hull.Count >= 2
                    && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) >= 0f)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }

            if (hull.Count == 1) return (hull[0].y, 0f); // vertical drop: fall = 0
            // The hull edge over the balance point along the trunk.
            float heel = Balance * fallen;
            // Finds the first hull vertex at or past the balance point, stopping at the last one;
            // for example on a 10 m fall the heel is at 4 m, and with vertices at 0, 3, 6 and 10 m
            // the chosen edge runs from 3 to 6.
            int edge = 1;
            while (edge < hull.Count - 1 && hull[edge].x < heel) edge++;
            var a = hull[edge - 1];
            var b = hull[edge];
            float gradient = (b.y - a.y) / Mathf.Max(b.x - a.x, 1e-4f);
            // The edge's line extended back to the stump gives the intercept.
            return (a.y - a.x * gradient, gradient);
        }

        private static float Cross(Vector2 o, Vector2 a, Vector2 b)
        {
            // Positive when o, a, b turn counterclockwise, zero when they lie on one line.
            return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
        }

        // The weathered surface and inner wood colours of a species' log;
        // the surface's alpha carries how dry it is.
        public static (Color surface, Color core) Wood(string speciesId, string wetness)
        {
            (Color, Color) wood;
            // Three species have their own colours; all others fall back on their group.
            switch (speciesId)
            {
                case "kiawe":
                    wood = (new Color(0.15f, 0.143f, 0.13f), new Color(0.15f, 0.085f, 0.05f));
                    break;
                case "acacia-koa":
                    wood = (new Color(0.19f, 0.18f, 0.168f), new Color(0.16f, 0.085f, 0.048f));
                    break;
                case "wiliwili":
                    wood = (new Color(0.25f, 0.215f, 0.17f), new Color(0.24f, 0.15f, 0.085f));
                    break;
                default:
                    switch (FallenTrees.Group(speciesId))
                    {
                        case "slow":
                            wood = (new Color(0.2f, 0.19f, 0.172f), new Color(0.15f, 0.085f, 0.05f));
                            break;
                        case "medium":
                            wood = (new Color(0.195f, 0.185f, 0.17f), new Color(0.16f, 0.09f, 0.05f));
                            break;
                        default:
                            wood = (new Color(0.22f, 0.2f, 0.175f), new Color(0.22f, 0.14f, 0.08f));
                            break;
                    }
                    break;
            }

            var (surface, core) = wood;
            // Any value other than "dry" or "wet", including null, counts as half dry.
            float dryness = wetness == "dry" ? 1f : wetness == "wet" ? 0f : 0.5f;
            // Dry wood keeps the base surface colour; wet wood sits halfway to the darkened one,
            // so red is scaled by 0.79.
            surface = Color.Lerp(
                new Color(surface.r * 0.58f, surface.g * 0.62f, surface.b * 0.56f),
                surface, 0.5f + 0.5f * dryness);
            surface.a = dryness;
            core.a = 1f;
            return (surface, core);
        }
    }
}
