/*
 * The frame-time budgets the world view spreads its work over: the share of a frame a showing
 * world may take, and the extra a snapshot's changed versions may take to drain in the same frame.
 */
namespace Torlavex.Live
{
    /// <summary>Milliseconds of a frame the world view's own work may use.</summary>
    public static class PerfBudget
    {
        /// <summary>A frame's allowance for showing a world, hex by hex, in milliseconds.</summary>
        public const float CubicleFrame = 4f;
    }

    /// <summary>Budgets for catching up with new world versions.</summary>
    public static class Versions
    {
        /// <summary>Milliseconds a frame may spend draining the changes of a new snapshot.</summary>
        public const float SnapshotDrain = 2f;
    }
}
