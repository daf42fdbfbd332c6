using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Profiling;
using Debug = UnityEngine.Debug;

namespace Torlavex.Net
{
    // `-worldCacheBench <file>|newest` times one client's half of a shared world over a cache file: loading
    // it into a fresh store (header and hexes decoded and hashed, the root checked against the file's own)
    // and saving the same leaves to a temporary folder. `newest` is the cache this device wrote last.
    // Nothing here connects to a server or enters a world, and the folder is set back afterwards.
    public static class WorldCacheBench
    {
        public const int Rounds = 5;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RunFromLaunchArguments()
        {
            if (LaunchArguments.Value("-worldCacheBench") is not { } which)
                return;
            try
            {
                string file = which == "newest"
                    ? Directory.GetFiles(WorldCache.Folder, "*" + WorldCache.Extension)
                        .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                    : which;
                if (file is null || !File.Exists(file))
                    throw new FileNotFoundException($"no cache file at {which} (cache folder {WorldCache.Folder})");
                int rounds = int.TryParse(LaunchArguments.Value("-worldCacheBenchRounds"), out int n) && n > 0
                    ? n : Rounds;
                Run(file, rounds);
            }
            catch (Exception e)
            {
                Debug.LogError($"World cache bench: failed: {e}");
            }
            Debug.Log("World cache bench: done; quitting.");
            Application.Quit();
        }

        // Runs every round, logs each and the medians, and returns the medians' line.
        public static string Run(string path, int rounds)
        {
            var results = new List<Dictionary<string, double>>();
            // A round's save goes into a throwaway folder with a random name, so concurrent instances do
            // not share one file.
            string outside = Path.Combine(Path.GetTempPath(), "torlavex-world-cache-bench-" + Guid.NewGuid().ToString("N"));
            Debug.Log($"World cache bench: {path} ({new FileInfo(path).Length / 1024} KB), {rounds} rounds, " +
                $"{SystemInfo.processorType} ({SystemInfo.processorCount} cores), " +
                $"{(Application.isEditor ? "Editor" : Application.platform.ToString())}, {ScriptingBackend}.");
            string before = WorldCache.FolderOverride;
            try
            {
                for (int round = 0; round < rounds; round++)
                {
                    var times = Round(path, outside);
                    results.Add(times);
                    Debug.Log($"World cache bench: round {round + 1}: {Line(times)}");
                }
            } finally
            {
                WorldCache.FolderOverride = before;
                try { if (Directory.Exists(outside)) Directory.Delete(outside, true); }
                catch (IOException) { /* The OS reclaims a temp folder it cannot empty. */ }
            }
            var medians = results[0].Keys.ToDictionary(key => key, key => Median(results.Select(r => r[key])));
            string report = $"World cache bench: median of {rounds}: {Line(medians)}";
            Debug.Log(report);
            return report;
        }

        private static string ScriptingBackend =>
#if ENABLE_IL2CPP
            "IL2CPP";
#else
            "Mono";
#endif

        private static double Median(IEnumerable<double> values)
        {
            var sorted = values.OrderBy(v => v).ToList();
            return sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
        }

        private static string Line(Dictionary<string, double> times) =>
            string.Join(", ", times.Select(t => t.Key.EndsWith(" MB") ? $"{t.Value:0.0} MB" : $"{t.Key} {t.Value:0} ms"));

        // Allocation is counted as the difference of two heap readings around a stage, with collection held
        // off in between. Not counted in the editor, whose heap does not settle.
        private static bool MeasureAllocation => !Application.isEditor;

