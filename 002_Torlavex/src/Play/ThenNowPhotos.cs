/*
 * Stores up to three JPEG photographs per site in a folder of their own on the device, and takes
 * those photographs with a second camera. ThenNowShoot.Run poses both cameras at a given spot,
 * lets the scene settle, reads the render target back and encodes it to a JPEG that fits the
 * per-photo limit. ThenNowPhotos.Save then checks the name and the limits and writes the file. A
 * first photo also writes photo.json with its pose. Every save ends in Trim, which removes whole
 * sites, oldest arrival first, until the folder fits MaxTotalBytes. NoteArrival keeps that arrival
 * order current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Play
{
    /// <summary>
    /// Then and now: the photographs a site keeps of itself on the device. The first photograph is filed with
    /// the pose it was taken from, so that a later arrival can take the same shot; the wins are filed beside it.
    /// </summary>
    public static class ThenNowPhotos
    {
        /// <summary>
        /// The subfolder of the device data folder that holds one folder per site, each named after
        /// its site id.
        /// </summary>
        public const string FolderName = "then-now";
        public const string FirstName = "first.jpg";
        /// <summary>
        /// Each site folder holds first.jpg, any number of win-&lt;tutorial&gt;.jpg files up to the
        /// photo limit, and this one JSON file.
        /// </summary>
        public const string MetaName = "photo.json";

        /// <summary>The most one photograph may weigh.</summary>
        public const long MaxPhotoBytes = 600 * 1000;

        /// <summary>The most photographs one site keeps.</summary>
        public const int MaxPhotosPerSite = 3;

        /// <summary>The most one site's photographs may weigh together.</summary>
        public const long MaxSiteBytes = 1600 * 1000;

        /// <summary>The most the folder may weigh before the least recently visited sites give way.</summary>
        public const long MaxTotalBytes = 12 * 1000 * 1000;

        /// <summary>
        /// Written into every meta file. ReadMeta refuses a file that carries a higher number.
        /// </summary>
        public const int FormatVersion = 1;

        /// <summary>
        /// Null until first read. Root then fills it from the device data folder.
        /// </summary>
        private static string root;

        public static string Root
        {
            get { return root ?? (root = Path.Combine(DevicePrefs.DataFolder, FolderName)); }
            // Setting a path points every method at another folder. Setting null makes the next
            // read fall back to the default.
            set { root = value; }
        }

        /// <summary>One site's folder, rejected when the id could walk the tree or name two folders at once.</summary>
        public static string SiteFolder(string siteId)
        {
            // ValidName allows no dot, slash or backslash, so the combined path always stays one
            // level under Root.
            if (!ValidName(siteId))
                throw new ArgumentException("Then and now: '" + siteId + "' is not a site id.");
            return Path.Combine(Root, siteId);
        }

        /// <summary>
        /// The file name of a tutorial's win photo; for example "bridge-1" gives
        /// "win-bridge-1.jpg", which Save accepts.
        /// </summary>
        public static string WinName(string tutorialId)
        {
            if (!ValidName(tutorialId))
                throw new ArgumentException("Then and now: '" + tutorialId + "' is not a tutorial id.");
            return "win-" + tutorialId + ".jpg";
        }

        /// <summary>The ids the game hands a photograph: short words of lowercase letters, digits, and dashes.</summary>
        public static bool ValidName(string id)
        {
            // Null, empty and anything over 64 characters are refused before the characters are
            // checked.
            if (string.IsNullOrEmpty(id) || id.Length > 64)
                return false;
            // Only ASCII a–z, 0–9 and '-' pass, so "../x", "Site" and "a b" all fail.
            return id.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-');
        }

        /// <summary>
        /// The JSON record of a first photo. Newtonsoft writes its public fields under these names,
        /// so renaming a field breaks files already written.
        /// </summary>
        public sealed class Meta
        {
            public string siteId;
            public string spotId;
            /// <summary>
            /// These values are stored as they are handed in. Nothing in this file reads them back.
            /// </summary>
            public float x, z;
            public float yaw, pitch, fov, eyeHeight;
            public float px, py, pz;    // the camera's world pose when the photo was taken
            public float rx, ry, rz, rw;

            /// <summary>The hour the photograph was taken.</summary>
            public float hour;

            /// <summary>The weather backdrop the photograph was taken under.</summary>
            public string weather;

            /// <summary>When the photo was taken (ISO, UTC).</summary>
            public string takenAt;

            /// <summary>The last time the site was arrived at (ISO, UTC).</summary>
            public string lastArrival;

            /// <summary>
            /// A deserialized file without a version field keeps this default, so it reads as the
            /// current format.
            /// </summary>
            public int version = FormatVersion;

            /// <summary>
            /// Ignored by JSON so the pose is stored once, as the seven floats below.
            /// </summary>
            [JsonIgnore]
            public Vector3 Position => new Vector3(px, py, pz);

            [JsonIgnore]
            public Quaternion Rotation => new Quaternion(rx, ry, rz, rw);

            /// <summary>
            /// Copies the vector and quaternion into the serialized floats; Position and Rotation
            /// rebuild them.
            /// </summary>
            public void SetPose(Vector3 position, Quaternion rotation)
            {
                px = position.x; py = position.y; pz = position.z;
                rx = rotation.x; ry = rotation.y; rz = rotation.z; rw = rotation.w;
            }
        }

        /// <summary>A site's file and its pose, or none when either is missing, unreadable, or written by a newer version.</summary>
        public static Meta ReadMeta(string siteId)
        {
            // An invalid id throws here from SiteFolder, outside the try block, rather than
            // returning null.
            var folder = SiteFolder(siteId);
            var path = Path.Combine(folder, MetaName);
            // A meta file without its first.jpg counts as missing, so the next arrival retakes the
            // first photo.
            if (!File.Exists(path) || !File.Exists(Path.Combine(folder, FirstName)))
                return null;
            try
            {
                var meta = JsonConvert.DeserializeObject<Meta>(File.ReadAllText(path));
                // A file whose siteId differs from the folder's id is treated as missing, the same
                // as an unreadable one.
                if (meta == null || meta.version > FormatVersion || meta.siteId != siteId)
                    return null;
                return meta;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Then and now: " + path + " cannot be read (" + e.Message + "); the next arrival takes a new first photo.");
                return null;
            }
        }

        public static byte[] Read(string siteId, string name)
        {
            var path = Path.Combine(SiteFolder(siteId), name);
            // A missing file and a failed read both give null; only the failure is logged.
            try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
            catch (Exception e) { Debug.LogWarning("Then and now: " + path + " cannot be read (" + e.Message + ")."); return null; }
        }

        /// <summary>
        /// Files a photograph: the first (under its own name, with its pose in the shared file) or a win.
        /// Null on success, otherwise why it was refused.
        /// </summary>
        public static string Save(string siteId, string name, byte[] jpeg, Meta meta = null)
        {
            // Checks run in this order, and each returns its reason before any folder is made. The
            // order is size, then name, then the pose.
            if (jpeg == null || jpeg.Length == 0) return "the photo is empty";
            if (jpeg.Length > MaxPhotoBytes)
                return string.Format("the photo has {0:N0} bytes, over the {1:N0} a photo may have", jpeg.Length, MaxPhotoBytes);
            // Accepts "first.jpg" and any "win-…jpg". Refuses "photo.json" and names such as
            // "last.jpg".
            if (name != FirstName && (name == MetaName || !name.StartsWith("win-", StringComparison.Ordinal) || !name.EndsWith(".jpg", StringComparison.Ordinal)))
                return "'" + name + "' is not a photo name";
            if (name == FirstName && meta == null)
                return "the first photo needs its pose";

            var folder = SiteFolder(siteId);
            // Created before Photos is called so the limit checks and the write below find the
            // folder.
            Directory.CreateDirectory(folder);
            // A file with the same name is left out, so re-saving a photo replaces it instead of
            // counting twice toward the limits.
            var others = Photos(siteId).Where(p => p.Name != name).ToList();
            if (others.Count + 1 > MaxPhotosPerSite)
                return string.Format("{0} has {1} photos, the most a site keeps with this one is {2}", siteId, others.Count, MaxPhotosPerSite);
            // Only .jpg files count here, not photo.json. With 500,000 and 500,000 bytes already
            // filed, a 600,000-byte photo makes exactly 1,600,000 and passes; one more byte is
            // refused.
            var bytes = others.Sum(p => p.Length) + jpeg.Length;
            if (bytes > MaxSiteBytes)
                return string.Format("{0} would have {1:N0} bytes of photos, over its {2:N0}", siteId, bytes, MaxSiteBytes);
            // The photo is written before the meta file, so a meta file written here always has
            // its first.jpg beside it.
            Write(Path.Combine(folder, name), jpeg);
            if (meta != null)
            {
                // Overwritten so the file always matches the folder and the current format, which
                // ReadMeta checks.
                meta.siteId = siteId;
                meta.version = FormatVersion;
                Write(Path.Combine(folder, MetaName), System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(meta, Formatting.Indented)));
            }
            // Trim runs after every successful save and never removes this site.
            Trim(siteId);
            return null;
        }

        /// <summary>Notes when the player arrived at the site; only the arrival time in the file changes.</summary>
        public static void NoteArrival(string siteId, DateTime when)
        {
            var meta = ReadMeta(siteId); // validates the id and that the file is there
            if (meta == null)
                return;
            // The "o" round-trip format keeps the UTC marker, which LastArrival parses back with
            // RoundtripKind.
            meta.lastArrival = when.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            // Rewrites the whole file with only lastArrival changed. A write failure is logged,
            // and the old file stays.
            try { Write(Path.Combine(SiteFolder(siteId), MetaName), System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(meta, Formatting.Indented))); }
            catch (Exception e) { Debug.LogWarning("Then and now: cannot note the arrival at " + siteId + " (" + e.Message + ")."); }
        }

        /// <summary>Removes one site's photographs entirely: the next arrival takes a new first photograph.</summary>
        public static void Forget(string siteId)
        {
            var folder = SiteFolder(siteId);
            if (!Directory.Exists(folder))
                return;
            // Only files are deleted, then the empty folder itself.
            foreach (var file in Directory.GetFiles(folder))
                File.Delete(file);
            Directory.Delete(folder);
        }

        /// <summary>The site's photograph files in name order.</summary>
        public static List<FileInfo> Photos(string siteId)
        {
            var folder = new DirectoryInfo(SiteFolder(siteId));
            // Ordinal name order puts first.jpg before the win-… files and is the same on every
            // platform.
            return folder.Exists ? folder.GetFiles("*.jpg").OrderBy(f => f.Name, StringComparer.Ordinal).ToList() : new List<FileInfo>();
        }

        public static long TotalBytes()
        {
            var folder = new DirectoryInfo(Root);
            // Counts every file in every site folder, photo.json included, but not files lying
            // directly in Root.
            return folder.Exists ? folder.GetDirectories().Sum(site => site.GetFiles().Sum(f => f.Length)) : 0;
        }

        /// <summary>Gives the least recent sites' photographs back until the folder fits; the site just photographed keeps its own.</summary>
        public static void Trim(string keep)
        {
            var folder = new DirectoryInfo(Root);
            if (!folder.Exists)
                return;
            // Oldest arrival first, with ties broken by folder name. Folders without a readable
            // meta sort as DateTime.MinValue and go first.
            var sites = folder.GetDirectories()
                              .Select(site => (site, bytes: site.GetFiles().Sum(f => f.Length), seen: LastArrival(site.Name)))
                              .OrderBy(s => s.seen)
                              .ThenBy(s => s.site.Name, StringComparer.Ordinal)
                              .ToList();
            var total = sites.Sum(s => s.bytes);
            foreach (var (site, bytes, _) in sites)
            {
                // Stops as soon as the total fits, so only as many sites go as needed.
                if (total <= MaxTotalBytes)
                    break;
                // The site just saved is skipped and stays even if the total is still over.
                if (site.Name == keep)
                    continue;
                Debug.Log(string.Format("Then and now: the photos of {0} go ({1:N0} bytes): all sites had {2:N0}, over {3:N0}.", site.Name, bytes, total, MaxTotalBytes));
                foreach (var f in site.GetFiles())
                    f.Delete();
                site.Delete();
                // The byte counts come from the scan before the loop, so the total is not
                // re-measured.
                total -= bytes;
            }
        }

        // The site's last arrival, or when its photo was taken if no arrival was noted; sites without a
        // readable file count as the oldest.
        private static DateTime LastArrival(string siteId)
        {
            // Folder names are checked first because SiteFolder would throw on a folder that is
            // not a valid id.
            if (!ValidName(siteId))
                return DateTime.MinValue;
            var meta = ReadMeta(siteId);
            // Prefers the last arrival. A site never noted falls back to when its photo was taken,
            // and a missing meta gives null.
            var text = meta?.lastArrival ?? meta?.takenAt;
            // Null or unparsable text gives MinValue, which makes the site the first to go.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                ? at.ToUniversalTime()
                : DateTime.MinValue;
        }

        private static void Write(string path, byte[] bytes)
        {
            // Bytes land in a .part file first, so a failed write leaves the old file at the path
            // untouched.
            var partial = path + ".part";
            File.WriteAllBytes(partial, bytes);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(partial, path);
        }
    }

    /// <summary>
    /// Photographs the playing site from a given pose: a second camera renders into a throwaway target while the
    /// gameplay camera holds still at the same pose. The target is read back, shown as the picture, and encoded
    /// to JPEG in a background task.
    /// </summary>
    public sealed class ThenNowShoot : IDisposable
    {
        /// <summary>
        /// 1280 × 720 RGBA32 comes to 3,686,400 bytes of pixels per photo before encoding.
        /// </summary>
        public const int Width = 1280;
        public const int Height = 720;
        private const float Aspect = (float)Width / Height;
        /// <summary>
        /// The shader global that BeforeCamera zeroes for the photo camera and AfterCamera puts
        /// back.
        /// </summary>
        private static readonly int HexAmountId = Shader.PropertyToID("_HexAmount");
        /// <summary>
        /// JPEG qualities tried in turn, highest first, until one fits MaxPhotoBytes.
        /// </summary>
        private static readonly int[] Qualities = { 85, 72, 60 };

        /// <summary>The hour of day every photograph is lit at.</summary>
        public const float PhotoHour = 12f;

        /// <summary>
        /// Source of the camera controller and lighting. Begin fails when either is missing.
        /// </summary>
        private readonly ISiteHost bootstrap;
        private readonly Vector3 position;
        private readonly Quaternion rotation;
        private readonly float fieldOfView;
        private Camera main;
        private Camera photo;
        /// <summary>
        /// The game camera's pose, rest field of view and controller state from before the shoot.
        /// Restore puts them back.
        /// </summary>
        private SiteCameraControllerState saved;
        private RenderTexture target;
        /// <summary>
        /// The global hex amount saved by BeforeCamera for AfterCamera to restore.
        /// </summary>
        private float hexAmount;
        /// <summary>
        /// True until Begin takes over the camera, so Restore does nothing before Begin or a second
        /// time.
        /// </summary>
        private bool restored = true;
        /// <summary>
        /// Only renderers this shoot turned off, so Restore never re-enables one that was already
        /// hidden.
        /// </summary>
        private readonly List<Renderer> hidden = new List<Renderer>();

        private struct SiteCameraControllerState
        {
            public bool controllerEnabled;
            public Vector3 position;
            public Quaternion rotation;
            public float fieldOfView;
        }

        public ThenNowShoot(ISiteHost bootstrap, Vector3 position, Quaternion rotation, float fieldOfView)
        {
            this.bootstrap = bootstrap;
            this.position = position;
            this.rotation = rotation;
            this.fieldOfView = fieldOfView;
        }

        /// <summary>The least time and frames the scene settles before the grab, and how long it may wait on loading plant groups beyond that.</summary>
        public const float SettleSeconds = 0.9f;
        /// <summary>
        /// The settle loop in Run waits at least this many frames as well as SettleSeconds.
        /// </summary>
        public const int SettleFrames = 8;
        public const float LoadWaitSeconds = 2f;

        public Texture2D Picture { get; private set; }
        public byte[] Jpeg { get; private set; }
        public string Error { get; private set; }
        public bool Done { get; private set; }
        /// <summary>
        /// The time from the start of Run to the readback, not counting the encode.
        /// </summary>
        public float Seconds { get; private set; }

        /// <summary>Renders the settle frames, grabs the target, and encodes it; <ref>Picture</ref> and <ref>Jpeg</ref> stay empty when nothing could be photographed, and <ref>Error</ref> then says why.</summary>
        public System.Collections.IEnumerator Run()
        {
            var started = Time.realtimeSinceStartup;
            // When Begin fails, it has already set Error through Fail; here only Done is set
            // before stopping.
            if (!Begin())
            {
                Done = true;
                yield break;
            }
            var settleUntil = started + SettleSeconds;

            var frames = 0;
            // Runs at least 8 frames and at least 0.9 s. If plant groups are still loading after
            // that, it waits until they finish or until 2.9 s after the start, whichever comes
            // first.
            while (frames < SettleFrames || Time.realtimeSinceStartup < settleUntil || (FieldHooks.PlantGroupsLoading() && Time.realtimeSinceStartup < settleUntil + LoadWaitSeconds))
            {
                RenderInBatch();
                yield return null;
                frames++;
            }
            // One more explicit render in batch mode, so the target holds a fresh frame before it
            // is read.
            RenderInBatch();

            // Without async readback support, a default request is made only as a placeholder; the
            // else branch reads synchronously.
            var readback = SystemInfo.supportsAsyncGPUReadback
                ? UnityEngine.Rendering.AsyncGPUReadback.Request(target, 0, TextureFormat.RGBA32, null)
                : default(UnityEngine.Rendering.AsyncGPUReadbackRequest);
            byte[] pixels = null;
            if (SystemInfo.supportsAsyncGPUReadback)
            {
                var until = Time.realtimeSinceStartup + 3.0f;
                // Keeps rendering and posing while the GPU works, for up to 3 s.
                while (!readback.done && Time.realtimeSinceStartup < until)
                {
                    RenderInBatch();
                    yield return null;
                }
                if (!readback.done || readback.hasError)
                {
                    Fail(readback.done ? "the GPU could not read the photo back" : "the GPU did not hand the photo back within 3 s");
                    yield break;
                }
                // Copied out here: the encode runs off the main thread.
                pixels = readback.GetData<byte>().ToArray();
            }
            else
            {
                var raw = new Texture2D(Width, Height, TextureFormat.RGBA32, false, false);
                var previous = RenderTexture.active;
                // ReadPixels reads from the active render texture, so the target is made active
                // for the read and the previous one is put back.
                RenderTexture.active = target;
                raw.ReadPixels(new Rect(0, 0, Width, Height), 0, 0, false);
                RenderTexture.active = previous;
                pixels = raw.GetRawTextureData();
                UnityEngine.Object.Destroy(raw);
            }

            // Measured before Restore and the encode, so it covers settling and the readback only.
            Seconds = Time.realtimeSinceStartup - started;
            // The game camera and lighting come back before the encode, so play resumes while the
            // JPEG is made.
            Restore();

            Picture = new Texture2D(Width, Height, TextureFormat.RGBA32, false, false) { name = "Then and now photo", wrapMode = TextureWrapMode.Clamp };
            Picture.LoadRawTextureData(pixels);
            // The second argument frees the CPU copy of the picture; the pixels array stays for
            // the encode.
            Picture.Apply(false, true);
            // Encoding runs on a worker thread. The coroutine checks for completion once a frame.
            var encode = System.Threading.Tasks.Task.Run(() => EncodeChosen(pixels));
            while (!encode.IsCompleted)
                yield return null;
            if (encode.IsFaulted)
            {
                Fail("the photo could not be encoded (" + encode.Exception?.GetBaseException().Message + ")");
                yield break;
            }
            Jpeg = encode.Result;
            // A null JPEG is not a Fail: the picture is still shown, and only Error says the photo
            // is too large.
            if (Jpeg == null)
                Error = string.Format("the photo stays over {0:N0} bytes at quality {1}", ThenNowPhotos.MaxPhotoBytes, Qualities[Qualities.Length - 1]);
            Done = true;
        }

        /// <summary>The JPEG at the first quality level of <ref>Qualities</ref> that fits the budget, or none when it is over the budget at every level.</summary>
        private static byte[] EncodeChosen(byte[] pixels)
        {
            foreach (var quality in Qualities)
            {
                // Tries quality 85, then 72, then 60, and returns the first result of at most
                // 600,000 bytes.
                var jpeg = ImageConversion.EncodeArrayToJPG(pixels, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, Width, Height, 0, quality);
                if (jpeg.Length <= ThenNowPhotos.MaxPhotoBytes)
                    return jpeg;
            }
            return null;
        }

        /// <summary>Stands the photo camera in and lights the photo hour.</summary>
        private bool Begin()
        {
            // Either a missing host or a missing view camera leaves main null and fails below.
            main = bootstrap != null ? bootstrap.CameraController?.ViewCamera : null;
            if (main == null || bootstrap.Lighting == null)
            {
                Fail("the site has no camera or light yet");
                return false;
            }
            // Cleared before anything changes, so from here on Restore undoes the shoot.
            restored = false;
            saved = new SiteCameraControllerState
            {
                controllerEnabled = bootstrap.CameraController.enabled,
                position = main.transform.position,
                rotation = main.transform.rotation,
                fieldOfView = bootstrap.CameraController.RestFieldOfView,
            };
            // Disabled so the controller does not move the camera away from the pose during the
            // shoot.
            bootstrap.CameraController.enabled = false;
            bootstrap.Lighting.PhotoHour = PhotoHour;
            bootstrap.Lighting.Apply();

            // An sRGB colour target with a 24-bit depth buffer and no MSAA; the photo camera uses
            // SMAA instead.
            target = new RenderTexture(new RenderTextureDescriptor(Width, Height, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, 24) { msaaSamples = 1 }) { name = "Then and now photo" };
            target.Create();

            var rig = new GameObject("Then and now photo camera") { hideFlags = HideFlags.DontSave };
            photo = rig.AddComponent<Camera>();
            photo.CopyFrom(main);             // the same lens, layers, and clear
            photo.targetTexture = target;
            // A higher depth makes the photo camera draw after the game camera in each frame.
            photo.depth = main.depth + 1;
            photo.aspect = Aspect;
            var gameUrp = main.GetUniversalAdditionalCameraData();
            var photoUrp = photo.GetUniversalAdditionalCameraData();
            photoUrp.renderPostProcessing = gameUrp.renderPostProcessing;
            photoUrp.renderShadows = gameUrp.renderShadows;
            photoUrp.requiresDepthOption = gameUrp.requiresDepthOption;
            photoUrp.requiresColorOption = gameUrp.requiresColorOption;
            photoUrp.volumeLayerMask = gameUrp.volumeLayerMask;
            photoUrp.dithering = gameUrp.dithering;
            photoUrp.stopNaN = gameUrp.stopNaN;
            photoUrp.antialiasing = UnityEngine.Rendering.Universal.AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            photoUrp.antialiasingQuality = UnityEngine.Rendering.Universal.AntialiasingQuality.High;
            // In batch mode the camera stays disabled and renders only when RenderInBatch calls
            // it.
            photo.enabled = !Application.isBatchMode; // in batch mode RenderInBatch renders it

            // Pose runs before every frame so nothing else can move the cameras. The two render
            // hooks touch only the photo camera, and Restore removes all three.
            Application.onBeforeRender += Pose;
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
            RenderPipelineManager.endCameraRendering += AfterCamera;
            // Posed once now, so the first frame already shows the spot.
            Pose();
            return true;
        }

        /// <summary>Holds both cameras still at the spot and hides the field marks.</summary>
        private void Pose()
        {
            if (main == null || photo == null)
                return;
            main.transform.SetPositionAndRotation(position, rotation);
            main.fieldOfView = fieldOfView;
            // The game camera takes the photo's 16:9 aspect, so the player sees the same framing
            // as the photo.
            main.aspect = photo.aspect;
            photo.transform.SetPositionAndRotation(position, rotation);
            photo.fieldOfView = fieldOfView;
            // The near plane is at most 0.3 and never farther than the game camera's.
            photo.nearClipPlane = Mathf.Min(main.nearClipPlane, 0.3f);
            // Called on every pose, so marks that appear during the shoot are hidden as well.
            HideMarks();
        }

        private void HideMarks()
        {
            foreach (var root in FieldHooks.FieldMarks())
                Hide(root);
        }

        private void Hide(Transform root)
        {
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that are already off are skipped, so the list holds only those this
                // shoot switches off.
                if (renderer.forceRenderingOff)
                    continue;
                renderer.forceRenderingOff = true;
                hidden.Add(renderer);
            }
        }

        /// <summary>Before the photo camera draws, the hex overlay and the ground ink go out of the picture.</summary>
        private void BeforeCamera(UnityEngine.Rendering.ScriptableRenderContext context, Camera camera)
        {
            if (camera != photo)
                return;
            // Saved just before zeroing, so AfterCamera can return the value the game had this
            // frame.
            hexAmount = Shader.GetGlobalFloat(HexAmountId);
            Shader.SetGlobalFloat(HexAmountId, 0f);
            GroundInk.Hide(true);
        }

        /// <summary>After the photo camera draws, the hex overlay and the ground ink return for the next frame of the game.</summary>
        private void AfterCamera(UnityEngine.Rendering.ScriptableRenderContext context, Camera camera)
        {
            if (camera != photo)
                return;
            Shader.SetGlobalFloat(HexAmountId, hexAmount);
            // The ground ink goes back to the GroundInk.HiddenByLaunch state, not simply to shown.
            GroundInk.Hide(GroundInk.HiddenByLaunch);
        }

        /// <summary>Under <c>-batchmode</c> no frame renders, so both cameras render explicitly.</summary>
        private void RenderInBatch()
        {
            if (!Application.isBatchMode || main == null || photo == null)
                return;
            // With no frames there is no onBeforeRender, so the pose is applied here before each
            // render.
            Pose();
            main.Render();
            photo.Render();
        }

        /// <summary>
        /// Sets Done and restores the scene at once; Run stops after every Fail.
        /// </summary>
        private void Fail(string why)
        {
            Error = why;
            Done = true;
            Restore();
            Debug.LogWarning("Then and now: no photo: " + why + ".");
        }

        public void Restore()
        {
            if (restored)
                return;
            restored = true;
            Application.onBeforeRender -= Pose;
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
            RenderPipelineManager.endCameraRendering -= AfterCamera;
            foreach (var renderer in hidden)
            {
                // A renderer destroyed during the shoot compares equal to null and is skipped.
                if (renderer != null)
                    renderer.forceRenderingOff = false;
            }
            hidden.Clear();
            if (main != null)
            {
                // Drops the forced 16:9 aspect so the camera follows the screen again.
                main.ResetAspect();
                main.fieldOfView = saved.fieldOfView;
                main.transform.SetPositionAndRotation(saved.position, saved.rotation);
                if (bootstrap != null && bootstrap.CameraController != null)
                    bootstrap.CameraController.enabled = saved.controllerEnabled;
            }
            if (bootstrap != null && bootstrap.Lighting != null)
            {
                // Clearing the photo hour and applying it returns the lighting to the game's own
                // hour.
                bootstrap.Lighting.PhotoHour = null;
                bootstrap.Lighting.Apply();
            }
            if (photo != null)
                UnityEngine.Object.Destroy(photo.gameObject);
            photo = null;
            if (target != null)
            {
                target.Release();
                UnityEngine.Object.Destroy(target);
            }
            target = null;
        }

        /// <summary>
        /// Restores the scene and destroys the picture unless TakePicture has already handed it
        /// out.
        /// </summary>
        public void Dispose()
        {
            Restore();
            if (Picture != null)
                UnityEngine.Object.Destroy(Picture);
            Picture = null;
        }

        /// <summary>The picture, surrendered: the caller keeps the texture and destroys it when the picture is left.</summary>
        public Texture2D TakePicture()
        {
            // After this, Picture is null, so Dispose no longer destroys the texture.
            var taken = Picture;
            Picture = null;
            return taken;
        }
    }
}
