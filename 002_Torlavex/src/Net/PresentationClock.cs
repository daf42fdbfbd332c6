/*
 * Turns raw server timestamps in milliseconds into a smooth presented time. Now advances its own
 * value by the local time elapsed, then nudges it toward the raw value by a bounded amount, or
 * jumps straight to the raw value when that is over a second ahead. WorldNow can freeze the value,
 * and Reset makes the next call start again from the raw value. One lock guards all state.
 */
using System;
using System.Diagnostics;

namespace Torlavex.Net;

/// <summary>
/// The server's clock on this machine, steadied: the last server time plus the wall time since, slewed
/// toward the server's value and snapped when it runs too far ahead.
/// </summary>
public sealed class PresentationClock
{
    public const double SlewSeconds = 1.0;
    public const double MaxSlew = 0.1;
    public const double SnapMs = 1000;

    readonly Func<double> realSeconds;
    readonly object gate = new();
    double value = double.NaN;
    double lastReal;
    double heldAt = double.NaN;

    public PresentationClock(Func<double> realSeconds = null)
    {
        this.realSeconds = realSeconds
            ?? (() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
    }

    public double Now(double rawMs)
    {
        lock (gate)
        {
            var real = realSeconds();
            if (double.IsNaN(value))
            {
                value = rawMs;
                lastReal = real;
                return value;
            }

            // SnapMs also serves here as milliseconds per second. A real clock that goes backwards
            // counts as no time passing.
            var advance = Math.Max(0, real - lastReal) * SnapMs;
            lastReal = real;
            var predicted = value + advance;
            var error = rawMs - predicted;

            if (error > SnapMs)
            {
                value = rawMs;
                return value;
            }

            var limit = MaxSlew * advance;
            // Example: 100 ms have passed and raw is 50 ms ahead. The error is scaled by 0.1 to 5
            // ms, which is within the 10 ms limit, so the value moves by 105 ms. A raw value that
            // is behind is slewed, never snapped.
            var correction = advance <= 0 ? 0 : Math.Clamp(error * Math.Min(1, advance / SnapMs), -limit, limit);
            value = predicted + correction;
            return value;
        }
    }

    /// <summary>
    /// The clock a world presents. Hold freezes the value the first holding call read, until the next
    /// call that does not hold.
    /// </summary>
    public double WorldNow(double rawMs, bool hold)
    {
        lock (gate)
        {
            var now = Now(rawMs);
            if (!hold)
            {
                heldAt = double.NaN;
                return now;
            }

            if (double.IsNaN(heldAt)) heldAt = now;
            return heldAt;
        }
    }

    public void Reset()
    {
        lock (gate)
        {
            value = heldAt = double.NaN;
        }
    }
}
