/*
 * Counts every feedback request and passes its kind to whatever listeners are subscribed to
 * Requested.
 */
using System;
namespace Torlavex.UI
{
    /// <summary>
    /// One place an interface control asks for feedback, whether or not anyone is listening.
    /// Listeners decide what each kind of moment feels or sounds like.
    /// </summary>
    public static class Feedback
    {
        public enum Kind { Selection, ToolChanged, ActionSent, Rejected, Destructive, SeedBankStep, ButtonTap, ClipStarted, ClipStopped }
        public static event Action<Kind> Requested;
        /// <summary>How many times the interface has asked for feedback, whether or not anyone is
        /// listening.</summary>
        public static int Count { get; private set; }
        public static void Raise(Kind kind)
        {
            // The request is counted before listeners are invoked, so it is tallied even when no
            // one is listening.
            Count++;
            Requested?.Invoke(kind);
        }
    }
}
