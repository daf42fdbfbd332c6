using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Unity.Profiling;

namespace Torlavex
{
    // The main thread builds and uploads; workers get the pure computation. Ask Available before
    // converting serial work to a task. Every body run here gets its own profiler marker.
    public static class Workers
    {
        // Whether this was compiled for the editor.
        const bool InEditor =
#if UNITY_EDITOR
            true;
#else
            false;
#endif
        public static bool Available => true;

        public static Task<T> Run<T>(Func<T> work)
        {
            var marker = MarkerOf(work);
            Func<T> marked = () => { using (marker.Auto()) return work(); };
            return Available ? Task.Run(marked)
                             : Task.FromResult(marked());
        }

        // How long a queued background task waited before a worker picked it up, and how long it ran.
        // Both are wall-clock, so a task that waited behind other work says so instead of looking slow.
        public sealed class Timing
        {
            public double WaitedMs;
            // Measured where the work runs: while it runs it holds that thread, so this is a real
            // measure of how much capacity it consumed.
            public double RanMs;
            public override string ToString() =>
                $"waited {WaitedMs.ToString("0", System.Globalization.CultureInfo.InvariantCulture)} ms, " +
                $"ran {RanMs.ToString("0", System.Globalization.CultureInfo.InvariantCulture)} ms";
        }

        public static Task Run(Action work)
        {
            var marker = MarkerOf(work);
            if (Available) return Task.Run(() => { using (marker.Auto()) work(); });
            using (marker.Auto()) work();      // no workers: run here, but leave the code's mark
            return Task.CompletedTask;
        }

        // A reading of how busy the machine was. None is available here, so it is absent rather than
        // guessed at.
        public static double? CpuLoadAverage()
        {
            return null;
        }

        // As Run(Action) but reports how the time passed. For a recorded build, where the work waited
        // matters as much as the work itself.
        public static Task Run(Action work, Timing timing)
        {
            var marker = MarkerOf(work);
            var queued = Stopwatch.GetTimestamp();
            Action timed = () =>
            {
                var started = Stopwatch.GetTimestamp();
                timing.WaitedMs = (started - queued) * 1000.0 / Stopwatch.Frequency;
                using (marker.Auto()) work();
                timing.RanMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            };
            if (Available) return Task.Run(timed);
            timed();
            return Task.CompletedTask;
        }

        public static Task<T> Run<T>(Func<T> work, Timing timing)
        {
            var marker = MarkerOf(work);
            var queued = Stopwatch.GetTimestamp();
            Func<T> timed = () =>
            {
                var started = Stopwatch.GetTimestamp();
                timing.WaitedMs = (started - queued) * 1000.0 / Stopwatch.Frequency;
                T result;
                using (marker.Auto()) result = work();
                timing.RanMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
                return result;
            };
            if (!Available) return Task.FromResult(timed());
            return Task.Run(timed);
        }

        // The first items of a loop run on the calling thread: feeding the pool costs as much as the
        // work. Settable, for a benchmark whose per-item work is heavy enough that the default would
        // hold too many back.
        public static int FirstRunItems { get; set; } = 16;
        public static double FirstRunMs { get; set; } = 10;

        // One profiler row per body, so a profile shows the work on the workers beside the main
        // thread's wait for it.
        static readonly ConcurrentDictionary<MethodInfo, ProfilerMarker> markers = new ConcurrentDictionary<MethodInfo, ProfilerMarker>();

        static ProfilerMarker MarkerOf(Delegate body) => markers.GetOrAdd(body.Method,
            method => new ProfilerMarker("Worker " + NameOf(method)));

        // Compiler-generated closure types and lambda bodies carry names in angle brackets, so the
        // declaring type is walked out to the code's own type and the body takes the name the code
        // gave its method.
        public static string NameOf(MethodInfo method)
        {
            var declaring = method.DeclaringType;
            while (declaring != null && declaring.IsNested && declaring.Name.StartsWith("<", StringComparison.Ordinal))
                declaring = declaring.DeclaringType;
            var own = method.Name;
            if (own.StartsWith("<", StringComparison.Ordinal))          // a compiler-named body
            {
                var end = own.IndexOf('>');
                if (end > 1) own = own.Substring(1, end - 1);           // the name the code gave it
            }
            return (declaring?.Name ?? "?") + "." + own;
        }

        // The first call of each body runs up to FirstRunItems inline, while the caller waits anyway;
        // later calls run one inline before the pool takes the rest. The pool itself is warmed once.
        static readonly ConcurrentDictionary<MethodInfo, bool> ran = new ConcurrentDictionary<MethodInfo, bool>();
        static readonly object warming = new object();
        static volatile bool warm;

        static bool FirstRun(Delegate body) => ran.TryAdd(body.Method, true);

        public static void For(int fromInclusive, int toExclusive, Action<int> body, int maxThreads = -1)
        {
            if (fromInclusive >= toExclusive) return;                   // an empty range spawns the pool for nothing
            var marker = MarkerOf(body);
            Action<int> timed = i => { using (marker.Auto()) body(i); };
            var done = RunFirst(fromInclusive, toExclusive, timed, FirstRun(body));
            if (done < toExclusive)
            {
                WarmParallel();
                var options = new ParallelOptions { MaxDegreeOfParallelism = maxThreads };
                Parallel.For(done, toExclusive, options, timed);
            }
        }

        public static void For<TLocal>(int fromInclusive, int toExclusive,
            Func<TLocal> local, Func<int, TLocal, TLocal> body)
        {
            if (fromInclusive >= toExclusive) return;
            var marker = MarkerOf(body);
            Func<int, ParallelLoopState, TLocal, TLocal> marked =
                (i, _, state) => { using (marker.Auto()) return body(i, state); };
            // The first iterations run before Parallel.For starts, with an accumulator of their own,
            // as one thread of the loop would.
            var first = local();
            var done = RunFirst(fromInclusive, toExclusive, i => { first = marked(i, null, first); },
                FirstRun(body));
            if (done < toExclusive)
            {
                WarmParallel();
                Parallel.For(done, toExclusive, local, marked, _ => { });
            }
        }

        // Runs from the start, inline, until either enough items are done or FirstRunMs has passed,
        // and says how many it did. The deadline matters because one item can be as long as you care
        // to make it.
        static int RunFirst(int fromInclusive, int toExclusive, Action<int> body, bool firstRun)
        {
            var already = firstRun ? FirstRunItems : 1;
            // Without workers everything runs here, with no deadline.
            var keep = Available && toExclusive - fromInclusive > already;
            var limit = keep ? fromInclusive + already : toExclusive;
            var deadline = Stopwatch.GetTimestamp() + (long)(FirstRunMs / 1000.0 * Stopwatch.Frequency);
            var index = fromInclusive;
            do body(index++);
            while (index < limit && (!Available || Stopwatch.GetTimestamp() < deadline));
            return index;
        }

        // The first loop Parallel.For builds is the costly one. So both overloads are run once on a
        // single worker, throwaway, before the first real loop; what they compute is discarded.
        static void WarmParallel()
        {
            if (warm) return;
            lock (warming)
            {
                if (warm) return;
                var one = new ParallelOptions { MaxDegreeOfParallelism = 1 };
                Parallel.For(0, 2, one, _ => { });
                Parallel.For(0, 2, one, () => (object)null, (i, state, s) => s, _ => { });
                warm = true;
            }
        }
    }
}
