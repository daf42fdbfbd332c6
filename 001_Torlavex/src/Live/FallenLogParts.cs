/*
 * Builds the extra geometry for one fallen tree and keeps it in step with the tree's physics pose
 * and decay. Make chooses between a root plate with its pit and one or two fracture ends, and
 * creates a renderer object for each under one root object. Pose then moves each part that is
 * placed against a body and decides whether the pit shows. Decay rebuilds every mesh only when the
 * decay class changes, and sets the shader's decay values on every call. All parts share one
 * material and one property block, and each keeps its own mesh, which Destroy frees.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using NetEnvironment = Torlavex.Net.ServerFeatures;
using Torlavex.Play;
using Torlavex.Vegetation.Fallen;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Torlavex.Live
{
    /// <summary>
    /// The whole of a fallen trunk's placed geometry, together: the base plate the rootage
    /// made for a tree torn out of the ground, or the fracture at each cut end of a tree
    /// that snapped or was felled. The shapes are <see cref="RootPlate"/> and <see cref="BreakEnd"/>, spent
    /// on <see cref="FallenLog"/>'s geometry. Each part keeps its own mesh and transform:
    /// those placed against a body follow the solved pose, the others stay where they
    /// were placed.
    ///
    /// The whole thing is behind <see cref="On"/>: the <c>-fallArt</c> launch argument
    /// and the <c>rootPlates</c> server feature.
    /// </summary>
    public sealed class FallenLogParts
    {
        /// <summary>
        /// Parsed with the invariant culture so the decimal point reads the same in every locale.
        /// It is 0 when the argument is absent or unreadable, which leaves the debug shader value
        /// unset.
        /// </summary>
        private static readonly float DebugView =
            float.TryParse(LaunchArguments.Value("-fallenDebug"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float debugView) ? debugView : 0f;

        /// <summary>Screen height below which the plate and the pit are culled.</summary>
        private const float PlateCull = 0.004f;

        /// <summary>Screen height below which the cut ends are culled.</summary>
        private const float EndCull = 0.008f;

        /// <summary>Off with <c>-fallArt off</c>.</summary>
        public static readonly bool LaunchOn = LaunchArguments.Value("-fallArt") != "off";

        /// <summary>
        /// Compared against Quaternion.Angle, so this is in degrees: the plate's body must have
        /// turned more than 4 degrees before the pit can open.
        /// </summary>
        private const float PitShowsAt = 4f;

        /// <summary>The largest share of the plate's sampled top that may lie below the
        /// ground for the pit still to open.</summary>
        public const float PitBuriedShare = 0.2f;

        /// <summary>A sample counts as buried only this far below the ground.</summary>
        private const float BuriedBy = 0.03f;

        /// <summary>The steepest the plate may lean to follow the ground, in degrees.</summary>
        private const float MaxPlateTilt = 40f;

        /// <summary>Whether the plate leans with the ground and the pit opens only for a
        /// plate that is not buried. On unless <c>-rootPlateFit off</c>.</summary>
        public static readonly bool Fit = LaunchArguments.Value("-rootPlateFit") != "off";

        /// <summary>
        /// The plate's half width is at least this many stem radii. For example, a 0.3 stem radius
        /// gives at least 1.8.
        /// </summary>
        private const float PlateDiameters = 6f;

        /// <summary>
        /// Property ids are looked up once and reused in every Decay and ClosePit call.
        /// </summary>
        private static readonly int VegClockId = Shader.PropertyToID("_VegClock");
        private static readonly int GroundId = Shader.PropertyToID("_FallenGround");

        /// <summary>
        /// Both must hold: the launch argument has not turned the parts off, and the server reports
        /// the feature.
        /// </summary>
        public static bool On => LaunchOn && NetEnvironment.On("rootPlates");

        private readonly GameObject root;
        private readonly Material material;
        private readonly FallenLook look;
        /// <summary>
        /// Ground wetness, rockiness and tint for the site, read once from the wetness string and
        /// used by the material and both shape specs.
        /// </summary>
        private readonly (float wetness, float rockiness, Color tint) site;
        private readonly string plantId;
        private readonly uint seed;
        private readonly int detail;
        private readonly List<Part> parts = new List<Part>();
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// It starts at -1, which no class can equal, so the first Decay call always builds the
        /// meshes.
        /// </summary>
        private int builtClass = -1;
        /// <summary>
        /// The offset from the foot to the seated ground point; every part's world position has it
        /// added.
        /// </summary>
        private readonly Vector3 seat;
        /// <summary>
        /// Sent to the shader as _FallenGround: the foot's x, its negated z, and the drawn ground's
        /// seat value scaled from hundredths.
        /// </summary>
        private readonly Vector4 ground;
        /// <summary>
        /// Used by NearGround as the second choice, after the drawn surface.
        /// </summary>
        private Func<float, float, float> exactGround;
        /// <summary>
        /// The plate and pit exist only for an uprooted tree, and the butt (and sometimes the
        /// stump) only for a cut trunk, so null marks which kind was made.
        /// </summary>
        private Part plate, pit, stump, butt;
        private PlateSpec plateSpec;
        private Vector3 pitCentre, alongFall;
        private BreakSpec breakSpec;
        private float breakRadius;
        /// <summary>
        /// Radii of the bark outline at the cut, or null for a round rim; scaled by Section on each
        /// build.
        /// </summary>
        private float[] breakRim;
        private bool visible = true;
        /// <summary>
        /// Cached sample points on the plate's top in the plate's own frame, built on the first
        /// Buried call.
        /// </summary>
        private Vector3[] holeTop;

        /// <summary>
        /// Sets up what every part shares (seed, look, site, detail level and one material) and
        /// creates the root object under the parent without moving it in world space.
        /// </summary>
        private FallenLogParts(Transform parent, string plantId, string species, Material bark, string wetness, Vector3 seat, Vector4 ground)
        {
            this.plantId = plantId;
            seed = FallenMesh.Seed(plantId);
            look = FallenLook.For(species, 1);
            site = FallenMaterials.Site(wetness);
            // Mobile builds use the coarser detail level 1.
            detail = QualityTier.Mobile ? 1 : 0;
            this.seat = seat;
            this.ground = ground;
            material = FallenMaterials.For(bark, look, site.wetness, site.rockiness, site.tint, true, 0.8f);
            // Set globally, so it affects every material reading _FallenDebug, not just this tree.
            if (DebugView > 0f) Shader.SetGlobalFloat("_FallenDebug", DebugView);
            root = new GameObject("fallen parts " + plantId);
            root.transform.SetParent(parent, false);
        }

        /// <summary>Makes the parts for a fallen tree: cut ends for a snapped or felled
        /// trunk, only the fallen piece's end when the stump stays, otherwise the root
        /// plate and its pit. Returns null without a rig, a plant id or a main stem.</summary>
        public static FallenLogParts Make(Transform parent, string plantId, FallRig rig, Matrix4x4 standing,
            Vector3 foot, Vector3 direction, int snapBody, Material bark, Vector3[] barkSamples,
            string wetness, float x, Func<float, float, float> groundY,
            bool stumpStays = false, float cutAlong = -1f)
        {
            // No parts are made for a missing rig, an empty plant id or an empty main stem, so
            // callers must handle null.
            if (rig == null || string.IsNullOrEmpty(plantId) || rig.mainStem.Length == 0) return null;
            // Seat returns a matrix whose position column is the seated ground point; the foot is
            // subtracted so seat becomes an offset. The out value also feeds the ground vector.
            Vector3 seat = (Vector3)DrawnGround.Seat(standing, out int v100).GetColumn(3) - foot;
            // The z is negated here, as in NearGround's ground lookups, so shader and sampling use
            // the same flipped axis.
            Vector4 ground = new Vector4(foot.x, -foot.z, v100 / 100f, 0f);
            var parts = new FallenLogParts(parent, plantId, rig.species, bark, wetness, seat, ground)
                { exactGround = groundY };
            // The fall direction is kept horizontal. A vertical or zero direction falls back to
            // world forward so later cross products never collapse.
            direction.y = 0f;
            direction = direction.sqrMagnitude > 1e-8f ? direction.normalized : Vector3.forward;
            // The length of the matrix's up column is the tree's uniform scale, used to turn rig
            // lengths into world lengths.
            float scale = standing.GetColumn(1).magnitude;
            // MultiplyVector drops the matrix's translation, so rig points are turned and scaled,
            // then placed relative to the foot.
            Vector3 ToWorld(FV3 objectPoint) => foot + standing.MultiplyVector(ToVector(objectPoint));
            // The four branches: a cut partway along the snap body, with no stump end; a cut at
            // the snap body's joint, with a stump end; a cut at the first main stem body, with the
            // stump left standing so only the butt end is made; otherwise the tree was uprooted
            // and gets the plate.
            if (snapBody >= 0 && cutAlong >= 0f)
                parts.MakeSnap(rig, snapBody, standing, foot, direction, scale, barkSamples, ToWorld, x, false, cutAlong);
            else if (snapBody >= 0)
                parts.MakeSnap(rig, snapBody, standing, foot, direction, scale, barkSamples, ToWorld, x);
            else if (stumpStays) // the stump stays standing: only the fallen piece gets a cut end
                parts.MakeSnap(rig, rig.mainStem[0], standing, foot, direction, scale, barkSamples, ToWorld, x, false);
            else
                parts.MakePlate(rig, foot, direction, scale, ToWorld, x);
            // builtClass is still -1 here, so this builds the meshes for the starting decay and
            // sets the property block before the first frame.
            parts.Decay(x, 0f);
            return parts;
        }

        /// <summary>
        /// Converts the rig's FV3 points to Unity vectors one axis at a time with ToFloat.
        /// </summary>
        private static Vector3 ToVector(FV3 v)
            => new Vector3(v.x.ToFloat(), v.y.ToFloat(), v.z.ToFloat());

        private void MakePlate(FallRig rig, Vector3 foot, Vector3 direction, float scale,
            Func<FV3, Vector3> world, float x)
        {
            // The trunk radius in world units, which sets the minimum plate size and is stored in
            // the spec.
            float stemRadius = FallRig.Length(rig.trunkRadius).ToFloat() * scale;
            var (w, h, thick) = RootPlate.Size(stemRadius, site.rockiness);
            // RootPlate.Size may return a plate narrower than PlateDiameters stem radii; this
            // raises it.
            w = Mathf.Max(w, PlateDiameters * stemRadius);
            // The length along the fall stays between three quarters of the width and the width.
            h = Mathf.Max(h, 0.75f * w);
            // Horizontal and at right angles to the fall; with direction it forms the plate's two
            // half axes.
            Vector3 across = Vector3.Cross(Vector3.up, direction);
            // Grow the plate until it covers every root body's start, with room for its joint.
            for (int i = 0; i < rig.BodyCount; i++)
            {
                // Only bodies with no previous body start a chain, so only their start points need
                // covering.
                if (rig.previous[i] >= 0) continue;
                Vector3 p = world(rig.Start(i)) - foot;
                // Each start is covered with three joint radii to spare. For example, a start 1.2
                // across from the foot with joint radius 0.1 needs a half width of at least 1.5.
                float attach = FallRig.Length(rig.jointRadius[i]).ToFloat() * scale;
                w = Mathf.Max(w, Mathf.Abs(Vector3.Dot(p, across)) + 3f * attach);
                h = Mathf.Max(h, Mathf.Abs(Vector3.Dot(p, direction)) + 3f * attach);
            }
            // halfLength takes min(h, w), so it always lies between 0.75 w and w, even after root
            // starts pushed h higher.
            plateSpec = new PlateSpec
            {
                look = look, halfWidth = w, halfLength = Mathf.Min(h, w), thickness = thick,
                across = across, stemRadius = stemRadius, seed = FallenMesh.Mix(seed, 11u),
                x = x, rockiness = site.rockiness, wetness = site.wetness, detail = detail,
            };
            // Lean with the ground when fitting, capped at MaxPlateTilt.
            Quaternion tilt = Fit ? GroundTilt(foot + seat, direction, across, w, Mathf.Min(h, w)) : Quaternion.identity;
            // Kept in degrees for inspection; it is 0 when fitting is off.
            PlateTilt = Quaternion.Angle(Quaternion.identity, tilt);
            // Carry the lean into the disc's own frame: its mesh is local to its object,
            // which the object's rotation carries, so a lean given in world space is turned
            // twice by the time it is drawn.
            plateSpec.across = Quaternion.Inverse(tilt) * across;
            // The plate follows the first main stem body. Its centre sits half a thickness below
            // the foot along the tilted up, so its top lies at the foot.
            plate = Add("plate", rig.mainStem[0], foot - tilt * Vector3.up * (0.5f * plateSpec.thickness), tilt, true, PlateCull);
            alongFall = direction;
            pitCentre = foot;
            // With fitting, -seat cancels the seat that Add adds, so the pit object starts at the
            // world origin, unshifted, while its mesh is built around pitCentre.
            pit = Add("pit", -1, Fit ? -seat : Vector3.zero, Quaternion.identity, false, PlateCull);
            // It stays hidden until a pose turns the plate far enough.
            pit.go.SetActive(false);
        }

        /// <summary>The tilt that lays the plate's underside along the ground, measured at
        /// four points 0.8 of the way from its centre to each edge, capped at
        /// <see cref="MaxPlateTilt"/>.</summary>
        private Quaternion GroundTilt(Vector3 top, Vector3 along, Vector3 across,
            float hw, float hl)
        {
            // Ground height under a point, from NearGround's drawn, exact or pit fallback.
            float Y(Vector3 p) => NearGround(p.x, p.z);
            float a = 0.8f * hw, b = 0.8f * hl;
            // A plate this small gives no usable slope, and dividing by it would blow up.
            if (a < 0.001f || b < 0.001f) return Quaternion.identity;
            // Central differences give the slope across and along. For example, ground 0.1 higher
            // at +a than at -a, with a = 0.5, gives des = 0.1.
            float des = (Y(top + across * a) - Y(top - across * a)) / (2f * a);
            float dal = (Y(top + along * b) - Y(top - along * b)) / (2f * b);
            // A NaN height anywhere would spread into the rotation, so the plate stays level
            // instead.
            if (float.IsNaN(des) || float.IsNaN(dal)) return Quaternion.identity;
            // For ground height y = des·s + dal·t, this is the surface normal: up with the slope
            // components removed.
            Vector3 normal = (Vector3.up - across * des - along * dal).normalized;
            Quaternion raw = Quaternion.FromToRotation(Vector3.up, normal);
            float angle = Quaternion.Angle(Quaternion.identity, raw);
            // A steeper lean is scaled back along the same axis. For example, a raw 50 degrees is
            // slerped by 40/50 = 0.8, giving 40 degrees.
            return angle <= MaxPlateTilt
                ? raw
                : Quaternion.Slerp(Quaternion.identity, raw, MaxPlateTilt / angle);
        }

        /// <summary>The share of sample points on the plate's top, its centre and three
        /// rings of eight, that lie below the ground.</summary>
        private float Buried()
        {
            // The points depend only on plateSpec, so they are made once; later calls only
            // transform them.
            if (holeTop == null)
            {
                PlateSpec s = plateSpec;
                // across is already in the plate's frame; it is flattened and normalised, falling
                // back to x when nearly vertical.
                Vector3 a = new Vector3(s.across.x, 0f, s.across.z);
                a = a.sqrMagnitude > 1e-6f ? a.normalized : Vector3.right;
                Vector3 b = Vector3.Cross(a, Vector3.up);
                // The centre of the top face, half a thickness above the plate's origin, is the
                // first of 25 points.
                var pts = new List<Vector3> { Vector3.up * (0.5f * s.thickness) };
                foreach (float w in new[] { 0.3f, 0.55f, 0.8f })
                    for (int i = 0; i < 8; i++)
                    {
                        // Each ring's start angle shifts by half its scale in eighths of a turn,
                        // so the three rings do not line up.
                        float ang = 6.2831855f * (i + 0.5f * w) / 8f;
                        pts.Add((a * (Mathf.Cos(ang) * s.halfWidth) + b * (Mathf.Sin(ang) * s.halfLength)) * w
                                + Vector3.up * (0.5f * s.thickness));
                    }
                // There are 1 + 3 × 8 = 25 points, so each buried point adds 0.04 to the share.
                // For example, 5 buried gives 0.2, which still lets the pit open.
                holeTop = pts.ToArray();
            }
            // It uses the plate's current transform, so Pose must have placed the plate before
            // this is read.
            Transform t = plate.go.transform;
            int under = 0;
            foreach (Vector3 p in holeTop)
            { Vector3 w = t.TransformPoint(p); if (w.y < NearGround(w.x, w.z) - BuriedBy) under++; }
            // A point counts only when more than BuriedBy under the ground, so ground noise at the
            // surface does not count it.
            return (float)under / holeTop.Length;
        }

        private void MakeSnap(FallRig rig, int body, Matrix4x4 standing, Vector3 foot,
            Vector3 direction, float scale, Vector3[] barkSamples, Func<FV3, Vector3> world, float x,
            bool stumpEnd = true, float along = -1f)
        {
            // World positions of the body's two ends, through the same object-to-world map as the
            // plate.
            Vector3 a = world(rig.Start(body)), b = world(rig.End(body));
            // A negative along cuts at the body's start joint; otherwise it cuts the given
            // fraction of the way to its end.
            Vector3 cut = along < 0f ? a : Vector3.Lerp(a, b, along);
            Vector3 axis = (b - a).normalized;
            // The fall's opposite, with the part along the trunk axis removed, marks the side the
            // fracture is pulled from.
            Vector3 tension = -direction - axis * Vector3.Dot(-direction, axis);
            tension = tension.sqrMagnitude > 1e-6f ? tension.normalized : Vector3.Cross(axis, Vector3.forward).normalized;
            // The part's local up runs along the trunk and its forward runs at right angles to
            // both tension and axis, so the fracture meshes face the cut.
            Quaternion attitude = Quaternion.LookRotation(Vector3.Cross(tension, axis), axis);
            // A cut at a joint takes the joint's radius, one partway along a body the body's own.
            breakRadius = FallRig.Length(along < 0f ? rig.jointRadius[body] : rig.radius[body])
                                 .ToFloat() * scale;
            // Uses the unscaled break radius; Build scales both radius and rim by Section later.
            breakRim = Rim(barkSamples, standing, foot, cut, axis, tension, breakRadius);
            // Adding the body index to the seed gives each snap body its own fracture pattern.
            // breakX starts at 0 and the sleeve is at least 0.12.
            breakSpec = new BreakSpec
            {
                look = look, radius = breakRadius, seed = FallenMesh.Mix(seed, (uint)(101 + body)),
                breakX = 0f, x = x,
                sleeve = Mathf.Max(0.12f, 0.6f * breakRadius), detail = detail,
            };
            // The stump's end stays where it was cut; the butt end follows its body.
            if (stumpEnd)
                stump = Add("stump end", -1, cut, attitude, true, EndCull);
            // The butt end is bound to the snapped body, so Pose carries it along with the fallen
            // piece.
            butt = Add("butt end", body, cut, attitude, true, EndCull);
        }

        /// <summary>The outline of the standing tree's bark at the cut, as 48 radii, from the
        /// bark samples near the cut's plane sorted into 16 sectors. Returns null when fewer
        /// than half the sectors hold a sample, which keeps the round rim.</summary>
        private static float[] Rim(Vector3[] samples, Matrix4x4 standing, Vector3 foot,
            Vector3 at, Vector3 axis, Vector3 tension, float radius)
        {
            // With no samples or no radius, the rim stays round.
            if (samples == null || samples.Length == 0 || radius <= 0f) return null;
            Vector3 across = Vector3.Cross(axis, tension);
            var bounds = new float[16];
            int hit = 0;
            foreach (Vector3 local in samples)
            {
                // Bark samples are in the tree's own space; this gives their offset from the cut
                // in world space.
                Vector3 e = foot + standing.MultiplyVector(local) - at;
                // Only samples within 0.4 radius of the cut plane (at least 0.08) are kept, so
                // bark far up or down the trunk does not shape the outline.
                if (Mathf.Abs(Vector3.Dot(e, axis)) > Mathf.Max(0.08f, 0.4f * radius)) continue;
                float a = Vector3.Dot(e, tension), s = Vector3.Dot(e, across);
                float r = Mathf.Sqrt(a * a + s * s);
                // Points closer than 0.4 or farther than 1.6 radius are dropped as not lying on
                // the bark around this cut.
                if (r > 1.6f * radius || r < 0.4f * radius) continue;
                // Atan2 is wrapped into 0 to 2π and split into 16 sectors; the final % 16 keeps an
                // angle of exactly 2π in sector 0.
                int sector = (int)(Mathf.Repeat(Mathf.Atan2(s, a), 6.2831855f) / 6.2831855f * 16f) % 16;
                // A sector is counted the first time it gets a sample; after that it only keeps
                // its widest radius.
                if (bounds[sector] == 0f) hit++;
                bounds[sector] = Mathf.Max(bounds[sector], r);
            }
            // Fewer than 8 filled sectors is too patchy an outline to trust.
            if (hit < 8) return null;
            // Each pass fills an empty sector from its filled neighbours, taking their average or
            // the single one. Reading from the old array makes a gap widen by one sector per side
            // each pass, and 16 passes are enough to close any gap.
            for (int pass = 0; pass < 16 && Array.IndexOf(bounds, 0f) >= 0; pass++)
            {
                var next = (float[])bounds.Clone();
                for (int i = 0; i < 16; i++)
                    if (bounds[i] <= 0f)
                    {
                        // The indices wrap, so sectors 15 and 0 are neighbours.
                        float prev = bounds[(i + 16 - 1) % 16], forward = bounds[(i + 1) % 16];
                        if (prev > 0f || forward > 0f)
                            next[i] = prev > 0f && forward > 0f ? 0.5f * (prev + forward) : Mathf.Max(prev, forward);
                    }
                bounds = next;
            }
            var rim = new float[48];
            for (int i = 0; i < 48; i++)
            {
                // The half-sector offset puts each sector's value at its centre. For example, i =
                // 0 gives phase -0.5, blending sectors 15 and 0 at f = 0.5 into their average.
                float phase = i / 48f * 16f - 0.5f;
                int j = Mathf.FloorToInt(phase);
                float f = phase - j;
                float a = bounds[((j % 16) + 16) % 16], b = bounds[(((j + 1) % 16) + 16) % 16];
                // Smoothstep blending avoids kinks between sectors, and the 1.015 factor sets the
                // rim just outside the sampled bark.
                rim[i] = 1.015f * Mathf.Lerp(a, b, f * f * (3f - 2f * f));
            }
            return rim;
        }

        /// <summary>
        /// Every part is made the same way: an object under the root with a fresh mesh, the shared
        /// material and a single-level LOD group. A body of -1 means Pose never moves it.
        /// </summary>
        private Part Add(string name, int body, Vector3 restPosition, Quaternion restRotation, bool shadows, float cull)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = null;
            var mesh = new Mesh { name = name + " " + plantId };
            // 32-bit indices let a part's mesh exceed 65,535 vertices.
            mesh.indexFormat = IndexFormat.UInt32;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = true;
            // Probes are off, so lighting comes from the material and scene lights.
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            var lod = go.AddComponent<LODGroup>();
            // With only one level, the renderer is culled once its screen height drops below cull,
            // for example 0.008 for the cut ends.
            lod.SetLODs(new[] { new LOD(cull, new Renderer[] { r }) });
            // The rest position is stored without the seat, and the seat is added to every
            // placement, here and in Pose.
            go.transform.SetPositionAndRotation(restPosition + seat, restRotation);
            var part = new Part { go = go, renderer = r, mesh = mesh, lod = lod, body = body,
                                 restPosition = restPosition, restRotation = restRotation };
            parts.Add(part);
            return part;
        }

        /// <summary>
        /// Records what Pose needs to move a part (its body and its rest place) and what Build and
        /// Destroy need to reach (its mesh, renderer and LOD group).
        /// </summary>
        private sealed class Part
        {
            public GameObject go;
            public MeshRenderer renderer;
            public Mesh mesh;
            public LODGroup lod;
            public int body = -1;
            public Vector3 restPosition;
            public Quaternion restRotation = Quaternion.identity;
        }

        /// <summary>Follows the solved spine: each part placed against a body takes that
        /// body's rotation and position from the packed pose, rotation then position per
        /// body. Records in <see cref="PlateTurn"/>, <see cref="PlateRise"/> and
        /// <see cref="PlateBuried"/> how the plate sits, and opens the pit once the plate
        /// has turned past <see cref="PitShowsAt"/> and, when fitting, is not buried past
        /// <see cref="PitBuriedShare"/>.</summary>
        public void Pose(Vector4[] pose)
        {
            // A null pose leaves every part where it was and skips the pit check.
            if (pose == null) return;
            foreach (Part part in parts)
            {
                // Parts with no body, or whose body's pair of entries lies past the pose's end,
                // keep their last placement.
                if (part.body < 0 || 2 * part.body + 1 >= pose.Length) continue;
                var (q, p) = Body(pose, part.body);
                // The rest position is rotated by the body's turn and then shifted by its
                // position, so parts turn about the body's rest origin.
                part.go.transform.SetPositionAndRotation(q * part.restPosition + p + seat,
                                                         q * part.restRotation);
            }
            if (plate == null || 2 * plate.body + 1 >= pose.Length) return;
            // Uses the plate's own body, the first main stem, as placed in the loop above.
            var (turned, shifted) = Body(pose, plate.body);
            PlateTurn = Quaternion.Angle(Quaternion.identity, turned);
            // Only the vertical change is kept. For example, a plate at rest height -0.1 posed to
            // 0.3 gives a rise of 0.4.
            PlateRise = (turned * plate.restPosition + shifted).y - plate.restPosition.y;
            PlateBuried = Buried();
            // When fitting is off, the buried share is still recorded but does not gate the pit.
            ShowPit(PlateTurn > PitShowsAt && (!Fit || PlateBuried <= PitBuriedShare));
        }

        /// <summary>
        /// The pose packs two vectors per body: the rotation at 2·body and the position at 2·body +
        /// 1.
        /// </summary>
        private static (Quaternion, Vector3) Body(Vector4[] pose, int body)
        {
            // Normalised so a slightly off quaternion from the pose does not scale the parts.
            Vector4 q = pose[2 * body];
            return (new Quaternion(q.x, q.y, q.z, q.w).normalized, pose[2 * body + 1]);
        }

        /// <summary>Triangles in the last built meshes.</summary>
        public int Triangles { get; private set; }

        /// <summary>
        /// The plate body's rotation in the last pose, in degrees; it is compared with PitShowsAt.
        /// </summary>
        public float PlateTurn { get; private set; }
        /// <summary>How far the pose has lifted the plate from where it was placed.</summary>
        public float PlateRise { get; private set; }

        /// <summary>The share of the plate's sampled top that lies below the ground, as of
        /// the last pose.</summary>
        public float PlateBuried { get; private set; }

        /// <summary>The lean this disc was given, in degrees.</summary>
        public float PlateTilt { get; private set; }

        /// <summary>The shape the plate was built from.</summary>
        public PlateSpec Plate => plateSpec;

        /// <summary>Whether a stump end was made.</summary>
        public bool Snapped => stump != null;
        public bool HasPlate => plate != null;
        public bool HasButtEnd => butt != null;

        /// <summary>The pit opens only where the plate turns, and never at all below
        /// <see cref="PitShowsAt"/>. The answer is what the last pose did — false until
        /// something has posed it.</summary>
        public bool PitShown => pitShown;
        private bool pitShown;

        /// <summary>
        /// The object all parts hang under, for callers that place or parent the whole set.
        /// </summary>
        public Transform Root => root.transform;

        /// <summary>Closes the shown pit as <paramref name="share"/> goes from 0 to 1: tints
        /// it with that share's decay and shrinks it towards the plate's centre.</summary>
        public void ClosePit(float share)
        {
            // Nothing happens for a tree without a pit, or while the pit is hidden.
            if (pit == null || !pitShown) return;
            share = Mathf.Clamp01(share);
            // The pit gets its own block, made on first use, so its decay can differ from the
            // shared block.
            pitBlock ??= new MaterialPropertyBlock();
            FallenMaterials.SetDecay(pitBlock, share, 0f, Shader.GetGlobalFloat(VegClockId),
                                     FallenMesh.Rand(seed, 77u));
            pitBlock.SetVector(GroundId, ground);
            pit.renderer.SetPropertyBlock(pitBlock);
            // The size falls with the square of share. For example, share 0.5 leaves 0.75 of full
            // size, and share 1 leaves the 0.001 minimum rather than a zero scale.
            float w = 1f - share * share;
            // pitCentre is a world point, expressed here in the root's space for the local scale
            // and position below.
            Vector3 local = pit.go.transform.parent.InverseTransformPoint(pitCentre);
            pit.go.transform.localScale = Vector3.one * Mathf.Max(w, 0.001f);
            // Offsetting by local·(1 − w) keeps the pit centre fixed while scaling, since w·local
            // + (1 − w)·local = local.
            pit.go.transform.localPosition = local * (1f - w);
        }

        private MaterialPropertyBlock pitBlock;

        /// <summary>
        /// The flag keeps the wanted state, so Visible can restore the pit correctly after being
        /// hidden.
        /// </summary>
        private void ShowPit(bool on)
        {
            pitShown = on;
            // The pit object shows only when wanted and the whole set is visible.
            if (pit != null) pit.go.SetActive(on && visible);
        }

        /// <summary>Sets the decay to <paramref name="x"/>, with <paramref name="perSecond"/>
        /// its rate, rebuilding the meshes only when the decay class changes, so it is
        /// cheap to call every frame.</summary>
        public void Decay(float x, float perSecond)
        {
            // Values outside 0 to 1 are clamped, so the class and Section both see a valid share.
            x = Mathf.Clamp01(x);
            int c = ClassOf(x);
            // Only a class change rebuilds the meshes. Within a class, only the shader values
            // below change.
            if (c != builtClass) Build(x, c);
            FallenMaterials.SetDecay(block, x, perSecond, Shader.GetGlobalFloat(VegClockId),
                                     FallenMesh.Rand(seed, 77u));
            block.SetVector(GroundId, ground);
            // One block serves all parts, including the pit, so this resets whatever ClosePit set
            // on it.
            foreach (Part part in parts) part.renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// ClassStartsBp holds each class's start in basis points, with x scaled by 10000 to match.
        /// Entry 0 is skipped, so the class is 1 until the second start is reached, and reaching
        /// entry i makes it i + 1.
        /// </summary>
        public static int ClassOf(float x)
        {
            int cls = 1;
            for (int i = 1; i < FallenTrees.ClassStartsBp.Length; i++)
                if (x * 10000f >= FallenTrees.ClassStartsBp[i]) cls = i + 1;
            return cls;
        }

        /// <summary>The share of a part's size left at decay <paramref name="x"/>: whole
        /// until class 4 begins, easing down until class 5 begins, then shrinking to nothing
        /// at full decay.</summary>
        public static float Section(float x)
        {
            // Entries 3 and 4 are the starts of classes 4 and 5, following ClassOf's numbering.
            float good = FallenTrees.ClassStartsBp[3] / 10000f;
            float gone = FallenTrees.ClassStartsBp[4] / 10000f;
            // t runs from 0 at class 5's start to 1 at full decay.
            float t = Mathf.Clamp01((x - gone) / (1f - gone));
            // The inner value falls from 1 to 0.85 through class 4, then towards 0. The square
            // root turns it into a size, so 0.85 gives about 0.92 and full decay gives 0.
            return Mathf.Sqrt(x < good ? 1f : x < gone ? Mathf.Lerp(1f, 0.85f, (x - good) / (gone - good)) : 0.85f * (1f - t * t));
        }

        /// <summary>How long the last mesh rebuild took.</summary>
        public double BuildMilliseconds { get; private set; }

        /// <summary>
        /// Rebuilds each part's mesh for decay x with one reusable FallenMesh, clearing it between
        /// parts, and times the whole rebuild.
        /// </summary>
        private void Build(float x, int decayClass)
        {
            var clock = Stopwatch.StartNew();
            // Set first, so Decay does not rebuild again within the same class.
            builtClass = decayClass;
            var mesh = new FallenMesh();
            // Reset here because Set adds each part's triangles.
            Triangles = 0;
            float section = Section(x);
            if (plate != null)
            {
                plateSpec.x = x;
                mesh.Clear();
                // The plate mesh is built in its own local frame and then scaled as a whole by
                // Section, with 0.05 the smallest size.
                RootPlate.Build(mesh, in plateSpec, Matrix4x4.identity);
                Set(plate, mesh);
                plate.go.transform.localScale = Vector3.one * Mathf.Max(0.05f, section);
                PlateSpec specCopy = plateSpec;
                mesh.Clear();
                // The pit takes its shape from the plate spec and samples the ground with
                // NearGround around pitCentre along the fall.
                RootPlate.Pit(mesh, in specCopy, pitCentre, alongFall, NearGround);
                Set(pit, mesh);
            }
            if (butt != null)
            {
                breakSpec.x = x;
                breakSpec.radius = breakRadius * section;
                breakSpec.rimRadius = breakRim == null ? null
                    : Array.ConvertAll(breakRim, r => r * section);
                // One fracture field for both pieces, each building its own side of it.
                BreakEnd.Fracture fracture = BreakEnd.Field(in breakSpec);
                // The stump side is built only when a stump end was made; the butt side is always
                // built for a cut trunk.
                if (stump != null)
                {
                    mesh.Clear();
                    BreakEnd.Build(mesh, in breakSpec, fracture, BreakSide.Below, Matrix4x4.identity);
                    Set(stump, mesh);
                }
                // Above is the fallen piece's side of the shared fracture.
                mesh.Clear();
                BreakEnd.Build(mesh, in breakSpec, fracture, BreakSide.Above, Matrix4x4.identity);
                Set(butt, mesh);
            }
            BuildMilliseconds = clock.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Copies a built mesh into a part's own mesh and refreshes what depends on its size.
        /// </summary>
        private void Set(Part part, FallenMesh mesh)
        {
            // Cleared first, so the old vertices and indices do not mix with the new ones.
            part.mesh.Clear();
            mesh.ToMesh(part.mesh.name, part.mesh);
            // The LOD group's bounds set its screen height, so they must follow the new mesh's
            // size.
            part.lod.RecalculateBounds();
            Triangles += mesh.TriangleCount;
        }

        /// <summary>
        /// x and z are world coordinates; both ground lookups take z negated, matching the flip
        /// used in the ground vector.
        /// </summary>
        private float NearGround(float x, float z)
        {
            // The drawn surface when there is one, else the exact ground, else the pit's height.
            var draw = DrawnGround.Surface;
            // SampleNear gives a nullable height; only a value it actually returns is used.
            if (draw != null && draw.SampleNear(x, -z) is float d) return d;
            // With no ground lookup at all, the pit centre's height, the foot's, is used as flat
            // ground.
            return exactGround == null ? pitCentre.y : exactGround(x, -z);
        }

        /// <summary>
        /// Showing or hiding all parts at once; the pit is also held back until a pose has opened
        /// it.
        /// </summary>
        public bool Visible
        {
            get => visible;
            set
            {
                if (visible == value) return;
                visible = value;
                // A pit that no pose has opened stays hidden even when the set is shown.
                foreach (Part part in parts) part.go.SetActive(value && (part != pit || pitShown));
            }
        }

        /// <summary>Destroys every part's mesh and the object holding the parts.</summary>
        public void Destroy()
        {
            // Meshes made with new Mesh are not freed with their objects, so each is destroyed on
            // its own before the root.
            foreach (Part part in parts) if (part.mesh != null) Gone(part.mesh);
            parts.Clear();
            // Destroying the root also removes every part object under it.
            if (root != null) Gone(root);
        }

        /// <summary>Destroys at once outside play mode, where no frame may follow to finish
        /// a deferred destroy.</summary>
        private static void Gone(Object o)
        { if (Application.isPlaying) Object.Destroy(o); else Object.DestroyImmediate(o); }
    }
}
