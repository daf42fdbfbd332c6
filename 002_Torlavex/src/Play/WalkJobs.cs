/*
 * Walk jobs: a planting job that walks a list of hexes in order. Its entries are spells, each one
 * species and placement; one beat every item time plants the first entry's species on the next
 * hex from the cursor that takes it, skipping those that refuse. An entry ends when the list runs
 * out or its seeds do; the next entry then walks the list again from its start. A released walk
 * keeps only the spell in progress and ends with it; a cancelled one stops at once. The job
 * record carries the list as a hex code and the walk's state beside it; the world's walkProgress
 * entry, when there is one, carries a later cursor, beat and entries that lie over the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    /// <summary>One spell of a walk: the species it plants and how.</summary>
    public sealed class WalkEntry
    {
        public readonly string Species;
        public readonly string Placement;
        public WalkEntry(string species, string placement)
        {
            Species = species;
            Placement = placement ?? "random";
        }
    }

    /// <summary>Where a walk stands: its hex list and cursor, its spells, the next beat and its pace, and how it ends.</summary>
    public sealed class WalkState
    {
        public IReadOnlyList<string> List = Array.Empty<string>();
        /// <summary>The index in List the first entry tries next.</summary>
        public int Cursor;
        public List<WalkEntry> Entries = new List<WalkEntry>();
        /// <summary>When the next beat falls, in server ms.</summary>
        public long NextAt;
        public long ItemMs = JobSchedule.ItemMs;
        public long StartedAt;
        public bool Released;
        public long? CancelledAt;
        /// <summary>The record's hex code could not be read against the table: the walk cannot be stepped.</summary>
        public bool Undecoded;

        /// <summary>Beats are due: a readable walk, not cancelled, with a spell.</summary>
        public bool Busy => !Undecoded && CancelledAt == null && Entries.Count > 0;

        /// <summary>The walk can still plant or take a spell: not cancelled, and not released with nothing left.</summary>
        public bool Live => !Undecoded && CancelledAt == null && !(Released && Entries.Count == 0);

        public WalkState Clone() => new WalkState
        {
            List = List, Cursor = Cursor, Entries = new List<WalkEntry>(Entries), NextAt = NextAt, ItemMs = ItemMs,
            StartedAt = StartedAt, Released = Released, CancelledAt = CancelledAt, Undecoded = Undecoded,
        };
    }

    public static class WalkJobs
    {
        /// <summary>What one step of a beat did to a hex: planted it, skipped it, or ended the spell.</summary>
        public enum StepKind { Plant, Skip, Done }

        /// <summary>The refusals a beat asks before it plants, kept per group of alike entries within one beat.</summary>
        public interface IHexCheck
        {
            void BeginBeat();
            string Group(WalkEntry entry);
            string Refusal(string hex, WalkEntry entry, long at);
        }

        /// <summary>A record is a walk's when it plants with a list of spells.</summary>
        public static bool IsWalk(JObject record) =>
            record != null && (string)record["verb"] == "plant" && record["entries"] is JArray;

        /// <summary>A new walk over @targets with one spell: its first beat one item after @startAt.</summary>
        public static WalkState Start(IReadOnlyList<string> targets, WalkEntry entry, long startAt, long itemMs, long now) => new WalkState
        {
            List = targets?.ToList() ?? new List<string>(),
            Entries = new List<WalkEntry> { entry },
            ItemMs = Math.Max(1, itemMs),
            StartedAt = startAt,
            NextAt = Math.Max(startAt, now) + Math.Max(1, itemMs),
        };

        static JArray EntriesJson(IEnumerable<WalkEntry> entries) =>
            new JArray(entries.Select(e => new JObject { ["species"] = e.Species, ["placement"] = e.Placement }));

        static List<WalkEntry> EntriesOf(JToken token) =>
            ((token as JArray) ?? new JArray()).OfType<JObject>()
                .Where(e => e["species"]?.Type == JTokenType.String)
                .Select(e => new WalkEntry((string)e["species"], (string)e["placement"])).ToList();

        /// <summary>The job record of a walk, its list coded against @table.</summary>
        public static JObject ToRecord(string id, WalkState walk, HexCodes.Table table)
        {
            var record = new JObject
            {
                ["id"] = id,
                ["verb"] = "plant",
                ["targetsCode"] = HexCodes.Encode(walk.List, table),
                ["entries"] = EntriesJson(walk.Entries),
                ["cursor"] = walk.Cursor,
                ["nextAt"] = walk.NextAt,
                ["itemMs"] = walk.ItemMs,
                ["startedAt"] = walk.StartedAt,
                ["released"] = walk.Released,
            };
            if (walk.CancelledAt is long cancelled) record["cancelledAt"] = cancelled;
            return record;
        }

        /// <summary>
        /// A walk's state from its record; a list that does not decode against @table gives an
        /// Undecoded state. Null for a record that is not a walk's.
        /// </summary>
        public static WalkState FromRecord(JObject record, HexCodes.Table table)
        {
            if (!IsWalk(record)) return null;
            var state = new WalkState
            {
                Entries = EntriesOf(record["entries"]),
                Cursor = (int?)record["cursor"] ?? 0,
                NextAt = (long?)record["nextAt"] ?? (long?)record["startedAt"] ?? 0,
                ItemMs = Math.Max(1, (long?)record["itemMs"] ?? JobSchedule.ItemMs),
                StartedAt = (long?)record["startedAt"] ?? 0,
                Released = (bool?)record["released"] ?? false,
                CancelledAt = JobSchedule.CancelledAt(record),
            };
            var list = table == null ? null : HexCodes.Decode((string)record["targetsCode"], table);
            if (list == null) state.Undecoded = true;
            else state.List = list.Select(item => (string)item).ToList();
            state.Cursor = Math.Max(0, Math.Min(state.Cursor, state.List.Count));
            return state;
        }

        /// <summary>
        /// The record's walk with the world's later progress laid over it (cursor, next beat, item
        /// time, entries, release and cancel, each when present); null when the progress is unreadable.
        /// </summary>
        public static WalkState WithProgress(WalkState authority, JObject progress)
        {
            if (authority == null || progress == null) return null;
            var state = authority.Clone();
            if (progress["cursor"] is JValue { Type: JTokenType.Integer } cursor) state.Cursor = Math.Max(0, Math.Min((int)cursor, state.List.Count));
            if (progress["nextAt"] is JValue { Type: JTokenType.Integer } nextAt) state.NextAt = (long)nextAt;
            if (progress["itemMs"] is JValue { Type: JTokenType.Integer } itemMs && (long)itemMs > 0) state.ItemMs = (long)itemMs;
            if (progress["entries"] is JArray entries) state.Entries = EntriesOf(entries);
            if (progress["released"] is JValue { Type: JTokenType.Boolean } released) state.Released = (bool)released;
            if (progress["cancelledAt"] is JValue { Type: JTokenType.Integer } cancelled) state.CancelledAt = (long)cancelled;
            return state;
        }

        /// <summary>Why a spell may not be added: no such walk, a walk that has ended or is released, an unknown species or placement, no seeds.</summary>
        public static string AddRefusal(WalkState before, bool hasHandle, bool isWalk, bool knownSpecies, string placement, long seedsLeft)
        {
            if (!hasHandle || !isWalk || before == null) return "job-not-found";
            if (!before.Live || before.Released) return "job-finished";
            if (!knownSpecies) return "unknown-species";
            if (placement != "random" && placement != "centered") return "invalid-placement";
            return seedsLeft < 1 ? "no-seeds" : null;
        }

        /// <summary>Adds a spell; an idle walk starts again, its first beat one item after the later of @startAt and @at.</summary>
        public static void Add(WalkState state, WalkEntry entry, long? startAt, long at)
        {
            if (state == null || entry == null || !state.Live) return;
            bool idle = state.Entries.Count == 0;
            state.Entries.Add(entry);
            if (idle)
            {
                state.Cursor = 0;
                state.NextAt = Math.Max(startAt ?? at, at) + state.ItemMs;
            }
        }

        /// <summary>Why a walk may not be released: no such walk, or one that has ended.</summary>
        public static string ReleaseRefusal(WalkState before, bool hasHandle, bool isWalk)
        {
            if (!hasHandle || !isWalk || before == null) return "job-not-found";
            return before.Live ? null : "job-finished";
        }

        /// <summary>Ends the walk after the spell in progress: later spells are dropped.</summary>
        public static void Release(WalkState state, long at)
        {
            if (state == null) return;
            state.Released = true;
            if (state.Entries.Count > 1) state.Entries.RemoveRange(1, state.Entries.Count - 1);
        }

        /// <summary>Stops the walk at once.</summary>
        public static void Cancel(WalkState state, long at)
        {
            if (state == null) return;
            state.CancelledAt = at;
            state.Entries.Clear();
        }

        /// <summary>A new pace from @at: the pending beat moves to one new item after its start.</summary>
        public static void Pace(WalkState state, long at, long paceMs)
        {
            if (state == null || paceMs <= 0) return;
            if (state.Busy && state.NextAt > at)
                state.NextAt = Math.Max(at, state.NextAt - state.ItemMs) + paceMs;
            state.ItemMs = paceMs;
        }

        /// <summary>
        /// One beat at @at: the first spell's species goes on the next hex from the cursor that
        /// neither @check nor @apply refuses (each refusal reported as a skip). With no seeds, or
        /// once the list is walked, the spell ends and the next walks the list from its start.
        /// Returns the hex planted, or null.
        /// </summary>
        public static string Beat(WalkState state, long at, Func<string, long> seeds, Func<string, WalkEntry, string> apply,
            Action<StepKind, string, string, string> report, IHexCheck check)
        {
            if (state == null || !state.Busy) return null;
            check?.BeginBeat();
            var entry = state.Entries[0];
            string planted = null;
            if ((seeds?.Invoke(entry.Species) ?? 0) >= 1)
            {
                var refused = new Dictionary<(string, string), string>();
                string group = check?.Group(entry);
                while (state.Cursor < state.List.Count && planted == null)
                {
                    string hex = state.List[state.Cursor++];
                    string reason = null;
                    if (check != null && !refused.TryGetValue((group, hex), out reason))
                        refused[(group, hex)] = reason = check.Refusal(hex, entry, at);
                    reason ??= apply?.Invoke(hex, entry);
                    if (reason != null) { report?.Invoke(StepKind.Skip, hex, entry.Species, reason); continue; }
                    planted = hex;
                    report?.Invoke(StepKind.Plant, hex, entry.Species, null);
                }
            }
            // The spell ends with its seeds or with the list.
            if (planted == null || state.Cursor >= state.List.Count || (seeds?.Invoke(entry.Species) ?? 0) < 1)
            {
                report?.Invoke(StepKind.Done, null, entry.Species, planted == null ? "no-seeds" : null);
                state.Entries.RemoveAt(0);
                state.Cursor = 0;
            }
            state.NextAt = at + state.ItemMs;
            return planted;
        }
    }
}
