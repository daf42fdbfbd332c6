/*
 * Shapes decorative root strands for plant mounts. MountCard holds the per-mount settings and
 * derives a cached copy for decorations with shorter reach, no hang, fewer roots and thicker
 * roots. DecorRoots turns a string key into a stable seed, turns the seed into per-root side
 * choices, and turns a seat on the bark into the vertical band the roots may use. Paths are lists
 * of (position, outward) stations that can get a bridge curve prepended at the plant end and a
 * drooping tail appended clear of the bark. AddTube sweeps an elliptical ring along a path into
 * vertex and index lists that several tubes can share.
 */
using System.Collections.Generic;
using Torlavex.Vegetation;
using UnityEngine;

namespace Torlavex.Live
{
    public sealed class MountCard
    {
        public float PadWidth;
        public float PadHeight;
        public int RootCount;
        public float RootMinMm;
        public float RootMaxMm;
        public float RootMinCm;
        public float RootMaxCm;
        public float RootDown;
        public float RootRound;
        public float RootLift;
        public float RootWrapMinCm;
        public float RootWrapMaxCm;
        public float RootHang;
        public float RootHangMinCm;
        public float RootHangMaxCm;
        public float UprightDegrees;
        public float TiltOnUp;
        public float ReachRadii;
        public float LeanDegrees;
        public const float HangSlack = 0.05f;

        private Vector3[] hangOf;
        private float hang;

        public MountCard()
        {
        }

        public Vector3[] Clear = System.Array.Empty<Vector3>();
        public Vector3[] Foot = System.Array.Empty<Vector3>();
        public Vector3[] Back = System.Array.Empty<Vector3>();

        // Deepest reach of the clearance points over a yaw of -15, 0 and 15 degrees, plus the slack; cached per Clear array.
        public float HangDepth
        {
            get
            {
                // The cache is checked by reference, so assigning a new Clear array forces a
                // recompute but editing the current array's elements in place does not. A null or
                // empty Clear gives 0 + HangSlack = 0.05.
                if (hangOf != null && hangOf == Clear) { return hang; }
                var reach = 0f;
                for (var half = -1; half <= 1; half++)
                {
                    var angle = half * 15f * Mathf.Deg2Rad;
                    var cosine = Mathf.Cos(angle);
                    var sine = Mathf.Sin(angle);
                    foreach (var entry in Clear ?? System.Array.Empty<Vector3>())
                        reach = Mathf.Max(reach, -(entry.y * cosine - entry.z * sine));
                }
                hang = reach + HangSlack;
                hangOf = Clear;
                return hang;
            }
        }

        public const float DecorationReachCm = 30f;
        public const float DecorationHangShare = 0f;
        public const float DecorationRootShare = 0.6f;
        public const float DecorationThickness = 1.4f;
        public const float DecorationReachRadii = 1.8f;
        public const float DecorationLean = 30f;
        public const float LeastReachCm = 10f;
        MountCard onDecoration;

        // The same card for decorations: reaches scaled by one factor so the widest stays within DecorationReachCm,
        // no hang, fewer and thicker roots.
        public MountCard OnDecoration
        {
            get
            {
                // Built once and kept, so later changes to this card's fields do not reach the
                // decoration copy.
                if (onDecoration != null) { return onDecoration; }
                var richest = Mathf.Max(RootMaxCm, RootWrapMaxCm);
                // For example, RootMaxCm 50 and RootWrapMaxCm 40 give factor 0.6, so the maxima
                // become 30 and 24. When the widest reach is already 30 or less, the factor is 1.
                var factor = richest > DecorationReachCm ? DecorationReachCm / richest : 1f;
                // MemberwiseClone is shallow, so Clear, Foot and Back stay the same arrays and the
                // copied hang cache stays valid.
                onDecoration = (MountCard)MemberwiseClone();
                onDecoration.RootMinCm *= factor;
                onDecoration.RootMaxCm *= factor;
                onDecoration.RootWrapMinCm *= factor;
                onDecoration.RootWrapMaxCm *= factor;
                onDecoration.RootHangMinCm *= factor;
                onDecoration.RootHangMaxCm *= factor;
                onDecoration.RootHang *= DecorationHangShare;
                // A RootCount of 10 gives 6. A RootCount of 1 gives round(0.6) = 1, and Max keeps
                // it at one or more.
                onDecoration.RootCount = Mathf.Max(1, Mathf.RoundToInt(RootCount * DecorationRootShare));
                onDecoration.RootMinMm *= DecorationThickness;
                onDecoration.RootMaxMm *= DecorationThickness;
                onDecoration.ReachRadii = DecorationReachRadii;
                onDecoration.LeanDegrees = DecorationLean;
                onDecoration.TiltOnUp = UprightDegrees;
                // Pointing the copy at itself means asking a decoration card for its decoration
                // returns it unchanged instead of scaling twice.
                onDecoration.onDecoration = onDecoration;
                return onDecoration;
            }
        }
    }

