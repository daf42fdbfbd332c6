/*
 * Resolves the hex cells of a world JSON object from two sources: the world's inline "cells"
 * object, and a compact Hexes index attached to that exact object through a weak table. Every
 * lookup tries the inline cells first, so an inline id shadows an index entry with the same id.
 * Index entries become JSON cells through Made, which checks the calling thread's Share table
 * first, then a bounded most-recently-used memo shared across threads, and only then builds the
 * cell. View wraps both sources for counting and enumeration. It lists index ids in their stored
 * order and then the inline-only ids.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Net {
    public static class WorldCells {
        /// <summary>
        /// Made evicts the least recently used entries until the memo holds at most this many.
        /// </summary>
        public const int KeptHexes = 256;
        /// <summary>
        /// HexesMade counts every build, kept or not, and HexesKept counts memo hits; both change
        /// only under keptGate. HexesMadeOnMain counts builds on the thread whose id equals
        /// MainThreadId.
        /// </summary>
        public static long HexesMade, HexesKept, HexesMadeOnMain;

        // log the call site of every 200th hex made (-worldCellsTrace)
        static readonly bool Trace = LaunchArguments.Has("-worldCellsTrace");
        /// <summary>
        /// Counts builds while tracing is on, so that every 200th one logs its stack.
        /// </summary>
        static long traced;

        /// <summary>
        /// Made fills this per-thread table only while a Share scope is open; it is null outside
        /// any scope. Entry does not override equality, so keys match by reference.
        /// </summary>
        [ThreadStatic] static Dictionary<Entry, JToken> shared;

        // One kept world's compact cells, however many JSON copies of it are reachable.
        // Weak by the world, so a dropped answer frees the index.
        static readonly ConditionalWeakTable<JObject, Hexes> attached =
            new ConditionalWeakTable<JObject, Hexes>();

        /// one dated hex as the leaf holds it; materialized on demand
        public sealed class Entry {
            public readonly WorldPublisher.Hex Leaf;
            public readonly long Step;
            public Entry (WorldPublisher.Hex leaf, long step) { Leaf = leaf; Step = step; }
        }

        /// the compact view of one kept world: ids by key, in insertion order
        public sealed class Hexes {
            /// <summary>
            /// Count comes from Order's length, not from Map, so Order fixes both the enumeration
            /// order and the size.
            /// </summary>
            public readonly PersistentMap<string, Entry> Map;
            public readonly string[] Order;
            /// <summary>
            /// Attaching this still makes CompactOf return non-null, unlike attaching null, which
            /// removes the index.
            /// </summary>
            public static readonly Hexes Empty = new Hexes(
                PersistentMap<string, Entry>.Empty, Array.Empty<string>());
            public Hexes (PersistentMap<string, Entry> map, string[] order) { Map = map; Order = order; }
            public int Count { get { return Order.Length; } }
        }

        /// <summary>
        /// Replaces any index already attached to this same object; null hexes detach it, and a
        /// null world is ignored.
        /// </summary>
        public static void Attach (JObject world, Hexes hexes) {
            if (world == null) return;
            if (hexes == null) attached.Remove(world); else
                attached.AddOrUpdate(world, hexes);
        }

        /// <summary>
        /// Only a JObject can carry an index; any other token, or null, gives null.
        /// </summary>
        public static Hexes CompactOf (JToken world) {
            JObject o = world as JObject;
            return o != null && attached.TryGetValue(o, out var hexes) ? hexes : null;
        }

        /// <summary>
        /// An id present in the world's inline cells is returned as stored; otherwise the index
        /// entry is built through Made and kept in the memo.
        /// </summary>
        public static JToken Hex (JToken world, string id) {
            if (id == null || world == null) return null;
            var own = (world["cells"] as JObject)?[id];
            if (own != null) return own;
            var compact = CompactOf(world);
            return compact != null && compact.Map.TryGetValue(id, out var e)
                ? Made(e) : null;
        }

        /// the stored record of one kept hex; null when held as JSON
        public static Entry EntryOf (JToken world, string id) {
            if (id == null || world == null) return null;
            // Returns null when the id is inline even if the index also holds it, because Hex
            // would return the inline cell.
            if ((world["cells"] as JObject)?.ContainsKey(id) == true) return null;
            var compact = CompactOf(world);
            return compact != null && compact.Map.TryGetValue(id, out var e) ? e : null;
        }

        /// one stored hex's cell, made on demand without keeping it
        public static JToken HexOfRecord (Entry entry) { return entry != null ? Made(entry, keep: false) : null; }

        /// <summary>
        /// True when either source has the id; unlike Hex, this builds nothing.
        /// </summary>
        public static bool Contains (JToken world, string id) {
            if (id == null || world == null) return false;
            if ((world["cells"] as JObject)?.ContainsKey(id) == true) return true;
            var compact = CompactOf(world);
            return compact != null && compact.Map.ContainsKey(id);
        }

        /// <summary>
        /// Counts the union of both sources, each id once, and gives 0 when the world has neither.
        /// </summary>
        public static int Count (JToken world) {
            return Of(world)?.Count ?? 0;
        }

        /// the view of a world's cells, whether stored compactly or with inline
        /// cells; null when it has neither
        public static View Of (JToken world) {
            JObject own = (world != null ? world["cells"] : null) as JObject;
            var compact = CompactOf(world);
            // The view is typed to a JObject world, so a world of any other token type that has
            // inline cells gets a View whose World is null.
            return own != null || compact != null
                ? new View(world as JObject, own, compact) : null;
        }

        /// the full save's cells as one JObject, for a writer or a one-off tool
        public static JObject ToJson (JToken world) {
            JObject own = (world != null ? world["cells"] : null) as JObject;
            // Without an index, the world's own cells object is returned itself rather than a
            // copy, so edits to it change the world. With no cells at all, a new empty object is
            // returned.
            if (CompactOf(world) == null) return own ?? new JObject();
            var json = new JObject();
            var view = Of(world);
            // With an index, every cell is deep-cloned into a fresh object in View order, index
            // ids first. Index cells are built without entering the memo.
            foreach (var entry in view) json.Add(entry.Key, entry.Value.DeepClone());
            return json;
        }

        /// the inline cells object, created if the world holds only the compact index;
        /// writes then land inline and win over the index at lookup (Hex prefers them)
        public static JObject Writable (JObject world) {
            // Only creates the cells object and copies nothing from the index into it, so the
            // index stays in place behind later inline writes.
            var cells = world["cells"] as JObject;
            if (cells == null) world["cells"] = cells = new JObject();
            return cells;
        }

        /// share the per-thread materialized cells within one scope. Scopes nest:
        /// an inner one keeps the enclosing scope's table.
        public static IDisposable Share () {
            // Dispose scopes in the reverse order of creation; each one restores the table that
            // was current when it was made.
            return new SharedScope();
        }

        sealed class SharedScope : IDisposable {
            /// <summary>
            /// An outermost scope captures null, so its Dispose clears the thread's table and
            /// releases the cells built inside it.
            /// </summary>
            readonly Dictionary<Entry, JToken> outer = shared;
            /// <summary>
            /// Makes a second Dispose a no-op, so it cannot reinstate a table over one that a later
            /// scope has set.
            /// </summary>
            bool ended;
            public SharedScope () { if (shared == null) shared = new Dictionary<Entry, JToken>(); }
            public void Dispose () { if (ended) return; ended = true; shared = outer; }
        }

        /// <summary>
        /// Checks the thread's scope table without locking, then the memo under keptGate, moving a
        /// hit to the front. Only then does it build the cell, outside the lock. Two threads can
        /// build the same entry at once: each returns its own cell, and only the first to reach the
        /// second lock is kept. With keep false, a memo hit is still returned and a build is still
        /// counted and put in the scope table, but the memo is left unchanged.
        /// </summary>
        static JToken Made (Entry entry, bool keep = true) {
            if (shared != null && shared.TryGetValue(entry, out var done)) return done;
            JToken made;
            lock (keptGate) {
                if (kept.TryGetValue(entry, out var node)) {
                    keptOrder.Remove(node); keptOrder.AddFirst(node);
                    HexesKept++;
                    return node.Value.cell;
                }
            }
            // LeafIsNew chooses between the in-place and the plain WorldAnchors call; both take
            // the leaf's Leaf and the entry's step.
            made = entry.Leaf.LeafIsNew
                ? WorldAnchors.MaterializeCellInPlace(entry.Leaf.Leaf, entry.Step)
                : WorldAnchors.MaterializeCell(entry.Leaf.Leaf, entry.Step);
            // The table is thread-static, so only this thread ever reads or writes it.
            shared?.Add(entry, made);
            // While MainThreadId is still -1, no managed thread id matches it, so no build counts
            // as main.
            bool onMain = Thread.CurrentThread.ManagedThreadId == MainThreadId;
            if (onMain) Interlocked.Increment(ref HexesMadeOnMain);
            // With tracing on, builds 200, 400, 600 and so on log their stack trace.
            if (Trace && Interlocked.Increment(ref traced) % 200 == 0)
                UnityEngine.Debug.Log("World cells: a hex made on " + (onMain ? "the main thread" : "a worker") +
                    ", for:\n" + Environment.StackTrace);
            lock (keptGate) {
                HexesMade++;
                // another thread may have kept this entry's twin while we built; keep the first
                if (!keep || kept.ContainsKey(entry)) return made;
                // New entries go to the front, so the list's last node is always the least
                // recently used.
                kept[entry] = keptOrder.AddFirst((entry, made));
                // Entries are added one at a time, so this removes at most one; for example, the
                // 257th keep drops the oldest and leaves 256.
                while (kept.Count > KeptHexes) {
                    var oldest = keptOrder.Last;
                    keptOrder.RemoveLast();
                    kept.Remove(oldest.Value.entry);
                }
            }
            return made;
        }

        /// drop every kept hex
        public static void ForgetKept () { lock (keptGate) { kept.Clear(); keptOrder.Clear(); } }

        // the most recently used hexes, bounded by KeptHexes; the gate makes the
        // memo safe to use from worker threads as well as the main thread
        static readonly object keptGate = new object();
        /// <summary>
        /// Maps an entry to its node in keptOrder, so a hit can move that node to the front in
        /// constant time. Both collections change together, under keptGate.
        /// </summary>
        static readonly Dictionary<Entry, LinkedListNode<(Entry entry, JToken cell)>> kept =
            new Dictionary<Entry, LinkedListNode<(Entry entry, JToken cell)>>();
        static readonly LinkedList<(Entry entry, JToken cell)> keptOrder =
            new LinkedList<(Entry entry, JToken cell)>();

        /// <summary>
        /// Public and writable; while it stays -1, HexesMadeOnMain stays at zero.
        /// </summary>
        public static int MainThreadId = -1;

        /// the view of one world's cells; enumerates the compact index first (in plan
        /// order, which is the save's order) and then any inline cells not in it
        public sealed class View : IEnumerable<KeyValuePair<string, JToken>> {
            readonly JObject own;
            readonly Hexes compact;
            public JObject World { get; }
            internal View (JObject world, JObject own, Hexes compact) {
                World = world; this.own = own; this.compact = compact;
            }
            /// <summary>
            /// Builds an index-free view from a bare cells object. World is the JObject two parents
            /// up (the cells property, then its owner), or null for a detached cells object.
            /// </summary>
            public static View Of (JObject cells) {
                return cells != null ? new View(cells.Parent?.Parent as JObject, cells, null) : null;
            }
            /// <summary>
            /// Uses the same precedence as WorldCells.Hex: the inline cell first, then the index
            /// entry, built and kept in the memo.
            /// </summary>
            public JToken this[string id] {
                get {
                    if (id == null) return null;
                    var own = this.own?[id];
                    if (own != null) return own;
                    return compact != null && compact.Map.TryGetValue(id, out var e) ? Made(e) : null;
                }
            }
            /// <summary>
            /// Returns null when the id is inline, even if the index has it too, so a record comes
            /// back only for cells that no inline copy shadows.
            /// </summary>
            public Entry CompactEntry (string id) {
                if (id == null || compact == null || own?[id] != null) return null;
                return compact.Map.TryGetValue(id, out var e) ? e : null;
            }
            public bool Contains (string id) {
                return id != null && ((own?.ContainsKey(id) ?? false)
                    || (compact?.Map.ContainsKey(id) ?? false));
            }
            /// <summary>
            /// The index count plus each inline id the index lacks, so an id in both counts once.
            /// For example, 10 indexed ids and 3 inline ids, 1 of them also indexed, gives 12.
            /// </summary>
            public int Count {
                get {
                    if (compact == null) return own?.Count ?? 0;
                    var count = compact.Count;
                    if (own != null) foreach (var p in own.Properties())
                        if (!compact.Map.ContainsKey(p.Name)) count++;
                    return count;
                }
            }
            /// <summary>
            /// Same order as enumeration: index order first, then the inline-only ids in the cells
            /// object's property order.
            /// </summary>
            public IEnumerable<string> Ids {
                get {
                    if (compact != null) foreach (var id in compact.Order) yield return id;
                    if (own != null) foreach (var p in own.Properties())
                        if (compact == null || !compact.Map.ContainsKey(p.Name)) yield return p.Name;
                }
            }
            /// the key for the world: the world itself, or its inline cells
            public JObject Key { get { return World ?? own; } }
            /// <summary>
            /// An id in both sources is yielded once, at its index position, with the inline cell.
            /// An id listed in Order but missing from Map is skipped.
            /// </summary>
            public IEnumerator<KeyValuePair<string, JToken>> GetEnumerator () {
                if (compact != null) foreach (var id in compact.Order) {
                    var cell = compact.Map.ContainsKey(id) ? own?[id] : null;
                    // a hex the index holds is made without keeping it in the bounded memo
                    if (cell != null) yield return new KeyValuePair<string, JToken>(id, cell);
                    else if (compact.Map.TryGetValue(id, out var e))
                        yield return new KeyValuePair<string, JToken>(id, Made(e, keep: false));
                }
                // The inline-only ids follow, with their stored tokens as they are.
                if (own != null) foreach (var p in own.Properties())
                    if (compact == null || !compact.Map.ContainsKey(p.Name)) yield return new KeyValuePair<string, JToken>(p.Name, p.Value);
            }
            IEnumerator IEnumerable.GetEnumerator () { return GetEnumerator(); }
        }
    }
}
