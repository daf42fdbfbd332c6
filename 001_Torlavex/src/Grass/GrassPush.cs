/*
 * Keeps a square, wrapping GPU map of grass lean and push strength centred a little ahead of the
 * camera, and steps it at most once a frame with a compute dispatch. The first Step call of each
 * frame runs Prepare. Prepare snaps the map's origin to whole tiles and picks up to MostBodies
 * ambient bodies inside the map, nearest to the eye first. Every Step call then passes the cull
 * shader the map's area, size and wrap slot. Only that first call, and only while a body has been
 * seen within QuietSeconds, packs the bodies as capsules and dispatches the step kernel along with
 * the origin of the previous step. StepTexel is a CPU form of one texel's step using the same
 * constants.
 */
using System;
using System.Collections.Generic;
using Torlavex.Live;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Grass
{
    // Keeps grass clear of the things moving through it. Each body near the camera leans the
    // blades it passes over, and they straighten again at a settled pace. The lean is kept per
    // texel in a GPU map that follows the camera and wraps around, and the cull pass reads it.
    public sealed class GrassPush : IDisposable
    {
        // At most this many bodies push grass, the nearest to the eye.
        public const int MostBodies = 32;
        // The square map's side, in texels. -grassPushSize overrides it.
        public static readonly int Size = SizeArgument() ?? 512;
        // The body height a contact is measured against.
        public const float ClumpHeight = 0.6f;
        // A blade's middle height, where contact with a body is measured.
        public const float MidHeight = 0.3f;
        // The furthest a texel's blade is leaned over.
        public const float MostLean = 2.5f;
        // How fast a lean recovers once nothing holds it down.
        public const float Recovery = 2.5f;
        // How fast a texel's push strength fades, per second.
        public const float StrengthFade = 0.3f;
        // The most push strength a texel holds.
        public const float MostStrength = 2f;
        // The texel's size in metres and the tile the dispatch walks.
        public const float TexelSize = 0.25f;
        /// <summary>
        /// Size must be a whole number of tiles, because the step dispatch runs Size / Tile groups
        /// on each axis and WindowOrigin keeps the origin on a multiple of Tile.
        /// </summary>
        public const int Tile = 8;
        // How far ahead of the camera the map's centre sits, as a share of the map's width.
        public const float Lead = 0.25f;
        // Added to each body's radius.
        public const float Margin = 0.4f;
        /// <summary>
        /// When false, Prepare chooses no bodies and InUse stays false.
        /// </summary>
        public static bool Enabled = LaunchArguments.Value("-grassPush") != "off";
        /// <summary>
        /// Sent to the cull shader beside Size, and the constructor refuses a map smaller than
        /// this.
        /// </summary>
        public const int FadeTexels = 16;
        // How long the push stays in use after the last body was seen.
        public const float QuietSeconds = 12;
        /// <summary>
        /// When false, Step still sets the map's arguments but never dispatches the step kernel.
        /// </summary>
        public static bool Stepping = true;
        /// <summary>
        /// When false, the global _GrassPushOn flag is 0 even while the push is active.
        /// </summary>
        public static bool Bend = true;
        // Bodies circling ahead of the camera, for testing: -grassPushTest.
        public static readonly int TestBodies = Mathf.Clamp(int.TryParse(LaunchArguments.Value("-grassPushTest"), out var count) ? count : 0, 0, MostBodies);
        /// <summary>
        /// One 4-byte element per grass instance, bound to both the blade material and the cull
        /// kernel by Bind.
        /// </summary>
        public readonly GraphicsBuffer Instances;
        /// <summary>
        /// How many leading entries of chosen are current, as set by Prepare.
        /// </summary>
        public int Bodies { get; private set; }
        // True while a body has been near recently.
        public bool InUse { get; private set; }
        /// <summary>
        /// The map's lower corner in whole texels (metres divided by TexelSize), always a multiple
        /// of Tile.
        /// </summary>
        public Vector2Int Origin { get; private set; }
        /// <summary>
        /// Two vectors per body, middle then axis, as Capsule packs them; only the first Bodies
        /// pairs are rewritten on each step.
        /// </summary>
        readonly Vector4[] bodyVectors = new Vector4[MostBodies * 2];
        readonly AmbientBody[] chosen = new AmbientBody[MostBodies];
        /// <summary>
        /// Squared ground distances to the eye, kept in the same order as chosen.
        /// </summary>
        readonly float[] chosenDistance = new float[MostBodies];
        /// <summary>
        /// Reused every frame for the collected bodies and any test bodies.
        /// </summary>
        readonly List<AmbientBody> reported = new List<AmbientBody>();
        /// <summary>
        /// The frame whose first Step call ran Prepare; later calls in that frame only set
        /// arguments.
        /// </summary>
        int stepFrame = -1;
        /// <summary>
        /// NaN until the first dispatch, so that dispatch steps with a time of zero.
        /// </summary>
        double lastStep = double.NaN;
        /// <summary>
        /// state holds 8 bytes per texel over Size by Size texels, and tiles holds one 4-byte value
        /// per Tile by Tile block.
        /// </summary>
        readonly GraphicsBuffer state, tiles;
        /// <summary>
        /// The origin at the last dispatch, sent to the step kernel with its wrap slot; hasPrevious
        /// is false before the first dispatch.
        /// </summary>
        Vector2Int previous;
        bool hasPrevious;
        /// <summary>
        /// Starts at negative infinity so InUse stays false until a body is seen.
        /// </summary>
        double lastBody = double.NegativeInfinity;
        static readonly int MapId = Shader.PropertyToID("_GrassPushMap");
        static readonly int StateId = Shader.PropertyToID("_GrassPushState");
        static readonly int TilesId = Shader.PropertyToID("_GrassPushTiles");
        static readonly int AreaId = Shader.PropertyToID("_GrassPushArea");
        static readonly int SizeId = Shader.PropertyToID("_GrassPushSize");
        static readonly int PreviousId = Shader.PropertyToID("_GrassPushPrevious");
        static readonly int StepId = Shader.PropertyToID("_GrassPushStep");
        static readonly int ShapeId = Shader.PropertyToID("_GrassPushShape");
        static readonly int BodiesId = Shader.PropertyToID("_GrassPushBodies");
        static readonly int InstancePushId = Shader.PropertyToID("_InstancePush");
        static readonly int OnId = Shader.PropertyToID("_GrassPushOn");

        public GrassPush(int instanceCapacity)
        {
            // Throws for a -grassPushSize that doesn't split into whole tiles or is below
            // FadeTexels, for example 500, since 500 % 8 = 4.
            if (Size % Tile != 0 || Size < FadeTexels) throw new ArgumentException($"-grassPushSize must be a multiple of {Tile}, at least {FadeTexels} (it is {Size}).");
            Instances = GpuAllocation.Check(new GraphicsBuffer(GraphicsBuffer.Target.Structured, instanceCapacity, 4) { name = "Grass instance push" }, "Grass instance push");
            state = GpuAllocation.Check(new GraphicsBuffer(GraphicsBuffer.Target.Structured, Size * Size, 8) { name = "Grass push map" }, "Grass push map");
            tiles = GpuAllocation.Check(new GraphicsBuffer(GraphicsBuffer.Target.Structured, Size / Tile * (Size / Tile), 4) { name = "Grass push tiles" }, "Grass push tiles");
            // Zeroes both maps: two uints fill each 8-byte texel, and one uint fills each tile
            // entry.
            state.SetData(new uint[Size * Size * 2]);
            tiles.SetData(new uint[Size / Tile * (Size / Tile)]);
        }

        /// <summary>
        /// Must run before the cull pass uses these buffers; the step kernel's own buffers are set
        /// on each dispatch in Step instead.
        /// </summary>
        public void Bind(Material blades, ComputeShader cull, int cullKernel)
        {
            blades.SetBuffer(InstancePushId, Instances);
            cull.SetBuffer(cullKernel, InstancePushId, Instances);
            cull.SetBuffer(cullKernel, MapId, state);
        }

        // Sets the map's arguments for the cull pass, and once a frame steps the map.
        public void Step(CommandBuffer commands, ComputeShader cull, int stepKernel, Camera camera)
        {
            // Step may be called more than once a frame, but only the first call per
            // Time.frameCount prepares and may dispatch, so the map advances at most once a frame.
            var handoff = stepFrame != Time.frameCount;
            if (handoff) { stepFrame = Time.frameCount; Prepare(camera); }
            var active = InUse && Enabled;
            // The w component is 1 only when the push is both in use and enabled.
            commands.SetComputeVectorParam(cull, AreaId, new Vector4(Origin.x, Origin.y, TexelSize, active ? 1 : 0));
            commands.SetGlobalFloat(OnId, active && Bend ? 1 : 0);
            // With Size 512, an origin x of -216 texels wraps to slot 296.
            var slot = FirstSlot(Origin);
            commands.SetComputeVectorParam(cull, SizeId, new Vector4(Size, FadeTexels, slot.x, slot.y));
            // The arguments above are set on every call, but a dispatch needs the first call of
            // the frame, a recent body and Stepping.
            if (!handoff || !InUse || !Stepping) return;
            var now = Time.timeAsDouble;
            // dt is the time since the last dispatch, not since the last frame, and the first
            // dispatch uses 0.
            var step = double.IsNaN(lastStep) ? 0 : (float)(now - lastStep);
            lastStep = now;
            for (var i = 0; i < Bodies; i++) Capsule(chosen[i], out bodyVectors[i * 2], out bodyVectors[i * 2 + 1]);
            var previousSlot = FirstSlot(previous);
            // Before any dispatch, the previous slot is sent as (-1, -1).
            commands.SetComputeVectorParam(cull, PreviousId, hasPrevious ? new Vector4(previous.x, previous.y, previousSlot.x, previousSlot.y) : new Vector4(0, 0, -1, -1));
            commands.SetComputeVectorParam(cull, StepId, new Vector4(step, Recovery, StrengthFade, MostStrength));
            commands.SetComputeVectorParam(cull, ShapeId, new Vector4(ClumpHeight, MidHeight, MostLean, Bodies));
            commands.SetComputeVectorArrayParam(cull, BodiesId, bodyVectors);
            commands.SetComputeBufferParam(cull, stepKernel, StateId, state);
            commands.SetComputeBufferParam(cull, stepKernel, TilesId, tiles);
            // One group per Tile by Tile block, which is 64 by 64 groups at the default size of
            // 512.
            commands.DispatchCompute(cull, stepKernel, Size / Tile, Size / Tile, 1);
            // Recorded only after a dispatch, so frames without one leave the previous origin
            // unchanged.
            previous = Origin;
            hasPrevious = true;
        }

        /// <summary>
        /// The camera's forward is flattened onto xz without normalizing, so the lead shrinks as
        /// the view tilts down; a level camera puts the centre 0.25 × 512 × 0.25 = 32 m ahead at
        /// the defaults.
        /// </summary>
        void Prepare(Camera camera)
        {
            var now = Time.timeAsDouble;
            var position = camera.transform.position;
            var from = new Vector2(position.x, position.z);
            var forward = camera.transform.forward;
            var ahead = new Vector2(forward.x, forward.z);
            Origin = WindowOrigin(from + ahead * (TexelSize * Size * Lead));
            // Origin has to be set first, because Choose keeps only bodies inside the new window.
            Bodies = Enabled ? Choose(from, ahead, now) : 0;
            if (Bodies > 0) lastBody = now;
            // InUse lasts QuietSeconds past the last frame that found a body, so stepping
            // continues after the bodies leave.
            InUse = Enabled && now - lastBody < QuietSeconds;
        }

        /// <summary>
        /// Floors the centre to a texel, steps back half the map, then floors to a multiple of
        /// Tile. For x = 10.3: 10.3 / 0.25 gives 41, 41 - 256 = -215, which floors to -216, so the
        /// map spans -54 m to 74 m on that axis.
        /// </summary>
        public static Vector2Int WindowOrigin(Vector2 center)
        {
            int Snap(float c) => Mathf.FloorToInt((Mathf.FloorToInt(c / TexelSize) - Size / 2) / (float)Tile) * Tile;
            return new Vector2Int(Snap(center.x), Snap(center.y));
        }

        // The slot in the wrapped map that holds the origin's texel.
        public static Vector2Int FirstSlot(Vector2Int origin) => new((origin.x % Size + Size) % Size, (origin.y % Size + Size) % Size);

        /// <summary>
        /// A half-open square test in metres: the lower edges lie inside the map and the upper
        /// edges do not.
        /// </summary>
        public static bool InWindow(Vector2 xz, Vector2Int origin)
        {
            var min = (Vector2)origin * TexelSize;
            var side = Size * TexelSize;
            return xz.x >= min.x && xz.y >= min.y && xz.x < min.x + side && xz.y < min.y + side;
        }

        // The bodies nearest to the eye inside the map, test bodies included.
        int Choose(Vector2 eye, Vector2 ahead, double now)
        {
            AmbientSpace.Collect(reported, false);
            if (TestBodies > 0) AddTestBodies(eye, ahead, now);
            return Nearest(reported, eye, Origin, chosen, chosenDistance);
        }

        // The nearest bodies to the eye, at most chosen.Length of them, into the array, sorted by
        // distance.
        public static int Nearest(List<AmbientBody> bodies, Vector2 eye, Vector2Int origin, AmbientBody[] chosen, float[] distances)
        {
            var found = 0;
            foreach (var body in bodies)
            {
                // A body's second coordinate is negated to give world z, and Capsule and the test
                // bodies use the same flip.
                var position = new Vector2(body.position.x, -body.position.y);
                if (!InWindow(position, origin)) continue;
                // The squared distance is enough for ordering.
                var distance = (position - eye).sqrMagnitude;
                // Once the array is full, a body no nearer than the current last one is dropped,
                // so ties keep the earlier body.
                if (found == chosen.Length && distance >= distances[found - 1]) continue;
                // While there is room, the body takes the next free slot; when full, it overwrites
                // the farthest and is shifted up past every farther entry. For example, full
                // distances 1, 4, 9 with a new 2 become 1, 2, 4.
                var slot = found < chosen.Length ? found++ : found - 1;
                for (; slot > 0 && distances[slot - 1] > distance; slot--)
                {
                    chosen[slot] = chosen[slot - 1];
                    distances[slot] = distances[slot - 1];
                }
                chosen[slot] = body;
                distances[slot] = distance;
            }
            return found;
        }

        // Test bodies circling a point ahead of the camera, each on its own radius.
        void AddTestBodies(Vector2 camera, Vector2 ahead, double now)
        {
            // Falls back to +z when the camera looks almost straight down and its flattened
            // forward has almost no length.
            var centre = camera + (ahead.sqrMagnitude > 0.01f ? ahead.normalized : Vector2.up) * 10;
            for (var i = 0; i < TestBodies; i++)
            {
                // Radii are spread evenly from 3 to 12, and a single test body gets radius 3.
                var radius = 3 + 9f * i / Mathf.Max(1, TestBodies - 1);
                // An angular speed of 0.8 / radius moves every body 0.8 a second along its circle,
                // and the offset of 2.4 per body spreads their starting angles.
                var angle = (float)(now * 0.8 / radius) + i * 2.4f;
                var position = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                var path = new Vector2(-Mathf.Sin(angle), Mathf.Cos(angle));
                // Stored with y negated, matching the flip that Nearest and Capsule undo.
                reported.Add(new AmbientBody { position = new Vector2(position.x, -position.y), forward = new Vector2(path.x, -path.y), halfLength = 0.34f, radius = 0.2f });
            }
        }

        // A body as a capsule: its middle with the radius plus margin and the contact height, and
        // its direction with the half length.
        public static void Capsule(AmbientBody body, out Vector4 middle, out Vector4 axis)
        {
            // Undoes the body's y flip, and a heading of near-zero length falls back to +z.
            var path = new Vector2(body.forward.x, -body.forward.y);
            path = path.sqrMagnitude > 1e-8f ? path.normalized : Vector2.up;
            // z is the contact radius, which is the body radius plus Margin, and w is the
            // capsule's height, so contact is measured level with the blade's middle.
            middle = new Vector4(body.position.x, -body.position.y, body.radius + Margin, MidHeight);
            axis = new Vector4(path.x, path.y, body.halfLength, 0);
        }

        // One texel of the push map, stepped by dt: the lean recovers, and every body capsule that
        // reaches the blade's middle pushes it further over.
        public static void StepTexel(ref Vector2 lean, ref float strength, Vector2 xz, IReadOnlyList<Vector4> bodies, float dt)
        {
            // Strength falls linearly by 0.3 a second and never goes below zero.
            strength = Mathf.Max(strength - StrengthFade * dt, 0);
            // Held blades recover more slowly, because the rate is Recovery × (1 − strength) with
            // a floor of 10%; at strength 0.9 or more, the lean relaxes at 0.25 a second instead
            // of 2.5.
            lean *= Mathf.Exp(-Recovery * Mathf.Max(1 - strength, 0.1f) * dt);
            for (var i = 0; i + 1 < bodies.Count; i += 2)
            {
                var ml = bodies[i];
                var axis = bodies[i + 1];
                // Contact is tested from where the leaning blade's middle now sits, shifted by the
                // lean scaled by MidHeight / 2.
                var where = xz + lean * (MidHeight / 2);
                // Projects onto the body's axis and clamps to its half length, giving the nearest
                // point on the capsule's core segment.
                var along = Mathf.Clamp(Vector2.Dot(where - new Vector2(ml.x, ml.y), new Vector2(axis.x, axis.y)), -axis.z, axis.z);
                var nearest = new Vector3(ml.x + axis.x * along, ml.w, ml.y + axis.y * along) - new Vector3(where.x, MidHeight, where.y);
                var gap = nearest.magnitude;
                // A blade lying exactly on the axis is pushed sideways, perpendicular to the
                // body's heading.
                var outward = gap > 0.0001f ? nearest / gap : new Vector3(-axis.y, 0, axis.x);
                // Nonzero only inside the capsule, where the negative overlap times the direction
                // toward the axis points away from the body.
                var away = Mathf.Min(gap - ml.z, 0) * outward;
                // A 0.2 m body has a contact radius of 0.6, so a blade 0.45 from its axis on +x
                // gets an overlap of -0.15, which scales by 2 / 0.3 to a lean of -1 on x and 1
                // added strength.
                var inside = new Vector2(away.x, away.z) * (MostStrength / MidHeight);
                // The push is not scaled by dt, so it acts in full on every step, even the first
                // one with dt 0.
                lean += inside;
                strength += inside.magnitude;
            }
            strength = Mathf.Min(strength, MostStrength);
            // Caps the lean's length at 2.5 while keeping its direction.
            if (lean.magnitude > MostLean) lean *= MostLean / lean.magnitude;
            // A texel with no strength and almost no lean snaps back to exactly zero.
            if (strength <= 0 && lean.magnitude <= .01f) lean = Vector2.zero;
        }

        static int? SizeArgument()
        {
            // A missing or unparsable argument gives null, and Size then falls back to 512.
            if (!int.TryParse(LaunchArguments.Value("-grassPushSize"), out var v)) return null;
            return v;
        }

        public void Dispose()
        {
            Instances?.Dispose();
            state?.Dispose();
            tiles?.Dispose();
        }
    }
}
