namespace Torlavex.Live
{
    /// <summary>How tall the place's own fences are.</summary>
    public static class FenceSize
    {
        /// <summary>The top of the standard fence panel, in meters.</summary>
        public const float PanelTop = 1.42f;
    }
}
