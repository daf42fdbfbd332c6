/*
 * Before the first scene loads, optionally resizes the async upload buffer from a launch argument
 * and logs the buffer size and time slice then in effect.
 */
using System.Globalization;
using UnityEngine;

namespace Torlavex
{
    /// <summary>Sizes the async upload buffer from -asyncUploadMB (2 to 2047 MB) and logs the
    /// buffer and time slice in use.</summary>
    internal static class AsyncUploadSetting
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Apply()
        {
            // -asyncUploadMB <n> sizes the buffer; otherwise the quality level's size stands.
            var custom = int.TryParse(LaunchArguments.Value("-asyncUploadMB"),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var mb) && mb >= 2 && mb <= 2047;
            // A missing, non-numeric or out-of-range value, such as 4096, leaves custom false, so
            // the quality level's size stays and the log names that level instead.
            if (custom) QualitySettings.asyncUploadBufferSize = mb;
            Debug.Log($"Async upload: buffer {QualitySettings.asyncUploadBufferSize} MB, " +
                $"time slice {QualitySettings.asyncUploadTimeSlice} ms"
                + (custom ? " (-asyncUploadMB)." : $" (quality level {QualitySettings.names[QualitySettings.GetQualityLevel()]})."));
        }
    }
}
