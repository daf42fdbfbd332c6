/*
 * Computes the tutorial's model clock and its sun times. Days maps wall milliseconds to a model
 * moment whose hour starts at that day's sunrise, advances through the tutorial only until
 * HoldHour, then runs freely after the win. Sunrise, dusk and dawn come from a declination
 * estimate and the hour-angle formula, and FirstNight and NightHour use them at NightSunDegrees to
 * place darkness after the win.
 */
using System;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using Calendar = Torlavex.Play.Calendar.Field;

namespace Torlavex.Live;

/// The tutorial's sky: held at mid-afternoon until the close, with slower days across it.
public static class TutorialSky
{
    public const double HoldHour = 14.0;

    /// The coral cay, used when the site centre is unreadable.
    public const double FallbackLatitude = 19.9;

    const double FallbackSunrise = 6.0;
    const double Deg = Math.PI / 180;

    /// The sun's elevation in degrees below which it is night.
    public const double NightSunDegrees = -6.0;

    /// The model-day the tutorial's sky shows at `nowMs`, null outside the tutorial.
    public static double? Days(Calendar calendar, double nowMs, Tutorial tutorial, double latitudeDegrees)
    {
        if (tutorial?.StartedAt is not { } started)
            return null;
        double elapsed = nowMs - calendar.At, before, during, after;
        if (!tutorial.Won)
        {
            before = started - calendar.At;
            during = elapsed - before;
            after = 0;
        }
        else
        {
            if (tutorial.WonCalendarMs is not { } won)
                return null;
            // Without a score time the tutorial counts as endless, so all of the won time counts
            // as before and the clock sits at the end of the hold until after adds to it.
            during = tutorial.ScoreAt is { } sc ? sc - started : double.PositiveInfinity;
            before = double.IsPositiveInfinity(during) ? won : won - during;
            after = elapsed - won;
        }
        // Each 1.2e6 ms before the tutorial is one whole model day, and one model hour is 50,000
        // ms, since 24 × 50,000 = 1.2e6.
        double day = calendar.Day + Math.Floor(before / 1.2e6);
        double sunrise = SunriseHour(day, latitudeDegrees);
        // Example: sunrise at 6 gives held = 8 × 50,000 = 400,000 ms; 100,000 ms in, the moment is
        // 400,000, a third of a day, hour 8; past 400,000 ms the hour stays at 14.
        double held = Math.Max(0, (HoldHour - sunrise) * 50_000.0);
        double moment = sunrise * 50_000.0
            + Math.Min(Math.Max(0, during), held)
            + Math.Max(0, after);
        return day + moment / 1.2e6;
    }

    public static double LatitudeOf(SiteData site) => site?.center != null ? site.center.lat : FallbackLatitude;
    public static float HourOf(double days) => (float)((days - Math.Floor(days)) * 24.0);

    /// Sunrise for `day` at a latitude, falling back to six o'clock where the sun neither rises nor sets.
    public static double SunriseHour(double day, double latitudeDegrees)
    {
        double dec = Declination(day + 0.25);
        double c = -Math.Tan(latitudeDegrees * Deg) * Math.Tan(dec);
        // At the equator c is 0, acos gives 90°, and sunrise is 12 − 6 = 6; c at or beyond ±1
        // means the sun stays up or down all day.
        return c is <= -1 or >= 1 ? FallbackSunrise : 12.0 - Math.Acos(c) / Deg / 15.0;
    }

    /// The sun's declination (radians) on a calendar day.
    static double Declination(double days)
    {
        double a = days - 10957.5, m = (357.529 + 0.98560028 * a) * Deg;
        double l = (280.459 + 0.98564736 * a + 1.915 * Math.Sin(m) + 0.02 * Math.Sin(2 * m)) * Deg;
        return Math.Asin(Math.Sin(0.40910517666747087) * Math.Sin(l));
    }

    /// The hour the sun crosses `elevationDegrees` in the morning or evening, null when it never does.
    public static double? SunHour(double day, double latitudeDegrees, double elevationDegrees, bool evening)
    {
        // Declination is taken a quarter into the day for a morning crossing and three quarters in
        // for an evening one.
        double dec = Declination(day + (evening ? 0.75 : 0.25));
        double phi = latitudeDegrees * Deg;
        double c = (Math.Sin(elevationDegrees * Deg) - Math.Sin(phi) * Math.Sin(dec))
                 / (Math.Cos(phi) * Math.Cos(dec));
        if (c is <= -1 or >= 1) return null;
        double half = Math.Acos(c) / Deg / 15.0;
        return evening ? 12 + half : 12 - half;
    }

    /// The first night after the win, dusk to dawn in model-days.
    public static (double Dusk, double Dawn)? FirstNight(Calendar calendar, Tutorial tutorial, double latitudeDegrees)
    {
        if (tutorial is not { Won: true, WonCalendarMs: { } won })
            return null;
        // Evaluating at calendar.At + won makes elapsed equal won, so after is zero and days is
        // the model moment of the win.
        if (Days(calendar, calendar.At + won, tutorial, latitudeDegrees) is not { } days)
            return null;
        double day = Math.Floor(days);
        // If that day's dusk is already behind the win moment, the first night starts on the next
        // day.
        if (SunHour(day, latitudeDegrees, NightSunDegrees, evening: true) is double set && day + set / 24 <= days)
            day++;
        if (SunHour(day, latitudeDegrees, NightSunDegrees, evening: true) is not double dusk
            || SunHour(day + 1, latitudeDegrees, NightSunDegrees, evening: false) is not double dawn)
            return null;
        return (day + dusk / 24, day + 1 + dawn / 24);
    }

    /// Whether `hour` of a calendar day is night, the sun watched at `NightSunDegrees` either side of noon.
    public static bool NightHour(double day, double hour, double latitudeDegrees)
    {
        if (hour < 12)
            return SunHour(day, latitudeDegrees, NightSunDegrees, evening: false) is double dawn && hour < dawn;
        // Where SunHour finds no crossing, the hour counts as day.
        return SunHour(day, latitudeDegrees, NightSunDegrees, evening: true) is double dusk && hour >= dusk;
    }
}
