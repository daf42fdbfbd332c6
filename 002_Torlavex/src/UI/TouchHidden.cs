/*
 * Four static switches, all starting true, one for each interface part that can be hidden.
 */
namespace Torlavex.UI
{
    /// <summary>
    /// Switches for hiding the top bar, the compost field, the verb-info line and the compass.
    /// </summary>
    public static class TouchHidden
    {
        public static bool TopBar = true;
        public static bool Compost = true;
        public static bool VerbInfo = true;
        public static bool Compass = true;
    }
}
