/*
 * Holds the client's host connection and world settings, and the data a failed host call carries
 * back. AuthorityConfig is a Unity-serializable settings object: its public fields without
 * [NonSerialized] are saved with it, and the [NonSerialized] ones are filled at run time.
 * WithWorld gives a per-world copy. AuthorityException bundles the status, reply body, problem
 * kind and retry hint of a failed call. It derives catch-up progress from that status and reply on
 * demand, and CatchUpProgress turns that progress into a line to display.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Net
{
    [Serializable]
    public sealed class AuthorityConfig
    {
        public const string DefaultSiteId = "pacific-flight";
        [Tooltip("Client host API root, for example http://127.0.0.1:7780/api. SiteBootstrap.DefaultServer picks a different default for non-editor, non-mobile builds (tf-eykr); -connect/-authority and the server picker still override it.")]
        public string BaseUrl = "http://127.0.0.1:7780/api";
        [Tooltip("Saved-world namespace. Each namespace is a separate world for the same identity.")]
        public string WorldNamespace = "unity/dev";
        public string BuildId = string.Empty;
        public string SiteId = DefaultSiteId;
        [Tooltip("Keep the development identity between runs (PlayerPrefs).")]
        public bool PersistToken = true;
        [Tooltip("Use this development token instead of creating one (for tools that share a world).")]
        public string Token;
        /// <summary>
        /// Unity does not serialize the [NonSerialized] fields, so they are only ever set at run
        /// time and reset to their defaults on load.
        /// </summary>
        [NonSerialized]
        public string PlayerId;
        [NonSerialized]
        public string ReattachOwner;
        [NonSerialized]
        public string DisplayName;
        [NonSerialized]
        public bool ReportHealthNotices = true;

        /// <summary>A copy of this configuration for another world namespace.</summary>
        public AuthorityConfig WithWorld(string worldNamespace)
        {
            // The shallow copy is enough because every field is a string or a bool, so changing
            // the copy's namespace leaves this instance untouched.
            var copy = (AuthorityConfig)MemberwiseClone();
            copy.WorldNamespace = worldNamespace;
            return copy;
        }
    }

    public sealed class AuthorityException : Exception
    {
        public TimeSpan? RetryAfter { get; }
        public bool Fatal { get; }
        public int Status { get; }
        public JObject Reply { get; }
        public SiteProblem Problem { get; }
        /// <summary>
        /// Not stored: each read rebuilds the progress from Status and Reply.
        /// </summary>
        public CatchUpProgress CatchUp => CatchUpProgress.From(Status, Reply);

        /// <summary>
        /// Without extra arguments the status is 0, there is no reply or retry hint, and the
        /// problem is SiteProblem.Other.
        /// </summary>
        public AuthorityException(string message, bool fatal, int status = 0, JObject reply = null, SiteProblem problem = SiteProblem.Other, TimeSpan? retryAfter = null)
            : base(message) { Fatal = fatal; Status = status; Reply = reply; Problem = problem; RetryAfter = retryAfter; }

        /// <summary>
        /// A reply this client cannot take (the world sync's checks): always fatal to the session;
        /// <paramref name="reconnectable"/> says whether connecting again, with other launch
        /// arguments or a fresh full world, can get past it.
        /// </summary>
        public AuthorityException(string message, bool reconnectable, SiteProblem siteProblem)
            : this(message, true, 0, null, siteProblem, null) { Reconnectable = reconnectable; }

        /// <summary>Whether connecting again can get past this failure; set only by the sync store's checks.</summary>
        public bool Reconnectable { get; }

        /// <summary>Why the server refused, in its own words: the reply's code, else its error; null without a reply.</summary>
        public string Reason => (string)Reply?["code"] ?? (string)Reply?["error"];

        /// <summary>The failure on one line: the HTTP status when the server answered, then the message.</summary>
        public string Describe() => Status == 0 ? Message : $"HTTP {Status}: {Message}";
    }

    public sealed class CatchUpProgress
    {
        public const string Code = "catching-up";
        public const string Lead = "Catching up the world";
        public const string OfflineLead = "Catching up your offline play";

        public int Done { get; private set; }
        public int Due { get; private set; }
        public int Percent { get; private set; }
        public long AwaySeconds { get; private set; }
        public string SiteId { get; private set; }
        public string Kind { get; private set; }
        /// <summary>
        /// This is an exact, case-sensitive match, so a null or differently cased Kind counts as
        /// world catch-up.
        /// </summary>
        public bool Offline => Kind == "offline";
        public TimeSpan RetryWait { get; private set; }
        /// <summary>The progress line; the lead tells offline play apart from the world.</summary>
        public string Line => $"{(Offline ? OfflineLead : Lead)} · {Percent} %";

        public static readonly TimeSpan MinWait = TimeSpan.FromMilliseconds(250), MaxWait = TimeSpan.FromSeconds(2);

        /// <summary>
        /// The progress a 503 reply with code catching-up reports (done, due, percent,
        /// awaySeconds, site, kind, retryAfterMs); null for any other answer. Without a percent it
        /// is worked out from done of due; the wait before asking again is the server's hint held
        /// between MinWait and MaxWait, or MinWait without one.
        /// </summary>
        public static CatchUpProgress From(int status, JObject reply)
        {
            if (status != 503 || reply == null || ((string)reply["code"] ?? (string)reply["error"]) != Code) return null;
            int done = Math.Max(0, (int?)reply["done"] ?? 0);
            int due = Math.Max(0, (int?)reply["due"] ?? 0);
            int percent = (int?)reply["percent"] ?? (due > 0 ? (int)(100L * Math.Min(done, due) / due) : 0);
            double? waitMs = (double?)reply["retryAfterMs"];
            var wait = waitMs is double ms ? TimeSpan.FromMilliseconds(ms) : MinWait;
            return new CatchUpProgress
            {
                Done = done,
                Due = due,
                Percent = Math.Max(0, Math.Min(100, percent)),
                AwaySeconds = Math.Max(0L, (long?)reply["awaySeconds"] ?? 0L),
                SiteId = (string)reply["site"] ?? (string)reply["siteId"],
                Kind = (string)reply["kind"],
                RetryWait = wait < MinWait ? MinWait : wait > MaxWait ? MaxWait : wait,
            };
        }
    }
}
