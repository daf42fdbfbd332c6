/*
 * Turns the reason a client could not bring an open project online into the text a player sees.
 * UnsentChanges covers one case: when changes the client left with go unconfirmed, Problem turns
 * the state at that moment into a SiteProblem and Detail builds a line that counts the waiting
 * changes. SiteProblemText.For then picks the explanation, the action and an optional developer
 * line for any SiteProblem. It fills in the site's name and id, the server address and the
 * platform. Unreachable and WorldStopped read differently for a remote server address than for a
 * local or unknown one.
 */
using System;
using UnityEngine;

namespace Torlavex.Net
{
    // Why a client could not bring an already-open project online.
    public enum SiteProblem
    {
        // First and so 0, the value an unset SiteProblem holds.
        Other,
        // The server could not be reached at all: it is not running, or this
        // device has no network.
        Unreachable,
        // The server answered but did not accept this client's sign-in.
        SignIn,
        // The server refused this client's requests.
        Refused,
        // The server is an old kit that still requires an access code, and
        // this app has none to offer.
        OldCodeServer,
        // The server sent another project than the one asked for.
        WrongProject,
        // The server requires a sign-in this client does not support.
        SignInMode,
        // The server has no free world slot for this client.
        ServerFull,
        // The server could not open a world right now.
        ServerBusy,
        // The server's map does not have the shape this client was built around.
        MapData,
        // The server's ruleset is one this client does not have.
        GameVersion,
        // The server sends world updates in a format this client does not read.
        SyncVersion,
        // The sign-in was accepted, but this server has no world with the
        // client's id.
        NoSuchWorld,
        // The client's own files could not be read.
        SiteBuild,
        // Loading stopped making progress for 20 seconds.
        Stuck,
        // The pack download had to give up.
        Packs,
        // The server did not confirm the changes a client left with.
        PendingChanges,
        // The world server answered, but the project's world there stopped.
        WorldStopped,
        // The server has saved worlds but cannot tell which are this player's.
        SavedWorldsHere,

        // Names other callers use for the same problems.
        None = Other, Unknown = Other, Failure = Other,
        ServerUnavailable = Unreachable, NotRunning = Unreachable, NetworkAccessRequired = Unreachable,
        AccessDenied = Refused,
        ServerTooOld = OldCodeServer,
        MapsMismatch = MapData,
        AppTooOld = GameVersion, RulesetMismatch = GameVersion,
        WorldNotLoaded = NoSuchWorld, Uninhabited = NoSuchWorld,
        BuildFailed = SiteBuild,
        Stalled = Stuck, NeverLoaded = Stuck,
        PackFailed = Packs,
        ServerError = WorldStopped,
        SavedWorlds = SavedWorldsHere, SavedWorldsClosed = SavedWorldsHere,
    }

    // Reads why changes a client left with were never confirmed.
    public static class UnsentChanges
    {
        /// <summary>
        /// While the client is still catching up, the answer is always PendingChanges, whatever the
        /// last error was. Otherwise only an AuthorityException can refine it: by its own Problem,
        /// or by a server-side status.
        /// </summary>
        public static SiteProblem Problem(Exception lastError, bool catchingUp)
        {
            if (catchingUp)
                return SiteProblem.PendingChanges;
            // Any other exception type, or a null error, fails this cast, and the method falls
            // back to PendingChanges.
            AuthorityException authority = lastError as AuthorityException;
            if (authority == null)
                return SiteProblem.PendingChanges;
            // default(SiteProblem) is Other, the first member. An exception that carries
            // Other therefore counts as carrying no problem and falls through to the status
            // check.
            if (authority.Problem != default(SiteProblem))
                return authority.Problem;
            // Any status from 500 up counts as the world having stopped. For example, 503 gives
            // WorldStopped, while 404 falls through to PendingChanges.
            if (authority.Status >= 500)
                return SiteProblem.WorldStopped;
            return SiteProblem.PendingChanges;
        }

