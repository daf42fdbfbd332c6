/*
 * Loads a texture from a file path behind one handle: asynchronously in play mode and immediately
 * otherwise. Start either sends a UnityWebRequest for a file URI or decodes the bytes at once
 * through DecodeNow. IsDone reports completion, and Take returns the texture or throws with the
 * path and the reason. Take disposes the request, so each handle is taken once.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Torlavex
{
    /// A texture read from a file.
    ///
    /// Decoding a PNG and then copying it to the graphics card are most of what a texture costs.
    /// In play, UnityWebRequest does both, so what is left on the main thread is only taking the
    /// result.
    ///
    /// Outside play mode the file is decoded at once, where it stands.
    public sealed class TextureLoad
    {
        /// <summary>
        /// Null for a handle decoded at once; that handle's outcome is in decoded or error instead.
        /// </summary>
        readonly UnityWebRequest request;
        readonly string path;
        Texture2D decoded;
        string error;

        TextureLoad(UnityWebRequest request, string path) { this.request = request; this.path = path; }

        /// The one that is called. Mipmaps and linearity mean what they mean in Texture2D, and a
        /// readable texture is one the caller may keep and rewrite afterwards.
        public static TextureLoad Start(string path, bool readable, bool mipmaps = true, bool linear = false)
        {
            if (!Application.isPlaying)
            {
                return DecodeNow(path, readable, mipmaps, linear);
            }
            var parameters = DownloadedTextureParams.Default;
            parameters.readable = readable;
            parameters.mipmapChain = mipmaps;
            parameters.linearColorSpace = linear;
            // The full path becomes a file URI so that UnityWebRequest can read the local file.
            var sent = UnityWebRequestTexture.GetTexture(new Uri(Path.GetFullPath(path)).AbsoluteUri, parameters);
            // The returned operation is not kept; completion is read later through request.isDone.
            sent.SendWebRequest();
            return new TextureLoad(sent, path);
        }

        /// <summary>
        /// A handle without a request was already finished when it was made.
        /// </summary>
        public bool IsDone => request == null || request.isDone;

        static TextureLoad DecodeNow(string path, bool readable, bool mipmaps, bool linear)
        {
            var attempt = new TextureLoad(null, path);
            try
            {
                // The 2×2 size is only a starting point; LoadImage resizes the texture to the
                // image's dimensions.
                var bytes = File.ReadAllBytes(path);
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps, linear)
                {
                    name = Path.GetFileName(path),
                };
                // markNonReadable drops the CPU copy after upload when the caller did not ask for
                // a readable texture.
                if (ImageConversion.LoadImage(texture, bytes, markNonReadable: !readable))
                {
                    attempt.decoded = texture;
                }
                else
                {
                    // A failed decode destroys the texture, so no empty one is left behind.
                    UnityEngine.Object.DestroyImmediate(texture);
                    attempt.error = "the file is not an image Unity can decode";
                }
            }
            catch (Exception e)
            {
                attempt.error = e.Message;
            }
            return attempt;
        }

        /// The texture. It must be taken from the thread that built the request — IsDone is what
        /// says when.
        public Texture2D Take()
        {
            if (request == null)
            {
                if (decoded == null)
                {
                    throw new InvalidDataException($"Cannot decode texture {path}: {error}.");
                }
                return decoded;
            }
            try
            {
                // A failed request throws, and the finally block still disposes it.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    throw new InvalidDataException($"Cannot decode texture {path}: {request.error}.");
                }
                var texture = DownloadHandlerTexture.GetContent(request);
                texture.name = Path.GetFileName(path);
                return texture;
            }
            finally
            {
                // Disposed after every Take, whether it succeeds or not, so each handle is taken
                // once.
                request.Dispose();
            }
        }
    }
}
