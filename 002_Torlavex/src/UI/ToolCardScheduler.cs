/*
 * Decides which tutorial card, if any, may show on a given tick. The page reports events through
 * NoteBusy, NoteCardClosed, NoteFencedAround, NoteSkillLearned and Opened, which stamp times or
 * fill the learned set. It then calls PickNext with a snapshot of screen state and the current
 * time. PickNext checks the blocking inputs first, then the cooldown and quiet-spell clocks, then
 * a fixed priority order. All times are seconds supplied by the caller.
 */
using System;
using System.Collections.Generic;

namespace Torlavex.UI
{
    // <summary>
    // When tutorial cards may take the page. One card shows at a time; after any card closes
    // there is a cooldown; cards that rode a tool open also keep a five-minute gap from each
    // other; and no card is thrown in while the player is busy (a quiet spell of PauseSeconds
    // must pass). Skill cards wait for their skill to be learned and show only with the
    // Skills page alone open.
    // Pure logic: no Unity, no clock beyond the `now` seconds passed in, so it's tested and
    // the page just asks "which card may show now?".
    // </summary>
    public sealed class ToolCardScheduler
    {
        public const float DefaultCooldownSeconds = 60f;
        public const float DefaultGapSeconds = 300f;
        public const float DefaultPauseSeconds = 2f;

        public float CooldownSeconds { get; set; } = DefaultCooldownSeconds;
        public float GapSeconds { get; set; } = DefaultGapSeconds;
        public float PauseSeconds { get; set; } = DefaultPauseSeconds;

        /// <summary>
        /// Negative infinity makes now minus it infinite, so before any event both cooldown windows
        /// are clear and the player counts as paused.
        /// </summary>
        private float lastClosedAt = float.NegativeInfinity;
        private float lastToolClosedAt = float.NegativeInfinity;
        private float busyAt = float.NegativeInfinity;

        // The fence-line card arms once this many arounds are fenced.
        public const int FenceAroundThreshold = 2;
        public const float FenceStartSeconds = 5f;  // without a build underway, the card is due only this long after arming
        /// <summary>
        /// Stays negative infinity, which keeps FenceLineDue false, until the arounds threshold is
        /// reached.
        /// </summary>
        private float fenceAroundAt = float.NegativeInfinity;
        public int FenceArounds { get; set; }

        /// <summary>
        /// With a build underway the card stays due indefinitely after arming; otherwise it is due
        /// only within FenceStartSeconds. E.g. armed at 100: due at 104, but not at 106 unless
        /// building. Arming also calls NoteBusy, so with the default 2-second quiet spell and no
        /// other activity, PickNext can only show a build-less fence-line card between 102 and 105.
        /// </summary>
        public bool FenceLineDue(float now, bool building) =>
            fenceAroundAt > float.NegativeInfinity
            && now >= fenceAroundAt
            && (building || now - fenceAroundAt <= FenceStartSeconds);

        // Whether a learned skill's card is still waiting to be opened.
        public bool SkillCardDue(string id) => learned.Contains(id);

        // Cards of learned skills that have not been opened yet.
        private readonly HashSet<string> learned = new HashSet<string>();

        // Skill nodes that have a guidebook card: node id → card id.
        public static readonly (string Node, string Card)[] SkillCards =
        {
            ("seeds-pouches", "pouch"),
            ("lumber-wood-chipper", "chipper"),
            ("qol-queue-7", "add-hexes"),
            ("qol-fence-around", "fence-around"),
        };

        // The card id for a skill node, or null when the node isn't one that has a card.
        public static string SkillCard(string node)
        {
            foreach ((string n, string card) in SkillCards)
                if (n == node) return card;
            return null;
        }

        public static bool IsSkillCard(string id)
        {
            foreach ((string _, string card) in SkillCards)
                if (card == id) return true;
            return false;
        }

        // Counts a fenced around (and marks the player busy). Returns true only on the call
        // that reaches FenceAroundThreshold, when the fence-line card arms.
        public bool NoteFencedAround(bool allowed, bool alreadyDone, float now)
        {
            NoteBusy(now);
            // Calls that are disallowed or already done still mark the player busy but don't
            // count. Every counted call at or past the threshold re-stamps the arming time and
            // returns true.
            if (!allowed | alreadyDone) return false;
            FenceArounds++;
            if (FenceArounds < FenceAroundThreshold) return false;
            fenceAroundAt = now;
            return true;
        }

