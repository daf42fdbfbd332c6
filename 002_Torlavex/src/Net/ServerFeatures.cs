/*
 * Holds the server's feature switches for the rest of the app and falls back to the build's own
 * values when there is no answer. TakeReply and both Take overloads end in TakeCore. TakeCore
 * builds a full table from Switches, keeps the tutorial switch that an earlier answer from the
 * same server set, replaces the fault list and its notice, and only then decides whether anything
 * changed. On, Tutorial, ShownOff and OffLine read that shared static state, and Forget empties
 * it. AttachFaults can hang faults on a features object beforehand, and the two-argument Take
 * picks them up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Net
{
    // The synchronised feature switches (SITION-CATALOGUE.md, "Features, and switching one off") as the
    // app holds them. They ride inside GET /auth-config, the same answer the app already had to make
    // before anyone signed in, so a switch is known from the first moment and needs no sign-in and no
    // request of its own.
    public static class ServerFeatures
    {
        /// <summary>
        /// These ids match the entries in Switches; On, AppDefault and the answer table all key on
        /// the same strings.
        /// </summary>
        public const string FallenTrees = "fallenTrees";
        public const string NurseLogs = "nurseLogs";
        public const string KiaweFalls = "kiaweFalls";
        public const string RootPlates = "rootPlates";
        public const string CelLook = "celLook";
        public const string PhotorealLook = "photorealLook";
        public const string VegetationHealth = "vegetationHealth";
        public const string TutorialId = "tutorial";
        public const string Progression = "progression";

        // One switch: the id the server's config/features.ts lists, and whether the app, built without
        // it, leaves the thing on. `Suspended` marks a feature whose code and art are kept in the build
        // but whose switch stays off - nurse logs, while their old art is not right (SITION-CATALOGUE.md,
        // "Nurse logs") - so a server answering on again sees what will happen, and why (OffLine).
        public readonly struct Switch
        {
            public readonly string Id;
            public readonly bool App;
            public readonly bool Suspended;
            /// <summary>
            /// suspended defaults to false, so only an entry that sets it is kept out of ShownOff.
            /// </summary>
            public Switch(string id, bool app, bool suspended = false) { Id = id; App = app; Suspended = suspended; }
        }

        // A settings file the server could not read, and why.
        public readonly struct Fault
        {
            public readonly string File;
            public readonly string Reason;
            public Fault(string file, string reason) { File = file; Reason = reason; }
        }

        // The switches, in the order the catalogue has them. An id the app does not know is not obeyed -
        // an unknown name in the server's answer means a server further forward than this build
        // (SITION-CATALOGUE.md, "Features, and switching one off").
        public static readonly Switch[] Switches =
        {
            new("fallenTrees",      app: true),
            new("nurseLogs",        app: false, suspended: true),
            new("kiaweFalls",       app: true),
            new("rootPlates",       app: true),
            new("celLook",          app: true),
            new("photorealLook",    app: true),
            new("vegetationHealth", app: true),
            new("tutorial",         app: true),
            new("progression",      app: true),
        };

        /// <summary>
        /// Empty until an answer is taken. After one it holds exactly one entry per id in Switches,
        /// since TakeCore writes every switch.
        /// </summary>
        private static readonly Dictionary<string, bool> answer = new();
        private static readonly HashSet<string> fromServer = new(); // the switches the answer names
        /// <summary>
        /// Keys are held weakly, so faults attached to an object that never reaches Take go away
        /// with that object. Take removes the entry once it has used it.
        /// </summary>
        private static readonly ConditionalWeakTable<JObject, Fault[]> attachedFaults = new();
        private static readonly List<Fault> activeFaults = new();
        /// <summary>
        /// The key under which the fault notice is reported and cleared, so a later answer replaces
        /// or removes the same notice.
        /// </summary>
        public const string FaultNoticeThing = "feature-switches";
        /// <summary>
        /// At most four faults are kept, with file names cut to 64 characters and reasons to 160,
        /// so the notice stays one short line.
        /// </summary>
        private const int MaxFaults = 4;
        private const int FaultFileLimit = 64;
        private const int FaultReasonLimit = 160;

        // The server the held switches belong to, and whether it has been asked (Answered). Null until
        // an answer has been taken.
        public static string Server { get; private set; }
        /// <summary>
        /// Reads Server, so it stays true after an answer whose switches all matched the build and
        /// turns false only in Forget.
        /// </summary>
        public static bool Answered => Server != null;

        // The faults of the last applied answer.
        public static IReadOnlyList<Fault> ActiveFaults => activeFaults.ToArray();

        // Whether the tutorial is on for this player.
        public static bool Tutorial => On(TutorialId);

        // Fired when Take changes any answer, so a scene built before the answer landed (Boot's first
        // frame, a world already up) can follow it (Terrain.cs, DistantWorldGameController.cs). Not fired
        // when an answer had already applied: taking one is idempotent.
        public static event Action Changed;

        // Whether the server lets `id` through, or - unasked, or an id the answer does not name - whether
        // the app's build does, which is to leave the thing on (SITION-CATALOGUE.md, the no-server table).
        public static bool On(string id)
            => answer.TryGetValue(id, out var on) ? on : AppDefault(id);

        /// <summary>
        /// Unknown ids count as on: AppDefault("nurseLogs") is false, and an id outside Switches is
        /// true.
        /// </summary>
        public static bool AppDefault(string id)
        {
            foreach (var entry in Switches)
                if (entry.Id == id) return entry.App;
            return true;
        }

        // The ones the test world can only show with a switch: off now, and not suspended.
        public static IEnumerable<Switch> ShownOff()
            => Switches.Where(entry => !On(entry.Id) && !entry.Suspended);

        // Feature rules that could not be read are server faults, not silent defaults.
        public static Fault[] ParseFaults(JArray faults)
        {
            // Null and empty share the empty array, as does a list whose every entry was dropped.
            if (faults is null || faults.Count == 0) return Array.Empty<Fault>();
            var parsed = new List<Fault>(Math.Min(faults.Count, MaxFaults));
            foreach (var token in faults)
            {
                // Counts kept faults only, so a non-object or blank entry does not use up one of
                // the four places.
                if (parsed.Count >= MaxFaults) break;
                if (token is not JObject fault) continue;
                // A file or reason that is not a JSON string is treated as absent, then trimmed
                // and cut to one line by NormalizeSingleLine.
                var file = NormalizeSingleLine(fault["file"]?.Type == JTokenType.String ? (string)fault["file"] : null, FaultFileLimit);
                var reason = NormalizeSingleLine(fault["reason"]?.Type == JTokenType.String ? (string)fault["reason"] : null, FaultReasonLimit);
                // When both are blank there is nothing to show, so the entry is dropped.
                if (file.Length == 0 && reason.Length == 0) continue;
                // A fault that has a reason elsewhere must not become visually empty.
                if (file.Length == 0) file = "features";
                if (reason.Length == 0) reason = "cannot be read or is invalid";
                parsed.Add(new Fault(file, reason));
            }
            return parsed.Count == 0 ? Array.Empty<Fault>() : parsed.ToArray();
        }

        // The one-line notice for the faults, empty when there are none.
        public static string FormatFaultNotice(IReadOnlyList<Fault> faults)
        {
            // With one fault ("features.json", "bad JSON") this gives "Feature settings file is
            // broken: features.json: bad JSON; using defaults".
            if (faults is null || faults.Count == 0) return "";
            var names = new string[faults.Count];
            for (var i = 0; i < faults.Count; i++) names[i] = faults[i].File + ": " + faults[i].Reason;
            return "Feature settings file is broken: " + string.Join("; ", names) + "; using defaults";
        }

        // Attaches the parsed faults to a features object, for Take(server, features) to apply with it.
        internal static void AttachFaults(JObject features, JArray faults)
        {
            // A null object cannot be a table key, so nothing is attached.
            if (features is null) return;
            // ConditionalWeakTable.Add throws on a key already present; removing first lets a
            // second call replace the faults.
            attachedFaults.Remove(features);
            attachedFaults.Add(features, ParseFaults(faults));
        }

        /// <summary>
        /// A null reply gives null features and null faults: every switch is as built and the fault
        /// list is cleared.
        /// </summary>
        public static void TakeReply(string server, JObject reply)
            => Take(server, reply?["features"] as JObject, reply?["faults"] as JArray);

        /// <summary>
        /// A reply that carries the features record besides its own answer (a report route's):
        /// taken for the server whose features are in use, and only when it names features, so a
        /// reply without them changes nothing.
        /// </summary>
        public static void Apply(JObject reply)
        {
            if (reply?["features"] is JObject && Server != null) TakeReply(Server, reply);
        }

        /// <summary>
        /// Without attached faults, applyFaults is false, and the active faults and their notice
        /// stay exactly as they were.
        /// </summary>
        public static void Take(string server, JObject features)
        {
            Fault[] faults = null;
            var hasFaults = features is not null && attachedFaults.TryGetValue(features, out faults);
            if (hasFaults) attachedFaults.Remove(features);
            TakeCore(server, features, faults, hasFaults);
        }

        /// <summary>
        /// Always applies faults, so a null or empty array clears any earlier notice.
        /// </summary>
        public static void Take(string server, JObject features, JArray faults)
            => TakeCore(server, features, ParseFaults(faults), true);

        /// <summary>
        /// Builds the whole next table first and swaps it in at once, so On never sees half an
        /// answer.
        /// </summary>
        private static void TakeCore(string server, JObject features, Fault[] faults, bool applyFaults)
        {
            // Each switch the app has and the answer names a boolean; one it does not name, or names
            // with anything but a boolean, is left at the app's value.
            var next = new Dictionary<string, bool>();
            var announced = new HashSet<string>();
            foreach (var entry in Switches)
            {
                // Only a real JSON boolean counts. "true" as a string, or 1, leaves the switch at
                // entry.App and out of announced.
                var value = features?[entry.Id] is JValue v && v.Type == JTokenType.Boolean;
                next[entry.Id] = value ? (bool)features[entry.Id] : entry.App;
                if (value) announced.Add(entry.Id);
            }
            // A later answer from the same server keeps the tutorial switch the first answer set.
            if (Server == server && answer.TryGetValue(TutorialId, out var held))
            {
                // If the first answer turned the tutorial off and a later one from the same server
                // says on, it stays off. Whether it counts as server-set also follows the held
                // answer.
                next[TutorialId] = held;
                if (fromServer.Contains(TutorialId)) announced.Add(TutorialId);
                else announced.Remove(TutorialId);
            }
            // fromServer is replaced here, before the sameness test, so OffLine's labels follow
            // the latest answer even when nothing else changes.
            fromServer.Clear();
            foreach (var id in announced) fromServer.Add(id);

            // Faults are applied before the early return below, so an answer with the same
            // switches can still clear or replace the notice.
            if (applyFaults) ApplyFaults(server, faults);

            // On the first answer the table is empty, so TryGetValue fails and the answer is
            // always taken. Later, a repeat with every value equal returns without a log line or
            // Changed.
            if (Server == server && Switches.All(entry => answer.TryGetValue(entry.Id, out var previous) && previous == next[entry.Id]))
                return;                   // the same answer again (Connect asks more than once), nothing new

            Server = server;
            answer.Clear();
            foreach (var pair in next) answer[pair.Key] = pair.Value;
            // What the server's answer changed from this build, named, or that nothing did.
            var overrides = Switches.Where(entry => next[entry.Id] != entry.App)
                .Select(entry => entry.Id + " " + (next[entry.Id] ? "on" : "off")).ToList();
            // With nurseLogs true and celLook false, the log ends "switches not as built:
            // nurseLogs on, celLook off.".
            Debug.Log($"Features: the server at {server} turns the tutorial {(Tutorial ? "on" : "off")} " +
                      "for this player; " + (overrides.Count == 0
                          ? "every switch as built."
                          : "switches not as built: " + string.Join(", ", overrides) + "."));
            // Fired only after Server and the table have both been replaced, so handlers read the
            // new values.
            Changed?.Invoke();
        }

        private static void ApplyFaults(string server, Fault[] faults)
        {
            // Wholesale replacement, including an applied empty set: a fixed server must clear a stale
            // fault even when the same window keeps the same server URL (SITION-CATALOGUE.md).
            activeFaults.Clear();
            if (faults is not null && faults.Length > 0)
            {
                activeFaults.AddRange(faults);
                var diagnostics = FormatFaultNotice(faults);
                // A blank server gives no authority text rather than "server=" on its own.
                var authority = string.IsNullOrWhiteSpace(server) ? null : "server=" + server.Trim();
                FailureNotice.Report(FaultNoticeThing, diagnostics, authority);
                return;
            }
            FailureNotice.Clear(FaultNoticeThing);
        }

        /// <summary>
        /// Trims the value, turns each run of whitespace (line breaks and tabs included) into one
        /// space, drops other control characters and stops at limit: "  bad\r\n\tvalue " becomes
        /// "bad value".
        /// </summary>
        private static string NormalizeSingleLine(string value, int limit)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var builder = new StringBuilder(Math.Min(value.Length, limit));
            var lastWasSpace = false;
            var trimmed = value.Trim();
            for (var i = 0; i < trimmed.Length; i++)
            {
                var ch = trimmed[i];
                if (builder.Length >= limit) break;
                if (ch == '\r' || ch == '\n' || ch == '\t' || char.IsWhiteSpace(ch))
                {
                    if (!lastWasSpace && builder.Length > 0)
                    {
                        builder.Append(' ');
                        lastWasSpace = true;
                    }
                    continue;
                }
                if (char.IsControl(ch)) continue;
                builder.Append(ch);
                lastWasSpace = false;
            }
            // A cut at limit can end on a space, which TrimEnd removes, so the result can be one
            // character short of limit.
            return builder.ToString().TrimEnd();
        }

        // The held answer leaves with the server it belongs to - switching servers, signing out, the
        // authority withdrawing. After this the app is as built, as it is before anyone has been asked.
        public static void Forget()
        {
            // Faults and their notice are cleared every time, even when no answer was held.
            fromServer.Clear();
            activeFaults.Clear();
            // It deliberately does not fire ServerFeatures.Changed for the notice alone: a signed-off
            // session is not a replacement server answer.
            FailureNotice.Clear(FaultNoticeThing);
            // With nothing held there is nothing to announce, so a second Forget fires no Changed.
            if (Server == null && answer.Count == 0) return;
            Server = null;
            answer.Clear();
            Changed?.Invoke();
        }

        // The switches shown off, grouped by whether the server's answer or the build set them, so one
        // line names each group once.
        public static string OffLine()
        {
            // Groups come in the order their first member appears in Switches, and suspended
            // switches such as nurseLogs never appear. With celLook and vegetationHealth answered
            // false this gives "Off: celLook, vegetationHealth (server)".
            var groups = ShownOff()
                .GroupBy(entry => fromServer.Contains(entry.Id) ? "server" : "default")
                .Select(group => string.Join(", ", group.Select(entry => entry.Id)) + " (" + group.Key + ")")
                .ToList();
            return groups.Count == 0 ? "No switch off" : "Off: " + string.Join("; ", groups);
        }
    }
}
