/*
 * Turns a selected patch into an ordered fence ring and decides what touch input means for the
 * Around verb. Ring gets the boundary segments from HexSelection.FenceAround, checks that every
 * post has exactly two neighbours, walks the cycle once and rotates it so it starts on a bend.
 * NextCorner walks that ring from the line's end, using Straight to test each run, and stops at
 * the furthest corner that the paid-line budget and the first loop-closing post allow. FenceEntry
 * holds stateless decisions: which verb a tap means, where the coach starts, whether a tap clears,
 * builds or aims, and ClosesLoop's breadth-first search over the lines that existed before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>"Around" on the generator. Walks the fence ring — the selected patch's
    /// outer boundary that a loop is built along.</summary>
    public static class FenceCoach
    {
        /// <summary>The selected patch's fence ring in sequence: each post once, each
        /// segment once — the undirected cycle walked around the patch. Empty when there
        /// is a blocker or the boundary is not one simple ring.</summary>
        public static List<string> Ring(IEnumerable<string> patch, SiteData site)
        {
            var (ring, segments, blocker) = HexSelection.FenceAround(patch.ToList(), site);
            var ordered = new List<string>();
            // Fewer than three segments cannot make a cycle, so an empty list is returned, the
            // same result callers get for any unusable boundary.
            if (blocker != null || segments.Count < 3) return ordered;
            // Adjacency per post, with ordinal matching of ids. If a post has a spur or a
            // crossing, its list has more or fewer than two entries.
            var degree = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var (a, b) in segments)
            {
                if (!degree.TryGetValue(a, out var da)) degree[a] = da = new List<string>();
                if (!degree.TryGetValue(b, out var db)) degree[b] = db = new List<string>();
                da.Add(b); db.Add(a);
            }
            // A neighbour count other than two on any post means the boundary is not one simple
            // ring. Two separate cycles still pass this test and are caught after the walk.
            if (degree.Values.Any(n => n.Count != 2)) return ordered;
            // The walk starts at the first segment's first post with no previous post, so the
            // first step takes that post's first recorded neighbour.
            string prev = null, current = segments[0].Item1;
            // The bound allows at most one more entry than there are posts, so the walk stops even
            // if it never returns to its start.
            while (ordered.Count <= degree.Count)
            {
                ordered.Add(current);
                // The walk moves to the neighbour that is not the post it just left, so it keeps
                // going one way around the cycle.
                var next = degree[current][0] == prev ? degree[current][1] : degree[current][0];
                prev = current; current = next;
                if (current == ordered[0]) break;
            }
            // A walk that closes before it visits every post means the posts form several cycles.
            // For example, two separate triangles give 3 ordered posts against 6 known posts, so
            // the result is an empty list.
            if (ordered.Count != degree.Count) return new List<string>();
            // Start the walk on a bend, not in the middle of a straight run.
            for (var start = 0; start < ordered.Count; start++)
                if (!Straight(ordered, (start - 1 + ordered.Count) % ordered.Count, 2, +1))
                    return ordered.Skip(start).Concat(ordered.Take(start)).ToList();
            // Reached only when no post is a bend; the ring then stays in walk order.
            return ordered;
        }

        /// <summary>True when the ring posts from `from`, stepping `dir` for `steps` steps,
        /// are exactly the cells of one grid path between its two ends.</summary>
        static bool Straight(IReadOnlyList<string> ring, int from, int steps, int dir)
        {
            var n = ring.Count;
            // The double modulo wraps negative indices into range. For example, with n=6, from=1,
            // dir=-1 and steps=2, the end index is ((1-2)%6+6)%6 = 5.
            var inner = H3Path.GridPathCells(ring[from], ring[(((from + dir * steps) % n) + n) % n]);
            // A grid path with exactly steps+1 cells means the two ends are that far apart; a null
            // path or one of any other length is not a straight run.
            if (inner == null || inner.Count != steps + 1) return false;
            // Each path cell must equal the ring post at the same offset, in order.
            for (var k = 0; k <= steps; k++)
                if (inner[k] != ring[(((from + dir * k) % n) + n) % n]) return false;
            return true;
        }

        /// <summary>
        /// The ring corner to walk to next, given where the line's end is and the post it
        /// came from: walking away from `previous`, as far along one straight run as the
        /// paid-line budget allows, never past the first post that `closes` the loop.
        /// Null when no step can be taken.</summary>
        public static string NextCorner(IReadOnlyList<string> ring, string end, string previous,
            Func<string, bool> closes, Func<string, string, bool> stands = null,
            int paidLines = int.MaxValue)
        {
            var n = ring.Count;
            if (n < 3) return null;
            var e = IndexOf(ring, end);
            if (e < 0) return null;
            // The line came from `previous`. If that post lies within half the ring forward of the
            // end, the walk goes backward, away from it. For example, with n=8, e=2 and prev=3,
            // (3-2+8)%8 = 1, which is at most 4, so dir = -1.
            var dir = +1;
            var prev = previous == null ? -1 : IndexOf(ring, previous);
            if (prev >= 0 && (prev - e + n) % n <= n / 2) dir = -1;
            // The reach stops at the first post that would close the loop.
            var span = n - 1;
            // The first post that `closes` accepts sets the span, so that post can be reached but
            // not passed.
            for (var i = 1; i < n; i++)
                if (closes != null && closes(ring[(((e + dir * i) % n) + n) % n])) { span = i; break; }
            // `first` holds the furthest offset accepted so far, and paid2 counts the segments
            // that must be paid for.
            var first = 0; var paid2 = 0;
            for (var i = 1; i <= span; i++)
            {
                // Beyond one step, the posts in between must all lie on one straight
                // run — a kink ends the reach.
                if (i >= 2 && !Straight(ring, e, i, dir)) break;
                // The segment checked at each step runs from offset i-1 to offset i.
                var priorPost = ring[(((e + dir * (i - 1)) % n) + n) % n];
                var nextPost = ring[(((e + dir * i) % n) + n) % n];
                // A segment that already stands costs nothing; every other one is paid.
                if (stands == null || !stands(priorPost, nextPost)) paid2++;
                // Once the paid segments exceed the budget the reach ends. With paidLines 0, only
                // segments that already stand can be walked.
                if (paid2 > paidLines) break;
                first = i;
            }
            // No step was possible, for example when the very first segment is unpaid for and the
            // budget is zero.
            if (first == 0) return null;
            return ring[(((e + dir * first) % n) + n) % n];
        }

        /// <summary>
        /// Linear scan that returns the first ordinal match, or -1.
        /// </summary>
        static int IndexOf(IReadOnlyList<string> list, string id)
        {
            for (var i = 0; i < list.Count; i++) if (list[i] == id) return i;
            return -1;
        }
    }

    /// <summary>"Around" at the touchscreen: the same verb as the drag, one tap instead.
    /// Pure rules — nothing here reads Unity or State.</summary>
    public static class FenceEntry
    {
        /// <summary>The upgrade node that unlocks Around.</summary>
        public const string SkillNode = "qol-fence-around";

        /// <summary>That finger counts as the post it rested on, in points.</summary>
        public const float FingertipPoints = 22f;

        /// <summary>What one tap means: with Around open, no shift, the line off and
        /// something selected, it is Around — every other tap is still the pencil.</summary>
        public static Verb TapVerb(bool shift, int selected, bool lineOn, bool aroundOpen) =>
            !shift && !lineOn && aroundOpen && selected > 0 ? Verb.FenceAround : Verb.FenceLine;

        /// <summary>True when the verb is Around, or when Around is open, the line is off
        /// and nothing is selected.</summary>
        public static bool ShowsAround(Verb verb, int selected, bool lineOn, bool aroundOpen) =>
            verb == Verb.FenceAround || (aroundOpen && !lineOn && selected == 0);

        /// <summary>Where the coach starts for one action: from a post already walked from,
        /// from nothing, from several selected, or from the one selected hex.</summary>
        public static FenceStart Start(int selected, bool fromPost)
        {
            // A post already walked from takes priority over any selection count.
            if (fromPost) return FenceStart.FromPost;
            if (selected > 1) return FenceStart.SeveralSelected;
            if (selected == 0) return FenceStart.NothingSelected;
            return FenceStart.FromHex;
        }

        /// <summary>What one tap means with Around open: a tap on a corner clears it, a tap
        /// on the ready post builds, every other tap aims.</summary>
        public static FenceTouchTap TouchTap(bool onCorner, bool onReadyPending)
        {
            // The corner check comes first, so a tap on a post that is both a corner and the ready
            // post clears it.
            if (onCorner) return FenceTouchTap.Clear;
            if (onReadyPending) return FenceTouchTap.Build;
            return FenceTouchTap.Aim;
        }

        /// <summary>True when lines were added and `start` reaches `end` through the lines
        /// that existed before (post-id pairs joined by '|'): breadth-first search.</summary>
        public static bool ClosesLoop(
            int newLines,
            string start, string end, IEnumerable<string> linesBefore)
        {
            // No new lines, a missing end or a line that starts and ends on the same post can
            // never close a loop.
            if (newLines <= 0 || start == null || end == null || start == end) return false;
            // The graph holds only the lines that existed before, so the search asks whether the
            // old network already joins the new line's two ends.
            var reach = new Dictionary<string, List<string>>();
            foreach (var line in linesBefore)
            {
                // A null entry gives -1 and is skipped.
                var cut = line?.IndexOf('|') ?? -1;
                // Entries with nothing before or after the bar are skipped, such as "|b" or "a|".
                if (cut <= 0 || cut >= line.Length - 1) continue;
                var a = line.Substring(0, cut);
                // The text is split at the first bar only, so any later bar stays in the second
                // id.
                var b = line.Substring(cut + 1);
                if (!reach.TryGetValue(a, out var na)) reach[a] = na = new List<string>();
                if (!reach.TryGetValue(b, out var nb)) reach[b] = nb = new List<string>();
                na.Add(b);
                nb.Add(a);
            }
            // Marking the start as seen keeps the search from walking back into it.
            var seen = new HashSet<string> { start };
            var open = new Queue<string>(seen);
            while (open.Count > 0)
            {
                // Posts with no earlier lines are dead ends.
                if (!reach.TryGetValue(open.Dequeue(), out var links)) continue;
                foreach (var link in links)
                {
                    // The end is checked as soon as it is discovered, so the search returns before
                    // it is queued.
                    if (link == end) return true;
                    if (seen.Add(link)) open.Enqueue(link);
                }
            }
            return false;
        }

        /// <summary>True when a distance in pixels is within the fingertip allowance,
        /// scaled by the device's pixels per point.</summary>
        public static bool WithinFingertip(float pixels, float pixelsPerPoint) =>
            pixels <= FingertipPoints * pixelsPerPoint;

        /// <summary>A hold opens the line when Around is open and the line is off.</summary>
        public static bool HoldStartsLine(bool lineOn, bool aroundOpen) => aroundOpen && !lineOn;

        /// <summary>A hold extends the selection when exactly one post is selected.</summary>
        public static bool ExtendsSelectedPost(int selected, bool selectedIsPost) =>
            selected == 1 && selectedIsPost;

        /// <summary>The line mark shows when the switch is on, Around and the fence are
        /// open, and the line is off.</summary>
        public static bool LineMarkShows(bool switchOn, bool lineOn, bool fenceOpen,
            bool aroundOpen) => switchOn && aroundOpen && !lineOn && fenceOpen;
    }
}
