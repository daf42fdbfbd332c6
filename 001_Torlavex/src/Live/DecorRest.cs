/*
 * Rests a decor piece on a height function. A table per profile is built once and cached by the
 * profile array; it holds fixed base sample points, every triangle of them that holds the centre,
 * and a finer set of underside points. Fit reads the surface under the base and takes the highest
 * triangle plane at the centre; when asked, it raises that plane with up to eight proud underside
 * points. Rest then caps the tilt at the topple angle, and SettleRead walks the height until the
 * worst point just touches. The fine readings sit in shared static arrays, so ReadFine or a fine
 * Fit must run for the same look and point before SettleRead or OverRead, and calls must not run
 * concurrently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Torlavex.World;

namespace Torlavex.Live
{
    /// <summary>
    /// Rests a decor piece on an uneven surface. The piece's base is sampled
    /// at fixed points, and the supporting triangle whose plane stands highest
    /// under the base gives the tilt. Points of the underside that would still
    /// poke through that plane are added as further corners.
    ///
    /// The piece is leant downhill only as far as it may topple without its
    /// centre leaving its base. Its height is then settled so that the lowest
    /// part of its underside meets the surface.
    /// <para>
    /// Pure but for the surface it is handed, which makes it testable without a
    /// world on hand: <see cref="AskedDegrees"/> is the tilt the surface asks
    /// for at a spot. <see cref="Settle"/> is what puts a tilted piece's
    /// underside on the surface, pressed in by <see cref="Press"/>.
    /// </para>
    /// </summary>
    public static class DecorRest
    {
        /// <summary>Off when the program is launched with <c>-decorRest off</c>.</summary>
        public static bool On { get; set; } = LaunchArguments.Value("-decorRest") != "off";

        /// <summary>
        /// How far a settled piece is pressed into the surface, in metres.
        /// </summary>
        public const float Press = 0.005f;
        /// <summary>
        /// The base is read at six rings of thirteen points each. The first three rings split the
        /// base radius into thirds, and the last three split the span from the base radius out to
        /// the reach.
        /// </summary>
        private const int Rings = 6;
        private const int Spokes = 13;
        private const int Points = Rings * Spokes;   // 78
        /// <summary>
        /// A triangle is kept only where every barycentric weight of the piece's centre is at least
        /// this, so the centre lies inside the triangle and clear of its edges.
        /// </summary>
        private const float LeastWeight = 0.01f;

        // The spacing between the radii the underside is read at.
        private const float FineStep = 0.02f;
        // The spacing of the points read around each of those radii.
        private const float FineAlong = 0.025f;
        // How far a point must stand over the fitted plane before it is added as a corner.
        private const float Proud = 0.0015f;
        // The most points one fit adds as corners.
        private const int MostExtra = 8;
        // The most steps one settle takes.
        private const int MostPasses = 40;

        /// <summary>
        /// Scratch for one Fit: the 78 base points and their lowered heights come first, followed
        /// by up to MostExtra corners added from the fine points.
        /// </summary>
        private static readonly Vector2[] fitAt = new Vector2[Points + MostExtra];
        private static readonly float[] fitLowered = new float[Points + MostExtra];
        /// <summary>
        /// These hold the surface read at each fine point and the height the piece must stand at
        /// for that point to touch. ReadFine, Fit and OverRead share them, so they hold current
        /// values only until the next reading for another point or look.
        /// </summary>
        private static float[] fineRead = System.Array.Empty<float>();
        private static float[] fineLowered = System.Array.Empty<float>();

        // What is worked out from a profile never changes, so it is worked out
        // once. The looks share the same arrays, so the key is the arrays
        // themselves.
        private static readonly Dictionary<Vector2[], Table> tables = new Dictionary<Vector2[], Table>();

        /// <summary>
        /// What one profile works out once.
        /// <see cref="Corners"/> holds the supporting triangles of the base
        /// points, three a triangle, with their <see cref="Weights"/>;
        /// <see cref="Fine"/> is where the piece's own underside is read,
        /// <see cref="FineUnder"/> holding its height at each of these points.
        /// </summary>
        private sealed class Table
        {
            public readonly Vector2[] At = new Vector2[Points];
            public readonly float[]   Under = new float[Points];
            public readonly int[]     Corners;
            public readonly float[]   Weights;
            public readonly Vector2[] Fine;
            public readonly float[]   FineUnder;

            /// <summary>
            /// Everything is built from the profile alone, whose points run outward as (radius,
            /// underside height): the first x is the base radius and the last is the reach. The
            /// triangle search tries all 76076 triples of the 78 points, which is why the table is
            /// cached.
            /// </summary>
            public Table(Vector2[] profile)
            {
                float radius = profile[0].x;
                float reach = profile[profile.Length - 1].x;

                for (int ring = 0; ring < Rings; ring++)
                    for (int spoke = 0; spoke < Spokes; spoke++)
                    {
                        // Worked: with radius 0.1 and reach 0.25, the rings lie at about 0.033,
                        // 0.067, 0.1, 0.15, 0.2 and 0.25.
                        float d = ring < Rings / 2
                            ? radius * (ring + 1) / (Rings / 2.0f)
                            : radius + (reach - radius) * (ring - Rings / 2 + 1) / (Rings - Rings / 2);
                        // Each ring is turned a fixed fraction of a spoke further than the ring
                        // inside it, so the spokes of neighbouring rings do not line up.
                        float angle = Mathf.PI * 2 * (spoke + ring * 0.381966f) / Spokes;

                        At[ring * Spokes + spoke] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * d;
                        Under[ring * Spokes + spoke] = Underside(profile, d);
                    }

                var corners = new List<int>();
                var weights = new List<float>();

                for (int a = 0; a < Points; a++)
                    for (int b = a + 1; b < Points; b++)
                        for (int c = b + 1; c < Points; c++)
                        {
                            // A near-zero area means the three points are in a line and have no
                            // plane; skipping them also keeps the divisions below finite.
                            float cross = Cross(At[b] - At[a], At[c] - At[a]);
                            if (Mathf.Abs(cross) < 1e-6f) continue;

                            // These are the barycentric weights of the centre, the origin, in this
                            // triangle. The weighted sum of the corner heights is the height of
                            // the triangle's plane over the centre, which is what Fit compares.
                            float wa = Cross(At[b], At[c]) / cross;
                            float wb = Cross(At[c], At[a]) / cross;
                            float wc = Cross(At[a], At[b]) / cross;

                            if (wa < LeastWeight || wb < LeastWeight || wc < LeastWeight) continue;

                            corners.Add(a); corners.Add(b); corners.Add(c);
                            weights.Add(wa); weights.Add(wb); weights.Add(wc);
                        }

                Corners = corners.ToArray();
                Weights = weights.ToArray();

                // Where the piece's own underside is read: a ring every
                // FineStep out to the reach, plus the centre, the base radius
                // and the reach, each ring read every FineAlong around.
                var critical = new SortedSet<float> { 0f, radius, reach };
                for (float d = FineStep; d < reach; d += FineStep) critical.Add(d);

                var fine = new List<Vector2>();
                int ring2 = 0;
                foreach (float d in critical)
                {
                    // The centre is read once. Every other ring gets about one point per FineAlong
                    // of its circumference and never fewer than eight: at 0.1 m, 2π·0.1/0.025 is
                    // 25.1, so the ring gets 26 points.
                    int step = d <= 0f ? 1 : Mathf.Max(8, Mathf.CeilToInt(Mathf.PI * 2 * d / FineAlong));
                    for (int spoke = 0; spoke < step; spoke++)
                    {
                        float angle = Mathf.PI * 2 * (spoke + ring2 * 0.381966f) / step;
                        fine.Add(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * d);
                    }
                    ring2++;
                }

                Fine = fine.ToArray();
                // The radius is capped at the reach, so a point that lands a rounding error past
                // it still gets a finite underside rather than infinity.
                FineUnder = Fine.Select(point => Underside(profile, Mathf.Min(point.magnitude, reach))).ToArray();
            }
        }

        /// <summary>
        /// Profile arrays are keyed by reference, so looks that share one array also share one
        /// table. The cache is never emptied.
        /// </summary>
        private static Table TableOf(DecorLooks.Look look)
        {
            if (!tables.TryGetValue(look.Rest, out Table table))
                tables[look.Rest] = table = new Table(look.Rest);
            return table;
        }

        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        /// <summary>The radius of the piece's base: the first point of its profile.</summary>
        public static float BaseRadius(DecorLooks.Look look) => look.Rest[0].x;

        /// <summary>
        /// This is the widest radius of the profile; past it Underside returns positive infinity,
        /// and OverRead ignores the surface there.
        /// </summary>
        public static float Reach(DecorLooks.Look look) => look.Rest[look.Rest.Length - 1].x;

        /// <summary>The most a piece may lean: its centre over its own side on level ground.</summary>
        public static float ToppleDegrees(DecorLooks.Look look) =>
            Mathf.Atan2(BaseRadius(look), look.Size.z / 2) * Mathf.Rad2Deg;

        /// <summary>
        /// The lowest height of the piece's own body at this radius: its bottom
        /// inside the base radius, then the line between the two profile points
        /// that surround the radius, and positive infinity past the widest
        /// point it has.
        /// </summary>
        public static float Underside(Vector2[] profile, float radius)
        {
            // The profile's x values must rise outward for the right pair to be chosen. Worked:
            // for the profile (0.1, 0), (0.2, 0.05), radius 0.05 gives 0, radius 0.15 gives 0.025
            // and radius 0.3 gives positive infinity.
            if (radius <= profile[0].x) return profile[0].y;

            for (int step = 1; step < profile.Length; step++)
                if (radius <= profile[step].x)
                    return Mathf.Lerp(profile[step - 1].y, profile[step].y,
                                      Mathf.InverseLerp(profile[step - 1].x, profile[step].x, radius));

            return float.PositiveInfinity;
        }

        /// <summary>Where a piece rests: its position, its rotation, the tilt it got and the tilt it asked for, in degrees.</summary>
        public readonly struct Pose
        {
            public readonly Vector3 Position;
            public readonly Quaternion Rotation;
            /// <summary>
            /// Degrees is the tilt after the topple limit and Asked is the tilt before it, so the
            /// two differ only where the limit cut in.
            /// </summary>
            public readonly float Degrees;
            public readonly float Asked;

            public Pose(Vector3 position, Quaternion rotation, float degrees, float asked)
            {
                Position = position;
                Rotation = rotation;
                Degrees = degrees;
                Asked = asked;
            }
        }

        /// <summary>
        /// The piece's pose at this point with this yaw against this surface.
        /// </summary>
        public static Pose Rest(DecorLooks.Look look, float x, float z, int yaw,
                                Func<float, float, float> surface)
        {
            // When no triangle fits, the piece stands upright at the surface height under its
            // centre, with no tilt recorded.
            Quaternion upright = Quaternion.Euler(0f, yaw, 0f);
            if (!Fit(look, x, z, surface, true, out float height, out float riseX, out float riseZ))
                return new Pose(SiteFrame.ToUnity(x, surface(x, z), z), upright, 0f, 0f);

            // The rise is the plane's slope, so its arctangent is the tilt. Past the limit, the
            // slope is scaled along the same direction down to tan of the limit. Worked: a rise of
            // 1 asks for 45°; with a 26.57° limit, trim is 0.5 and halves both components.
            float rise = Mathf.Sqrt(riseX * riseX + riseZ * riseZ);
            float asked = Mathf.Atan(rise) * Mathf.Rad2Deg;
            float limit = ToppleDegrees(look);
            if (asked > limit)
            {
                float trim = Mathf.Tan(limit * Mathf.Deg2Rad) / rise;
                riseX *= trim;
                riseZ *= trim;
            }

            Vector3 at = SiteFrame.ToUnity(x, height, z);
            // The normal is built from the two slope directions taken through SiteFrame, and it is
            // flipped if the order of the cross product leaves it pointing down.
            Vector3 normal = Vector3.Cross(
                SiteFrame.ToUnity(x, height + riseZ, z + 1) - at,
                SiteFrame.ToUnity(x + 1, height + riseX, z) - at).normalized;
            if (normal.y < 0f) normal = -normal;

            // The yaw's forward is laid into the tilted plane, so the piece keeps its heading
            // while its up follows the normal.
            Quaternion rotation = Quaternion.LookRotation(
                Vector3.ProjectOnPlane(upright * Vector3.forward, normal).normalized, normal);

            // The lie is measured against the silhouette, not the base: the
            // basin's rim rides out beyond the triangle and is what stands
            // proud.
            Vector3 position = new Vector3(at.x, SettleRead(look, TableOf(look), at, rotation, x, z, surface), at.z);
            return new Pose(position, rotation, Mathf.Min(asked, limit), asked);
        }

        /// <summary>How far the surface tilts the piece at this point, before the topple limit is applied.</summary>
        public static float AskedDegrees(DecorLooks.Look look, float x, float z, Func<float, float, float> surface)
        {
            // This runs the coarse fit only and reads no fine points, so it is cheaper than Rest
            // but can differ from Rest's Asked, which comes from the plane after the fine corners.
            if (!Fit(look, x, z, surface, false, out _, out float riseX, out float riseZ)) return 0f;
            return Mathf.Atan(Mathf.Sqrt(riseX * riseX + riseZ * riseZ)) * Mathf.Rad2Deg;
        }

        private static bool Fit(DecorLooks.Look look, float x, float z, Func<float, float, float> surface,
                                bool fine, out float height, out float riseX, out float riseZ)
        {
            Table table = TableOf(look);
            int[] corners = table.Corners;
            float[] weights = table.Weights;

            height = 0f;
            riseX = 0f;
            riseZ = 0f;

            // The lowered height is how high the piece's origin must stand for that base point of
            // its underside to touch the surface.
            for (int a = 0; a < Points; a++)
            {
                fitAt[a] = table.At[a];
                fitLowered[a] = surface(x + table.At[a].x, z + table.At[a].y) - table.Under[a];
            }

            // The highest plane over the centre is the one the piece rests on, because any lower
            // plane would leave the corners of the higher one poking through. Worked: weights 0.5,
            // 0.3, 0.2 over lowered heights 1.0, 1.2, 0.9 give 0.5 + 0.36 + 0.18 = 1.04.
            float best = float.NegativeInfinity;
            int chosen = -1;
            for (int i = 0; i < weights.Length; i += 3)
            {
                float value = weights[i] * fitLowered[corners[i]]
                            + weights[i + 1] * fitLowered[corners[i + 1]]
                            + weights[i + 2] * fitLowered[corners[i + 2]];
                if (value > best) { best = value; chosen = i; }
            }
            // The fit fails where the table holds no triangle or where the surface readings left
            // the best value infinite.
            if (chosen < 0 || !float.IsFinite(best)) return false;

            // The height is the plane's value at the centre, so at offset p the plane stands at
            // height + riseX·p.x + riseZ·p.y.
            height = best;
            Plane(fitAt[corners[chosen]], fitAt[corners[chosen + 1]], fitAt[corners[chosen + 2]],
                  fitLowered[corners[chosen]], fitLowered[corners[chosen + 1]], fitLowered[corners[chosen + 2]],
                  out riseX, out riseZ);

            if (!fine) return true;

            // How high the piece would have to stand for its underside to
            // meet the surface at each fine point.
            Vector2[] critical = table.Fine;
            ReadFine(table, x, z, surface);
            for (int i = 0; i < critical.Length; i++)
                fineLowered[i] = fineRead[i] - table.FineUnder[i];

            // The fine point that stands furthest over the fitted plane, moved
            // to its highest neighbour, becomes a further corner, and every
            // triangle it makes with the corners so far may raise the plane.
            int extra = Points;
            // Each pass can only raise the plane, and the passes stop early once no fine point
            // stands more than Proud over it.
            for (int pass = 0; pass < MostExtra; pass++)
            {
                float most = Proud;
                int lifted = -1;
                for (int i = 0; i < critical.Length; i++)
                {
                    float over = fineLowered[i] - (height + riseX * critical[i].x + riseZ * critical[i].y);
                    if (over > most) { most = over; lifted = i; }
                }
                if (lifted < 0) break;

                Vector2 point = critical[lifted];
                float lowered = fineLowered[lifted];
                // The 24 neighbours lie on a 5-by-5 grid spaced Press apart, reaching up to 1 cm
                // each way; neighbours past the reach are skipped.
                for (int dx = -2; dx <= 2; dx++)
                    for (int dz = -2; dz <= 2; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        Vector2 there = critical[lifted] + new Vector2(dx, dz) * Press;
                        float ndown = Underside(look.Rest, there.magnitude);
                        if (float.IsPositiveInfinity(ndown)) continue;
                        float nread = surface(x + there.x, z + there.y) - ndown;
                        float nover = nread - (height + riseX * there.x + riseZ * there.y);
                        if (nover > most) { most = nover; point = there; lowered = nread; }
                    }
                // The fine point is spent here, so a later pass cannot pick it again even when one
                // of its neighbours stood in for it.
                fineLowered[lifted] = float.NegativeInfinity;

                fitAt[extra] = point;
                fitLowered[extra] = lowered;
                // Every pair of earlier corners, base or added, forms a triangle with the new
                // point. As in the table, only triangles holding the centre count, and any that
                // stands higher at the centre replaces the plane.
                for (int a = 0; a < extra; a++)
                    for (int b = a + 1; b < extra; b++)
                    {
                        float cross = Cross(fitAt[a] - point, fitAt[b] - point);
                        if (Mathf.Abs(cross) < 1e-6f) continue;
                        // wa is the new point's weight; wb and wc are the weights of corners a and
                        // b.
                        float wa = Cross(fitAt[a], fitAt[b]) / cross;
                        float wb = Cross(fitAt[b], point) / cross;
                        float wc = Cross(point, fitAt[a]) / cross;
                        if (wa < LeastWeight || wb < LeastWeight || wc < LeastWeight) continue;

                        float value = wa * lowered + wb * fitLowered[a] + wc * fitLowered[b];
                        if (value <= height) continue;
                        height = value;
                        Plane(point, fitAt[a], fitAt[b], lowered, fitLowered[a], fitLowered[b],
                              out riseX, out riseZ);
                    }
                // extra points to the next free slot, and it stays inside the Points + MostExtra
                // arrays because the passes stop at MostExtra.
                extra++;
            }

            return true;
        }

        /// <summary>
        /// The plane through three base points that are not in a line, as the
        /// height's rise in each direction over the ground.
        /// </summary>
        private static void Plane(Vector2 pa, Vector2 pb, Vector2 pc, float ha, float hb, float hc,
                                  out float riseX, out float riseZ)
        {
            // This solves height = ha + riseX·(x − pa.x) + riseZ·(z − pa.y) through the three
            // points. Worked: points (0,0), (1,0), (0,1) with heights 0, 0.2, 0.5 give riseX 0.2
            // and riseZ 0.5.
            float cross = Cross(pb - pa, pc - pa);
            riseX = ((hb - ha) * (pc.y - pa.y) - (hc - ha) * (pb.y - pa.y)) / cross;
            riseZ = ((hc - ha) * (pb.x - pa.x) - (hb - ha) * (pc.x - pa.x)) / cross;
        }

        private static void ReadFine(Table table, float x, float z, Func<float, float, float> surface)
        {
            Vector2[] critical = table.Fine;
            // Both arrays grow together and never shrink, so they may be longer than this table's
            // fine set; only the first Fine.Length entries are current.
            if (fineRead.Length < critical.Length)
            {
                fineRead = new float[critical.Length];
                fineLowered = new float[critical.Length];
            }
            for (int i = 0; i < critical.Length; i++)
                fineRead[i] = surface(x + critical[i].x, z + critical[i].y);
        }

        /// <summary>The height a piece at this rotation settles to on this surface, pressed in by <see cref="Press"/>.</summary>
        public static float Settle(DecorLooks.Look look, Vector3 position, Quaternion rotation,
                                   float x, float z, Func<float, float, float> surface)
        {
            Table table = TableOf(look);
            // The fine points are read afresh first, since SettleRead uses whatever fineRead
            // already holds.
            ReadFine(table, x, z, surface);
            return SettleRead(look, table, position, rotation, x, z, surface);
        }

        /// <summary>
        /// Steps the piece's height by how far the surface stands over its
        /// underside, keeping the highest height found too low and the lowest
        /// found high enough; a step that does not land well inside that
        /// bracket is replaced by its middle. A reading that is not finite
        /// restarts once from the surface height at the piece's centre.
        /// </summary>
        private static float SettleRead(DecorLooks.Look look, Table table, Vector3 position, Quaternion rotation,
                                        float x, float z, Func<float, float, float> surface)
        {
            // Raising the piece by one unit lowers the surface in its frame by the cosine of its
            // tilt, so dividing by that cosine turns an overlap into a vertical step. The 0.1
            // floor caps steps for pieces tipped far over. Worked: at a 30° tilt, an overlap of
            // 0.01 moves the piece up 0.0115.
            float descent = Mathf.Max(0.1f, (rotation * Vector3.up).y);
            // held is the highest height found too low, where the surface still stands over the
            // underside; proved is the lowest height found high enough.
            float? held = null;
            float? proved = null;
            bool recovered = false;
            for (int pass = 0; pass < MostPasses; pass++)
            {
                float over = OverRead(look, table, position, rotation, x, z, surface);
                if (!float.IsFinite(over))
                {
                    // Only one restart is allowed; a second non-finite reading leaves the height
                    // where it stood.
                    if (recovered) break;
                    recovered = true;
                    position.y = surface(x, z);
                    proved = null;
                    held = null;
                    continue;
                }

                // Within 0.2 mm, the last step is taken as it is and the search stops.
                if (Mathf.Abs(over) < 2e-4f)
                {
                    position.y += over / descent;
                    break;
                }

                if (over > 0f) held = Mathf.Max(held ?? position.y, position.y);
                else proved = Mathf.Min(proved ?? position.y, position.y);

                float next = position.y + over / descent;
                if (held.HasValue && proved.HasValue)
                {
                    float h = held.Value, p = proved.Value;
                    // Once the bracket is narrower than 0.1 mm, the high-enough side is kept so
                    // that nothing pokes through.
                    if (p - h < 1e-4f) { position.y = p; break; }

                    // Worked: with held at 1.00 and proved at 1.08, any step outside 1.02 to 1.06
                    // is replaced by 1.04.
                    float middle = (p - h) * 0.25f;
                    if (next <= h + middle || next >= p - middle) next = (h + p) / 2;
                }
                position.y = next;
            }
            // After MostPasses, the last height is used as it stands; either way, the result is
            // pressed in by Press.
            return position.y - Press;
        }

        /// <summary>How far this surface stands over the piece's underside at this pose: the worst point, or negative infinity where none is under it.</summary>
        public static float Over(DecorLooks.Look look, Vector3 position, Quaternion rotation,
                                 float x, float z, Func<float, float, float> surface)
        {
            // This reads the fine points itself, so unlike OverRead it needs no earlier call.
            Table table = TableOf(look);
            ReadFine(table, x, z, surface);
            return OverRead(look, table, position, rotation, x, z, surface);
        }

        /// <summary>
        /// How far this surface stands over the piece's underside at this
        /// pose: its worst point, or negative infinity where no point is under
        /// the piece. The worst fine point is then climbed towards higher
        /// surface with ever smaller steps.
        /// </summary>
        private static float OverRead(DecorLooks.Look look, Table table, Vector3 position, Quaternion rotation,
                                      float x, float z, Func<float, float, float> surface)
        {
            Vector2[] critical = table.Fine;
            // Each fine surface reading is moved into the piece's frame. Its radial distance there
            // picks the underside height, and its local height minus that is the overlap.
            Quaternion inverse = Quaternion.Inverse(rotation);

            float over = float.NegativeInfinity;
            int best = -1;
            for (int i = 0; i < critical.Length; i++)
            {
                Vector3 offset = inverse * (SiteFrame.ToUnity(x + critical[i].x, fineRead[i], z + critical[i].y) - position);
                float down = Underside(look.Rest, Mathf.Sqrt(offset.x * offset.x + offset.z * offset.z));
                // Surface past the reach is not under the piece and is skipped; if all of it is
                // skipped, over stays at negative infinity.
                if (float.IsPositiveInfinity(down)) continue;

                float here = offset.y - down;
                if (here <= over) continue;
                over = here;
                best = i;
            }
            if (best < 0) return over;

            Vector2 point = critical[best];
            // The climb starts at Press and halves while the step is above 1 mm, so steps of 5,
            // 2.5 and 1.25 mm are tried. Each round reads 24 neighbours straight from the surface
            // and has to beat the best value so far.
            for (float step = Press; step > 0.001f; step /= 2)
            {
                Vector2 there = point;
                for (int dx = -2; dx <= 2; dx++)
                    for (int dz = -2; dz <= 2; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        Vector2 next = point + new Vector2(dx, dz) * step;
                        Vector3 offset = inverse * (SiteFrame.ToUnity(x + next.x, surface(x + next.x, z + next.y), z + next.y) - position);
                        float down = Underside(look.Rest, Mathf.Sqrt(offset.x * offset.x + offset.z * offset.z));
                        if (float.IsPositiveInfinity(down)) continue;

                        float here = offset.y - down;
                        if (here <= over) continue;
                        over = here;
                        there = next;
                    }
                // Only the best neighbour of a round becomes the next centre; a round with no gain
                // keeps the point and just shrinks the step.
                point = there;
            }
            return over;
        }
    }
}
