/*
 * Gathers Unity log output and background task faults into the material an error report needs.
 * Every log line passes through OnLog, which keeps a short list for reports and a longer,
 * byte-capped list with timestamps, tallies recent errors by message, and hands each error or
 * exception whose message and stack were never seen before to ErrorReport. Task faults nobody
 * observed are marked observed. When they arrive on another thread, they wait in a bounded queue
 * until the main thread drains it through a posted callback or the per-frame poll. The hidden host
 * object created by Install owns the main thread identity, which Awake, Start, OnApplicationQuit
 * and OnDestroy keep current.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Torlavex
{
    /// <summary>
    /// Catches what the player would otherwise never see: an exception thrown
    /// inside an event, coroutine or input callback, which Unity logs and
    /// swallows. Installed at game start in a player, it keeps the last log
    /// lines for reports, reports each distinct error or exception once, and
    /// reports background task faults nobody observed. Performance lines may be
    /// longer than other lines before they are cut.
    /// </summary>
    public sealed class ErrorLog : MonoBehaviour
    {
        /// <summary>
        /// Log messages beginning with any of these exact, case-sensitive prefixes get
        /// PerfLineLimit instead of LogLineLimit in the report lines.
        /// </summary>
        static readonly string[] PerfLinePrefixes = {
            "Performance:", "Perf report:", "Automatic quality:", "Frame pacing:",
            "Long travel frame:"
        };
        /// <summary>
        /// The short list holds at most 50 entries of at most 300 characters each; it is the
        /// snapshot attached to each report sent from OnLog.
        /// </summary>
        const int LogLinesKept = 50, LogLineLimit = 300;
        public const int PerfLineLimit = 4000;

        static readonly List<string> lines = new List<string>(LogLinesKept);
        static readonly HashSet<string> sentSignatures = new HashSet<string>();
        static bool installed;

        /// <summary>
        /// Picks the cut length from the message alone, not the formatted line: "Frame pacing: 42
        /// ms" gives 4000 and "Missing texture" gives 300. The message must not be null, so
        /// KeepForReports replaces null with an empty string before calling.
        /// </summary>
        public static int ReportLimit(string condition)
        {
            foreach (var p in PerfLinePrefixes)
            {
                if (condition.StartsWith(p, StringComparison.Ordinal)) return PerfLineLimit;
            }
            return LogLineLimit;
        }
        public const int ReportLinesKept = 2000;
        public const int ReportBytesKept = 512 * 1024;
        public const int RecentErrorsKept = 10;
        /// <summary>
        /// Each kept line carries its UTF-8 byte count, so dropping it from the front subtracts
        /// exactly what was added to reportBytes.
        /// </summary>
        static readonly Queue<(string line, int bytes)> reportLines = new Queue<(string, int)>();
        static readonly List<RecentError> recentErrors = new List<RecentError>();
        /// <summary>
        /// Running total of the bytes in reportLines; it must change with every Enqueue and
        /// Dequeue, or the byte cap drifts.
        /// </summary>
        static int reportBytes;

        /// <summary>
        /// Returns a new list, oldest first, so callers can hold it while logging continues.
        /// </summary>
        public static List<string> RecentLines()
        {
            var result = new List<string>(reportLines.Count);
            foreach (var line in reportLines) result.Add(line.line);
            return result;
        }

        /// <summary>
        /// The list is a copy, but its RecentError objects are the live ones that later repeats of
        /// the same error keep updating.
        /// </summary>
        public static List<RecentError> RecentErrors() => new List<RecentError>(recentErrors);

        /// <summary>
        /// One distinct error by type and message, with when it was first and last seen and how
        /// many times.
        /// </summary>
        public sealed class RecentError
        {
            public string Type;
            public string Message;
            public string Stack;
            public DateTime First;
            public DateTime Last;
            public int Count;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Runs once, and only in a playing player build; in the editor nothing is hooked.
            if (installed || !Application.isPlaying || Application.isEditor) return;
            installed = true;
            // The main thread identity is recorded before the task hook goes in, so a fault raised
            // right after hooking already has a thread to be queued for.
            lock (unobservedQueueGate)
            {
                mainThreadId = Environment.CurrentManagedThreadId;
                mainContext = SynchronizationContext.Current;
                hasMainThreadPump = true;
            }
            Application.logMessageReceived += OnLog;
            InstallUnobservedTaskHook();
            CrashReport.Install();
            // The host is hidden and survives scene loads; AddComponent runs its Awake at once,
            // which makes it the active host.
            var host = new GameObject("Error log") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(host);
            host.AddComponent<ErrorLog>();
        }

        void OnApplicationPause(bool paused) => CrashReport.Paused(paused);

        /// <summary>A native crash is the silent kind: nothing managed survives to
        /// report it, so the evidence has to be pasted by hand. -forceCrash fails a
        /// player once to prove the path works end to end, without a build that
        /// crashes on its own. Delayed, because a crash during loading proves nothing.</summary>
        static System.Collections.IEnumerator ForceCrashAfterDelay()
        {
            Debug.LogWarning("Error log: -forceCrash will force a native crash in 3 s, to test crash reporting.");
            yield return new WaitForSeconds(3f);
            UnityEngine.Diagnostics.Utils.ForceCrash(UnityEngine.Diagnostics.ForcedCrashCategory.AccessViolation);
        }

        /// <summary>
        /// Every log line lands here. Lines from ErrorReport or its notices are still kept for
        /// reports, but they are neither counted as recent errors nor reported, which stops a
        /// report's own logging from feeding itself.
        /// </summary>
        static void OnLog(string condition, string stackTrace, LogType type)
        {
            var line = $"[{type}] {condition}";
            // The short list always uses the 300-character cut, even for performance lines.
            lines.Add(line.Length > LogLineLimit ? line.Substring(0, LogLineLimit) : line);
            while (lines.Count > LogLinesKept) lines.RemoveAt(0);
            var ownLine = ErrorReport.IsEmittingInternalLog || ErrorReport.IsOwnLogLine(condition);
            KeepForReports(DateTime.Now, condition, stackTrace, type, recordError: !ownLine);
            // Every pasted log otherwise reports itself, repeatedly, and the one
            // real line scrolls away. Only errors and exceptions are reports;
            // warnings ride along in the lines above.
            if (ownLine) return;
            if (type != LogType.Error && type != LogType.Exception) return;
            // Deduplication lasts for the whole session: once a signature is added, the same
            // message and stack are never reported again.
            var signature = Signature(condition, stackTrace);
            if (!sentSignatures.Add(signature)) return;
            // The report gets a copy of the short list, so later lines do not change what was
            // sent.
            ErrorReport.Report(type == LogType.Exception ? "exception" : "unity-error",
                        condition, stackTrace, new List<string>(lines));
        }

        internal static void ReceiveLogForTest(string condition, string stackTrace, LogType type) => OnLog(condition, stackTrace, type);

        /// <summary>
        /// Public so other code can add lines with its own timestamp. The line is stamped with the
        /// given time and cut by ReportLimit. Older lines are then dropped while more than 2000 are
        /// kept, or while their bytes plus one byte per gap between lines exceed 512 KiB; the
        /// newest line is never dropped.
        /// </summary>
        public static void KeepForReports(DateTime at, string condition, string stackTrace, LogType type, bool recordError = true)
        {
            condition = condition ?? "";
            var line = $"{at:HH:mm:ss} [{type}] {condition}";
            var limit = ReportLimit(condition);
            var kept = line.Length > limit ? line.Substring(0, limit) : line;
            var bytes = Encoding.UTF8.GetByteCount(kept);
            reportLines.Enqueue((kept, bytes));
            reportBytes += bytes;
            // Example: with 2000 lines already kept, a new one makes 2001 and the oldest goes,
            // whatever the byte total.
            while (reportLines.Count > ReportLinesKept || reportLines.Count > 1 && reportBytes + reportLines.Count - 1 > ReportBytesKept)
            {
                reportBytes -= reportLines.Dequeue().bytes;
            }
            if (!recordError || type != LogType.Error && type != LogType.Exception) return;
            // Errors are matched on type and the first 1000 characters of the message; the stack
            // is kept from the first sighting only.
            var message = condition.Length > 1000 ? condition.Substring(0, 1000) : condition;
            var existing = recentErrors.Find(error => error.Type == type.ToString() && error.Message == message);
            // A repeat moves to the end, so the list stays ordered by last sighting and trimming
            // from the front drops the error seen least recently.
            if (existing != null)
            {
                existing.Count++;
                existing.Last = at;
                recentErrors.Remove(existing);
                recentErrors.Add(existing);
                return;
            }
            var stack = stackTrace ?? "";
            recentErrors.Add(new RecentError
            {
                Type = type.ToString(), Message = message,
                Stack = stack.Length > ReportLinesKept ? stack.Substring(0, ReportLinesKept) : stack,
                First = at, Last = at, Count = 1
            });
            while (recentErrors.Count > RecentErrorsKept) recentErrors.RemoveAt(0);
        }

        /// <summary>
        /// SHA-256 of message and stack joined by a newline, in Base64, so identical errors from
        /// the same place share one short key whatever their length.
        /// </summary>
        static string Signature(string message, string stack)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(message + "\n" + stack)));
        }

        static readonly object unobservedHookGate = new object();
        static readonly object unobservedQueueGate = new object();
        /// <summary>
        /// Faults raised off the main thread wait here; pendingUnobservedCount mirrors the queue's
        /// size so Update can poll without taking the lock.
        /// </summary>
        static readonly Queue<Exception> pendingUnobserved = new Queue<Exception>();
        static int pendingUnobservedCount;
        /// <summary>
        /// At most 64 faults wait, and the oldest are dropped first; notice log details are cut to
        /// 200 characters.
        /// </summary>
        const int PendingUnobservedLimit = 64;
        const int UnobservedDetailLimit = 200;
        static bool unobservedTaskHookInstalled;
        /// <summary>
        /// mainThreadId, mainContext and hasMainThreadPump are written together under
        /// unobservedQueueGate. When hasMainThreadPump is false, nothing will drain the queue, so
        /// faults are reported on the thread that raised them.
        /// </summary>
        static volatile int mainThreadId;
        static SynchronizationContext mainContext;
        static volatile bool hasMainThreadPump;
        /// <summary>
        /// The host whose lifetime controls hasMainThreadPump; only that host switches the pump
        /// off.
        /// </summary>
        static ErrorLog activeHost;
        public const string UnobservedTaskNoticeKey = "unobserved-task";
        public const string UnobservedTaskNoticeText =
            "A background task failed unexpectedly. Check the error log for details.";

        internal static bool IsUnobservedTaskHookInstalled
        {
            get
            {
                lock (unobservedHookGate) return unobservedTaskHookInstalled;
            }
        }

        /// <summary>
        /// Guarded by its own lock, so repeated calls never add the handler twice.
        /// </summary>
        internal static void InstallUnobservedTaskHook()
        {
            lock (unobservedHookGate)
            {
                if (unobservedTaskHookInstalled) return;
                TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
                unobservedTaskHookInstalled = true;
            }
        }

        internal static void UninstallUnobservedTaskHook()
        {
            lock (unobservedHookGate)
            {
                if (!unobservedTaskHookInstalled) return;
                TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
                unobservedTaskHookInstalled = false;
            }
        }

        internal static void HandleUnobservedTaskExceptionForTest(UnobservedTaskExceptionEventArgs args)
            => OnUnobservedTaskException(null, args);

        internal static void SetMainThreadPumpForTest(bool active, SynchronizationContext context = null)
        {
            lock (unobservedQueueGate)
            {
                hasMainThreadPump = active;
                mainThreadId = active ? Environment.CurrentManagedThreadId : 0;
                mainContext = active ? context : null;
            }
        }

        /// <summary>
        /// Marks the fault observed before any reporting, so a failure while reporting still leaves
        /// it handled. Off the main thread, while a pump is active, the fault is queued; on the
        /// main thread, or with no pump, it is reported at once.
        /// </summary>
        static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs args)
        {
            if (args == null) return;
            args.SetObserved();
            try
            {
                var flattened = UnwrapUnobserved(args.Exception);
                if (hasMainThreadPump && Environment.CurrentManagedThreadId != mainThreadId &&
                    TryEnqueueUnobserved(flattened))
                {
                    return;
                }
                ReportUnobservedTaskException(flattened);
            }
            catch (Exception)
            {
                // Reporting an observed exception must never destabilize the runtime.
            }
        }

        /// <summary>
        /// Returns false only when the pump went away after the caller's check, so the caller
        /// reports directly. The context is read inside the lock but posted to outside it.
        /// </summary>
        static bool TryEnqueueUnobserved(Exception exception)
        {
            SynchronizationContext context;
            lock (unobservedQueueGate)
            {
                if (!hasMainThreadPump) return false;
                while (pendingUnobserved.Count >= PendingUnobservedLimit) pendingUnobserved.Dequeue();
                pendingUnobserved.Enqueue(exception);
                Volatile.Write(ref pendingUnobservedCount, pendingUnobserved.Count);
                context = mainContext;
            }
            if (context != null)
            {
                try
                {
                    // Several posts may run; a drain that finds the queue empty just returns.
                    context.Post(_ => DrainUnobservedTaskExceptions(), null);
                }
                catch (Exception)
                {
                    // The main thread Update poll will drain the queue.
                }
            }
            return true;
        }

        /// <summary>
        /// Takes the whole queue under the lock and reports outside it, so logging, which passes
        /// through OnLog and FailureNotice, never runs while the lock is held. One failing report
        /// does not stop the rest.
        /// </summary>
        internal static void DrainUnobservedTaskExceptions()
        {
            List<Exception> batch;
            lock (unobservedQueueGate)
            {
                if (pendingUnobserved.Count == 0)
                {
                    Volatile.Write(ref pendingUnobservedCount, 0);
                    return;
                }
                batch = new List<Exception>(pendingUnobserved.Count);
                while (pendingUnobserved.Count > 0) batch.Add(pendingUnobserved.Dequeue());
                Volatile.Write(ref pendingUnobservedCount, 0);
            }
            foreach (var exception in batch)
            {
                try
                {
                    ReportUnobservedTaskException(exception);
                }
                catch (Exception)
                {
                    // Logging should behave like an observed task exception.
                }
            }
        }

        /// <summary>
        /// Logs the exception, which reaches OnLog as an exception line once installed. It also
        /// raises one shared notice key, so many faults share a single entry and FailureNotice logs
        /// only the first.
        /// </summary>
        static void ReportUnobservedTaskException(Exception exception)
        {
            Debug.LogException(exception);
            FailureNotice.Report(UnobservedTaskNoticeKey, UnobservedTaskNoticeText,
                FormatUnobservedLogDetail(exception));
        }

        /// <summary>
        /// A null aggregate becomes a placeholder exception. Nested aggregates are flattened: an
        /// AggregateException holding an AggregateException holding one IOException yields the
        /// IOException itself, while two or more inner exceptions keep the flattened aggregate.
        /// </summary>
        static Exception UnwrapUnobserved(AggregateException aggregate)
        {
            if (aggregate == null)
                return new InvalidOperationException("Unobserved task exception (no exception details).");
            var flattened = aggregate.Flatten();
            return flattened.InnerExceptions.Count == 1 ? flattened.InnerExceptions[0] : flattened;
        }

        /// <summary>
        /// With several inner exceptions, the first is cut to 176 characters to leave room for the
        /// suffix, giving for example "IOException: Disk full (+2 more)" for three.
        /// </summary>
        static string FormatUnobservedLogDetail(Exception exception)
        {
            if (exception == null) return "unknown exception";
            if (exception is AggregateException aggregate && aggregate.InnerExceptions.Count > 1)
            {
                var firstFormatted = FormatSingleException(aggregate.InnerExceptions[0], UnobservedDetailLimit - 24);
                return string.Format("{0} (+{1} more)", firstFormatted, aggregate.InnerExceptions.Count - 1);
            }
            return FormatSingleException(exception, UnobservedDetailLimit);
        }

        /// <summary>
        /// Type name plus the first line of the trimmed message, cut to the limit; a blank message
        /// gives the type name alone.
        /// </summary>
        static string FormatSingleException(Exception exception, int limit)
        {
            if (exception == null) return "unknown exception";
            var type = exception.GetType().Name;
            var message = exception.Message;
            if (string.IsNullOrWhiteSpace(message)) return type;
            var trimmed = message.Trim();
            var newlineIndex = trimmed.IndexOfAny(new[] { '\r', '\n' });
            if (newlineIndex >= 0) trimmed = trimmed.Substring(0, newlineIndex).TrimEnd();
            var line = type + ": " + trimmed;
            return line.Length <= limit ? line : line.Substring(0, limit);
        }

        /// <summary>
        /// Switches the pump off first, so faults arriving during shutdown are reported where they
        /// occur instead of waiting in a queue nothing will drain. It then drains what was left.
        /// </summary>
        void OnApplicationQuit()
        {
            lock (unobservedQueueGate)
            {
                if (activeHost == this) hasMainThreadPump = false;
            }
            DrainUnobservedTaskExceptions();
        }

        /// <summary>
        /// Does the same as quitting and also gives up the active-host role; destroying a host that
        /// is no longer active changes nothing for the current one.
        /// </summary>
        private void OnDestroy()
        {
            lock (unobservedQueueGate)
            {
                if (activeHost == this)
                {
                    activeHost = null;
                    hasMainThreadPump = false;
                }
            }
            DrainUnobservedTaskExceptions();
        }

        /// <summary>
        /// Takes over as the active host on the main thread. A null current context keeps the one
        /// captured earlier, and the Update poll covers the case where there is none.
        /// </summary>
        private void Awake()
        {
            lock (unobservedQueueGate)
            {
                activeHost = this;
                mainThreadId = Environment.CurrentManagedThreadId;
                if (SynchronizationContext.Current != null) mainContext = SynchronizationContext.Current;
                hasMainThreadPump = true;
            }
        }

        void Update()
        {
            // Fallback drain for queued faults whose post failed or had no context to go to.
            if (Volatile.Read(ref pendingUnobservedCount) > 0) DrainUnobservedTaskExceptions();
        }

        private void Start()
        {
            // A context present now replaces the one from Awake, but only while this host is still
            // the active one.
            if (SynchronizationContext.Current != null)
            {
                lock (unobservedQueueGate)
                {
                    if (activeHost == this) mainContext = SynchronizationContext.Current;
                }
            }
            // Launch flags exercise the reporting path; -forceException logs one exception that
            // then goes through OnLog like any other.
            if (LaunchArguments.Has("-forceException"))
                Debug.LogException(new InvalidOperationException("Forced test exception (-forceException)."));
            if (LaunchArguments.Has("-forceCrash")) StartCoroutine(ForceCrashAfterDelay());
            if (LaunchArguments.Has("-forceFailureNotice"))
            {
                var forced = LaunchArguments.Value("-forceFailureNotice");
                // A missing value, or one beginning with '-' (the next flag), falls back to the
                // built-in text.
                var message = string.IsNullOrEmpty(forced) || forced.StartsWith("-", StringComparison.Ordinal)
                    ? "Distant islands are missing, so the sea is flat. Keep playing, or send a report."
                    : forced;
                FailureNotice.Report("forced-failure-notice", message, "-forceFailureNotice");
            }
        }

        /// <summary>
        /// Clears captured lines, signatures, recent errors and queued faults. The main thread
        /// identity is kept while a host is active, so a live host keeps its pump.
        /// </summary>
        public static void ResetForTest()
        {
            lines.Clear();
            sentSignatures.Clear();
            reportLines.Clear();
            reportBytes = 0;
            recentErrors.Clear();
            lock (unobservedQueueGate)
            {
                pendingUnobserved.Clear();
                Volatile.Write(ref pendingUnobservedCount, 0);
                if (activeHost == null)
                {
                    hasMainThreadPump = false;
                    mainContext = null;
                    mainThreadId = 0;
                }
            }
        }
    }
}
