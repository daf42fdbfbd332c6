/*
 * The bootstrap's ties to the world cache and the world server: the server and identity a save is
 * filed under, a failed world session reported like a failed connect, the background write of a
 * queued cache save, and forgetting a world the server started over.
 */
using System;
using System.Threading.Tasks;
using Torlavex.Net;
using Debug = UnityEngine.Debug;

namespace Torlavex
{
    public sealed partial class SiteBootstrap
    {
        /// <summary>
        /// The server this launch's network arguments chose (-connect, -authority, the saved
        /// choice), as the world cache names it: the open session's server key, else the address.
        /// </summary>
        string LaunchNetworkArguments() => Session?.Client.ServerKey ?? LaunchServer?.Server;

        /// <summary>Who the open session plays as; null without a session or while anonymous.</summary>
        string IdentityText() => Session?.Client.IdentityKey;

        /// <summary>
        /// A world session that failed to connect or stopped reads like any failed connect: the
        /// status line, the connection problem and the log.
        /// </summary>
        void ReportWorldError(Exception error)
        {
            var failure = error as AuthorityException;
            Status = $"Cannot connect to the world authority at {LaunchServer?.Server}: {error.Message}";
            FailConnection(failure?.Problem ?? SiteProblem.ServerUnavailable, Status, failure?.Status ?? 0);
            Debug.LogError(Status);
        }

        /// <summary>
        /// The server started this site's world over: the device forgets what it held of the old
        /// one — the kept stores in memory and the cache files on disk — so no start brings it back.
        /// </summary>
        public async Task WorldStartedOverAsync(string site, string world)
        {
            WorldStoreKeeper.DropSite(world, site, "the world started over on the server");
            var server = LaunchServer?.Server;
            if (string.IsNullOrEmpty(server)) return;
            var forgotten = await Task.Run(() => WorldCache.ForgetSite(server, world, site));
            Debug.Log($"World cache: forgot {forgotten} file(s) of {site} in {world}: the world started over.");
        }

        private sealed partial class WorldCacheSave
        {
            /// <summary>The write, on a worker after the save before it; a failure faults the task Report reads.</summary>
            public void Write(Task before) => SaveCurrentWorld(snapshot, savedAt, key, why);

            /// <summary>Logs a write that failed; the next start then downloads the whole world.</summary>
            public void Report(Task written)
            {
                if (written.IsFaulted)
                    Debug.LogError($"World cache: the save when {why} failed: {written.Exception?.GetBaseException().Message}. The next start downloads the whole world.");
            }
        }
    }
}
