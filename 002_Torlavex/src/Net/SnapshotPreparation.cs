/*
 * Runs a list of named steps over a world's JSON to prepare a snapshot, on the calling thread or
 * on a worker. Add and Remove replace the step array under a lock instead of changing it, so a run
 * that is already going keeps the array it started with. Each run times every step and measures
 * the heap growth around it. A run that takes a second or more is logged, with its heavy steps and
 * the number of runs that overlapped it. While Recording is on, those numbers go into per-name
 * sample lists and a list of heavy moments. The Take methods hand over those lists and empty them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Torlavex.Net
{
    // Preparing a world snapshot: every registered step fills in its part of
    // the world's JSON. A step that throws logs one line and the others still
    // run. While Recording is on, each step's time and allocation is kept,
    // and steps that stand out are kept as heavy moments.
    public static class SnapshotPreparation
    {
        // One preparation slower than this is logged.
        public const double SlowMs = 1000;

        /// <summary>
        /// Serializes writers of steps only. Run reads the field without the lock, which works
        /// because the array it reads is never changed after it is stored.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Copy-on-write: every change builds a new array.
        /// </summary>
        static (string name, Action<JObject> step)[] steps
            = Array.Empty<(string, Action<JObject>)>();

        // Preparations running now.
        static int running;

        /// <summary>
        /// Volatile, so that worker threads see a change made on another thread without taking a
        /// lock.
        /// </summary>
        public static volatile bool Recording;

        /// <summary>
        /// Adding the same name or delegate twice is allowed, and both entries then run.
        /// </summary>
        public static void Add(string name, Action<JObject> step)
        {
            lock (gate)
                steps = new List<(string name, Action<JObject> step)>(steps) { (name, step) }
                    .ToArray();
        }

        /// <summary>
        /// Matches by delegate equality, not by name, and removes every entry with that delegate.
        /// </summary>
        public static void Remove(Action<JObject> step)
        {
            lock (gate)
            {
                List<(string name, Action<JObject> step)> remaining =
                    new List<(string name, Action<JObject> step)>(steps);
                remaining.RemoveAll(delegate ((string name, Action<JObject> step) entry)
                {
                    return entry.step == step;
                });
                steps = remaining.ToArray();
            }
        }

        // Prepares the world a reply carries, if it carries one.
        public static void RunOnReply(JObject reply)
        {
            // A null reply, or a "world" that is missing or not a JSON object, prepares nothing.
            JObject world = reply?["world"] as JObject;
            if (world != null) Run(world, "a reply's world");
        }

        // Prepares a world off the calling thread.
        public static Task PrepareAsync(JObject world, string what = "a client world")
            => Workers.Run(() =>
            {
                Run(world, what);
            });

        static void Run(JObject world, string what)
        {
            if (world == null)
                return;
            Stopwatch timer = Stopwatch.StartNew();
            // Increment returns the new count, so subtracting one gives the runs already going.
            // With 2 running, this run makes 3, and alreadyRunning is 2.
            int alreadyRunning = Interlocked.Increment(ref running) - 1;
            long hexesBefore = WorldCells.HexesMade;
            StringBuilder heavy = new StringBuilder();
            // GC.GetTotalMemory(false) does not force a collection, so this is the heap size as it
            // stands.
            long bytesBefore = HeapBytes();
            using (WorldCells.Share())
            {
                // foreach reads steps once, so a step added or removed during this run only
                // affects later runs.
                foreach ((string name, Action<JObject> step) in steps)
                {
                    Stopwatch mark = Stopwatch.StartNew();
                    long before = HeapBytes();
                    // A throwing step only logs a warning. Its time and allocation are still
                    // recorded, and the later steps still run.
                    try { step(world); }
                    catch (Exception error)
                    {
                        Debug.LogWarning("Preparing a world snapshot failed in '" + name + "': " +
                            error.GetType().Name + ": " + error.Message);
                    }
                    Record(name, mark.Elapsed.TotalMilliseconds);
                    // A collection during the step can shrink the heap and make this difference
                    // negative. RecordSize drops negative values.
                    RecordSize("allocated: " + name, HeapBytes() - before);
                    // Heavy steps are collected for the slow-run log even when Recording is off.
                    if (mark.Elapsed.TotalMilliseconds >= HeavyMs)
                        heavy.Append((heavy.Length > 0 ? ", " : "")
                            + name + " " + mark.Elapsed.TotalMilliseconds.ToString("0") + " ms");
                }
                // The counter drops before the log, so it counts only runs that are still inside
                // their steps.
                Interlocked.Decrement(ref running);
                // Logged only when the whole run took at least SlowMs. For example, 1240 ms logs,
                // while 990 ms does not.
                if (timer.Elapsed.TotalMilliseconds >= SlowMs)
                    Debug.Log("Snapshot preparation: " + what + " took " + timer.Elapsed.TotalMilliseconds.ToString("0") +
                        " ms (" + heavy + "); " + (WorldCells.HexesMade - hexesBefore) +
                        " hexes made as JSON meanwhile; " + alreadyRunning +
                        " other preparations were running when it started.");
                Record("all steps", timer.Elapsed.TotalMilliseconds);
                RecordSize("allocated: all steps", HeapBytes() - bytesBefore);
            }
        }

        // Keeps one step's time, by step name, while Recording is on.
        public static void Record(string name, double milliseconds)
        {
            // Nothing is kept while Recording is off.
            if (!Recording) return;
            lock (timings)
            {
                List<double> measured;
                if (!timings.TryGetValue(name, out measured))
                    timings[name] = measured = new List<double>();
                // After MaxRecorded samples for one name, further samples are dropped, but a slow
                // one still becomes a heavy moment.
                if (measured.Count < MaxRecorded) measured.Add(milliseconds);
            }
            // The heavy list has its own lock, taken after the timings lock is released.
            if (milliseconds >= HeavyMs) AddHeavy(name, milliseconds, 0);
        }

        static void AddHeavy(string name, double ms, double bytes)
        {
            lock (heavy)
            {
                // Once MaxHeavyKept moments are held, new ones are dropped until TakeHeavy empties
                // the list.
                if (heavy.Count < MaxHeavyKept)
                    heavy.Add((Stopwatch.GetTimestamp(), name, ms, bytes));
            }
        }

        // Notes a moment among the heavy ones while Recording is on.
        public static void Note(string text)
        {
            // A note is stored as a heavy moment with zero milliseconds and zero bytes.
            if (Recording) AddHeavy(text, 0, 0);
        }

        public static List<(long timestamp, string name, double ms, double bytes)> TakeHeavy()
        {
            List<(long timestamp, string name, double ms, double bytes)> taken;
            lock (heavy)
            {
                // Copied and cleared under one lock, so every moment is handed over exactly once.
                taken = new List<(long timestamp, string name, double ms, double bytes)>(heavy);
                heavy.Clear();
            }
            return taken;
        }
        public static long HeapBytes() => GC.GetTotalMemory(false);

        // Keeps one step's allocated bytes, by step name, while Recording is on.
        public static void RecordSize(string name, double bytes)
        {
            // Negative growth, where a collection ran during the step, is dropped.
            if (bytes < 0 || !Recording) return;
            lock (sizes)
            {
                List<double> measured;
                if (!sizes.TryGetValue(name, out measured))
                    sizes[name] = measured = new List<double>();
                if (measured.Count < MaxRecorded) measured.Add(bytes);
            }
            // HeavyBytes is 4 × 1024 × 1024 = 4,194,304 bytes.
            if (bytes >= HeavyBytes) AddHeavy(name, 0, bytes);
        }

        static readonly Dictionary<string, List<double>> sizes = new Dictionary<string, List<double>>();

        public static Dictionary<string, List<double>> TakeSizes()
        {
            lock (sizes)
            {
                // The returned lists are the same objects as before, but clearing the map means
                // later samples go into new lists. The caller's lists stay unchanged.
                Dictionary<string, List<double>> taken = new Dictionary<string, List<double>>(sizes);
                sizes.Clear();
                return taken;
            }
        }

        public static Dictionary<string, List<double>> TakeTimings()
        {
            lock (timings)
            {
                // Works the same way as TakeSizes: the lists move to the caller, and the map
                // starts empty.
                Dictionary<string, List<double>> taken = new Dictionary<string, List<double>>(timings);
                timings.Clear();
                return taken;
            }
        }

        static readonly Dictionary<string, List<double>> timings = new Dictionary<string, List<double>>();

        static readonly List<(long timestamp, string name, double ms, double bytes)> heavy
            = new List<(long timestamp, string name, double ms, double bytes)>();

        // A step at least this slow is a heavy moment.
        public const double HeavyMs = 50;
        // A step that allocates at least this much is a heavy moment.
        public const double HeavyBytes = 4 * 1024 * 1024;

        // Caps on the samples kept per name and on the heavy moments kept.
        const int MaxRecorded = 100_000;
        const int MaxHeavyKept = 10_000;
    }
}
