/*
 * Decides which whale events happen in each ten-minute block, and where, from a hash of the site,
 * the block and a key. It then poses a whale body for any moment of an event. Callers pass a zone
 * and the current time to At. At re-lays the block through Lay only when the block, zone or mode
 * changes, and returns the events live at that moment. Pose then turns an event and its elapsed
 * seconds into an offset and a rotation. Every choice comes from Hash over fixed inputs, so the
 * same zone and time always give the same events. The laid list and its keys are static state
 * shared by all callers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.World
{
    public static class Humpbacks
    {
        public enum Mode
        {
            On,
            Off,
            Often
        }

        /// <summary>
        /// Reads the -whales launch value. A null result counts as On, and any word other than on,
        /// off or often throws.
        /// </summary>
        public static Mode Launch
        {
            get {
                string v = LaunchArguments.Value("-whales");
                switch (v)
                {
                    case "off":
                        return Mode.Off;
                    case "often":
                        return Mode.Often;
                    case "on":
                    case null:
                        return Mode.On;
                    default:
                        throw new ArgumentException("-whales " + v + ": use on, off or often.");
                }
            }
        }

        public const double BlockSeconds = 600;
        public static readonly TimeSpan HawaiiOffset = TimeSpan.FromHours(-10);
        public const double BoutSeconds = 420;

        public const double PeakChance = 0.7;
        public const double BreachShare = 0.45;

        public const float MinSpeed = 0.3f;
        public const float MaxSpeed = 0.7f;
        public const float MaxDrift = 294;

        public const float Length = 13;
        public const float BackAbove = 1.55f;

        public const float BlowSeconds = 8;
        public const float BreachSeconds = 13;
        public const float FlukeSeconds = 9;

        public const float BreachRise = 0.8f;
        public const float BreachSpeed = 12.7f;
        public const float Gravity = 9.81f;

        public const float BlowAt = 1.3f;

        /// <summary>
        /// Scales the chance of a bout by island month. May to November give 0, so no bout is laid
        /// in those months unless the mode is Often.
        /// </summary>
        public static double SeasonWeight(int month)
        {
            switch (month)
            {
                case 12: return BreachShare;
                case 1: return 0.9;
                case 2: return 1.0;
                case 3: return 0.85;
                case 4: return 0.35;
                default: return 0;
            }
        }

        /// <summary>
        /// Converts a Unix time to the month at a fixed UTC-10 offset. For example, 08:00 UTC on 1
        /// January is 22:00 on 31 December there, which gives 12.
        /// </summary>
        public static int HawaiiMonth(double unixMs)
        {
            DateTimeOffset t = DateTimeOffset.FromUnixTimeMilliseconds(
                (long)Math.Floor(unixMs));
            return t.ToOffset(HawaiiOffset).Month;
        }


        public enum Kind
        {
            Blow,
            Breach,
            Fluke
        }

        /// <summary>
        /// One scheduled sighting: its start in Unix milliseconds, its length in seconds, its
        /// position, its heading in radians and a per-event seed.
        /// </summary>
        public struct Event
        {
            public Kind kind;
            public double startMs;
            public float seconds;
            public Vector2 at;
            public float heading;
            public uint seed;

            public double EndMs { get { return startMs + seconds * 1000.0; } }
        }

        public sealed class Zone
        {
            public string siteId;
            public float rate;
            public Vector2[] spots;
        }

        /// <summary>
        /// Holds the current block's events, refilled by At. laidBlock starts at long.MinValue so
        /// that the first call always lays.
        /// </summary>
        static readonly List<Event> laid = new List<Event>();
        static long laidBlock = long.MinValue;

        public static void At(
            Zone zone, double nowMs, Mode mode, List<Event> into)
        {
            At(zone, nowMs, mode, into, 0);
        }

        /// <summary>
        /// Fills into with the events running at nowMs, keeping each one for trailMs after it ends.
        /// Zone is compared by reference, so a new Zone object with equal fields still re-lays. For
        /// example, nowMs 1,200,000 falls in block 2.
        /// </summary>
        public static void At(
            Zone zone, double nowMs, Mode mode, List<Event> into, double trailMs)
        {
            into.Clear();
            if (zone == null || zone.spots == null || zone.spots.Length == 0
                || mode == Mode.Off) return;

            long block = (long)Math.Floor(nowMs / 1000.0 / BlockSeconds);
            if (block != laidBlock || zone != laidZone || mode != laidMode)
            {
                Lay(zone, block, mode, laid);
                laidBlock = block;
                laidZone = zone;
                laidMode = mode;
            }
            foreach (Event e in laid)
                if (nowMs >= e.startMs && nowMs < e.EndMs + trailMs) into.Add(e);
        }

        static Zone laidZone;
        static Mode laidMode;

        /// <summary>
        /// Lays at most one bout per block. The bout's choices draw from Sub with fixed keys 0 to
        /// 8, and per-event gaps and seeds draw from key 16 upward. The result therefore depends
        /// only on site, block and mode.
        /// </summary>
        public static void Lay(
            Zone zone, long block, Mode mode, List<Event> into)
        {
            into.Clear();
            if (zone == null || zone.spots == null || zone.spots.Length == 0
                || mode == Mode.Off) return;

            uint salt = Fnv(zone.siteId ?? "");

            uint Sub(uint k)
            {
                return Hash(salt, (uint)block, (uint)(block >> 32), k);
            }

            double blockMs = block * BlockSeconds * 1000.0;
            // With rate 1 in February the chance is 0.7, so a bout is laid when Unit(Sub(0)) is
            // below 0.7. Often uses 1.0, and since Unit is always below 1, a bout always follows.
            double peak = mode == Mode.Often ? 1.0
                : PeakChance * zone.rate * SeasonWeight(HawaiiMonth(blockMs));
            if (Unit(Sub(0)) >= peak) return;

            double start = blockMs + Unit(Sub(1)) * 167.0 * 1000.0;
            Vector2 spot = zone.spots[Sub(2) % zone.spots.Length];
            float heading = (float)(Unit(Sub(3)) * 2 * Math.PI);
            double speed = MinSpeed + (MaxSpeed - MinSpeed) * Unit(Sub(4));

            bool breaches = mode == Mode.Often || Unit(Sub(5)) < BreachShare;
            // Gives two to four blows and, when the whale breaches, one to three breaches.
            int blows = 2 + (int)(Sub(6) % 3);
            int breachCount = breaches ? 1 + (int)(Sub(7) % 3) : 0;
            bool fluke = mode == Mode.Often || Unit(Sub(8)) < PeakChance;

            // A heading of 0 moves along negative y. Each event's position advances along this
            // direction by speed times the elapsed seconds.
            Vector2 direction = new Vector2(
                Mathf.Sin(heading), -Mathf.Cos(heading));
            uint k = 16;
            double t = 0;

            void Spat(Kind kind, float seconds)
            {
                into.Add(new Event {
                    kind = kind,
                    startMs = start + t * 1000,
                    seconds = seconds,
                    at = spot + direction * (float)(speed * t),
                    heading = heading,
                    seed = Sub(k++)
                });
            }

            // Each blow is followed by a gap of 24 to 40 seconds. The breaches come only after the
            // first blow, each followed by 30 to 70 seconds, and the fluke dive closes the bout.
            for (int b = 0; b < blows; b++)
            {
                Spat(Kind.Blow, BlowSeconds);
                t += 24.0 + 16.0 * Unit(Sub(k++));

                if (b == 0)
                    for (int r = 0; r < breachCount; r++)
                    {
                        Spat(Kind.Breach, BreachSeconds);
                        t += 30.0 + 40.0 * Unit(Sub(k++));
                    }
            }

            if (fluke) Spat(Kind.Fluke, FlukeSeconds);

            // Events that would end after the block's end are logged and dropped, so At never
            // needs events from a neighbouring block. Walking backwards keeps RemoveAt from
            // skipping items.
            for (int i = into.Count - 1; i >= 0; i--)
                if (into[i].EndMs > blockMs + BlockSeconds * 1000.0)
                {
                    Debug.LogError(
                        "Humpbacks: a " + into[i].kind + " of block " + block
                        + " ends past its block; the bout's gaps outgrew BoutSeconds.");
                    into.RemoveAt(i);
                }
        }

        /// <summary>
        /// Smoothstep: 0 up to a, 1 from b, and an S-curve between them. The midpoint gives 0.5.
        /// </summary>
        static float Smooth(float a, float b, float x)
        {
            float n = Mathf.Clamp01((x - a) / (b - a));
            return n * n * (3 - 2 * n);
        }

        /// <summary>
        /// Gives the body's offset from the event spot and its rotation, seconds into the event. It
        /// returns true when the body's top is above the surface, taking the top as half the length
        /// along the vertical part of the aim plus BackAbove.
        /// </summary>
        public static bool Pose(
            in Event e, float seconds,
            out Vector3 offset, out Quaternion rotation)
        {
            float pitch, roll, rise, travel;

            switch (e.kind)
            {
                // Before BreachRise the rise climbs linearly from below the rest depth. After it,
                // gravity bends the path into a parabola while the body pitches from 72 degrees up
                // to 12 down and rolls to 110.
                case Kind.Breach:
                    float u = seconds - BreachRise;
                    rise = -6.5f * Mathf.Sin(0.4f * Mathf.PI)
                         + BreachSpeed * u
                         - 0.5f * Gravity * Mathf.Max(0, u) * Mathf.Max(0, u);
                    pitch = Mathf.Lerp(72, -12, Smooth(0.9f, 2.6f, u));
                    roll = Mathf.Lerp(0, 110, Smooth(0.2f, 1.9f, u));
                    travel = 2f * seconds;
                    break;
                case Kind.Fluke:
                    pitch = Mathf.Lerp(0, -80, Smooth(MinSpeed, 4, seconds));
                    rise = -1.25f
                         - 1.6f * Smooth(0.5f, 4, seconds)
                         - 2.2f * Mathf.Max(0, seconds - 4.5f);
                    roll = 0f;
                    travel = 1.2f * seconds;
                    break;
                default:
                    float a = Smooth(0, 1.4f, seconds);
                    float f = Smooth(4.2f, 7.5f, seconds);
                    rise = -3.15f + 1.9f * a - 2.4f * f;
                    pitch = Mathf.Lerp(4, -12, Smooth(3.5f, 7.5f, seconds));
                    roll = 0;
                    travel = 1.5f * seconds;
                    break;
            }

            // Yaw from the heading comes first, then pitch and roll in the whale's own frame.
            // Travel runs along the heading, and rise is added straight up.
            Quaternion orient = Quaternion.Euler(0, e.heading * Mathf.Rad2Deg, 0);
            rotation = orient * Quaternion.Euler(-pitch, 0, roll);
            offset = orient * new Vector3(0, 0, travel) + new Vector3(0, rise, 0);

            Vector3 aim = rotation * Vector3.forward;
            return rise + Mathf.Abs(aim.y) * Length * 0.5f + BackAbove > 0;
        }

        /// <summary>
        /// Seconds from event start until the breach path falls back to rise zero. This is the
        /// later root of rest + BreachSpeed·u − ½·Gravity·u², about 0.8 + 1.94 = 2.74.
        /// </summary>
        public static float BreachImpact
        {
            get {
                float rest = -6.5f * Mathf.Sin(0.4f * Mathf.PI);
                float flight = (BreachSpeed
                    + Mathf.Sqrt(BreachSpeed * BreachSpeed + 2 * Gravity * rest)) / Gravity;
                return BreachRise + flight;
            }
        }

        /// <summary>
        /// FNV-1a over the string's UTF-16 code units.
        /// </summary>
        public static uint Fnv(string text)
        {
            uint h = 2166136261u;
            foreach (char c in text) h = (h ^ c) * 16777619u;
            return h;
        }

        /// <summary>
        /// Mixes four words by multiplying them by odd constants and XORing them, then runs
        /// xorshift-multiply rounds so that nearby blocks and keys give unrelated outputs.
        /// </summary>
        public static uint Hash(uint a, uint b, uint c, uint d)
        {
            uint h = a * 2654435761u ^ b * 2246822519u
                   ^ c * 3266489917u ^ d * 668265263u;
            h = (h ^ (h >> 15)) * 0x2c1b3c6du;
            h = (h ^ (h >> 12)) * 0x297a2d39u;
            return h ^ (h >> 15);
        }

        /// <summary>
        /// Maps a hash to [0, 1). Dividing by 2^32 keeps the result strictly below 1.
        /// </summary>
        public static double Unit(uint h)
        {
            return h / 4294967296.0;
        }
    }
}
