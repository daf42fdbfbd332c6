/*
 * Keeps a short, keyed list of failure notices for on-screen bars, shared across threads under one
 * lock. Add merges by key without regard to case. It replaces text in place, or appends and drops
 * the oldest past eight, and writes an error log line only the first time a key is ever seen. Each
 * visible change bumps Version, so a surface can redraw only when it moves, and Format picks the
 * entries a surface may show.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Torlavex
{
    /// <summary>One voice for anything that limps, so the app never names the
    /// same failure two ways. Each caller keeps its own policy; this only keeps
    /// the notice text and logs each failure once. Play surfaces show
    /// player-affecting facts only; inspection and -selfTest runs show every
    /// entry. At most eight entries keep the bar short.</summary>
    public static class FailureNotice
    {
        public const int MaxEntries = 8;
        public const int MaxShown = 3;

        static readonly object gate = new object();
        static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Keys ever logged. Clear does not remove them, so a failure that clears and later returns
        /// is not logged a second time.
        /// </summary>
        static readonly HashSet<string> logged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Bumped on every change to the entries or to the inspection override.
        /// </summary>
        static int version;
        static bool? inspectionRunOverride;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetOnLoad()
        {
            ResetOnSubsystemRegistration(Application.isEditor);
        }

        internal static void ResetOnSubsystemRegistration(bool isEditor)
        {
            // In the editor, static state can survive from the previous play session.
            if (isEditor) ResetForTest();
        }

        public static int Version => Volatile.Read(ref version);
        public static bool Any { get { lock (gate) return entries.Count > 0; } }
        public static int Count { get { lock (gate) return entries.Count; } }

        public static bool InspectionRun
        {
            get
            {
                // A test override wins; otherwise any of these launch flags marks an inspection
                // run.
                return inspectionRunOverride ?? (LaunchArguments.Has("-captureOut") ||
                                               LaunchArguments.Has("-selfTest") ||
                                               LaunchArguments.Has("-captureTreeViews") ||
                                               LaunchArguments.Has("-viewerCapture"));
            }
        }

        /// <summary>Facts of unknown or peripheral importance; play surfaces show them
        /// only during inspection runs.</summary>
        public static void Report(string thing, string detail, string logDetail = null)
            => Add(thing, detail, logDetail, false);

        /// <summary>Facts that change what the player sees or can do; every surface shows them.</summary>
        public static void ReportPlayerAffecting(string thing, string detail, string logDetail = null)
            => Add(thing, detail, logDetail, true);

        static void Add(string thing, string detail, string logDetail, bool playerAffecting)
        {
            var key = Normalize(thing);
            var text = Normalize(detail);
            // A blank key together with blank text is ignored. If only one is given, it serves as
            // both, so Report("", "Disk full") stores "Disk full" under the key "Disk full".
            if (key.Length == 0 && text.Length == 0) return;
            if (key.Length == 0) key = text;
            if (text.Length == 0) text = key;
            bool first;
            lock (gate)
            {
                first = logged.Add(key);
                var old = IndexOfLocked(key);
                // An existing key keeps its place. It is replaced, and Version bumped, only when
                // the text or importance changed, so repeated identical reports cost nothing.
                if (old >= 0)
                {
                    var previous = entries[old];
                    if (!string.Equals(previous.Text, text, StringComparison.Ordinal) ||
                        previous.PlayerAffecting != playerAffecting)
                    {
                        entries[old] = new Entry(key, text, playerAffecting);
                        IncrementVersionLocked();
                    }
                }
                else
                {
                    // At eight entries, the oldest is dropped to make room.
                    if (entries.Count >= MaxEntries) entries.RemoveAt(0);
                    entries.Add(new Entry(key, text, playerAffecting));
                    IncrementVersionLocked();
                }
            }
            // Logged outside the lock, once per key for the session; any log detail is added in
            // parentheses.
            if (first) Debug.LogError(string.IsNullOrEmpty(logDetail)
                ? "FailureNotice [" + key + "]: " + text
                : "FailureNotice [" + key + "]: " + text + " (" + logDetail.Trim() + ")");
        }

        /// <summary>
        /// Removes the notice but leaves its key in the logged set.
        /// </summary>
        public static void Clear(string thing)
        {
            var key = Normalize(thing);
            if (key.Length == 0) return;
            lock (gate)
            {
                var old = IndexOfLocked(key);
                if (old < 0) return;
                entries.RemoveAt(old);
                IncrementVersionLocked();
            }
        }

        public static bool WasLogged(string thing)
        {
            var key = Normalize(thing);
            if (key.Length == 0) return false;
            lock (gate) return logged.Contains(key);
        }

        public static List<Entry> Snapshot() { lock (gate) return new List<Entry>(entries); }

        public static bool ShowsPeripheral(Surface surface)
            => surface == Surface.Inspection || InspectionRun;

        /// <summary>
        /// Play shows only player-affecting entries unless this is an inspection run; Inspection
        /// shows all of them. Example: five visible entries with maxLines 3 give three lines and
        /// then "+2 more"; no visible entries give an empty string.
        /// </summary>
        public static string Format(Surface surface, int maxLines = MaxShown)
        {
            var all = ShowsPeripheral(surface);
            lock (gate)
            {
                var lines = new List<string>(entries.Count);
                foreach (var entry in entries)
                {
                    if (all || entry.PlayerAffecting) lines.Add(entry.Text);
                }
                if (lines.Count == 0) return "";
                // A limit below 1 is raised to 1.
                if (maxLines < 1) maxLines = 1;
                var shown = Math.Min(lines.Count, maxLines);
                if (lines.Count == 1) return lines[0];
                var text = new StringBuilder();
                for (var i = 0; i < shown; i++)
                {
                    if (i > 0) text.Append('\n');
                    text.Append(lines[i]);
                }
                var hidden = lines.Count - shown;
                if (hidden > 0) text.Append('\n').Append('+').Append(hidden).Append(" more");
                return text.ToString();
            }
        }

        public static void ResetForTest()
        {
            lock (gate) { entries.Clear(); logged.Clear(); inspectionRunOverride = null; IncrementVersionLocked(); }
        }

        public static void SetInspectionRunForTest(bool? value)
        {
            inspectionRunOverride = value;
            IncrementVersionLocked();
        }

        static string Normalize(string value) => string.IsNullOrWhiteSpace(value) ? "" : value.Trim();

        /// <summary>
        /// The caller must hold gate; keys are compared without regard to case.
        /// </summary>
        static int IndexOfLocked(string key)
        {
            for (var i = 0; i < entries.Count; i++)
                if (string.Equals(entries[i].Thing, key, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        static void IncrementVersionLocked()
        {
            Interlocked.Increment(ref version);
        }

        /// <summary>
        /// Thing holds the key as last stored, in the casing of the call that stored it.
        /// </summary>
        public readonly struct Entry
        {
            public readonly string Thing;
            public readonly string Text;
            /// <summary>True when this fact changes what the local player sees or can do.</summary>
            public readonly bool PlayerAffecting;

            public Entry(string thing, string text, bool playerAffecting = false)
            {
                Thing = thing;
                Text = text;
                PlayerAffecting = playerAffecting;
            }
        }

        public enum Surface { Play, Inspection }
    }
}
