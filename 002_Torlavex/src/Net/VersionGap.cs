using System;
using System.IO;
using UnityEngine;
using Torlavex.Packs;

namespace Torlavex.Net {
    /// <summary>
    /// "The app and the world's server are different versions", and the words for it.
    /// Rulesets are strings such as "v2-1"; their numbers tell which side is older.
    /// </summary>
    public static class VersionGap {
        /// <summary>The "download the beta" link, in one place.</summary>
        public const string TestFlightUrl = "itms-beta://testflight.apple.com/v1/app/YOUR_TESTFLIGHT_APP_ID";
        /// <summary>
        /// TestFlightUrlFor returns this page only for ExperimentalBundleId.
        /// </summary>
        public const string ExperimentalTestFlightUrl = "itms-beta://testflight.apple.com/v1/app/YOUR_EXPERIMENTAL_TESTFLIGHT_APP_ID";
        /// <summary>The experimental app's bundle id.</summary>
        public const string ExperimentalBundleId = "com.cylenex.game.experimental";
        /// <summary>
        /// A build with this bundle id counts as a cable build in AppCopy.IsCable, unless it came
        /// from Google Play, so it gets no update button.
        /// </summary>
        public const string DevBundleId = "com.cylenex.game.dev";
        /// <summary>The mini world app's bundle id, and its TestFlight page.</summary>
        public const string MiniBundleId = "com.cylenex.mini";
        /// <summary>
        /// TestFlightUrlFor returns this page only for MiniBundleId.
        /// </summary>
        public const string MiniTestFlightUrl = "itms-beta://testflight.apple.com/v1/app/YOUR_MINI_TESTFLIGHT_APP_ID";
        /// <summary>What installerName says when an Android app was installed
        /// from Google Play.</summary>
        public const string PlayStoreInstaller = "com.android.vending";
        public const string PlayStoreLink = "market://details?id=";
        /// <summary>The Play store's own web address, beside PlayStoreLink's app address.</summary>
        public const string PlayWebLink = "https://play.google.com/store/apps/details?id=";

        /// <summary>The world's one sentence.</summary>
        public const string WorldSafe = "Your world is safe on the server.";

        /// <summary>The TestFlight page for this build, by its bundle id.</summary>
        public static string TestFlightUrlFor(string package) {
            // Ordinal string equality; any other id, null included, falls through to the main
            // TestFlightUrl.
            if (package == ExperimentalBundleId) {
                return ExperimentalTestFlightUrl;
            }
            return package == MiniBundleId ? MiniTestFlightUrl : TestFlightUrl;
        }

        /// <summary>The release channel's download page.</summary>
        public static string StagingPageUrl => ReleaseChannel.PageUrl;

        /// <summary>A dev build connected by USB: its provisioning profile lists
        /// the devices that build can run on.
        /// — path = the embedded.mobileprovision file.</summary>
        internal static bool HasProvisionedDevices(string provisionPath) {
            // The profile is read whole as ASCII text, because only the plain-ASCII key has to be
            // found. I/O and permission errors count as "no devices", while any other exception
            // still propagates. A null or empty path, or a missing file, is false without reading.
            try {
                return !string.IsNullOrEmpty(provisionPath)
                    && File.Exists(provisionPath)
                    && System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(provisionPath))
                        .Contains("<key>ProvisionedDevices</key>", StringComparison.Ordinal);
            } catch (IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            }
        }

        /// <summary>Is this a build made in Xcode and plugged in by cable?
        /// — platform = Application.platform, dataPath = Application.dataPath,
        /// hasInstallPackHosts = whether any install pack names a server.</summary>
        internal static bool DetectFromCable(RuntimePlatform platform, string dataPath, bool hasInstallPackHosts) {
            switch (platform) {
                case RuntimePlatform.IPhonePlayer: {
                        // On iPhone the profile is looked for in the folder above dataPath. An
                        // empty dataPath passes null, which HasProvisionedDevices answers with
                        // false.
                        return HasProvisionedDevices(string.IsNullOrEmpty(dataPath)
                            ? null
                            : Path.Combine(Path.GetDirectoryName(dataPath) ?? "", "embedded.mobileprovision"));
                    }
                // On Android the cable sign is whether an install pack names a server, because
                // there is no profile file to inspect.
                case RuntimePlatform.Android:
                    return hasInstallPackHosts;
                // Every other platform never counts as a cable build.
                default:
                    return false;
            }
        }

