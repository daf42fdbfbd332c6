/*
 * Keeps a local copy of the synced world for each session. When a session attaches, it reuses a
 * store kept in memory from earlier in the run, or else loads the disk cache on a worker thread,
 * adopts it into the client and shows it before the server's changes arrive. Saves go on a single
 * task chain, so writes run one after another, and a save is skipped when the revision has not
 * changed. Retiring a session keeps its store in memory or disposes it. Small forwarding helpers
 * feed greetings, light, sound, dogs and gates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using static Torlavex.CameraControl.EyeLevel;
using Torlavex.Play;
using Torlavex.Ground;
using Torlavex.Grass;
using Torlavex.Net;
using Torlavex.Live;
using Torlavex.Vegetation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex
{
    public sealed partial class SiteBootstrap : MonoBehaviour, ISiteHost, ICharacterCreator, ICharacterLab, IDogLab, IFieldOpening, IGraphicsMap
    {
        [Header("Site")]
        [Tooltip("pacific-flight, ohia-lani, hoohui, or kaiwiki. Command line: -site <id>.")]
        public string siteId = "pacific-flight";
        public bool buildOnStart = true;
        [Header("Authority")]
        [Tooltip("Command line: -authority <API root> or -connect <QR code URI>, -playerName <name>, -saveServer, -world <namespace>, -tokenFile <path>. Environment: TORLAVEX_AUTHORITY. Saved: Net.ServerSetting.")]
        public AuthorityConfig authority = new AuthorityConfig();
        public bool connectOnStart = true;
        public string Status { get; private set; } = "Not connected.";

        private readonly PresentationClock presentationClock = new PresentationClock(null);
        private readonly HashSet<string> undrawableShown = new HashSet<string>();
        private int shownFirstFrame = -1;
        private List<string> siteSpecies = new List<string>();
        private List<string> ownSpecies = new List<string>();
        private readonly List<GameObject> graphicsGoats = new List<GameObject>();
        /// <summary>
        /// Revision of the last queued save; -1 means nothing has been saved in this session, so
        /// the first snapshot with any other revision is written.
        /// </summary>
        private long worldCacheSavedRevision = -1L;
        /// <summary>
        /// Tail of the save chain; it starts completed, so the first save's Write runs at once.
        /// </summary>
        private Task worldCacheSaving = Task.CompletedTask;

        public SiteBootstrap()
        {
        }

        public static float BuildStartedAt { get; private set; } = -1f;
        public static readonly TimeSpan SynchronousBuildLimit = TimeSpan.FromMinutes(5d);
        private static float loggedRenderScale = -1f;
        private static readonly (float, float)[] GatePerchSpots = { (0.55f, -1f), (0.5f, 1f), (1.15f, 1f) };
        private static readonly IReadOnlyList<GraphicsTest> NoTests = Array.Empty<GraphicsTest>();

        GameObject ISiteHost.gameObject => gameObject;
        Transform ISiteHost.transform => transform;

        /// <summary>
        /// Decides where the session's first world comes from, in this order: no cache for map
        /// namespaces, then the in-memory kept store, then the disk cache. The server is left to
        /// send the whole world whenever a step returns early.
        /// </summary>
        private async Task AttachStoredWorldAsync(WorldSession session)
        {
            // Subscribes only once, so later attaches do not add the drop handler again.
            if (!lowMemoryHooked)
            {
                lowMemoryHooked = true;
                Application.lowMemory += () => WorldStoreKeeper.DropAll("the device is low on memory");
            }
            AuthorityClient client = session.Client;
            // Map namespaces get a null key, so SaveWorldCache and RetireSession neither write nor
            // keep a store for them.
            if (GraphicsTests.IsMapNamespace(client.WorldNamespace))
            {
                worldCacheKey = null;
                return;
            }
            WorldCache.Key key = KeyFor(session);
            worldCacheKey = key;
            if (key != null && WorldCacheEnabled)
                session.UseCommandLog(key);
            worldCacheSavedRevision = -1L;
            // Backdates the last save by 240 s, so SaveWorldCacheNowAndThen waits 240 s less
            // before its first timed save.
            worldCacheSavedAt = Time.realtimeSinceStartup - 240f;
            if (client.Sync == null || key == null)
                return;

            // A store kept by RetireSession is used even when WorldCacheEnabled is false, because
            // that check only comes after this one.
            WorldSyncStore kept = WorldStoreKeeper.Take(WorldStoreKeeper.KeyFor(key));
            if (kept != null)
            {
                client.AdoptStore(kept);
                UnityEngine.Debug.Log(string.Format("World cache: this project's store from earlier in this run (revision {0}); asking for the changes.", kept.Revision));
                ShowStoredWorld(session, kept);
                return;
            }
            if (!WorldCacheEnabled)
                return;
            if (LoadMarker.SkipsCache(siteId))
            {
                UnityEngine.Debug.LogWarning("World cache: not used for " + siteId + ", which did not finish loading last time. The server sends the whole world.");
                return;
            }

            _ = WorldCache.Folder;
            WorldSyncStore store = new WorldSyncStore();
            Stopwatch clock = Stopwatch.StartNew();
            // The load runs off the main thread into a fresh store, which is adopted only if it
            // loads fully.
            WorldCache.LoadOutcome outcome = await Task.Run(() => WorldCache.LoadInto(key, store));
            // While awaiting, the session may have been replaced or stopped; the loaded store is
            // then thrown away and only fault outcomes are reported, not Missing or Skipped.
            if (session != Session || session.Stopping.IsCancellationRequested)
            {
                store.Dispose();
                if (outcome.IsFault)
                    ReportWorldCacheLoadOutcome(outcome, key.Site);
                return;
            }
            if (outcome.Status != WorldCache.LoadStatus.Loaded)
            {
                store.Dispose();
                ReportWorldCacheLoadOutcome(outcome, key.Site);
                return;
            }
            // Clears any earlier failure notice under the shared key before the store is adopted.
            ReportWorldCacheLoadOutcome(outcome, key.Site);
            client.AdoptStore(store);
            // A store without a revision logs "?".
            string revision = store.Revision?.ToString() ?? "?";
            UnityEngine.Debug.Log(string.Format("World cache: loaded {0} from {1:u} in {2} ms; asking the server for the changes.",
                revision, DateTimeOffset.FromUnixTimeMilliseconds(outcome.Opened.Stamp.SavedAt), clock.ElapsedMilliseconds));
            ShowStoredWorld(session, store);
        }

        /// <summary>
        /// Turns a load outcome into a player notice: Loaded clears the notice, Missing stays
        /// silent, Skipped only logs, and the three fault states report one notice under
        /// WorldCacheNoticeKey.
        /// </summary>
        public static void ReportWorldCacheLoadOutcome(WorldCache.LoadOutcome outcome, string site = null)
        {
            switch (outcome.Status)
            {
                case WorldCache.LoadStatus.Loaded:
                    FailureNotice.Clear(WorldCacheNoticeKey);
                    return;
                case WorldCache.LoadStatus.Missing:
                    return;
                case WorldCache.LoadStatus.Skipped:
                    UnityEngine.Debug.Log("World cache: not used, because " + outcome.Why + ". The server sends the whole world.");
                    return;
                case WorldCache.LoadStatus.Unreadable:
                case WorldCache.LoadStatus.Damaged:
                case WorldCache.LoadStatus.Failed:
                    string message;
                    if (outcome.Status == WorldCache.LoadStatus.Unreadable)
                        message = "Local world cache could not be read. Loading full world from server.";
                    else if (outcome.Status == WorldCache.LoadStatus.Damaged)
                        message = "Local world cache was damaged and discarded. Loading full world from server.";
                    else
                        message = "Local world cache failed to load. Loading full world from server.";
                    // Example: site "ohia-lani", status Damaged and a blank Why give the detail
                    // "site=ohia-lani, Damaged: Damaged".
                    string why = string.IsNullOrWhiteSpace(outcome.Why) ? outcome.Status.ToString() : outcome.Why;
                    string detail = string.IsNullOrWhiteSpace(site)
                        ? string.Format("{0}: {1}", outcome.Status, why)
                        : string.Format("site={0}, {1}: {2}", site, outcome.Status, why);
                    FailureNotice.Report(WorldCacheNoticeKey, message, detail);
                    return;
                default:
                    return;
            }
        }

        private static void ShowStoredWorld(WorldSession session, WorldSyncStore store)
        {
            // A store with no snapshot shows nothing, and the session waits for the server.
            WorldSyncStore.SavedState state = store.Snapshot()?.State;
            if (state == null)
                return;
            // Materializes at StepAt, else at SimulatedAt, else at that value's default when both
            // are missing.
            JObject world = store.MaterializeAt(state.StepAt ?? state.SimulatedAt.GetValueOrDefault(), null);
            session.ShowStoredWorld(world, state.Generation);
        }

        /// <summary>
        /// Saves while the session is still alive, then takes the client, store and key before
        /// Dispose so they can still be used afterwards.
        /// </summary>
        private void RetireSession(string why = null, bool save = true)
        {
            WorldSession session = Session;
            if (session == null)
                return;
            if (save)
                SaveWorldCache(why ?? "the site closes");
            AuthorityClient client = session.Client;
            WorldSyncStore sync = client.Sync;
            WorldCache.Key key = worldCacheKey;
            session.Dispose();
            WorldCells.ForgetKept();
            if (sync == null)
                return;
            // The client lets go of the store before it is either kept or disposed.
            sync.Release(client);
            // Keeps the store only with a reason, a key and a known revision; a null reason saves
            // as "the site closes" but always disposes the store.
            if (why != null && key != null && sync.Revision.HasValue)
            {
                WorldStoreKeeper.Keep(WorldStoreKeeper.KeyFor(key), sync);
                return;
            }
            sync.Dispose();
        }

        /// <summary>
        /// The command log is saved on every call, even when the world cache is disabled or there
        /// is nothing new to write.
        /// </summary>
        private void SaveWorldCache(string why, bool wait = false)
        {
            WorldCacheSave save = new WorldCacheSave();
            save.why = why;
            Session?.SaveCommandLogNow();
            if (!WorldCacheEnabled)
                return;
            WorldSyncStore sync = Session?.Client.Sync;
            save.key = worldCacheKey;
            // No save while reconnecting. Session is non-null here, because sync came from it.
            if (sync == null || save.key == null || Session.Reconnecting)
                return;
            save.snapshot = sync.Snapshot();
            if (save.snapshot == null || save.snapshot.State.Revision == worldCacheSavedRevision)
                return;
            // The revision and time are recorded when the save is queued, not when the write
            // finishes.
            worldCacheSavedRevision = save.snapshot.State.Revision;
            worldCacheSavedAt = Time.realtimeSinceStartup;
            _ = WorldCache.Folder;
            save.savedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Each save waits for the one before it; ContinueWith runs after faults too, so a
            // failed write does not stop later saves, and Report follows its own Write.
            worldCacheSaving = worldCacheSaving
                .ContinueWith(new Action<Task>(save.Write), TaskScheduler.Default)
                .ContinueWith(new Action<Task>(save.Report), TaskScheduler.Default);
            // Only the quitting path waits, and for at most 2 s; past that the write goes on in
            // the background.
            if (wait && !worldCacheSaving.Wait(TimeSpan.FromSeconds(WorldCacheQuitWaitSeconds)))
                UnityEngine.Debug.LogWarning(string.Format("World cache: the save of revision {0} did not finish within {1} s of quitting; the file of the save before stays.", save.snapshot.State.Revision, WorldCacheQuitWaitSeconds));
        }

        /// <summary>
        /// Called often; it acts only once WorldCacheSaveSeconds have passed since the last save or
        /// attempt.
        /// </summary>
        private void SaveWorldCacheNowAndThen()
        {
            if (Session == null || Time.realtimeSinceStartup - worldCacheSavedAt < WorldCacheSaveSeconds)
                return;
            // Resets the timer before saving, so an attempt skipped for an unchanged revision also
            // restarts the wait.
            worldCacheSavedAt = Time.realtimeSinceStartup;
            SaveWorldCache("every 5 minutes");
        }

        /// <summary>
        /// In-memory stores are always dropped, even with the cache disabled; disk files are
        /// removed on a worker, and a failure is only logged.
        /// </summary>
        private static void ForgetServerWorlds(string server)
        {
            WorldStoreKeeper.DropAll("the player chose another server");
            if (string.IsNullOrEmpty(server) || !WorldCacheEnabled)
                return;
            _ = WorldCache.Folder;
            Task.Run(() => { WorldCache.ForgetServer(server); }).ContinueWith(task =>
            {
                if (task.IsFaulted)
                    UnityEngine.Debug.LogWarning("World cache: could not delete the files of " + server + ": " + task.Exception?.GetBaseException().Message);
            }, TaskScheduler.Default);
        }

        private void ShowGreeting(string id, string hex, string species, bool native) => VolunteerGreeted?.Invoke(id, hex, species, native);
        private Vector3 GreetingAnchor() => CameraController.Target;
        /// <summary>
        /// Without Lighting, greetings assume full daylight and noon.
        /// </summary>
        private float GreetingDaylight() => Lighting != null ? Lighting.Daylight : 1f;
        private float GreetingHour() => Lighting != null ? Lighting.hour : 12f;
        // Makes a sound only when the player turned sound on and is here.
        private bool SoundWanted() => Controller != null && Controller.SoundOn && Controller.SiteActive;
        private double AmbientAnimalTime() => AmbientAnimalClock;
        private float AmbientSiteLight() => Lighting != null ? Lighting.Daylight : 1f;
        private void ReportGoatProblem(string message) => Controller?.ReportProblem(message);
        private AdoptedDogs PlaytimeDogs() => View != null ? View.AdoptedDogs : null;
        private float GraphicsMapHour() => Lighting != null ? Lighting.hour : 12f;
        /// <summary>
        /// Night comes from the sky state at the current hour, or 0 with no Lighting.
        /// </summary>
        private float GraphicsMapNight() => Lighting != null ? new SiteLighting.SkyState(Lighting.hour).night : 0f;
        private void KeepRockRenderer(RockRenderer made) => rockRenderer = made;

        /// <summary>
        /// Compares distance on the ground plane only, ignoring height, using squares to avoid a
        /// root. Example: a dog at (3, 9, 4) checked against the origin with 5 m gives 9 + 16 = 25,
        /// which is not below 25, so false.
        /// </summary>
        private static bool DogWithin(GameObject dog, Vector3 at, float meters)
        {
            if (dog == null)
                return false;
            Vector3 position = dog.transform.position;
            return new Vector2(position.x - at.x, position.z - at.z).sqrMagnitude < meters * meters;
        }

        private sealed class GraphicsMapVisit
        {
            public string Namespace;
            public string Site;
            public List<GraphicsTest> Tests;
        }

        /// <summary>
        /// Holds two obstacle sets for a gate and swaps which one is present in a shared obstacle
        /// list.
        /// </summary>
        public sealed class GateWalk
        {
            public readonly List<Obstacle> Closed = new List<Obstacle>();
            public readonly List<Obstacle> Open = new List<Obstacle>();

            public void Show(List<Obstacle> obstacles, bool open)
            {
                List<Obstacle> gone;
                List<Obstacle> came;
                if (open)
                {
                    gone = Closed;
                    came = Open;
                }
                else
                {
                    gone = Open;
                    came = Closed;
                }
                // Removes every obstacle of the other state, then adds this state's obstacles only
                // if absent, so repeating a call leaves the list unchanged.
                foreach (Obstacle p in gone)
                    obstacles.Remove(p);
                foreach (Obstacle p in came)
                    if (!obstacles.Contains(p))
                        obstacles.Add(p);
            }
        }

        /// <summary>
        /// Adds two points for a spot: one on the ground and one GateViewTop above it. p.y is the
        /// second ground coordinate, passed third to ToUnity.
        /// </summary>
        private static void AddGateView(Vector2 p, Func<float, float, float> ground, List<Vector3> points)
        {
            float height = ground(p.x, p.y);
            points.Add(SiteFrame.ToUnity(p.x, height, p.y));
            points.Add(SiteFrame.ToUnity(p.x, height + GateViewTop, p.y));
        }

        /// <summary>
        /// Logs a fault and returns null. A cancelled or unfinished task also returns null, without
        /// a log; Result is read only after completion, so it never blocks.
        /// </summary>
        internal static RestorationField Settled(Task<RestorationField> task)
        {
            if (task.IsFaulted)
                UnityEngine.Debug.LogException(task.Exception);
            return task.Status == TaskStatus.RanToCompletion ? task.Result : null;
        }

        private sealed partial class WorldCacheSave
        {
            /// <summary>
            /// Values captured on the main thread when the save is queued, so Write and Report on
            /// the worker use this copy and not the live fields.
            /// </summary>
            public WorldSyncStore.StoreSnapshot snapshot;
            public long savedAt;
            public WorldCache.Key key;
            public string why;
        }
    }
}
