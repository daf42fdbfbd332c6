/*
 * Runs a game clock in which a game day lasts 20 real minutes, so one game hour is 50,000 ms. New
 * anchors a Field so that the creating instant reads hour 12, with a Day that counts whole real
 * days of now shifted by the longitude's time zone. At, DayStartMs and MinuteMs convert between
 * instants and game day, minute and ms. Of reads a saved Field from world JSON, and CivilDate and
 * the month helpers turn day numbers into dates.
 */
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    public static class Calendar
    {
        public const long GameDayMs = 20 * 60 * 1000;

        public const long GameHourMs = GameDayMs / 24;

        public const long StartHour = 12;

        const long RealDayMs = 24L * 60 * 60 * 1000;

        static long FloorDiv(long a, long b)
        {
            var q = a / b;
            // Rounds toward negative infinity: FloorDiv(-7, 2) first gives -3, but the remainder
            // is -1 and the signs differ, so the result is -4.
            return a % b != 0 && a < 0 != b < 0 ? q - 1 : q;
        }

        /// One reading of the clock, so a caller needing both day and instant reads
        /// neither twice in case a tick lands between.
        public readonly struct Moment
        {
            public readonly long Day, Minute, Ms;

            public Moment(long day, long minute, long ms)
            {
                Day = day;
                Minute = minute;
                Ms = ms;
            }

            public double Hour => (double)Ms / GameHourMs;
        }

        public readonly struct Field
        {
            public readonly long Day, At;

            public Field(long day, long at)
            {
                Day = day;
                At = at;
            }
        }

        public static Field New(long now, double lon)
        {
            double zone = lon / 15, floor = System.Math.Floor(zone);
            // Rounds the zone to the nearest whole hour, with halves going up: longitude -122.4
            // gives zone -8.16, floor -9 and fraction 0.84, so -8.
            long hours = (long)(zone - floor >= 0.5 ? floor + 1 : floor);
            return new Field(FloorDiv(now + hours * 60 * 60 * 1000, RealDayMs),
                now - StartHour * GameHourMs);
        }

        public static Moment At(Field calendar, long t)
        {
            // Example: t = At + 1,250,000 gives day offset 1, ms 50,000 and minute 60, so Hour is
            // 1.0; instants before At give negative day offsets.
            var since = t - calendar.At;
            var day = FloorDiv(since, GameDayMs);
            var ms = since - day * GameDayMs;
            return new Moment(calendar.Day + day, FloorDiv(ms * 60, GameHourMs), ms);
        }

        public static long DayStartMs(Field calendar, long day) =>
            calendar.At + (day - calendar.Day) * GameDayMs;

        /// <summary>
        /// First instant of a minute, rounded up: minute 1 gives (50,000 + 59) / 60 = 834, and At
        /// maps 834 to minute 1 but 833 to minute 0.
        /// </summary>
        public static long MinuteMs(long minute) =>
            FloorDiv(minute * GameHourMs + 59, 60);

        public static System.Nullable<Field> Of(Newtonsoft.Json.Linq.JToken world)
        {
            // Returns null unless calendar is an object holding integer day and at values, each no
            // larger in magnitude than 9007199254740991.
            if (!(world?["calendar"] is JObject c)
                || !(c["day"] is JValue day) || day.Type != JTokenType.Integer
                || !(c["at"] is JValue at) || at.Type != JTokenType.Integer) return null;
            long d = (long)day, a = (long)at;
            if (System.Math.Abs(d) > 9007199254740991L || System.Math.Abs(a) > 9007199254740991L) return null;
            return new Field(d, a);
        }

        public static readonly string[] MonthWords = {"January", "February", "March",
            "April", "May", "June", "July", "August", "September", "October", "November",
            "December"};

        public readonly struct Date
        {
            public readonly long Year, Month, Day;

            public Date(long year, long month, long day)
            {
                Year = year;
                Month = month;
                Day = day;
            }
        }

        /// <summary>
        /// Splits the day count into cycles of 146097 days and counts years from March, so February
        /// ends the year and its leap day comes last; months 1 and 2 then belong to the following
        /// calendar year.
        /// </summary>
        public static Date CivilDate(long day)
        {
            var t = day + 719468;
            var cycle = FloorDiv(t, 146097);
            var rest = t - cycle * 146097;
            var years = FloorDiv(rest - FloorDiv(rest, 1460) + FloorDiv(rest, 36524)
                - FloorDiv(rest, 146096), 365);
            var inYear = rest - (365 * years + FloorDiv(years, 4) - FloorDiv(years, 100));
            var shifted = FloorDiv(5 * inYear + 2, 153);
            var month = shifted < 10 ? shifted + 3 : shifted - 9;
            return new Date(years + cycle * 400 + (month <= 2 ? 1 : 0), month,
                inYear - FloorDiv(153 * shifted + 2, 5) + 1);
        }

        public static bool LeapYear(long year) =>
            year % 4 == 0 && (year % 100 != 0 || year % 400 == 0);

        public static long DaysInMonth(long year, long month) => month == 2
            ? LeapYear(year) ? 29 : 28
            : month == 4 || month == 6 || month == 9 || month == 11 ? 30 : 31;

        public static long DayOfYear(long year, long month, long day)
        {
            var d = day;
            // Adds up the lengths of the earlier months: in a leap year, month 3 day 1 gives 31 +
            // 29 + 1 = 61.
            for (var m = 1L; m < month; m++) d += DaysInMonth(year, m);
            return d;
        }
    }
}
