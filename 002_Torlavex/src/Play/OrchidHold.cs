/*
 * What the orchid gesture stands on this frame, for the marks that show it: the kind of host
 * (tree, stump or holder), whether a press is held and has slid off it, whether the spot would
 * take the orchid, the host's ids and the ghost's place. SiteController rebuilds it from its own
 * press (OrchidPress) or hover every frame; the view only reads it.
 */
using UnityEngine;

namespace Torlavex.Play
{
    public readonly struct OrchidHold
    {
        public readonly OrchidHostKind Kind;
        /// <summary>A press is held (false while only hovering).</summary>
        public readonly bool Pressed;
        /// <summary>The held press has slid off its host.</summary>
        public readonly bool Off;
        /// <summary>The orchid would go here.</summary>
        public readonly bool Ok;
        public readonly string Tree;
        public readonly string Stump;
        /// <summary>The holder item (cell, n) for a holder host, else null.</summary>
        public readonly (string cell, long n)? Holder;
        public readonly Vector3? Ghost;

        public OrchidHold(OrchidHostKind kind, bool pressed, bool off, bool ok, string tree, string stump, (string cell, long n)? holder, Vector3? ghost)
        {
            Kind = kind; Pressed = pressed; Off = off; Ok = ok; Tree = tree; Stump = stump; Holder = holder; Ghost = ghost;
        }
    }
}
