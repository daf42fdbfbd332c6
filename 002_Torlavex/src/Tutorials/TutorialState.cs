/*
 * Declares tutorial progress states. New comes first and so is the default of an unset state.
 */
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Tutorials
{
    public enum TutorialState
    {
        New,
        InProgress,
        Done
    }
}
