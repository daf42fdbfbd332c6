/*
 * Exposes screen recording and a file picker under the FeedbackCapture library name, with
 * recording always reported unavailable. Available decides once and caches both the answer and its
 * reason. Every other call consults it, so Start, Append and Finish all return that reason, Counts
 * reports nothing pending or refused, and OpenPanel returns null.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace Torlavex.UI
{
    /// <summary>
    /// Feedback captures through the native recording library. Without it, every call reports
    /// why recording is not available.
    /// </summary>
    internal static class NativeCapture
    {
        private const string Library = "FeedbackCapture";
        private const int InterfaceVersion = 1;

        /// <summary>
        /// Null until Available first runs; after that, it and problem hold the cached answer.
        /// </summary>
        private static bool? available;
        private static string problem;

        public static bool Available
        {
            get
            {
                if (available != null)
                {
                    return (bool)available;
                }

                // The reason is set before the warning, so the log line and every later Problem
                // read show the same text; caching limits the warning to the first query.
                available = false;
                problem = "Recording needs the macOS game.";
                if (available != true)
                {
                    UnityEngine.Debug.LogWarning("Feedback captures: " + problem);
                }

                return (bool)available;
            }
        }

        /// <summary>
        /// Reading Available first makes sure problem has been filled in before it is returned.
        /// </summary>
        public static string Problem => Available ? null : problem;

        private static byte[] Utf8(string text)
        {
            return Encoding.UTF8.GetBytes(text + "\0");
        }

        /// <summary>Start recording to <paramref name="path"/>. Returns the reason, or null.</summary>
        public static string Start(string path, int width, int height, int fps, int bitsPerSecond)
        {
            // Touching Available makes sure the warning is logged, even when this is the first
            // call.
            _ = Available;
            return Problem;
        }

        /// <summary>
        /// Send one frame's pixels. Returns how many frames are waiting to be encoded, -1 when the
        /// call could not be made (with the reason in <paramref name="error"/>).
        /// </summary>
        public static int Append(byte[] rgba, int width, int height, double seconds, out string error)
        {
            error = null;
            // error carries the same reason as Problem, and the -1 result marks the frame as not
            // sent.
            error = Problem;
            return -1;
        }

        /// <summary>Close the file. Returns the reason, or null.</summary>
        public static string Finish()
        {
            return Problem;
        }

        /// <summary>(frames waiting to be encoded, frames the encoder has refused).</summary>
        public static (int pending, int refused) Counts()
        {
            return (0, 0);
        }

        // ------------------------------------------------------------ open-file panel

        /// <summary>
        /// Let the player choose files. Null when the native library is not there.
        /// </summary>
        public static string[] OpenPanel(string directory, string title)
        {
            // Queries Available so the first call still logs the warning; the result is null, as
            // for a missing library.
            _ = Available;
            return null;
        }
    }
}
