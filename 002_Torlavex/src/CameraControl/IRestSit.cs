/*
 * Contract for sitting and standing at a seat. It exposes the current phase, the seat within reach
 * and a change event. The host sets filter delegates to keep the pointer, screen points and keys
 * away from the world. Bind ties it to a loaded site's seats. Seats.Current holds the one in use.
 */
using System;
using UnityEngine;

namespace Torlavex.CameraControl
{
    /// <summary>
    /// The rest a walker takes on a chair or a bench: where it is, what the
    /// ordinary keys do, and how to ask for it.
    /// </summary>
    public interface IRestSit
    {
        RestPhase State { get; }

        /// <summary>The seat in reach, or null.</summary>
        Seat Near { get; }

        bool Active { get; }

        /// <summary>
        /// Signals that the phase or nearby seat may have changed, so listeners can read the
        /// properties again.
        /// </summary>
        event Action Changed;

        /// <summary>Whether the pointer should not reach the world; may be null.</summary>
        Func<bool> PointerBlocked { get; set; }

        /// <summary>Whether a point on the screen should not reach the world; may be null.</summary>
        Func<UnityEngine.Vector2, bool> ScreenPointBlocked { get; set; }

        /// <summary>Whether this frame's keys should do anything.</summary>
        Func<bool> KeysAllowed { get; set; }

        /// <summary>Wire up the seats of a loaded site.</summary>
        void Bind(Torlavex.Play.ISiteHost host);

        /// <summary>Sit down where allowed, or stand when resting.</summary>
        void SitOrStand();

        /// <summary>Get up.</summary>
        void Stand();
    }
}