        // A skill node was learned: its card, if it has one, starts waiting. Returns the
        // card id, or null when nothing was queued.
        public string NoteSkillLearned(string node, bool allowed, bool alreadyDone)
        {
            string card = SkillCard(node);
            if (card == null || !allowed || alreadyDone) return null;
            // A set, so learning the same node twice queues its card once; the card waits until
            // Opened removes it.
            learned.Add(card);
            return card;
        }

        // The inputs to the pick. `Live` is a day actually underway; BlockedByOverlay is any
        // centered panel open; PageOpen is the book's Page or Skills page.
        public struct Inputs
        {
            public bool Live;
            public bool OnSite;
            public bool InTutorialSteps;   // the on-page tutorial owns the user's attention
            public bool WaitingOnTutorialIntro; // the on-page tutorial is armed; hold cards until it is done
            public bool BlockedByOverlay;  // any other panel is up; never stack over another
            public bool PageOpen;          // the book's Page or Skills page
            public bool SkillsPageOnlyOpen; // the book's Skills page while the selected page is closed
            public bool WaitingForSettings; // a settings warning is queued
            public float Now;
            public bool Tend;
            public bool FenceLine;
            public bool FenceBuilding;     // a fence is mid-build
            public bool Mend;
            public bool Photo;
        }

        // The next card to bring up, or null to keep waiting for the next tick. Nothing shows
        // while the day isn't live, the on-page tutorial or another panel or warning holds the
        // screen, a cooldown runs, or the player is busy. With only the Skills page open, a
        // learned skill's unread card may show; otherwise the first ready card in priority order.
        public string PickNext(in Inputs s, Func<string, bool> isDone)
        {
            // Blocking states are checked first, so no clock matters while something else holds
            // the screen.
            if (!s.Live || !s.OnSite || s.InTutorialSteps || s.WaitingOnTutorialIntro || s.BlockedByOverlay || s.WaitingForSettings) return null;
            if (InCooldown(s.Now) || !Paused(s.Now)) return null;
            if (s.SkillsPageOnlyOpen)
            {
                // Skill cards come out in SkillCards order, not in the order they were learned.
                foreach ((string _, string card) in SkillCards)
                    if (learned.Contains(card) && !isDone(card)) return card;
                return null;
            }
            // With any other page open, neither skill cards nor regular cards show.
            if (s.PageOpen) return null;
            // Fixed priority: mend, photo, tend, then fence-line. An input flag only makes a card
            // eligible; isDone filters out cards already finished.
            if (s.Mend && !isDone("mend")) return "mend";
            if (s.Photo && !isDone("photo")) return "photo";
            if (s.Tend && !isDone("tend")) return "tend";
            // The fence-line card, once armed by fenced arounds.
            if (s.FenceLine && FenceLineDue(s.Now, s.FenceBuilding) && !isDone("fence-line"))
                return "fence-line";
            return null;
        }

        // A card just closed: the cooldown before the next card starts over now. `toolCard`
        // marks a card that rode a tool open, which also starts the gap between tool cards.
        public void NoteCardClosed(float now, bool toolCard = false)
        {
            lastClosedAt = now;
            if (toolCard) lastToolClosedAt = now;
        }

        // Two windows hold everything back: the cooldown after any card, and the gap since
        // the last tool card.
        public bool InCooldown(float now) => now - lastClosedAt < CooldownSeconds || now - lastToolClosedAt < GapSeconds;

        // Something on the phone was just picked up or opened: hold cards until a quiet spell
        // of PauseSeconds has passed.
        public void NoteBusy(float at)
        {
            // Keeps the latest time, so an earlier timestamp reported late can't shorten the quiet
            // spell.
            if (at > busyAt) busyAt = at;
        }

        public bool Paused(float now) => now - busyAt >= PauseSeconds;

        // A skill card was opened: it no longer waits.
        public void Opened(string id) => learned.Remove(id);

        // Clocks, fence count and waiting skill cards all start over.
        public void Reset()
        {
            lastClosedAt = float.NegativeInfinity;
            lastToolClosedAt = float.NegativeInfinity;
            busyAt = float.NegativeInfinity;
            fenceAroundAt = float.NegativeInfinity;
            FenceArounds = 0;
            learned.Clear();
        }
    }
}
