using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.Packs;
using Torlavex.World;
using Debug = UnityEngine.Debug;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// Trees whose species had not loaded its bundle when they were drawn wait for it, per key,
    /// and change from their stand-ins once it arrives. Arrivals are handled within a small time
    /// budget per frame; what is left over carries to the next frame.
    /// </summary>
    public static class StandIns
    {
        /// <summary>
        /// Key to callbacks; keys holds the same keys in order of first wait, so Tick can walk them
        /// newest first.
        /// </summary>
        static readonly Dictionary<string, List<Action<VegetationSpecies>>> waiting = new Dictionary<string, List<Action<VegetationSpecies>>>(StringComparer.Ordinal);
        static readonly List<string> keys = new List<string>();
        const double BudgetMs = 4;

        static int loading;
        /// <summary>
        /// Set to -1 by Wait and Clear so the next Tick sees any non-negative arrival count as
        /// changed.
        /// </summary>
        static int arrivedSeen = -1;

        public static int Count => waiting.Count;

        /// <summary>How many trees have changed from their stand-ins.</summary>
        public static int Changed { get; private set; }

        static string PathOf(string key)
        {
            var generated = VegetationLibrary.Load();
            // The generated library may map a key to another resource name; without a library or a
            // mapping the key itself is used.
            return "Vegetation/" + (generated?.Resolve(key) ?? key);
        }

        /// <summary>
        /// True when this tree's species will still be taken, and its bundle is on the device now
        /// (PackAssets.Holds).
        /// </summary>
        public static bool WillArrive(string key) =>
            !string.IsNullOrEmpty(key) && PackAssets.Downloads && PackAssets.Holds(PathOf(key)) && !VegetationSpecies.Taken(key);

        /// <summary>
        /// The preview bundle of a species, where one has stages. Downloads only.
        /// </summary>
        public static VegetationSpecies PreviewOf(string speciesId)
        {
            if (string.IsNullOrEmpty(speciesId) || !PackAssets.Downloads) return null;
            var preview = VegetationSpecies.Load(VegetationSpecies.PreviewKey(speciesId));
            // A preview with no stages counts as none.
            return preview != null && preview.StageCount > 0 ? preview : null;
        }

        public static void Wait(string key, Action<VegetationSpecies> arrived)
        {
            if (string.IsNullOrEmpty(key) || arrived == null) return;
            // A new key joins the end of keys, and arrivedSeen is reset so the next Tick scans
            // even with no new download.
            if (!waiting.TryGetValue(key, out var list)) { waiting[key] = list = new List<Action<VegetationSpecies>>(); keys.Add(key); arrivedSeen = -1; }
            list.Add(arrived);
        }

        /// <summary>Once per frame. Nothing happens when nothing is waiting and nothing new arrived;
        /// <c>loading</c> carries the keys deferred to the next frame.</summary>
        public static void Tick()
        {
            int arrived = PackDownloads.Arrived;
            bool newcomers = arrived != arrivedSeen;
            // New downloads may complete groups the trees draw
            if (newcomers) VegetationSpecies.AttachAvailableGroups();
            // Groups attach on every arrival change, even with no tree waiting; with none waiting
            // the count is only recorded.
            if (waiting.Count == 0) { arrivedSeen = arrived; return; }
            if (!newcomers && loading == 0) return;
            arrivedSeen = arrived;
            // Recounted from zero on each pass.
            loading = 0;

            var stopwatch = Stopwatch.StartNew();
            // Newest first
            for (int i = keys.Count - 1; i >= 0; i--)
            {
                string key = keys[i];
                // Keys whose files are absent are skipped without counting as loading, so they are
                // looked at again only when the arrival count changes.
                if (!PackAssets.Has(PathOf(key))) continue;
                VegetationSpecies.StartLoading(key);
                if (VegetationSpecies.Loading(key)) { loading++; continue; }

                // The budget is checked before each load, so one load can run past 4 ms; the
                // remaining keys wait for the next frame.
                if (stopwatch.Elapsed.TotalMilliseconds > BudgetMs) { loading++; continue; }
                var species = VegetationSpecies.Load(key);
                keys.RemoveAt(i);
                waiting.Remove(key, out var waiters);
                if (species == null) { Debug.LogError($"Vegetation: {key} is on the device but did not load; its trees keep their stand-ins."); continue; }

                // Each callback is guarded, so one failing tree does not stop the rest; Changed
                // counts only those that returned.
                foreach (var action in waiters)
                    try
                    {
                        action(species);
                        Changed++;
                    }
                    catch (Exception e) { Debug.LogError($"Vegetation: a tree could not change from its stand-in to {key}: {e.Message}\n{e}"); }
                Debug.Log($"Vegetation: {key} arrived; {waiters.Count} trees change from their stand-ins.");
            }
        }

        /// <summary>Forgets every waiting tree.</summary>
        public static void Clear()
        {
            waiting.Clear();
            keys.Clear();
            loading = 0;
            arrivedSeen = -1;
        }
    }
}