        private static Dictionary<string, double> Round(string path, string where)
        {
            var times = new Dictionary<string, double>();
            var clock = Stopwatch.StartNew();
            long heap = 0;
            void Begin()
            {
                if (MeasureAllocation)
                {
                    UnityEngine.Scripting.GarbageCollector.GCMode = UnityEngine.Scripting.GarbageCollector.Mode.Enabled;
                    GC.Collect();
                    UnityEngine.Scripting.GarbageCollector.GCMode = UnityEngine.Scripting.GarbageCollector.Mode.Disabled;
                    heap = Profiler.GetMonoUsedSizeLong();
                }
                clock.Restart();
            }
            void End(string stage)
            {
                times[stage] = clock.Elapsed.TotalMilliseconds;
                if (MeasureAllocation) times[stage + " MB"] = (Profiler.GetMonoUsedSizeLong() - heap) / 1048576.0;
            }
            try
            {
            Begin();
            string text = File.ReadAllText(path, Encoding.ASCII);
            var (header, leaves) = WorldFileText.OpenWithFlatMap(text, "cells");
            var key = KeyOf(header);
            var state = new WorldSyncStore.SavedState((long)header["revision"], (long)header["generation"], (string)header["root"],
                (long?)header["stepAt"], (long?)header["simulatedAt"]);
            var opened = new WorldCache.Opened
            {
                Globals = header["globals"] as JObject ?? new JObject(),
                Hexes = leaves,
            };
            var store = new WorldSyncStore();
            bool accepted = store.TakeLeaves(state, opened.Leaves(), null);
            End("load");
            if (!accepted)
                throw new InvalidOperationException("the file's leaves do not give its root");

            WorldCache.FolderOverride = where;
            Begin();
            var snapshot = store.Snapshot();
            var globals = new JObject();
            foreach (var (globalKey, leaf, _) in snapshot.Globals)
                globals[globalKey] = leaf.DeepClone();
            var savedState = snapshot.State;
            WorldCache.Save(key, new WorldCache.Stamp
            {
                Revision = savedState.Revision, Generation = savedState.Generation, Root = savedState.Root,
                StepAt = savedState.StepAt, SimulatedAt = savedState.SimulatedAt,
                SavedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            }, globals, () => snapshot.HexesFlat(new FlatJson()));
            End("save");
            {
                // The parts of each half on their own, with the text already in memory: decoding alone,
                // decoding and hashing, decoding and compacting, then reading and encoding the saved leaves.
                Begin();
                int decoded = 0;
                foreach (var _ in WorldFileText.OpenWithFlatMap(text, "cells").Item2)
                    decoded++;
                End("load: decode");
                var hashed = WorldFileText.OpenWithFlatMap(text, "cells").Item2;
                using (var hasher = new WorldHash.Hasher())
                {
                    Begin();
                    foreach (var (cellKey, leaf) in hashed)
                        hasher.Leaf(cellKey, leaf, 0);
                    End("load: decode + hash");
                }
                var compacted = WorldFileText.OpenWithFlatMap(text, "cells").Item2;
                var store2 = new WorldStore();
                Begin();
                foreach (var (_, leaf) in compacted)
                    new WorldPublisher.Hex(leaf, 0, 0UL, store2, null);
                End("load: decode + compact");
                Begin();
                foreach (var _ in snapshot.HexesFlat(new FlatJson())) { }
                End("save: read leaves");
                Begin();
                WorldFileText.EncodeWithFlatMap(new JObject(), "cells", () => snapshot.HexesFlat(new FlatJson()));
                End("save: encode (reads leaves twice)");
            }
            store.Dispose();
            return times;
            }
            finally
            {
                // GCMode is process-wide: a round that fails inside a measured stage must not leave
                // collection disabled.
                if (MeasureAllocation) UnityEngine.Scripting.GarbageCollector.GCMode = UnityEngine.Scripting.GarbageCollector.Mode.Enabled;
            }
        }

        private static WorldCache.Key KeyOf(JObject header)
        {
            var key = header["key"] as JObject ?? new JObject();
            return new()
            {
                Server = (string)key["server"],
                World = (string)key["world"],
                Site = (string)key["site"],
                UserId = (string)key["userId"],
                RulesetVersion = (string)header["rulesetVersion"], SiteDataSha256 = (string)header["siteDataSha256"],
            };
        }
    }
}