        /// <summary>The caption and address for "where to get an update", or
        /// caption null when the message gets no button.</summary>
        public static (string Label, string Url) UpdateLink(AppCopy copy) {
            // A cable build gets (null, null), and Text passes that null caption and address
            // straight through. FromGooglePlay and IsCable never both hold, because IsCable
            // requires !FromGooglePlay.
            if (copy.IsCable) {
                return (null, null);
            }
            // Checked before the platform switch, so a Play-installed Android app gets the store
            // link and not the "#android-phone" download page.
            if (copy.FromGooglePlay) {
                return ("Open Google Play", PlayStoreLink + copy.Package);
            }
            switch (copy.Platform) {
                case RuntimePlatform.IPhonePlayer:
                    return ("Open TestFlight", TestFlightUrlFor(copy.Package));
                case RuntimePlatform.Android:
                    // The fragment after StagingPageUrl selects the platform's section of the one
                    // release page.
                    return ("Open the download page", StagingPageUrl + "#android-phone");
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    return ("Open the download page", StagingPageUrl + "#windows");
                // Mac and every platform not named above, such as Linux or the Mac editor, get the
                // "#mac" section.
                default:
                    return ("Open the download page", StagingPageUrl + "#mac");
            }
        }

        /// <summary>The Play store's web page for a market:// address, or null for
        /// any other address.</summary>
        public static string PlayWebUrl(string url) {
            if (url == null || !url.StartsWith(PlayStoreLink, StringComparison.Ordinal)) {
                return null;
            }

            // Everything after the prefix is kept, so extra query parameters carry over to the web
            // address.
            return PlayWebLink + url.Substring(PlayStoreLink.Length);
        }

        /// <summary>Open an update link: the Play Store's own app for a Play Store
        /// address where that app exists, the web page otherwise.</summary>
        public static void Open(string url) {
            // A non-null playWeb means the address is a Play store address, so the store app is
            // tried first.
            string playWeb = PlayWebUrl(url);
            if (playWeb != null) {
                string failure = OpenInPlayStore(url);
                if (failure == null) {
                    Debug.Log("Update link: the Play Store app opened " + url + ".");
                    return;
                }

                Debug.LogWarning("Update link: the Play Store app did not open " + url + " (" + failure
                    + "). Opening " + playWeb + " instead.");
                // Replacing url lets the one OpenURL call below open either the original address
                // or the web fallback.
                url = playWeb;
            }

            Debug.Log("Update link: Application.OpenURL(" + url + ").");
            Application.OpenURL(url);
        }

        /// <summary>
        /// A null result would mean the store app opened the address. Here it always returns a
        /// reason, which Open logs before switching to the web page.
        /// </summary>
        private static string OpenInPlayStore(string url) {
            return "This platform has no Play Store app.";
        }

        /// <summary>The ruleset the last successful login to the world's server
        /// reported.</summary>
        public static string LastServerRuleset { get; set; }

        /// <summary>The app's own ruleset as of the most recent login failure.</summary>
        public static string LastAppRuleset { get; set; }

        /// <summary>The number in a ruleset string ("v2-5" to 5); null for null
        /// and for anything without a number.
        /// — ruleset = "v2-5"</summary>
        public static int? Number(string ruleset) {
            // Null and empty rulesets give null without parsing.
            if (string.IsNullOrEmpty(ruleset)) {
                return null;
            }
            // The last dash splits off the number: "v2-5" gives 5, "v2-1-7" gives 7, and "v2" (no
            // dash) or "v2-x" gives null.
            int dash = ruleset.LastIndexOf('-');
            return dash >= 0 && int.TryParse(ruleset.Substring(dash + 1), out int number) ? number : (int?)null;
        }

