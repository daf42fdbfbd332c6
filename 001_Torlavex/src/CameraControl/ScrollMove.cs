/*
 * What one scroll input is for, as ScrollMoves.Of decides it.
 */
namespace Torlavex.CameraControl
{
    /// <summary>
    /// The camera move a scroll makes.
    /// </summary>
    public enum ScrollMove
    {
        Orbit,
        PanSideways,
        Pan,
        Look,
        Zoom,
    }
}
