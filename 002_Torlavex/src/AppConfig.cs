/*
 * Loads the build, kit and iOS build stamps as JSON from Unity Resources, each at most once, and
 * caches them in static fields until a reset. Each failed load is reported through FailureNotice.
 * BuildInfo reads the build stamp first, then the kit stamp, and KitLabel.Parse combines the two
 * into a label, an About line and an identity line. A build-stamp fault changes the label, while a
 * kit-stamp fault is only shown in the notice text. Tests swap the editor check, the resource
 * loader and the parsed stamps through hooks that begin from the reset state. AppConfig separately
 * parses app-config once for its app key.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using UnityEngine;

namespace Torlavex
{
    /// <summary>
    /// App settings loaded from Resources/app-config.
    /// </summary>
    public static class AppConfig
    {
        public const string DefaultWorldUrl = "https://server.example";

        /// <summary>
        /// Parsed app-config, null only before the first read; nothing shown ever clears it.
        /// </summary>
        private static JObject data;

        private static JObject Data
        {
            get
            {
                if (data == null)
                {
                    var asset = Resources.Load<TextAsset>("app-config");
                    // A missing asset becomes an empty object, so AppKey returns "". Malformed
                    // text throws here and leaves data null, so every later read tries the parse
                    // again.
                    data = asset != null ? JObject.Parse(asset.text) : new JObject();
                }
                return data;
            }
        }

        /// <summary>
        /// A missing key casts to null and falls back to "".
        /// </summary>
        public static string AppKey => (string)Data["appKey"] ?? "";
    }

    /// <summary>
    /// The runtime face of the build stamp in Resources/build-info.json, together with the
    /// optional kit-info and ios-build stamps.
    ///
    /// If the stamp is absent or unreadable, editor Play mode uses fallback dev identity; a
    /// player names the broken stamp in the build-info/kit-info failure notice and omits
    /// the matching details.
    /// </summary>
    public static class BuildInfo
    {
        // Failure notice keys; also the names of the stamp resources.
        public const string BuildInfoFailureKey = "build-info";
        public const string KitInfoFailureKey = "kit-info";
        public const string IosBuildFailureKey = "ios-build";
        /// <summary>
        /// Null only before the first read; after that it is always an object, empty on failure, so
        /// the stamp is loaded once.
        /// </summary>
        private static JObject data;
        /// <summary>
        /// Short fault text such as "missing build-info", set together with data. EnsureKit uses it
        /// to decide whether the label becomes "Unknown build".
        /// </summary>
        private static string buildInfoFault;
        private static KitLabel kit;
        private static string kitInfoFault;
        private static bool? isEditorOverride;
        private static Func<string, string> resourceTextLoaderOverride;
        /// <summary>
        /// Paired with channelTextOverridden so that a test can override the channel to null, which
        /// is different from having no override.
        /// </summary>
        private static string channelTextOverride;
        private static bool channelTextOverridden;
        /// <summary>
        /// Null until the first check, then holds the cached answer, true or false.
        /// </summary>
        private static bool? uiCheckCapture;
        private static JObject iosBuild;

        private static bool IsEditor
        {
            get => isEditorOverride ?? Application.isEditor;
        }

        /// <summary>
        /// Result of one stamp read. Record is never null. A null Fault means nothing is reported.
        /// Detail is the notice sentence and LogDetail is the log text.
        /// </summary>
        private readonly struct RecordLoad
        {
            public readonly JObject Record;
            public readonly string Fault;
            public readonly string Detail;
            public readonly string LogDetail;

            public RecordLoad(JObject record, string fault = null, string detail = null, string logDetail = null)
            {
                Record = record;
                Fault = fault;
                Detail = detail;
                LogDetail = logDetail;
            }
        }

        private static JObject Data => EnsureData();

        /// <summary>
        /// Runs before the first scene loads, so a new editor Play session starts from the
        /// never-read state.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnLoad() => ResetOnSubsystemRegistration(Application.isEditor);

        /// <summary>
        /// In the editor, static fields can survive between Play sessions, so the cached
        /// identity is cleared here. Players keep their launch state.
        /// </summary>
        internal static void ResetOnSubsystemRegistration(bool isEditor)
        {
            if (isEditor) ResetForTest();
        }

        private static string ReadResourceText(string name)
        {
            // A test loader fully replaces Resources.Load, and returning null from it acts as a
            // missing asset.
            if (resourceTextLoaderOverride != null) return resourceTextLoaderOverride(name);
            var asset = Resources.Load<TextAsset>(name);
            return asset == null ? null : asset.text;
        }

        /// <summary>
        /// Returns the parsed stamp, or an empty object plus fault texts. Absence is a fault only
        /// for a required stamp in a player. Bad JSON is a fault in any player, but in the editor
        /// it only logs a warning.
        /// </summary>
        private static RecordLoad LoadRecord(string name, bool requiredInPlayer)
        {
            var text = ReadResourceText(name);
            if (text == null)
            {
                // Only the build stamp is loaded with requiredInPlayer true, which is why this
                // detail always names build-info.
                return (!requiredInPlayer || IsEditor)
                    ? new RecordLoad(new JObject())              // normal local absence uses fallback identity
                    : new RecordLoad(new JObject(),
                        "missing " + name,
                        "Build stamp missing (Resources/" + BuildInfoFailureKey
                            + ".json). Showing fallback dev identity.",
                        "Resources/" + name + ".json not found in non-editor player");
            }

            JObject record;
            try
            {
                record = KitLabel.ParseRecord(text);
            }
            catch (Exception e)
            {
                // In the editor, bad JSON gives an empty record and no fault, so the label never
                // shows a stamp fault there.
                if (IsEditor)
                {
                    Debug.LogWarning("BuildInfo: Resources/" + name + ".json is not valid JSON ("
                        + e.Message + "). The build shows no " + name + " details.");
                    return new RecordLoad(new JObject());
                }

                string detail;
                // Picks a notice sentence that states what each broken stamp takes away from the
                // build.
                switch (name)
                {
                    case BuildInfoFailureKey:
                        detail = "Build stamp is invalid JSON (Resources/" + BuildInfoFailureKey + ".json). Showing fallback dev identity.";
                        break;
                    case KitInfoFailureKey:
                        detail = "Kit stamp is invalid JSON (Resources/" + KitInfoFailureKey + ".json). Kit staging label and kitId omitted.";
                        break;
                    case IosBuildFailureKey:
                        detail = "iOS build stamp is invalid JSON (Resources/" + IosBuildFailureKey + ".json). Reports omit appBuild.";
                        break;
                    default:
                        detail = "Build record is invalid JSON (Resources/" + name + ".json). Showing fallback identity.";
                        break;
                }
                return new RecordLoad(new JObject(),
                    "invalid " + name,
                    detail,
                    e.Message);
            }

            // A blank id in a player is a fault, but the parsed record is kept. Branch, version
            // and commitAt can still be read while Id reads "dev".
            if (requiredInPlayer && !IsEditor && string.IsNullOrWhiteSpace(Text(record, "id")))
            {
                return new RecordLoad(record,
                    "invalid " + name,
                    "Build stamp has no build id (Resources/" + BuildInfoFailureKey
                    + ".json). Showing fallback dev identity.",
                    "Resources/" + name + ".json has no non-empty id field");
            }
            return new RecordLoad(record);
        }

        private static JObject EnsureData()
        {
            if (data != null) return data;

            // The cache is assigned before Report is called. If reporting reads BuildInfo again,
            // it finds data set and does not recurse back into this load.
            var load = LoadRecord(BuildInfoFailureKey, requiredInPlayer: true);
            data = load.Record;
            buildInfoFault = load.Fault;
            if (load.Fault != null) FailureNotice.Report(BuildInfoFailureKey, load.Detail, load.LogDetail);
            return data;
        }

        private static KitLabel EnsureKit()
        {
            if (kit != null) return kit;

            // Reporting a build-info failure may already have built the kit; keep that one.
            var identity = EnsureData();
            // Checked again because EnsureData may have reported a fault, and that report may have
            // built the kit already.
            if (kit != null) return kit;

            var load = LoadRecord(KitInfoFailureKey, requiredInPlayer: false);
            kitInfoFault = load.Fault;
            // The kit comes from the kit stamp plus the build stamp's id, commitAt, channel,
            // release and PR. buildInfoFaulted is passed separately so that a kit-only fault is
            // shown in the text but does not relabel the build.
            kit = KitLabel.Parse(load.Record, IdFrom(identity), Text(identity, "commitAt"),
                Text(identity, "channel"), Text(identity, "release"), ExpressPrFrom(identity),
                CombineFaults(buildInfoFault, kitInfoFault), buildInfoFaulted: buildInfoFault != null);
            // Reported only after kit is assigned, so a read during the report gets this label
            // back.
            if (load.Fault != null) FailureNotice.Report(KitInfoFailureKey, load.Detail, load.LogDetail);
            return kit;
        }

        /// <summary>
        /// Joins whichever faults exist. For example, "missing build-info" and "invalid kit-info"
        /// become "missing build-info, invalid kit-info".
        /// </summary>
        private static string CombineFaults(string buildFault, string kitFault)
            => buildFault == null ? kitFault : (kitFault == null ? buildFault : buildFault + ", " + kitFault);

        /// <summary>
        /// Only a real JSON string counts; numbers, objects and nulls read as null.
        /// </summary>
        private static string Text(JObject source, string key)
            => source[key] is JValue t && t.Type == JTokenType.String ? (string)t : null;

        /// Blank is not a build identity; it reads as "dev".
        private static string IdFrom(JObject source)
        {
            var id = Text(source, "id");
            // For example, "  " and a missing id both give "dev".
            return string.IsNullOrWhiteSpace(id) ? "dev" : id;
        }

        /// <summary>
        /// Accepts only a JSON integer from 1 to 9999999. The string "12", the number 0 and a
        /// fraction all give null.
        /// </summary>
        private static int? ExpressPrFrom(JObject source)
            => source["pr"] is JValue t && t.Type == JTokenType.Integer && (long)t >= 1 && (long)t <= 9999999
                ? (int?)(long)t : null;

        // ---------------- Reader API ----------------

        public static string Branch =>
            string.IsNullOrWhiteSpace(Text(Data, "branch")) ? "local" : Text(Data, "branch");

        /// <summary>
        /// A blank or non-string version falls back to Application.version.
        /// </summary>
        public static string Version =>
            string.IsNullOrWhiteSpace(Text(Data, "version")) ? Application.version : Text(Data, "version");

        public static string Id => IdFrom(Data);

        private static string CommitAt => Text(Data, "commitAt");

        /// <summary>
        /// Null unless commitAt matches the exact format that ParseTime requires.
        /// </summary>
        public static DateTimeOffset? CommitTime => KitLabel.ParseTime(CommitAt);

        /// The release channel the kit label announces; null when none is announced.
        public static string Channel => Kit.Channel;

        /// Raw channel text from the stamp: null when absent or null, "" when not a string.
        public static string ChannelText
        {
            get
            {
                // A test override wins even when its value is null.
                if (channelTextOverridden) return channelTextOverride;
                var token = Data["channel"];
                if (token == null || token.Type == JTokenType.Null) return null;
                // A number or an object returns "", not null, so callers can tell "present but not
                // text" from "absent".
                return token.Type == JTokenType.String ? (string)token : "";
            }
        }

        public static int? ExpressPr => ExpressPrFrom(Data);

        // ---------------- The derived identity ----------------

        public static KitLabel Kit => EnsureKit();

        public static string Label => Kit.Label;

        public static string StampFault => Kit.StampFault;

        public static int? Staging => Kit.Staging;

        /// The About block's content. Under -uiCheck a fixed dev identity is shown instead.
        public static string About
        {
            get
            {
                // Under -uiCheck, the shown identity never depends on the stamps.
                return UiCheckCapture ? CaptureKit.About : Kit.About;
            }
        }

        /// Quiet identity line: label · branch · version · id, plus the commit time when known.
        public static string Identity
        {
            get
            {
                // The capture identity uses fixed branch "local" and id "dev" but keeps the real
                // Version.
                return UiCheckCapture ? CaptureKit.IdentityIn("local", Version, "dev", TimeZoneInfo.Local)
                    : Kit.IdentityIn(Branch, Version, Id, TimeZoneInfo.Local);
            }
        }

        private static bool UiCheckCapture
        {
            // The argument is looked up once, and the result, true or false, is cached until a
            // reset.
            get => uiCheckCapture ?? (uiCheckCapture = LaunchArguments.Has("-uiCheck")).Value;
        }

        private static KitLabel CaptureKit
        {
            // Built fresh on every read with no record and no channel, release or PR, so no stamp
            // affects it.
            get => KitLabel.Parse(null, "dev", channel: null, release: null, expressPr: null);
        }

        public static string KitId => Kit.KitId;

        // ---------------- iOS build number ----------------

        private static JObject IosBuildData => EnsureIosBuild();

        private static JObject EnsureIosBuild()
        {
            // A non-null iosBuild, including one injected by a test, skips the resource read.
            if (iosBuild != null) return iosBuild;

            var load = LoadRecord(IosBuildFailureKey, requiredInPlayer: false);
            iosBuild = load.Record;
            if (load.Fault != null) FailureNotice.Report(IosBuildFailureKey, load.Detail, load.LogDetail);
            return iosBuild;
        }

        /// The build number from Resources/ios-build.json, or null when not stamped.
        public static string IosBuildNumber => Text(IosBuildData, "buildNumber");

        // ---------------- Diagnostic identity ----------------

        /// Adds `appId` plus `appBuild` (iOS, when known) or `kitId` to an outgoing diagnostic
        /// or report object.
        public static void AddIdentity(JObject report)
        {
            // appId is always written, on every platform.
            report["appId"] = Application.identifier;
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                var appBuild = IosBuildNumber;
                // On iPhone, a known build number is used instead of kitId, so the report carries
                // only one of the two.
                if (!string.IsNullOrEmpty(appBuild)) { report["appBuild"] = appBuild; return; }
            }
            // Reached on other platforms, and on iPhone when the build number is missing or empty.
            var kitId = KitId;
            if (!string.IsNullOrEmpty(kitId)) report["kitId"] = kitId;
        }

        /// Injects kit stamp JSON for a test. Null json restores the unloaded state.
        public static void OverrideKitForTest(string json, string channel = null,
            string release = null, int? expressPr = null)
        {
            // The kit and its channel override are cleared, so the next read loads the kit stamp
            // again.
            if (json == null)
            {
                kit = null;
                kitInfoFault = null;
                channelTextOverridden = false;
                channelTextOverride = null;
                return;
            }
            // Id and CommitAt read the build stamp, so it loads here first. No fault is passed, so
            // the injected label never shows a stamp fault.
            kit = KitLabel.Parse(KitLabel.ParseRecord(json), Id, CommitAt, channel, release, expressPr);
            kitInfoFault = null;
            channelTextOverridden = true;
            channelTextOverride = channel;
        }

        /// <summary>
        /// Null restores the unloaded state; any other JSON replaces the cached iOS stamp.
        /// </summary>
        public static void OverrideIosBuildForTest(string json) => iosBuild = json == null ? null : KitLabel.ParseRecord(json);

        /// Returns to the never-read state.
        internal static void ResetForTest()
        {
            // Every cache and test hook goes back to null, so the next reader loads the stamps
            // again.
            data = null;
            buildInfoFault = null;
            kit = null;
            kitInfoFault = null;
            iosBuild = null;
            channelTextOverride = null;
            channelTextOverridden = false;
            uiCheckCapture = null;
            isEditorOverride = null;
            resourceTextLoaderOverride = null;
        }

        /// Test-only setup: resets state, then overrides the editor check and resource loader.
        internal static void ConfigureForTest(bool? isEditor, Func<string, string> resourceTextLoader)
        {
            // Reset runs first, because running it after the two assignments would clear them.
            ResetForTest();
            isEditorOverride = isEditor;
            resourceTextLoaderOverride = resourceTextLoader;
        }

        // ---------------- Pure helpers ----------------

        /// The Android version name: "<base> (<MMM d>, <short commit>)". The date is the
        /// commit time in the given zone, or the fallback date when the commit time is
        /// unknown. Parts drop independently when unknown; only the base version is kept
        /// always.
        public static string AndroidVersionName(string baseVersion, DateTimeOffset? commitAt, string commit,
            DateTime? fallbackDate = null, TimeZoneInfo zone = null)
        {
            // A null or blank base is returned unchanged, with no parts added.
            if (string.IsNullOrWhiteSpace(baseVersion)) return baseVersion;
            // Only the commit time is converted to the zone; the fallback date is used as given.
            DateTime? local = commitAt == null
                ? fallbackDate
                : TimeZoneInfo.ConvertTime(commitAt.Value, zone ?? TimeZoneInfo.Local).DateTime;
            // For example, base "1.4" with the date "Mar 4" and commit "a1b2c3d4e5+" gives "1.4
            // (Mar 4, a1b2c3d4)".
            string date = local?.ToString("MMM d", System.Globalization.CultureInfo.InvariantCulture);
            var sha = ShortCommit(commit);
            if (date != null && sha != null) return baseVersion + " (" + date + ", " + sha + ")";
            if (date != null) return baseVersion + " (" + date + ")";
            if (sha != null) return baseVersion + " (" + sha + ")";
            return baseVersion;
        }

        /// Sanitizes commit text: trims, drops a trailing dirty marker '+', keeps at most
        /// eight letters, digits, '-' or '_'. Returns null when nothing is left.
        private static string ShortCommit(string commit)
        {
            if (string.IsNullOrWhiteSpace(commit)) return null;
            var builder = new System.Text.StringBuilder(8);
            // Whitespace is trimmed before '+', so "ab/cd+ " becomes "ab/cd". The '/' is then
            // skipped rather than ending the scan, which leaves "abcd".
            foreach (char c in commit.Trim().TrimEnd('+'))
            {
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '-' || c == '_')
                {
                    builder.Append(c);
                    // Stops at eight kept characters. Skipped characters do not count toward the
                    // eight.
                    if (builder.Length == 8) break;
                }
            }
            return builder.Length > 0 ? builder.ToString() : null;
        }
    }

    /// <summary>Identity derived from the build stamp and the kit stamp.</summary>
    public sealed class KitLabel
    {
        /// <summary>
        /// Staging number from the kit stamp, kept only when it is an integer from 1 to 999999.
        /// </summary>
        public int? Staging { get; private set; }
        public DateTime? Date { get; private set; }
        /// <summary>
        /// Starts as the build stamp's id and is replaced by the kit stamp's commit when that is
        /// non-empty.
        /// </summary>
        public string Commit { get; private set; }
        public DateTimeOffset? CommitAt { get; private set; } // when the build was cut
        public string KitId { get; private set; } // the kit stamp's id
        public string Channel { get; private set; }
        public string Release { get; private set; }
        /// <summary>
        /// Stays "Dev build" unless a channel, PR, staging number or build-stamp fault replaces it.
        /// </summary>
        public string Label { get; private set; } = "Dev build"; // the customer-facing identity
        public int? ExpressPr { get; private set; } // PR number of an Express build: unmerged, not an announced build
        public string StampFault { get; private set; } // notice text only, e.g. "missing build-info"

        // Named US zones, matched by zone id or by standard name and offset. Each carries
        // its daylight name where it has one: GetUtcOffset reports what the zone is on the
        // given date.
        private static readonly (string Standard, string Daylight, int StandardHours, string[] Ids)[] KnownZones =
        {
            ("PST", "PDT", -8, new[] { "America/Los_Angeles", "Pacific Standard Time" }),
            ("MST", "MDT", -7, new[] { "America/Denver", "Mountain Standard Time" }),
            ("MST", null, -7, new[] { "America/Phoenix", "US Mountain Standard Time" }),
            ("CST", "CDT", -6, new[] { "America/Chicago", "Central Standard Time" }),
            ("EST", "EDT", -5, new[] { "America/New_York", "Eastern Standard Time" }),
            ("AKST", "AKDT", -9, new[] { "America/Anchorage", "Alaskan Standard Time" }),
            ("HST", null, -10, new[] { "Pacific/Honolulu", "Hawaiian Standard Time" }),
        };

        /// The About line: "<label> · <date> · <commit> · <time>", each unknown part left out.
        /// The date is shown only when the commit time is unknown.
        public string About => AboutIn(TimeZoneInfo.Local);

        public string AboutIn(TimeZoneInfo zone) // launch-stamp time in THIS zone (testable)
        {
            // A tc channel is kept only when ReleaseChannel.LabelOf gives it a label.
            if (Channel == "tc")
            {
                // A tc release shows its announced name alone.
                return Label;
            }
            // The date appears only without a commit time, and the commit is cut to its first
            // eight characters.
            var parts = new[]
            {
                Label,
                CommitAt != null ? null : Date?.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture),
                !string.IsNullOrEmpty(Commit) ? Commit[..Math.Min(8, Commit.Length)] : null,
                CommitAt is { } t ? TimeIn(t, zone) : null,
            };
            // Unknown parts are dropped along with their separators. For example, "Staging version
            // 12", no commit time, a date and commit "a1b2c3d4e5" give "Staging version 12 ·
            // <date> · a1b2c3d4".
            return string.Join(" · ", parts.Where(p => p != null));
        }

        /// The quiet identity line: label (with any stamp fault) · branch · version · id,
        /// plus the commit time when known.
        public string IdentityIn(string branch, string version, string id, TimeZoneInfo zone)
        {
            // For example, "Unknown build (missing build-info)".
            string kit = string.IsNullOrEmpty(StampFault) ? Label : Label + " (" + StampFault + ")";
            return kit + " · " + branch + " · " + version + " · " + id
                + (CommitAt is { } at ? " · " + TimeIn(at, zone) : "");
        }

        /// The 12-hour local time with "am"/"pm" and the zone name, e.g. "Mar 4 3:07 pm PST".
        public static string TimeIn(DateTimeOffset at, TimeZoneInfo zone)
        {
            DateTimeOffset local = TimeZoneInfo.ConvertTime(at, zone);
            // The "h" format gives 12 for both noon and midnight, so the am/pm suffix is what
            // tells them apart.
            return local.ToString("MMM d h:mm", System.Globalization.CultureInfo.InvariantCulture) + " " + (local.Hour < 12 ? "am" : "pm") + " " + ZoneName(at, zone);
        }

        public static string ZoneName(DateTimeOffset at, TimeZoneInfo zone)    // which zone at the given date
        {
            // The offset is taken at the given instant, so the same zone can get a different name
            // depending on the date.
            TimeSpan offset = zone.GetUtcOffset(at);
            // Any zero offset is named "UTC", even for a zone that is normally elsewhere.
            if (offset == TimeSpan.Zero) return "UTC";
            foreach (var (standard, daylight, standardHours, ids) in KnownZones)
            {
                TimeSpan standardOffset = TimeSpan.FromHours(standardHours);
                // A zone matches by its Windows or IANA id. Failing that, it matches when both its
                // standard name and its base offset equal the entry's.
                if (Array.IndexOf(ids, zone.Id) < 0
                    && (zone.StandardName != standard || zone.BaseUtcOffset != standardOffset)) continue; // .NET zone ids, Windows or IANA; known-offset fallback
                if (offset == standardOffset) return standard;
                // Daylight names are used only when the offset is exactly one hour past standard.
                // Zones without daylight time fall through to the numeric form.
                if (daylight != null
                    && offset == standardOffset + TimeSpan.FromHours(1)) return daylight;
            }
            // The numeric fallback works like this: +05:30 gives "UTC+5:30", and -03:00 gives
            // "UTC-3".
            TimeSpan magnitude = offset.Duration();
            return $"UTC{(offset < TimeSpan.Zero ? '-' : '+')}{magnitude.Hours}"
                + (magnitude.Minutes != 0 ? $":{magnitude.Minutes:00}" : "");
        }

        /// Parses a stamp with Newtonsoft, leaving date strings as strings.
        public static JObject ParseRecord(string json)
        {
            // Date strings are kept as strings so that ParseTime, not Newtonsoft, decides which
            // time formats are valid.
            using var reader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None };
            return JObject.Load(reader);
        }

        public static KitLabel Parse(JObject record, string buildId, string buildCommitAt = null,
            string channel = null, string release = null, int? expressPr = null,
            string stampFault = null, bool buildInfoFaulted = false)
        {
            // Without a kit stamp, the commit and time come from the build stamp alone.
            var label = new KitLabel { Commit = buildId, CommitAt = ParseTime(buildCommitAt) };
            string releaseLabel = ReleaseChannel.LabelOf(channel, release);
            if (releaseLabel != null)
            {
                label.Channel = channel;
                // Release is kept only for tc, the one channel whose About shows the announced
                // name alone.
                label.Release = channel == "tc" ? release : null;
                label.Label = releaseLabel;
            }
            // A valid PR replaces any channel label except tc.
            if (expressPr is { } pr && pr >= 1 && pr <= 9999999 && label.Channel != "tc")
            {
                // Express builds name their PR; tc stays the announced channel.
                label.ExpressPr = pr;
                label.Label = $"PR {pr} (unmerged)";
            }
            if (record != null)
            {
                label.KitId = Text(record["id"]);
                // A staging number is always stored when it is in range. It becomes the label only
                // when no channel or PR has named the build.
                if (record["staging"] is JValue { Type: JTokenType.Integer } number
                    && (long)number >= 1 && (long)number <= 999999)
                {
                    label.Staging = (int)(long)number;
                    if (label.Channel == null && label.ExpressPr == null)
                        label.Label = $"Staging version {label.Staging}";
                }
                string date = Text(record["date"]);
                // The date must be exactly yyyy-MM-dd; otherwise it is left unset.
                if (date != null && DateTime.TryParseExact(date, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var parsedDate))
                    label.Date = parsedDate;
                string commit = Text(record["commit"]);
                if (commit != null && commit.Length > 0)
                {
                    // Applied only when non-blank.
                    label.Commit = commit;
                    // A kit commit without a valid commitAt sets CommitAt to null and drops the
                    // build stamp's time, so a time never comes from a different commit than the
                    // one shown.
                    label.CommitAt = TimeOf(record["commitAt"]);
                }
            }
            // A malformed build stamp labels the build as unknown, unless a channel, PR or
            // staging number already names it.
            if (!string.IsNullOrEmpty(stampFault))
            {
                label.StampFault = stampFault; // from the matching stamp-load failure notice, so the sentence cannot name the wrong read
                if (buildInfoFaulted)
                {
                    // A build-stamp fault gives "Unknown build" only when no channel, PR or
                    // staging number names the build.
                    if (label.Channel == null && label.ExpressPr == null && label.Staging == null)
                        label.Label = "Unknown build";
                    // The commit is cleared unless the kit stamp supplied its own, because
                    // otherwise it would still be the build id.
                    if (record == null || !(Text(record["commit"]) is { Length: > 0 }))
                        label.Commit = null; // don't let the local dev default pose as the build's own hash
                }
            }
            return label;
        }

        private static string Text(JToken token) // only a real JSON string is identity
            => token is JValue t && t.Type == JTokenType.String ? (string)t : null;

        /// <summary>
        /// Accepts a Date token or a string in ParseTime's exact format; anything else gives null.
        /// </summary>
        private static DateTimeOffset? TimeOf(JToken token)
            => token is JValue v
                ? v.Type == JTokenType.Date
                ? v.Value is DateTimeOffset offset
                    ? offset
                    : v.Value is DateTime date
                        ? new DateTimeOffset(date)
                        : (DateTimeOffset?)null
                : v.Type == JTokenType.String ? ParseTime((string)v) : null
                : null;

        /// The stamp's commitAt in exact ISO-8601 form with zone; null when absent or
        /// unparseable.
        internal static DateTimeOffset? ParseTime(string text)
            => text != null
                && DateTimeOffset.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ssK",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var t) ? t : null;
    }
}
