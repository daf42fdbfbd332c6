/*
 * Keeps a shared registry of enabled watches and, once per frame, judges from the camera which of
 * them moved across the view. Enabling a watch adds it to the static list, and disabling it
 * removes it. Read walks that list and derives each watch's speed from the distance to its stored
 * position. It passes that speed to PowerBudget.CrossesView and stores the new position for the
 * next frame.
 */
using System.Collections.Generic;
using Torlavex.Live;
using UnityEngine;

namespace Torlavex
{
    /// <summary>
    /// Follows a moving object, such as an animal or a vehicle. Once per frame the camera is read and
    /// every watch notes where it is now and whether its step since the previous frame crossed the view.
    /// </summary>
    public sealed class MotionWatch : MonoBehaviour
    {
        public static IReadOnlyList<MotionWatch> All => all;

        static readonly List<MotionWatch> all = new List<MotionWatch>();
        /// <summary>
        /// The frame of the last Read, shared by all watches; it starts at -1, before any frame.
        /// </summary>
        static int readFrame = -1;

        /// <summary>Where this was after the last step, which is where it is now.</summary>
        [System.NonSerialized] public Vector3 Last;
        /// <summary>
        /// Set once the watch has stepped at least once. Until then <see cref="Last"/> holds no position
        /// read by <see cref="Read"/>, so the first frame is not taken for a step.
        /// </summary>
        [System.NonSerialized] public bool Placed;
        /// <summary>Whether the last step crossed the view.</summary>
        [System.NonSerialized] public bool Crossing;
        /// <summary>How wide it is, in meters.</summary>
        [System.NonSerialized] public float Size = 1f;
        /// <summary>What it is.</summary>
        [System.NonSerialized] public string Kind = "animal";
        [System.NonSerialized] public bool SharpensTaa;

        public static MotionWatch Add(GameObject root, float sizeMeters, string kind)
        {
            // On an active object, AddComponent runs OnEnable, which registers the watch before
            // Size and Kind are set; both are set before this returns, so any later Read sees
            // them.
            var watch = root.AddComponent<MotionWatch>();
            watch.Size = sizeMeters;
            watch.Kind = kind;
            return watch;
        }

        /// <summary>
        /// Read the camera. Only the first call in a frame does anything.
        /// </summary>
        public static void Read(Camera camera)
        {
            if (readFrame == Time.frameCount) return;
            // A skipped frame makes Last more than one frame old, so no watch is marked as
            // crossing on this read; positions are still refreshed below.
            bool consecutive = readFrame == Time.frameCount - 1;
            readFrame = Time.frameCount;
            var t = camera.transform;
            var eye = t.position;
            var forward = t.forward;
            float cos = PlantSchedule.ViewCos(camera);
            // Twice the tangent of half the vertical field of view, which is the view's height per
            // meter of distance; at 60 degrees that is 2 × 0.577 ≈ 1.15.
            float tanHalf = 2f * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Speed is distance over this time, and the 1 ms floor keeps a zero delta from
            // dividing by zero; for example, 0.5 m moved in 20 ms gives 25 m/s.
            float dt = Mathf.Max(Time.unscaledDeltaTime, 0.001f);
            for (int i = 0; i < all.Count; i++)
            {
                var watch = all[i];
                var position = watch.transform.position;
                // Needs both a stored position and an unbroken frame sequence, so a newly enabled
                // watch, or one read after a gap, reports false.
                watch.Crossing = watch.Placed && consecutive
                    && PowerBudget.CrossesView(eye, forward, cos, tanHalf,
                        position, Vector3.Distance(position, watch.Last) / dt, watch.Size);
                watch.Last = position;
                watch.Placed = true;
            }
        }

        void OnEnable()
        {
            // Unplaced until the next read, so the first position is not read as a movement.
            Placed = false;
            Crossing = false;
            all.Add(this);
        }

        /// <summary>
        /// Removing the watch keeps Read from touching disabled objects; re-enabling starts it
        /// unplaced again through OnEnable.
        /// </summary>
        void OnDisable() => all.Remove(this);
    }
}
