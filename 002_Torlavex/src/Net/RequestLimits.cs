/*
 * Decides when one request has overrun a time budget, using progress samples the caller feeds to
 * Check together with its own clock. Any increase in uploaded or downloaded bytes resets the idle
 * timer. Once a reply byte has arrived, only the idle and total budgets apply. Before that, the
 * upload idle budget holds until the upload is done, and after that the first-byte budget.
 */
using System;

namespace Torlavex.Net;

/// <summary>
/// The time budgets of one request: a total, a wait for the first byte of the reply once the upload is
/// done, and an idle limit while data should be moving either way.
/// </summary>
public sealed class RequestLimits
{
    public const double FirstByteSeconds = 8;
    public const double IdleSeconds = 15;
    public const double TotalSeconds = 120;

    readonly double firstByte;
    readonly double idle;
    readonly double total;
    readonly double startedAt;
    double progressAt;
    ulong uploaded;
    ulong downloaded;
    bool replyStarted;
    /// <summary>
    /// NaN until the first Check that sees the upload done. It then keeps the time of the last
    /// progress, not the time of that call.
    /// </summary>
    double uploadDoneAt = double.NaN;

    public RequestLimits(double now, double totalSeconds = TotalSeconds, double firstByteSeconds = FirstByteSeconds, double idleSeconds = IdleSeconds)
    {
        startedAt = progressAt = now;
        total = totalSeconds;
        firstByte = firstByteSeconds;
        idle = idleSeconds;
    }

    public ulong Downloaded => downloaded;

    /// <summary>
    /// Records the progress seen at this moment and returns why the request has overrun a budget, or null
    /// while it is within all of them.
    /// </summary>
    public string Check(double now, ulong uploadedBytes, bool uploadDone, ulong downloadedBytes)
    {
        if (uploadedBytes > uploaded)
        {
            uploaded = uploadedBytes;
            progressAt = now;
        }

        if (downloadedBytes > downloaded)
        {
            downloaded = downloadedBytes;
            progressAt = now;
            replyStarted = true;
        }

        if (uploadDone && double.IsNaN(uploadDoneAt)) uploadDoneAt = progressAt;

        if (now - startedAt > total)
        {
            return $"the request took longer than {total:0} s in all ({Received()} received)";
        }

        if (replyStarted)
        {
            return now - progressAt > idle
                ? $"the reply stopped: no data for {idle:0} s after {Received()}"
                : null;
        }

        if (!uploadDone)
        {
            return now - progressAt > idle
                ? $"the upload stopped: no data sent for {idle:0} s after {uploaded:N0} bytes"
                : null;
        }

        // Counted from the later of upload completion and last progress. Example: the upload is
        // done at 10 s with nothing since and firstByte is 8, so at 18.5 s this reports no reply.
        return now - Math.Max(uploadDoneAt, progressAt) > firstByte
            ? $"no reply within {firstByte:0} s"
            : null;
    }

    /// <summary>
    /// Below 1 MiB the size is shown in whole KB, so 1536 bytes shows as 2 KB. From 1048576 bytes
    /// on it is shown in MB with one decimal.
    /// </summary>
    string Received() =>
        downloaded >= 1024UL * 1024UL
            ? $"{downloaded / (1024.0 * 1024.0):0.0} MB"
            : $"{downloaded / 1024.0:0} KB";
}