        /// <summary>
        /// With waiting 1 the sentence reads "1 change of…", and with 3 it reads "3 changes of…". A
        /// last error always wins over the connected flag, so its message is shown even when other
        /// requests were answered.
        /// </summary>
        public static string Detail(int waiting, Exception lastError, bool connected)
        {
            return string.Format("{0} change{1} of the project you left got no answer from the world server within 30 seconds.",
                    waiting, waiting == 1 ? "" : "s") +
                (lastError != null ? " The last request failed: " + lastError.Message
                    : connected ? " The server answered other requests."
                    : " The server has not answered yet.");
        }
    }

    // What the player sees for one problem (see SiteProblem): Explanation says
    // what happened, Action says what to do, Developers is an optional line
    // for developers. A link, when there is one, goes on its own button;
    // LinkIsAction says that pressing it does the same as the action.
    public readonly struct SiteProblemText
    {
        /// <summary>
        /// LinkLabel and LinkUrl stay null unless a caller passes them. No case in ForPlatform sets
        /// them.
        /// </summary>
        public readonly string Explanation, Action, Developers, LinkLabel, LinkUrl;
        public readonly bool LinkIsAction;

        /// <summary>
        /// Shared actions reused by several problems, so their wording stays the same on every
        /// screen.
        /// </summary>
        const string UpdateApp = "Update the app to the latest version. Then open the project again.";
        const string TryAgain = "Open the project again. If it happens again, report it to the developers.";
        const string SameCommit = "Developers: build the app from the same commit as the server.";
        const string WorldStoppedNote = "Developers: the details have the server's last error. The world server's log says why the world stopped.";

        public SiteProblemText(
            string explanation, string action, string developers = null,
            string linkLabel = null, string linkUrl = null, bool linkIsAction = false)
        {
            Explanation = explanation;
            Action = action;
            Developers = developers;
            LinkLabel = linkLabel;
            LinkUrl = linkUrl;
            // LinkIsAction can only be true when there is a URL, so a text without a link never
            // claims that its button does the action.
            LinkIsAction = linkIsAction && linkUrl != null;
        }

        // The text for one problem; without a platform, the running one.
        public static SiteProblemText For(SiteProblem problem, string siteName, string siteId, string server = null, RuntimePlatform? platform = null)
            => ForPlatform(problem, siteName, siteId, server, platform ?? Application.platform);

        /// <summary>
        /// The platform comes in as an argument so that the kit wording (the restart steps and the
        /// folder name) can be built for a platform other than the running one.
        /// </summary>
        static SiteProblemText ForPlatform(SiteProblem problem, string siteName, string siteId, string server, RuntimePlatform platform)
        {
            // Each case returns at once. NoSuchWorld has no case of its own and, like any value
            // outside the enum, gets the default text.
            switch (problem)
            {
                // The developer line puts siteId into the export command, while the player-facing
                // text uses siteName.
                case SiteProblem.MapData: return new SiteProblemText(
                    "This app's " + siteName + " map doesn't match the server's. The app is older or newer than the server.",
                    UpdateApp,
                    "Developers: run node prototype/tools/export-unity-site.mjs --site " + siteId +
                        " from the server's commit. Then rebuild the app.");
                // GameVersion text comes from VersionGap. When it has not seen the app's ruleset,
                // a fixed ruleset name stands in for it.
                case SiteProblem.GameVersion: return VersionGap.Text(VersionGap.LastAppRuleset ?? "pac-flight-272", VersionGap.LastServerRuleset, VersionGap.AppCopy.Current);
                case SiteProblem.SyncVersion: return new SiteProblemText(
                    "This app and the server send world updates in different formats. The app is older or newer than the server.",
                    UpdateApp,
                    "Developers: build the app from the same commit as the server. Or start the app with -worldSync off.");
                case SiteProblem.WrongProject: return new SiteProblemText(
                    "The server sent another project, not " + siteName + ".",
                    TryAgain);
                case SiteProblem.SignInMode: return new SiteProblemText(
                    "The server requires Google sign-in. This app supports only the development sign-in.",
                    "Connect the app to a development server.",
                    "Developers: start the app with -authority and the address of a development server.");
                case SiteProblem.SignIn: return new SiteProblemText(
                    "The server didn't accept this app's sign-in.",
                    TryAgain);
                case SiteProblem.Refused: return new SiteProblemText(
                    "The server refused this app's requests.",
                    TryAgain);
                case SiteProblem.Unreachable:
                    // A known server address that is not local gets text naming that address and a
                    // network check. The local-network hint is added only when the address is on a
                    // home network.
                    if (server != null && !ServerSetting.IsLocal(server))
                        return new SiteProblemText(
                            "The world server at " + server +
                                " isn't answering, or this device can't reach it.",
                            "Check the network connection and the server address. Then press “Retry”." +
                                (ServerSetting.IsHomeNetwork(server) ? ServerSetting.LocalNetworkHint(platform) : ""),
                            "Developers: the address comes from -connect, -authority or the saved server setting.");
                    // A null or local server gets the instructions for restarting the kit on this
                    // platform.
                    return new SiteProblemText(
                        "The world server isn't running, or the app can't reach it.",
                        KitText.RestartServer(platform, null),
                        "Developers: start the world authority (npm run dev --prefix prototype) and press “Retry”, " +
                        "or start the app with -authority and its address.");
                // The player action names the kit folder for the given platform, so the restart
                // advice matches the platform the text was built for.
                case SiteProblem.Stuck: return new SiteProblemText(
                    "Loading " + siteName + " stopped making progress for 20 seconds.",
                    "Press “Retry”. If it stops again, the world server may be stuck. " +
                        "Quit Torlavexation and open it again from the " + KitText.Folder(platform) + " folder.",
                    "Developers: the details name the loading step that stopped. The log has the steps before it.");
                case SiteProblem.PendingChanges: return new SiteProblemText(
                    "The server did not confirm your last changes within 30 seconds.",
                    "Wait a moment. Then open the project again.");
                case SiteProblem.WorldStopped:
                    // Same split as for Unreachable: a remote address is named in the text, while
                    // a local or missing one gets the restart steps followed by the request to
                    // send details.
                    if (server != null && !ServerSetting.IsLocal(server))
                        return new SiteProblemText(
                            "The world server at " + server + " answers, but your " + siteName + " world there stopped working.",
                            "Press “Copy details” and send them to the developers. Then press “Retry”.",
                            WorldStoppedNote);
                    return new SiteProblemText(
                        "The world server is running, but your " + siteName + " world there stopped working.",
                        KitText.RestartServer(platform, null) +
                            " If your world stops again, press “Copy details” and send them to the developers.",
                        WorldStoppedNote);
                case SiteProblem.OldCodeServer: return new SiteProblemText(
                    "This world server still asks for an access code. Access codes were removed, and this app has none.",
                    "Ask the team to update the server to a current kit. " +
                        "Or choose another server in Settings › World server.",
                    "Developers: the server runs a kit from before October 12, 2026. A current kit has no access code.");
                case SiteProblem.ServerFull: return new SiteProblemText(
                    "This world server is full, so it can't make a world for you.",
                    "Ask the team to make room on the server. Then press “Retry”.");
                case SiteProblem.ServerBusy: return new SiteProblemText(
                    "The world server is busy right now.",
                    "Wait a minute. Then press “Retry”.");
                // Nothing is opened or deleted in this case, so the action points the player to
                // reopening the worlds by hand.
                case SiteProblem.SavedWorldsHere: return new SiteProblemText(
                    "This world server has saved worlds, but the game can't tell which ones are yours. So it opened none, and nothing was deleted.",
                    "Find your worlds below and press “Reopen” beside them.",
                    "Developers: the server lists the saved worlds at GET /dev/worlds; -reattachOwner OWNER reopens one from the command line.");
                // The action says the download resumes, because Retry continues the pack download
                // rather than starting it over.
                case SiteProblem.Packs: return new SiteProblemText(
                    "The app could not download the trees and ground of " + siteName + ".",
                    "Check the internet connection, then press “Retry”. The download continues where it stopped.",
                    "Developers: the details name the pack, each pack host and its answer; -packHost URL adds a host.");
                case SiteProblem.SiteBuild: return new SiteProblemText(
                    "The app could not read its files for " + siteName + ".",
                    "Update or reinstall the app. If it happens again, report it to the developers.");
                // Covers every problem not listed above with a generic "connection stopped" text
                // and the TryAgain action.
                default: return new SiteProblemText(
                    "The server stopped the connection to " + siteName + ".",
                    TryAgain);
            }
        }
    }
}