    // The generated root strand meshes are this object's own and end with it.
    public sealed class DecorRootsOwner : MonoBehaviour
    {
        public Mesh Close;
        public Mesh Play;

        /// <summary>
        /// Unity does not free meshes created at runtime along with the GameObject, so both are
        /// destroyed here explicitly.
        /// </summary>
        void OnDestroy()
        {
            if (Close != null) { Destroy(Close); }
            if (Play != null) { Destroy(Play); }
        }
    }

    public static class DecorRoots
    {
        const float Gap = 0.0035f;          // meters between a landed tube and the card
        /// <summary>
        /// Length at the end of a tube whose triangles go to the tips list instead of the body
        /// list.
        /// </summary>
        const float TipMeters = 0.012f;
        /// <summary>
        /// Height-to-width ratio of a landed tube's cross-section. It is also the fraction of the
        /// path after which a lifting tube starts to rise.
        /// </summary>
        const float Flat = 0.7f;
        const float LiftMeters = 0.012f;
        /// <summary>
        /// Equals (1 − Flat)² · 11 · LiftMeters = 0.09 · 11 · 0.012, the lift AddTube reaches at
        /// the very end of a lifting tube, before the meter scale.
        /// </summary>
        public const float MostLift = 0.01188f;
        const int BridgeSteps = 4;
        const int TailSteps = 8;
        /// <summary>
        /// Step added per pick index in IsRound's fractional sequence.
        /// </summary>
        const double R2A = 0.7548776662466927;

        static (double kindOffset, int flip) Offsets(int seed)
        {
            // The same seed always yields the same offset in [0,1) and the same ±1 flip, so Sides
            // is reproducible.
            var good = new System.Random(seed ^ 0x5bd1e995);
            return (good.NextDouble(), good.NextDouble() < 0.5 ? 1 : -1);
        }

        static bool IsRound(MountCard card, double kindOffset, int pick)
        {
            // Frac keeps the position in [0,1). The root counts as round when that position lands
            // in the band [RootDown, RootDown + RootRound).
            var position = (float)Frac(kindOffset + pick * R2A);
            return position >= card.RootDown && position < card.RootDown + card.RootRound;
        }

        // A well-spaced series over the root count.
        public static IEnumerable<int> Picks(MountCard card, float share)
        {
            var count = Mathf.Max(1, Mathf.RoundToInt(card.RootCount * share));
            // Integer division spreads the picks evenly. With RootCount 10 and share 0.35, count
            // is 4 and the picks are 0, 2, 5 and 7.
            for (var i = 0; i < count; i++) { yield return i * card.RootCount / count; }
        }

        public static int[] Sides(MountCard card, int seed)
        {
            var (kindOffset, flip) = Offsets(seed);
            return SidesOf(card, kindOffset, flip);
        }

        static int[] SidesOf(MountCard card, double kindOffset, int flip)
        {
            var play = new bool[card.RootCount];
            foreach (var pick in Picks(card, PlayShare)) { play[pick] = true; }
            var sides = new int[card.RootCount];
            var above = 0;
            var below = 0;
            for (var pick = 0; pick < card.RootCount; pick++)
            {
                // Roots that are not round keep side 0.
                if (!IsRound(card, kindOffset, pick)) { continue; }
                // Play roots alternate flip, −flip, … and the remaining round roots alternate
                // −flip, flip, …, so the two groups start on opposite sides.
                sides[pick] = play[pick] ? above++ % 2 == 0 ? flip : -flip
                                         : below++ % 2 == 0 ? -flip : flip;
            }
            return sides;
        }

