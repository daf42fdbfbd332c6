/*
 * Keeps a per-branch, two-channel record of shown messages: Add, AddRepeated and Update change the
 * in-memory lists, raise events for the interface and mark a save due through SaveSoon, which
 * calls Tick. Tick, which the owner has to keep calling, starts a background save once two seconds
 * have passed since the last one, and it adds any failure message a save thread left behind. Flush
 * and ClearGameplay write on the calling thread instead. Both kinds of save go through writeGate
 * and sequence numbers, so a snapshot is not written over a newer one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Torlavex.Play;

// The record of interface messages that have been shown: each one, in order, with the
// wall-clock time, and which of two channels it belongs to - the game's own narration
// ("game") and debugging or connection detail ("debug"). An entry without a known channel
// is placed by what its text says. Each channel keeps a bounded history in insertion order,
// and the whole record is saved to one file per branch.
public sealed class MessageLog
{
    public sealed class Entry
    {
        public string message;
        public long time;          // Unix epoch milliseconds
        public string channel;     // "game" | "debug"
        public string sourceId;    // stable ID; a message whose ID was already delivered is not added again
    }

    /// <summary>
    /// Measured on Clock, not the wall clock; lastSave starts at negative infinity, so the first
    /// save that falls due starts at once.
    /// </summary>
    public const double SaveIntervalSeconds = 2;
    // History one channel keeps. When it grows past this plus one trim batch, the oldest
    // entries are discarded so the channel holds this many again.
    public const int MaxEntries = 1000;
    /// <summary>
    /// With 1100 as the threshold, a channel at 1101 entries loses its 101 oldest, and the next
    /// trim comes only about a hundred additions later.
    /// </summary>
    public const int TrimBatch = 100;
    private readonly string path;
    /// <summary>
    /// Every entry of both channels in insertion order; game and debug hold the same Entry objects,
    /// so a trim or clear removes from both sides.
    /// </summary>
    private readonly List<Entry> entries = new();
    private readonly List<Entry> game = new();
    private readonly List<Entry> debug = new();
    /// <summary>
    /// Trim and ClearGameplay leave these IDs in place, so a message trimmed away or cleared still
    /// counts as delivered; only StartOver empties the set.
    /// </summary>
    private readonly HashSet<string> deliveredSources = new();
    private int olderGame;
    private int olderDebug;
    // How many writes have failed back to back. A single failure is noted and the history
    // still in memory is saved again about two seconds later. After three in a row nothing
    // is written at all, and the interface says so.
    private int failedWrites;
    private bool saveDue;
    private double lastSave = double.NegativeInfinity;
    private volatile string stoppedReason;   // set by a save thread, noted by the next tick
    private readonly object writeGate = new();
    private long saveSequence, writtenSequence;
    public const int MaxFailedWrites = 3;
    /// <summary>
    /// Nothing sets it back to true: StartOver clears it when a bad file cannot be moved, and
    /// WriteFailed clears it after the third failure in a row.
    /// </summary>
    public bool Writable { get; private set; } = true;

    public MessageLog(string branch)
    {
        // Characters other than letters, digits, dot, underscore and hyphen become underscores, so
        // branch "feature/a b" gives messages-v1-feature_a_b.json.
        path = Path.Combine(DevicePrefs.DataFolder, "messages-v1-" + Regex.Replace(branch, "[^A-Za-z0-9._-]", "_") + ".json");
        try
        {
            if (!File.Exists(path)) return;
            var root = JObject.Parse(File.ReadAllText(path));
            if ((int?)root["version"] != 1 || root["entries"] is not JArray stored)
                throw new InvalidDataException("Unknown history format");
            entries.AddRange(stored.ToObject<List<Entry>>());
            foreach (var id in root["deliveredSources"]?.ToObject<List<string>>() ?? new List<string>())
                deliveredSources.Add(id);
            // The IDs of the entries still present are added as well, so a file without
            // "deliveredSources" still blocks repeats.
            foreach (var entry in entries.Where(e => e.sourceId != null))
                deliveredSources.Add(entry.sourceId);
            foreach (var entry in entries) ListFor(entry).Add(entry);
            olderGame = (int?)root["older"]?["game"] ?? 0;
            olderDebug = (int?)root["older"]?["debug"] ?? 0;
            // A channel stored with more than 1100 entries is cut back to 1000 at load, and the
            // shortened history is written on the first Tick or Flush.
            if (Trim(game, MaxEntries + TrimBatch) + Trim(debug, MaxEntries + TrimBatch) > 0) saveDue = true;
        }
        catch (Exception error) { StartOver(error.Message); }
    }

    // An unreadable history is moved aside and a new one begins; if it cannot even be moved,
    // the history is not written at all.
    private void StartOver(string reason)
    {
        entries.Clear();
        game.Clear();
        debug.Clear();
        deliveredSources.Clear();
        olderGame = olderDebug = 0;
        string aside = $"{path}.bad-{DateTime.Now:yyyyMMdd-HHmmss}";
        try
        {
            File.Move(path, aside);
            Debug.LogWarning($"Message history: {path} could not be read ({reason}); it is kept as {aside}, and a new history starts.");
            // This Add marks a save due and, with lastSave still at negative infinity, starts
            // writing the new history at once.
            Add($"The message history could not be read ({reason}). It is kept as {Path.GetFileName(aside)}, and a new history started.", "debug");
        }
        catch (Exception error)
        {
            Writable = false;
            Debug.LogWarning($"Message history is unavailable: {path} could not be read ({reason}) or moved aside ({error.Message}).");
            Add($"Message history is off: its file could not be read ({reason}) or moved aside ({error.Message}).", "debug");
        }
    }

    // The channel an entry belongs to; one without a known channel is judged by its text.
    public static string Channel(Entry entry) =>
        entry.channel is "debug" or "game" ? entry.channel
            : DebugPattern.IsMatch(entry.message) ? "debug" : "game";

    /// <summary>
    /// An entry with no known channel is filed by its text, so a null channel with "Server
    /// reconnecting" goes to debug.
    /// </summary>
    private List<Entry> ListFor(Entry entry) => Channel(entry) == "debug" ? debug : game;

    // The older entries behind what a channel still holds.
    public int Older(string channel) => channel == "debug" ? olderDebug : channel == "game" ? olderGame : 0;

    public event Action<Entry> Added;
    public event Action<Entry> Updated;
    public event Action Cleared;
    // How many saves were started, and how many times entries were discarded or cleared.
    public int Writes { get; private set; }
    public int Resets { get; private set; }

    private static readonly Regex DebugPattern = new(
        "pending|provisional|server confirm|server corrected|server reconnect|not saved:|saved on local server|failed to fetch",
        RegexOptions.IgnoreCase
    );

    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public IReadOnlyList<Entry> ForChannel(string channel) => channel switch
    {
        "game" => game, "debug" => debug, _ => Array.Empty<Entry>(),
    };

    public bool Delivered(string sourceId) => deliveredSources.Contains(sourceId);

    public Entry Add(string message, string channel, string sourceId = null, long? time = null)
    {
        if (string.IsNullOrEmpty(message)) return null;
        // HashSet.Add both checks and records the ID, so a repeated sourceId returns null with
        // nothing changed, while an entry with a null sourceId is never deduplicated.
        if (sourceId != null && !deliveredSources.Add(sourceId)) return null;
        var entry = new Entry
        {
            message = message,
            time = time ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            channel = channel,
            sourceId = sourceId,
        };
        entries.Add(entry);
        ListFor(entry).Add(entry);
        Trim(ListFor(entry), MaxEntries + TrimBatch);
        SaveSoon();
        Added?.Invoke(entry);
        return entry;
    }

    public void Update(Entry entry, string message)
    {
        // An empty or unchanged text causes no save and no Updated event; the entry stays in the
        // channel list it was filed in.
        if (entry == null || string.IsNullOrEmpty(message) || entry.message == message) return;
        entry.message = message;
        SaveSoon();
        Updated?.Invoke(entry);
    }

    // Adds the same message count times with one time stamp, and announces only the last.
    public void AddRepeated(string message, string channel, int count)
    {
        if (string.IsNullOrEmpty(message) || count <= 0) return;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Entry last = null;
        for (int i = 0; i < count; i++)
        {
            // Copies carry no sourceId and count toward the cap one by one: with count 1500, the
            // single trim after the loop leaves only the newest 1000 copies in that channel.
            entries.Add(last = new Entry { message = message, time = now, channel = channel });
            ListFor(last).Add(last);
        }
        Trim(ListFor(last), MaxEntries + TrimBatch);
        SaveSoon();
        Added?.Invoke(last);
    }

    // Drops the narration and leaves the debugging lines in place.
    // It returns whether the cleared record could be saved.
    public bool ClearGameplay()
    {
        // Entries are matched by membership in the game list they were filed in;
        // deliveredSources is kept, so cleared messages with IDs are not added again.
        var cleared = new HashSet<Entry>(game);
        entries.RemoveAll(cleared.Contains);
        game.Clear();
        olderGame = 0;
        Resets++;
        bool saved = Save();
        Cleared?.Invoke();
        return saved;
    }

    private int Trim(List<Entry> list, int above)
    {
        // The cut always goes down to MaxEntries, not to the threshold: 1105 entries with above at
        // 1100 give an overflow of 105.
        if (list.Count <= above) return 0;
        int overflow = list.Count - MaxEntries;
        var removed = new HashSet<Entry>(list.GetRange(0, overflow));
        list.RemoveRange(0, overflow);
        entries.RemoveAll(removed.Contains);
        if (list == debug) olderDebug += overflow; else olderGame += overflow;
        Resets++;
        return overflow;
    }

    private void SaveSoon()
    {
        saveDue = true;
        Tick();
    }

    public void Tick()
    {
        if (stoppedReason is { } reason)
        {
            // Cleared before Add, because Add reaches Tick again through SaveSoon and would
            // otherwise add the same reason over and over.
            stoppedReason = null;
            Add(reason, "debug");
        }
        if (saveDue && Clock.Elapsed.TotalSeconds - lastSave >= SaveIntervalSeconds) SaveInBackground();
    }

    public void Flush() { if (saveDue) Save(); }

    private void SaveInBackground()
    {
        saveDue = false;
        lastSave = Clock.Elapsed.TotalSeconds;
        if (!Writable) return;
        Writes++;
        long sequence = ++saveSequence;
        // The lists are copied here on the calling thread so that later Adds and Trims do not
        // disturb the save thread; the Entry objects inside are still shared.
        var entrySnapshot = entries.ToArray();
        var older = new { game = olderGame, debug = olderDebug };
        var sourceSnapshot = deliveredSources.ToArray();
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                string text = JsonConvert.SerializeObject(new { version=1, entries = entrySnapshot, deliveredSources = sourceSnapshot, older });
                lock (writeGate)
                {
                    // A snapshot that a newer save beat to the file is dropped: if saves 4 and 5
                    // run and 5 writes first, 4 returns here.
                    if (sequence < writtenSequence) return;
                    WriteFile(text);
                    writtenSequence = sequence;
                    failedWrites = 0;
                }
            }
            catch (Exception error) { WriteFailed(error, false); }
        });
    }

    // Writes the whole history now, on the calling thread, and returns whether it was written.
    private bool Save()
    {
        saveDue = false;
        lastSave = Clock.Elapsed.TotalSeconds;
        if (!Writable) return false;
        Writes++;
        try
        {
            string text = JsonConvert.SerializeObject(new { version=1, entries, deliveredSources, older = new { game = olderGame, debug = olderDebug } });
            lock (writeGate)
            {
                WriteFile(text);
                writtenSequence = ++saveSequence;
                failedWrites = 0;
            }
            return true;
        }
        catch (Exception error) { WriteFailed(error, true); return false; }
    }

    // Put the complete current history in its place without damaging the only usable copy
    // while it is being overwritten.
    private void WriteFile(string text)
    {
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        // The old file stays whole until the finished temporary file replaces it; on the very
        // first save there is no old file, so the temporary one is moved into place.
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }

    // A failed write is first noted and tried again about two seconds later; only three of them
    // in a row stops the writing, and that, too, is written down.
    private void WriteFailed(Exception error, bool mainThread)
    {
        Debug.LogWarning($"Message history could not be saved: {error.Message}");
        // The first two failures in a row only mark a save due again; Tick retries once the
        // interval has passed since the failed attempt began.
        lock (writeGate)
        {
            if(++failedWrites < MaxFailedWrites) { saveDue = true; return; }
            Writable = false;
        }
        string reason = $"Message history is no longer saved: the file could not be written {failedWrites} times ({error.Message}).";
        // A save thread does not call Add; it leaves the reason in stoppedReason, and the next
        // Tick adds it.
        if (mainThread) Add(reason, "debug");
        else stoppedReason = reason;
    }
}
