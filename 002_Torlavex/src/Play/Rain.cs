/*
 * Decides each day's weather as pure functions of the world seed, the day index and the site's
 * monthly climate columns, so no weather is ever stored. Day converts the day to a civil date and
 * takes three draws from that day's stream: index 0 decides rain, index 1 places the shower's
 * start, and index 2 decides extra cloud on a dry day. Wet and ShowerFalling build on Day's result
 * for a given instant, and Wet also looks back one day for overnight wetness. SeedOf reads the
 * seed that all these calls take from the world JSON.
 */
using System;
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.Play
{
    /// The day weather — all pure statics (no save: the world seed plus the
    /// day index decide it).
    ///   - A day is a rain day or a dry one, drawn off the site's rain-days
    ///     column; a rain day's shower starts somewhere in the 240 minutes
    ///     from 13:00.
    ///   - Cloudy: a dry day still draws an extra fraction,
    ///     max(cloudyDaysTenths - rainDaysTenths, 0) tenths of days out of
    ///     the month's days.
    ///   - Wet: the ground is wet from the shower's start until 06:00 the
    ///     next day.
    public static class Rain
    {
        /// <summary>
        /// Cloudy is always true on a rain day, and Start is null exactly when Rain is false.
        /// </summary>
        public readonly struct Weather
        {
            public readonly bool Rain;
            public readonly bool Cloudy;
            public readonly long? Start;
            public Weather(bool rain, long? start, bool cloudy) { Rain = rain; Start = start; Cloudy = cloudy; }
        }

        public const string Stream = "rain-day";
        /// <summary>
        /// Minutes counted from midnight, like FlushUntilMinute and the moments' Minute values they
        /// are compared against.
        /// </summary>
        public const long ShowerFromMinute = 780;
        public const long ShowerWindowMinutes = 240;
        public const long ShowerMinutes = 60;
        public const long FlushUntilMinute = 360;
        /// <summary>
        /// The scale in tenths that leaves the climate's rain days unchanged; 20 would double the
        /// rain odds.
        /// </summary>
        public const long RealScaleTenths = 10;
        public const string ScaleConstant = "rain.scaleTenths";

        /// A day's weather: the rain draw scales the site's rain days by
        /// scaleTenths (10 leaves them as they are); the shower's start and
        /// the cloudy draw come off the same day's stream.
        public static Weather Day(uint seed, SiteData.Climate climate, long day, long scaleTenths = RealScaleTenths)
        {
            Calendar.Date date = Calendar.CivilDate(day);
            long daysInMonth = Calendar.DaysInMonth(date.Year, date.Month);
            long rainTenths = climate.rainDaysTenths[(int)date.Month - 1];
            long cloudiness = climate.cloudyDaysTenths[(int)date.Month - 1];
            // The invariant culture keeps the draw id the same string under every device locale,
            // so all clients draw the same weather.
            string id = day.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Example: 9.3 rain days (93 tenths) in a 31-day month at scale 10 gives 930 / 3100 =
            // 0.3, and at scale 20 it gives 0.6.
            bool raining = Draws.At(seed, Stream, id, 0) < (double)(rainTenths * scaleTenths) / (100 * daysInMonth);
            long? start = raining ? ShowerFromMinute + (long)Math.Floor(Draws.At(seed, Stream, id, 1)
                * ShowerWindowMinutes) : null;
            // Cloud days already include the rain days, so only the surplus is drawn on dry days,
            // always at the real scale whatever scaleTenths is. For example, 150 and 93 tenths in
            // a 31-day month give 57 / 310, about 0.18.
            long extra = Math.Max(cloudiness - rainTenths, 0);
            bool cloudy = raining || Draws.At(seed, Stream, id, 2) < (double)extra / (RealScaleTenths * daysInMonth);
            return new Weather(raining, start, cloudy);
        }

        /// Whether the ground is wet at an instant: from today's shower start
        /// on, or before 06:00 after a rain day.  No calendar or an invalid
        /// climate keeps the dry ground.
        public static bool Wet(Calendar.Field? calendar, SiteData.Climate climate, uint seed, long t, long scaleTenths = RealScaleTenths)
        {
            if (calendar is not Calendar.Field field || !SiteData.Climate.Valid(climate)) return false;
            Calendar.Moment now = Calendar.At(field, t);
            Weather today = Day(seed, climate, now.Day, scaleTenths);
            // From the shower's start the ground stays wet through midnight. A dry day's null
            // Start never reaches the comparison because Rain is checked first.
            if (today.Rain && now.Minute >= today.Start) return true;
            // Before minute 360, yesterday's rain alone decides wetness, even when today is dry.
            return now.Minute < FlushUntilMinute && Day(seed, climate, now.Day - 1, scaleTenths).Rain;
        }

        /// Whether a day's shower is still falling at the given moment.
        public static bool ShowerFalling(Weather weather, Calendar.Moment moment)
        {
            // Example: a start at minute 900 means the shower is falling for minutes 900 through
            // 959.
            return weather.Rain && moment.Minute >= weather.Start && moment.Minute < weather.Start + ShowerMinutes;
        }

        /// The world's seed — an absent or non-integer randomSeed gives the
        /// fixed fallback seed.
        public static uint SeedOf(JToken world) =>
            world?["randomSeed"] is JValue v && v.Type == JTokenType.Integer ? (uint)(long)v : 1592598566u;
    }
}
