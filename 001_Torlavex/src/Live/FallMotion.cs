/*
 * A dead tree's simulated fall, computed off the main thread. FallMotions.Start builds the fall
 * from the species' baked rig (FallSetup.Start) and runs it on a worker; each simulated frame is
 * kept as a log pose of two float4s per rig body, the body's turn and the shift that carry a
 * standing point to its fallen place (posed = turn * standing + shift). PoseAt reads the frames
 * back at 60 per second. The simulation is taken to run in the copy's own axes about the foot.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torlavex.Vegetation;
using Torlavex.Vegetation.Fallen;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>What a fall is built from: the plant, its drawn copy and the ground under it.</summary>
    public sealed class FallRequest
    {
        public readonly string Id, Species;
        public readonly int Variant, Stage, CutCm;
        public readonly float Yaw, Scale, FootY;
        public readonly double X, Z;
        public readonly FieldTriangles Field;
        public readonly bool OwnLean;

        public FallRequest(string id, string species, int variant, int stage, float yaw, float scale,
            double x, double z, FieldTriangles field, float footY, bool ownLean, int cutCm)
        {
            Id = id; Species = species; Variant = variant; Stage = stage; Yaw = yaw; Scale = scale;
            X = x; Z = z; Field = field; FootY = footY; OwnLean = ownLean; CutCm = cutCm;
        }
    }

    public static class FallMotions
    {
        /// <summary>Falls are simulated unless -fallSim off.</summary>
        public static readonly bool On = LaunchArguments.Value("-fallSim") != "off";

        public static bool HasRig(string species) => FallRigs.Load(species) != null;

        /// <summary>Every species with a baked fall rig skins its logs.</summary>
        public static void RegisterSkinned()
        {
            foreach (var asset in Resources.LoadAll<TextAsset>(FallRigs.ResourceFolder))
                FallSkinning.Species.Add(asset.name);
        }

        /// <summary>The fall of a request, computing; null when the species has no rig for the
        /// copy's variant and stage.</summary>
        public static FallMotion Start(FallRequest request)
        {
            var rig = FallRigs.Get(request.Species, request.Variant, request.Stage);
            return rig == null ? null : new FallMotion(rig, request);
        }
    }

    public sealed class FallMotion
    {
        const float FramesPerSecond = 60f;

        public FallBindRig Rig { get; }
        public Vector3 Foot { get; }
        public Vector3 Direction { get; private set; }
        public int SnapBody { get; private set; } = -1;
        public float CutAlong { get; private set; } = -1f;
        /// <summary>The widest reach from the foot of any frame computed so far.</summary>
        public float Reach { get; private set; }
        /// <summary>Seconds until the crown strikes, -1 while it has not.</summary>
        public float StrikeSeconds { get; private set; } = -1f;
        public Vector3 StrikePoint { get; private set; }
        public bool Done { get; private set; }
        public bool Failed => Error != null;
        public string Error { get; private set; }
        public int Frames { get { lock (frames) return frames.Count; } }
        public float RestSeconds => Mathf.Max(0, Frames - 1) / FramesPerSecond;

        readonly List<Vector4[]> frames = new List<Vector4[]>();
        FQ[] restQ;
        FV3[] restX;

        internal FallMotion(FallRig rig, FallRequest request)
        {
            var count = rig.BodyCount;
            var start = new Vector3[count];
            var end = new Vector3[count];
            var radius = new float[count];
            for (var b = 0; b < count; b++)
            {
                start[b] = ToVector(rig.Start(b));
                end[b] = ToVector(rig.End(b));
                radius[b] = FallRig.Length(rig.radius[b]).ToFloat();
            }
            Rig = new FallBindRig(rig.species, rig.variant, rig.stage, start, end, radius, rig.phase,
                rig.previous, rig.next, rig.riderPhase ?? Array.Empty<ushort>(), rig.riderHost ?? Array.Empty<int>());
            Foot = SiteFrame.ToUnity((float)request.X, request.FootY, (float)request.Z);
            Task.Run(() => Compute(rig, request));
        }

        void Compute(FallRig rig, FallRequest request)
        {
            try
            {
                var fall = FallSetup.Start(rig, request.Id, request.Yaw, request.Scale, request.X, request.Z,
                    request.Field, out _, request.OwnLean, request.CutCm);
                if (fall == null) throw new InvalidOperationException("no ground under the foot");
                restQ = fall.restQ;
                restX = fall.restX;
                Direction = ToVector(fall.direction);
                SnapBody = fall.snapBody;
                CutAlong = fall.cutAlong.ToFloat();
                Record(fall.sim, fall.rigBodies);
                fall.Run(FallStart.MaxFrames, sim => Record(sim, fall.rigBodies));
            }
            catch (Exception problem)
            {
                Error = problem.Message;
            }
            Done = true;
        }

        void Record(FallSim sim, int count)
        {
            var pose = new Vector4[count * 2];
            var reach = Reach;
            for (var b = 0; b < count; b++)
            {
                ref var body = ref sim.bodies[b];
                var turn = ToQuaternion(body.q * restQ[b].Conj).normalized;
                var shift = Foot + ToVector(body.x) - turn * (Foot + ToVector(restX[b]));
                pose[2 * b] = new Vector4(turn.x, turn.y, turn.z, turn.w);
                pose[2 * b + 1] = shift;
                var x = ToVector(body.x);
                reach = Mathf.Max(reach, new Vector2(x.x, x.z).magnitude + (body.half + body.radius).ToFloat());
            }
            Reach = reach;
            if (StrikeSeconds < 0f && sim.strikeFrame >= 0)
            {
                StrikePoint = Foot + ToVector(sim.strikePoint);
                StrikeSeconds = sim.strikeFrame / FramesPerSecond;
            }
            lock (frames) frames.Add(pose);
        }

        /// <summary>The pose at a time into the fall, between the two frames around it; false
        /// while those frames are still to be computed.</summary>
        public bool PoseAt(float seconds, Vector4[] pose)
        {
            Vector4[] a, b;
            float t;
            lock (frames)
            {
                if (frames.Count == 0) return false;
                var at = Mathf.Max(0f, seconds * FramesPerSecond);
                var low = Mathf.FloorToInt(at);
                if (low + 1 >= frames.Count)
                {
                    if (!Done) return false;
                    low = frames.Count - 1;
                }
                a = frames[low];
                b = frames[Mathf.Min(low + 1, frames.Count - 1)];
                t = Mathf.Clamp01(at - low);
            }
            for (var i = 0; i < pose.Length && i < a.Length; i += 2)
            {
                var turn = Quaternion.Slerp(new Quaternion(a[i].x, a[i].y, a[i].z, a[i].w),
                    new Quaternion(b[i].x, b[i].y, b[i].z, b[i].w), t);
                pose[i] = new Vector4(turn.x, turn.y, turn.z, turn.w);
                pose[i + 1] = Vector4.Lerp(a[i + 1], b[i + 1], t);
            }
            return true;
        }

        /// <summary>Eases a pose back toward upright, turning each body about the foot: share 1
        /// keeps the pose, share 0 stands the tree up.</summary>
        public static void EaseFromUpright(Vector4[] pose, Vector3 foot, float share)
        {
            for (var i = 0; i + 1 < pose.Length; i += 2)
            {
                var turn = new Quaternion(pose[i].x, pose[i].y, pose[i].z, pose[i].w);
                var eased = Quaternion.Slerp(Quaternion.identity, turn, share);
                // The shift about the foot: posed = foot + turn * (p - foot) + away.
                var away = (Vector3)pose[i + 1] + turn * foot - foot;
                pose[i] = new Vector4(eased.x, eased.y, eased.z, eased.w);
                pose[i + 1] = foot + away * share - eased * foot;
            }
        }

        static Vector3 ToVector(FV3 v) => new Vector3(v.x.ToFloat(), v.y.ToFloat(), v.z.ToFloat());

        static Quaternion ToQuaternion(FQ q) => new Quaternion(q.x.ToFloat(), q.y.ToFloat(), q.z.ToFloat(), q.w.ToFloat());
    }
}
