/*
 * Each frame, decides whether the world's screen-space ambient occlusion should be off because the
 * camera is too high above the ground to need it, then passes the feature's resulting state to
 * DepthPriming as its prepass wish. Update finds and caches the feature, reads its falloff by
 * reflection, and asks Beyond. Beyond fills a per-surface cache of cell tops a few cells per frame
 * and measures how deep the view rays must reach before they meet that top. Reset and SetEnabled
 * undo a switch-off and drop the cache, and Save and Restore put both this class and depth priming
 * back after a temporary change.
 */
using System.Collections.Generic;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Vegetation
{
    // Switches the world's screen-space ambient occlusion off while nothing in the view comes within
    // its falloff of the ground beneath it. The ground top comes from the heightfield: each 64 m
    // cell's highest sampled point, near and far levels together, plus an 80 m margin. The camera is
    // past when the shortest distance along its view rays down to that top exceeds the falloff plus
    // the margin (5 m while switching off).
    public static class AmbientOcclusionRange
    {
        /// <summary>
        /// Only "off" disables the range test; "log" keeps it enabled and also turns on the switch
        /// logging below.
        /// </summary>
        public static bool Enabled { get; private set; } = LaunchArguments.Value("-ssaoRange") != "off";
        static readonly bool LogSwitches = LaunchArguments.Value("-ssaoRange") == "log";
        public const float ObjectMargin = 80f;
        /// <summary>
        /// Samples run from 0 to 64 m in 8 m steps, both ends included, so each cell reads a 9 by 9
        /// grid at both near and far levels and shares its edge samples with its neighbours.
        /// </summary>
        const float CellMeters = 64f, SampleMeters = 8f, OffMargin = 5f;
        /// <summary>
        /// Caps how many uncached cells one Beyond call may sample, which spreads the heightfield
        /// cost over several frames.
        /// </summary>
        const int CellsPerFrame = 16;
        // KeepOn holds the feature on; Suspended holds the last decision.
        public static bool KeepOn, Suspended;
        /// <summary>
        /// True only while this class has switched the feature off; Update compares against it so
        /// that it acts only on a change.
        /// </summary>
        public static bool Skipping { get; private set; }
        /// <summary>
        /// NearestDepth and Top hold the last Beyond results, which the switch log reports.
        /// </summary>
        public static float NearestDepth { get; private set; }
        public static float Top { get; private set; }

        /// <summary>
        /// Turning the range test off also calls Reset, so a feature this class had switched off
        /// comes back on.
        /// </summary>
        public static void SetEnabled(bool on)
        {
            Enabled = on;
            if (!on) Reset();
        }
        /// <summary>
        /// Cell tops keyed by (east, north) cell index; they are valid only for the surface in
        /// cellsFor and are cleared when the drawn surface changes.
        /// </summary>
        static readonly Dictionary<(int, int), float> cellTops = new Dictionary<(int, int), float>();
        /// <summary>
        /// Reused by every Beyond call to receive the four frustum corners without allocating.
        /// </summary>
        static readonly Vector3[] corners = new Vector3[4];
        static TriangleSurface cellsFor;
        static ScreenSpaceAmbientOcclusion feature;
        /// <summary>
        /// Once they have been found by reflection, these are kept for every later falloff read.
        /// </summary>
        static System.Reflection.FieldInfo settingsField, falloffField;

        public static void Update(Camera camera)
        {
            // Nothing is decided in the editor.
            if (camera == null || Suspended || Application.isEditor) return;
            var ssao = Feature();
            if (ssao == null) return;
            // While the pass is on, switching off needs the extra OffMargin of depth; while it is
            // off, switching back on needs only the plain falloff, so the decision does not
            // flicker when the camera hovers near the limit.
            bool skip = Enabled && !KeepOn && Beyond(camera, Falloff(ssao),
                Skipping ? 0f : OffMargin);
            if (skip != Skipping)
            {
                // The feature is switched off only while it is active; switching on always applies.
                if (!skip || ssao.isActive)
                {
                    Skipping = skip;
                    ssao.SetActive(!skip);
                    if (LogSwitches)
                        Debug.Log($"Ambient occlusion {(skip ? "off" : "on")} at " +
                                  $"{Time.realtimeSinceStartup:0.00} s: nearest depth " +
                                  $"{NearestDepth:0} m below {Top:0} m.");
                }
            }
            // The prepass is wanted only while the world feature ends up active and
            // SsaoTuning.AfterOpaque is not set; because this runs after the early returns above,
            // a suspended or editor session leaves depth priming untouched.
            DepthPriming.Update(camera, feature.isActive && !SsaoTuning.AfterOpaque);
        }

        // The next play session starts with the pass on.
        public static void Reset()
        {
            // Only a switch-off made here is undone; a feature deactivated elsewhere stays as it
            // is.
            if (Skipping)
            {
                var ssao = Feature();
                if (ssao != null) ssao.SetActive(true);
            }
            Skipping = false;
            // Clearing the cache and its surface makes the next Beyond call resample every cell.
            cellTops.Clear();
            cellsFor = null;
        }

        // Saves the shared feature's state, together with the depth priming state, for a later Restore.
        public readonly struct State
        {
            /// <summary>
            /// Only the constructor sets Taken, so Restore can recognise a default State and ignore
            /// it.
            /// </summary>
            internal readonly bool Skipping, Active, Taken;
            internal readonly DepthPriming.State Priming;
            internal State(bool skipping, bool active, DepthPriming.State priming)
            { Skipping = skipping; Active = active; Priming = priming; Taken = true; }
        }

        /// <summary>
        /// Active reads false in the editor or when no world feature exists; the second Feature()
        /// call returns the feature cached by the first.
        /// </summary>
        public static State Save() => new State(Skipping,
            !Application.isEditor && Feature() != null && Feature().isActive, DepthPriming.Save());

        public static void Restore(State state)
        {
            if (!state.Taken || Application.isEditor) return;
            Skipping = state.Skipping;
            var ssao = Feature();
            // The feature is toggled only when its current state differs from the saved one.
            if (ssao != null && ssao.isActive != state.Active) ssao.SetActive(state.Active);
            DepthPriming.Restore(state.Priming);
        }

        // Every screen-space ambient occlusion feature except the character stage's.
        public static IEnumerable<ScreenSpaceAmbientOcclusion> WorldFeatures()
        {
            // FindObjectsOfTypeAll also returns loaded objects that are not placed in a scene; the
            // features are told apart only by name.
            foreach (var found in Resources.FindObjectsOfTypeAll<ScreenSpaceAmbientOcclusion>())
                if (found.name != "Character stage ambient occlusion") yield return found;
        }

        /// <summary>
        /// Takes the first world feature found and keeps it until that object is destroyed; when
        /// none is found it returns null and searches again on the next call.
        /// </summary>
        static ScreenSpaceAmbientOcclusion Feature()
        {
            if (feature != null) return feature;
            foreach (var found in WorldFeatures()) { feature = found; break; }
            return feature;
        }

        // The pipeline feature's private falloff setting, by field name; infinite when it cannot be read.
        static float Falloff(ScreenSpaceAmbientOcclusion ssao)
        {
            // Both fields are searched among public and non-public members. If either is missing,
            // its FieldInfo stays null and is looked up again on the next call, the reads below
            // yield null, and the falloff becomes infinite, which keeps the pass on.
            if (settingsField == null) settingsField = typeof(ScreenSpaceAmbientOcclusion)
                .GetField("m_Settings", System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            object settings = settingsField?.GetValue(ssao);
            if (falloffField == null) falloffField = settings?.GetType()
                .GetField("Falloff", System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            // A falloff of zero or less is treated the same as an unreadable one.
            float falloff = falloffField?.GetValue(settings) is float found && found > 0f
                ? found : float.PositiveInfinity;
            return falloff;
        }

        // True when the whole view, with `margin` of slack, is past `falloff`.
        public static bool Beyond(Camera camera, float falloff, float margin)
        {
            var surface = DrawnGround.Surface;
            // With no surface or an unreadable falloff the view is never past, so the pass stays
            // on.
            if (surface == null || float.IsInfinity(falloff)) return false;
            if (!ReferenceEquals(surface, cellsFor)) { cellTops.Clear(); cellsFor = surface; }
            // The corners are taken at view depth 1 in camera space, so each corner vector's
            // length is the distance covered per unit of view depth along that edge of the view.
            camera.CalculateFrustumCorners(new Rect(0f, 0f, 1f, 1f), 1f, Camera.MonoOrStereoscopicEye.Mono,
                corners);
            float scale = 1f;
            foreach (var corner in corners) scale = Mathf.Max(scale, corner.magnitude);
            var position = camera.transform.position;
            // Cells are gathered around the camera out to the farthest point within the falloff
            // depth, plus one cell for partial coverage; for example, a 25 m falloff, a 5 m margin
            // and a longest corner of 1.5 give (25 + 5) × 1.5 + 64 = 109 m.
            float reach = (falloff + margin) * scale + CellMeters;
            var (east, north) = SiteFrame.FromUnity(position);
            // With the camera at 100 m east and a 109 m reach, cells run from floor(-9 / 64) = -1
            // to floor(209 / 64) = 3, which is five columns.
            int minCellX = Mathf.FloorToInt((east - reach) / CellMeters);
            int maxCellX = Mathf.FloorToInt((east + reach) / CellMeters);
            int minCellZ = Mathf.FloorToInt((north - reach) / CellMeters);
            int maxCellZ = Mathf.FloorToInt((north + reach) / CellMeters);
            // At most CellsPerFrame uncached cells are sampled per frame; the rest resume on later frames.
            float top = float.NegativeInfinity;
            int sampled = 0;
            for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
                for (int cellX = minCellX; cellX <= maxCellX; cellX++)
                {
                    if (!cellTops.TryGetValue((cellX, cellZ), out float cellTop))
                    {
                        // When more than CellsPerFrame cells are still uncached, the scan stops
                        // and reports the view as not past, so the pass is kept on, or switched
                        // back on, until later frames finish the cache.
                        if (sampled++ >= CellsPerFrame) return false;
                        cellTops[(cellX, cellZ)] = cellTop = CellTop(surface, cellX, cellZ);
                    }
                    top = Mathf.Max(top, cellTop);
                }
            top += ObjectMargin;
            Top = top;
            float drop = position.y - top;
            // A camera at or below the lifted top is never past.
            if (drop <= 0f) { NearestDepth = 0f; return false; }
            float best = float.PositiveInfinity;
            foreach (var corner in corners)
            {
                var ray = camera.transform.TransformVector(corner);
                // Rays pointing level or upward never reach the top and are skipped; if every
                // corner points up, best stays infinite and the view counts as past.
                if (ray.y >= 0f) continue;
                // Dividing the height drop by the ray's downward component gives the view depth at
                // which that edge reaches the top; for example, a 500 m drop and a corner ray
                // falling 0.6 per unit of depth give about 833 m.
                best = Mathf.Min(best, drop / -ray.y);
            }
            NearestDepth = best;
            return best > falloff + margin;
        }

        /// <summary>
        /// The top starts from 0, so a cell with no samples, or with all of its heights below 0,
        /// reports 0.
        /// </summary>
        static float CellTop(TriangleSurface surface, int cellX, int cellZ)
        {
            float top = 0f;
            for (float north = 0f; north <= CellMeters; north += SampleMeters)
                for (float east = 0f; east <= CellMeters; east += SampleMeters)
                {
                    float eastM = cellX * CellMeters + east, northM = cellZ * CellMeters + north;
                    var near = surface.Sample(eastM, northM);
                    if (near.HasValue) top = Mathf.Max(top, near.Value);
                    var far = surface.SampleFar(eastM, northM);
                    if (far.HasValue) top = Mathf.Max(top, far.Value);
                }
            return top;
        }
    }
}
