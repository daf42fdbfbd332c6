/*
 * Turns a shot near an animal into a fixed reaction that any machine can replay from the world
 * seed alone. AnimalRocks sorts tall rocks into 2 m grid cells, so a point is tested only against
 * rocks that can reach its cell. AnimalStartle uses such a test through ClearWay to pick a heading
 * away from the shot. It draws every number of a chicken or goat plan from the seed and a
 * per-animal, per-shot key. ChickenAt and GoatAt then map a plan and an elapsed time to a pose or
 * phase without keeping state, so any moment can be sampled in any order. DogUtterance records one
 * timed voice line within a dog's clip.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.Ground;
using UnityEngine;

namespace Torlavex.Live;

// Standing rocks as the animals see them: only tall ones block, each with its
// own radius plus a margin, binned so a point's neighbourhood is found from its
// own cell rather than from every rock in the field.
public sealed class AnimalRocks
{
    /// <summary>
    /// MinTop is compared with Rock.Top in From. Clearance is added to every radius in Add, Blocked
    /// and At, so an animal's centre keeps that much extra distance from each rock.
    /// </summary>
    public const float MinTop = 0.25f, Clearance = 0.2f;
    private const float CellMeters = 2f;
    /// <summary>
    /// A rock's index in this list is the id stored in cells. Rocks are only ever appended, so ids
    /// never shift.
    /// </summary>
    private readonly List<(float x, float z, float r)> rocks = [];
    /// <summary>
    /// Maps cell (x, z) to the ids of every rock whose reach square overlaps that cell, so one rock
    /// can be listed in several cells.
    /// </summary>
    private readonly Dictionary<(int, int), List<int>> cells = [];

    public int Count => rocks.Count;

    // Only rocks tall enough to stand behind count.
    public static AnimalRocks From(IEnumerable<Rock>? layout)
    {
        var a = new AnimalRocks();
        if (layout is null) return a;
        foreach (var r in layout)
            if (r.Top >= MinTop) a.Add(r.X, r.Z, Mathf.Max(r.Radius, Mathf.Max(r.HalfWidth, r.HalfDepth)));
        return a;
    }

    public void Add(float x, float z, float radius)
    {
        var i = rocks.Count;
        rocks.Add((x, z, radius));
        var reach = radius + Clearance;
        // Lists the rock in every cell touched by the square around its reach circle. For example,
        // x = 3 with radius 1 gives reach 1.2, spanning 1.8 to 4.2, which is cells 0 to 2. This is
        // why a lookup needs only the point's own cell.
        for (var cz = Cell(z - reach); cz <= Cell(z + reach); cz++)
        for (var cx = Cell(x - reach); cx <= Cell(x + reach); cx++)
        {
            if (!cells.TryGetValue((cx, cz), out var v)) cells[(cx, cz)] = v = [];
            v.Add(i);
        }
    }

    /// <summary>
    /// FloorToInt keeps negative coordinates right: -0.5 goes to cell -1, not 0.
    /// </summary>
    private static int Cell(float v) => Mathf.FloorToInt(v / CellMeters);

    public bool Blocked(Vector2 p)
    {
        // Vector2.y carries world z here. A missing cell means no rock reaches it.
        if (!cells.TryGetValue((Cell(p.x), Cell(p.y)), out var v)) return false;
        foreach (var i in v)
        {
            var (rx, rz, rr) = rocks[i];
            var dx = p.x - rx;
            var dz = p.y - rz;
            var reach = rr + Clearance;
            // Squared distances avoid a square root. The test is strict, so a point exactly on the
            // edge counts as clear.
            if (dx * dx + dz * dz < reach * reach) return true;
        }

        return false;
    }

    // The rock a point is inside, if any.
    public (float x, float z, float r)? At(Vector2 p)
    {
        if (!cells.TryGetValue((Cell(p.x), Cell(p.y)), out var v)) return null;
        foreach (var i in v)
        {
            var (rx, rz, rr) = rocks[i];
            var dx = p.x - rx;
            var dz = p.y - rz;
            var reach = rr + Clearance;
            // Uses the same test as Blocked but returns the first hit in insertion order. The
            // returned radius does not include Clearance.
            if (dx * dx + dz * dz < reach * reach) return rocks[i];
        }

        return null;
    }
}

// What an animal does at a shot. Pure: every draw is Draws.At on its own
// stream, so the same seed and key give the same plan anywhere, and draws
// added here cannot reach anything else that shares the seed.
public static class AnimalStartle
{
    // Within this of a shot the animal drops what it is doing to look around.
    public const float ReachMeters = 15f;

    // The delay is drawn on [0, MaxDelaySeconds].
    public const double MaxDelaySeconds = 0.25;

    private const string Stream = "animal-startle";

    /// <summary>
    /// The key ties a set of draws to one animal and one shot, so each pairing gets its own
    /// numbers.
    /// </summary>
    public static string Key(string animal, string fall) => animal + "|" + fall;

    /// <summary>
    /// n picks the draw: 0 delay, 1 distance, 2 flight speed or pace, 3 peak or return speed, 4
    /// hold or pause, 5 clip, 6 pitch jitter, 9 fallback direction.
    /// </summary>
    public static double Unit(uint seed, string key, int n) =>
        Play.Draws.At(seed, Stream, key, n);

    /// <summary>
    /// For example, a draw of 0.4 gives 0.1 s.
    /// </summary>
    public static double Delay(uint seed, string key) => Unit(seed, key, 0) * MaxDelaySeconds;

    // The seed is the world's randomSeed, or a fixed default when it has none.
    public static uint SeedOf(JToken? world) =>
        world?["randomSeed"] is JValue v && v.Type == JTokenType.Integer ? unchecked((uint)(long)v) : 1592598566u;

    // Straight away from the shot; an animal standing on it gets a drawn direction.
    public static Vector2 Away(Vector2 strike, Vector2 animal, uint seed, string key)
    {
        var d = animal - strike;
        // 1e-4 squared is 1 cm, so an animal within a centimetre of the strike gets a drawn
        // heading.
        if (d.sqrMagnitude > 1e-4f) return d.normalized;
        // Draw 9 is used only here, so the fallback direction never shifts any other draw.
        var a = (float)(Unit(seed, key, 9) * Math.PI * 2);
        return new Vector2(Mathf.Sin(a), Mathf.Cos(a));
    }

    // Headings tried, in order, when the straight way is not clear enough.
    private static readonly float[] Turns = [20f, -20f, 40f, -40f, 60f, -60f];

    // The first heading clear for most of the distance, else the clearest one.
    public static (Vector2 way, float clear) ClearWay(Vector2 from, Vector2 away, float distance,
        Func<Vector2, bool> blocked)
    {
        // The straight heading is kept if it stays clear for at least 80% of the distance; a
        // distance of 4 m needs 3.2 m.
        var best = (way: away, clear: Clear(from, away, distance, blocked));
        if (best.clear >= distance * 0.8f) return best;
        foreach (var degrees in Turns)
        {
            var r = degrees * Mathf.Deg2Rad;
            // Rotates away anticlockwise by r in the x, y plane. Alternating signs try both sides
            // before trying wider angles.
            var w = new Vector2(away.x * Mathf.Cos(r) - away.y * Mathf.Sin(r),
                away.x * Mathf.Sin(r) + away.y * Mathf.Cos(r));
            var c = Clear(from, w, distance, blocked);
            if (c >= distance * 0.8f) return (w, c);
            // The comparison is strict, so on a tie the earlier, straighter heading is kept.
            if (c > best.clear) best = (w, c);
        }

        return best;
    }

    // Metres along way the point stays unblocked for.
    public static float Clear(Vector2 from, Vector2 way, float distance, Func<Vector2, bool>? blocked)
    {
        // With no blocking test, the whole distance counts as clear.
        if (blocked is null) return distance;
        const float step = 0.5f;
        var clear = 0f;
        // Samples every 0.5 m and returns the last clear sample. For a 3 m distance first blocked
        // at 1.5 m, the result is 1.0.
        for (var d = step; d < distance; d += step)
        {
            if (blocked(from + way * d)) return clear;
            clear = d;
        }

        // The endpoint is checked separately because the loop stops short of it.
        return blocked(from + way * distance) ? clear : distance;
    }

    // Clips chicken-squawk-1 to chicken-squawk-4.
    public const int SquawkClips = 4;
    /// <summary>
    /// n is 1-based, matching the clip numbers 1 to 4.
    /// </summary>
    public static string SquawkClip(int n) => $"chicken-squawk-{n}";

    // A rooster lower, a small hen higher, each with a little jitter.
    public static float SquawkPitch(bool rooster, float size, float jitter) =>
        (rooster ? 1.02f : size < 0.8f ? 1.45f : 1.28f) * (0.96f + 0.08f * jitter);

    // ---- The hen ----

    public struct ChickenPlan
    {
        public double delay; // gather, before anything moves or sounds
        public float distance; // metres of way flown and then walked back
        public float flight; // seconds airborne
        public float peak; // metres at the top of the arc, mid-flight
        public float hold; // seconds standing still after landing
        public int clip; // which squawk clip
        public float pitchJitter;
    }

    // Seconds the crouch on landing takes to ease off.
    private const float LandCrouch = 0.25f;

    public struct ChickenPose
    {
        public float along; // metres out along the way; walking back closes it
        public float height;
        public float speed;
        public bool flying;
        public float crouch;
        public float alert;
        public bool active;
    }

    public static ChickenPlan Chicken(uint seed, string key, float meters)
    {
        // close runs from 1 at the shot down to 0 at ReachMeters and beyond.
        var close = 1f - Mathf.Clamp01(meters / ReachMeters);
        // For example, at 7.5 m with a draw of 0.5: 2.5 + 1 + 1.5 × 0.5 = 4.25 m.
        var distance = 2.5f + 2f * (float)Unit(seed, key, 1) + GoatTurnBack * close;
        // This local value is a speed in metres per second, so the plan's flight becomes distance
        // / speed in seconds; 4.25 m at 4.25 m/s takes 1 s. The clip draw is scaled by 4, capped
        // at 3 and raised by 1, which gives clips 1 to 4.
        var flight = 3.6f + 0.9f * (float)Unit(seed, key, 2);
        return new ChickenPlan
        {
            delay = Delay(seed, key),
            distance = distance,
            flight = distance / flight,
            peak = GoatTurnSeconds + 0.4f * (float)Unit(seed, key, 3),
            hold = 2.5f + 2f * (float)Unit(seed, key, 4),
            clip = 1 + (int)Math.Min(SquawkClips - 1, Unit(seed, key, 5) * SquawkClips),
            pitchJitter = (float)Unit(seed, key, 6)
        };
    }

    /// <summary>
    /// Returns the pose age seconds in, with no state kept. A negative age gives the default,
    /// inactive pose. walkBack is a speed in metres per second.
    /// </summary>
    public static ChickenPose ChickenAt(in ChickenPlan plan, float distance, bool fly, float age, float walkBack)
    {
        var pose = default(ChickenPose);
        if (age < 0f) return pose;
        pose.active = true;
        if (!fly)
        {
            // She stays where she is, alert for the hold, then eases off over
            // two seconds.
            pose.alert = Mathf.Clamp01(1f - (age - plan.hold) / 2f);
            pose.active = age < plan.hold + 2f;
            return pose;
        }

        if (age < plan.flight)
        {
            var u = age / plan.flight;
            // Smoothstep easing; speed is its derivative. At u = 0.5, along is half the distance
            // and speed is 1.5 × distance / flight.
            pose.along = distance * u * u * (3f - 2f * u);
            pose.speed = distance * 6f * u * (1f - u) / plan.flight;
            // Short hops fly lower: the arc reaches full peak only once distance is 1.4 m or more.
            pose.height = plan.peak * Mathf.Sin(Mathf.PI * u) * Mathf.Clamp01(0.3f + distance / 2f);
            pose.flying = true;
            pose.alert = 1;
            return pose;
        }

        var since = age - plan.flight;
        // The landing crouch goes from 1 to 0 over LandCrouch seconds after touchdown.
        pose.crouch = since < LandCrouch ? 1f - since / LandCrouch : 0f;
        if (since < plan.hold)
        {
            pose.along = distance;
            pose.alert = 1;
            return pose;
        }

        // along shrinks at walkBack per second. Alert fades in step with it, and the floor of 0.5
        // keeps a tiny distance from dividing by near zero.
        pose.along = distance - walkBack * (since - plan.hold);
        pose.alert = Mathf.Clamp01(pose.along / Mathf.Max(0.5f, distance));
        // Once she is home, along is clamped to 0 and the pose ends.
        if (pose.along <= 0f) { pose.along = 0f; pose.active = false; }
        return pose;
    }

    // ---- The goat ----

    public struct GoatPlan
    {
        public double delay; // raises her head before she turns at all
        public float distance;
        public float pace;
        public float back; // coming back calm, slower than she went
        public float pause; // stopped in the far place, ears up
        public float turn; // body after the head
    }

    /// <summary>
    /// The phases come in the order GoatAt steps through them.
    /// </summary>
    public enum GoatPhase { Before, Turn, Away, Look, Back, Done }

    // A turn never takes less than this many seconds.
    public const float GoatTurnLeast = 0.12f;

    // Extra metres of way for a shot right beside the animal, none at the edge
    // of reach.
    public const float GoatTurnBack = 1.5f;

    // Seconds a turn of radians takes at turnRate, never under GoatTurnLeast.
    public static float GoatTurn(double radians, double turnRate) =>
        Mathf.Max(GoatTurnLeast, (float)(Math.Abs(radians) / turnRate * 0.85));

    // Seconds the goat takes to turn before she moves off.
    public const float GoatTurnSeconds = 0.45f;

    public static GoatPlan Goat(uint seed, string key, float meters)
    {
        // Same closeness scale as the hen: 1 at the shot, 0 from ReachMeters on.
        var close = 1f - Mathf.Clamp01(meters / ReachMeters);
        return new GoatPlan
        {
            delay = Delay(seed, key),
            distance = 3f + 2f * (float)Unit(seed, key, 1) + GoatTurnBack * close,
            pace = 1f + 0.3f * (float)Unit(seed, key, 2),
            back = 0.55f + 0.15f * (float)Unit(seed, key, 3),
            pause = 2.5f + 2.5f * (float)Unit(seed, key, 4),
            turn = GoatTurnSeconds
        };
    }

    /// <summary>
    /// Maps a plan and elapsed age to a phase. The outputs stay zero except where a phase sets
    /// them.
    /// </summary>
    public static GoatPhase GoatAt(in GoatPlan plan, float distance, float age, out float along, out float speed,
        out float lookLeft)
    {
        along = 0;
        speed = 0;
        lookLeft = 0;
        if (age < 0) return GoatPhase.Before;
        if (age < plan.turn) return GoatPhase.Turn;
        var since = age - plan.turn;
        // She speeds up over ease seconds, then trots on at full pace.
        const float ease = 0.3f;
        // The distance covered while speeding up evenly from rest to pace over ease seconds.
        var eased = plan.pace * ease / 2f;
        // Time to reach distance. Short trips end inside the ramp by solving d = pace × t² / (2 ×
        // ease). With pace 1 and distance 4: 0.3 + (4 − 0.15) / 1 = 4.15 s.
        var out_ = distance <= eased ? Mathf.Sqrt(2f * distance * ease / plan.pace) : ease + (distance - eased) / plan.pace;
        if (since < out_)
        {
            if (since < ease)
            {
                along = plan.pace * since * since / (2f * ease);
                speed = plan.pace * since / ease;
            }
            else
            {
                along = eased + plan.pace * (since - ease);
                speed = plan.pace;
            }

            // Guards against rounding carrying along past distance.
            along = Mathf.Min(along, distance);
            return GoatPhase.Away;
        }

        var since2 = since - out_;
        if (since2 < plan.pause)
        {
            along = distance;
            // Counts down the seconds of the pause still left.
            lookLeft = plan.pause - since2;
            return GoatPhase.Look;
        }

        // A negative speed marks walking back toward the start, at the slower return pace.
        along = distance - plan.back * (since2 - plan.pause);
        speed = -plan.back;
        if (along <= 0) { along = 0; speed = 0; return GoatPhase.Done; }
        return GoatPhase.Back;
    }

    /// <summary>
    /// Read once when the class is first used. Any launch value other than exactly "off" leaves
    /// reactions on.
    /// </summary>
    public static readonly bool On =
        LaunchArguments.Value("-animalStartle") != "off";
}

// One bridge utterance in a dog's clip: what it is, when it lands in that
// clip, how long the audible pass of the clip is, and why.
public struct DogUtterance
{
    public DogCall kind;
    public int number;
    /// <summary>
    /// Seconds into the clip where the utterance begins.
    /// </summary>
    public double start;
    public float length;
    public string why;
    public bool local; // the dog is handled on this machine

    public string Clip => BridgeVoice.ClipName(kind, number);

    /// <summary>
    /// The interval is half-open, so the line is no longer sounding at exactly start + length.
    /// </summary>
    public bool Sounding(double t) => t >= start && t < start + length;

    /// <summary>
    /// Ignores length, why and local. Starts within 1e-6 s of each other count as the same.
    /// </summary>
    public bool Same(DogUtterance other) =>
        kind == other.kind && number == other.number && Math.Abs(start - other.start) < 1e-6;
}
