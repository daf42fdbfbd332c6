/*
 * Decides once at launch whether the previous session died uncleanly, and turns that into at most
 * one error report. Install scans for a new native crash dump first. Only if none is found does it
 * report a session marker that the last run left behind. Only after both checks does it write a
 * fresh marker and hook the quit event to delete it. The session marker and the scan marker, which
 * remembers the last dump file reported, both live in DevicePrefs.DataFolder. NewestAndroidCrash
 * is a pure filter over exit records that the caller supplies together with its last seen
 * timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Torlavex
{
    /// <summary> Turns deaths that left nothing useful in the log into recorded errors: native crash dumps on
    /// Windows, and sessions that never closed. An OS-level termination (OOM kill, watchdog) leaves nothing
    /// but the open session behind. </summary>
    public static class CrashReport
    {
        /// <summary> What launching writes and a clean quit removes. If it is here at launch, the
        /// previous run did not shut down cleanly; with no crash file to explain it, that is recorded. </summary>
        private const string SessionMarkerFile = "session.json";
        /// <summary> Beside the marker. Remembers where the scan got to, so nothing is reported twice. </summary>
        private const string ScanMarkerFile = "crash-scan.json";

        /// <summary>
        /// Guards Install against running twice. Paused also checks it, so nothing is written
        /// before Install has set up the folder.
        /// </summary>
        private static bool installed;

        /// <summary>
        /// Re-read on every use, so it always follows whatever DevicePrefs resolves, including a
        /// -userData folder.
        /// </summary>
        private static string Folder => DevicePrefs.DataFolder;
        private static string SessionMarkerPath => Path.Combine(Folder, SessionMarkerFile);
        private static string ScanMarkerPath => Path.Combine(Folder, ScanMarkerFile);

        /// <summary> Call once, early, from the game's entry point. </summary>
        public static void Install()
        {
            if (installed) return;
            installed = true;

            // Without the folder neither marker can be written, so the whole install is abandoned,
            // including the quit hook.
            try { Directory.CreateDirectory(Folder); }
            catch (Exception e)
            {
                Debug.LogWarning("CrashReport: cannot create " + Folder + " (" + e.Message + "); no session marker"
                    + " or crash scan this run.");
                return;
            }
            // Read before WriteSessionMarker below, which would otherwise recreate the file and
            // hide the leftover.
            bool hadMarker = File.Exists(SessionMarkerPath);

            // A run where the scan confirmed a crash must not also report a leftover marker: that crash
            // already explains the unclean exit, and a second report would bury the real one. The marker
            // is about runs with no explanation.
            bool foundCrash = TryReportNativeCrash();
            if (hadMarker && !foundCrash) ReportLeftoverMarker();
            // Written only after the scan and the leftover check. In the other order, every launch
            // would see a marker and look unclean.
            WriteSessionMarker();
            // Only a quit that raises this event deletes the marker, so a crash or kill leaves it
            // for the next launch to find.
            Application.quitting += ClearSessionMarker;
        }

        private static void WriteSessionMarker()
        {
            try
            {
                // The commit goes in here too, so the marker says which build left it.
                var marker = new JObject { ["startedAt"] = DateTime.UtcNow.ToString("o"), ["commit"] = BuildInfo.Id };
                // Overwrites any earlier marker, so after resuming from a pause the recorded start
                // time is the resume time.
                File.WriteAllText(SessionMarkerPath, marker.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch (Exception e) { Debug.LogWarning("CrashReport: could not write the session marker (" + e.Message + ")."); }
        }

        /// <summary> A backgrounded app can be terminated with no warning, so pausing on a mobile device
        /// removes the marker and resuming writes it again. What is left at launch then means termination
        /// in the foreground or power loss, never backgrounding. </summary>
        public static void Paused(bool paused)
        {
            // On desktop the marker stays for the whole run and is removed only on quit.
            if (!installed || !Application.isMobilePlatform) return;
            if (paused) ClearSessionMarker();
            else WriteSessionMarker();
        }

        /// <summary> Called both on quitting and on pausing, so it must stay idempotent. </summary>
        private static void ClearSessionMarker()
        {
            // The existence check makes a second call a no-op.
            try { if (File.Exists(SessionMarkerPath)) File.Delete(SessionMarkerPath); }
            catch (Exception e) { Debug.LogWarning("CrashReport: could not clear the session marker (" + e.Message + ")."); }
        }

        /// <summary> A previous run that found no crash file either: most likely the OS killed it (out of
        /// memory or a watchdog), a death nothing could have recorded at the time. </summary>
        private static void ReportLeftoverMarker()
        {
            string startedAt = null;
            // A marker that is not JSON or lacks the field is still reported; only the start time
            // becomes unknown.
            try { startedAt = (string)JObject.Parse(File.ReadAllText(SessionMarkerPath))["startedAt"]; }
            catch (Exception e) { Debug.LogWarning("CrashReport: could not read the leftover session marker (" + e.Message + ")."); }
            string when = startedAt ?? "an unknown time";
            Debug.LogWarning("CrashReport: the previous session's marker was still there (started " + when
                + "); it did not exit cleanly, and no crash file explains it.");
            // Uses its own key, distinct from "crash", so leftovers and dumps can be told apart in
            // reports.
            ErrorReport.Report("session-open-leftover", "The previous session did not exit cleanly (started " + when + ").",
                null, null, null);
        }

        private static JObject ReadScanMarker()
        {
            // Any failure, including no file on a first run, yields an empty marker, so the next
            // dump found counts as new.
            try { return JObject.Parse(File.ReadAllText(ScanMarkerPath)); }
            catch { return new JObject(); }
        }

        private static void WriteScanMarker(JObject marker)
        {
            // If this write fails, the same dump is reported again at the next launch.
            try { File.WriteAllText(ScanMarkerPath, marker.ToString(Newtonsoft.Json.Formatting.None)); }
            catch (Exception e) { Debug.LogWarning("CrashReport: could not write the crash-scan marker (" + e.Message + ")."); }
        }

        /// <summary> Crash dumps surface at the next launch: the newest dump file on Windows. The newest one
        /// seen is remembered in the scan marker, so a dump that lives on stays quiet on the runs after the
        /// first one that found it. Contributes at most one error per launch, so one death cannot turn into
        /// a flood. </summary>
        private static bool TryReportNativeCrash()
        {
            // Any exception counts as no crash found, so Install falls back to the leftover-marker
            // check.
            try { return TryReportWindows(); }
            catch (Exception e) { Debug.LogWarning("CrashReport: the native crash scan failed (" + e.Message + ")."); return false; }
        }

        private static bool TryReportWindows()
        {
            string dumpFolder = UnityEngine.Windows.CrashReporting.crashReportFolder;
            // With no dump folder the scan marker is left untouched.
            if (string.IsNullOrEmpty(dumpFolder) || !Directory.Exists(dumpFolder)) return false;
            JObject marker = ReadScanMarker();
            // Null when the marker is empty, which never equals a file name, so the first dump
            // ever seen is always reported.
            string remembered = (string)marker["winLastFile"];
            // Only the single newest file by last-write time counts; older files in the folder are
            // never considered.
            string newest = Directory.GetFiles(dumpFolder).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
            // Example: the marker holds a.dmp and the newest file is b.dmp, so b.dmp is reported
            // and remembered. Later launches return false until a newer file appears.
            if (newest == null || Path.GetFileName(newest) == remembered) return false;
            marker["winLastFile"] = Path.GetFileName(newest);
            // Saved before reporting, so the dump counts as seen even if the report below throws.
            WriteScanMarker(marker);
            ErrorReport.Report("crash", "Windows crash dump: " + Path.GetFileName(newest) + " (in " + dumpFolder + ").",
                null, null, null);
            return true;
        }

        /// <returns>An error summary for the newest new native-crash exit reason, or null when there is none.</returns>
        public static string NewestAndroidCrash(IEnumerable<(int reason, long timestamp, string description)> exits,
            long lastTime, out long newestTime)
        {
            // Starts at the caller's last seen time, so with no newer crash the caller gets its
            // own value back and the result is null.
            newestTime = lastTime;
            string pending = null;
            foreach (var (reason, timestamp, description) in exits)
            {
                // REASON_CRASH_NATIVE == 9 is a native crash; REASON_CRASH == 4 covers ordinary crashes.
                // Anything else is backgrounding, dismissal, or an OS kill, none of which is a crash.
                // https://developer.android.com/reference/android/app/ApplicationExitInfo#REASON_CRASH_NATIVE
                if (reason != 4 && reason != 9) continue;
                // Strictly greater, so an exit at exactly lastTime is treated as already seen. Of
                // several entries sharing one timestamp, only the first is kept.
                if (timestamp <= newestTime) continue;
                newestTime = timestamp;
                // Replaced on each newer entry, so input order does not matter. Example: with
                // lastTime 120 and exits (9,100), (4,250), (2,300), the first is too old and the
                // third is not a crash. The result describes reason 4, with newestTime 250.
                pending = string.Format("Android exit reason {0} ({1}) at {2}: {3}",
                    reason, reason == 9 ? "native crash" : "crash", timestamp, description);
            }
            return pending;
        }

        /// <summary> Test-only: re-arms Install, which otherwise does nothing after its first call. </summary>
        public static void ResetForTest()
        {
            // Resets only the flag. The quitting handler stays subscribed, and the marker files
            // stay on disk.
            installed = false;
        }
    }
}
