/*
 * Constants for the server ruleset this app expects, and the reasons joining a site can fail.
 */
namespace Torlavex.Net
{
    /// <summary>The server ruleset this app was built against.</summary>
    public static class Rulesets
    {
        /// <summary>
        /// Matches the number at the end of Current; the two are kept by hand.
        /// </summary>
        public const int CurrentNumber = 272;
        public const string Current = "pac-flight-272";
    }
}
