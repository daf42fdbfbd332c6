/*
 * Runs photo mode's side of the game. PhotoHost freezes time, the wind and the worlds' clock,
 * hands the camera controller a photo lens, and drives exposure and depth of field through one
 * global Volume it creates on demand. A shot is taken by a coroutine that copies the live camera's
 * pose onto a separate shot camera and hides marks, the hex overlay and the ground ink for a
 * single render into a temporary texture. It then reads the texture back and encodes a JPEG on a
 * worker thread. PhotoSave writes that JPEG, or copies a finished time-lapse film, into the chosen
 * folder on a worker thread and reports the outcome through a callback. Take relies on
 * Freeze(true) having run, since ending the freeze destroys the shot camera and Take gives up once
 * Photo Mode is no longer active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Torlavex.CameraControl;
using Torlavex.Grass;
using Torlavex.Play;
using Torlavex.World;

namespace Torlavex.Photo
{
    /// <summary>
    /// The real <see cref="IPhotoHost"/>.
    /// </summary>
    public sealed class PhotoHost : IPhotoHost
    {
        /// <summary>
        /// The scene's site bootstrap. Found once and kept.
        /// </summary>
        private static SiteBootstrap bootstrap;

        // --- freezing the world ----------------------------------------------------------

        /// <summary>
        /// Where the camera's follow was when the shot began, so it can resume rather than exit.
        /// </summary>
        /// <remarks>Null outside the shot.</remarks>
        private (string Source, Func<Vector3?> Query)? pausedFollow;

        /// <summary>
        /// The shot camera. Null outside Photo Mode.
        /// </summary>
        /// <remarks>
        /// The live camera is never retargeted; each readback comes from this camera instead.
        /// </remarks>
        private Camera shot;

        /// <summary>
        /// The global Volume the exposure and the focus are written into. Made on first use and
        /// kept across scene loads; enabled only while a control asks for it.
        /// </summary>
        private Volume volume;

        /// <summary>
        /// The creative overrides on whichever Volume is in use. Null with it.
        /// </summary>
        private ColorAdjustments colour;

        /// <summary>
        /// The depth-of-field override on whichever Volume is in use. Null with it.
        /// </summary>
        private DepthOfField depth;

        /// <summary>
        /// Whether a time-lapse has asked that the Photo Mode Volume steps aside. Distinct from the
        /// Photo Mode Volume's own state so the two writers cannot switch each other on.
        /// </summary>
        private bool timelapseVolumeSuspended;

        /// <summary>
        /// The message offered when a shot could not be taken, whatever part of it failed.
        /// </summary>
        private const string TakeFailed = "Couldn't take the photo.";

        /// <summary>
        /// The global the ground's hex overlay is drawn with; zeroed for the shot.
        /// </summary>
        private static readonly int HexAmountId = Shader.PropertyToID("_HexAmount");


        // --- install ---------------------------------------------------------------------

        /// <summary>Registers itself as the <see cref="PhotoMode.Host"/> before the first scene loads.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // CanSave is always true here, so the host is always registered before the first scene
            // loads.
            if (PhotoSave.CanSave)
            {
                PhotoMode.Host = new PhotoHost();
            }
        }

        /// <summary>The site's camera controller.</summary>
        private static SiteCameraController CameraController()
            => Camera.main != null ? Camera.main.GetComponent<SiteCameraController>() : null;

        /// <summary>The site's bootstrap, found and cached.</summary>
        private static SiteBootstrap Bootstrap()
            => bootstrap != null ? bootstrap : bootstrap = UnityEngine.Object.FindAnyObjectByType<SiteBootstrap>();

        /// <summary>
        /// Holds the time scale in force when the freeze began, put back when it ends; it starts at
        /// 1 so an unfreeze without a freeze leaves normal speed.
        /// </summary>
        private float savedTimeScale = 1f;

        /// <inheritdoc />
        /// <remarks>
        /// Running content halts; the camera's follow pauses and resumes when the shot ends.
        /// </remarks>
        public void Freeze(bool on)
        {
            // The controller and view are looked up on each call rather than kept, so a camera or
            // bootstrap replaced since the last call is still found.
            var controller = CameraController();
            // The view is read only when a bootstrap exists; either lookup coming back null just
            // skips the steps that need it.
            var view = Bootstrap() != null ? Bootstrap().View : null;
            if (on)
            {
                savedTimeScale = Time.timeScale;
                // A zero time scale stops scaled-time motion while frames keep rendering, which is
                // why the shot's readback later waits on real time.
                Time.timeScale = 0f;
                // The storm in the grass holds its breath with the world.
                WindField.Hold();
                // The worlds' clock is held with the rest of the world rather than left to
                // Time.timeScale.
                view?.HoldWorlds(true);
                if (controller != null)
                {
                    // The returned follow is kept so ResumeFollow can pick it up again when the
                    // shot ends instead of dropping it.
                    pausedFollow = controller.PauseFollow();
                    controller.SetPhotoCamera(true);
                }
                // Only one shot camera exists at a time; Take makes one itself if the freeze ran
                // before a main camera existed.
                if (shot == null && Camera.main != null)
                {
                    shot = ShotCamera.Create(Camera.main, "Photo camera");
                }
                return;
            }

            // Time, wind and the worlds' clock are released first, then the instrument's settings
            // are reset.
            Time.timeScale = savedTimeScale;
            WindField.Release();
            view?.HoldWorlds(false);
            // Writing zero exposure and clearing focus turns both overrides off, so RefreshVolume
            // disables the Volume and the next session starts neutral.
            Exposure = 0f;
            ClearFocus();

            if (controller != null)
            {
                controller.SetPhotoCamera(false);
                controller.EndPhotoLens();
                // ResumeFollow receives null if the freeze never paused a follow, for example when
                // there was no controller when it began.
                controller.ResumeFollow(pausedFollow);
            }
            pausedFollow = null;
            if (shot != null)
            {
                // Destroying the shot camera here is what makes a Take still waiting for the end
                // of the frame fail with "the shot camera is gone".
                UnityEngine.Object.Destroy(shot.gameObject);
            }
            shot = null;
        }

        // --- the instrument --------------------------------------------------------------

        /// <inheritdoc />
        public float Lens
        {
            get
            {
                var controller = CameraController();
                // With no controller on the main camera the lens reads 42 and writes are dropped.
                return controller != null ? controller.PhotoLens : 42f;
            }
            set
            {
                var controller = CameraController();
                if (controller != null)
                {
                    // Values are clamped to LensRange: 100 becomes 70, and 5 becomes 12.
                    controller.PhotoLens = Mathf.Clamp(value, LensRange.Min, LensRange.Max);
                }
            }
        }

        /// <inheritdoc />
        public (float Min, float Max) LensRange => (12f, 70f);

        /// <inheritdoc />
        public float Exposure
        {
            // Reads zero whenever the exposure override is off, even if an older value still sits
            // in the parameter.
            get => colour != null && colour.postExposure.overrideState
                ? colour.postExposure.value
                : 0f;
            set
            {
                // Zero with nothing ever written need do nothing; zero after a change lets go of it.
                if (Mathf.Approximately(value, 0f) && volume == null)
                {
                    // Zero before any Volume exists returns here, so merely resetting exposure
                    // never creates a Volume.
                    return;
                }
                EnsureVolume();
                // Override stores the value and switches the override on; the next line switches
                // it back off for zero, so 1.5 followed by 0 leaves the parameter unused and, with
                // focus also off, the Volume disabled.
                colour.postExposure.Override(value);
                colour.postExposure.overrideState = !Mathf.Approximately(value, 0f);
                RefreshVolume();
            }
        }

        /// <inheritdoc />
        public bool FocusAt(Vector2 screen)
        {
            // Focus is measured from the live camera, not the shot camera, since the shot camera
            // only copies the live pose when a shot is taken.
            var cam = Camera.main;
            var controller = CameraController();
            if (cam == null)
            {
                return false;
            }
            var ray = cam.ScreenPointToRay(screen);
            // Whatever a collider meets is tested against the shared ground surface too, and the
            // nearer wins. The void above the site meets nothing, which keeps the focus where it was.
            float? nearest = null;
            // Colliders further than 2000 units count as a miss.
            if (Physics.Raycast(ray, out var hit, 2000f))
            {
                nearest = hit.distance;
            }
            if (controller != null && controller.GroundAlong(ray) is Vector3 surface)
            {
                float along = Vector3.Distance(ray.origin, surface);
                // Example: a collider hit at 12 and ground met at 8 gives a focus distance of 8.
                nearest = nearest.HasValue ? Mathf.Min(nearest.Value, along) : along;
            }
            if (!nearest.HasValue)
            {
                // Returning false leaves the depth-of-field settings exactly as they were.
                return false;
            }

            EnsureVolume();
            depth.mode.Override(DepthOfFieldMode.Bokeh);
            // Distances under 0.3 are raised to 0.3.
            depth.focusDistance.Override(Mathf.Max(0.3f, nearest.Value));
            // A 24 mm sensor over the camera's field of view, scaled down so the blur stays gentle.
            depth.focalLength.Override(Mathf.Clamp(
                24f / Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad / 2f) / 1.5f, 20f, 200f));
            // For a 60° field of view the focal length is 24 / tan 30° / 1.5, about 27.7 mm,
            // inside the 20 to 200 clamp; the aperture is always 2.8.
            depth.aperture.Override(2.8f);
            // RefreshVolume enables the Volume now that the mode override is on, unless a
            // time-lapse has suspended it.
            RefreshVolume();
            return true;
        }

        /// <inheritdoc />
        public void ClearFocus()
        {
            // There is nothing to clear before the Volume exists, since depth is made together
            // with it.
            if (depth == null)
            {
                return;
            }
            depth.mode.Override(DepthOfFieldMode.Off);
            // Override switched the flag on, so it is turned off again here; RefreshVolume then
            // sees focus as unused.
            depth.mode.overrideState = false;
            RefreshVolume();
        }

        /// <summary>
        /// Makes the global Volume that carries the exposure and the focus, on the first layer the
        /// main camera's volume mask sees, kept across scene loads.
        /// </summary>
        private void EnsureVolume()
        {
            // Made once per run; later calls reuse the same Volume across scenes.
            if (volume != null)
            {
                return;
            }
            var holder = new GameObject("Photo volume");
            UnityEngine.Object.DontDestroyOnLoad(holder);
            // The Volume must sit on a layer the main camera's volume mask includes, or that
            // camera ignores it; without a main camera the mask is taken as 1, meaning layer 0.
            int mask = Camera.main != null ? Camera.main.GetUniversalAdditionalCameraData().volumeLayerMask.value : 1;
            // Picks the lowest set bit: a mask of 0b1000 puts the holder on layer 3, and a mask of
            // zero leaves it on the new object's default layer.
            for (int layer = 0; layer < 32; layer++)
            {
                if ((mask & (1 << layer)) != 0)
                {
                    holder.layer = layer;
                    break;
                }
            }
            volume = holder.AddComponent<Volume>();
            volume.isGlobal = true;
            // Priority 1000 lets these overrides win over any global Volume of lower priority.
            volume.priority = 1000f;
            volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            // Both components are added with their overrides off, so the fresh Volume changes
            // nothing until a control writes to it.
            colour = volume.profile.Add<ColorAdjustments>(false);
            depth = volume.profile.Add<DepthOfField>(false);
        }

        /// <summary>
        /// Enables the Volume while a control asks for it and no time-lapse has suspended it.
        /// </summary>
        private void RefreshVolume()
        {
            if (volume == null)
            {
                return;
            }
            // Enabled only while exposure or focus is overriding and no time-lapse suspension is
            // set; either writer can turn it off but neither can force it on against the other.
            volume.enabled = !timelapseVolumeSuspended &&
                (colour.postExposure.overrideState || depth.mode.overrideState);
        }

        /// <summary>
        /// Lets a time-lapse ask that the Photo Mode Volume steps aside, or release it again.
        /// </summary>
        internal void SetTimelapseVolumeSuspended(bool suspended)
        {
            // The flag is kept apart from the overrides, so releasing the suspension brings back
            // whatever exposure and focus were set meanwhile.
            timelapseVolumeSuspended = suspended;
            RefreshVolume();
        }

        /// <summary>
        /// Hides every renderer under the field's marks and returns those it hid, so they can be
        /// shown again.
        /// </summary>
        internal static List<Renderer> HideMarks()
        {
            var hidden = new List<Renderer>();
            // Null entries from FieldMarks, such as destroyed marks, are skipped.
            foreach (Transform mark in FieldHooks.FieldMarks())
            {
                if (mark == null)
                {
                    continue;
                }
                // Inactive children are included, so a mark switched on during the shot stays
                // hidden.
                foreach (var renderer in mark.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers already forced off are neither touched nor listed, so putting the
                    // list back never shows something that was hidden beforehand.
                    if (!renderer.forceRenderingOff)
                    {
                        renderer.forceRenderingOff = true;
                        hidden.Add(renderer);
                    }
                }
            }
            return hidden;
        }

        /// <summary>
        /// Takes the shot: puts the shot camera on the live camera's view, hides the ground's hex
        /// overlay, ink and the field's marks, renders onto a temporary target, reads it back and
        /// encodes it off the main thread.
        /// </summary>
        /// <remarks>
        /// <paramref name="done"/> is answered exactly once, with the JPEG or with an error.
        /// </remarks>
        public IEnumerator Take(Action<PhotoShot> done)
        {
            // The time is taken when the coroutine starts, before any waiting, and SaveDesktop
            // later builds the file name from it.
            var result = new PhotoShot { TakenAt = DateTime.Now };
            bool answered = false;

            // Guards the callback: whichever of success, an early failure or the final finally
            // comes first answers, and every later call returns here.
            void Answer()
            {
                if (answered)
                {
                    return;
                }
                answered = true;
                done(result);
            }

            // Logs the technical step while the player only ever sees TakeFailed; the JPEG is
            // cleared so a failure never carries an image.
            void Fail(string step, Exception error = null)
            {
                Debug.LogWarning(
                    "Photo Mode: the shot failed: " + step +
                    (error != null ? " (" + error.GetType().Name + ": " + error.Message + ")" : ""));
                result.Jpeg = null;
                result.Error = TakeFailed;
                Answer();
            }

            // Declared outside the try so the outer finally can release the texture and detach the
            // camera whatever path ends the coroutine.
            RenderTexture target = null;
            Camera photoCamera = null;

            try
            {
                byte[] pixels = null;
                int width, height;

                var displayCamera = Camera.main;
                if (displayCamera == null)
                {
                    Fail("no main camera");
                    yield break;
                }
                // Made here as well as in Freeze, so a shot works even when the freeze found no
                // main camera.
                if (shot == null)
                {
                    shot = ShotCamera.Create(displayCamera, "Photo camera");
                }
                photoCamera = shot;

                (width, height) = PhotoRules.PhotoSize(Screen.width, Screen.height);
                result.Width = width;
                result.Height = height;

                // A temporary texture with a 24-bit depth buffer at the size PhotoRules.PhotoSize
                // chose for the current screen; the outer finally releases it.
                target = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);

                photoCamera.transform.SetPositionAndRotation(displayCamera.transform.position, displayCamera.transform.rotation);
                photoCamera.fieldOfView = displayCamera.fieldOfView;
                photoCamera.nearClipPlane = displayCamera.nearClipPlane;
                photoCamera.farClipPlane = displayCamera.farClipPlane;
                // The aspect follows the photo size rather than the screen, so the picture is not
                // stretched when the two differ.
                photoCamera.aspect = (float)width / height;
                photoCamera.rect = new Rect(0f, 0f, 1f, 1f);
                // The camera draws into whatever HdrCapture.For returns for the target, while the
                // target itself is what gets read back below.
                photoCamera.targetTexture = HdrCapture.For(target);

                PhotoSave.Tick();
                ShotCamera.Schedule();
                // The render waits for the end of this frame; by then Photo Mode may have ended or
                // the shot camera been destroyed, which the next two checks catch.
                yield return new WaitForEndOfFrame();

                if (photoCamera == null)
                {
                    Fail("the shot camera is gone");
                    yield break;
                }
                if (!PhotoMode.Active)
                {
                    Fail("Photo Mode ended before the shot");
                    yield break;
                }

                List<Renderer> hidden = null;
                // The current hex amount is read first so the finally can restore the exact value.
                float hexAmount = Shader.GetGlobalFloat(HexAmountId);
                bool rendered = false;
                // The inner catch turns a drawing error into a failure; the finally restores the
                // hex overlay, ink and marks whether drawing succeeded, threw or was never
                // reached.
                try
                {
                    try
                    {
                        hidden = HideMarks();
                        Shader.SetGlobalFloat(HexAmountId, 0f);
                        GroundInk.Hide(true);
                        // ShotCamera.Render's result alone decides whether the picture counts as
                        // drawn.
                        rendered = ShotCamera.Render(photoCamera);
                    }
                    catch (Exception error)
                    {
                        Fail("drawing the picture", error);
                    }
                }
                finally
                {
                    Shader.SetGlobalFloat(HexAmountId, hexAmount);
                    // Ink goes back to the HiddenByLaunch state rather than plainly shown, so ink
                    // hidden for launch stays hidden.
                    GroundInk.Hide(GroundInk.HiddenByLaunch);
                    if (hidden != null)
                    {
                        foreach (var renderer in hidden)
                        {
                            // Renderers destroyed during the render are skipped.
                            if (renderer != null)
                            {
                                renderer.forceRenderingOff = false;
                            }
                        }
                    }

                    // Detaching the camera from the target leaves the texture free to be read and
                    // released.
                    photoCamera.targetTexture = null;
                }

                // A caught drawing error has already answered, so the coroutine stops without a
                // second failure.
                if (answered)
                {
                    yield break;
                }
                if (!rendered)
                {
                    Fail("the picture could not be drawn");
                    yield break;
                }

                // AsyncGPUReadback where the platform supports it, waiting at most three seconds;
                // ReadPixels otherwise.
                if (SystemInfo.supportsAsyncGPUReadback)
                {
                    var request = AsyncGPUReadback.Request(target, 0, TextureFormat.RGBA32);
                    // The deadline uses real time because the frozen world runs at a time scale of
                    // zero; a request still pending after three seconds counts as a failure.
                    float deadline = Time.realtimeSinceStartup + 3f;
                    while (!request.done && Time.realtimeSinceStartup < deadline)
                    {
                        yield return null;
                    }
                    if (!request.done || request.hasError)
                    {
                        Fail("the picture could not be read back");
                        yield break;
                    }
                    // Copied into a managed array so the bytes outlive the request.
                    pixels = request.GetData<byte>().ToArray();
                }
                else
                {
                    // The fallback reads the active render texture synchronously and puts the
                    // previous active texture back so other rendering is unaffected.
                    var whole = new Texture2D(width, height, TextureFormat.RGBA32, false, false);
                    var previous = RenderTexture.active;
                    RenderTexture.active = target;
                    whole.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                    RenderTexture.active = previous;
                    pixels = whole.GetRawTextureData();
                    // The staging texture is destroyed as soon as its bytes are copied out.
                    UnityEngine.Object.Destroy(whole);
                }

                // The encode runs off the main thread.
                var encode = Task.Run(() => ImageConversion.EncodeArrayToJPG(
                    pixels, GraphicsFormat.R8G8B8A8_SRGB, (uint)width, (uint)height, 0, 95));
                // Polled once a frame so the main thread stays free while the worker encodes.
                while (!encode.IsCompleted)
                {
                    yield return null;
                }
                if (encode.IsFaulted)
                {
                    // GetBaseException unwraps the AggregateException the task holds, so the log
                    // names the real error.
                    Fail("the picture could not be encoded", encode.Exception?.GetBaseException());
                    yield break;
                }

                result.Jpeg = encode.Result;
                Answer();
            }
            finally
            {
                // The outer finally runs on every exit, including each yield break and any
                // exception thrown from the body.
                if (photoCamera != null && photoCamera.targetTexture != null)
                {
                    photoCamera.targetTexture = null;
                }

                if (target != null)
                {
                    RenderTexture.ReleaseTemporary(target);
                }

                // Any exit that has not yet answered, such as an exception outside the inner try,
                // still answers exactly once with a failure.
                if (!answered)
                {
                    Fail("the shot stopped early");
                }
            }
        }

        /// <inheritdoc />
        public IEnumerator Save(PhotoShot shot, System.Action<PhotoSaveResult> done)
            => PhotoSave.Save(shot, done);

        /// <inheritdoc />
        public bool AsksPermissionFirst => PhotoSave.AsksPermissionFirst;

        /// <inheritdoc />
        public void OpenSettings() => PhotoSave.OpenSettings();

        /// <inheritdoc />
        public IEnumerator PickFolder(string place, Action<string> done)
            => PhotoFolderPicker.Pick(PhotoSave.PlaceFolder(place), done);

        // --- the hand-set camera ---------------------------------------------------------

        /// <inheritdoc />
        public bool BeginAim(Vector3 eye, float yaw, float pitch, float fov)
            => PhotoMode.Active && CameraController()?.BeginAim(eye, yaw, pitch, fov) == true;

        /// <inheritdoc />
        public bool Aiming => CameraController()?.Aiming == true;

        /// <inheritdoc />
        public (float Yaw, float Pitch, float Fov) Aim
            => CameraController()?.Aim ?? (0f, 0f, Lens);

        /// <inheritdoc />
        public void EndAim() => CameraController()?.EndAim();

        /// <inheritdoc />
        public void CaptureTimelapseFirst(Torlavex.Play.TimelapseCamera.Spec camera)
            => Bootstrap()?.Timelapse?.CaptureFirst(camera);

        // --- desktop video ----------------------------------------------------------------

        /// <inheritdoc />
        public bool SaveVideoShown => Application.platform != RuntimePlatform.Android;

        // --- Photos video save --------------------------------------------------------------

        /// <inheritdoc />
        public bool SaveVideoToPhotosShown =>
            Application.platform == RuntimePlatform.IPhonePlayer ||
            (Application.platform != RuntimePlatform.Android && Torlavex.UI.InterfaceLayout.Touch);

        /// <inheritdoc />
        public bool TimelapseEncoding => TimelapseFilmBuilder.IsBusy;

        /// <inheritdoc />
        public IEnumerator SaveVideo(string mp4Path, string fileName, Action<PhotoSaveResult> done)
            => PhotoSave.SaveVideoDesktop(mp4Path, fileName, done);
    }

    /// <summary>
    /// Writes a shot or a film into the chosen folder.
    /// </summary>
    public static class PhotoSave
    {
        /// <summary>
        /// The Downloads folder in the user's home.
        /// </summary>
        public static string Downloads
        {
            // Built by joining Downloads to the user profile path; nothing here checks that the
            // folder exists.
            get => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
        }

        /// <summary>
        /// The Desktop folder through the platform's own resolution.
        /// </summary>
        public static string Desktop
        {
            get => System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
        }

        /// <summary>
        /// The folder the chooser offers for <paramref name="place"/>.
        /// </summary>
        public static string PlaceFolder(string place)
        {
            // Null, empty and "Downloads" map to Downloads, and "Desktop" maps to the desktop
            // folder; any other text is taken as a folder path and returned unchanged.
            switch (place)
            {
                case null:
                case "":
                case "Downloads":
                    return Downloads;
                case "Desktop":
                    return Desktop;
            }
            return place;
        }

        /// <summary>
        /// The folder a saved image goes into and whether that folder could be made, with
        /// <paramref name="place"/> a folder path or a place name.
        /// </summary>
        public static (string Folder, bool FellBack) DesktopFolder(string place)
            => PhotoRules.Folder(
                PlaceFolder(place), Downloads, System.IO.Directory.Exists,
                PhotoRules.IsOwnFolder(place));

        /// <summary>
        /// The destination the Photo Mode Place control offers.
        /// </summary>
        private static string Place => PhotoMode.Place;

        /// <summary>
        /// Whether a saved image or film goes to the phone's album rather than the desktop folder;
        /// exposed so the share sheet can present the action honestly.
        /// </summary>
        /// <remarks>
        /// True on iOS and Android.
        /// </remarks>
        public static bool ToAlbum
        {
            get
            {
                var platform = Application.platform;
                return platform == RuntimePlatform.IPhonePlayer || platform == RuntimePlatform.Android;
            }
        }

        /// <summary>
        /// Whether saving first waits for the user's permission; exposed so the share sheet can
        /// explain that tapping save is what asks.
        /// </summary>
        public static bool AsksPermissionFirst => false;

        /// <summary>
        /// Called before each shot; nothing needs doing here.
        /// </summary>
        public static void Tick()
        {
        }

        /// <summary>
        /// Opens the platform's own settings, where a denied permission can be granted.
        /// </summary>
        public static void OpenSettings()
        {
        }

        /// <summary>
        /// Saves a finished time-lapse into the Photos library.
        /// </summary>
        /// <remarks>
        /// Here the film stays where it is and its path is reported as the saved place.
        /// </remarks>
        public static System.Collections.IEnumerator SaveVideoToPhotos(string mp4Path, System.Action<PhotoSaveResult> done)
        {
            // A missing or empty path fails with no reason, so the player gets no specific advice.
            if (string.IsNullOrEmpty(mp4Path) || !File.Exists(mp4Path))
            {
                Debug.LogWarning("Time-lapse: film not found for Photos save (" + (mp4Path ?? "null") + ")");
                done(new PhotoSaveResult { Outcome = PhotoSaveOutcome.Failed, Reason = null });
                yield break;
            }
            // Nothing is copied: the existing film's own path is reported as where it was saved.
            done(new PhotoSaveResult
            {
                Outcome = PhotoSaveOutcome.Saved,
                Where = mp4Path
            });
        }

        /// <summary>
        /// Saves a finished time-lapse film to the chosen folder.
        /// </summary>
        /// <remarks>
        /// The file is copied off the main thread under a free name in that folder.
        /// </remarks>
        public static System.Collections.IEnumerator SaveVideoDesktop(string mp4Path, string fileName, Action<PhotoSaveResult> done)
        {
            if (string.IsNullOrEmpty(mp4Path) || !System.IO.File.Exists(mp4Path))
            {
                Debug.LogWarning("Time-lapse: film not found for desktop save (" + (mp4Path ?? "null") + ")");
                done(new PhotoSaveResult { Outcome = PhotoSaveOutcome.Failed, Reason = null });
                yield break;
            }

            // Place is read once on the main thread before the worker starts, so a later change
            // does not redirect this copy.
            string place = Place;
            // Resolves the folder the same way as DesktopFolder: the named place, with Downloads
            // as the fallback and existence checked by Directory.Exists.
            var (folder, fellBack) = PhotoRules.Folder(
                PlaceFolder(place), Downloads, System.IO.Directory.Exists,
                PhotoRules.IsOwnFolder(place));
            // GetFileName keeps only the last segment, so a name given as "clips/day.mp4" is saved
            // as "day.mp4".
            string safeName = string.IsNullOrWhiteSpace(fileName)
                ? Path.GetFileName(mp4Path)
                : Path.GetFileName(fileName);
            if (string.IsNullOrWhiteSpace(safeName))
            {
                // Used when both the given name and the film's own name are blank.
                safeName = "Torlavexation Timelapse.mp4";
            }

            // Creating the folder, choosing the name and copying all run together on a worker; the
            // copy never overwrites, since FreePath picks a name File.Exists reports as free.
            var copy = Task.Run(() =>
            {
                Directory.CreateDirectory(folder);
                string path = PhotoRules.FreePath(folder, safeName, System.IO.File.Exists);
                File.Copy(mp4Path, path, false);
                return path;
            });
            while (!copy.IsCompleted)
            {
                yield return null;
            }
            if (copy.IsFaulted)
            {
                var error = copy.Exception?.GetBaseException();
                // ReasonOf turns the exception into advice for the player, or null.
                done(new PhotoSaveResult { Outcome = PhotoSaveOutcome.Failed, Reason = ReasonOf(error) });
                yield break;
            }
            // FellBack tells the caller that the film landed in the fallback folder rather than
            // the chosen one.
            done(new PhotoSaveResult
            {
                Outcome = PhotoSaveOutcome.Saved,
                Where = copy.Result,
                FellBack = fellBack
            });
        }

        /// <summary>
        /// Saves a shot to the chosen folder, or answers a failure when there is no image.
        /// </summary>
        public static System.Collections.IEnumerator Save(PhotoShot shot, System.Action<PhotoSaveResult> done)
        {
            // A shot whose Take failed has a null Jpeg, so it ends here as Failed, with its error
            // only logged.
            if (shot?.Jpeg == null)
            {
                done(new PhotoSaveResult { Outcome = PhotoSaveOutcome.Failed, Reason = null });
                Debug.LogWarning("Photo Mode: nothing to save: " + (shot?.Error ?? "no photo"));
                yield break;
            }

            // Yielding the nested iterator runs SaveDesktop to completion inside this coroutine,
            // and SaveDesktop is what answers done.
            yield return SaveDesktop(shot, done);
        }

        /// <summary>
        /// Writes the encoded image to the save folder off the main thread.
        /// </summary>
        public static System.Collections.IEnumerator SaveDesktop(PhotoShot shot, System.Action<PhotoSaveResult> done)
        {
            string place = Place;
            // The folder is resolved on the main thread, before the worker starts.
            var (folder, fellBack) = DesktopFolder(place);

            var write = Task.Run(() =>
            {
                Directory.CreateDirectory(folder);
                // The name comes from the shot's TakenAt, and FreePath avoids replacing an earlier
                // photo that has the same name.
                string path = PhotoRules.FreePath(folder, PhotoRules.FileName(shot.TakenAt), System.IO.File.Exists);
                File.WriteAllBytes(path, shot.Jpeg);
                return path;
            });
            while (!write.IsCompleted)
            {
                yield return null;
            }

            if (write.IsFaulted)
            {
                var error = write.Exception?.GetBaseException();
                done(new PhotoSaveResult { Outcome = PhotoSaveOutcome.Failed, Reason = ReasonOf(error) });
                yield break;
            }

            done(new PhotoSaveResult
            {
                Outcome = PhotoSaveOutcome.Saved,
                Where = write.Result,
                FellBack = fellBack
            });
        }

        /// <summary>
        /// Why a failed save failed, in words the player can act on, or null where there are none.
        /// </summary>
        private static string ReasonOf(System.Exception error)
        {
            // Only a real exception is logged; a null error falls through to the default case and
            // gives no reason.
            if (error != null)
            {
                Debug.LogWarning("Photo Mode: the save failed: " + error.GetType().Name + ": " + error.Message);
            }
            // Order matters: DirectoryNotFoundException derives from IOException, so it is tested
            // before the disk-full case.
            switch (error)
            {
                case System.UnauthorizedAccessException _:
                    return "The game may not write to that folder. Choose another in the gear.";
                case System.IO.DirectoryNotFoundException _:
                    return "The folder is gone. Choose another in the gear.";
                // DiskFull checks the error code first and the message text second; any other I/O
                // failure falls through to null.
                case System.IO.IOException io when DiskFull(io):
                    return "The disk is full.";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Whether an I/O failure says no space is left, by error code where the platform has one
        /// and the standard message otherwise.
        /// </summary>
        private static bool DiskFull(System.Exception error)
            => error.HResult == unchecked((int)0x80070070) ||
               error.HResult == unchecked((int)0x80070027) ||
               error.Message.StartsWith("Disk full", System.StringComparison.OrdinalIgnoreCase) ||
               error.Message.Contains("No space left on device", System.StringComparison.Ordinal) ||
               error.Message.Contains("ENOSPC", System.StringComparison.Ordinal);

        /// <summary>
        /// Whether the platform can save at all.
        /// </summary>
        public static bool CanSave => true;
    }
}
