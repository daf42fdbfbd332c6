/*
 * A single static field holds the resting controller while a site is loaded; it may be null.
 */
namespace Torlavex.CameraControl
{
    public static class Seats
    {
        /// <summary>The watcher's sitting down while a site is loaded.</summary>
        public static IRestSit Current;
    }
}
