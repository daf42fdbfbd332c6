/*
 * Decides whether a Mac or Windows copy should tell its player that the release page offers a
 * newer build, and holds at most one such notice for the run. Accept passes each planet reply to
 * Decide. Decide runs the Judge checks in a fixed order: platform, own staging number, kit
 * present, channel match, platform entry, staging compare, then commit compare. It returns either
 * a Notice or only a reason, and Accept logs both outcomes. The held notice lives in the static
 * pending field, which ShowForCapture also writes and ResetForTest clears. Open records the link's
 * URL and hands it to the browser, except under a self-test.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Net
{
    /// <summary>
    /// Desktop-app update checks: the planet page's popup names a public release
    /// newer than this build's. Pure decisions up top. A catalogue decoded without the
    /// knowledge of which build it is about cannot be compared at all, so only
    /// callers holding the comparison inputs can call <see cref="Decide"/>.
    /// </summary>
    public static class DesktopUpdate
    {
        /// <summary>The playback URL's link id and colour — the only place
        /// those two stand in code.</summary>
        public const string LinkId = "download";
        public const string LinkColor = "#a4da88"; // pale green — deliberately unlike the build's
                                                   // blue version/commit widget

        /// <summary>The held notice of this run's first and only arrival.</summary>
        public sealed class Notice
        {
            public string Current;      // the build's own version-and-commit phrase
            public string Latest;       // the page's phrase for its build
            public string Url;          // that channel's releases page, its platform anchor
            /// <summary>
            /// Only ShowForCapture ever sets this; Decide always returns notices with it left
            /// false.
            /// </summary>
            public bool ForTest;

            /// <summary>The words without the link — for surfaces that are not RichTextLabels,
            /// and for the tests: colour tags are beside the agreed words, so pinning the words
            /// through tags needs a mirror of them.</summary>
            public string Text => Words(
                "download it here",
                Current, Latest);

            /// <summary>The agreed words, with the link's markup
            /// around the agreed phrase.</summary>
            public string RichText => Words(
                $"<link=\"{LinkId}\"><color={LinkColor}><u>download it here</u></color></link>",
                // the phrases came from untrusted JSON; they are noparsed exactly like the
                // sibling popup's version widget (KitPopup.ShowAbout)
                "<noparse>" + Current + "</noparse>", "<noparse>" + Latest + "</noparse>");

            /// <summary>
            /// Text and RichText both go through this one template, so the plain and marked-up
            /// lines differ only in the link and noparse wrapping; changing the sentence here
            /// changes both.
            /// </summary>
            static string Words(string link, string current, string latest) =>
                "There is a new version of the game available - " + link +
                ".  Your current version will continue to run, but you should upgrade it to " +
                "stay up to date.\n\nCurrent version: " + current +
                "\nLatest version: " + latest;
        }

        /// <summary>
        /// Written only by Accept, ShowForCapture and ResetForTest; null means no notice is held
        /// for this run.
        /// </summary>
        static Notice pending;

        /// <summary>The arrival held for the rest of this run, or null.</summary>
        public static Notice Pending => pending;

        /// <summary>Set on a link open: the URL it asked the browser for.</summary>
        public static string LastOpened { get; private set; }

        /// <summary>The platform every decision here reads — UnityEngine.Application.platform
        /// unless a host test has pinned another, which the production code cannot do: it
        /// reaches this only through the static Accept and Decide.</summary>
        public static RuntimePlatform Platform =>
            platformForTest ?? Application.platform;

        /// <summary>Host tests pin the platform through <see cref="Decide"/>'s platform
        /// parameter; this lets the self-test force the shipped path onto an unplugged Mac
        /// without changing what Decide reports. Reset with <see cref="ResetForTest"/>.</summary>
        public static RuntimePlatform? PlatformForTest { set => platformForTest = value; }
        /// <summary>
        /// Null means Platform reads Application.platform; only the PlatformForTest setter and
        /// ResetForTest write it.
        /// </summary>
        static RuntimePlatform? platformForTest;

        /// <summary>True on a Mac or Windows copy (<see cref="Covers"/>).</summary>
        public static bool OnDesktop => Covers(Platform);

        /// <summary>Set while the planet page is the page in view.</summary>
        public static bool PlanetPage { get; set; }

        /// <summary>The notice's surface applies: a desktop copy on the planet page.</summary>
        public static bool Active => OnDesktop && PlanetPage;

        /// <summary>The capture aid: the shipped line shape with its test
        /// marker, raised by hand.</summary>
        public static void ShowForCapture()
        {
            // a staging-600 copy of its own commit against a page offering staging 615 on both
            // desktop platforms, so the full line always renders
            KitLabel own = KitLabel.Parse(new JObject
            {
                ["staging"] = 600,
                ["commit"] = "0123456789abcdef0123456789abcdef01234567",
            }, null, null, "tc", "7", null, null, false);
            // Every entry here carries the kit's own version, so Judge treats each platform entry
            // as the newest group and may use the kit's tc label as the Latest phrase. Staging 615
            // is above the own 600, and the two commits differ, so both numeric checks pass.
            JObject kit = new JObject
            {
                ["channel"] = "tc",
                ["label"] = "Testing Checkpoint 8",
                ["version"] = "dev-20261127-c71c418f",
                ["staging"] = 615,
                ["commit"] = "c71c418f0653a9dd913f6196c0fe47fa00cca294",
                ["platforms"] = new JObject
                {
                    ["mac"] = new JObject
                    {
                        ["version"] = "dev-20261127-c71c418f",
                        ["staging"] = 615,
                        ["commit"] = "c71c418f0653a9dd913f6196c0fe47fa00cca294",
                    },
                    ["windows"] = new JObject
                    {
                        ["version"] = "dev-20261127-c71c418f",
                        ["staging"] = 615,
                        ["commit"] = "c71c418f0653a9dd913f6196c0fe47fa00cca294",
                    },
                },
            };
            // off the desktop, the Mac path stands in for the running platform
            pending = Decide(OnDesktop ? Platform : RuntimePlatform.OSXPlayer, own, kit,
                out _);
            // Unlike Accept, the assignment above replaces any held notice even when Decide
            // returns null; only a raised notice is marked as a test one.
            if (pending != null)
                pending.ForTest = true;
        }

        /// <summary>Tests only: back to the shipped surface, nothing held, nothing opened.</summary>
        public static void ResetForTest()
        {
            pending = null;
            // With the pin cleared, Platform, OnDesktop and Active read Application.platform
            // again.
            platformForTest = null;
            LastOpened = null;
        }

        #region Pure decisions

        /// <summary>Mac and Windows players and editors are in scope; nothing
        /// else Unity might report is.</summary>
        public static bool Covers(RuntimePlatform platform) =>
            platform == RuntimePlatform.OSXPlayer || platform == RuntimePlatform.OSXEditor ||
            Windows(platform);

        /// <summary>
        /// Judge also uses this to pick the windows entry and the #windows anchor; every covered
        /// platform that is not Windows takes the Mac path.
        /// </summary>
        static bool Windows(RuntimePlatform platform) =>
            platform == RuntimePlatform.WindowsPlayer || platform == RuntimePlatform.WindowsEditor;

        /// <summary>
        /// Convert a just-accepted planet reply into the arrival, and hold it if it names one.
        /// Per-run first-ever: a held notice is never replaced by a reply that raises
        /// nothing.
        /// </summary>
        public static void Accept(JObject kit)
        {
            // The own label comes from BuildInfo.Kit, so the comparison is always against the
            // running build.
            Notice raised = Decide(Platform, BuildInfo.Kit, kit, out string reason);
            // Example: a first reply raises a notice for staging 615 and a second raises nothing,
            // so keptFirst is true and 615 stays held. A later reply that does raise a notice
            // replaces the held one.
            bool keptFirst = raised == null && pending != null;
            if (!keptFirst)
                pending = raised;
            // auditable either way: a reply that raises nothing held is
            // logged with the reason it raised nothing
            UnityEngine.Debug.Log(raised != null
                ? $"Update check (planet): a newer version is on the page: {raised.Latest} " +
                  $"(this copy: {raised.Current}); {reason}."
                : $"Update check (planet): no notice from this reply ({reason})" +
                  (keptFirst ? $"; the earlier notice of {pending.Latest} stays" : "") + ".");
        }

        /// <summary>The pure decision, with its reason — every case auditable — and,
        /// only when it raises one, the held notice's two phrases, the second played
        /// through the test offset.</summary>
        public static Notice Decide(RuntimePlatform platform, KitLabel own, JObject kit,
                                    out string reason, TimeZoneInfo zone = null)
        {
            // A null zone means local time. The zone shapes only the two display phrases, never
            // whether a notice is raised.
            var decided = Judge(platform, own, kit, zone ?? TimeZoneInfo.Local);
            reason = decided.reason;
            return decided.notice;
        }

        /// <summary>
        /// The checks run in order and the first failing one supplies the reason, so on a Linux
        /// copy the reason names the platform even if the kit is also null.
        /// </summary>
        static (Notice notice, string reason) Judge(RuntimePlatform platform, KitLabel own,
                                                    JObject kit, TimeZoneInfo zone)
        {
            (Notice, string reason) None(string why) => (null, why);
            if (!Covers(platform))
                return None($"{platform} is not a Mac or Windows copy");
            // A null own, or one whose Staging is null, stops here; mine is the build's staging
            // number used by the comparison below.
            if (own?.Staging is not int mine)
                return None("this is a Dev build, with no staging number to compare");
            if (kit == null)
                return None("the page's kit.json is not a kit description");
            // Str gives null for a missing or non-string channel, which skips the channel check
            // rather than failing it.
            string channel = Str(kit["channel"]);
            // A planet build of this copy's channel: when both name a channel, the
            // two must match.
            if (own.Channel is not null && channel is not null && channel != own.Channel)
                return None($"the page offers a build of the {channel} channel, " +
                            $"and this build is of the {own.Channel} channel");
            // The Mac and Windows clients' own bundles are one update unit with shared pages.
            // A kit without a platforms block knows one build for every reader, and
            // is its own newest.
            bool win = Windows(platform);
            string name = win ? "Windows" : "Mac";
            // With a platforms block, only this platform's entry counts, and a missing or
            // non-object entry gives null. Without one, a Mac reader uses the kit itself, while a
            // Windows reader does so only when the kit also has a windows object.
            JObject build = kit["platforms"] is JObject platforms
                ? platforms[win ? "windows" : "mac"] as JObject
                // without a platforms block, a Windows reader takes the kit only when it also
                // carries a windows entry
                : (!win || kit["windows"] is JObject) ? kit : null;
            if (build == null)
                return None($"the page has no {name} build");
            string version = Str(build["version"]);
            // The entry is in the newest group when it is the kit itself, has no version, or has
            // the kit's top-level version. Only then may a missing staging or commit fall back to
            // the kit's values. Example: a mac entry whose version differs from the kit's and
            // which has no staging gets no staging number at all.
            bool newestGroup = build == kit || version is null || version == Str(kit["version"]);
            int? theirs = StagingIn(build) ?? (newestGroup ? UpdateCheck.StagingOf(kit) : null);
            if (theirs is not int position)
                return None($"the page's {name} build has no staging number");
            // Equal staging raises nothing: 615 against a build of 615 stops here, and only a
            // strictly higher number goes on.
            if (position <= mine)
                return None($"this build is staging {mine}; " +
                            $"the page's {name} build is staging {position}");
            string commit = Str(build["commit"]) ?? (newestGroup ? Str(kit["commit"]) : null);
            // Even a higher staging number raises nothing when the page's commit matches this
            // build's commit by SameCommit's prefix rule.
            if (SameCommit(own.Commit, commit))
                return None("the page's " + name + " build is this build's commit (" +
                            commit + ")");
            // The success reason repeats both staging numbers, so the log shows what was compared.
            return (new Notice
            {
                Current = own.AboutIn(zone),
                // the page's own phrase where it has one; otherwise built from its facts
                Latest = LatestName(kit, build, newestGroup, position, commit, zone),
                // a platform-anchored releases URL
                Url = ReleaseChannel.PageUrlOf(own.Channel) + (win ? "#windows" : "#mac"),
            }, $"this build is staging {mine}; the page's {name} build is staging {position}");
        }

        /// <summary>The page's offer: its real label where it speaks one for its newest
        /// testing-checkpoint build; otherwise the agreed shape built from the page's own
        /// staging/commit/commitTime.</summary>
        static string LatestName(JObject kit, JObject entry, bool newest, int staging,
                                 string commit, TimeZoneInfo zone)
        {
            // The label is used only for the newest group, a tc kit and a non-empty string label.
            // Otherwise the phrase is rebuilt through KitLabel.Parse from the staging, commit and
            // commitTime passed in.
            string channel = Str(kit["channel"]);
            // the label is the page's speaking of the newest build only — a platform the page
            // leaves behind reads from its own facts
            if (newest && channel == "tc" && Str(kit["label"]) is string label &&
                label.Length > 0)
                return label;
            var facts = new JObject { ["staging"] = staging };
            if (commit is not null) facts["commit"] = commit;
            // The entry's own commitTime wins, and the kit's is borrowed only for the newest
            // group; when neither exists, commitAt is simply left out.
            if ((entry["commitTime"] ?? (newest ? kit["commitTime"] : null)) is { } stamp)
                facts["commitAt"] = stamp;
            // Only the experimental channel is passed on as a group; every other channel, tc
            // included, parses with a null group.
            string group = (channel == "experimental") ? "experimental" : null;
            return KitLabel.Parse(facts, null, null, group, null, null, null, false).AboutIn(zone);
        }

        #endregion

        #region Open

        /// <summary>The link's host action: the platform's browser at the URL, announced first.
        /// The one OpenURL in this client; a self-test announces the line
        /// but opens nothing, so no run ever fills a real browser.</summary>
        public static void Open(string url)
        {
            // Set before the self-test check, so tests can read the URL even though no browser
            // opens.
            LastOpened = url;
            if (LaunchArguments.Has("-selfTest"))
            {
                UnityEngine.Debug.Log($"Update check (planet): the link would open {url} (a self-test opens no browser).");
                return;
            }
            UnityEngine.Debug.Log($"Update check (planet): Application.OpenURL({url}).");
            Application.OpenURL(url);
        }

        #endregion

        #region Shape helpers

        /// <summary>
        /// Numbers, booleans, nulls, objects and absent keys all read as null, so a field of the
        /// wrong type behaves like a missing one.
        /// </summary>
        static string Str(JToken token) =>
            token is JValue { Type: JTokenType.String } value ? (string)value : null;

        static int? StagingIn(JObject entry)
        {
            // Accepts only a JSON integer from 1 to 999999. Zero, a negative, a larger number, a
            // float such as 615.0 or the string "615" all give null.
            JValue staging = entry?["staging"] as JValue;
            return staging is { Type: JTokenType.Integer } &&
                   (long)staging is >= 1 and <= 999999
                ? (int)(long)staging : null;
        }

        // One commit may be spoken as a prefix and as a full hash: compare the shorter as a
        // prefix of the longer, as the updater's gates compare short and full commits.
        static bool SameCommit(string a, string b) =>
            !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
            a.Length >= 7 && b.Length >= 7 &&
            (a.StartsWith(b, StringComparison.OrdinalIgnoreCase) ||
             b.StartsWith(a, StringComparison.OrdinalIgnoreCase));

        #endregion
    }
}
