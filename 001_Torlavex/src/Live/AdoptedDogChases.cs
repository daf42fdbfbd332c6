/*
 * Plans dog-chases-chicken episodes that every game derives alike from the config seed. Consider
 * looks at the time slots that came due since the caller's previous look and draws a hashed number
 * per dog and slot. On a hit, Plan builds an episode: stand and turn, an optional walk to the
 * chase spot, the chase that DogSchedule simulates, and a walk back. Kept episodes and chases are
 * trimmed around the current time, and the kept chases are exposed to the game. WayBack and
 * ChaseCalls reuse the same DogSchedule for plain walks and barks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>
    /// Chases for dogs adopted from the site. Episodes are drawn per time slot from the site's published
    /// seed, so every game that runs them plans the same chases.
    /// </summary>
    public sealed class AdoptedDogChases : IDogChases
    {
        /// <summary>One draw per slot.</summary>
        public const double SlotSeconds = 10.0;

        /// <summary>The default mean time between chases.</summary>
        public const double MeanSeconds = 960.0;

        /// <summary>Close enough that the dog is looking at her, not just in the field.</summary>
        public const float StareReach = 15f;

        /// <summary>
        /// How far from the chase spot a dog may be and still start a chase.
        /// </summary>
        public const float Reach = 45f;

        /// <summary>Long enough for her look to read as a look: stillness, the settle, then a run.</summary>
        public const double GetUpSeconds = 1.3;

        /// <summary>How long a finished chase is kept.</summary>
        public const double KeepSeconds = 420.0;

        /// <summary>
        /// Every move in an episode carries this activity tag.
        /// </summary>
        public const string Activity = "chase";

        readonly AmbientAnimalsConfig config;
        readonly ChickenFlock flock;
        readonly DogSchedule ways;     // never walks its own patrols -- a chase needs none of it
        /// <summary>
        /// Each planned episode adds its chase to both lists. Prune trims the two lists with
        /// different forward windows.
        /// </summary>
        readonly List<DogSchedule.Chase> chases = new List<DogSchedule.Chase>();
        readonly List<Episode> episodes = new List<Episode>();

        /// <summary>Whether a chicken is busy elsewhere and may not be chased. Null admits every chicken.</summary>
        public Func<int, bool> Busy;
        BridgeVoice voice;

        /// <summary>The mean time between chases, in seconds.</summary>
        public double Mean = MeanSeconds;

        /// <param name="blocked">A sprint's route may not step through a wall — check with the game's own clearance. Null admits every ground.</param>
        public AdoptedDogChases(AmbientAnimalsConfig config, ChickenFlock flock, Func<Vector2, bool> blocked)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.flock = flock ?? throw new ArgumentNullException(nameof(flock));
            if (flock.Count == 0) throw new ArgumentException("Adopted dogs' chases need chickens.", nameof(flock));
            // A null chase spot becomes an empty key, so it fails this lookup and throws the
            // argument error instead of failing on a null key.
            if (!config.byId.ContainsKey(config.chaseFrom ?? ""))
                throw new ArgumentException($"The site's chase spot '{config.chaseFrom}' is not one of its dog spots.", nameof(config));
            ways = new DogSchedule(config, flock, blocked);
        }

        /// <summary>Every chase kept that overlaps the span.</summary>
        public DogSchedule.ChaseRange Chases(double from, double to) => new DogSchedule.ChaseRange(chases, from, to);

        public IReadOnlyList<Episode> Episodes => episodes;

        /// <summary>The episode this dog starts in a slot that arrived since the last look, if any.</summary>
        public Episode Consider(uint dog, double after, double upTo, Vector2 point, Vector2 forward)
        {
            // Pruning comes first, so episodes that ended long ago no longer block Plan's
            // one-at-a-time check.
            Prune(upTo);
            // Example: after = 25 and upTo = 47 give first = 3 and last = 4, so the slots starting
            // at 30 and 40 are tried.
            long first = (long)Math.Floor(after / SlotSeconds) + 1;     // only slots that haven't arrived
            long last = (long)Math.Floor(upTo / SlotSeconds);
            // At most three slots are tried. With after = 0 and upTo = 100, only slots 8 to 10 are
            // drawn, and older slots are skipped. The first episode planned is returned.
            for (long slot = Math.Max(first, last - 2); slot <= last; slot++)   // a few steps back close the gap between two looks
            {
                // The chance per slot is SlotSeconds / Mean. With the defaults that is 10 / 960,
                // about 1.04%, or roughly one chase per 96 slots for each dog.
                if (Draw(dog, slot, 1) >= SlotSeconds / Mean) continue;
                var episode = Plan(dog, slot, point, forward);
                if (episode != null) return episode;
            }
            return null;
        }

        /// <summary>Uniform per dog and slot.</summary>
        double Draw(uint dog, long slot, uint salt) =>
            AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(config.seed ^ 0xAD0C4A5Eu, dog, (uint)slot, (uint)(slot >> 32) * 40503u + salt));

        Episode Plan(uint dog, long slot, Vector2 point, Vector2 forward)
        {
            double start = slot * SlotSeconds;
            // The kept episodes of every dog count here, so a new chase cannot start while any
            // dog's episode is still running.
            foreach (var other in episodes) if (other.end > start) return null;    // one at a time
            int chicken = flock.ChaseTarget(Draw(dog, slot, 2), start, config.fieldCenter, config.fieldRadius + 8f);
            if (chicken < 0) return null;
            if (Busy?.Invoke(chicken) ?? false) return null;
            // The chicken must stay on its own schedule for the minute after the start.
            if (!flock.OnOwnSchedule(chicken, start, start + 60)) return null;

            var target = flock.Normal(chicken, start).position;
            var barking = config.byId[config.chaseFrom].point;
            // Within 15 units, the dog chases from where it stands. Otherwise it must be within 45
            // units of the chase spot and walks there first.
            bool close = (target - point).sqrMagnitude <= StareReach * StareReach;
            if (!close && (barking - point).sqrMagnitude > 45f * 45f) return null;
            var episode = new Episode { dog = dog, start = start, restPoint = point };
            var moves = episode.moves;
            // A forward vector that is near zero falls back to facing (0, -1).
            var face = forward.sqrMagnitude > 0.01f ? forward.normalized : new Vector2(0, -1);
            var look = (close ? target : barking) - point;
            var turned = look.sqrMagnitude > 0.01f ? look.normalized : face;

            // The first move holds the dog standing for the get-up time while it turns from its
            // old facing towards the chicken or the chase spot.
            moves.Add(new DogSchedule.Stay { start = start, end = start + GetUpSeconds,
                point = point, arriveForward = face, forward = turned,
                pose = DogPose.Stand, look = target, turnSeconds = 1.3f, activity = Activity });
            double t = start + GetUpSeconds;
            face = turned;
            Vector2 position = point;
            if (!close)
            {
                t = ways.AddWalk(moves, t, ways.WayBetween(point, barking), ref face, 1.26f, Activity);
                position = barking;
            }
            t = ways.AddChase(moves, t, position, ref face, chicken, AmbientAnimalsConfig.Hash(config.seed, dog, (uint)slot, (uint)(slot >> 32) ^ 0xC4A5Eu), Activity);
            // This cast relies on AddChase appending its chase as the last move.
            episode.chase = (DogSchedule.Chase)moves[moves.Count - 1];
            // The walk home starts where the chase simulation leaves the dog, not where the chase
            // began.
            t = ways.AddWalk(moves, t, ways.WayBetween(episode.chase.sim.DogEnd, point), ref face, 2.1f, Activity);
            episode.end = t;
            episodes.Add(episode);
            chases.Add(episode.chase);
            return episode;
        }

        /// <summary>A plain walk back to a rest point, with no chase in it.</summary>
        public Episode WayBack(uint dog, Vector2 from, Vector2 forward, Vector2 to, double t)
        {
            // A way back is never stored, so it neither blocks Plan nor gets pruned.
            var episode = new Episode { dog = dog, start = t, restPoint = to };
            var face = forward.sqrMagnitude > 0.01f ? forward.normalized : new Vector2(0, -1);
            episode.end = ways.AddWalk(episode.moves, t, ways.WayBetween(from, to), ref face, 2.1f, Activity);
            return episode;
        }

        /// <summary>The barks of one chase, worked out from its timing.</summary>
        public List<DogUtterance> ChaseCalls(DogSchedule.Chase chase, BridgeVoice.Timing timing)
        {
            // The voice is kept while the timing stays the same and rebuilt when a different
            // timing is passed.
            if (voice == null || voice.Clips != timing)
                voice = new BridgeVoice(ways, timing, config.seed);
            return voice.ChaseCalls(chase);
        }

        void Prune(double now)
        {
            // Example: at now = 1000, an episode that ended at 570 is dropped because 570 < 580.
            // An episode starting after 1010 is dropped too. Chases are kept up to 60 seconds
            // ahead.
            for (int i = episodes.Count - 1; i >= 0; i--)
                if (episodes[i].end < now - KeepSeconds || episodes[i].start > now + SlotSeconds)
                    episodes.RemoveAt(i);
            for (int i = chases.Count - 1; i >= 0; i--)
                if (chases[i].end < now - KeepSeconds || chases[i].start > now + 60)
                    chases.RemoveAt(i);
        }

        /// <summary>One dog's chase episode: its moves from getting up to coming back.</summary>
        public sealed class Episode
        {
            public uint dog;
            public double start, end;
            public readonly List<DogSchedule.Move> moves = new List<DogSchedule.Move>();
            public Vector2 restPoint;
            public DogSchedule.Chase chase;

            public bool Sample(double t, ref DogState state)
            {
                // An episode covers the half-open span from start to end.
                if (t < start || t >= end) return false;
                for (int i = 0; i < moves.Count; i++)
                    if (t < moves[i].end || i == moves.Count - 1) { moves[i].Sample(t, ref state); return true; }
                return false;
            }
        }
    }
}
