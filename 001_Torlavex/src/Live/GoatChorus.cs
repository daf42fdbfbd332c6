/*
 * Schedules the flock's bleats for one listener, using the deterministic rules in GoatVoice. Once
 * a second, Tick refreshes the list of audible goats through the Count callback, sums their
 * weights into Effective and gives newborn kids their first calls. On each new 3 s slot it asks
 * CallIn whether a call is due and when; at that time it picks the caller by weighted race and
 * plays it through the Say callback. Every call puts its goat in a small ring of speaking seats,
 * which Pick, Answer, FirstCalls and Startle all check, and it may schedule one answer for later.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Live
{
    /// The goats' chorus: at most one call every 3 s slot, for the whole site - a bleat from the
    /// herd is called for once, not per goat - with an answer from a goat that hears it.
    public sealed class GoatChorus
    {
        private const double CountSeconds = 1.0;
        private readonly uint seed;
        private readonly GoatVoice.Timing timing;

        // Fills the goat list, once a second.
        private readonly Count count;

        private readonly Say say;

        public readonly List<GoatCaller> Goats = new List<GoatCaller>();
        public float Effective { get; private set; }

        /// <summary>
        /// now is the clock in seconds, set at the start of Tick and of Startle; nextCount starts
        /// at minus infinity and slot at the smallest long, so the first Tick counts the goats and
        /// opens a slot.
        /// </summary>
        private double now,
            nextCount = double.NegativeInfinity;
        private long slot = long.MinValue;

        private bool due,
            answering;
        private double dueAt,
            answerAt;
        private long answerSlot;
        private GoatCaller answerTo;

        // The last clip adults and kids spoke, and the seats that say whether a goat's voice is
        // still sounding - taken from the clip's own length at its pitch.
        private int lastAdult,
            lastKid;
        /// <summary>
        /// Four seats in a ring: a fifth call overwrites the oldest seat, after which that goat no
        /// longer counts as speaking, even if its clip is still playing.
        /// </summary>
        private readonly uint[] speakers = new uint[4];
        private readonly double[] speakingUntil = new double[4];
        private int nextSpeaker;
        /// <summary>
        /// Keys of kids that have had their first call, or have been passed over for it.
        /// </summary>
        private readonly HashSet<uint> greeted = new HashSet<uint>();

        public GoatChorus(uint seed, GoatVoice.Timing timing, Count count, Say say)
        {
            this.seed = seed;
            this.timing = timing;
            this.count = count;
            this.say = say;
        }

        /// One frame: `nowMs` is the clock in milliseconds, `ear` where the ear stands.
        /// `activity` scales how often the herd calls.
        public void Tick(double nowMs, Vector3 ear, float activity)
        {
            now = nowMs / 1000.0;

            // The second test catches the clock moving back by more than about a second, which
            // would otherwise hold off counting until the clock caught up.
            if (now >= nextCount || now < nextCount - 2.0)
            {
                nextCount = now + CountSeconds;
                count(ear, GoatVoice.HearMeters, nowMs, Goats);
                var sum = 0f;
                for (var i = 0; i < Goats.Count; i++)
                {
                    var goat = Goats[i];
                    sum += GoatVoice.Weight(in goat);
                }
                Effective = sum;
                FirstCalls();
            }

            // A new slot decides whether, and when in it, a call is due.
            var at = (long)System.Math.Floor(now / GoatVoice.Slot);
            // A new slot opens when the clock reaches it, or when the clock has moved back by more
            // than 20 slots (60 s); smaller backward steps keep the current slot and its decision.
            if (at > slot || at < slot - 20)
            {
                slot = at;
                due = GoatVoice.CallIn(seed, slot, Effective, activity, out var offset);
                dueAt = slot * GoatVoice.Slot + offset;
            }

            // A call is played ONCE: within a second of its time, or never.
            if (due && now >= dueAt)
            {
                due = false;
                // A frame that arrives more than a second late drops the call, and due is cleared
                // either way, so a slot never calls twice.
                if (now - dueAt < 1.0 && Pick(slot, out var caller))
                    Call(in caller, slot, "the herd's call");
            }
            if (answering && now >= answerAt)
            {
                answering = false;
                if (now - answerAt < 1.0)
                    Answer();
            }
        }

        /// Each kid gets a first call ONCE, FirstCallAfter its birth, when it is not already
        /// calling; a kid still without one two seconds past the latest first call is given up on.
        private void FirstCalls()
        {
            for (var i = 0; i < Goats.Count; i++)
            {
                var goat = Goats[i];
                if (!goat.kid || greeted.Contains(goat.key))
                    continue;
                // A kid born at 10 s whose delay draws 2.5 is due from 12.5 s, and is checked only
                // on the once-a-second counts.
                if (now < goat.born + GoatVoice.FirstCallAfter(goat.key))
                    continue;
                // Keep the set small.
                if (greeted.Count > 256) greeted.Clear();

                // From 6 s after birth the kid is marked without a call, which also stops a
                // cleared set from greeting older kids again. A call that Say refuses leaves the
                // kid unmarked, so it is tried again at the next count.
                if (now >= goat.born + GoatVoice.FirstCallMax + 2.0)
                    greeted.Add(goat.key);
                else if (goat.goat != null && !Speaking(goat.key) && Call(in goat, (long)System.Math.Floor(now / GoatVoice.Slot), "a newborn's first call"))
                    greeted.Add(goat.key);
            }
        }

        private bool Speaking(uint goat)
        {
            for (var i = 0; i < speakers.Length; i++)
                if (speakers[i] == goat && now < speakingUntil[i])
                    return true;
            return false;
        }

        /// The lowest score wins (an exponential race, so the chance of being picked is proportional to
        /// the weight) over goats not already bleating - two in one mouth is not a chorus.
        private bool Pick(long inSlot, out GoatCaller winner)
        {
            winner = default;
            var best = float.PositiveInfinity;
            for (var i = 0; i < Goats.Count; i++)
            {
                var goat = Goats[i];
                // Goats whose object is missing or gone, or that hold a speaking seat, are
                // skipped; if none is left, best stays infinite and nothing is picked.
                if (goat.goat == null || goat.goat.Gone || Speaking(goat.key))
                    continue;
                var score = GoatVoice.Score(seed, inSlot, goat.key, GoatVoice.Weight(in goat));
                if (score < best)
                {
                    best = score;
                    winner = goat;
                }
            }
            return best < float.PositiveInfinity;
        }

        private bool Call(in GoatCaller goat, long inSlot, string why, bool mayAnswer = true)
        {
            var kid = goat.kid;
            var lastUsed = kid ? lastKid : lastAdult;
            var number = GoatVoice.ClipFor(
                goat.key,
                inSlot,
                timing.AnimalsFor(kid, goat.buck),
                lastUsed
            );
            // Kids are raised a further 8%, so a goat of pitch 1.0 calling as a kid plays at 1.08.
            var pitch = goat.pitch * (kid ? GoatVoice.KidPitch : 1f);

            // If Say does not play the call, nothing is recorded: no last clip, no seat and no
            // answer.
            if (!say(in goat, kid, number, pitch, why))
                return false;

            if (kid) lastKid = number; else lastAdult = number;
            goat.goat.Speak(timing.Mouth(kid, number), pitch);
            speakers[nextSpeaker] = goat.key;
            // The seat lasts the clip's length divided by the pitch, so a 2 s clip at 1.08 holds
            // its seat for about 1.85 s.
            speakingUntil[nextSpeaker] = now + timing.Length(kid, number) / pitch;
            nextSpeaker = (nextSpeaker + 1) % speakers.Length;

            // Only one answer waits at a time, and answers and startles pass mayAnswer as false,
            // so an answer never draws another.
            if (mayAnswer && !answering && GoatVoice.Answers(seed, inSlot, kid, out var gap))
            {
                answering = true;
                answerTo = goat;
                answerSlot = inSlot;
                answerAt = now + timing.Length(kid, number) / pitch + gap;
            }
            return true;
        }

        /// A startled goat calls at once, unless it is already calling, and draws no answer.
        public void Startle(in GoatCaller goat, double nowMs)
        {
            now = nowMs / 1000.0;
            if (!Speaking(goat.key))
                Call(in goat, (long)System.Math.Floor(now / GoatVoice.Slot), "shooed", false);
        }

        /// The nearest goat still present, if there is one.
        public bool Nearest(out GoatCaller nearest)
        {
            nearest = default;
            var found = false;
            for (var i = 0; i < Goats.Count; i++)
            {
                var goat = Goats[i];
                if (goat.goat == null || goat.goat.Gone)
                    continue;
                // Of two goats at the same distance, the one listed first stays.
                if (found && goat.meters >= nearest.meters) continue;
                nearest = goat;
                found = true;
            }
            return found;
        }

        /// The answer: a kid's mother answers if she is there; otherwise an adult nearer than
        /// AnswerMeters to the caller may bleat back - but the answer is ONE call, and a goat that
        /// is still calling is not picked.
        private void Answer()
        {
            var best = float.PositiveInfinity;
            var chosen = default(GoatCaller);
            var found = false;
            for (var i = 0; i < Goats.Count; i++)
            {
                var goat = Goats[i];
                if (goat.key == answerTo.key || goat.goat == null || goat.goat.Gone || Speaking(goat.key))
                    continue;
                // When the caller has a parent, only that parent may answer; if she is absent,
                // gone or speaking, nobody answers.
                if (answerTo.parent != null)
                {
                    if (goat.id != answerTo.parent)
                        continue;
                    chosen = goat;
                    found = true;
                    break;
                }
                // Otherwise only adults within 45 m of where the caller stood when it called take
                // part.
                if (goat.kid || (goat.at - answerTo.at).sqrMagnitude > GoatVoice.AnswerMeters * GoatVoice.AnswerMeters)
                    continue;
                // The complemented slot gives this race different draws from the race that chose
                // the caller, and the answerSlot + 1 below gives the answer's clip choice a slot
                // of its own.
                var score = GoatVoice.Score(seed, ~answerSlot, goat.key, GoatVoice.Weight(in goat));
                if (score < best)
                {
                    best = score;
                    chosen = goat;
                    found = true;
                }
            }
            if (found)
                Call(in chosen, answerSlot + 1, "an answer", false);
        }

        /// Fills `into` with the goats that can call.
        /// Arguments are (ear position, hearing radius in metres, clock in ms, `into`).
        public delegate void Count(Vector3 ear, float radius, double nowMs, List<GoatCaller> into);

        /// Plays the call; true only if it was played.
        /// Arguments are (goat, kid, clip number, pitch, why), result.
        public delegate bool Say(in GoatCaller goat, bool kid, int number, float pitch, string why);
    }
}
