/*
 * Marks a world load on disk so that a run which stops mid-load is caught at the next start. Begin
 * writes a small JSON record of server, world, site, kind and start time, and End deletes it once
 * that site's load ends. The first call that needs the marker runs EnsureRead. It loads the
 * previous run's marker before this run can overwrite it, reports a cut-off notice, and sets the
 * site whose cache SkipsCache refuses. Failures to read, write or delete become keyed
 * FailureNotice entries instead of exceptions.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlavex
{
	/// <summary>
	/// A file written while a world loads and removed when the load ends. When the next start finds it,
	/// that load was cut off, and the site is built without its world and cache.
	/// </summary>
	public static class LoadMarker
	{
		public const string FileName = "world-load-in-progress.json";

		/// <summary>
		/// Each failure kind has its own key, so a repeated report replaces its notice and a later
		/// success can clear it.
		/// </summary>
		public const string CutOffNoticeKey = "load-marker";

		public const string ReadFailureNoticeKey = "load-marker-read";

		public const string WriteFailureNoticeKey = "load-marker-write";

		public const string DeleteFailureNoticeKey = "load-marker-delete";

		public const string ReadFailureNoticeText = "Load recovery marker couldn't be read. Starting without safe start.";
		public const string WriteFailureNoticeText = "Load recovery marker couldn't be written. Safe start is off for this load.";
		public const string DeleteFailureNoticeText = "Load recovery marker couldn't be removed. Next launch may open in safe start.";

		public static string CutOffNoticeText(string site) => "Safe start: " + site + " did not finish loading last time; starting without its world or cache.";

		/// <summary>
		/// Test hooks: a folder used in place of DevicePrefs.DataFolder, and an action End calls
		/// instead of File.Delete.
		/// </summary>
		public static string FolderOverride;

		public static Action<string> DeleteFileOverride;

		private static string FilePath => Path.Combine(FolderOverride ?? DevicePrefs.DataFolder, FileName);

		/// <summary>
		/// null until Enabled is first read, then cached; ResetForTest sets it directly.
		/// </summary>
		private static bool? enabled;
		private static bool read;
		private static Entry found;
		/// <summary>
		/// Kept apart from found because Dismiss drops the report while the cache stays skipped
		/// until the site is shown or forgotten.
		/// </summary>
		private static string skipCacheSite;

		/// <summary>Whether the marker is used, from -loadMarker; by default off for automation runs and screenshot runs.</summary>
		public static bool Enabled
		{
			get
			{
				if (enabled == null)
				{
					// Matched without regard to case; an absent argument gives null and falls to
					// the default.
					enabled = LaunchArguments.Value("-loadMarker")?.ToLowerInvariant() switch
					{
						"on" => true,
						"off" => false,
						_ => !SiteBootstrap.AutomationRun && !Play.WindowScreenshot.Requested,
					};
				}

				return enabled.Value;
			}
		}

		/// <summary>
		/// The marker found at start, while its load has not been shown or dismissed.
		/// </summary>
		public static LoadMarker.Entry Found
		{
			get
			{
				EnsureRead();
				return found;
			}
		}

		/// <summary>
		/// Whether this site is to be built without reading its cache.
		/// </summary>
		public static bool SkipsCache(string site)
		{
			EnsureRead();
			// A null site never matches, even when no site is skipped.
			return site != null && skipCacheSite == site;
		}

		/// <summary>
		/// Reads the marker once, and reports a cut-off load.
		/// </summary>
		private static void EnsureRead()
		{
			if (read)
			{
				return;
			}

			// Set before the work, so a failure partway through is not retried on a later call.
			read = true;

			if (!Enabled)
			{
				return;
			}

			// -testLoadMarker writes a marker first, as if that site's load had been cut off.
			string test = LaunchArguments.Value("-testLoadMarker");

			if (!string.IsNullOrEmpty(test))
			{
				// Written before the read, so the Read below finds it.
				Write(server: null, world: null, site: test, kind: "travel");
			}

			found = Read();
			skipCacheSite = found?.Site;

			if (found == null)
			{
				return;
			}

			string kind = string.IsNullOrEmpty(found.Kind) ? "unknown" : found.Kind;
			string started = FormatStartedAt(found.StartedAt);
			FailureNotice.Report(
				CutOffNoticeKey,
				CutOffNoticeText(found.Site),
				"Safe start: the last run did not finish loading " + found.Site + " (" + kind + ", began " + started + "). This start builds it without its world and does not read its cache file.");
		}

		private static string FormatStartedAt(long startedAt)
		{
			try
			{
				// A missing startedAt reads as 0 and prints the Unix epoch; a value outside
				// DateTimeOffset's range gives the fallback text.
				return DateTimeOffset.FromUnixTimeMilliseconds(startedAt).ToString("u");
			}
			catch (ArgumentOutOfRangeException)
			{
				return "invalid timestamp " + startedAt;
			}
		}

		/// <summary>
		/// The marker on disk, or null when there is none or it cannot be read.
		/// </summary>
		public static LoadMarker.Entry Read()
		{
			try
			{
				if (!File.Exists(FilePath))
				{
					return null;
				}

				JObject json = JObject.Parse(File.ReadAllText(FilePath));
				// Only site is required; server, world and kind may be null.
				string site = (string)json["site"];

				if (string.IsNullOrEmpty(site))
				{
					FailureNotice.Report(ReadFailureNoticeKey, ReadFailureNoticeText, "Safe start: the marker " + FilePath + " has no site; it is ignored.");
					return null;
				}

				// A missing startedAt becomes 0.
				return new Entry
				{
					Server = (string)json["server"],
					World = (string)json["world"],
					Site = site,
					Kind = (string)json["kind"],
					StartedAt = (long?)json["startedAt"] ?? 0L,
				};
			}
			catch (Exception failure)
			{
				// Any failure, malformed JSON included, is reported and treated as no marker, so
				// the start goes on.
				FailureNotice.Report(ReadFailureNoticeKey, ReadFailureNoticeText, "Safe start: the marker " + FilePath + " cannot be read (" + failure.Message + "); it is ignored.");
				return null;
			}
		}

		/// <summary>Writes the marker as a load begins.</summary>
		public static void Begin(string server, string world, string site, string kind)
		{
			// The marker of the last run is read before this one overwrites it.
			EnsureRead();

			// Runs after EnsureRead, so the last run's marker is already held in memory before
			// Write replaces the file.
			if (!Enabled || string.IsNullOrEmpty(site))
			{
				return;
			}

			Write(server, world, site, kind);
		}

		private static void Write(string server, string world, string site, string kind)
		{
			// startedAt comes from the UTC clock, in Unix milliseconds.
			var marker = new JObject
			{
				["server"] = server,
				["world"] = world,
				["site"] = site,
				["kind"] = kind,
				["startedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
			};

			try
			{
				// Creates the folder first, in case it does not exist yet.
				Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
				File.WriteAllText(FilePath, marker.ToString(Formatting.None));
				// A success clears any earlier write notice.
				FailureNotice.Clear(WriteFailureNoticeKey);
			}
			catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
			{
				// Only I/O and access errors are caught here; any other exception reaches the
				// caller.
				FailureNotice.Report(WriteFailureNoticeKey, WriteFailureNoticeText, "Safe start: could not write " + FilePath + ": " + failure.Message);
			}
		}

		/// <summary>
		/// Removes the marker when the load it names has ended.
		/// </summary>
		public static void End(string site, string kind, bool shown, string why)
		{
			EnsureRead();

			// Once the site is shown, its cache may be read again.
			if (shown && skipCacheSite == site)
			{
				skipCacheSite = null;
			}

			// Only a shown load clears the report; a load that ended without showing the site
			// keeps both, so the next attempt still skips the cache.
			if (shown)
			{
				if (found?.Site == site)
				{
					found = null;
					FailureNotice.Clear(CutOffNoticeKey);
				}
			}

			// Checked after the in-memory updates, so those happen even when the marker is off.
			if (!Enabled || site == null)
			{
				return;
			}

			// Read from disk, because found holds the previous run's marker and Begin may have
			// replaced the file since.
			Entry existing = Read();

			// Only a marker for this site, and this kind when one is given, is removed.
			if (existing == null || existing.Site != site || (kind != null && existing.Kind != kind))
			{
				// A marker for site A of kind travel stays after End(A, "join"), but End(A, null)
				// removes it.
				return;
			}

			try
			{
				(DeleteFileOverride ?? File.Delete).Invoke(FilePath);
				FailureNotice.Clear(DeleteFailureNoticeKey);
			}
			catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
			{
				FailureNotice.Report(DeleteFailureNoticeKey, DeleteFailureNoticeText, "Safe start: could not delete " + FilePath + ": " + failure.Message);
				// Returns before the log, so the end is logged only once the file is gone.
				return;
			}

			UnityEngine.Debug.Log("Safe start: the load of " + site + " ended (" + why + ").");
		}

		/// <summary>
		/// Drops the cut-off report for this site.
		/// </summary>
		public static void Dismiss(string site)
		{
			EnsureRead();

			if (found?.Site == site)
			{
				found = null;
				FailureNotice.Clear(CutOffNoticeKey);
			}
		}

		/// <summary>
		/// Forgets everything the marker said about this site, and removes its marker.
		/// </summary>
		public static void Forget(string site)
		{
			EnsureRead();

			// Dismiss drops the report, skipCacheSite is cleared below, and End with shown false
			// then deletes the marker of any kind.
			Dismiss(site);

			if (skipCacheSite == site)
			{
				skipCacheSite = null;
			}

			End(site, kind: null, shown: false, why: "its world started over");
		}

		/// <summary>
		/// on defaults to true; null makes Enabled read -loadMarker again.
		/// </summary>
		public static void ResetForTest(string folder, bool? on = true)
		{
			FolderOverride = folder;
			DeleteFileOverride = null;
			enabled = on;
			read = false;
			found = null;
			skipCacheSite = null;
			FailureNotice.Clear(CutOffNoticeKey);
			FailureNotice.Clear(ReadFailureNoticeKey);
			FailureNotice.Clear(WriteFailureNoticeKey);
			FailureNotice.Clear(DeleteFailureNoticeKey);
		}

		/// <summary>
		/// One marker as read from disk; Read returns an Entry only when its Site is not empty.
		/// </summary>
		public sealed class Entry
		{
			public string Server;
			public string World;
			public string Site;
			public string Kind;

			/// <summary>When the load began, in Unix milliseconds.</summary>
			public long StartedAt;
		}
	}
}
