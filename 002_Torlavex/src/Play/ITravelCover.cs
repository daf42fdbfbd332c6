/*
 * Exposes the travel overlay as read-only state: its amount, whether it covers, and whether it is
 * active.
 */
namespace Torlavex.Play
{
    /// <summary>
    /// The screen-covering overlay shown while travelling, reached as an interface so callers do not reference MonoBehaviours directly.
    /// </summary>
    public interface ITravelCover
    {
        float Amount { get; }
        bool Covered { get; }
        bool Active { get; }
    }
}