        /// <summary>Which side is ahead: Unknown when a number is missing or they
        /// are the same number.
        /// — app = "v2-5", server = "v2-4"</summary>
        public static Direction Compare(string app, string server) {
            // Example: app "v2-5" and server "v2-4" give 5 and 4, so 5 < 4 is false and the result
            // is AppNewer. A null server gives Unknown.
            int? appNumber = Number(app), serverNumber = Number(server);
            // Equal numbers give Unknown, so "v2-5" against "v3-5" differ only before the dash and
            // land in Text's default branch.
            if (appNumber == null || serverNumber == null || appNumber == serverNumber) {
                return Direction.Unknown;
            }
            return appNumber < serverNumber ? Direction.AppOlder
                : Direction.AppNewer;
        }

        /// <summary>Pick the words: direction tells which side is older, and the
        /// platform and the build pick the button, its address, and its caption.
        /// A cable build gets no button.
        /// — app = "v2-5" (the ruleset this app plays); server = "v2-4", or null
        /// when the problem was something else</summary>
        public static SiteProblemText Text(string app, string server, AppCopy copy) {
            // When server is null, byVersion stays empty and no version sentence is added.
            var platform = copy.Platform;
            var byVersion = server == null ? ""
                : " The server has game version " + server + ", and this app has " + app + ".";
            // Both label and link are null only for cable builds. Every cable case below returns
            // wording that uses neither them nor pressAndTap.
            var (label, link) = UpdateLink(copy);
            // Without KitText.Windows, any non-Android platform other than Windows is told about
            // "the Mac box".
            var box = platform == RuntimePlatform.Android ? "the Android box"
                : KitText.Windows(platform) ? "the Windows PC box" : "the Mac box";
            // Play-installed Android apps and non-cable iPhone builds update through a store page,
            // so they get the short "tap Update" wording.
            bool toSubmittedApp = copy.FromGooglePlay || platform == RuntimePlatform.IPhonePlayer;
            // Built for every call, though only the store-style branches read it.
            string pressAndTap = "Press “" + label + "”, then tap “Update”.";
            // Within each Direction the when-guards are tried in order: cable first, then Google
            // Play, then the general case. The cable guard must stay first so cable builds never
            // get a button.
            switch (Compare(app, server)) {
                case Direction.AppOlder when copy.IsCable:
                    // A cable build has no update anyone can deliver.
                    return new SiteProblemText(
                        "This app is older than the world server. Update the app to keep playing." + byVersion,
                        "Reconnect this device to the build Mac to update. " + WorldSafe,
                        "Developers: build the app from the same commit as the server.", null, null, false);
                // Three wordings for an older app: store or TestFlight update, Android download
                // and install over this copy, or desktop download and restart. Each ends with
                // WorldSafe.
                case Direction.AppOlder:
                    return new SiteProblemText(
                        "This app is older than the world server. Update the app to keep playing." + byVersion,
                        toSubmittedApp ? pressAndTap + " Then open the game again. " + WorldSafe
                        : platform == RuntimePlatform.Android
                        ? "Press “" + label + "”, download the app in " + box + " and install it over this one. "
                        + "Then open the game again. " + WorldSafe
                        : "Press “" + label + "” and download the newest version in " + box + ". "
                        + "Quit this app, then open the new one. " + WorldSafe,
                        "Developers: build the app from the same commit as the server.",
                        label, link, true);
                // A newer cable build cannot be helped by an app update, so the server must catch
                // up and there is no button.
                case Direction.AppNewer when copy.IsCable:
                    return new SiteProblemText(
                        "This app is newer than the world server." + byVersion,
                        "Ask the team to update the server to this version.",
                        "Developers: build the app from the same commit as the server.", null, null, false);
                // A Play-installed app cannot go back to an older version, so no button is
                // offered.
                case Direction.AppNewer when copy.FromGooglePlay:
                    return new SiteProblemText(
                        "This app is newer than the world server." + byVersion,
                        "Ask the team to update the server to this version: "
                        + "staging, or the Cylenex app on the Mac in LAN mode.",
                        "Developers: build the app from the same commit as the server.", null, null, false);
                // Other newer builds keep the download button for installing the matching version,
                // but pass false as the final argument, unlike the AppOlder cases.
                case Direction.AppNewer:
                    return new SiteProblemText(
                        "This app is newer than the world server." + byVersion,
                        "Ask the team to update the server to this version: "
                        + "staging, or the Cylenex app on the Mac in LAN mode. "
                        + "Or install the app version that matches the server.",
                        "Developers: build the app from the same commit as the server.",
                        label, link, false);
                // Reached for Unknown: a missing or unreadable number, or equal numbers. The
                // message does not say which side is older and leaves out byVersion even when
                // server is set.
                default:
                    if (copy.IsCable) {
                        return new SiteProblemText(
                            "This app and the world server use different versions of the game rules."
                            + " The app is older or newer than the server.",
                            "Reconnect this device to the build Mac to update, or ask the team to update the server."
                            + " " + WorldSafe,
                            "Developers: build the app from the same commit as the server.", null, null, false);
                    }
                    return new SiteProblemText(
                        "This app and the world server use different versions of the game rules."
                        + " The app is older or newer than the server.",
                        (toSubmittedApp
                            ? pressAndTap + " If that does not help, ask the team to update the server."
                            : "Press “" + label + "” and download the newest app in " + box + ". "
                            + "If that does not help, ask the team to update the server.") + " " + WorldSafe,
                        "Developers: build the app from the same commit as the server.",
                        label, link, true);
            }
        }

