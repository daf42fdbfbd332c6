/*
 * Keeps at most MaxTargets crown slots, each with a fade progress from 0 to 1. Each frame the
 * caller passes the wanted crowns to SetWanted, advances time with Step, and reads the result per
 * key with FadeOf or for a shader pass with Fill; Settle jumps every slot to its end state. Slots
 * no longer wanted fade out and return to a spare stack once at 0, from which later crowns take
 * them. The launch flags are read once into static fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// Fades tree crowns in and out of the shade view: a bounded set of slots, one per crown,
    /// each with its own fade progress. One instance per view.
    /// </summary>
    public sealed class ShadeView
    {
        /// <summary>
        /// Fading in covers progress 0 to 1 in FadeInSeconds, fading out covers 1 to 0 in
        /// FadeOutSeconds.
        /// </summary>
        public const int MaxTargets = 64;
        public const float FadeInSeconds = 0.3f;
        public const float FadeOutSeconds = 0.4f;
        public const float CopySeconds = 0.25f;

        /// <summary>`-shadeView`: off, on, or a fade strength from 0 to 1.</summary>
        static readonly (bool on, float strength) Flag = ReadFlag(LaunchArguments.Value("-shadeView"));
        /// <summary>Whether the shade view is on.</summary>
        public static readonly bool On = Flag.Item1;
        /// <summary>How far a crown is faded at most: 1 by default.</summary>
        public static readonly float Strength = Flag.strength;

        /// <summary>Where a crown turns, as shares of its own reach: 0.9,1 by default,
        /// set by `-shadeViewReach`.</summary>
        public static readonly Vector4 Reach = ReadReach();

        /// <summary>
        /// One tree for the view: its key, its crown's middle and radius, where its crown starts,
        /// and its own share. A value type, so the callers fill a list of them every frame cheaply.
        /// </summary>
        public readonly struct Target
        {
            public readonly string Key;
            public readonly Vector3 Middle;
            public readonly float Radius;
            public readonly float CrownsFrom;
            public readonly float Own;

            public Target(string key, Vector3 middle, float radius, float crownsFrom, float own)
            {
                Key = key;
                Middle = middle;
                Radius = radius;
                CrownsFrom = crownsFrom;
                Own = own;
            }
        }

        sealed class Slot
        {
            public Target target;
            public float progress;   // 0 not faded, 1 fully faded
            public bool wanted;      // whether its crown is in this frame's shades
        }

        /// <summary>
        /// Slots in use, in the order they were claimed; Fill writes them in this order, so a
        /// crown's index shifts when an earlier slot is removed.
        /// </summary>
        readonly List<Slot> slots = new List<Slot>(MaxTargets);
        /// <summary>
        /// Released slots for reuse; their old target and progress stay until SetWanted overwrites
        /// them.
        /// </summary>
        readonly Stack<Slot> spare = new Stack<Slot>();

        public void SetWanted(IReadOnlyList<Target> wanted)
        {
            // Every slot starts the frame unwanted; those not named again begin fading out in Step
            // rather than vanishing.
            foreach (Slot slot in slots) slot.wanted = false;
            // Entries past MaxTargets are ignored, so the list's order decides which crowns get
            // in.
            int count = Mathf.Min(wanted.Count, MaxTargets);
            // Crowns that already hold a slot are marked first, so claiming a slot below never
            // takes one that is still named this frame.
            for (int i = 0; i < count; i++)
            {
                Slot held = Find(wanted[i].Key);
                if (held != null) held.wanted = true;
            }
            for (int i = 0; i < count; i++)
            {
                Target target = wanted[i];
                // Matching is by key, so a crown already fading keeps its progress and only takes
                // the new position and shares; a key listed twice lands on the same slot.
                Slot slot = Find(target.Key);
                if (slot == null)
                {
                    slot = Take();
                    if (slot == null) break; // out of slots: the fading-out ones give theirs back when done
                    // A newly claimed slot always starts unfaded and fades in from there.
                    slot.progress = 0f;
                    slots.Add(slot);
                }
                slot.target = target;
                slot.wanted = true;
            }
        }

        Slot Find(string key)
        {
            foreach (Slot slot in slots) if (slot.target.Key == key) return slot;
            return null;
        }

        Slot Take()
        {
            // Below the cap a slot comes from the spare stack or is created. Wanted slots are
            // never taken, so at the cap with every slot wanted this returns null and SetWanted
            // stops.
            if (slots.Count < MaxTargets) return spare.Count > 0 ? spare.Pop() : new Slot();
            // Every slot is claimed: one still fading out gives its up, the furthest gone
            Slot victim = null;
            foreach (Slot slot in slots)
                if (!slot.wanted && (victim == null || slot.progress < victim.progress)) victim = slot;
            // The victim leaves slots but is not pushed to spare, because the caller adds it
            // straight back for the new crown.
            if (victim != null) slots.Remove(victim);
            return victim;
        }

        public void Step(float seconds)
        {
            // Zero or negative time changes nothing, not even removal of finished slots.
            if (seconds <= 0f) return;
            // Backwards, so RemoveAt does not skip the next slot.
            for (int i = slots.Count - 1; i >= 0; i--)
            {
                Slot slot = slots[i];
                // Example: with a 0.05 s step a wanted slot gains 0.05 / 0.3, about 0.167, and
                // reaches 1 after six steps; an unwanted one loses 0.125 per step and reaches 0
                // after eight.
                slot.progress = Mathf.Clamp01(slot.progress + (slot.wanted
                    ? seconds / FadeInSeconds
                    : -seconds / FadeOutSeconds));
                // Only unwanted slots at 0 leave; a wanted slot at 0 stays.
                if (!slot.wanted && slot.progress <= 0f)
                {
                    slots.RemoveAt(i);
                    spare.Push(slot);
                }
            }
        }

        public void Settle()
        {
            foreach (Slot slot in slots) slot.progress = slot.wanted ? 1f : 0f;
            // Step ignores zero time, so a positive step is needed; this one is too small to move
            // a wanted slot off 1.
            Step(0.000001f); // drop anything the off frames left behind, still inside the clamp
        }

        public float FadeOf(string key)
        {
            Slot slot = Find(key);
            // A key with no slot reads as not faded.
            return slot == null ? 0f : Fade(slot.progress);
        }

        public float Strongest
        {
            get
            {
                float strongest = 0f;
                // Gives 0 with no slots.
                foreach (Slot slot in slots) strongest = Mathf.Max(strongest, Fade(slot.progress));
                return strongest;
            }
        }

        public int Count => slots.Count;
        public bool Settled
        {
            get
            {
                // Also true when there are no slots.
                foreach (Slot slot in slots) if (!slot.wanted || slot.progress < 1f) return false;
                return true;
            }
        }

        /// <summary>
        /// The seconds one step covers: the capture step when one is set, else the capture or
        /// unscaled frame time, capped at 0.05 s.
        /// </summary>
        public static float FrameSeconds =>
            CaptureStep > 0f ? CaptureStep : Mathf.Min(Time.captureDeltaTime > 0f ? Time.captureDeltaTime : Time.unscaledDeltaTime, 0.05f);

        /// <summary>
        /// A smoothstep of progress scaled by Strength. Example: progress 0.5 gives 0.25 * 2 = 0.5,
        /// progress 0.25 gives 0.0625 * 2.5 = 0.15625, each then times Strength.
        /// </summary>
        static float Fade(float progress) => progress * progress * (3f - 2f * progress) * Strength;

        /// <summary>A fixed step per frame while capturing. Zero everywhere a real player plays.</summary>
        public static float CaptureStep;

        /// <summary>
        /// The shades filled for a pass: a crown's position and radius per slot, and its fade with
        /// the crown's start and own share per slot.
        /// </summary>
        public int Fill(Vector4[] targets, Vector4[] fades)
        {
            // Writes only as many slots as both arrays hold and returns that count; entries past
            // it keep whatever they held before.
            int count = Mathf.Min(slots.Count, Mathf.Min(targets.Length, fades.Length));
            for (int i = 0; i < count; i++)
            {
                Slot slot = slots[i];
                Target target = slot.target;
                targets[i] = new Vector4(target.Middle.x, target.Middle.y, target.Middle.z, target.Radius);
                // The fourth component is always 0.
                fades[i] = new Vector4(Fade(slot.progress), target.CrownsFrom, target.Own, 0f);
            }
            return count;
        }

        // The two bounds, in shares of a crown's reach.
        static Vector4 ReadReach()
        {
            string text = LaunchArguments.Value("-shadeViewReach");
            Vector4 fallback = new Vector4(0.9f, 1f, 0f, 0f);
            if (text == null) return fallback;

            // Accepts exactly two comma-separated invariant-culture numbers with 0 <= from < to <=
            // 2. Example: "0.8,1.2" gives (0.8, 1.2, 0, 0); "1,1" fails to > from and falls back
            // with an error; no argument falls back silently.
            string[] parts = text.Split(',');
            if (parts.Length == 2 && float.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float from)
                && float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float to)
                && from >= 0f && to > from && to <= 2f)
                return new Vector4(from, to, 0f, 0f);

            Debug.LogError($"-shadeViewReach {text}: give X,Y with 0 <= X < Y <= 2 (shares of a crown's reach). Using 0.9,1.");
            return fallback;
        }

        // off, on, or a number 0..1 (0 is off), else a loud refusal
        public static (bool on, float strength) ReadFlag(string text)
        {
            // Matching is case-sensitive, so "On" is refused. Off always comes with strength 1;
            // "0.5" gives (true, 0.5), "0" gives off, and "1.5" or text logs an error and stays
            // off.
            if (text == null || text == "off") return (false, 1f);
            if (text == "on") return (true, 1f);
            if (float.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float strength)
                && strength >= 0f && strength <= 1f)
                return strength > 0f ? (true, strength) : (false, 1f);
            Debug.LogError($"-shadeView {text}: give on, off or a fade from 0 to 1. The shade view stays off.");
            return (false, 1f);
        }
    }
}
