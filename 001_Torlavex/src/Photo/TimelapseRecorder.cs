/*
 * Schedules and takes timelapse frames for every camera the current world defines, plus on-demand
 * first frames. Update polls on a fixed interval of unscaled time and rebuilds the camera list
 * only when the world object reference changes. For each camera it compares the clock with a
 * per-camera slot latch in knownSlots and enqueues a PendingShot when a slot falls due. A single
 * coroutine, guarded by running, drains the queue through CaptureOne. CaptureOne aims a reused
 * shot camera, renders into a temporary texture with overlays hidden, reads the pixels back and
 * hands JPEG encoding and saving to a thread-pool task. Initialize must supply the bootstrap
 * first; until then every entry point returns without doing anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Experimental.Rendering;
using UnityEngine;
using UnityEngine.Rendering;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Play;
using static Torlavex.Play.TimelapseCamera;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;

namespace Torlavex.Photo
{
    /// <summary>Captures timelapse frames from the world's placements at clock-slot boundaries.</summary>
    public sealed class TimelapseRecorder : MonoBehaviour
    {
        /// <summary>Per-shot step-down threshold: once a large shot renders slower than this, later shots use 1920x1080 for the rest of the session.</summary>
        private const double StepDownRenderMs = 250d;
        /// <summary>
        /// Update acts at most once per this many seconds of unscaled time, so polling keeps its
        /// pace when Time.timeScale changes.
        /// </summary>
        private const float PollSeconds = 0.5f;
        /// <summary>
        /// Upper bound on how long a scheduled shot waits for the main camera to stop moving; first
        /// shots never wait.
        /// </summary>
        private const float ScheduledQuietWaitSeconds = 5f;
        /// <summary>
        /// Frames yielded between two queued captures; none are yielded after the last shot in the
        /// queue.
        /// </summary>
        private const int FramesBetweenShots = 4;

        /// <summary>One queued capture with the world state it was scheduled under.</summary>
        private struct PendingShot
        {
            /// <summary>
            /// The fields are copied at enqueue time, so a saved frame records the world, site,
            /// clock and slot it was scheduled under, even if the capture runs seconds later.
            /// </summary>
            public Spec Spec;
            public string WorldKey;
            public string SiteId;
            public Torlavex.Play.TimelapseCamera.GameClock Clock;
            /// <summary>
            /// Null when CaptureFirst ran outside the camera's slot window; otherwise the slot
            /// number that TimelapseStore.SaveFrame receives.
            /// </summary>
            public long? Slot;
            public bool IsFirst;
        }

        /// <summary>
        /// Null until Initialize runs; Update and CaptureFirst return early while it is null.
        /// </summary>
        private SiteBootstrap bootstrap;
        /// <summary>
        /// Created lazily from Camera.main, reused for every shot and pre-warm, and deactivated
        /// whenever nothing is being captured.
        /// </summary>
        private Camera shotCamera;
        /// <summary>
        /// Cleared each time a new shot camera is created, so ShotCamera.Warm runs once per camera
        /// instance.
        /// </summary>
        private bool warmed;
        /// <summary>
        /// Set only by EnsureRunner and cleared in RunQueue's finally, so at most one drain
        /// coroutine runs at a time.
        /// </summary>
        private bool running;
        /// <summary>
        /// One-way latch: it is set when a large render is slow and never cleared in this class, so
        /// ShotSize receives true for the rest of the session.
        /// </summary>
        private bool reducedForFrameTime;

        /// <summary>
        /// FIFO of captures; Update and CaptureFirst append, and RunQueue removes items one at a
        /// time.
        /// </summary>
        private readonly Queue<PendingShot> queue = new Queue<PendingShot>();
        /// <summary>
        /// Maps CameraKey to the pose key and last slot queued for it. A lookup counts only when
        /// the stored pose key matches, so moving a camera resets its latch. Entries are written at
        /// enqueue time, so a slot is never queued twice while its capture is still pending.
        /// </summary>
        private readonly Dictionary<string, (string poseKey, long? lastSlot)> knownSlots =
            new Dictionary<string, (string, long?)>(StringComparer.Ordinal);
        /// <summary>
        /// Unscaled time before which Update does nothing.
        /// </summary>
        private float nextPollAt;
        /// <summary>
        /// Compared by reference, so the camera list is rebuilt only when the world object is
        /// replaced, not when it is changed in place.
        /// </summary>
        private JObject lastSyncedWorld;
        /// <summary>The world's cameras from the last sync; rebuilding walks placements, so recompute only when the world object changes.</summary>
        private List<Spec> cachedCameras = new List<Spec>();
        /// <summary>World key whose cameras have been caught up this session.</summary>
        private string caughtUpWorldKey;
        /// <summary>Day carried between clock samples.</summary>
        private TimelapseCamera.LocalDayClock localClock;
        /// <summary>The capture target while a shot is in flight; released on teardown.</summary>
        private RenderTexture activeTarget;
        /// <summary>Async JPEG encodes still running; counted by Busy.</summary>
        private int inFlightWrites;
        /// <summary>The capture coroutine; kept so teardown stops it instead of racing the disabled camera.</summary>
        private Coroutine runner;

        /// <summary>True while a slot capture is in flight, frames are queued, or encodes are still writing.</summary>
        public bool Busy => running || queue.Count > 0 || Volatile.Read(ref inFlightWrites) > 0;

        /// <summary>
        /// Exposes the step-down latch; it stays true once set.
        /// </summary>
        public bool SteppedDown => reducedForFrameTime;

        /// <summary>
        /// Cached id of the global shader float that CaptureOne zeroes during a render and then
        /// restores to its saved value.
        /// </summary>
        private static readonly int HexAmountId = Shader.PropertyToID("_HexAmount");
        /// <summary>Frames saved this process.</summary>
        public int CapturedCount { get; private set; }

        /// <summary>
        /// Updated only after a successful save.
        /// </summary>
        public string LastFramePath { get; private set; }

        /// <summary>
        /// Set before rendering, so it holds the attempted size even when that shot later fails.
        /// </summary>
        public (int width, int height) LastSize { get; private set; }

        /// <summary>Set when a frame fails, so the reason surfaces between completion messages.</summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Stores the owner and prepares the store folder and film builder. It must run before any
        /// capture, because every other path checks bootstrap.
        /// </summary>
        public void Initialize(SiteBootstrap owner)
        {
            bootstrap = owner;
            TimelapseStore.PrimeFolder();
            TimelapseFilmBuilder.Prime();
        }

        /// <summary>
        /// Stops the drain coroutine and resets its state here directly. Queued shots are dropped
        /// and any texture still held by an in-flight shot is released. Encodes already running on
        /// the thread pool continue.
        /// </summary>
        private void OnDestroy()
        {
            if (runner != null) StopCoroutine(runner);
            runner = null;
            running = false;
            queue.Clear();
            if (shotCamera != null)
            {
                shotCamera.targetTexture = null;
                Destroy(shotCamera.gameObject);
            }
            shotCamera = null;
            if (activeTarget != null) RenderTexture.ReleaseTemporary(activeTarget);
            activeTarget = null;
            warmed = false;
        }

        /// <summary>
        /// Falls back to the literal "site" when no site data is loaded.
        /// </summary>
        private string CurrentSiteId => bootstrap?.Site?.siteId ?? "site";

        /// <summary>Canonical world identity for timelapse streams, cadence, and share lookups.</summary>
        private string CurrentWorldKey()
        {
            // Without a network client the world key is the bare site id; with one it combines the
            // client's server key, world namespace and site id.
            var siteId = CurrentSiteId;
            var client = bootstrap?.Session?.Client;
            return client == null
                ? siteId
                : ClientStreamIds.KeyFor(client.ServerKey, client.WorldNamespace, siteId);
        }

        /// <summary>World clock with the sky-day carry latched between samples.</summary>
        private Torlavex.Play.TimelapseCamera.GameClock CurrentClock()
        {
            // The sky day count is passed only when lighting exists and no photo hour is pinned;
            // otherwise null. The hour defaults to 12 without lighting. localClock is passed by
            // ref, so ClockFrom can carry the day across samples.
            var lighting = bootstrap?.Lighting;
            return Torlavex.Play.TimelapseCamera.ClockFrom(
                lighting != null && lighting.PhotoHour == null
                    ? (double?)lighting.SkyDaysShown
                    : null,
                lighting != null ? lighting.hour : 12f,
                ref localClock);
        }

        /// <summary>Camera ring entry: the share sheet's first frame, so the open is instant; write when it is ready.</summary>
        public void CaptureFirst(Spec spec)
        {
            // Silently ignores a null spec or a recorder that has not been initialized.
            if (spec == null || bootstrap == null) return;
            var worldKey = CurrentWorldKey();
            var siteId = CurrentSiteId;
            var clock = CurrentClock();
            int intervalHours = TimelapseCamera.IntervalHours;
            // The slot is null unless the clock lies inside this camera's slot window. Latching it
            // below stops Update from queuing the same slot again as a scheduled frame.
            var slot = TimelapseCamera.CurrentSlotIfInside(spec.Hour, intervalHours, clock, windowHours: 0.25f);
            // Overwrites any existing latch, including one for a different pose.
            knownSlots[spec.CameraKey] = (spec.PoseKey, slot);
            queue.Enqueue(new PendingShot
            {
                Spec = spec,
                WorldKey = worldKey,
                SiteId = siteId,
                Clock = clock,
                Slot = slot,
                IsFirst = true,
            });
            // Starts the drain coroutine unless one is already running; a first shot queued behind
            // others waits its turn.
            EnsureRunner();
        }

        private void Update()
        {
            // Update requires a site and a view, not only a bootstrap.
            if (bootstrap == null || bootstrap.Site == null || bootstrap.View == null) return;
            if (Time.unscaledTime < nextPollAt) return;
            // The next poll time advances before the frozen check, so a frozen photo mode is
            // rechecked only once per interval.
            nextPollAt = Time.unscaledTime + PollSeconds;
            if (PhotoMode.Frozen) return;

            // The controller's world takes precedence over the view's world.
            var world = bootstrap.Controller?.World ?? bootstrap.View.World;
            if (world == null) return;

            var siteId = CurrentSiteId;
            var worldKey = CurrentWorldKey();
            if (!ReferenceEquals(world, lastSyncedWorld))
            {
                lastSyncedWorld = world;
                // The camera list is rebuilt from placements using the world's rule time, then
                // synced to the store under the current world key.
                var worldDay = FallenTrees.RuleTime(world);
                cachedCameras = TimelapseCamera.FromWorld(world, worldDay, siteId);
                TimelapseStore.SyncCameras(worldKey, siteId, cachedCameras);

                // Film catch-up runs once per distinct world key in this session, not on every
                // world replacement.
                if (!string.Equals(caughtUpWorldKey, worldKey, StringComparison.Ordinal))
                {
                    caughtUpWorldKey = worldKey;
                    TimelapseFilmBuilder.CatchUpWorld(worldKey, siteId);
                }
                // Latches are seeded after the store sync, so a film that SyncCameras wrote is
                // already on disk to read.
                RefreshKnownSlots(worldKey, siteId, cachedCameras);
            }
            var cameras = cachedCameras;
            // With no cameras, an idle shot camera is switched off; while a capture is running,
            // RunQueue's finally handles that instead.
            if (cameras.Count == 0)
            {
                if (!running && shotCamera != null && shotCamera.gameObject.activeSelf)
                    shotCamera.gameObject.SetActive(false);
                return;
            }

            // Only a running world clock produces scheduled frames.
            var lighting = bootstrap.Lighting;
            // Only scheduled frames need advancing time, no pinned photo hour and an unpaused
            // world; CaptureFirst bypasses all of these checks.
            if (lighting == null || !lighting.advanceTime || lighting.PhotoHour != null
                || LivingWorld.Paused)
                return;

            var now = CurrentClock();
            int interval = TimelapseCamera.IntervalHours;
            Spec pre = null;
            // Every due camera is queued. Only the first camera that is not due and is near its
            // boundary becomes the pre-warm target.
            foreach (var cam in cameras)
            {
                var lastSlot = LastSlotFor(worldKey, siteId, cam);
                var slot = TimelapseCamera.DueSlot(cam.Hour, interval, now, lastSlot, windowHours: 0.25f);
                if (slot.HasValue)
                {
                    // The latch moves to the due slot before the capture runs, so the next poll
                    // sees it as taken.
                    knownSlots[cam.CameraKey] = (cam.PoseKey, slot.Value);
                    queue.Enqueue(new PendingShot
                    {
                        Spec = cam,
                        WorldKey = worldKey,
                        SiteId = siteId,
                        Clock = now,
                        Slot = slot,
                        IsFirst = false,
                    });
                }
                else if (pre == null
                    && TimelapseCamera.ShouldPreWarm(cam.Hour, interval, now, lastSlot, 0.08f))
                    pre = cam;
            }

            // A pending capture always wins over pre-warming.
            if (queue.Count > 0)
            {
                EnsureRunner();
                return;
            }

            // Nothing due: when a boundary is near, aim the shot camera at the
            // upcoming pose so it is warm before the capture.
            if (!running)
            {
                // Pre-warming only aims and activates the shot camera; nothing is rendered or
                // saved.
                if (pre != null && TryResolvePose(pre, out var preEye, out var preRot))
                {
                    if (shotCamera == null && Camera.main != null)
                    {
                        shotCamera = ShotCamera.Create(Camera.main, "Timelapse camera");
                        // A new camera instance has not been warmed.
                        warmed = false;
                    }
                    if (shotCamera != null)
                    {
                        shotCamera.transform.SetPositionAndRotation(preEye, preRot);
                        shotCamera.fieldOfView = pre.Fov;
                        if (!shotCamera.gameObject.activeSelf) shotCamera.gameObject.SetActive(true);
                    }
                }
                else if (shotCamera != null && shotCamera.gameObject.activeSelf)
                    shotCamera.gameObject.SetActive(false);
            }
        }

        /// <summary>Seed latches from disk once per world change.</summary>
        private void RefreshKnownSlots(string worldKey, string siteId, List<Spec> cameras)
        {
            // Latches for camera keys no longer in the catalog are dropped first, so a stale pose
            // cannot linger.
            var inCatalog = new HashSet<string>(StringComparer.Ordinal);
            foreach (var cam in cameras) inCatalog.Add(cam.CameraKey);

            var stale = new List<string>();
            foreach (var key in knownSlots.Keys)
                if (!inCatalog.Contains(key)) stale.Add(key);
            foreach (var key in stale) knownSlots.Remove(key);

            // With no cameras nothing else needs seeding, and the store is not read.
            if (cameras.Count == 0) return;

            // Expired films are included, so their last slots still count as taken.
            var films = TimelapseStore.ReadFilms(worldKey, siteId, activeOnly: false);
            foreach (var cam in cameras)
            {
                // A disk film counts only when its cell, N and pose key all match; after a pose
                // change the camera starts with no disk slot.
                var diskFilm = films.Find(f => f.cell == cam.Cell && f.n == cam.N && f.poseKey == cam.PoseKey);
                var diskSlot = diskFilm?.lastSlot;
                // If an in-memory latch exists for the same pose, the later of the two slots is
                // kept. Otherwise the disk slot, which may be null, replaces it.
                if (knownSlots.TryGetValue(cam.CameraKey, out var seed) && seed.poseKey == cam.PoseKey)
                {
                    // Keep the later slot: queued writes can be ahead of disk.
                    var slot = MaxSlot(seed.lastSlot, diskSlot);
                    knownSlots[cam.CameraKey] = (cam.PoseKey, slot);
                }
                else
                    knownSlots[cam.CameraKey] = (cam.PoseKey, diskSlot);
            }
        }

        /// <summary>
        /// On a cache hit with the same pose the latch is returned directly. Otherwise the active
        /// film is read once and its slot cached, even when null, so the disk is not read again
        /// until the pose changes.
        /// </summary>
        private long? LastSlotFor(string worldKey, string siteId, Spec cam)
        {
            if (knownSlots.TryGetValue(cam.CameraKey, out var seed) && seed.poseKey == cam.PoseKey)
                return seed.lastSlot;

            var film = TimelapseStore.ReadActiveFilm(worldKey, siteId, cam.Cell, cam.N);
            var lastSlot = film is { poseKey: var poseKey } && poseKey == cam.PoseKey
                ? film.lastSlot
                : null;
            knownSlots[cam.CameraKey] = (cam.PoseKey, lastSlot);
            return lastSlot;
        }

        /// <summary>
        /// Treats null as "no slot": (null, 7) gives 7, (5, 7) gives 7, and (null, null) gives
        /// null.
        /// </summary>
        private static long? MaxSlot(long? a, long? b)
        {
            if (!a.HasValue) return b;
            if (!b.HasValue) return a;
            return a.Value >= b.Value ? a : b;
        }

        /// <summary>
        /// The flag is set before StartCoroutine, so a re-entrant call cannot start a second drain.
        /// </summary>
        private void EnsureRunner()
        {
            if (running) return;
            running = true;
            runner = StartCoroutine(RunQueue());
        }

        /// <summary>
        /// Keeps draining while items remain, including shots that Update appends mid-drain. The
        /// finally resets running and runner and switches the camera off however the loop ends.
        /// </summary>
        private IEnumerator RunQueue()
        {
            try
            {
                while (queue.Count > 0)
                {
                    var item = queue.Dequeue();
                    yield return CaptureOne(item);
                    // The spacing frames run only when another shot is waiting.
                    if (queue.Count > 0)
                        for (int i = 0; i < FramesBetweenShots; i++) yield return null;
                }
            }
            finally
            {
                running = false;
                runner = null;
                if (shotCamera != null && shotCamera.gameObject.activeSelf)
                    shotCamera.gameObject.SetActive(false);
            }
        }

        /// <summary>Resolve a saved stand/eye pose to a unity transform for the shared per-camera pass.</summary>
        private bool TryResolvePose(Spec spec, out Vector3 eye, out Quaternion rotation)
        {
            // The outputs are set even on failure, as out parameters require.
            eye = default;
            rotation = Quaternion.identity;

            Vector3 foot;
            // An explicit foot position on the spec overrides the cell lookup.
            if (spec.Foot is Vector3 ownFoot) foot = ownFoot;
            else
            {
                var siteData = bootstrap?.Site;
                if (siteData?.CellsByIndex == null || !siteData.CellsByIndex.TryGetValue(spec.Cell, out var siteCell))
                    return false;
                // X and Z are offsets inside the cell divided by 100; for example X = 250 lands
                // 2.5 units past the cell's x.
                float x = siteCell.x + spec.X / 100f;
                float z = siteCell.z + spec.Z / 100f;
                var decor = bootstrap.View?.Decor;
                // With decor, the stand pose supplies the foot (Item1); without it the position is
                // converted at height 0.
                foot = decor != null
                    ? decor.StandPose("timelapse-camera", siteCell.index, x, z, spec.Yaw, spec.Floor, spec.On, 0).Item1
                    : SiteFrame.ToUnity(x, 0f, z);
            }

            // The eye is derived from the foot, and the aim comes from the spec's yaw and pitch.
            eye = TimelapseCamera.Eye(foot);
            rotation = CameraAim.Rotation(spec.Yaw, spec.Pitch);
            return true;
        }

        /// <summary>
        /// Validates the pose, prepares the camera, renders and reads back, then encodes
        /// off-thread. Every early exit records LastError, and the slot stays latched from enqueue
        /// time.
        /// </summary>
        private IEnumerator CaptureOne(PendingShot item)
        {
            var main = Camera.main;
            // No main camera means nothing to copy camera settings from.
            if (main == null) { LastError = "no main camera"; yield break; }
            if (!TryResolvePose(item.Spec, out var eye, out var rotation))
            {
                LastError = "missing cell " + item.Spec.Cell;
                yield break;
            }

            if (shotCamera == null)
            {
                shotCamera = ShotCamera.Create(main, "Timelapse camera");
                warmed = false;
            }
            if (!shotCamera.gameObject.activeSelf) shotCamera.gameObject.SetActive(true);
            shotCamera.transform.SetPositionAndRotation(eye, rotation);
            shotCamera.fieldOfView = item.Spec.Fov;
            // The near plane is fixed, and the far plane follows the main camera.
            shotCamera.nearClipPlane = 0.2f;
            shotCamera.farClipPlane = main.farClipPlane;
            shotCamera.rect = new Rect(0, 0, 1, 1);

            // Warm yields, so the shot camera can be destroyed meanwhile; it is re-checked right
            // after.
            if (!warmed)
            {
                yield return ShotCamera.Warm(shotCamera);
                warmed = true;
                // Camera destroyed during warm-up.
                if (shotCamera == null) yield break;
            }

            // The size depends on platform, the step-down latch and an optional -timelapseSize
            // launch argument.
            var (width, height) = TimelapseCamera.ShotSize(Application.isMobilePlatform,
                reducedForFrameTime,
                LaunchArguments.Value("-timelapseSize"));
            LastSize = (width, height);
            // The aspect ratio is matched to the target, so the field of view maps onto the full
            // frame.
            shotCamera.aspect = (float)width / height;
            // The temporary texture has a 24-bit depth buffer and sRGB read/write; it is released
            // in the outer finally.
            var target = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Recorded so OnDestroy can release it if the object is destroyed mid-shot.
            activeTarget = target;
            byte[] pixels = null;
            try
            {
                // The camera renders through whatever HdrCapture.For returns for this target,
                // while the readback below reads target itself.
                shotCamera.targetTexture = HdrCapture.For(target);

                // Timelapse photographs a steady world; let motion settle first. Bounded so
                // a slot boundary is never lost to a long walk across the site.
                const float MainStillNeeded = 0.5f, MaxStillWait = ScheduledQuietWaitSeconds;
                // Scheduled shots outside batch mode wait until the main camera has been still for
                // 0.5 s, or 5 s have passed.
                if (!item.IsFirst && !Application.isBatchMode)
                    for (float stillDeadline = Time.unscaledTime + MaxStillWait;
                         Time.unscaledTime < stillDeadline && ShotCamera.MainStillSeconds < MainStillNeeded;)
                        yield return null;
                // Camera destroyed while waiting.
                if (shotCamera == null) yield break;
                // The render is scheduled, then issued only after the frame ends.
                ShotCamera.Schedule();
                yield return new WaitForEndOfFrame();
                // Camera destroyed between issue and end of frame (play mode exit): nothing to render.
                if (shotCamera == null) yield break;

                List<Renderer> hidden = null;
                // Hide marks, this camera's own item and ghost previews, the hex overlay
                // and ground ink for this render only.
                float savedHex = Shader.GetGlobalFloat(HexAmountId);
                bool rendered = false;
                string renderError = null;
                // The cast yields null when the host is not a PhotoHost; the volume calls are then
                // skipped.
                var photoHost = PhotoMode.Host as PhotoHost;
                try
                {
                    hidden = HideForShot(item.Spec);
                    Shader.SetGlobalFloat(HexAmountId, 0f);
                    GroundInk.Hide(true);
                    // Hold the timelapse volume steady during the render.
                    photoHost?.SetTimelapseVolumeSuspended(true);
                    // Stays false if Render throws, so the failure check below catches both cases.
                    rendered = ShotCamera.Render(shotCamera);
                }
                catch (Exception ex)
                {
                    renderError = LastError = "render threw (" + ex.GetType().Name + ": " + ex.Message + ")";
                    Debug.LogWarning("TimelapseRecorder: " + LastError);
                }
                finally
                {
                    // Every change is undone whether or not Render threw. Ground ink goes back to
                    // its launch setting rather than simply being shown.
                    photoHost?.SetTimelapseVolumeSuspended(false);
                    Shader.SetGlobalFloat(HexAmountId, savedHex);
                    GroundInk.Hide(GroundInk.HiddenByLaunch);
                    if (hidden != null)
                        foreach (var r in hidden)
                            if (r != null) r.forceRenderingOff = false;
                    if (shotCamera != null) shotCamera.targetTexture = null;
                }

                if (!rendered)
                {
                    // Keeps an exception message recorded by this shot's catch.
                    LastError = renderError ?? "ShotCamera.Render returned false";
                    yield break;
                }

                // Step down after the first frame that proves the frame-time cliff at
                // the large size so no high-res frame ships before the reduction.
                if (!Application.isMobilePlatform && !reducedForFrameTime
                    && width > 1920 && ShotCamera.LastRenderMs > StepDownRenderMs)
                {
                    // Only ShotSize calls for later shots see the latch; this frame keeps the size
                    // it was rendered at.
                    reducedForFrameTime = true;
                    Debug.Log("TimelapseRecorder: shot render took "
                        + ShotCamera.LastRenderMs.ToString("F0") + " ms at " + width + "x" + height
                        + "; stepping down to " + 1920 + "x" + 1080 + ".");
                }

                // The asynchronous readback is polled each frame with a 5 s real-time deadline; a
                // timeout or error drops the shot.
                if (SystemInfo.supportsAsyncGPUReadback)
                {
                    var request = AsyncGPUReadback.Request(target, 0, TextureFormat.RGBA32, null);
                    float deadline = Time.realtimeSinceStartup + 5f;
                    while (!request.done && Time.realtimeSinceStartup < deadline) yield return null;
                    if (!request.done || request.hasError)
                    {
                        LastError = request.done ? "AsyncGPUReadback error" : "AsyncGPUReadback timed out";
                        Debug.LogWarning("TimelapseRecorder: " + LastError);
                        yield break;
                    }
                    // Copies the data out of the request's native buffer into a managed array the
                    // worker can use.
                    pixels = request.GetData<byte>().ToArray();
                }
                else
                {
                    // The synchronous fallback temporarily binds the target as the active render
                    // texture and restores the previous one afterwards.
                    var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
                    var prev = RenderTexture.active;
                    RenderTexture.active = target;
                    tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                    RenderTexture.active = prev;
                    pixels = tex.GetRawTextureData();
                    Destroy(tex);
                }
            }
            finally
            {
                // Covers the timeout, render-failure, and destroyed-during-wait early exits too.
                if (shotCamera != null && shotCamera.targetTexture != null) shotCamera.targetTexture = null;
                // activeTarget is cleared only if it still refers to this shot's texture.
                if (activeTarget == target) activeTarget = null;
                RenderTexture.ReleaseTemporary(target);
            }

            // An empty readback produces no file and no error message.
            if (pixels == null || pixels.Length == 0) yield break;

            // Everything the worker needs is copied into locals, including the store folder, so
            // the lambda reads only these and the pixel array.
            var rootFolder = TimelapseStore.Folder;
            var spec = item.Spec;
            var worldKey = item.WorldKey;
            var siteId = item.SiteId;
            var clock = item.Clock;
            var slot = item.Slot;
            var isFirst = item.IsFirst;

            // Encode and save off the main thread.
            Interlocked.Increment(ref inFlightWrites);
            var saveTask = Task.Run(() =>
            {
                try
                {
                    // The format matches the RGBA32 sRGB readback; quality is 90.
                    var jpg = ImageConversion.EncodeArrayToJPG(pixels, GraphicsFormat.R8G8B8A8_SRGB, (uint)width, (uint)height, 0, 90);
                    var result = TimelapseStore.SaveFrame(worldKey, siteId, spec, jpg, width, height,
                        clock.Day, clock.Hour, slot, isFirst, rootFolder: rootFolder);
                    // The third item of SaveFrame's result is the saved path.
                    return (ok: true, path: result.Item3, error: (string)null);
                }
                catch (Exception ex)
                {
                    return (ok: false, path: (string)null, error: ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    Interlocked.Decrement(ref inFlightWrites);
                }
            });
            while (!saveTask.IsCompleted) yield return null;
            var (ok, path, error) = saveTask.Result;
            if (ok)
            {
                // A successful save clears any earlier error.
                LastError = null;
                LastFramePath = path;
                CapturedCount++;
                Debug.Log("TimelapseRecorder: saved " + (isFirst ? "first" : "scheduled") + " frame " + width + "x" + height + " -> " + path);
            }
            else
            {
                LastError = error;
                Debug.LogWarning("TimelapseRecorder: failed to encode/save frame (" + error + ").");
            }
        }

        /// <summary>
        /// Collects the mark renderers from HideMarks, then this camera's own item tree and the
        /// ghost previews, into one list that CaptureOne turns back on.
        /// </summary>
        private List<Renderer> HideForShot(Spec spec)
        {
            var hidden = PhotoHost.HideMarks();
            var decor = bootstrap?.View?.Decor;
            if (decor != null)
            {
                HideTree(decor.ItemRoot(spec.Cell, spec.N), hidden);
                if (decor.GhostRoot is { } ghostRoot) HideTree(ghostRoot.gameObject, hidden);
            }

            return hidden;
        }

        private static void HideTree(GameObject root, List<Renderer> hidden)
        {
            if (root == null) return;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers already forced off are skipped and never added to the list, so
                // restoring them later cannot show something hidden elsewhere.
                if (renderer == null || renderer.forceRenderingOff) continue;
                renderer.forceRenderingOff = true;
                hidden.Add(renderer);
            }
        }
    }
}
