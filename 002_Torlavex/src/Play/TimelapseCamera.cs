/*
 * Reads timelapse camera placements out of world JSON into Spec records, then decides from a game
 * clock when each camera's photo is due and at what pixel size. FromWorld builds the sorted camera
 * list, and ClockFrom turns either a sky day count or the lighting hour into a GameClock. DueSlot,
 * CurrentSlotIfInside and ShouldPreWarm then compare that clock with each camera's hour and the
 * interval from IntervalHours. Slots are absolute hour counts from day zero, so a caller that
 * stores the last slot taken for each camera gets each slot at most once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using UnityEngine;

namespace Torlavex.Play
{
    public static class TimelapseCamera
    {
        public const string SkillId = "photos-timelapse";
        public const string UnlockKey = "timelapse.unlocked";
        public const float LensHeight = 1.15f;
        public const int DefaultHour = 12;
        public const int PitchMin = -80;
        public const int PitchMax = 85;
        public const int FovMin = 10;
        public const int FovMax = 90;
        public const int JpegQuality = 90;
        public const int DesktopWidth = 2560;
        public const int DesktopHeight = 1440;
        public const int MobileWidth = 1920;
        public const int MobileHeight = 1080;
        public const int MinWidth = 1920;
        public const int MinHeight = 1080;
        public const int MaxWidth = 3840;
        public const int MaxHeight = 2160;
        public const int DefaultIntervalHours = 24;
        public const string IntervalHoursKey = "timelapse.intervalHours";
        public const string IntervalFlag = "-timelapseEveryHours";
        public const string SizeFlag = "-timelapseSize";
        public const float CaptureWindowHours = 0.25f;
        public const float PreWarmHours = 0.08f;
        /// <summary>
        /// Session value that outranks both the launch flag and the saved preference in
        /// IntervalHours; null lets those apply.
        /// </summary>
        public static int? RunIntervalHours;

        /// <summary>
        /// NormalizeInterval snaps every request to one of these values, and their order decides
        /// ties.
        /// </summary>
        public static readonly int[] AllowedIntervals = { 24, 12, 6, 4, 3, 2, 1 };

        public sealed class Spec
        {
            public string Cell;
            public long N;
            public long X;
            public long Z;
            public long? Floor;
            public long? On;
            public int Yaw;
            public int Pitch;
            public int Fov;
            public int Hour;
            public Vector3? Foot;

            /// <summary>
            /// CameraKey names the camera by cell and item number. PoseKey also carries position,
            /// floor, mount and aim, so it changes whenever that same camera is moved or re-aimed.
            /// A null Floor or On leaves an empty segment, and invariant formatting keeps the key
            /// the same in every locale.
            /// </summary>
            public string CameraKey => Cell + "/" + N;
            public string PoseKey => FormattableString.Invariant(
                $"{Cell}:{X},{Z}:{(Floor.HasValue ? Floor.Value.ToString(CultureInfo.InvariantCulture) : "")}:{(On.HasValue ? On.Value.ToString(CultureInfo.InvariantCulture) : "")}:{Yaw},{Pitch},{Fov}");
        }

        public static bool Unlocked(JToken world) => Decor.CameraUnlocked(world);
        public static Vector3 Eye(Vector3 foot) => foot + Vector3.up * LensHeight;

        public static string HourText(int hour)
        {
            // Any hour is first wrapped into 0..23, so -1 reads as 11 PM; 0 is Midnight, 12 is
            // Noon, 13 becomes 1 PM and 9 stays 9 AM.
            hour = (hour % 24 + 24) % 24;
            if (hour == DefaultHour) return "Noon";
            if (hour == 0) return "Midnight";
            return hour >= DefaultHour ? (hour - DefaultHour) + " PM" : hour + " AM";
        }

        public static int NormalizeInterval(int hours)
        {
            // Non-positive input falls back to 24. Otherwise the nearest allowed value wins, and
            // the strict comparison keeps the earlier, longer entry on a tie: 5 gives 6, 8 gives
            // 6, 9 gives 12 and 18 gives 24.
            if (hours <= 0) return DefaultIntervalHours;
            int best = DefaultIntervalHours, bestDelta = int.MaxValue;
            foreach (int a in AllowedIntervals)
            {
                int d = Math.Abs(a - hours);
                if (d < bestDelta) { bestDelta = d; best = a; }
            }
            return best;
        }

        public static int IntervalHours
        {
            get
            {
                // The run value comes first, then the launch flag parsed with invariant culture,
                // then the saved preference with a default of 24; every source goes through
                // NormalizeInterval.
                if (RunIntervalHours.HasValue) return NormalizeInterval(RunIntervalHours.GetValueOrDefault());
                int pre;
                if (int.TryParse(LaunchArguments.Value(IntervalFlag), NumberStyles.Integer, CultureInfo.InvariantCulture, out pre))
                    return NormalizeInterval(pre);
                return NormalizeInterval(DevicePrefs.GetInt(IntervalHoursKey, DefaultIntervalHours));
            }
            set
            {
                // Only the normalized value is stored and saved at once; RunIntervalHours is left
                // alone, so a run value that is set still wins on the next read.
                DevicePrefs.SetInt(IntervalHoursKey, NormalizeInterval(value));
                DevicePrefs.Save();
            }
        }

        public static (int w, int h) ShotSize(bool mobile, bool reducedForFrameTime = false, string sizeOverride = null)
        {
            // An override of the form WIDTHxHEIGHT (x in either case) is used when both parts
            // parse as positive integers, then clamped into 1920..3840 by 1080..2160, so
            // "4000x900" gives (3840, 1080). A malformed override falls through to the device
            // defaults.
            if (!string.IsNullOrWhiteSpace(sizeOverride))
            {
                var p = sizeOverride.Trim().Split('x', 'X');
                if (p.Length == 2
                    && int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int w)
                    && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int h)
                    && w > 0 && h > 0)
                    return (Mathf.Clamp(w, MinWidth, MaxWidth), Mathf.Clamp(h, MinHeight, MaxHeight));
            }
            return (mobile || reducedForFrameTime) ? (MobileWidth, MobileHeight) : (DesktopWidth, DesktopHeight);
        }

        /// <summary>
        /// Holds a day count plus an hour in [0, 24). The constructor carries whole days out of the
        /// hour, so (5, -3) becomes day 4 hour 21 and (5, 30) becomes day 6 hour 6. TotalHours is
        /// the continuous hour count that the slot arithmetic uses.
        /// </summary>
        public readonly struct GameClock
        {
            public readonly long Day;
            public readonly double Hour;
            public GameClock(long day, double hour)
            {
                double wrapped = (hour % 24d + 24d) % 24d;
                long carry = (long)Math.Floor(hour / 24d);
                Day = day + carry;
                Hour = wrapped;
            }
            public double TotalHours => Day * 24d + Hour;
        }

        /// <summary>
        /// Fallback clock built from the lighting hour alone. It starts at day 0 on the first call
        /// and adds a day whenever the hour drops by more than 12 since the last call, so 23.9
        /// followed by 0.1 counts as a new day while a small backward step does not. It must be
        /// kept by the caller and passed by ref so its state persists.
        /// </summary>
        public struct LocalDayClock
        {
            bool initialized;
            long day;
            double lastHour;

            public GameClock Advance(float lightingHour)
            {
                float wrapped = (lightingHour % 24f + 24f) % 24f;
                if (!initialized)
                {
                    initialized = true;
                    day = 0;
                    lastHour = wrapped;
                    return new GameClock(day, wrapped);
                }

                if (lastHour - wrapped > 12d) day++;
                lastHour = wrapped;
                return new GameClock(day, wrapped);
            }
        }

        public static GameClock ClockFrom(double? skyDays, float lightingHour, ref LocalDayClock localClock)
        {
            // A finite sky day count wins: 3.5 gives day 3 hour 12. A missing, NaN or infinite
            // value falls back to the local clock.
            if (skyDays.HasValue)
            {
                double days = skyDays.GetValueOrDefault();
                if (!double.IsNaN(days) && !double.IsInfinity(days))
                {
                    long day = (long)Math.Floor(days);
                    double hour = (days - day) * 24d;
                    return new GameClock(day, hour);
                }
            }

            return localClock.Advance(lightingHour);
        }

        public static long? DueSlot(int cameraHour, int intervalHours, GameClock clock, long? lastSlot,
            float windowHours = CaptureWindowHours)
        {
            // A slot is returned only while the clock is inside its capture window and the slot is
            // newer than lastSlot, so a slot already taken is not returned again while the window
            // stays open.
            var slot = CurrentSlotIfInside(cameraHour, intervalHours, clock, windowHours);
            if (!slot.HasValue) return null;
            if (lastSlot.HasValue && slot.Value <= lastSlot.Value) return null;
            return slot;
        }

        public static long? CurrentSlotIfInside(int cameraHour, int intervalHours, GameClock clock,
            float windowHours = CaptureWindowHours)
        {
            int interval = NormalizeInterval(intervalHours);
            // Slots repeat every interval hours from an anchor, which is the camera hour modulo
            // the interval: hour 14 with a 6-hour interval gives anchor 2, so slots fall at total
            // hours 32, 38, 44 and so on.
            int anchor = ((cameraHour % 24) + 24) % 24 % interval;
            double hour = clock.TotalHours;

            // This is the latest slot at or before now. At day 1 hour 14.1 (total 38.1),
            // floor(36.1 / 6) = 6, so slot = 36 + 2 = 38 and off = 0.1, inside the 0.25-hour
            // window. At hour 14.3, off is 0.3 and null is returned. The tiny negative tolerance
            // absorbs rounding, and the negated tests also reject NaN.
            long slot = (long)Math.Floor((hour - anchor) / interval) * interval + anchor;
            double off = hour - slot;
            if (!(off >= -1e-6) || !(off <= windowHours)) return null;
            return slot;
        }

        /// <summary>True while the very next slot is within the short camera-walk window.</summary>
        public static bool ShouldPreWarm(int cameraHour, int intervalHours, GameClock clock, long? lastSlot,
            float preWarmHours = PreWarmHours)
        {
            // A slot that is already due counts as pre-warm time; this check uses the default
            // capture window.
            if (DueSlot(cameraHour, intervalHours, clock, lastSlot) != null) return true;
            int interval = NormalizeInterval(intervalHours);
            int anchor = ((cameraHour % 24) + 24) % 24 % interval;
            double hour = clock.TotalHours;
            // The next slot is one interval past the current one. At total hour 37.95 with anchor
            // 2 and interval 6, next = 6 * 6 + 2 = 38, which is 0.05 hours away and inside the
            // 0.08-hour pre-warm window.
            long next = ((long)Math.Floor((hour - anchor) / interval) + 1) * interval + anchor;
            if (lastSlot.HasValue && next <= lastSlot.Value) return false;  // snapped past that slot
            return next - hour <= preWarmHours;
        }

        public static List<Spec> FromWorld(JToken world, long ruleTime, string siteId)
        {
            // An empty list is returned when the world has no cell view. Cells whose entry rules
            // out decor, that are not objects, or that have no decor are skipped before any item
            // is read.
            var found = new List<Spec>();
            var view = WorldCells.Of(world);
            if (view == null) return found;
            foreach (string id in view.Ids)
            {
                var entry = WorldCells.EntryOf(world, id);
                if (entry != null && !entry.Leaf.MayHaveDecor) continue;
                if (!(WorldCells.Hex(world, id) is JObject cell) || cell["decor"] == null) continue;
                uint lives = Decor.Lives(world, id);
                foreach (var item in Decor.Items(cell).OfType<JObject>())
                {
                    // Only timelapse-camera items that Decor.Stands accepts are kept. Missing
                    // fields take defaults: n, x, z, yaw and pitch 0, fov 42, hour 12. Floor and
                    // On are kept only as integer tokens. Yaw wraps into 0..359, so -90 becomes
                    // 270; pitch and fov are clamped, and hour wraps into 0..23.
                    if ((string)item["item"] != "timelapse-camera") continue;
                    if (!Decor.Stands(cell, item, ruleTime, siteId, lives)) continue;
                    found.Add(new Spec
                    {
                        Cell = id,
                        N = item["n"] == null ? 0 : item["n"].Value<long>(),
                        X = item["x"] == null ? 0 : item["x"].Value<long>(),
                        Z = item["z"] == null ? 0 : item["z"].Value<long>(),
                        Floor = item["floor"] != null && item["floor"].Type == Newtonsoft.Json.Linq.JTokenType.Integer
                            ? item["floor"].Value<long>() : (long?)null,
                        On = item["on"] != null && item["on"].Type == Newtonsoft.Json.Linq.JTokenType.Integer
                            ? item["on"].Value<long>() : (long?)null,
                        Yaw = ((item["yaw"] == null ? 0 : item["yaw"].Value<int>()) % 360 + 360) % 360,
                        Pitch = Mathf.Clamp(item["pitch"] == null ? 0 : item["pitch"].Value<int>(), PitchMin, PitchMax),
                        Fov = Mathf.Clamp(item["fov"] == null ? 42 : item["fov"].Value<int>(), FovMin, 90),
                        Hour = ((item["hour"] == null ? DefaultHour : item["hour"].Value<int>()) % 24 + 24) % 24
                    });
                }
            }
            // Sorting by ordinal cell id and then by item number gives a fixed order that does not
            // depend on the order of view.Ids.
            found.Sort((a, b) =>
            {
                int c = string.CompareOrdinal(a.Cell, b.Cell);
                return c != 0 ? c : a.N.CompareTo(b.N);
            });
            return found;
        }
    }
}
