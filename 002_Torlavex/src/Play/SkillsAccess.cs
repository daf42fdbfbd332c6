/*
 * Decides whether the skill tree is open from four inputs: whether a world is loaded, whether it
 * is a tutorial world, the server progression switch, and the player's server record. Of makes the
 * decision without side effects. Current feeds it the live record and the switch, and DevLine
 * formats the result next to the switch readout. Every answer is a Now that carries a State, a
 * reason for the player and a line for developers.
 */
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>Whether skills are available in this world.</summary>
    public static class SkillsAccess
    {
        public const bool TutorialWorldsWithoutSkills = true;
        public const string NoWorldReason = "Open a world to learn skills.";
        public const string TutorialReason = "Skills open after the tutorials.";
        public const string SwitchReason = "Skills are not open yet.";
        public const string FaultReason = "Skills are missing in this world. Please send an error report.";

        /// <summary>True if the world has a "training" sub-object, as tutorial
        /// worlds do. Null when there is no world.</summary>
        public static bool? TrainingOf(JObject world) => world == null ? null : (bool?)(world["training"] is JObject);

        /// <param name="recordOn">server record: true / false / null
        /// (still waiting).</param>
        /// <param name="trainingWorld">whether this is a tutorial world, or null
        /// when there is no world.</param>
        /// <param name="switchOn">server switch for progression.</param>
        public static Now Of(bool? recordOn, bool? trainingWorld, bool switchOn, bool tutorialRule = true)
        {
            // Having no world outranks every other check, so a missing world never reports Waiting
            // or a fault.
            if (trainingWorld == null) return new Now(State.NoWorld, NoWorldReason, "no world");

            // In tutorial worlds skills are off.
            if (tutorialRule && trainingWorld == true) return new Now(State.Tutorial, TutorialReason, "off, tutorial world");

            // A record that is on opens skills even when the switch is off. With the record false
            // and the switch off, the answer is SwitchOff, not ServerFault.
            if (recordOn == true) return new Now(State.Live, null, "on");
            // The server switch is consulted only after the record, so a null record with the
            // switch off reports SwitchOff rather than Waiting.
            if (!switchOn) return new Now(State.SwitchOff, SwitchReason, "off, server switch");

            // Switch on, but no record yet: wait for it.
            return recordOn == null
                ? new Now(State.Waiting, null, "waiting for the record")
                : new Now(State.ServerFault, FaultReason, "off, server fault: record off");
        }

        /// <summary>The live answer from the progression state and the server switch.</summary>
        public static Now Current(bool? trainingWorld)
            => Of(ProgressionState.Current?.On, trainingWorld, ServerFeatures.On("progression"));

        /// <summary>One line for the dev readout.</summary>
        public static string DevLine(Now now) => "Skill tree: " + now.Dev + " · " + ServerFeatures.OffLine();

        /// <summary>The availability state, the reason shown to the player, and a
        /// line for developers.</summary>
        public readonly struct Now
        {
            public readonly State State;
            public readonly string Reason;
            public readonly string Dev;
            /// <summary>
            /// Reason is null for Live and Waiting, so callers that show it to the player must
            /// allow for having no text.
            /// </summary>
            public Now(State state, string reason, string dev) { State = state; Reason = reason; Dev = dev; }
            public bool Live => State == State.Live;
            public override string ToString() => Dev;
        }

        /// <summary>
        /// Values are fixed explicitly, and NoWorld is zero, so an unset State reads as NoWorld.
        /// </summary>
        public enum State { NoWorld = 0, Live = 1, Tutorial = 2, SwitchOff = 3, Waiting = 4, ServerFault = 5, }
    }
}
