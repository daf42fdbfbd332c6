/*
 * Keeps a prop car at one of two poses, chosen from the tutorial's win state, which Update checks
 * every frame. Initialize reads both poses from the site's parking data and finds the already
 * built car under the world root. It also measures the car's view bounds from its mesh renderers
 * and registers the away footprint as an eye-level camera obstacle. When the wanted pose changes,
 * the car moves at once during loading or when neither pose is in the camera frustum. Otherwise it
 * waits WaitSeconds and fades out, swaps the pose at full fade, then fades back in using
 * per-material copies that are restored and destroyed afterwards.
 */
using System;
using System.Collections.Generic;
using Torlavex.Play;
using Torlavex.World.Buildings;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>Soldera's car: it stands by the truck hex until the win, then moves home. Off screen or while loading it moves at once; in view it waits, then moves behind a hex fade.</summary>
    public sealed class SolderaCar : MonoBehaviour
    {
        /// <summary>
        /// WaitSeconds is the delay before a visible move starts fading; FadeSeconds is the length
        /// of each half of the fade, out and back.
        /// </summary>
        public const float WaitSeconds = 4f, FadeSeconds = .7f, ShadowReach = 3f;
        public const string HexFadeKeyword = "_HEX_FADE";

        Func<Tutorial> tutorial;
        CameraControl.SiteCameraController cameraController;
        Camera viewCamera;
        Renderer[] renderers = Array.Empty<Renderer>();
        Transform car;
        (Vector3 position, Quaternion rotation) away, home;
        CameraControl.EyeLevel.Obstacle obstacle;
        /// <summary>
        /// Fallback bounds, relative to the car's position, used by InView until Initialize
        /// measures the meshes: centred one metre up, 5 by 2 by 5.
        /// </summary>
        Bounds localBounds = new(Vector3.up, new(5f, 2f, 5f));
        Place place = Place.Away;
        /// <summary>
        /// dueSince is the unscaled time a pending move was first seen, or -1 when none is pending.
        /// fade runs from 0 to 1. fadeDirection is +1 while fading out, -1 while fading back and 0
        /// when idle.
        /// </summary>
        float dueSince = -1f, fade, fadeDirection;
        readonly Plane[] planes = new Plane[6];
        /// <summary>
        /// Each faded renderer with the shared materials it had before the fade, so StepFade can
        /// put them back.
        /// </summary>
        readonly List<(Renderer, Material[])> faded = new();
        readonly List<Material> copies = new();

        enum Place { Away, Home }

        static readonly int HexFadeId = Shader.PropertyToID("_HexFade");

        public bool AtHome => place == Place.Home;
        public bool Fading => fadeDirection != 0;
        public float Fade => fade;
        public string LastMove { get; private set; }
        public Transform Car => car;
        public Vector3 AwayPosition => away.position;
        public Vector3 HomePosition => home.position;
        /// <summary>
        /// True only while the obstacle is in the controller's list, which Initialize and Move keep
        /// to the away pose.
        /// </summary>
        public bool BlocksTheEyeByTheTruck => obstacle != null && cameraController != null && cameraController.Obstacles.Contains(obstacle);

        /// <summary>The car is the props' built object for the home pose, found under the world root.</summary>
        public void Initialize(SiteData site, Func<float, float, float> groundY, Func<Tutorial> tutorialNow, CameraControl.SiteCameraController camera, Transform worldRoot)
        {
            tutorial = tutorialNow;
            cameraController = camera;
            viewCamera = camera != null ? camera.GetComponent<Camera>() : null;
            // Without parking data for this site the car stays null and Update returns at once,
            // forever.
            var parking = SiteProps.ParkingOf(site.siteId);
            if (parking == null) return;
            away = SiteProps.ModelPose(parking.Away, groundY);
            home = SiteProps.ModelPose(parking.Home, groundY);
            car = worldRoot != null ? worldRoot.Find("Infrastructure/Props/" + parking.Home.Id) : null;
            if (car == null)
            {
                // Logged only when the props root exists but the car object under it does not.
                if (worldRoot != null && worldRoot.Find("Infrastructure/Props") != null)
                {
                    Debug.LogError($"Soldera car: the props have no object {parking.Home.Id} (its model is missing from the model library?), so the car cannot move home at the win.");
                }
                return;
            }
            renderers = car.GetComponentsInChildren<Renderer>(true);
            var first = true;
            var merged = new Bounds();
            foreach (var item in renderers)
            {
                // Only mesh renderers count. If there are none, first stays true and localBounds
                // keeps its default.
                if (item is not MeshRenderer) continue;
                if (first) { merged = item.bounds; first = false; }
                else merged.Encapsulate(item.bounds);
            }
            if (!first)
            {
                // The horizontal size is made square from the larger of x and z, so the bounds
                // cover the car at any heading. The centre is kept relative to car.position so it
                // can be placed at either pose.
                var reach = Mathf.Max(merged.size.x, merged.size.z);
                localBounds = new Bounds(merged.center - car.position, new Vector3(reach, merged.size.y, reach));
            }
            // The footprint at the away pose is an obstacle for the eye-level camera.
            var (length, width) = PropDesigns.Size(parking.Away);
            // Heading is used as an angle in radians in the ground plane; half is the half-length
            // vector along it.
            var heading = new Vector2(Mathf.Cos(parking.Away.Heading), Mathf.Sin(parking.Away.Heading));
            var half = heading * (length / 2f);
            // across is half rotated a quarter turn and scaled to half the width. For example,
            // length 4, width 2 and heading 0 give half (2,0) and across (0,1), so the corners
            // span 4 by 2.
            var across = new Vector2(-half.y, half.x) * (width / length);
            var center = parking.Away.Position;
            var corners = new[] { center - half - across, center + half - across, center + half + across, center - half + across };
            // The footprint's height range is taken from the ground heights at its four corners.
            var bottom = float.MaxValue;
            var top = float.MinValue;
            foreach (var corner in corners)
            {
                var point = groundY(corner.x, corner.y);
                bottom = Mathf.Min(bottom, point);
                top = Mathf.Max(top, point);
            }
            // The obstacle reaches from 2 below the lowest corner to 2.2 above the highest.
            obstacle = new CameraControl.EyeLevel.Obstacle(corners, bottom - 2f, top + 2.2f, float.PositiveInfinity, null);
            // Registered at once because the car starts at the away pose.
            SetObstacle(true);
        }

        void SetObstacle(bool on)
        {
            if (cameraController == null || obstacle == null) return;
            // Removing first keeps the list free of duplicates when the obstacle is added again.
            cameraController.Obstacles.Remove(obstacle);
            if (on) cameraController.Obstacles.Add(obstacle);
        }

        void Update()
        {
            if (car == null) return;
            // While a fade runs the win state is not checked here; StepFade reads it again at full
            // fade.
            if (Fading) { StepFade(); return; }
            var state = tutorial?.Invoke();
            if (state == null) return;
            var want = state.Won ? Place.Home : Place.Away;
            // Reaching the wanted place cancels any pending wait.
            if (want == place) { dueSince = -1; return; }
            // During loading the move is immediate, with no wait and no fade.
            if (LoadingStatus.Step != null) { Move(want, "while loading"); return; }
            if (dueSince < 0) dueSince = Time.unscaledTime;
            // The move is instant only when both the current and the target pose are out of view.
            // A car leaving or arriving on screen waits, then fades.
            if (!InView(Pose(place).position) && !InView(Pose(want).position))
            {
                Move(want, "off screen");
                return;
            }
            // Unscaled time keeps the wait running even when the time scale is zero.
            if (Time.unscaledTime - dueSince >= WaitSeconds) StartFade();
        }

        (Vector3 position, Quaternion rotation) Pose(Place where) => where == Place.Home ? home : away;

        bool InView(Vector3 position)
        {
            if (viewCamera == null || !viewCamera.isActiveAndEnabled) return false;
            var bounds = new Bounds(position + localBounds.center, localBounds.size);
            // Expanding by 6 in every direction counts a car just outside the frustum as in view.
            bounds.Expand(6f);
            GeometryUtility.CalculateFrustumPlanes(viewCamera, planes);
            return GeometryUtility.TestPlanesAABB(planes, bounds);
        }

        void Move(Place where, string how)
        {
            var (position, rotation) = Pose(where);
            car.SetPositionAndRotation(position, rotation);
            place = where;
            dueSince = -1;
            // The obstacle is registered only at the away pose.
            SetObstacle(where == Place.Away);
            LastMove = how;
            Debug.Log($"Soldera car: moved {(where == Place.Home ? "home" : "by the truck hex")} {how}.");
        }

        void StartFade()
        {
            faded.Clear();
            // One copy per distinct source material, so renderers sharing a material share one
            // faded copy and SetFade writes each copy once.
            var copy = new Dictionary<Material, Material>();
            foreach (var item in renderers)
            {
                var materials = item.sharedMaterials;
                var replacement = new Material[materials.Length];
                for (var i = 0; i < materials.Length; i++)
                {
                    // Null slots stay null in the replacement array.
                    if (materials[i] == null) continue;
                    if (!copy.TryGetValue(materials[i], out var faded2))
                    {
                        faded2 = new Material(materials[i]) { name = materials[i].name + " (hex fade)" };
                        faded2.EnableKeyword(HexFadeKeyword);
                        copy[materials[i]] = faded2;
                        copies.Add(faded2);
                    }
                    replacement[i] = faded2;
                }
                // The original array is saved before the swap so StepFade can restore it.
                faded.Add((item, materials));
                item.sharedMaterials = replacement;
            }
            fade = 0;
            fadeDirection = 1;
            SetFade();
        }

        void StepFade()
        {
            // Each frame adds delta time over FadeSeconds. At 60 frames per second a frame adds
            // about 0.024, so each half of the fade takes about 42 frames.
            fade = Mathf.Clamp01(fade + fadeDirection * Time.unscaledDeltaTime / FadeSeconds);
            SetFade();
            if (fadeDirection > 0 && fade >= 1f)
            {
                // The win state is read again at full fade. If it changed during the fade, the car
                // goes to whatever is wanted now, or stays put.
                var want = tutorial?.Invoke() is { Won: true } ? Place.Home : Place.Away;
                if (want != place) Move(want, "hex fade");
                fadeDirection = -1;
            }
            else if (fadeDirection < 0 && fade <= 0f)
            {
                // Fade back complete: the original materials go back and the copies are destroyed,
                // leaving no fading state.
                fadeDirection = 0;
                foreach (var (item, materials) in faded)
                {
                    // A renderer destroyed during the fade is skipped.
                    if (item != null) item.sharedMaterials = materials;
                }
                faded.Clear();
                foreach (var item in copies) Destroy(item);
                copies.Clear();
            }
        }

        void SetFade()
        {
            foreach (var item in copies) item.SetFloat(HexFadeId, fade);
        }

        void OnDestroy()
        {
            // Removes the footprint so the camera controller keeps no obstacle for a car that is
            // gone.
            SetObstacle(false);
            foreach (var item in copies)
            {
                if (item != null) Destroy(item);
            }
        }
    }
}
