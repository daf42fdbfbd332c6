/*
 * Holds the rest offsets and pitches of a cow's bones. One set is built for the procedural body
 * and another for the imported model, both in the static constructor. RestPositions expands a
 * layout into one position per bone, in the order given by the index constants: body, neck, head,
 * tail, tail mid, four upper legs, four lower legs, udder.
 */
using Torlavex.World;
using UnityEngine;
using Random = UnityEngine.Random;



namespace Torlavex.Live
{
    /// <summary>
    /// A cow's bone layout: the rest offsets and pitches of its bones, one set for the
    /// procedural body and one for the imported model.
    /// </summary>
    public sealed class CowLayout
    {
        public Vector3 NeckRoot;
        public Vector3 HeadOffset;
        public Vector3 TailRoot;
        public Vector3 TailMidOffset;
        public Vector3 UdderCenter;
        /// The udder's three radii about its centre, across, down and along.
        public float UdderRadius, UdderRadiusY, UdderRadiusZ;
        /// The two JOINTS' offsets from their legs' own roots — the knee above the
        /// cannon, the hock above the pastern.
        public Vector3 KneeOffset;
        public Vector3 HockOffset;
        public Vector3 ForeFoot;
        public Vector3 HindFoot;

        /// Shoulder-then-hip, on both sides.
        public Vector3[] LegRoots;

        /// Neck and tail's RESTING bows and the grazing pose, in degrees.
        public float RestNeckPitch;
        public float GrazeNeck;
        public float GrazeHead;
        public float TailPitch;
        public float TailMidPitch;

        public static readonly CowLayout Procedural;

        /// The bone order; not arbitrary.
        public const int BoneCount = 14;
        /// <summary>
        /// Upper 5–8 and Lower 9–12 are each a run of four leg bones, indexed like LegRoots. Udder
        /// is 13, the last slot before BoneCount.
        /// </summary>
        public const int Body = 0, Neck = 1, Head = 2, Tail = 3, TailMid = 4, Upper = 5, Lower = 9, Udder = 13;

        /// <summary>
        /// Hind legs use the hock offset and fore legs the knee offset.
        /// </summary>
        public Vector3 JointOffset(bool hind) => hind ? HockOffset : KneeOffset;

        public Vector3 FootOffset(bool hind) => hind ? HindFoot : ForeFoot;

        public Vector3[] RestPositions()
        {
            // The Body slot is never assigned, so it stays at the zero vector.
            var p = new Vector3[BoneCount];
            p[Neck] = NeckRoot;
            // The head sits at the neck root plus the head offset tilted by the resting neck pitch
            // about local X. The tail mid bone is placed the same way from the tail root with
            // TailPitch.
            p[Head] = NeckRoot + (Quaternion.Euler(RestNeckPitch, 0f, 0f) * HeadOffset);
            p[Tail] = TailRoot;
            p[TailMid] = TailRoot + (Quaternion.Euler(TailPitch, 0f, 0f) * TailMidOffset);
            for (var i = 0; i < 4; i++)
            {
                p[Upper + i] = LegRoots[i];
                // Each lower leg bone starts at its joint: the leg root plus the knee offset for
                // fore legs (i 0 and 1) or the hock offset for hind legs (i 2 and 3). The foot
                // offsets are not used for rest positions.
                p[Lower + i] = LegRoots[i] + JointOffset(i >= 2);
            }
            p[Udder] = UdderCenter;
            return p;
        }

        /// <summary>
        /// Both shared layouts are filled here before first use. Model has no initializer, so it is
        /// assigned at the end of this constructor.
        /// </summary>
        static CowLayout()
        {
            var procedural = new CowLayout();
            procedural.NeckRoot = new Vector3(0f, 1.1f, 0.68f);
            procedural.HeadOffset = new Vector3(0f, 0.05f, 0.52f);
            procedural.TailRoot = new Vector3(0f, 1.42f, -0.9f);
            procedural.TailMidOffset = new Vector3(0f, -0.42f, -0.06f);
            procedural.UdderCenter = new Vector3(0f, 0.58f, -0.44f);
            // The radii of CowMeshes.Udder's blob.
            procedural.UdderRadius = 0.15f; procedural.UdderRadiusY = 0.11f; procedural.UdderRadiusZ = 0.19f;
            procedural.KneeOffset = new Vector3(0f, -0.53f, 0.01f);
            procedural.HockOffset = new Vector3(0f, -0.43f, -0.07f);
            procedural.ForeFoot = new Vector3(0f, -0.45f, 0f);
            procedural.HindFoot = new Vector3(0f, -0.55f, 0f);
            procedural.LegRoots = new[]
            {
                new Vector3(-0.19f, 0.98f, 0.52f),
                new Vector3(0.19f, 0.98f, 0.52f),
                new Vector3(-0.2f, 0.98f, -0.6f),
                new Vector3(0.2f, 0.98f, -0.6f)
            };
            procedural.RestNeckPitch = 2f;
            procedural.GrazeNeck = 64f;
            procedural.GrazeHead = -20f;
            procedural.TailPitch = 8f;
            procedural.TailMidPitch = 4f;
            Procedural = procedural;

            // The model layout differs from the procedural one only in its numbers. Its neck and
            // tail have no rest pitch, so its head and tail mid bones sit at their unrotated
            // offsets.
            var model = new CowLayout();
            model.NeckRoot = new Vector3(0f, 1f, 0.35f);
            model.HeadOffset = new Vector3(0f, 0.33f, 0.52f);
            model.TailRoot = new Vector3(0f, 1.33f, -1.18f);
            model.TailMidOffset = new Vector3(0f, -0.45f, -0.04f);
            model.UdderCenter = new Vector3(0f, 0.52f, -0.72f);
            model.UdderRadius = 0.15f; model.UdderRadiusY = 0.11f; model.UdderRadiusZ = 0.19f;
            model.KneeOffset = new Vector3(0f, -0.53f, -0.05f);
            model.HockOffset = new Vector3(0f, -0.56f, -0.12f);
            model.ForeFoot = new Vector3(0f, -0.42f, 0f);
            model.HindFoot = new Vector3(0f, -0.44f, 0.06f);
            model.LegRoots = new[]
            {
                new Vector3(-0.17f, 0.95f, 0.34f),
                new Vector3(0.17f, 0.95f, 0.34f),
                new Vector3(-0.16f, 1f, -0.94f),
                new Vector3(0.16f, 1f, -0.94f)
            };
            model.RestNeckPitch = 0f;
            model.GrazeNeck = 84f;
            model.GrazeHead = 12f;
            model.TailPitch = 0f;
            model.TailMidPitch = 0f;
            Model = model;
        }

        public static readonly CowLayout Model;
    }
}
