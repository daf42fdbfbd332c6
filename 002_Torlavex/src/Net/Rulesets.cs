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

    /// <summary>Why a site could not be joined.</summary>
    public enum SiteProblem
    {
        /// <summary>
        /// First and so 0, the value an unset SiteProblem holds.
        /// </summary>
        Other,
        Unreachable,
        MapData,
        GameVersion,
        SyncVersion,
        WrongProject,
        SignInMode,
        SignIn,
        Refused,
        PendingChanges,
        WorldStopped,
        SiteBuild,
        Stuck,
        OldCodeServer,
        ServerFull,
        ServerBusy,
        SavedWorldsHere,
        Packs,
    }
}
