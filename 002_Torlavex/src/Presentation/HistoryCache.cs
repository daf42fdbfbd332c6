/*
 * Caches time-series history fetched from the server, one view per scope, window and ordered
 * metric list, and drops everything when the session object or its generation changes. Refresh
 * runs at most one request per key and asks only for points after the cached latest time, rounded
 * down to the view's resolution. Merge then either extends the cached view or builds a new one,
 * and trims points before the window start. Custom windows are evicted oldest first beyond
 * KeptWindows, while preset windows stay until a reset. Get returns a cached view, Best picks the
 * finest cached view for a zoom span, and WindowValues reads tooltip values from a series and its
 * live point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Net;

namespace Torlavex.Presentation
{
    public sealed partial class HistoryCache
    {
        /// <summary>
        /// All maps to zero milliseconds, which the rest of the class treats as a window with no
        /// length limit.
        /// </summary>
        public enum Range { Hour, Day, Week, All }

        public readonly partial struct Window : IEquatable<Window>
        {
            public readonly Range? Preset;
            public readonly double Length;
            public readonly double? End;

            Window(Range? preset, double length, double? end)
            {
                Preset = preset;
                Length = length;
                End = end;
            }

            public static Window Of(Range range) => new Window(range, RangeMilliseconds(range), null);
            /// <summary>
            /// Length and end are rounded to whole milliseconds, and length is at least 1, so
            /// Custom(0.4, 1234.6) gives Length 1 and End 1235.
            /// </summary>
            public static Window Custom(double length, double? end) => new Window(null, Math.Max(1, Math.Round(length)), end == null ? (double?)null : Math.Round(end.Value));

            public bool Equals(Window other) => Preset == other.Preset && Length.Equals(other.Length) && End == other.End;
            public override bool Equals(object obj) => obj is Window other && Equals(other);
            public override int GetHashCode() => HashCode.Combine(Preset, Length, End);
            /// <summary>The window as a cache key: the preset's name, or the custom length and end in milliseconds.</summary>
            public string Key => Preset is Range preset ? preset.ToString()
                : "custom:" + Length.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ":"
                  + (End?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "now");
            public override string ToString() => Key;
        }

        /// <summary>
        /// At and Value are parallel lists of stored points in ascending time. Breaks holds indices
        /// where a discontinuity starts. When Live is set, it is one extra drawn point at index
        /// Count, placed at the caller's current time.
        /// </summary>
        public sealed class Series
        {
            public string Id;
            public readonly List<double> At = new List<double>();
            public readonly List<double> Value = new List<double>();
            public readonly HashSet<int> Breaks = new HashSet<int>();
            public double? Live;
            public double? FirstAt;
            public int Count { get { return At.Count; } }
            public int Drawn { get { return Count + (Live.HasValue ? 1 : 0); } }

            /// <summary>
            /// Any index at or past Count reads the live point, so callers keep indices below
            /// Drawn.
            /// </summary>
            public double AtOf(int index, double currentAt)
            {
                return index < Count ? At[index] : currentAt;
            }

            public double ValueOf(int index)
            {
                // Past the stored points, this gives 0 when Live is null.
                return index < Count ? Value[index] : Live.GetValueOrDefault();
            }

            public double? Latest
            {
                get { return Live ?? (Count > 0 ? Value[Count - 1] : (double?)null); }
            }

            /// <summary>
            /// Binary search over the drawn points, which assumes currentAt is not before the last
            /// stored time; it returns -1 when nothing is at or before `at`. With At [10,20,30],
            /// Live set and currentAt 40: at 25 gives 1, at 40 gives 3 (the live point), and at 5
            /// gives -1.
            /// </summary>
            public int LastAtOrBefore(double at, double currentAt)
            {
                var low = 0;
                var high = Drawn;
                while (low < high)
                {
                    var mid = (low + high) / 2;
                    if (AtOf(mid, currentAt) <= at) low = mid + 1;
                    else high = mid;
                }
                return low - 1;
            }

            /// <summary>
            /// Returns Drawn when every point is before `at`; with the same data, at 25 gives 2.
            /// </summary>
            public int FirstAtOrAfter(double at, double currentAt)
            {
                var low = 0;
                var high = Drawn;
                while (low < high)
                {
                    var mid = (low + high) / 2;
                    if (AtOf(mid, currentAt) < at) low = mid + 1;
                    else high = mid;
                }
                return low;
            }
        }

        /// <summary>
        /// To is the fixed End, or the later of the last stored time and the current time. From is
        /// StartedAt for an unbounded window, otherwise To minus Length but never before StartedAt.
        /// For example, StartedAt 1000, LastAt 5000, CurrentAt 6000 and Length 3600 give To 6000
        /// and From 2400.
        /// </summary>
        public sealed class View
        {
            public string Scope;
            public string Key;
            public Window Window;
            public Range Range { get { return Window.Preset ?? Range.All; } }
            public List<string> Metrics;
            public string MetricsKey;
            public double? StartedAt;
            public double? LastAt;
            public List<string> Available = new List<string>();
            public List<Series> Series = new List<Series>();
            public double? CurrentAt;
            public double ResolutionMs;
            public bool DiscontinuitiesDownsampled;
            /// <summary>
            /// Incremented on every merge, including appends that reuse the same object.
            /// </summary>
            public int Version;
            public DateTime FetchedAt;
            public double From { get { return Window.Length > 0 ? Math.Max(StartedAt ?? 0, To - Window.Length) : StartedAt ?? 0; } }
            public double To { get { return Window.End ?? Math.Max(LastAt ?? 0, CurrentAt ?? 0); } }
        }

        /// <summary>
        /// Running refreshes are never evicted, so more custom windows than this can stay for a
        /// while.
        /// </summary>
        const int KeptWindows = 6;

        readonly Dictionary<string, View> views = new Dictionary<string, View>();
        /// <summary>
        /// Shares one in-flight task per key, so repeated refreshes don't issue duplicate requests.
        /// </summary>
        readonly Dictionary<string, Task<View>> running = new Dictionary<string, Task<View>>();
        /// <summary>
        /// Custom window keys ordered from least to most recently refreshed.
        /// </summary>
        readonly List<string> windowKeys = new List<string>();
        WorldSession session;
        /// <summary>
        /// Starts at -1, so the first Reset with a null session matches and keeps the empty state.
        /// </summary>
        long generation = -1;
        /// <summary>
        /// Cuts each key at its last '|', which removes the metric list.
        /// </summary>
        public string KeysForTest { get { return string.Join("; ", views.Keys.Select(key => key.Substring(0, key.LastIndexOf('|')))); } }
        public int LastReplyBytes { get; private set; }
        public double LastRoundTripMs { get; private set; }

        public static long RangeMilliseconds(Range range)
        {
            switch (range)
            {
                case Range.Hour: return 3600000;
                case Range.Day: return 86400000;
                case Range.Week: return 7L * 86400000;
                default: return 0;
            }
        }

        public static int MaxPoints(Range range) { return range == Range.Week ? 1024 : 512; }

        public static int MaxPoints(Window window)
        {
            // Custom windows of up to 7.68e6 ms get 512 points and up to 1.536e7 ms get 1024,
            // which is 15 s per point at each limit; longer windows get 2048.
            return window.Preset != null ? MaxPoints(window.Preset.Value) :
                window.Length > 0 && window.Length <= 7.68e6 ? 512 :
                window.Length > 0 && window.Length <= 1.536e7 ? 1024 : 2048;
        }

        // Values at `from` and `to` for the tooltip's point-in-time read, which straddles
        // windows. Drawn value at/before `to`; nearest drawn value at/after `from` when
        // nothing precedes it.
        public static (double? at, double? value) WindowValues(Series series, double currentAt, double from, double to,
            Series context = null, double contextCurrentAt = 0)
        {
            // Falls back to the context series for the value held at `at`, or null when there is
            // none.
            double? Held(double at)
            {
                var index = context?.LastAtOrBefore(at, contextCurrentAt) ?? -1;
                return index >= 0 ? context.ValueOf(index) : default(double?);
            }

            // A missing series is replaced by the context series and its current time.
            if (series == null) { series = context; currentAt = contextCurrentAt; }
            if (series == null) return default((double?, double?));
            var last = series.LastAtOrBefore(to, currentAt);
            var held = last >= 0 ? series.ValueOf(last) : Held(to);
            // With no value at or before `to`, nothing is shown, and both elements are null.
            if (held == null) return default((double?, double?));
            var first = series.FirstAtOrAfter(from, currentAt);
            var afterFrom = first < series.Drawn && series.AtOf(first, currentAt) <= to;
            // A point in [from,to] starts the from-side reading when it opens a break or the
            // series begins at or after `from`, because any earlier value is not continuous with
            // it. A null FirstAt makes the comparison false.
            if (afterFrom && (series.Breaks.Contains(first) || series.FirstAt >= from))
                return (series.ValueOf(first), held);
            int index = series.LastAtOrBefore(from, currentAt);
            // Otherwise the value held at `from` is used, then the context's value, then the first
            // point in range, then the to-side value. The first element holds the from-side value
            // and the second the to-side value.
            return (index >= 0 ? (double?)series.ValueOf(index) : Held(from) ?? (afterFrom ? series.ValueOf(first) : held), held);
        }

        static string KeyOf(string scope, Window window, IEnumerable<string> metrics)
        {
            // Metric order is part of the key, so the same metrics in another order are cached
            // separately.
            return scope + "|" + window.Key + "|" + string.Join(",", metrics);
        }

        public View Get(WorldSession current, string scope, Range range, IReadOnlyList<string> metrics)
        {
            return Get(current, scope, Window.Of(range), metrics);
        }

        public View Get(WorldSession current, string scope, Window window, IReadOnlyList<string> metrics)
        {
            Reset(current);
            // Never fetches; returns null when nothing is cached, including right after Reset has
            // cleared the cache.
            return views.TryGetValue(KeyOf(scope, window, metrics), out var view) ? view : null;
        }

        // Finest resolution covering [from,to] — zoom renders the finest view known.
        public View Best(WorldSession current, string scope, IReadOnlyList<string> metrics, double from, double to)
        {
            Reset(current);
            var key = string.Join(",", metrics);
            View best = null;
            foreach (var view in views.Values)
            {
                if (view.Scope != scope || view.MetricsKey != key || view.StartedAt == null) continue;
                // Lets a view's edges miss the request by one resolution step, or by at least one
                // minute.
                var slack = Math.Max(view.ResolutionMs, 60000);
                // The request start is raised to the view's StartedAt, so a span that begins
                // before the world started can still match.
                if (view.From > Math.Max(from, view.StartedAt.Value) + slack || view.To < to - slack) continue;
                // A smaller resolution wins; on a tie, the narrower span wins.
                if (best == null || view.ResolutionMs < best.ResolutionMs ||
                    (view.ResolutionMs == best.ResolutionMs && view.To - view.From < best.To - best.From))
                    best = view;
            }
            return best;
        }

        void Reset(WorldSession current)
        {
            var currentGeneration = current != null ? current.Generation : -1;
            // Compares the session by reference as well as by generation; any change clears views,
            // running tasks and the window order.
            if (ReferenceEquals(current, session) && currentGeneration == generation) return;
            session = current;
            generation = currentGeneration;
            views.Clear();
            running.Clear();
            windowKeys.Clear();
        }

        public Task<View> Refresh(WorldSession current, string scope, Range range,
            IReadOnlyList<string> metrics, Func<JObject, bool> accept = null)
        {
            return Refresh(current, scope, Window.Of(range), metrics, accept);
        }

        public Task<View> Refresh(WorldSession current, string scope, Window window,
            IReadOnlyList<string> metrics, Func<JObject, bool> accept = null)
        {
            Reset(current);
            var key = KeyOf(scope, window, metrics);
            // A refresh already running for this key is returned as is, so callers await the same
            // result.
            if (running.TryGetValue(key, out var task)) return task;
            task = RefreshAsync(current, generation, key, scope, window, metrics.ToList(), accept);
            running[key] = task;
            return task;
        }

        async Task<View> RefreshAsync(WorldSession current, long startGeneration, string key,
            string scope, Window window, List<string> metrics, Func<JObject, bool> accept)
        {
            try
            {
                views.TryGetValue(key, out var cached);
                var windowMs = window.Length;
                var query = $"scope={scope}&metrics={Uri.EscapeDataString(string.Join(",", metrics))}&maxPoints={MaxPoints(window)}&format=columns&steps=tiered";
                // A fixed window asks for [End-Length, End] clamped at 0. An open bounded window
                // uses the server's current time, and its upper bound reaches one minute past it.
                if (window.End != null) query += $"&from={(long)Math.Max(0, window.End.Value - windowMs)}&to={(long)window.End.Value}";
                else if (windowMs > 0) { var now = current.ServerNowMs; query += $"&from={(long)Math.Max(0, now - windowMs)}&to={now + 60000}"; }
                double? after = null;
                // For incremental fetches, the latest stored time across series is floored to a
                // resolution boundary. For example, 125400 at 60000 ms resolution gives
                // after=120000, and Merge replaces the cached points from that point on.
                if (cached?.LastAt != null && cached.ResolutionMs > 0 && cached.Series.Any(s => s.Count > 0))
                {
                    var latest = cached.Series.Where(s => s.Count > 0).Max(s => s.At[s.At.Count - 1]);
                    after = Math.Floor(latest / cached.ResolutionMs) * cached.ResolutionMs;
                    query += $"&after={(long)after.Value}";
                }
                var watch = Stopwatch.StartNew();
                var reply = await current.Client.RequestAsync("GET", "history", null, current.Stopping, query);
                LastRoundTripMs = watch.Elapsed.TotalMilliseconds;
                // Counts characters of the compact JSON text, not encoded bytes.
                LastReplyBytes = reply.ToString(Newtonsoft.Json.Formatting.None).Length;
                // The session may have changed while awaiting, so a stale reply is rejected before
                // it touches the cache.
                if (!ReferenceEquals(current, session) || startGeneration != generation)
                    throw new InvalidOperationException("Project changed. Reopen the graphs.");
                if (accept != null && !accept(reply))
                    throw new InvalidOperationException("The server returned history for another project.");
                var view = Merge(cached, reply, key, scope, window, metrics, after);
                views[key] = view;
                // Only custom windows take part in eviction.
                if (window.Preset == null) KeepWindow(key);
                return view;
            }
            finally { if (ReferenceEquals(current, session)) running.Remove(key); }
        }

        /// <summary>
        /// Moves the key to the end, then evicts from the oldest end while over the limit, skipping
        /// keys with a running refresh.
        /// </summary>
        void KeepWindow(string key)
        {
            windowKeys.Remove(key);
            windowKeys.Add(key);
            for (var index = 0; windowKeys.Count > KeptWindows && index < windowKeys.Count;)
            {
                if (running.ContainsKey(windowKeys[index])) index++;
                else { views.Remove(windowKeys[index]); windowKeys.RemoveAt(index); }
            }
        }

        public static View Merge(View cached, JObject reply, string key, string scope,
            Range range, List<string> metrics, double? after)
        {
            return Merge(cached, reply, key, scope, Window.Of(range), metrics, after);
        }

        public static View Merge(View cached, JObject reply, string key, string scope,
            Window window, List<string> metrics, double? after)
        {
            // Timestamps are read only when the JSON token is numeric; any other type leaves them
            // null.
            var startedAt = reply["startedAt"]?.Type == JTokenType.Float || reply["startedAt"]?.Type == JTokenType.Integer ? (double?)reply["startedAt"] : default(double?);
            var lastAt = reply["lastAt"]?.Type == JTokenType.Float || reply["lastAt"]?.Type == JTokenType.Integer ? (double?)reply["lastAt"] : default(double?);
            var resolutionMs = (double?)reply["resolutionMs"] ?? 0;
            // Points are appended to the cached view only when it has the same start time and,
            // within half a millisecond, the same resolution; otherwise a fresh view replaces it.
            bool append = after != null && cached != null && cached.StartedAt == startedAt && Math.Abs(cached.ResolutionMs - resolutionMs) < 0.5;
            var view = append ? cached : new View { Scope = scope, Key = key, Window = window, Metrics = metrics, MetricsKey = string.Join(",", metrics) };
            view.StartedAt = startedAt;
            view.LastAt = lastAt;
            view.ResolutionMs = resolutionMs;
            view.Available = (reply["availableMetrics"] as JArray)?.Select(m => (string)m).ToList() ?? new List<string>();
            view.DiscontinuitiesDownsampled = (bool?)reply["discontinuitiesDownsampled"] == true;
            var current = reply["current"] as JObject;
            view.CurrentAt = current?["at"]?.Type == JTokenType.Float || current?["at"]?.Type == JTokenType.Integer ? (double?)current["at"] : default(double?);
            var values = current?["values"] as JObject;
            view.FetchedAt = DateTime.UtcNow;
            // Read after StartedAt, LastAt and CurrentAt are updated, so trimming uses the new
            // window bounds.
            var from = view.From;
            foreach (var part in (reply["series"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var id = (string)part["id"];
                var series = view.Series.FirstOrDefault(s => s.Id == id);
                if (series == null) { series = new Series { Id = id }; view.Series.Add(series); }
                series.Live = values?[id]?.Type == JTokenType.Float || values?[id]?.Type == JTokenType.Integer ? (double?)values[id] : default(double?);
                series.FirstAt = part["firstAt"]?.Type == JTokenType.Float || part["firstAt"]?.Type == JTokenType.Integer ? (double?)part["firstAt"] : default(double?);
                if (append)
                {
                    // Points at or after `after` are discarded, because the reply sends them
                    // again.
                    var index = series.At.FindIndex(at => at >= after.Value);
                    if (index >= 0) Truncate(series, index);
                }
                var ats = part["at"] as JArray;
                var deltas = part["value"] as JArray;
                // Break indices count within this reply's points and are moved to stored positions
                // as points are added.
                var breaks = new HashSet<int>((part["breaks"] as JArray)?.Select(b => (int)b) ?? Enumerable.Empty<int>());
                var at = 0.0;
                for (var flat = 0; flat < (ats?.Count ?? 0); flat++)
                {
                    // Times arrive as a first absolute value followed by differences, so
                    // [1000,60000,60000] becomes 1000, 61000 and 121000; values are stored as
                    // given.
                    at = flat == 0 ? (double)ats[0] : at + (double)ats[flat];
                    if (breaks.Contains(flat)) series.Breaks.Add(series.Count);
                    series.At.Add(at);
                    series.Value.Add((double)deltas[flat]);
                }
            }
            // Bounded windows drop points before From; a series with no point at or after From is
            // emptied.
            if (window.Length > 0)
                foreach (var series in view.Series)
                {
                    var count = series.At.FindIndex(at => at >= from);
                    if (count > 0) Drop(series, count);
                    else if (count < 0 && series.Count > 0) Truncate(series, 0);
                }
            // Keeps only requested metrics, in request order, which also drops cached series no
            // longer asked for.
            view.Series = view.Series.Where(s => metrics.Contains(s.Id)).OrderBy(s => metrics.IndexOf(s.Id)).ToList();
            view.Version++;
            return view;
        }

        /// <summary>
        /// Keeps the first `count` points and removes break indices at or beyond them.
        /// </summary>
        static void Truncate(Series series, int count)
        {
            series.At.RemoveRange(count, series.Count - count);
            series.Value.RemoveRange(count, series.Value.Count - count);
            series.Breaks.RemoveWhere(b => b >= count);
        }

        /// <summary>
        /// Removes the first `count` points and shifts the remaining break indices down by `count`.
        /// </summary>
        static void Drop(Series series, int count)
        {
            series.At.RemoveRange(0, count);
            series.Value.RemoveRange(0, count);
            var breaks = series.Breaks.Where(b => b >= count).Select(b => b - count).ToList();
            series.Breaks.Clear();
            series.Breaks.UnionWith(breaks);
        }
    }
}
