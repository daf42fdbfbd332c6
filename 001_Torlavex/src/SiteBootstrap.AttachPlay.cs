/*
 * Builds a play site's systems one frame at a time behind the loading screen, opens the world
 * session that feeds it, lifts the screen once the world is showing, and writes the world to disk.
 * The build coroutine sets a loading line, yields a frame so the screen redraws, attaches one
 * group of systems, and records a step mark, ending in FinishBuilding. The session method reads
 * launch arguments into the authority settings and creates a WorldSession. World state reaches
 * ApplyWorldState only from the first server reply for this site onward. Saving captures the world
 * on the calling thread and writes it on a worker thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Debug = UnityEngine.Debug;
using UITK = UnityEngine.UIElements;
using Torlavex.Globe;
using Torlavex.Grass;
using Torlavex.Ground;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Packs;
using Torlavex.Play;
using Torlavex.Trees;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex
{
    public sealed partial class SiteBootstrap : MonoBehaviour, ISiteHost, ICharacterCreator, ICharacterLab, IDogLab, IFieldOpening, IGraphicsMap
    {
        /// <summary>
        /// Each bare yield return null hands one frame back to Unity. The named step marks
        /// collected in steps are logged in one line after the rocks and perches are done.
        /// </summary>
        IEnumerator AttachPlaySteps()
        {
            LoadingStatus.Set("Loading the interface");
            yield return null; // let the loading screen draw before the first heavy load
            var steps = new LoadSteps();

            // Warm the UI fonts one layout tick at a time.
            for (int order = 0; UiFonts.Warm(order); order++) yield return null;

            using (PerfMarkers.Load("Controller").Auto()) Controller = SiteController.Attach(this, Camera.main);
            yield return null;

            using (PerfMarkers.Load("Interface").Auto()) Interface = Hud.Attach(this, Controller);

            Previews.Attach(this, Controller);
            BlockedHexes = BlockedFeedback.Attach(this, Controller);
            SelectionMarks = SelectionOverlay.Attach(this, Controller);
            SelectionMarks.GuideHeld = guideHeld;

            // The site's sound: ambience, music, and footsteps
            ambience = Ambience.Attach(this, Controller);
            MusicPlayer.Bind(this, Controller, true);
            Footsteps = Footsteps.Attach(this, Controller);
            Glint = PlantGlint.Attach(this, Controller);
            // Passes greetings from Glint on to this class's own VolunteerGreeted event; the
            // null-conditional invoke makes a missing subscriber harmless.
            Glint.VolunteerGreeted += (id, hex, species, native) => VolunteerGreeted?.Invoke(id, hex, species, native);

            Motes = SunMotes.Attach(this);
            steps.Mark("interface");

            LoadingStatus.Set("Bringing in the wildlife");
            yield return null;
            using (PerfMarkers.Load("ChickenWings").Auto()) SiteAnimals.StartChickenWings(Site);
            using (PerfMarkers.Load("CanopyShadows").Auto()) canopyShadows =
                CanopyShadows.Attach(WorldRoot, Site, View, Canopies, Lighting);
            // The getters are lambdas, so they read Lighting and the camera target each time they
            // are called. With no Lighting, daylight reads as 1 and the hour as 12.
            living = LivingWorld.Attach(WorldRoot, Site, View, GroundY, Camera.main, () => CameraController.Target,
                () => Lighting != null ? Lighting.Daylight : 1f, ghostMaterial,
                Controller != null ? Controller.Catalog : null);
                // The same clock the sky shows the player.
                living.Hour = () => Lighting != null ? Lighting.hour : 12f;
                WireWildlife();
                // The wildlife is prepared in steps, one frame each.
                var wildlife = living.PrepareWildlife();
                while (wildlife.MoveNext()) yield return null;
            // The ocean sound condition is re-evaluated through the lambda and is false whenever
            // Controller is null.
            using (PerfMarkers.Load("OceanLife").Auto())
                OceanLife.Attach(this, () => Controller != null && Controller.SoundOn && Controller.SiteActive);
            steps.Mark("living world");
            yield return null;

            using (PerfMarkers.Load("Animals").Auto()) Animals = SiteAnimals.Attach(WorldRoot, Site, GroundY,
                () => AmbientAnimalClock, () => Lighting != null ? Lighting.Daylight : 1f,
                message => Controller?.ReportProblem(message), ghostMaterial);
            // Attach may return null, so every later assignment to Animals checks it first.
            if (Animals != null) Animals.Obstacles = View;

            // One getter is shared by FieldHooks3D and Animals.Adopted. It returns null while View
            // is missing.
            FieldHooks3D.ShownDogs = () => View != null ? View.AdoptedDogs : null;
            if (Animals != null) Animals.Adopted = FieldHooks3D.ShownDogs;
            if (Animals != null) Animals.Hour = () => Lighting != null ? Lighting.hour : 12f;
            // Night is derived from a SkyState built from the current hour, and is 0 when there is
            // no Lighting.
            if (View != null) View.Night = () => Lighting != null ? new SiteLighting.SkyState(Lighting.hour).night : 0f;
            steps.Mark("animals");

            LoadingStatus.Set("Growing the grass");
            yield return null;
            GroundProfile.Load(Site?.siteId).Apply();
            // The grass waits for its site maps.
            while (GrassMaps != null && !GrassMaps.IsCompleted) yield return null;
            // The grass attaches only after the wait above ends, which happens when GrassMaps is
            // null or its task has completed.
            using (PerfMarkers.Load("Grass").Auto()) grassRenderer = GrassRenderer.Attach(this);
            steps.Mark("grass");

            LoadingStatus.Set("Placing rocks");
            yield return null;
            // Yielding the nested enumerator makes Unity run the rock steps to completion before
            // this coroutine resumes. The renderer arrives through the callback, not as a return
            // value.
            yield return RockRenderer.AttachSteps(this, made => rockRenderer = made, false);
            steps.Mark("rocks");
            GiveRocksToAnimals(chickens: true);
            steps.Mark("perches");
            Debug.Log($"Site play: {steps}.");

            FinishBuilding();
        }

        /// <summary>Opens a new world session for this site with a fresh authority client and starts it.</summary>
        async Task CreateSessionAndLoop()
        {
            // The server, player name, world namespace, token and owner to reattach all come from
            // launch arguments. A missing -world leaves the current namespace unchanged.
            authority.BaseUrl = LaunchServer.Server;
            authority.DisplayName = CommandLine("-playerName");
            var worldNamespace = CommandLine("-world"); if (worldNamespace != null) authority.WorldNamespace = worldNamespace;
            // A token handed over in a file wins and is not persisted
            var tokenFile = CommandLine("-tokenFile");
            // The token file's contents are trimmed. PersistToken is set to false so this token is
            // not kept.
            if (tokenFile != null) { authority.Token = System.IO.File.ReadAllText(tokenFile).Trim(); authority.PersistToken = false; }
            authority.ReattachOwner = CommandLine("-reattachOwner");
            // A token handed back on reopen replaces the launch identity.
            if (ReopenedToken != null) { authority.Token = ReopenedToken; authority.ReattachOwner = null; }
            // ConnectionError and the presentation clock are cleared so a new session does not
            // inherit them from an earlier attempt.
            authority.SiteId = siteId;
            ConnectionError = null;
            presentationClock.Reset();
            // A sync store exists only when the launch arguments enable it. The
            // -testSiteDataSha256 and -testRulesetVersion arguments override the fingerprint from
            // Site and the built-in ruleset string.
            Session = new WorldSession(new AuthorityClient(SessionConfig(), WorldSyncStore.EnabledByLaunchArguments() ? new WorldSyncStore() : null),
                                       siteId,
                                       CommandLine("-testSiteDataSha256") ?? Site?.WorldSiteDataSha256,
                                       CommandLine("-testRulesetVersion") ?? "pac-flight-272");
            // These checks only log warnings, and the session is created either way.
            if (Site != null && string.IsNullOrEmpty(Site.WorldSiteDataSha256))
                Debug.LogWarning("This build's site export has no site data fingerprint, so a stale map cannot be detected. Rebuild after `unity/tools/site-exports.sh`.");
            else if (Site != null && Site.WorldRulesetVersion != "pac-flight-272")
                Debug.LogWarning("This build's site export came from ruleset " + Site.WorldRulesetVersion +
                    ", but the client speaks pac-flight-272. Rebuild after `unity/tools/site-exports.sh`.");
            // The handlers and the catch below work on this local. Session can later be replaced,
            // and the local tells this session apart from a newer one.
            var session = Session;
            session.Stopped += failure => FailConnection(failure.Problem, Status, failure.Status);
            // The stored world is folded in before the first request leaves.
            session.BeforeFirstRequest = AttachStoredWorldAsync;
            WatchGraphicsMapSession(session);
            if (MemoryReport.Requested) { MemoryReport.World = () => session.Client.DebugReport(); MemoryReport.Site = this; }
            var sessionSite = siteId;
            // Cleared before subscribing, so a session that is reopened waits again for its own
            // first reply.
            firstWorldSeen = false;
            // Because && binds tighter than ||, every snapshot is applied once firstWorldSeen is
            // true. Before that, a snapshot is applied only if it has the schema field and its
            // response site id equals siteId under ordinal comparison.
            session.SnapshotChanged += state =>
            {
                // Presentation waits for the first response that is the server's reply for this site.
                if (firstWorldSeen || state.ContainsKey(KnownServerState.SchemaField) &&
                    string.Equals(siteId, IdentityGuard.ResponseText(state, IdentityField.ResponseSiteId), StringComparison.Ordinal))
                {
                    firstWorldSeen = true;
                    ApplyWorldState(state);
                    // The world names the species the site's travel downloads next (PackTravel's detail).
                    PackTravel.WorldArrived(sessionSite, state);
                }
            };
            session.StatusChanged += line => Status = line;
            // The controller is bound only once building has finished. boundController records
            // which one was bound.
            if (Controller != null && !Building) { Controller.Bind(session); boundController = Controller; }
            try
            {
                Status = $"Connecting to {authority.BaseUrl}…";
                StartupTimeline.Mark("connecting to the world authority");
                LoadProfile.SessionStarting();
                await session.StartAsync();
                StartupTimeline.Mark("world session started");
            }
            catch (Exception ex)
            {
                // A failure is reported only if this session is still the current one, so a stale
                // session cannot overwrite the status of a newer one. Errors that are not
                // AuthorityException fall back to ServerUnavailable with status 0.
                if (ReferenceEquals(Session, session))
                {
                    Status = $"Cannot connect to the world authority at {authority.BaseUrl}: {ex.Message}";
                    FailConnection((ex as AuthorityException)?.Problem ?? SiteProblem.ServerUnavailable,
                                   Status, (ex as AuthorityException)?.Status ?? 0);
                    Debug.LogError(Status);
                }
            }
        }

        /// <summary>
        /// Polls once per frame. The loop stops when the screen is gone or has failed, the site
        /// changes, the director is traveling, or StartupWorldPending reports that the world is no
        /// longer pending.
        /// </summary>
        private IEnumerator FinishStartupScreen(LoadingScreen screen)
        {
            var holding = Time.realtimeSinceStartup;
            var heldSite = siteId;
            while (screen != null && screen.Failure == null && siteId == heldSite &&
                   Director?.Traveling != true && StartupWorldPending(holding))
            {
                // No world, no preparation and no held world means the world is still downloading,
                // so the line reports the bytes received, or 0 without a session. While the world
                // is showing, an integer percent of 47 displays as 40.
                if (View.World == null && !PreparingWorld && heldWorld == null)
                    LoadingStatus.Set(GameDirector.WorldWaitLine(Session?.Client.ReceivingBytes ?? 0L));
                else if (View.ShowingWorld)
                    // The progress in steps of ten percent.
                    LoadingStatus.Set($"{ShowingWorld} ({View.ShowingPercent / 10 * 10} %)");
                else if (View.DecorAsleep)
                    LoadingStatus.Set("Showing the world (99 %)");
                else LoadingStatus.Set(ShowingWorld);
                yield return null;
            }
            // On failure or a destroyed screen the coroutine exits without finishing the screen.
            if (screen == null || screen.Failure != null) yield break;
            // The status line stays up while traveling.
            if (!(Director?.Traveling == true)) LoadingStatus.Clear();
            screen.Finish();
            StartupTimeline.Mark("startup screen lifted");
        }

        /// <summary>
        /// The snapshot is captured on the caller's thread, and only the write runs on Task.Run.
        /// Nothing is saved without a session, with a null state, or at revision 0 or below.
        /// </summary>
        private Task SaveCurrentWorldAsync(WorldSession session, string why)
        {
            if (session == null) return Task.CompletedTask;
            var snapshot = session.CaptureForStore();
            if (snapshot.State == null || snapshot.State.Revision <= 0) return Task.CompletedTask;
            var savedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The cache key ties a save to the launch network arguments, identity, site,
            // namespace, site data fingerprint and ruleset.
            var key = new WorldCache.Key(LaunchNetworkArguments(),
                    IdentityText(),
                    siteId, session.WorldNamespace, session.SiteDataSha256, session.RulesetVersion);
            // The continuation observes a faulted save and logs it. Awaiting the returned task
            // therefore does not rethrow the save's exception.
            return Task.Run(() => SaveCurrentWorld(snapshot, savedAt, key, why)).ContinueWith(task =>
            {
                if (task.IsFaulted)
                    Debug.LogError($"World cache: the save when {why} failed: {task.Exception?.GetBaseException().Message}. The next start downloads the whole world.");
            });
        }

        /// <summary>
        /// Puts a captured world on disk for the next start to adopt. <paramref name="why"/>
        /// names the trigger for the log line.
        /// </summary>
        private void SaveCurrentWorld(WorldSyncStore.StoreSnapshot snapshot, long savedAt, WorldCache.Key key, string why)
        {
            var watch = Stopwatch.StartNew();
            var globals = new JObject();
            // Each global token is deep-cloned into a fresh JObject, and the tuple's third element
            // is ignored.
            foreach (var (name, token, _) in snapshot.Globals) globals[name] = token.DeepClone();
            var state = snapshot.State;
            var stamp = new WorldCache.Stamp
            {
                Revision = state.Revision, Generation = state.Generation, Root = state.Root,
                StepAt = state.StepAt, SimulatedAt = state.SimulatedAt,
                SavedAt = savedAt,
            };
            // The hexes are passed as a delegate instead of being flattened here. The log line
            // divides the returned size by 1024 to report it in KB.
            var size = WorldCache.Save(key, stamp, globals,
                () => snapshot.HexesFlat(new FlatJson()));
            Debug.Log($"World cache: saved revision {state.Revision} ({size / 1024} KB) in {watch.ElapsedMilliseconds} ms ({why}).");
        }
    }
}
