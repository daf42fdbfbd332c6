/*
 * Computes waits before a request is retried: which statuses mean the server front is not ready,
 * how long to back off after a 429, and how to turn a Retry-After header into a bounded wait.
 * AfterRateLimit takes the base backoff from ClientStreamIds.RateLimitedWait and jitters it with a
 * random value the caller supplies. A longer server hint then overrides it.
 */
using System;

namespace Torlavex.Net;

/// <summary>
/// How a session waits out a failure it can expect to repair itself. A 429 is answered by spreading
/// requests in time, and a server's Retry-After is believed up to a cap.
/// </summary>
public static class ReconnectPolicy
{
    public const double BaseSeconds = 0.5;
    public const double CapSeconds = 30.0;

    /// <summary>The longest wait a server's Retry-After is believed for.</summary>
    public const double MaxRetryAfterSeconds = 300.0;

    /// <summary>
    /// The edge's 52x pages and the gateway answers 502 to 504: a server that had not finished starting,
    /// or had stopped.
    /// </summary>
    public static bool FrontStatus(long status) => status is 520 or 521 or 522 or 523 or 524 or 525 or 526 or 530 or 502 or 503 or 504;

    /// <summary>
    /// The wait after a 429: the rate-limited wait for this many in a row, jittered to between half and
    /// all of it, or longer when the server's Retry-After asks for more.
    /// </summary>
    public static TimeSpan AfterRateLimit(int inARow, TimeSpan? retryAfter, double random) =>
        AtLeast(ClientStreamIds.RateLimitedWait(inARow).TotalSeconds * (0.5 + 0.5 * random), retryAfter, random);

    /// <summary>
    /// The wait after a failed request: BaseSeconds doubled for each failure in a row after the
    /// first, up to CapSeconds, jittered to between half and all of it, or longer when the
    /// server's Retry-After asks for more. Example: the third failure with random 1 waits 2 s.
    /// </summary>
    public static TimeSpan AfterFailure(int inARow, TimeSpan? retryAfter, double random) =>
        AtLeast(Math.Min(CapSeconds, BaseSeconds * Math.Pow(2, Math.Max(0, Math.Min(inARow, 30) - 1))) * (0.5 + 0.5 * random), retryAfter, random);

    static TimeSpan AtLeast(double seconds, TimeSpan? retryAfter, double random)
    {
        // The hint wins only when it is longer than the jittered wait. It then gets up to 10%
        // extra jitter and is cut at 300 s, a cap that holds only on this branch. Example: wait 2
        // s, hint 10 s, random 0.5 gives 10.5 s.
        if (retryAfter is { } hinted && hinted.TotalSeconds > seconds)
        {
            seconds = Math.Min(MaxRetryAfterSeconds, hinted.TotalSeconds * (1.0 + 0.1 * random));
        }
        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// RFC 7231 Retry-After: whole seconds, or an HTTP date. Anything unreadable is null. Capped, because
    /// the value comes off the wire and this client waits.
    /// </summary>
    public static TimeSpan? ParseRetryAfter(string header, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(header)) return null;
        header = header.Trim();

        // NumberStyles.None rejects signs, spaces and separators, so "-5" falls through to the
        // date branch and then to null.
        if (long.TryParse(header, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
        {
            return TimeSpan.FromSeconds(Math.Min(seconds, MaxRetryAfterSeconds));
        }

        if (DateTimeOffset.TryParseExact(header, "r", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var date))
        {
            // A date at or before now means retrying at once.
            return date <= now ? TimeSpan.Zero : TimeSpan.FromSeconds(Math.Min((date - now).TotalSeconds, MaxRetryAfterSeconds));
        }

        return null;
    }

    public static readonly TimeSpan QuickRetry = TimeSpan.FromMilliseconds(250);
}
