/*
 * Keeps a comma-separated list of the player ids who dismissed the tutorial skills aside, under
 * one device-prefs key. Every call reads the list afresh, and MarkEnded and Forget write and save
 * it straight away.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlavex.UI.TechTree
{
    /// <summary>
    /// Who has sent the tutorial's skills aside away, on this machine,
    /// kept per player in the device prefs.
    /// </summary>
    public static class SkillsAsideMemory
    {
        private const string Key = "skills.tutorial-aside.ended";

        /// <summary>
        /// Empty entries are dropped when splitting, so a blank or missing value reads as nobody,
        /// and ids match ordinally.
        /// </summary>
        private static HashSet<string> Read() =>
            new(
                (DevicePrefs.GetString(Key, "") ?? "")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries),
                StringComparer.Ordinal);

        /// <summary>Whether <paramref name="player"/> sent the aside away.</summary>
        public static bool Ended(string? player) =>
            Read().Contains(player ?? "");

        /// <summary>Remembers it against <paramref name="player"/>. False if already known.</summary>
        public static bool MarkEnded(string? player)
        {
            var set = Read();
            if (!set.Add(player ?? ""))
                return false;
            // Sorting keeps the stored text the same whatever order players were added in.
            DevicePrefs.SetString(
                Key, string.Join(",", set.OrderBy(x => x, StringComparer.Ordinal)));
            DevicePrefs.Save();
            return true;
        }

        /// <summary>Forgets every player — for runs that assert a clean start.</summary>
        public static void Forget()
        {
            // When the key was never set, nothing is deleted or saved.
            if (!DevicePrefs.HasKey(Key))
                return;
            DevicePrefs.DeleteKey(Key);
            DevicePrefs.Save();
        }
    }
}
