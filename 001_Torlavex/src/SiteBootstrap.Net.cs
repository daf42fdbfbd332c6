/*
 * The bootstrap's ties to the world server: a failed world session reported like a failed connect,
 * and forgetting a world the server started over.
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
    }
}
