/*
 * Collapses download requests with the same key into one shared job, orders jobs by priority and
 * then by arrival, and runs at most Lanes of them at once. Throughout, a lower PackPriority value
 * is treated as more urgent. Want, Raise and Release change a job's requesters and priority under
 * one lock. Pump then chooses what starts, and cancels running prefetches while any unfinished job
 * is more urgent than Prefetch. Run executes the job's work delegate and feeds progress into
 * shared counters. It then either parks a preempted job or completes the job's task and removes
 * it, and finally calls Pump again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Torlavex.Packs
{
    /// <summary>
    /// One queue for background pack downloads, so that the work which decides what
    /// a player waits for SEES the rest of the work. At most `Lanes` packs download
    /// at once, in the order the player needs them, and a prefetch gives up its lane
    /// while a pack someone is waiting on is still unfinished.
    /// </summary>
    public static class PackQueue
    {
        /// <summary>
        /// Read only when Pump starts jobs, so lowering it does not stop work that is already
        /// running.
        /// </summary>
        public static int Lanes = 3;

        public sealed class Job
        {
            public string Key;
            public string Label;
            public string Bundle;
            public long Bytes;
            /// <summary>Bytes received so far. Read across threads, so Interlocked.</summary>
            public long Done;
            /// <summary>Where the player's attention is now; lowered as readers leave.</summary>
            public PackPriority Priority;
            /// <summary>The host that actually answered.</summary>
            public string Host;
            /// <summary>Why the last attempt failed, while it is being retried.</summary>
            public string Waiting;
            /// <summary>Whether a pack is downloading RIGHT NOW, as opposed to waiting in line.</summary>
            public bool Started;
            /// <summary>
            /// Set once the work has ended in success or failure, under the same lock that removes
            /// the job from the table.
            /// </summary>
            public bool Finished;
            internal int Order;
            /// <summary>
            /// Continuations run asynchronously, so completing the task in Run does not run
            /// waiters' code inline on that thread.
            /// </summary>
            internal readonly TaskCompletionSource<string> Result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Holds each requester's most urgent priority; Release recomputes Priority from these
            /// values.
            /// </summary>
            internal readonly Dictionary<object, PackPriority> Wanted = new Dictionary<object, PackPriority>();
            internal Func<CancellationToken, Action<long>, Action<string>, Task<string>> Work;
            /// <summary>Cancels ONLY this attempt, for a lane a more urgent pack needs.</summary>
            internal CancellationTokenSource Stop;
            /// <summary>
            /// Pump sets this before it cancels Stop, and Run uses it to tell a lane being taken
            /// back apart from any other cancellation.
            /// </summary>
            internal bool Preempted;
            /// <summary>When it asked to be downloaded, and when it got a lane, on a
            /// MONOTONIC clock.</summary>
            internal float QueuedAt;
            internal float StartedAt;
            /// <summary>Lane-seconds spent downloading.</summary>
            public float Seconds;
            /// <summary>How this pack was FIRST ASKED FOR, which is what the report is about.</summary>
            public PackPriority FirstPriority;

            public Task<string> Task { get { return Result.Task; } }

            /// <summary>Whether to put this pack in the download statistics.</summary>
            public bool CountInStats = true;

            /// <summary>The pack is a mandatory STARTUP dependency.</summary>
            public bool Persistent;
        }

        static readonly object gate = new object();
        static readonly long origin = Stopwatch.GetTimestamp();
        static readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>(StringComparer.Ordinal);
        static int order;

        public static bool Busy(string key) { lock (gate) return jobs.ContainsKey(key); }

        public static Job Find(string key)
        {
            lock (gate)
            {
                Job j;
                return jobs.TryGetValue(key, out j) ? j : null;
            }
        }

        /// <summary>Bytes a queued job has received so far, or -1 if there is no such job.</summary>
        public static long DoneOf(string key)
        {
            lock (gate)
            {
                Job j;
                // Finished jobs are removed at once, so this returns -1 after completion as well
                // as before any request.
                return jobs.TryGetValue(key, out j) ? Interlocked.Read(ref j.Done) : -1;
            }
        }

        static long received;
        /// <summary>Cumulative bytes received from every download, including those
        /// that have finished.</summary>
        public static long Received => Interlocked.Read(ref received);

        public static List<Job> Snapshot()
        {
            lock (gate) return jobs.Values.ToList();
        }

        /// <summary>
        /// Ask for a bundle, or support a request already open. Asking twice must not
        /// download twice. Re-asking at a HIGHER priority can only raise the job.
        /// </summary>
        public static Job Want(string key, string label, string bundle, long bytes,
            PackPriority priority, object who, bool persistent,
            Func<CancellationToken, Action<long>, Action<string>, Task<string>> work,
            bool countInStats = true)
        {
            Job job;
            lock (gate)
            {
                // A key already in the table, started or not, gets the existing job, and the
                // label, bytes and work of the new call are ignored.
                if (!jobs.TryGetValue(key, out job))
                {
                    job = new Job
                    {
                        Key = key, Label = label, Bundle = bundle, Bytes = bytes,
                        Priority = priority, FirstPriority = priority, Persistent = persistent, Work = work, Order = order++,
                        QueuedAt = Now, CountInStats = countInStats,
                    };
                    jobs[key] = job;
                }
                else if (job.FirstPriority == PackPriority.Prefetch && priority < PackPriority.Prefetch)
                {
                    // A prefetch asked for again by a reader, which now waits on it.
                    bool alone = job.Wanted.Values.All(p => p == PackPriority.Prefetch);
                    // Counted only while every current requester is a prefetch, so a second
                    // waiting reader does not count the same job again.
                    if (alone) PackStats.Joined();
                }
                PackPriority previous;
                // Keeps the more urgent of this requester's old and new priorities, so asking
                // again at lower urgency never weakens an earlier request.
                job.Wanted[who] = job.Wanted.TryGetValue(who, out previous) && previous < priority ? previous : priority;
                if (priority < job.Priority) job.Priority = priority;
            }
            Pump();
            return job;
        }

        /// <summary>
        /// A book is opening, so every pack it already wants rises to the given priority.
        /// </summary>
        public static void Raise(object who, PackPriority priority)
        {
            lock (gate)
            {
                foreach (Job job in jobs.Values)
                {
                    PackPriority mine;
                    // Skips jobs this requester never asked for, and never lowers urgency.
                    if (!job.Wanted.TryGetValue(who, out mine) || priority >= mine) continue;
                    job.Wanted[who] = priority;
                    if (priority < job.Priority) job.Priority = priority;
                }
            }
            Pump();
        }

        /// <summary>
        /// Let go of a request, because the opening it was for can finish without
        /// it. The job itself is kept, at the priority its remaining readers need.
        /// </summary>
        public static void Release(Job job, object who)
        {
            lock (gate)
            {
                if (!job.Wanted.Remove(who)) return;
                // With nobody left, the job falls back to Prefetch whatever it was first asked as.
                // No Pump follows here, so a running job keeps its lane until a later Pump
                // preempts it.
                job.Priority = job.Wanted.Count == 0
                    ? PackPriority.Prefetch
                    : job.Wanted.Values.Min();
            }
        }

        /// <summary>Seconds on the monotonic Stopwatch clock, usable from any thread.</summary>
        static float Now => (float)((double)(Stopwatch.GetTimestamp() - origin) / Stopwatch.Frequency);

        static void Pump()
        {
            List<Job> starting = new List<Job>();
            lock (gate)
            {
                // A preempted job still counts as using a lane until its Run clears Started.
                int active = jobs.Values.Count(j => j.Started && !j.Finished);
                // A parked prefetch shows up here again once Run resets Started, and it keeps its
                // original Order.
                List<Job> pending = jobs.Values.Where(j => !j.Started)
                    .OrderBy(j => j.Priority).ThenBy(j => j.Order).ToList();
                // While a pack someone waits on is unfinished, prefetches neither start
                // nor keep their lanes.
                bool held = jobs.Values.Any(j => j.Priority < PackPriority.Prefetch && !j.Finished);
                foreach (Job job in pending)
                {
                    if (active >= Lanes) break;
                    // The list is sorted by priority, so once a prefetch is reached while held,
                    // nothing after it may start. Example: with Lanes at 3, two prefetches running
                    // and a reader's pack queued, the reader's pack takes the third lane and both
                    // prefetches are cancelled below.
                    if (held && job.Priority == PackPriority.Prefetch) break;
                    job.Started = true;
                    job.Preempted = false;
                    // Each start gets a fresh token, because a preemption may already have
                    // cancelled the previous one.
                    job.Stop = new CancellationTokenSource();
                    job.StartedAt = Now;
                    starting.Add(job);
                    active++;
                }
                if (held)
                {
                    // The Preempted test leaves out jobs that are already cancelled but not yet
                    // parked by Run, so each job is cancelled only once.
                    foreach (Job running in jobs.Values.Where(j => j.Started && !j.Finished && !j.Preempted && j.Priority == PackPriority.Prefetch))
                    {
                        running.Preempted = true;
                        running.Stop.Cancel();
                    }
                }
            }
            // Runs after the lock is released, so the work delegate never starts while gate is
            // held. Outcomes reach callers through each job's Result.
            foreach (Job job in starting) Run(job);
        }

        static async Task Run(Job job)
        {
            string host = null;
            Exception failure = null;
            bool stopped = false;
            try
            {
                host = await job.Work(job.Stop.Token,
                    bytes =>
                    {
                        // Progress reports are cumulative byte counts. Reports of 100 and then 250
                        // set Done to 250 and add 150 to the total; any report not above Done,
                        // such as a later 200, is ignored.
                        long previous = Interlocked.Read(ref job.Done);
                        if (bytes <= previous) return;
                        Interlocked.Exchange(ref job.Done, bytes);
                        Interlocked.Add(ref received, bytes - previous);
                    },
                    problem => job.Waiting = problem);
            }
            catch (OperationCanceledException) when (job.Preempted)
            {
                stopped = true;
            }
            catch (Exception exception)
            {
                // Any other exception fails the job, including a cancellation that Pump did not
                // cause.
                failure = exception;
            }
            lock (gate)
            {
                // Adds up across preempted attempts, so Seconds is total lane time rather than
                // time since QueuedAt.
                job.Seconds += Now - job.StartedAt;
                job.Waiting = null;
                if (stopped)
                {
                    job.Started = false;
                    // It keeps its place in `jobs`: what it has received is kept, and it
                    // continues when a lane is free.
                }
                else
                {
                    job.Finished = true;
                    job.Host = host;
                    // Removing the key means a later Want with the same key starts a new job.
                    Job current;
                    if (jobs.TryGetValue(job.Key, out current) && current == job) jobs.Remove(job.Key);
                }
            }
            if (stopped)
            {
                UnityEngine.Debug.Log(string.Format("Packs: {0}: a more urgent download needed the lane; this prefetch continues later ({1} of {2} MB here).",
                    job.Label, job.Done >> 20, job.Bytes >> 20));
            }
            else if (failure != null)
            {
                // The task is completed outside the lock, after the job has left the table.
                job.Result.TrySetException(failure);
            }
            else
            {
                // How it went, for the statistics: whether it was asked for or
                // prefetched, how long it took, and from which host.
                if (job.CountInStats) PackStats.Downloaded(job);
                job.Result.TrySetResult(host);
            }
            Pump();
        }

        /// <summary>For the editor windows, which re-enter Play Mode.</summary>
        public static void Reset()
        {
            lock (gate)
            {
                foreach (Job j in jobs.Values) j.Result.TrySetCanceled();
                jobs.Clear();
            }
        }
    }
}