        /// <summary>Which side is ahead, by ruleset number.</summary>
        public enum Direction {
            /// <summary>
            /// Compare returns this when a number is missing or the numbers are equal.
            /// </summary>
            Unknown,
            /// <summary>
            /// The app's ruleset number is below the server's.
            /// </summary>
            AppOlder,
            /// <summary>
            /// The app's ruleset number is above the server's.
            /// </summary>
            AppNewer
        }

        /// <summary>The installed app: its platform, installer, bundle id, and
        /// whether it came by cable.</summary>
        public readonly struct AppCopy {
            /// <summary>
            /// Chooses the download-page section and the wording in Text.
            /// </summary>
            public readonly RuntimePlatform Platform;
            /// <summary>
            /// Installer is compared with PlayStoreInstaller. Package is the bundle id that picks
            /// the TestFlight page and ends the market link.
            /// </summary>
            public readonly string Installer, Package;
            /// <summary>
            /// Raw cable detection; IsCable also folds in the dev bundle id and the Google Play
            /// exception.
            /// </summary>
            public readonly bool FromCable;

            /// <summary>
            /// Installer and package default to null and fromCable to false, so a bare platform
            /// gives a non-cable, non-Play copy.
            /// </summary>
            public AppCopy(RuntimePlatform platform, string installer = null,
                string package = null, bool fromCable = false) {
                (Platform, Installer, Package, FromCable)
                    = (platform, installer, package, fromCable);
            }

            /// <summary>This device, right now.</summary>
            public static AppCopy Current => new AppCopy(Application.platform,
                Application.installerName, Application.identifier,
                DetectFromCable(Application.platform, Application.dataPath,
                    PackHosts.FromInstall.Count > 0));

            /// <summary>An Android app installed from Google Play updates from
            /// Google Play too.</summary>
            public bool FromGooglePlay {
                get => Platform == RuntimePlatform.Android && Installer == PlayStoreInstaller
                    && !string.IsNullOrEmpty(Package);
            }

            /// <summary>A cable build gets no update address: a build that came
            /// by cable, or the dev app, unless it came from Google Play.</summary>
            public bool IsCable => !FromGooglePlay
                && (FromCable || Package == DevBundleId);
        }
    }
}
