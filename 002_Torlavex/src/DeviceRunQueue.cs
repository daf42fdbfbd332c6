/*
 * Reads a line-based queue of races, each naming the last UTC day it may be asked for, and an
 * append-only state file holding one JSON object per line about what happened to each race. Parse
 * turns the queue text into entries, ReadState turns the state file into records, and Append adds
 * one record. Waiting joins the two by run name to count entries still open, using Starts to tally
 * spent starts. Unreported walks the records in order to find outcomes that no later reported line
 * has answered. Every method that reads or writes takes the folder holding both files as its
 * argument.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlavex
{
    // The picture's half of asking a device for a race. A line of its
    // queue file records the race's name and the day it stops asking;
    // the state file, which only the game appends to, records what came
    // of that day.
    public static class DeviceRunQueue
    {
        /// <summary>
        /// Both names are joined to the folder passed in; the queue file is only ever read here,
        /// while the state file is both read and appended to.
        /// </summary>
        public const string FileName = "device-runs.txt";
        public const string StateFileName = "device-runs.state.txt";
        // How many starts a build gets for a race before it stops being
        // offered. Kept in step with the shell's src/device-run.mjs.
        public const int MostStarts = 3;

        // Agreed with src/device-run.mjs in step.
        public const string RunFlag = "-deviceRun";
        public const string PlaceFlag = "-deviceRunPlace";
        public const string StartFlag = "-deviceRunStart";
        public const string FolderFlag = "-deviceRunFolder";
        /// <summary>
        /// The event names written into a record's event field; Waiting and Unreported compare them
        /// with exact ordinal equality, so a record whose event differs in case or spelling matches
        /// none of them.
        /// </summary>
        public const string Offered = "offered";
        public const string Started = "started";
        public const string Declined = "declined";
        public const string Counted = "counted";
        public const string NotCounted = "not-counted";
        public const string Aborted = "aborted";
        public const string Skipped = "skipped";
        // Ran to the end of a race the world was swapped under.
        public const string GaveUp = "gave-up";
        // The day a line asks for passed before a race of it reported
        // anything.
        public const string Expired = "expired";
        /// <summary>
        /// Consumed by Unreported, where each one cancels the latest earlier open outcome of the
        /// same run.
        /// </summary>
        public const string Reported = "reported";
        // Another start on the picture's behalf failed early: nothing
        // the world kept, nothing counted, and no start spent.
        public const string NoWorld = "no-world";
        // The world was swapped under a start that otherwise reported
        // nothing: the start does not count toward the most it gets.
        public const string Replaced = "replaced";

        /// <summary>
        /// One accepted queue line: Run is its first word, Until is the day from its second word at
        /// UTC midnight, and Words holds every word after those two, at least one.
        /// </summary>
        public sealed class Entry
        {
            public string Run;
            public DateTime Until;
            public string[] Words;
        }

        // A run's name: lower case letters, digits and dashes.
        static readonly Regex RunName = new Regex("^[a-z0-9-]{1,60}$", RegexOptions.Compiled);
        /// <summary>
        /// The second word must start with this prefix, matched case-sensitively, before the rest
        /// of it is parsed as a date.
        /// </summary>
        const string DayMark = "until=";

        public static string Folder { get; private set; }
        public static string Note { get; private set; }

        // The lines that parse, in order, apart from a run that already
        // has an earlier line. Whatever is wrong with a line never
        // empties the list, it only shortens it; the line goes to
        // problems instead.
        public static List<Entry> Parse(string text, List<string> problems = null)
        {
            List<Entry> list = new List<Entry>();
            // Null text parses as empty; splitting on newline alone leaves any carriage return on
            // the line, which the Trim below removes.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with # are skipped without being added to
                // problems.
                if (line.Length == 0 || line[0] == '#')
                    continue;
                // Spaces, tabs and stray carriage returns all separate words, and a run of them
                // counts as one gap.
                string[] words = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                // A line is kept only with three or more words, a run name of 1 to 60 lower-case
                // letters, digits or dashes, and a second word of until= followed by an exact
                // yyyy-MM-dd date. A later line for a run already in the list fails the last test
                // and becomes a problem, so the first line for a run always wins.
                if (words.Length >= 3 && RunName.IsMatch(words[0])
                    && words[1].StartsWith(DayMark, StringComparison.Ordinal)
                    && DateTime.TryParseExact(words[1].Substring(DayMark.Length), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime until)
                    && !list.Any(entry => entry.Run == words[0]))
                {
                    // AssumeUniversal with AdjustToUniversal leaves Until as a UTC value at
                    // midnight of the day named.
                    list.Add(new Entry { Run = words[0], Until = until, Words = words.Skip(2).ToArray() });
                }
                else if (problems != null)
                {
                    // Problem lines are kept trimmed and cut to their first 80 characters.
                    problems.Add(line.Length > 80 ? line.Substring(0, 80) : line);
                }
            }
            return list;
        }

        /// <summary>
        /// One state line as read back; each field is the JSON property of the same lower-case
        /// name, or null when the line lacks it.
        /// </summary>
        public sealed class Record
        {
            public string Run;
            public string Event;
            public DateTime At;
            public string Build;
            public string Reason;
            public string Install;
            /// <summary>The whole line as read, for the fields a report carries beyond these.</summary>
            public JObject Data;
        }

        // The lines the game has written, in order, ignoring what it
        // cannot make sense of. A state file is only ever appended to,
        // so a half-written line at the end is all the damage a pull
        // can do to it.
        public static List<Record> ReadState(string folder)
        {
            List<Record> records = new List<Record>();
            string file = Path.Combine(folder, StateFileName);
            // A missing state file means nothing has happened yet, so the result is an empty list
            // rather than an error.
            if (!File.Exists(file))
                return records;
            foreach (string raw in File.ReadAllLines(file))
            {
                try
                {
                    // Each line must hold a whole JSON object; an empty, truncated or non-object
                    // line throws a JsonException and is dropped without stopping the lines after
                    // it.
                    JObject line = JObject.Parse(raw);
                    records.Add(new Record {
                        Run = (string)line["run"],
                        Event = (string)line["event"],
                        At = (DateTime?)line["at"] ?? DateTime.MinValue,
                        Build = (string)line["build"],
                        Reason = (string)line["reason"],
                        Install = (string)line["install"],
                        Data = line,
                    });
                }
                catch (JsonException)
                {
                }
            }
            return records;
        }

        // Written the way src/device-run.mjs writes its, so the same
        // file could hold lines from either in time.
        public static void Append(string folder, string run, string kind, DateTime utcNow,
            string build = null, string reason = null, string install = null)
        {
            // One compact JSON object per line with the time to the second and a literal Z, so
            // utcNow must already be in UTC.
            JObject line = new JObject {
                ["run"] = run,
                ["event"] = kind,
                ["at"] = utcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            };
            // Optional fields that are null are left out entirely, and ReadState reads them back
            // as null.
            if (build != null)
                line["build"] = build;
            if (reason != null)
                line["reason"] = reason;
            if (install != null)
                line["install"] = install;
            // Appending one string with its trailing newline leaves every earlier line intact; the
            // folder must already exist, and any IO error goes to the caller.
            File.AppendAllText(Path.Combine(folder, StateFileName), line.ToString(Formatting.None) + "\n");
        }

        // How many lines ask for a race the game would take: in date,
        // not already counted, given up or expired, and not out of
        // starts.
        public static int Waiting(string folder, DateTime utcNow)
        {
            try
            {
                string list = Path.Combine(folder, FileName);
                // No queue file means nothing is waiting, and the state file is then not read at
                // all.
                if (!File.Exists(list))
                    return 0;
                List<Record> records = ReadState(folder);
                // Parse gets no problems list, so bad or duplicate lines simply don't count;
                // records belong to an entry only by exact run name.
                return Parse(File.ReadAllText(list)).Count(entry => {
                    List<Record> own = records.Where(record => record.Run == entry.Run).ToList();
                    // utcNow.Date is midnight of today, so an entry stays in date through the
                    // whole UTC day its until names and drops out from the next day.
                    if (utcNow.Date > entry.Until)
                        return false;
                    // Any single counted, gave-up or expired record closes the entry for good,
                    // however many starts remain.
                    if (own.Any(record => record.Event == Counted
                        || record.Event == GaveUp || record.Event == Expired))
                        return false;
                    // Example: two started records and nothing else give 2, under MostStarts of 3,
                    // so the entry still waits; a third start closes it.
                    return Starts(own) < MostStarts;
                });
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                // An unreadable queue or state file counts as nothing waiting rather than
                // throwing; JSON errors never reach here because ReadState drops those lines.
                return 0;
            }
        }

        // How many starts a race's own records have spent. A start that
        // failed early does not count, and at most one replacement is
        // handed back.
        static int Starts(List<Record> own)
        {
            // Example: four started, one no-world and two replaced records give 4 - 1 - 1 = 2
            // spent starts. Offered, declined and the other events change nothing here.
            return own.Count(record => record.Event == Started)
                 - own.Count(record => record.Event == NoWorld)
                 - Math.Min(own.Count(record => record.Event == Replaced), 1);
        }

        // The ended races not reported yet, in order. A reported line
        // takes away the latest earlier outcome of its run, so nothing
        // is handled twice.
        public static List<Record> Unreported(string folder)
        {
            List<Record> outcomes = new List<Record>();
            foreach (Record record in ReadState(folder))
            {
                // Only these six events are outcomes; started, offered, declined, counted, skipped
                // and any unknown event are passed over.
                switch (record.Event)
                {
                    case NotCounted:
                    case Aborted:
                    case GaveUp:
                    case Expired:
                    case NoWorld:
                    case Replaced:
                        outcomes.Add(record);
                        break;
                    case Reported:
                        // A reported line pairs with the most recent open outcome of its run: for
                        // not-counted, aborted, reported on one run, aborted is removed and
                        // not-counted stays. A reported line with nothing open is ignored.
                        int answered = outcomes.FindLastIndex(end => end.Run == record.Run);
                        if (answered >= 0)
                            outcomes.RemoveAt(answered);
                        break;
                }
            }
            // The outcomes left keep the order in which they were written.
            return outcomes;
        }
    }
}
