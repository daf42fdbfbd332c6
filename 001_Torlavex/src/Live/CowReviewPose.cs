/*
 * Holds one cow's id, start point, velocity, optional heading, and an activity that defaults to
 * "stand" with no end time.
 */
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>One cow's placement and activity for a review scene.</summary>
    public sealed class CowReviewPose
    {
        public string id;
        public Vector2 start;
        public Vector2 velocity;
        public double? aim;
        public string activity = "stand";
        public double activityUntil = double.MaxValue;
    }
}
