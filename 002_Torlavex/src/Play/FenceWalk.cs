/*
 * Builds an undirected adjacency from "a|b" line keys and picks out connected lines under a
 * segment cap. Component collects a post's whole network breadth-first. Walk returns that network
 * when it fits the cap, and otherwise sends one Arm down each wire and advances the arms in turn
 * through RoundRobin. Grow starts an Arm at each taken two-wire post that has exactly one untaken
 * wire, and runs each arm on its own. All arms share the taken set, so a line taken by one arm
 * stops another arm that reaches it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Torlavex.Play
{
    /// <summary>Walks a fence network built from post-id pairs: whole components, walks
    /// out from one post, and growth from the ends of taken lines, each under a cap.</summary>
    public sealed class FenceWalk
    {
        /// <summary>The default segment cap for a walk.</summary>
        public const int MaxSegments = 20;

        /// <summary>Each post's wired neighbours, every list sorted — the walk must not
        /// depend on the order the lines were edited in.</summary>
        readonly Dictionary<string, List<string>> neighbors =
            new Dictionary<string, List<string>>(System.StringComparer.Ordinal);

        public FenceWalk(IEnumerable<string> segments)
        {
            foreach (var line in segments)
            {
                var posts = line.Split('|');
                // Keys that do not have exactly two parts, and lines from a post to itself, are
                // ignored.
                if (posts.Length != 2 || posts[0] == posts[1]) continue;
                // Each line is linked from both ends, so both posts count it in their degree.
                Link(posts[0], posts[1]);
                Link(posts[1], posts[0]);
            }
            // Sorting fixes the arm order in Walk and the neighbour chosen by First in RoundRobin.
            foreach (var list in neighbors.Values) list.Sort(System.StringComparer.Ordinal);
        }

        void Link(string a, string b)
        {
            if (!neighbors.TryGetValue(a, out var list))
                neighbors[a] = list = new List<string>();
            // A repeated line does not raise a post's degree.
            if (!list.Contains(b)) list.Add(b);
        }

        /// <summary>
        /// An unknown post has no neighbours and a degree of zero.
        /// </summary>
        public IReadOnlyList<string> Neighbors(string post) =>
            neighbors.TryGetValue(post, out var list) ? list : System.Array.Empty<string>();

        public int Degree(string post) => Neighbors(post).Count;
        /// <summary>Three or more wires meeting.</summary>
        public bool IsJunction(string post) => Degree(post) >= 3;

        /// <summary>Every line key in the network connected to `post`.</summary>
        public HashSet<string> Component(string post)
        {
            var lines = new HashSet<string>(System.StringComparer.Ordinal);
            var posts = new HashSet<string>(System.StringComparer.Ordinal) { post };
            var open = new Queue<string>();
            open.Enqueue(post);
            while (open.Count > 0)
            {
                var here = open.Dequeue();
                foreach (var next in Neighbors(here))
                {
                    // Each line is reached from both of its posts; the set absorbs repeats of the
                    // same key.
                    lines.Add(SiteRules.SegmentKey(here, next));
                    if (posts.Add(next)) open.Enqueue(next);
                }
            }
            return lines;
        }

        /// <summary>The lines walked from one post: its whole network when that fits the
        /// cap, otherwise its arms walked outwards in turn until the cap is spent.</summary>
        public HashSet<string> Walk(string post, int cap = MaxSegments)
        {
            var taken = new HashSet<string>(System.StringComparer.Ordinal);
            // A post with no wires yields an empty set.
            if (Degree(post) == 0) return taken;
            var whole = Component(post);
            // For example, with a cap of 20, a network of 12 lines is returned whole.
            if (whole.Count <= cap) return whole;
            // There is one arm per wire, in sorted neighbour order.
            var arms = Neighbors(post).Select(next => new Arm(post, next)).ToList();
            RoundRobin(arms, taken, cap);
            return taken;
        }

        /// <summary>Grows the taken lines: from every non-junction post of two wires with
        /// exactly one wire not yet taken, walks outwards along that wire until a junction,
        /// a taken line, or the cap for that arm.</summary>
        public HashSet<string> Grow(IEnumerable<string> lines, int cap = MaxSegments)
        {
            // The result starts with the given lines, and growth is added to it.
            var taken = new HashSet<string>(lines, System.StringComparer.Ordinal);
            var arms = new List<Arm>();
            // Ordinal order makes the arms start in the same order on every run.
            foreach (var post in Posts(taken).OrderBy(p => p, System.StringComparer.Ordinal))
            {
                if (IsJunction(post)) continue;
                var leaving = Neighbors(post).Where(next => !taken.Contains(SiteRules.SegmentKey(post, next))).ToList();
                // Exactly one untaken wire on a two-wire post marks the open end of a taken chain.
                if (leaving.Count == 1 && Degree(post) == 2)
                    arms.Add(new Arm(post, leaving[0]));
            }
            // Each arm gets its own RoundRobin call and its own counter, so the cap applies per
            // arm. An earlier arm's lines still block later arms.
            foreach (var arm in arms) RoundRobin(new List<Arm> { arm }, taken, cap);
            return taken;
        }

        /// <summary>Every post either end of `lines` names.</summary>
        public static HashSet<string> Posts(IEnumerable<string> lines)
        {
            var posts = new HashSet<string>(System.StringComparer.Ordinal);
            // Every bar-separated part is added, however many parts a key has.
            foreach (var line in lines) foreach (var post in line.Split('|')) posts.Add(post);
            return posts;
        }

        /// <summary>Advances the arms one segment each in turn until all have stopped or
        /// the cap is spent.</summary>
        void RoundRobin(List<Arm> arms, HashSet<string> taken, int cap)
        {
            // The counter is shared by all arms in this call, so the cap limits their total.
            var segments = 0;
            while (segments < cap && arms.Any(arm => !arm.Stopped))
            {
                foreach (var arm in arms)
                {
                    // If the cap is reached partway through a pass, the remaining arms are
                    // skipped.
                    if (arm.Stopped || segments >= cap) continue;
                    var key = SiteRules.SegmentKey(arm.From, arm.To);
                    // A line that is already taken stops the arm and does not count toward the
                    // cap.
                    if (!taken.Add(key)) { arm.Stopped = true; continue; }
                    segments++;
                    // A junction or a dead end is laid, then stopped at.
                    if (Degree(arm.To) != 2) { arm.Stopped = true; continue; }
                    // The post has exactly two neighbours here, so First picks the only one that
                    // is not the post just left.
                    var onward = Neighbors(arm.To).First(post => post != arm.From);
                    arm.From = arm.To;
                    arm.To = onward;
                }
            }
        }

        /// <summary>One branch being walked: the segment it stands on next, and whether
        /// it has stopped.</summary>
        sealed class Arm
        {
            public string From, To;
            public bool Stopped;

            public Arm(string from, string to)
            {
                From = from;
                To = to;
            }
        }
    }
}
