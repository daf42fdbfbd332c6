/*
 * Records the loading screen to numbered JPEG files when the player is launched with -loadingFilm.
 * Launch runs after the first scene loads: it makes a persistent object, opens the frames.tsv
 * table and starts Record. Record waits for the end of each frame and calls Capture only on frames
 * where LoadingCritters stepped its scene. Capture grabs the screen, scales and flips it into a
 * smaller texture and reads that back asynchronously; the callback writes the timing row and
 * queues a background JPEG encode. OnDestroy finishes pending readbacks and writes before closing
 * the table and releasing both textures.
 */
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Torlavex.Play
{
    public sealed class LoadingFilm : MonoBehaviour
    {
        /// <summary>
        /// Default capture width in pixels when -loadingFilmWidth is absent or not positive.
        /// </summary>
        const int CaptureWidth = 960;

        string folder;
        int width, saved;
        StreamWriter frames;
        RenderTexture screen, small;
        /// <summary>
        /// Kept so OnDestroy can wait for every queued file write.
        /// </summary>
        readonly List<Task> writes = new List<Task>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Launch()
        {
            var folder = ShotRecord.PictureFolder("-loadingFilm");
            if (folder == null)
            {
                // No folder means no film is recorded.
                return;
            }

            if (Application.isBatchMode)
            {
                Debug.LogWarning("-loadingFilm: a batch player draws no window, so no film is saved. Run the player in a window.");
                return;
            }

            var film = new GameObject("Loading film").AddComponent<LoadingFilm>();
            DontDestroyOnLoad(film.gameObject);
            film.folder = folder;
            film.width = int.TryParse(LaunchArguments.Value("-loadingFilmWidth"), out var w) && w > 0 ? w : CaptureWidth;

            Directory.CreateDirectory(folder);
            // Overwrites any earlier table; AutoFlush sends each row to disk as it is written.
            film.frames = new StreamWriter(Path.Combine(folder, "frames.tsv"), false) { AutoFlush = true };
            film.frames.WriteLine("picture\tframe\tend_s\tframe_ms");
            film.StartCoroutine(film.Record());
            Debug.Log("Loading film: saving the plain loading screen's frames to " + folder + " (-loadingFilm).");
        }

        IEnumerator Record()
        {
            var end = new WaitForEndOfFrame();
            while (true)
            {
                yield return end;
                // Frames drawn by the compositor, or while nothing steps, are not captured.
                if (LoadingCritters.LastStepFrame == Time.frameCount)
                {
                    Capture();
                }
            }
        }

        void Capture()
        {
            var viewWidth = Screen.width;
            var viewHeight = Screen.height;
            if (viewWidth <= 0 || viewHeight <= 0)
            {
                return;
            }

            // Both textures are rebuilt only when the screen size changes.
            if (screen == null || screen.width != viewWidth || screen.height != viewHeight)
            {
                if (screen != null)
                {
                    screen.Release();
                    Destroy(screen);
                }

                screen = new RenderTexture(viewWidth, viewHeight, 0, GraphicsFormat.R8G8B8A8_UNorm);

                // Never above 1, so frames are never upscaled: a 1920×1080 screen at width 960
                // gives 960×540.
                var scale = Mathf.Min(1, (float)width / viewWidth);
                if (small != null)
                {
                    small.Release();
                    Destroy(small);
                }

                // Sizes are rounded down to even numbers, at least 2: a height of 541 becomes 540.
                small = new RenderTexture(Mathf.Max(2, Mathf.RoundToInt(viewWidth * scale) & ~1),
                                          Mathf.Max(2, Mathf.RoundToInt(viewHeight * scale) & ~1), 0,
                                          GraphicsFormat.R8G8B8A8_UNorm);
            }

            ScreenCapture.CaptureScreenshotIntoRenderTexture(screen);

            if (SystemInfo.graphicsUVStartsAtTop)
            {
                // Where UVs start at the top, the copy is flipped vertically so saved rows come
                // out upright.
                Graphics.Blit(screen, small, new Vector2(1, -1), new Vector2(0, 1));
            }
            else
            {
                Graphics.Blit(screen, small);
            }

            // Numbered at capture time, so file names follow capture order however the readbacks
            // finish.
            var picture = saved++;
            // The row holds this frame's timings, not those at callback time.
            var line = string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2:0.0000}\t{3:0.00}",
                                     picture, Time.frameCount, Time.realtimeSinceStartupAsDouble, Time.unscaledDeltaTime * 1000);

            // Copied into locals so the callback keeps this capture's size even if small is later
            // rebuilt.
            var sw = small.width;
            var sh = small.height;
            var path = Path.Combine(folder, string.Format("{0:00000}.jpg", picture));
            AsyncGPUReadback.Request(small, 0, TextureFormat.RGBA32, request =>
            {
                if (request.hasError)
                {
                    // A failed readback drops the frame entirely, leaving a gap in the picture
                    // numbers.
                    return;
                }

                // The readback data is copied out, since it is valid only during the callback.
                var pixels = request.GetData<byte>(0).ToArray();
                frames.WriteLine(line);
                // Encoding at quality 90 and the file write both run off the main thread.
                writes.Add(Task.Run(() => File.WriteAllBytes(path, ImageConversion.EncodeArrayToJPG(pixels,
                    GraphicsFormat.R8G8B8A8_UNorm, (uint)sw, (uint)sh, 0, 90))));
            });
        }

        void OnDestroy()
        {
            // Pending readbacks finish first, then the queued writes, and only then is the table
            // closed.
            AsyncGPUReadback.WaitAllRequests();
            Task.WaitAll(writes.ToArray());
            frames?.Dispose();

            if (screen != null)
            {
                screen.Release();
                Destroy(screen);
            }

            if (small != null)
            {
                small.Release();
                Destroy(small);
            }
        }
    }
}
