using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;
using Xunit;

namespace Torlavex.Tests
{
    // The game's own client as SiteBootstrap's CreateSessionAndLoop opens it (a WorldSession over an
    // AuthorityClient) against the authority stand-in, with the frame loop stepped while a test waits.
    static class Sessions
    {
        public static WorldSession Open(string url, string site, string worldNamespace = null)
        {
            var config = new AuthorityConfig { BaseUrl = url, SiteId = site, WorldNamespace = worldNamespace };
            var session = new WorldSession(new AuthorityClient(config, null), site, SiteData.LoadProject(site).WorldSiteDataSha256, "pac-flight-272");
            var started = session.StartAsync();
            Until(() => started.IsCompleted && (started.IsFaulted || session.World != null || session.FatalError != null));
            Assert.Null(started.Exception);
            Assert.Null(session.FatalError);
            return session;
        }

        // Submits an action and runs frames until the authority has answered and the session holds the world of
        // that answer; returns whether it was accepted and the rule's reason.
        public static (bool, string) Submit(WorldSession session, JObject action) => Submit(session, action, out _);

        public static (bool, string) Submit(WorldSession session, JObject action, out string sent)
        {
            (bool, string)? outcome = null;
            var (id, refused) = session.Submit(action);
            Assert.Null(refused);
            sent = id;
            session.ActionResolved += (resolved, accepted, reason) => { if ((string)resolved["id"] == id) outcome = (accepted, reason); };
            Until(() => outcome != null && (long)session.World["revision"] >= session.LastResultRevision);
            return outcome.Value;
        }

        public static T Wait<T>(Task<T> task)
        {
            Until(() => task.IsCompleted);
            return task.GetAwaiter().GetResult();
        }

        public static void Wait(Task task)
        {
            Until(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
        }

        public static void Until(Func<bool> done, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the world authority.");
                EngineLoop.Step();
                Thread.Sleep(5);
            }
        }
    }

    // A class of tests that each open a world of their own on the shared authority stand-in through the game's
    // WorldSession, with the frame loop booted for them.
    public abstract class SessionTests : IDisposable
    {
        protected const string Site = "pacific-flight";
        protected const string Centre = "8d5d101856ac43f", Grassy = "8d5d101856ac47f", Beside = "8d5d101856ac4bf";
        protected readonly string url;
        protected readonly SiteData site = SiteData.LoadProject(Site);
        protected WorldSession session;
        // The id of the last action submitted (a job's id).
        protected string lastId;

        protected SessionTests(string url)
        {
            this.url = url;
            EngineLoop.Boot(null, typeof(WorldSession).Assembly);
        }

        public void Dispose()
        {
            session?.Dispose();
            EngineLoop.Reset();
        }

        protected void Open(string worldNamespace) => session = Sessions.Open(url, Site, worldNamespace);

        protected (bool, string) Submit(JObject action) => Sessions.Submit(session, action, out lastId);
    }
}
