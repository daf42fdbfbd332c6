/*
 * Snapshots one UnityWebRequest's byte counters and upload state into an immutable value. Its
 * three fields match the progress arguments of RequestLimits.Check.
 */
using UnityEngine.Networking;

namespace Torlavex.Net;

/// <summary>
/// What one request has actually moved, read off the UnityWebRequest while it is sending, so a transfer
/// that goes silent can be failed at its own budget instead of hanging.
/// </summary>
public readonly struct RequestInFlight
{
    public readonly ulong Uploaded;
    public readonly ulong Downloaded;

    /// <summary>
    /// Whether the body has left this machine: true when the request has no upload handler or its upload
    /// progress is complete.
    /// </summary>
    public readonly bool UploadDone;

    /// <summary>
    /// Private, so Read is the only way to fill one in. A default instance reads as nothing moved
    /// and the upload not done.
    /// </summary>
    RequestInFlight(ulong uploaded, bool uploadDone, ulong downloaded)
    {
        Uploaded = uploaded;
        UploadDone = uploadDone;
        Downloaded = downloaded;
    }

    /// <summary>
    /// Reads the request's counters; call it on the main thread.
    /// </summary>
    public static RequestInFlight Read(UnityWebRequest request) => new(
        request.uploadedBytes,
        request.uploadHandler is null || request.uploadProgress >= 1f,
        request.downloadedBytes);
}
