/*
 * One queued save of the world's records (SaveWorldCache): Write puts the captured snapshot on disk
 * on a worker, and Report, the next link of the save chain, tells how that write went -- a log line
 * for a save, a player notice under WorldCacheNoticeKey for a failed one. The two key parts of
 * SaveCurrentWorldAsync stand here too.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Debug = UnityEngine.Debug;

namespace Torlavex
{
    public sealed partial class SiteBootstrap
    {
        /// <summary>The server the launch settings name (-authority, a startup link, the saved or chosen
        /// server): what a world saved by SaveCurrentWorldAsync is filed under.</summary>
        private string LaunchNetworkArguments() => LaunchServer.Server;

        /// <summary>Whom the open session signs in as: its client's identity key, null without a session
        /// or for a visitor.</summary>
        private string IdentityText() => Session?.Client.IdentityKey;

        private sealed partial class WorldCacheSave
        {
            private long size;
            private long milliseconds;

            /// <summary>Writes the snapshot under the key; the save before it (<paramref name="previous"/>) is
            /// only waited for, whatever its outcome. A failure throws, and Report sees it on this task.</summary>
            public void Write(Task previous)
            {
                var watch = Stopwatch.StartNew();
                var globals = new JObject();
                foreach (var (name, token, _) in snapshot.Globals) globals[name] = token.DeepClone();
                var state = snapshot.State;
                var stamp = new WorldCache.Stamp
                {
                    Revision = state.Revision, Generation = state.Generation, Root = state.Root,
                    StepAt = state.StepAt, SimulatedAt = state.SimulatedAt,
                    SavedAt = savedAt,
                };
                size = WorldCache.Save(key, stamp, globals, () => snapshot.HexesFlat(new FlatJson()));
                milliseconds = watch.ElapsedMilliseconds;
            }

            /// <summary>Reports the outcome of <paramref name="written"/>, this save's Write.</summary>
            public void Report(Task written)
            {
                if (written.IsFaulted)
                {
                    var error = written.Exception?.GetBaseException();
                    FailureNotice.Report(WorldCacheNoticeKey, "Local world cache could not be saved. The next start loads the full world from the server.",
                        string.Format("site={0}, revision {1} ({2}): {3}", key.Site, snapshot.State.Revision, why, error?.Message));
                    return;
                }
                FailureNotice.Clear(WorldCacheNoticeKey);
                Debug.Log(string.Format("World cache: saved revision {0} ({1} KB) in {2} ms ({3}).", snapshot.State.Revision, size / 1024, milliseconds, why));
            }
        }
    }
}
