/*
 * Starts asynchronous loads keyed by asset path and hands each result over once when the scene
 * claims that path. Two dictionaries share the same keys: one holds a getter for the loaded object
 * and the other a completion check. Start fills both, trying the pack loader first and falling
 * back to a resources load. Load empties both for its path and falls back to a synchronous load.
 * ForgetUnloaded drops paths whose pack asset has been unloaded, so a later Start begins a new
 * load.
 */
using System;
using System.Collections.Generic;
using Torlavex.Packs;
using UnityEngine;

namespace Torlavex
{
    /// <summary>Starts the heavy hex renderables loading in the background, so the scene picks
    /// them up when it asks.</summary>
    public static class Prefetch
    {
        /// <summary>
        /// Maps each path to a getter for its loaded object. An entry stays until Load claims it or
        /// ForgetUnloaded drops it, and while it is there Start skips the path.
        /// </summary>
        static readonly Dictionary<string, Func<UnityEngine.Object>> requests = new();
        /// <summary>
        /// Uses the same keys as requests. Finished reads it, and Load and ForgetUnloaded remove
        /// from it and requests together.
        /// </summary>
        static readonly Dictionary<string, Func<bool>> finished = new();

        public static void Start(string path, Type type)
        {
            // Outside play mode no background load starts, so a later Load loads the asset
            // synchronously.
            if (string.IsNullOrEmpty(path) || requests.ContainsKey(path) || !Application.isPlaying)
                return;

            // A pack asset loads through the pack loader; whatever it can't start falls back to a
            // resources load.
            if (PackAssets.StartLoad(path, type, out var done) is { } load)
            {
                requests[path] = load;
                finished[path] = done;
                return;
            }
            var request = Resources.LoadAsync(path, type);
            // Each resources load that finishes counts one unit of work toward LoadingStatus.
            request.completed += _ => LoadingStatus.Worked(1);
            requests[path] = () => request.asset;
            finished[path] = () => request.isDone;
        }

        /// <summary>False while a background load for this path is still running; a path with no
        /// background load reports true.</summary>
        public static bool Finished(string path) =>
            !requests.ContainsKey(path) || !finished.TryGetValue(path, out var done) || done();

        /// <summary>Takes the background load's result if it brought this asset, else loads it
        /// directly.</summary>
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            finished.Remove(path);
            // The entry is consumed even when the getter yields no T, for example while the
            // resources load is unfinished and its asset reads null; the asset then loads
            // synchronously below.
            if (requests.Remove(path, out var request) && request() is T found)
                return found;
            if (PackAssets.Has(path))
                return PackAssets.Load<T>(path);
            return Resources.Load<T>(path);
        }

        /// <summary>Drops every prefetched path whose asset has been unloaded, so the next
        /// request loads a fresh copy.</summary>
        public static void ForgetUnloaded()
        {
            // The paths are collected first because removing from requests while enumerating its
            // keys would throw.
            var freed = new List<string>();
            foreach (var path in requests.Keys)
                if (PackAssets.Unloaded(path))
                    freed.Add(path);
            foreach (var path in freed)
            {
                requests.Remove(path);
                finished.Remove(path);
            }
        }

        /// <summary>How many background loads are still unclaimed.</summary>
        public static int Pending => requests.Count;
    }
}
