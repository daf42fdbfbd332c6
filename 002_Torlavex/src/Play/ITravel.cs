/*
 * The single contract for starting planet-to-site travel. Callers check IsPlayable, call Enter
 * with a project id, and read ProblemShown when travel is refused. Current, Cover and Traveling
 * report the trip's progress.
 */
using UnityEngine;
using UnityEngine.UIElements;
namespace Torlavex.Play
{
    /// <summary>
    /// The one place planet-to-site travel start is decided.
    /// </summary>
    public interface ITravel
    {
        // Which world is currently shown: the planet, or one of its sites.
        TravelMode Current { get; }

        ITravelCover Cover { get; }
        bool IsPlayable(string siteId);

        /// <summary>Start travel to that project.</summary>
        void Enter(string projectId);

        /// <summary>Why `Enter` was last refused.</summary>
        string ProblemShown { get; }

        bool Traveling { get; }
    }
}
