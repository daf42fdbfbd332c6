/*
 * Keeps, for each world JSON object, a list of links back to the objects it was written from. Each
 * link holds the hex ids that may differ and whether resource fields changed. Record adds a link
 * and trims a global queue by count and age, and trimming clears the link's back reference so no
 * search can cross it any more. The two search methods walk breadth-first from the newer object
 * back to the older one, then union the hexes of every link on the path found. The weak table, the
 * queue and the reused scratch lists are touched only under the lock on Recent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlavex.Net {
    /// the links from each answer object to what changed since the one before it,
    /// so a consumer holding an older stamp finds the changed cells by walking the
    /// chain instead of testing every cell; links are kept for a bounded number of
    /// records and a few seconds
    public sealed class WorldChange {
        // "read" turns off the seed-only split (-seedOnlyHexes)
        public static bool SkipSeedsOnly = LaunchArguments.Value("-seedOnlyHexes") != "read";
        // "read" turns off the soil-bank-only split (-soilBankHexes)
        public static bool SkipSoilBankOnly = LaunchArguments.Value("-soilBankHexes") != "read";

        // a bounded chain back from any object: a consumer that sees more objects than
        // this changed since its stamp just recomputes
        public const int MaxLinks = 16;
        public const int RecentWorlds = 16;
        /// <summary>
        /// After each Record, Recent holds at most this many links; older ones may leave sooner
        /// once they pass KeptSeconds.
        /// </summary>
        const int Kept = 64;
        // the record is the last Kept links plus anything younger than KeptSeconds
        public static double KeptSeconds = double.TryParse(
            LaunchArguments.Value("-worldChangeKeptSeconds"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var keptSeconds) ? keptSeconds : 10;
        /// <summary>
        /// Weak by the newer object, so its links go once nothing holds it. Record only appends to
        /// these lists, and trimming clears a link's previous rather than removing the link, so the
        /// searches skip cleared links.
        /// </summary>
        static readonly ConditionalWeakTable<JObject, List<WorldChange>> Table =
            new ConditionalWeakTable<JObject, List<WorldChange>>();
        // FIFO of everything ever recorded (Table holds only what some
        // object still reaches); dequeueing the oldest clears its link, which
        // drops a discarded answer's tree once its stamps age out
        static readonly Queue<WorldChange> Recent = new Queue<WorldChange>();
        /// <summary>
        /// Each node holds the object, the index of the node it was reached from, and the link
        /// crossed to reach it; the root has via -1 and no link.
        /// </summary>
        static readonly List<(JObject node, int via, WorldChange step)> scratchNodes
            = new List<(JObject node, int via, WorldChange step)>();
        /// <summary>
        /// Reused only by TryAddSince under the Recent lock, and cleared before and after each use,
        /// so no search sees another search's nodes.
        /// </summary>
        static readonly List<int> scratchDepth = new List<int>();
        static readonly HashSet<JObject> scratchSeen
            = new HashSet<JObject>(ReferenceComparer.Instance);
        /// <summary>
        /// Stopwatch ticks at construction; Record compares them with a cutoff in the same unit.
        /// </summary>
        readonly long made = Stopwatch.GetTimestamp();

        /// <summary>
        /// Not readonly, because it is set to null when the link leaves Recent; that cuts the chain
        /// there and lets the older object be collected.
        /// </summary>
        JObject previous;
        public readonly IReadOnlyCollection<string> Hexes, BeyondSeeds;
        public readonly bool Fields;
        WorldChange (JObject previous, IReadOnlyCollection<string> hexes, bool fields,
            IReadOnlyCollection<string> beyondSeeds) {
            this.previous = previous; Hexes = hexes; Fields = fields;
            // a caller without the split reads every change
            BeyondSeeds = beyondSeeds ?? hexes;
        }

        /// record one write; hexes: cells that may differ old -> new; fields:
        /// resource fields changed; beyondSeeds: the hexes whose change is something
        /// other than the seeds alone (defaults to hexes)
        public static void Record (JObject next, JObject previous,
            IReadOnlyCollection<string> hexes, bool fields, IReadOnlyCollection<string> beyondSeeds = null) {
            // Null ends and self links are ignored, so no object links to itself.
            if (next == null || previous == null || ReferenceEquals(next, previous)) return;
            WorldChange link = new WorldChange(previous, hexes, fields, beyondSeeds);
            lock (Recent) {
                Table.GetOrCreateValue(next).Add(link);
                Recent.Enqueue(link);
                // The cutoff is in Stopwatch ticks. With the default 10 seconds and a frequency of
                // 10,000,000, it lies 100,000,000 ticks before this link.
                long cutoff = link.made - (long) (KeptSeconds * Stopwatch.Frequency);
                // Drops from the front while more than 64 links remain, or while the oldest is
                // older than the cutoff. The age rule always leaves at least one link.
                while (Recent.Count > Kept || Recent.Count > 1
                       && Recent.Peek().made < cutoff)
                    Recent.Dequeue().previous = null;
            }
        }

        /// how many links lead back from this object
        public static int Links (JObject world) {
            // Counts every link in the list, including links whose previous has been cleared.
            lock (Recent) return world != null && Table.TryGetValue(world, out var lines) ? lines.Count : 0;
        }

        /// the union of recorded changes from -> to, walking back from to; the
        /// same reference returns an empty set; false when no chain of recorded links
        /// connects (callers recompute). fields: some step reported one.
        /// readsSeeds: the consumer reads seeds, so beyondSeeds must not apply
        public static bool TryGetSince (JObject from, JObject to,
            out HashSet<string> hexes, out bool fields, bool readsSeeds = true) {
            hexes = null; fields = false;
            if (from == null || to == null) return false;
            if (ReferenceEquals(from, to)) { hexes = new HashSet<string>(StringComparer.Ordinal); return true; }
            // Breadth-first search from to: nodes doubles as the queue, depth counts the links
            // from to, and seen keeps any object from being queued twice.
            var nodes = new List<(JObject node, int via, WorldChange step)> { (to, -1, null) };
            var depth = new List<int> { 0 };
            var seen = new HashSet<JObject>(ReferenceComparer.Instance) { to };
            // Stops once 256 nodes exist or the queue is exhausted. Nodes at depth MaxLinks are
            // stored but not expanded, so any path found has at most 16 links.
            lock (Recent) for (int k = 0; k < nodes.Count && nodes.Count < 256; k++) {
                if (depth[k] >= MaxLinks) continue;
                if (!Table.TryGetValue(nodes[k].node, out var lines)) continue;
                foreach (var step in lines) {
                    var before = step.previous;
                    // Cleared links and already queued objects are skipped; in breadth-first
                    // order, the first path that reaches from has the fewest links.
                    if (before == null || !seen.Add(before)) continue;
                    nodes.Add((before, k, step));
                    depth.Add(depth[k] + 1);
                    if (!ReferenceEquals(before, from)) continue;
                    // every hex any crossed step might have changed (a superset of
                    // the net change, which is all the consumers need)
                    var union = new HashSet<string>(StringComparer.Ordinal);
                    var found = false;
                    // Walks back along via from the node for from to the root, visiting each
                    // crossed link once. Index 0 is to itself and carries no link.
                    for (int at = nodes.Count - 1; at > 0; at = nodes[at].via) {
                        // BeyondSeeds is used only when the consumer does not read seeds and
                        // SkipSeedsOnly is on. For example, with readsSeeds false and the split
                        // on, each link's BeyondSeeds is unioned.
                        union.UnionWith(readsSeeds || !SkipSeedsOnly
                            ? nodes[at].step.Hexes : nodes[at].step.BeyondSeeds);
                        found |= nodes[at].step.Fields;
                    }
                    hexes = union; fields = found; return true;
                }
            }
            // Returned when no path fits the limits or from was never linked; hexes stays null and
            // fields stays false.
            return false;
        }

        /// union the changes from -> to like TryGetSince, but straight into the caller's
        /// set, reusing the search's scratch collections.
        /// listed: the number of hexes examined along the chain
        public static bool TryAddSince (JObject from, JObject to, HashSet<string> into,
            out bool fields, out int listed) {
            fields = false; listed = 0;
            if (from == null || to == null) return false;
            // Equal ends add nothing and succeed. Unlike TryGetSince, no seed split applies here:
            // every link's full Hexes is added.
            if (ReferenceEquals(from, to)) return true;
            lock (Recent) {
                // the search's scratch collections are kept across calls instead of rebuilt
                var nodes = scratchNodes; var depth = scratchDepth; var seen = scratchSeen;
                nodes.Clear(); depth.Clear(); seen.Clear();
                nodes.Add((to, -1, null)); depth.Add(0); seen.Add(to);
                // The finally clears the scratch lists on every exit, so they hold no world
                // objects between calls.
                try {
                    for (int k = 0; k < nodes.Count && nodes.Count < 256; k++) {
                        if (depth[k] >= MaxLinks) continue;
                        if (!Table.TryGetValue(nodes[k].node, out var lines)) continue;
                        foreach (var step in lines) {
                            var before = step.previous;
                            if (before == null || !seen.Add(before)) continue;
                            nodes.Add((before, k, step));
                            depth.Add(depth[k] + 1);
                            if (!ReferenceEquals(before, from)) continue;
                            for (int at = nodes.Count - 1; at > 0; at = nodes[at].via) {
                                AddAll(nodes[at].step.Hexes, into);
                                // Sums each link's count, so an id in two links counts twice. For
                                // example, links of 3 and 5 hexes give 8 even when into gains
                                // fewer.
                                listed += nodes[at].step.Hexes.Count;
                                fields |= nodes[at].step.Fields;
                            }
                            return true;
                        }
                    }
                    return false;
                } finally { nodes.Clear(); depth.Clear(); seen.Clear(); }
            }
        }

        /// enumerate the concrete collection shape (array/HashSet/List) directly
        static void AddAll (IReadOnlyCollection<string> hexes, HashSet<string> into) {
            // Matching on the runtime type lets foreach use each collection's own enumerator
            // rather than the interface one; every case adds the same ids.
            switch (hexes) {
                case string[] several: foreach (var hex in several) into.Add(hex); break;
                case HashSet<string> set: foreach (var hex in set) into.Add(hex); break;
                case List<string> list: foreach (var hex in list) into.Add(hex); break;
                default: foreach (var hex in hexes) into.Add(hex); break;
            }
        }

        /// <summary>
        /// Compares objects by identity, so two worlds are one node only when they are the same
        /// object, whatever their content.
        /// </summary>
        sealed class ReferenceComparer : IEqualityComparer<JObject> {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals (JObject a, JObject b) { return ReferenceEquals(a, b); }
            public int GetHashCode (JObject value) { return RuntimeHelpers.GetHashCode(value); }
        }
    }
}