        // FNV-1a over the key, deterministic across runs unlike the runtime's string hash.
        public static int Seed(string key)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (var letter in key) { hash = (hash ^ letter) * 16777619; }
                // Masking the top bit keeps the seed non-negative.
                return (int)(hash & 0x7FFFFFFF);
            }
        }

        public static bool RingLevels(BarkSurface bark, DecorSeat seat, MountCard card,
            out float low, out float high)
        {
            low = high = 0f;
            // On failure both outputs are 0. A seat built without an outward distance has Out 0
            // and is always rejected here.
            if (seat.Out <= 0f || !bark.Fine || card == null) { return false; }
            // The half-height is the widest reach converted from centimeters plus the larger pad
            // side, divided by bark.PerMeter, plus a 0.05 margin. For example, reaches of 20 and
            // 15 cm, a 0.1 pad and PerMeter 1 give 0.35, so the band is Stage.y ± 0.35.
            var ride = (0.01f * Mathf.Max(card.RootMaxCm, card.RootWrapMaxCm) + Mathf.Max(card.PadWidth, card.PadHeight))
                / bark.PerMeter + RingStartWithin;
            low = seat.Stage.y - ride;
            high = seat.Stage.y + ride;
            return true;
        }

        // Bisects the scale down to where the point sits within StartOff of the bark.
        static float OnBarkScale(BarkSurface bark, System.Func<float, Vector3> at, float scale)
        {
            bool Off(float s) { return !bark.Clearance(at(s), out var depth) || depth > StartOff; }
            // When the starting scale already sits on the bark it is returned untouched.
            if (!Off(scale)) { return scale; }
            var safe = 0f;
            var off = scale;
            // This assumes scale 0 is on the bark. Eight halvings bound the answer within
            // scale/256, and the result is the largest tested scale found on the bark, or 0.
            for (var step = 0; step < 8; step++)
            {
                var mid = 0.5f * (safe + off);
                if (Off(mid)) { off = mid; } else { safe = mid; }
            }
            return safe;
        }

        const float RingStartWithin = 0.05f;
        const float StartOff = 0.006f;

        // Prepends a quadratic curve from the point on the plant to the path's first station.
        static int Bridge(List<(Vector3 position, Vector3 outward)> path, Vector3 onPlant, float width)
        {
            // The first station's position is read into tangent, and its outward direction becomes
            // the bridge's reference normal.
            var (tangent, normal) = path[0];
            var axisWard = (path[1].position - tangent).normalized;
            var seat = Vector3.Dot(onPlant - tangent, normal);
            var reach = (onPlant - tangent).magnitude;
            // The plant point is within 1 mm of the first station, so nothing is inserted. The
            // return of 0 tells the caller no indices shifted.
            if (reach < 0.001f) { return 0; }
            // The control point sits back against the path direction by half the reach (at most
            // 1.5 cm) and is raised by a quarter of the plant point's height above the station,
            // which bows the curve outward.
            var handle = tangent + axisWard * (-0.5f * Mathf.Min(reach, 0.03f)) + normal * Mathf.Max(0f, seat) * 0.25f;
            var arc = new List<(Vector3, Vector3)>(BridgeSteps);
            // Steps run 0..3 with along 0 to 0.75, so the curve's end, the first station itself,
            // is not duplicated.
            for (var step = 0; step < BridgeSteps; step++)
            {
                var along = step / (float)BridgeSteps;
                var rest = 1f - along;
                var position = rest * rest * onPlant + 2f * rest * along * handle + along * along * tangent;
                // Each bridge point is sunk toward the surface by PlayShare·width.
                arc.Add((position - normal * (PlayShare * width), normal));
            }
            path.InsertRange(0, arc);
            // Every existing station's index moves up by this count.
            return BridgeSteps;
        }

        public const float PlayShare = 0.35f;

        static double Frac(double value) { return value - System.Math.Floor(value); }

        // Appends a drooping curve past the path's end, pushed out of the bark where it would enter it.
        static void Tail(List<(Vector3 position, Vector3 outward)> path, BarkSurface bark,
            Vector3 down, float length, float width, float curl, float gap)
        {
            var last = path[path.Count - 1];
            var (position, normal) = last;
            // The path needs at least two stations to get a heading.
            var toward = (position - path[path.Count - 2].position).normalized;
            // The tail starts above the last station by half the flattened width plus the gap,
            // which lines up with a landed tube's top.
            var end = position + normal * (0.5f * width * Flat + gap);
            // Sideways axis for the curl, perpendicular to both the outward normal and down.
            var sway = Vector3.Cross(normal, down).normalized;
            var handle0 = end + toward * (0.3f * length) + normal * (0.1f * length);
            var handle1 = end + toward * (PlayShare * length) + normal * (0.25f * length)
                + down * (0.85f * length) + sway * (0.15f * curl * length);
            for (var step = 1; step <= TailSteps; step++)
            {
                var along = step / (float)TailSteps;
                var rest = 1f - along;
                var current = rest * rest * end + 2f * rest * along * handle0 + along * along * handle1;
                // The tail stops once it would drop below 0.03 on y. Points already added are
                // kept.
                if (current.y < 0.03f) { break; }
                var depth = bark.StageDepth(current);
                if (depth > 0f)
                {
                    // MiddleAt's second component is compared against z. The point is pushed
                    // horizontally away from the bark's middle by the penetration depth plus half
                    // the width plus the gap.
                    var center = bark.MiddleAt(current.y);
                    var away = new Vector3(current.x - center.x, 0f, current.z - center.y);
                    if (away.sqrMagnitude > 1e-8f) { current += away.normalized * (depth + 0.5f * width + gap); }
                }
                // All tail stations reuse the last station's outward normal.
                path.Add((current, normal));
            }
        }

        // One output tube's vertices, normals and triangles.
        static void AddTube(List<(Vector3 position, Vector3 outward)> path, Matrix4x4 toMesh, Matrix4x4 normalTo,
            float width, float meter, int sides, bool lifts, int freeFrom,
            List<Vector3> positions, List<Vector3> normals, List<Vector2> uvs, List<Vector4> tangents,
            List<int> body, List<int> tips, List<bool> freeRings)
        {
            // Indices are offset from the current vertex count, so several tubes can fill the same
            // lists.
            var start = positions.Count;
            var total = 0f;
            for (var prior = 1; prior < path.Count; prior++)
            {
                total += (path[prior].position - path[prior - 1].position).magnitude;
            }
            var done = 0f;
            for (var step = 0; step < path.Count; step++)
            {
                if (step > 0) { done += (path[step].position - path[step - 1].position).magnitude; }
                var along = done / Mathf.Max(1e-4f, total);
                var toward = path[Mathf.Min(step + 1, path.Count - 1)].position
                    - path[Mathf.Max(step - 1, 0)].position;
                var outward = path[step].Item2;
                // The radius shrinks linearly to 65% at the far end, and the last ring is cut to a
                // quarter. For width 0.01 that is 0.005 at the start, 0.00325 near the end and
                // about 0.0008 at the tip ring.
                var tapered = 0.5f * width * (1f - PlayShare * along) * (step == path.Count - 1 ? 0.25f : 1f);
                var free = step >= freeFrom;
                freeRings?.Add(free);
                // Rings before freeFrom are landed: the cross-section is flattened to Flat and its
                // center is lifted by its own half-height plus Gap so the flat underside rests on
                // the card. Free rings stay round and centered on the path.
                var rise = free ? tapered : tapered * Flat;
                // The lift grows quadratically once past 70% of the length and reaches
                // MostLift·meter at the end.
                var tilt = lifts && along > Flat ? (along - Flat) * (along - Flat) * 11f * LiftMeters * meter : 0f;
                var center = free ? path[step].position
                    : path[step].position + outward * (rise + Gap * meter + tilt);
                var side = Vector3.Cross(outward, toward).normalized;
                // Slot runs to sides inclusive, so each ring has sides+1 vertices and the seam
                // vertex is doubled so that u runs from 0 to 1.
                for (var slot = 0; slot <= sides; slot++)
                {
                    var turn = Mathf.PI * 2f * slot / sides;
                    var cosine = Mathf.Cos(turn);
                    var sine = Mathf.Sin(turn);
                    positions.Add(toMesh.MultiplyPoint3x4(center + side * (tapered * cosine) + outward * (rise * sine)));
                    // Dividing by each semi-axis gives the normal of an ellipse with radii tapered
                    // and rise.
                    normals.Add(normalTo.MultiplyVector(side * (cosine / tapered) + outward * (sine / rise)).normalized);
                    // V is distance along the path, so the texture repeats every three widths (at
                    // least every 4 mm).
                    uvs.Add(new Vector2(slot / (float)sides, done / Mathf.Max(0.004f, 3f * width)));
                    var flow = toMesh.MultiplyVector(toward).normalized;
                    tangents.Add(new Vector4(flow.x, flow.y, flow.z, 1f));  // the path's own direction
                }
            }
            var columns = sides + 1;
            var large = 0f;
            for (var loop = 0; loop + 1 < path.Count; loop++)
            {
                large += (path[loop + 1].position - path[loop].position).magnitude;
                // large is the distance to ring loop+1. Segments ending within TipMeters of the
                // end go to tips.
                var target = total - large < TipMeters ? tips : body;
                for (var turn = 0; turn < sides; turn++)
                {
                    var current = start + loop * columns + turn;
                    var after = current + 1;
                    var above = current + columns;
                    var beyond = above + 1;
                    // Two triangles join each slot on this ring with the same and next slot on the
                    // following ring.
                    target.Add(current); target.Add(above); target.Add(after);
                    target.Add(after); target.Add(above); target.Add(beyond);
                }
            }
        }

        static readonly List<Vector4> noOwnSway = new List<Vector4>();

        const int PathSteps = 10;

        /// <summary>
        /// Builds the root strands of a mount seated on the bark into <paramref name="mesh"/>, in
        /// the frame <paramref name="toMesh"/> takes world points to: the share of the card's roots
        /// that <see cref="Picks"/> gives, each a tube of <paramref name="sides"/> sides from the
        /// plant over a bridge onto the bark, then straight down or, for a round root, round the
        /// trunk to its side, and for a hanging root off into a drooping tail. Every
        /// <paramref name="every"/>-th station is kept. Submesh 0 is the body, 1 the tips; with
        /// <paramref name="ownSway"/>, the free rings of root i carry its entry in uv 2.
        /// </summary>
        public static void Build(Mesh mesh, BarkSurface bark, DecorSeat seat, MountCard card, int seed,
            Matrix4x4 toMesh, int sides, float share, int every, List<Vector4> ownSway = null)
        {
            mesh.Clear();
            if (card == null || !bark.Ok || card.RootCount <= 0) return;
            ownSway ??= noOwnSway;
            var toStageMesh = toMesh * bark.Matrix;
            var normalTo = toStageMesh.inverse.transpose;
            var meter = 1f / bark.PerMeter;
            var sidesOf = Sides(card, seed);
            var frame = new RootFrame { seat = seat, card = card, footZ = card.Foot.Length > 0 ? System.Linq.Enumerable.Min(card.Foot, f => f.z) : 0f };
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tangents = new List<Vector4>();
            var body = new List<int>();
            var tips = new List<int>();
            var freeRings = new List<bool>();
            var sway = new List<Vector4>();
            var rootIndex = 0;
            foreach (var pick in Picks(card, share))
            {
                var route = new RootRoute { rootRandom = new System.Random(seed + 7919 * pick), frame = frame };
                route.startAngle = 2f * Mathf.PI * (pick + route.Between(-0.3f, 0.3f)) / card.RootCount;
                var width = route.Between(card.RootMinMm, card.RootMaxMm) * 0.001f * meter;
                var side = sidesOf[pick];
                var length = (side != 0 ? route.Between(card.RootWrapMinCm, card.RootWrapMaxCm)
                    : route.Between(card.RootMinCm, card.RootMaxCm)) * 0.01f * meter;
                var hangs = route.Between(0f, 1f) < card.RootHang;
                var lifts = route.Between(0f, 1f) < card.RootLift;
                // The root leaves the pad's rim where that still lies on the bark.
                var start = bark.ToStage(route.StartAt(OnBarkScale(bark, route.StartAt, 1f)));
                var middle = bark.MiddleAt(start.y);
                var bearing = Mathf.Atan2(start.z - middle.y, start.x - middle.x);
                var y = start.y;
                var path = new List<(Vector3 position, Vector3 outward)>();
                if (bark.StageSpot(bearing, y, out var at, out var normal)) path.Add((at, normal));
                var step = length / PathSteps;
                var droop = Mathf.Sin(card.LeanDegrees * Mathf.Deg2Rad) * route.Between(0.2f, 1f);
                for (var s = 1; s <= PathSteps; s++)
                {
                    // A round root turns about the axis by its step over the local radius and sinks
                    // slowly; any other root runs straight down the bark.
                    if (side != 0)
                    {
                        var radius = Mathf.Max(1e-3f, (new Vector2(at.x, at.z) - bark.MiddleAt(y)).magnitude);
                        bearing += side * step / radius;
                        y -= step * droop;
                    }
                    else y -= step;
                    if (y < 0.02f || !bark.StageSpot(bearing, y, out at, out normal)) break;
                    path.Add((at, normal));
                }
                if (path.Count < 2) continue;
                var freeFrom = path.Count;
                if (hangs)
                    Tail(path, bark, Vector3.down, route.Between(card.RootHangMinCm, card.RootHangMaxCm) * 0.01f * meter,
                        width, route.Between(-1f, 1f), Gap * meter);
                freeFrom += Bridge(path, bark.ToStage(route.StartAt(0f)), width);
                // The coarser copies keep every n-th station and always the last.
                var kept = new List<(Vector3 position, Vector3 outward)>();
                var keptFree = path.Count;
                for (var s = 0; s < path.Count; s++)
                {
                    if (s % Mathf.Max(1, every) != 0 && s != path.Count - 1) continue;
                    if (s >= freeFrom && keptFree == path.Count) keptFree = kept.Count;
                    kept.Add((bark.Drawn(path[s].position), path[s].outward));
                }
                if (kept.Count < 2) continue;
                var first = positions.Count;
                freeRings.Clear();
                AddTube(kept, toStageMesh, normalTo, width, meter, sides, lifts, keptFree,
                    positions, normals, uvs, tangents, body, tips, freeRings);
                var own = rootIndex < ownSway.Count ? ownSway[rootIndex] : Vector4.zero;
                for (var v = first; v < positions.Count; v++)
                    sway.Add(freeRings[(v - first) / (sides + 1)] ? own : Vector4.zero);
                rootIndex++;
            }
            mesh.SetVertices(positions);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTangents(tangents);
            if (ownSway.Count > 0) mesh.SetUVs(2, sway);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(body, 0);
            mesh.SetTriangles(tips, 1);
            mesh.RecalculateBounds();
        }

        sealed class RootFrame
        {
            public DecorSeat seat;
            public MountCard card;
            public float footZ;
        }

        sealed class RootRoute
        {
            public System.Random rootRandom;
            public float startAngle;
            public RootFrame frame;
            /// <summary>
            /// A uniform value in [low, high) from this root's own random stream, so the draw order
            /// changes the results.
            /// </summary>
            internal float Between(float low, float high) { return low + (float)rootRandom.NextDouble() * (high - low); }
            internal Vector3 StartAt(float scale)
            {
                // A point on the pad ellipse at startAngle, with half-axes scaled by scale, 4 mm
                // past footZ along local z, placed in world space by the seat. Its signature fits
                // the function OnBarkScale bisects.
                return frame.seat.Position + frame.seat.Rotation
                    * new Vector3(0.5f * frame.card.PadWidth * scale * Mathf.Cos(startAngle),
                                   0.5f * frame.card.PadHeight * scale * Mathf.Sin(startAngle),
                                   frame.footZ + 0.004f);
            }
        }
    }
}
