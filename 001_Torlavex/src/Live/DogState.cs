/*
 * One moment of a dog, as a schedule, a chase or the scene samples it and DogVisual draws it:
 * where she is on the ground plane and which way she faces, her posture blend, a one-off action,
 * where she looks and the mood of her tail, ears and breath.
 */
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>A dog at one moment, on the ground plane (x, z as Vector2 x, y).</summary>
    public struct DogState
    {
        public Vector2 position, forward, velocity;
        /// <summary>Radians a second of turning, which the body leans into.</summary>
        public float turnRate;
        /// <summary>The posture and its weight over standing; pose2 blends under it by pose2Weight.</summary>
        public DogPose pose, pose2;
        public float poseWeight, pose2Weight;
        /// <summary>A one-off action, actionTime seconds into its actionLength.</summary>
        public DogAction action;
        public float actionTime, actionLength;
        /// <summary>The ground point she looks at, if any.</summary>
        public Vector2? look;
        /// <summary>Moods from 0 to 1; eye is how hard she eyes a hen (the herding stare).</summary>
        public float sniff, alert, wag, tailUp, tuck, sway, thump, pant, bark, eye;
        public bool chasing, playBow;
        /// <summary>The schedule's activity id ("stand", "walk", "chase", ...).</summary>
        public string activity;
    }
}
