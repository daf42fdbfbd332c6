/*
 * Whether the travel's cover stands over the screen, for controls that take no press while the
 * scene fades. The interface names its host when it is attached; without one nothing fades.
 */
namespace Torlavex.Play
{
    public static class ScreenFade
    {
        /// <summary>The host whose travel runs the cover.</summary>
        public static ISiteHost Host { get; set; }

        public static bool Active => Host?.Director?.Cover?.Active == true;
    }
}
