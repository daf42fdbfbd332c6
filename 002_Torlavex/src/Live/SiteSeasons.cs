/*
 * Works out the shown sky each frame from the server clock, the world's calendar and the site's
 * climate. Update is the only step that writes the sky values. It finds the shown day from the
 * clock, a held day or a month pick, then draws today's, yesterday's and tomorrow's weather.
 * Launch flags, test seams and player choices may override that weather, and the result is blended
 * by the minute into rain, wet ground, rainbow, cover and air. Two kinds of smoothing share its
 * state: a player choice opens a settle window during which values move at a fixed rate, and a
 * jump of the shown day snapshots the outputs and crossfades from them over DayTurnSeconds. Values
 * read before the first Update, or while Live is false, are neutral.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using static Torlavex.Play.Calendar;
using static Torlavex.Play.Rain;
using Torlavex.World;
using UnityEngine;
using Calendar = Torlavex.Play.Calendar;

namespace Torlavex.Live
{
    /// <summary>
    /// The world's months and weather, answering what the land looks like now: where
    /// the season is in the year, today's rain and tomorrow's, and the crossfades
    /// between them.
    /// </summary>
    public sealed class SiteSeasons
    {
        /// <summary>A chosen sky eases across its whole range in this long.</summary>
        const float ChoiceEaseSeconds = 1.2f;
        /// <summary>How long a new choice counts as still settling.</summary>
        const float ChoiceApplySeconds = 1.5f;
        /// <summary>How long a jump of the sky's day crossfades.</summary>
        public const float DayTurnSeconds = 20f;

        /// <summary>
        /// serverNow returns milliseconds and is floored into the moment on each Update; realNow
        /// returns seconds and times every settle window and crossfade.
        /// </summary>
        readonly Func<double> serverNow, realNow;
        readonly Func<JObject> world;
        readonly SiteData site;
        readonly bool rainNow, cloudyDay, sunnyDay;
        /// <summary>The minute the held storm began; from then it runs in real time.</summary>
        long? rainNowStart;
        /// <summary>The real moment the storm began, for running it on from there.</summary>
        double? rainNowSince;
        /// <summary>
        /// yesterday is the weather of the day before SkyDay, feeding the after-midnight tail of
        /// its rain and the morning's cloud cover. choiceRainSince is the real second a Rain choice
        /// was made, and choiceEaseUntil is when the current settle window ends.
        /// </summary>
        Weather yesterday; double choiceRainSince, choiceEaseUntil;
        (long day, double minute)? lastMoment;
        (float shower, float wet, float rainbow, float cover, float air, double since)? turnFrom;
        bool tutorialClearDay, sunShowers;
        /// <summary>The most cloud cover a sun-showers sky draws.</summary>
        public const float SunShowerCover = 0.25f;
        /// <summary>How much water a cell of a sunny day's shower carries.</summary>
        public const float SunShowerCellCover = 0.2f;
        readonly long dayShift;

        public SiteData Site { get { return site; } }
        public double NowMs { get { return serverNow(); } }
        public bool Live { get; private set; }

        public Field Field { get; private set; }
        public Moment Moment { get; private set; }
        /// <summary>The day being shown — not the calendar's, once a month is picked.</summary>
        public Date Date { get; private set; }
        public Weather Today { get; private set; }
        public Weather Tomorrow { get; private set; }
        public float Hour { get; private set; }
        public int DayOfYear { get; private set; }
        public long Year { get; private set; }

        public float Shower01 { get; private set; }
        /// <summary>How much of the sky today's clouds cover.</summary>
        public float Cover01 { get; private set; }
        public float Wet01 { get; private set; }
        /// <summary>The rainbow's own strength.</summary>
        public float Rainbow01 { get; private set; }
        /// <summary>How much of the season's clouds the sky keeps: none on a chosen clear day.</summary>
        public float CloudKeep01 { get; private set; }
        public bool SunDown { get; set; }

        /// <summary>What the player asked for: the season's own sky, or one day that wins out.</summary>
        public enum SkyChoice
        {
            World,
            /// <summary>A day with no cloud anywhere — the honest sunny day.</summary>
            Clear,
            /// <summary>One day's sun through the season's own clouds — the demo's clear day.</summary>
            Sunny,
            Cloudy,
            Rain,
        }

        public SkyChoice WeatherChoice { get; private set; }

        /// <summary>The tutorial's clear day: no clouds and no rain, yesterday and
        /// tomorrow alike, while the world's own sky is chosen.</summary>
        public bool TutorialClearDay
        {
            get { return tutorialClearDay; }
            set
            {
                // Setting the same value returns early, so it does not restart the settle window.
                if (tutorialClearDay == value) return;
                tutorialClearDay = value;
                choiceEaseUntil = realNow() + ChoiceApplySeconds;
            }
        }

        /// <summary>A sunny day's showers, for tutorial play: the season's own sky
        /// with its clouds thinned and its showers carrying only a fifth of their
        /// water.</summary>
        public bool SunShowers
        {
            get { return sunShowers; }
            set
            {
                if (sunShowers == value) return;
                sunShowers = value;
                choiceEaseUntil = realNow() + ChoiceApplySeconds;
            }
        }
        /// <summary>Test seam: forces the sun-showers flag.</summary>
        public bool? SunShowersForTest { get; set; }
        /// <summary>Test seam: the day's weather set without a clock.</summary>
        public Weather? TodayForTest { get; set; }
        /// <summary>Whether today's sky is the sun-showers sky: the flag is on, the
        /// world's own sky is chosen and no cloudy day is forced.</summary>
        public bool SunShowerSky
        {
            get { return (SunShowersForTest ?? SunShowers) && WeatherChoice == SkyChoice.World && !cloudyDay; }
        }
        /// <summary>The shower strength under the sky's cover: thinned on a
        /// sun-showers sky.</summary>
        public float ShowerCover01
        {
            get
            {
                if (!SunShowerSky) return Shower01;
                // A shower of 0.8 under a sun-showers sky reads as 0.16.
                return Shower01 * SunShowerCellCover;
            }
        }
        /// <summary>1..12 when a month has been picked, else null (the season's own month).</summary>
        public int? MonthChoice { get; private set; }

        /// <summary>Whether a recent choice is still settling, during which the sky
        /// eases rather than jumps.</summary>
        public bool ChoiceApplying { get { return realNow() < choiceEaseUntil; } }

        /// <summary>
        /// True only while a day-turn crossfade runs; it clears when the fade completes or when a
        /// choice starts settling.
        /// </summary>
        public bool DayTurning { get { return turnFrom != null; } }

        /// <summary>Jump to the current hour with no easing — for a time jump.</summary>
        public void ShowHourAtOnce() { lastMoment = null; turnFrom = null; }

        /// <summary>The day the sky is presenting — the clock's day, or the day a
        /// month pick has brought into view. Name and date agree with this.</summary>
        public long SkyDay { get; private set; }

        /// <summary>The day's air depth this frame, eased from yesterday's across the
        /// morning unless a day is chosen.</summary>
        public float Air { get; private set; }

        /// <summary>A day the sky holds still while the hour runs on; null follows the clock.</summary>
        public long? HeldDay { get; set; }

        /// <summary>The day a calendar date names — `YYYY-MM-DD`, null for anything
        /// else. The same civil calendar the months below run on, so naming a day is
        /// naming the day the sky will show, not an offset from the clock.</summary>
        public static long? DayOf(string text)
        {
            // A null text stays null and TryParseExact rejects it; padded text is trimmed first.
            // The result counts whole days from 1970-01-01, so 1970-01-02 gives 1 and earlier
            // dates come out negative.
            if (!DateTime.TryParseExact(text != null ? text.Trim() : null, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                return null;
            return (long)(d - new DateTime(1970, 1, 1)).TotalDays;
        }

        public static string DateText(long day)
        {
            Date d = Calendar.CivilDate(day);
            // Zero-pads to YYYY-MM-DD, the form DayOf reads back.
            return string.Format("{0:0000}-{1:00}-{2:00}", d.Year, d.Month, d.Day);
        }

        /// <summary>A launch flag's day, else null — a warning when one is given but
        /// isn't a date, since a determinism tester typing it wants to hear of the typo.</summary>
        public static long? LaunchDay(string flag)
        {
            string text = LaunchArguments.Value(flag);
            // An absent flag returns null without a warning; only a present but unparsable value
            // is reported.
            if (text == null) return null;
            long? day = DayOf(text);
            if (day == null) Debug.LogWarning("Sky: " + flag + " takes a date as YYYY-MM-DD; '" + text + "' is not one, so the calendar's day stays.");
            return day;
        }

        // ----------------------------------------------------------------- public

        /// <summary>True on a wet day, from the day's own model.</summary>
        public bool Wet { get; private set; }
        public long ScaleTenths { get; private set; }

        public string MonthWord { get { return Live ? Calendar.MonthWords[Date.Month - 1] : null; } }

        public string WeatherLine
        {
            get
            {
                if (!Live) return null;
                // After sundown or on a Clear choice the sky reads clear, otherwise sunny. Rain
                // outranks cloud, and the tomorrow suffix only appears on the world's own sky.
                string clear = SunDown || WeatherChoice == SkyChoice.Clear ? "clear" : "sunny";
                string line = Today.Rain ? "rain today"
                    : Today.Cloudy ? "cloudy" : clear;
                return Tomorrow.Rain && WeatherChoice == SkyChoice.World
                    ? line + " · rain likely tomorrow" : line;
            }
        }

        public void ChooseWeather(SkyChoice choice)
        {
            WeatherChoice = choice;
            // Only a Rain choice restarts its own storm clock, which Update turns into that
            // storm's minute.
            if (choice == SkyChoice.Rain) choiceRainSince = realNow();
            choiceEaseUntil = realNow() + ChoiceApplySeconds;
        }

        // month pick: null is "as the season says", else a calendar month (1..12)
        public void ChooseMonth(int? month)
        {
            // Null clears the pick, while 0 or 13 throws before any state changes.
            if (month != null && (month < 1 || month > 12))
                throw new ArgumentOutOfRangeException("month", month, "A month is 1 to 12.");
            MonthChoice = month;
            choiceEaseUntil = realNow() + ChoiceApplySeconds;
        }

        /// <summary>The month picker's hover text: the month's name, its rain days
        /// and its cloudy days beyond the rain.</summary>
        public string MonthHover
        {
            get
            {
                if (!Live) return null;
                int m = (int)Date.Month - 1;
                // Rain days are stored in tenths and scaled by ScaleTenths over 10 with integer
                // division: 85 tenths at a scale of 15 gives 127, which shows as 13 days. Cloudy
                // days beyond rain are the unscaled difference, floored at zero.
                long rain = site.climate.rainDaysTenths[m] * ScaleTenths / 10;
                return GameText.MonthHover(MonthWord, (int)Math.Round(rain / 10d), (int)Math.Round(Math.Max(0L, site.climate.cloudyDaysTenths[m] - site.climate.rainDaysTenths[m]) / 10d));
            }
        }

        // -------------------------------------------------------------- construction

        /// <param name="serverNow">Milliseconds on the server's clock — the same
        /// rule the world's calendar runs by.</param>
        /// <param name="realNow">Seconds for the client's own easing — a crossfade
        /// plays at the same pace on any clock.</param>
        public SiteSeasons(Func<double> serverNow, Func<JObject> world, SiteData site, bool rainNow = false, bool cloudyDay = false, bool sunnyDay = false, Func<double> realNow = null)
        {
            this.serverNow = serverNow;
            // Without a realNow, easing runs on Unity's real time since startup, which ignores
            // time scale.
            this.realNow = realNow ?? (() => Time.realtimeSinceStartupAsDouble);
            this.world = world;
            this.site = site;
            this.rainNow = rainNow;
            this.cloudyDay = cloudyDay;
            this.sunnyDay = sunnyDay;
        }

        // -------------------------------------------------------------------- update

        /// <summary>Advances the sky one frame — the eased crossfades and the current
        /// calendar, against the clock unless a day is held.</summary>
        public void Update(double? skyMinute = null)
        {
            JObject w = world();
            Field? field = Calendar.Of(w);
            // With no calendar or an invalid climate, the sky is not Live and its outputs are
            // neutral: no rain, no cover and full cloud keep.
            if (field == null || !SiteData.Climate.Valid(site?.climate))
            {
                Live = false;
                Shower01 = Wet01 = Cover01 = 0f; Rainbow01 = 0f; CloudKeep01 = 1f; Wet = false;
                return;
            }
            Field = field.Value;

            // Flooring to whole milliseconds means the calendar and the wet-ground lookup see one
            // integer moment.
            long now = (long)Math.Floor(serverNow());
            uint seed = Rain.SeedOf(w);
            IReadOnlyDictionary<string, long> rules = GameplayConfig.WorldValues(w);
            // A missing rules object or a missing rule falls back to 10.
            ScaleTenths = rules != null && rules.TryGetValue("rain.scaleTenths", out long scale) ? scale : 10;
            Moment = Calendar.At(Field, now);

            // A held day overrides the clock's day, but Moment still follows the clock, so the
            // hour keeps moving.
            SkyDay = HeldDay ?? Moment.Day + dayShift;
            Date = Calendar.CivilDate(SkyDay);
            if (MonthChoice != null)
            {
                int month = MonthChoice.Value;
                // The day of the month is clamped to the picked month, and SkyDay moves by the
                // day-of-year difference within the same year. Showing 31 March and picking 2 in a
                // common year gives 28 February and moves SkyDay back 31 days.
                long day = Math.Min(Date.Day, Calendar.DaysInMonth(Date.Year, month));
                SkyDay += Calendar.DayOfYear(Date.Year, month, day) - Calendar.DayOfYear(Date.Year, Date.Month, Date.Day);
                Date = new Date(Date.Year, month, day);
            }
            DayOfYear = (int)Calendar.DayOfYear(Date.Year, Date.Month, Date.Day);
            Year = Date.Year;

            // the hour the clock shows
            Moment m = Moment;
            Hour = (float)m.Hour;

            // today's rain, tomorrow's and yesterday's, from the site
            Today = Rain.Day(seed, site.climate, SkyDay, ScaleTenths);
            Tomorrow = Rain.Day(seed, site.climate, SkyDay + 1, ScaleTenths);
            yesterday = Rain.Day(seed, site.climate, SkyDay - 1, ScaleTenths);
            Wet = Rain.Wet(Field, site.climate, seed, now, ScaleTenths);

            // Without skyMinute, the minute is the moment's whole minute plus a fraction in [0, 1)
            // taken from the milliseconds, so the blends move within a minute rather than
            // stepping.
            double minute = skyMinute ?? (m.Minute + m.Ms % (50000d / 60) * 60d / 50000d);
            if (rainNow)
            {
                // These are set once: the held storm starts at the next whole minute of its first
                // frame and keeps that start.
                rainNowStart ??= (long)minute + 1;
                rainNowSince ??= UnityEngine.Time.timeAsDouble;
                // On this path the minute runs from the storm's start at 1.2 sky minutes per
                // second of Unity's scaled time, so the hour of full rain lasts about 50 seconds.
                if (skyMinute != null) minute = rainNowStart.Value - 1 + (UnityEngine.Time.timeAsDouble - rainNowSince.Value) * 60000d / 50000d;
                Today = new Weather(true, rainNowStart, true);
            }
            // A test weather replaces all three days; yesterday keeps only its cloud, so no
            // earlier storm carries into today.
            if (TodayForTest is Weather d)
            {
                Tomorrow = Today = d;
                yesterday = new Weather(false, null, d.Cloudy);
            }
            // Only the first matching override applies. A held storm under a forced cloudy day
            // stays rainy and cloudy. The tutorial clear day needs no launch flag and the world's
            // sky chosen. A forced cloudy or sunny day makes all three days dry and the ground
            // dry.
            if (rainNow && cloudyDay)
                Today = new Weather(Today.Rain, Today.Start, true);
            else if (TutorialClearDay && !rainNow && !sunnyDay && !cloudyDay && WeatherChoice == SkyChoice.World)
                Tomorrow = yesterday = Today = new Weather(false, null, false);
            else if (cloudyDay || sunnyDay)
            {
                Tomorrow = yesterday = Today = new Weather(false, null, cloudyDay);
                Wet = false;
            }
            // The evening cover aims at tomorrow's cloud, unless a chosen sky below pins it to
            // today's.
            bool from = Tomorrow.Cloudy;
            if (WeatherChoice != SkyChoice.World)
            {
                // A chosen sky replaces today and gives yesterday the same cloud, so the morning
                // and evening cover stay flat.
                Today = WeatherChoice switch
                {
                    SkyChoice.Cloudy => new Weather(false, null, true),
                    SkyChoice.Rain => new Weather(true, 1, true),
                    _ => new Weather(false, null, false),
                };
                // A Rain choice runs its storm from the moment it was picked. With a start of 1
                // and 1.2 minutes per real second, the rain is full from about 1 to 51 seconds and
                // gone by about 63 seconds. Its rainbow appears at about 38 seconds.
                if (WeatherChoice == SkyChoice.Rain) minute = (realNow() - choiceRainSince) * 60000d / 50000d;
                yesterday = new Weather(false, null, Today.Cloudy);
                from = Today.Cloudy;
            }
            // A chosen sky takes today's air depth outright; the world's own sky passes
            // yesterday's and today's depths to DailyAir.At together with the minute.
            float air = WeatherChoice != SkyChoice.World
                ? DailyAir.Depth(seed, SkyDay, Today)
                : DailyAir.At(DailyAir.Depth(seed, SkyDay - 1, yesterday), DailyAir.Depth(seed, SkyDay, Today), minute);

            // firstFrame is true on the first Live frame and again after the sky has dropped out
            // of Live.
            bool firstFrame = !Live;
            Live = true;

            // A minute at or after 1380 followed by one under 60 counts as crossing midnight. A
            // change of shown day is a jump unless it is that crossing onto the next day. An
            // unchanged day is a jump only when the minute wrapped, as happens under a held day.
            // Going from day 14 to 15 across midnight is no jump, but a month pick is.
            bool crossMidnight = lastMoment is { } last && last.minute >= 1380.0 && minute < 60.0;
            bool jumps = lastMoment is { } before && (SkyDay != before.day ? !(crossMidnight && SkyDay == before.day + 1) : crossMidnight);
            lastMoment = (SkyDay, minute);
            // Yesterday's storm is read at the minute plus 1440, so rain that began late yesterday
            // carries on. A start at minute 1410 is full at 00:30 today, 60 minutes in.
            float shower = Mathf.Max(ShowerBlend(Today, minute), ShowerBlend(yesterday, minute + 1440.0));
            float wet = Mathf.Max(WetBlend(Today, minute), WetBlend(yesterday, minute + 1440.0));
            float rainbow = Mathf.Max(RainbowBlend(Today, minute), RainbowBlend(yesterday, minute + 1440.0));
            float cover = Today.Cloudy ? 1f : 0f;
            float night = yesterday.Cloudy ? 1f : 0f;
            float smooth = Mathf.Lerp(night, cover, 0.5f);
            float evening = Mathf.Lerp(cover, from ? 1f : 0f, 0.5f), clock = (float)minute;
            // Cover follows today's cloud all day but crossfades over the first and last hour. It
            // starts at the midpoint with yesterday at 00:00 and ends at the midpoint with
            // tomorrow at 24:00, so one day's end meets the next day's start. With yesterday
            // cloudy and today clear, cover is 0.5 at 00:00, 0.25 at 00:30 and 0 from 01:00.
            float through = clock < 60f ? Mathf.Lerp(smooth, cover, clock / 60f) : clock > 1380f ? Mathf.Lerp(cover, evening, (clock - 1380f) / 60f) : cover;
            if (SunShowerSky) through = Mathf.Min(through, SunShowerCover);
            // Only a Clear choice drops the season's clouds; every other sky keeps all of them.
            float keep = WeatherChoice == SkyChoice.Clear ? 0f : 1f;
            // While a choice settles, any day-turn crossfade is dropped and values move at a fixed
            // rate instead. The first frame takes its values outright.
            bool easing = !firstFrame && ChoiceApplying;
            if (firstFrame || easing)
            {
                turnFrom = null;
            }
            else if (jumps)
            {
                // The snapshot is taken before Air is overwritten below, so the crossfade starts
                // from last frame's values.
                turnFrom = (Shower01, Wet01, Rainbow01, Cover01, Air, realNow());
            }
            Air = air;
            // t smooths from 0 to 1 over DayTurnSeconds of real time. At 1 the snapshot is dropped
            // and the new values are written straight.
            float t = turnFrom is { } at ? Mathf.SmoothStep(0f, 1f, (float)((realNow() - at.since) / DayTurnSeconds)) : 1f;
            if (t >= 1f) turnFrom = null;
            if (turnFrom is { } turn)
            {
                Shower01 = Mathf.Lerp(turn.shower, shower, t);
                Wet01 = Mathf.Lerp(turn.wet, wet, t);
                Rainbow01 = Mathf.Lerp(turn.rainbow, rainbow, t);
                Cover01 = Mathf.Lerp(turn.cover, through, t);
                Air = Mathf.Lerp(turn.air, air, t);
                // Cloud keep is not crossfaded; it takes its target at once during a day turn.
                CloudKeep01 = keep;
                return;
            }
            // Each value moves at most unscaledDeltaTime / 1.2 per frame. Crossing the whole 0..1
            // range therefore takes 1.2 seconds at any frame rate or game time scale.
            Shower01 = easing ? Mathf.MoveTowards(Shower01, shower, KeepSeconds()) : shower;
            Wet01 = easing ? Mathf.MoveTowards(Wet01, wet, KeepSeconds()) : wet;
            Rainbow01 = easing ? Mathf.MoveTowards(Rainbow01, rainbow, KeepSeconds()) : rainbow;
            Cover01 = easing ? Mathf.MoveTowards(Cover01, through, KeepSeconds()) : through;
            CloudKeep01 = easing ? Mathf.MoveTowards(CloudKeep01, keep, KeepSeconds()) : keep;
            float KeepSeconds() { return Time.unscaledDeltaTime / ChoiceEaseSeconds; }
        }

        /// <summary>How hard a day's rain falls at a minute: gathering over the hour
        /// before it starts, full for an hour, then gone a quarter-hour later.</summary>
        static float ShowerBlend(Weather weather, double minute)
        {
            // Dry days and rain without a start give no shower. Before the start the shower
            // gathers: 0.6 of a smoothstep over the hour plus 0.4 over the last ten minutes.
            // Thirty minutes ahead gives 0.3, five minutes ahead about 0.79, and it reaches 1
            // exactly at the start.
            if (!weather.Rain || weather.Start is not long start) return 0f;
            float since = (float)(minute - start);
            if (since < -60f || since > 75f) return 0f;
            if (since < 0) return Mathf.SmoothStep(0f, 1f, (since + 60f) / 60f) * 0.6f + 0.4f * Mathf.Clamp01((since + 10f) / 10f);
            if (since <= 60f) return 1f; // the middle of the storm
            // After the full hour the shower smooths from 1 to 0 over 15 minutes, reaching 0 at
            // minute 75 to match the cutoff above.
            return 1f - Mathf.SmoothStep(0f, 1f, (since - 60f) / 15f);
        }

        /// <summary>How wet a day's ground is, from rain on it to rain dried: wetting
        /// over ten minutes, holding to the hour, then ~2h while it ebbs.</summary>
        static float WetBlend(Weather weather, double minute)
        {
            if (!weather.Rain || weather.Start is not long start) return 0f;
            float since = (float)(minute - start);
            if (since < 0 || since > 180f) return 0f;
            // The ground is fully wet ten minutes after the rain begins, then dries smoothly from
            // minute 60 to nothing at minute 180.
            if (since <= 60f) return Mathf.Clamp01(since / 10f);
            return 1f - Mathf.SmoothStep(0f, 1f, (since - 60f) / 120f);
        }

        /// <summary>The rainbow after a storm: showing three-quarters of an hour after
        /// the rain began, full over ten minutes, then fading over the next hundred.</summary>
        static float RainbowBlend(Weather weather, double minute)
        {
            if (!weather.Rain || weather.Start is not long start) return 0f; // no fresh storm, no rainbow
            // since counts from 45 minutes after the start. A 10-minute rise and a fade that holds
            // until 20 and then smooths over 100 minutes are joined by min. Full strength
            // therefore holds from 55 to 65 minutes after the start and reaches 0 at 165.
            float since = (float)(minute - start) - 45f;
            if (since < 0 || since > 120f) return 0f;
            return Mathf.Min(Mathf.Clamp01(since / 10f), 1f - Mathf.SmoothStep(0f, 1f, (since - 20f) / 100f));
        }
    }
}
