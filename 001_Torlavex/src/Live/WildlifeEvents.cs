/*
 * Watches a site's special wildlife events and plays them near the camera. The constructor cuts
 * each event's field cells into areas at the event's resolution. Each frame, Update first runs
 * what plays: the main performance, a staying goose family, and a hint sign. Otherwise it carries
 * on one sliced AreaRun, or at most once per CheckSeconds calls Check. Check marks areas dirty
 * from the step schedule and from world and fence changes, then reads the nearest stale area and
 * plans a performance where a read area's state allows one. The posesNow and posesBefore buffers
 * are shared and refilled every frame, and cooldown days are kept in DevicePrefs under the world's
 * key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using Debug = UnityEngine.Debug;

namespace Torlavex.Live
{
    /// <summary>
    /// The special wildlife events a player can happen on. Each second the client reads the areas near the
    /// view against <see cref="WildlifeCriteria"/>, a slice of work per frame, and when an area's conditions
    /// hold and the view is right it plays the event's performance on the living plants: a blue swarm over
    /// host crowns, a sky dance over shelter, or a nēnē family walking out from under a shrub. Events with a
    /// hint show a sign now and then while only the hint's conditions hold.
    /// </summary>
    public sealed class WildlifeEvents
    {
        // the play's own numbers
        public const float ViewRadius = 60f;
        /// <summary>
        /// Update calls Check at most once per this many seconds of game time; a reading already in
        /// progress is carried on every frame regardless of this gap.
        /// </summary>
        public const float CheckSeconds = 1f;
        /// <summary>
        /// Once this many stale readings have started in one check, an event's scan of its near
        /// areas stops at the next stale area. A run that doesn't finish in its slice also ends the
        /// whole check, so in practice one reading starts per check.
        /// </summary>
        public const int RunsPerCheck = 1;
        /// <summary>
        /// Farthest a swarm's host perches, and a hint sign's loop centre, may be from the camera.
        /// A swarm's chosen centre is tested against it a second time after perches are narrowed
        /// down.
        /// </summary>
        public const float SwarmCameraDistance = 8f;
        /// <summary>
        /// Farthest a sky dance's ground spot may be from the camera. It also caps the
        /// camera-to-view-middle distance before a non-swarm hint call may sound.
        /// </summary>
        public const float DanceCameraDistance = 90f;
        /// <summary>
        /// Viewport margin handed to the InView test for swarm perches, the dance's height, the
        /// family's grass and the hint loop's centre.
        /// </summary>
        public const float DanceViewMargin = 0.1f;

        /// <summary>
        /// Perches kept for a swarm must lie within this flat distance of the crown nearest the
        /// view's middle. SwarmHostsUpM is the matching vertical limit, so one swarm stays over
        /// neighbouring crowns.
        /// </summary>
        public const float SwarmHostsM = 4f;
        public const float SwarmHostsUpM = 1.5f;
        /// <summary>
        /// The chase centre moves from the hosts toward the camera by at most SwarmFrontM, and by
        /// no more than leaves SwarmCameraClearM between it and the camera. Example: a camera 4 m
        /// away gives min(1.8, 4 − 3) = 1 m; at 3 m or less the centre doesn't move.
        /// </summary>
        public const float SwarmFrontM = 1.8f;
        public const float SwarmCameraClearM = 3f;
        /// <summary>
        /// Upper clamp of the swarm's circling radius. The radius is the perches' flat spread plus
        /// 0.8, held between 1.2 and this value.
        /// </summary>
        public const float SwarmRadiusM = 2.5f;
        public const float SwarmBlueScale = 2f;
        /// <summary>
        /// A swarm has between SwarmLow and SwarmHigh blues, both included: the count is 8 + seed %
        /// 5.
        /// </summary>
        public const int SwarmLow = 8, SwarmHigh = 12;
        /// <summary>
        /// Gains passed to the ambience dip when a play begins, for 50 s (swarm), 45 s (dance) or
        /// 60 s (family).
        /// </summary>
        public const float SwarmDip = 0.63f;
        public const float DanceDip = 0.6f;
        /// <summary>
        /// Levels passed with the matching effect sounds in PlaySound.
        /// </summary>
        public const float RustleLevel = 0.18f;
        public const float ClapLevel = 0.35f;
        /// <summary>
        /// A family's shelter shrub must be between FamilyCameraClearM and FamilyCameraDistance
        /// from the eye. Grass patches must lie FamilyGrassNearM to FamilyGrassFarM from the shrub,
        /// and no nearer the eye than the clear distance.
        /// </summary>
        public const float FamilyCameraDistance = 16f;
        public const float FamilyCameraClearM = 2.5f;
        public const float FamilyGrassNearM = 1.5f;
        public const float FamilyGrassFarM = 6f;
        public const float FamilyDip = 0.8f;
        public const float CallLevel = 0.3f;
        public const float PeepLevel = 0.12f;
        /// <summary>
        /// A staying family is dropped once its grass has been away from the view for longer than
        /// this many seconds.
        /// </summary>
        public const float FamilyGoneSeconds = 20f;
        /// <summary>
        /// Negative viewport margin for GrassNearView, so grass somewhat past the view's edge still
        /// counts as near it.
        /// </summary>
        public const float FamilyNearView = -0.3f;

        /// <summary>Saved in <see cref="DevicePrefs"/> as one line: event ids, each followed by ":" and
        /// the game day it last played on, separated by commas. The rest of the key is the world's key,
        /// or the site's id without one.</summary>
        public const string PrefsPrefix = "wildlife.events.";

        /// <summary>
        /// Clip index passed to the ambience's hint call.
        /// </summary>
        public const int SignCallClip = 5;
        /// <summary>
        /// A hint call's source hex must be between SignCallNearM and SignCallFarM flat metres from
        /// SignEar, and its sound sits SignCallUpM above the ground there.
        /// </summary>
        public const float SignCallNearM = 20f;
        public const float SignCallFarM = 80f;
        public const float SignCallUpM = 3f;
        /// <summary>
        /// A hint loop's radius is the crown's flat reach plus SignLoopOutM, held between
        /// SignLoopLowM and SignLoopHighM. Example: a reach of 0.2 gives 0.55, raised to 0.7.
        /// </summary>
        public const float SignLoopOutM = 0.35f;
        public const float SignLoopLowM = 0.7f;
        public const float SignLoopHighM = 1.8f;
        /// <summary>
        /// The loop's nearest edge, its centre's distance from the eye minus the loop radius, must
        /// be at least this far from the eye.
        /// </summary>
        public const float SignCameraClearM = 1.5f;

        /// <summary>
        /// Builds the watcher from the site's wildlife-criteria.json, or returns null when there is
        /// no directory or no file, reporting the missing file and clearing the report once it is
        /// read. Without a view the perch lookup yields no crown and no blooms, so plans fall back
        /// to their no-perch paths.
        /// </summary>
        public static WildlifeEvents Create(SiteData site, WorldView view, PlantEcology ecology,
            Camera camera, Func<Vector3> orbitTarget, SpeciesCatalog catalog = null)
        {
            // A site without a directory has nothing to watch, so any earlier report about the
            // criteria is cleared rather than left showing.
            if (site?.Directory == null) { FailureNotice.Clear("wildlife-criteria"); return null; }
            string path = Path.Combine(site.Directory, "wildlife-criteria.json");
            if (!File.Exists(path))
            {
                FailureNotice.Report("wildlife-criteria", FirstArrivals.MissingCriteriaMessage(site.siteId),
                    "Wildlife events: " + path + " is missing, so no special event plays on " + site.siteId
                    + ". Run unity/tools/site-exports.sh.");
                return null;
            }
            // The criteria are read and the failure notice is cleared before construction, so a
            // report from an earlier site doesn't linger once this one loads.
            JObject criteria = WildlifeCriteria.Read(JObject.Parse(File.ReadAllText(path)), path);
            FailureNotice.Clear("wildlife-criteria");
            // The world is read through a lambda each time rather than captured once, so a view
            // whose World changes later is followed.
            return new WildlifeEvents(site, () => view != null ? view.World : null,
                view != null ? new FirstArrivals.PerchLookup(view.PlantPerches)
                             : new FirstArrivals.PerchLookup((string _, Vector3[] _, Vector3[] _) => (0, 0)),
                ecology, camera, orbitTarget, criteria, catalog ?? new SpeciesCatalog(site));
        }

        /// <summary>The three events this brain can play, by the choreography their entry names,
        /// and no other.</summary>
        public static Kind? KindOf(JObject entry)
        {
            // Only the part of the choreography before the first colon, trimmed, picks the kind.
            // For example "sky-dance:slow" plays as a sky dance, while a missing entry, happens
            // block or choreography becomes an empty string and gives null.
            string choreography = (string)entry?["happens"]?["choreography"];
            choreography = (choreography ?? "").Split(':')[0].Trim();
            return choreography switch
            {
                "blue-swarm" => Kind.BlueSwarm,
                "sky-dance" => Kind.SkyDance,
                "goslings" => Kind.Goslings,
                _ => null,
            };
        }

        /// <summary>One of this site's events, with its cells cut into areas at the event's
        /// resolution and each area's centre and radius.</summary>
        public sealed class Watched
        {
            /// <summary>
            /// Id keys cooldowns, the schedule, the sign timers and lookups by event id.
            /// </summary>
            public string Id;
            public JObject Entry;
            public Kind Kind;
            /// <summary>
            /// Hex resolution at which the event's cells are cut into areas.
            /// </summary>
            public int Resolution;
            /// <summary>
            /// Zero when the repeat mode isn't "cooldown". Allowed then refuses the event after its
            /// first recorded play, and otherwise waits this many game days.
            /// </summary>
            public int CooldownDays;
            /// <summary>
            /// True when the event, its hint or one of its needed creatures has a "fenced"
            /// condition. Fence changes then dirty its areas and readings wait for the enclosure
            /// flood.
            /// </summary>
            public bool ReadsFence;
            /// <summary>
            /// The event's show block without its "quiet" part, so the phase can be tested apart
            /// from idleness and the goat and dog distances.
            /// </summary>
            internal JObject ShowWithoutQuiet;
            public int Plays;
            public int Evaluations;
            /// <summary>
            /// Minutes between hint signs; zero means the event has no hint sign. Always zero for
            /// goslings.
            /// </summary>
            public float SignMinutes;
            public int Signs;
            internal readonly Dictionary<string, Area> Areas = new Dictionary<string, Area>();
            /// <summary>
            /// Maps every hex to the area holding it, so a changed hex can dirty just that area.
            /// </summary>
            internal readonly Dictionary<string, Area> AreaOfHex = new Dictionary<string, Area>();
        }

        /// <summary>One area of one event, and what is known of it: <see cref="State"/> is -1 until
        /// it has been read, and the last reading's state after; <see cref="Next"/> is the earliest
        /// step at which what the last reading read can change; <see cref="Dirty"/> says it must be
        /// read again, because a hex of it or the fences changed.</summary>
        internal sealed class Area
        {
            /// <summary>
            /// Id is the key of the area in its event's Areas dictionary and in the schedule.
            /// </summary>
            public string Id;
            public List<string> Hexes;
            public Vector3 Centre;
            /// <summary>
            /// Largest flat distance from the centre to a member cell's centre, plus two metres.
            /// </summary>
            public float Radius;
            /// <summary>
            /// A world step time. While set, the schedule holds one matching entry, and Check marks
            /// the area dirty once the world's step reaches it.
            /// </summary>
            public long? Next;
            /// <summary>
            /// Check acts only on state 1, which may show the hint, and on state 2, which may start
            /// the performance.
            /// </summary>
            public int State = -1;
            public bool Dirty = true;
        }

        /// <summary>
        /// One performance in progress: a main play, a staying family, or a hint sign. Only the
        /// plan of its own kind is filled, with Circle used for hint signs, and Area is null when
        /// forced.
        /// </summary>
        public sealed class Play
        {
            public Watched Event;
            public Kind Kind;
            public float Start;
            public bool Forced;
            public EventFlight.SwarmPlan Swarm;
            public EventFlight.DancePlan Dance;
            public EventFlight.FamilyPlan Family;
            public EventFlight.CirclePlan Circle;
            /// <summary>
            /// True once a goose family outlives its play or is placed as staying. FamilyFrame then
            /// drops it after its grass leaves the view.
            /// </summary>
            public bool Staying;
            public string Area;
            public Vector3 Spot;
            /// <summary>
            /// Cursors into the play's timed call, clap and peep lists. Each entry fires at most
            /// once as t passes it.
            /// </summary>
            internal int nextCall, nextClap, nextPeep;
            internal bool rustled, settledRustle;
            /// <summary>
            /// Set once the cooldown day has been written, so Remember runs at most once per play.
            /// </summary>
            internal bool recorded;
            /// <summary>
            /// Last time the staying family's grass was near the view.
            /// </summary>
            internal float seen;
        }

        /// <summary>One area's reading, spread over frames: the hexes of each resolution it needs,
        /// then each condition, then the event's state.</summary>
        internal sealed class AreaRun
        {
            /// <summary>
            /// Watched, Area, Index and Step are fixed when the run starts. Hexes are read from the
            /// world current at each frame unless the run is whole.
            /// </summary>
            public Watched Watched;
            public Area Area;
            public JObject World;
            public PlantIndex Index;
            public long Step;
            /// <summary>
            /// Context that each read hex is remembered into as it arrives, built before any hex is
            /// read.
            /// </summary>
            public WildlifeCriteria.Context Warm;
            public int PartsRead;
            /// <summary>
            /// Context for conditions and the event state, built only once every part is read and
            /// any fence flood is done.
            /// </summary>
            public WildlifeCriteria.Context Final;
            /// <summary>
            /// Every condition to evaluate, with the hexes and resolution it reads. Holds is called
            /// on them one at a time across frames, and the results are dropped, so only what the
            /// context's Memo keeps carries over.
            /// </summary>
            public List<(JObject condition, IReadOnlyList<WildlifeCriteria.AreaHex> hexes, int resolution)> Conditions;
            public int ConditionsRun;
            /// <summary>
            /// Frames, MainMs and NextMs are counters for the slowest-run statistics only.
            /// </summary>
            public int Frames;
            public double MainMs;
            public double NextMs;
            public readonly WildlifeCriteria.Memo Memo = new WildlifeCriteria.Memo();
            public readonly List<Part> Parts = new List<Part>();

            /// <summary>
            /// First part at the resolution, or null when the run has none.
            /// </summary>
            public Part At(int resolution) => Parts.Find(p => p.Resolution == resolution);

            /// <summary>
            /// The hex names of one resolution's area, with Hexes filled in the same order until it
            /// matches Names in count. Next is the earliest change step over the hexes read so far.
            /// </summary>
            internal sealed class Part
            {
                public int Resolution;
                public IReadOnlyList<string> Names;
                public long? Next;
                public readonly List<WildlifeCriteria.AreaHex> Hexes = new List<WildlifeCriteria.AreaHex>();
            }
        }

        public enum Kind
        {
            BlueSwarm = 0,
            SkyDance = 1,
            Goslings = 2,
        }

        /// <summary>
        /// cellNeighbours is a plain snapshot of cell indices and neighbours, handed to the
        /// enclosure flood that runs off the main thread.
        /// </summary>
        private readonly SiteData site;
        private readonly Func<JObject> worldOf;
        private readonly FirstArrivals.PerchLookup perchesOf;
        private readonly PlantEcology ecology;
        private readonly Camera camera;
        private readonly Func<Vector3> orbitTarget;
        private readonly SpeciesCatalog catalog;
        private readonly JObject criteria;
        private readonly (string index, IReadOnlyList<string> neighbours)[] cellNeighbours;
        /// <summary>
        /// Built on the first flood and reused for every later one.
        /// </summary>
        private WildlifeCriteria.Lattice lattice;
        /// <summary>
        /// fencesDirty and pendingSegments hold a fence change until a flood takes it up; the flood
        /// task carries the lattice, the enclosed hex set and its time.
        /// </summary>
        private bool fencesDirty;
        private JToken pendingSegments;
        private Task<(WildlifeCriteria.Lattice lattice, HashSet<string> enclosed, double ms)> flood;
        /// <summary>
        /// Keeps the flood failure from being logged more than once.
        /// </summary>
        private bool floodFailed;
        /// <summary>
        /// lastSegments and lastWorld are what TrackChanges compared against last time.
        /// </summary>
        private JToken lastSegments;
        private JObject lastWorld;
        private float nextCheck;
        private float lastTime;
        /// <summary>
        /// The main performance; while set, Update neither checks nor carries on readings.
        /// </summary>
        private Play playing;
        /// <summary>
        /// True while a sky dance has hidden the wildlife's owl and not yet released it.
        /// </summary>
        private bool owlHeld;
        /// <summary>
        /// Cache of last-played days, kept while the prefs key stays the same.
        /// </summary>
        private Dictionary<string, long> played;
        private string playedKey;
        /// <summary>
        /// The last two owl positions and their times, sampled in Update, give the dancer's
        /// starting velocity.
        /// </summary>
        private Vector3 lastOwl;
        private Vector3 previousOwl;
        private Play family;
        private Play sign;
        /// <summary>
        /// Event whose hint the next checks show in every near area, bypassing the reading.
        /// </summary>
        private Watched forcedHint;
        /// <summary>
        /// Rotates the goose call and gosling peep variants.
        /// </summary>
        private int nextSound;
        /// <summary>
        /// The area reading spread over frames, or null.
        /// </summary>
        private AreaRun running;

        /// <summary>
        /// Creatures by id with ordinal matching; a later duplicate id replaces the earlier.
        /// </summary>
        private readonly Dictionary<string, JObject> creatures =
            new Dictionary<string, JObject>(StringComparer.Ordinal);
        private readonly List<Watched> events = new List<Watched>();
        /// <summary>
        /// Ordered by step first, so Min is the next area due. GoOn removes an area's old entry
        /// before adding its new one.
        /// </summary>
        private readonly SortedSet<(long at, string eventId, string areaId)> schedule =
            new SortedSet<(long at, string eventId, string areaId)>();
        /// <summary>
        /// Site areas by creature resolution, built on first need and then kept.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, List<string>>> creatureAreas =
            new Dictionary<int, Dictionary<string, List<string>>>();
        private readonly List<(float distM, Area area)> near = new List<(float, Area)>();
        /// <summary>
        /// Filled by the perch lookup, which returns how many crown points and bloom points it
        /// wrote.
        /// </summary>
        private readonly Vector3[] perchPoints = new Vector3[4];
        private readonly Vector3[] bloomPoints = new Vector3[2];
        /// <summary>
        /// Parallel lists: entry i of posesNow is a creature now, and entry i of posesBefore is the
        /// same creature one smoothed frame earlier.
        /// </summary>
        private readonly List<Wildlife.NearCreature> posesNow = new List<Wildlife.NearCreature>();
        private readonly List<Wildlife.NearCreature> posesBefore = new List<Wildlife.NearCreature>();
        /// <summary>
        /// Replaced whole by each flood, never changed in place, so a context built earlier keeps
        /// the set it captured.
        /// </summary>
        private HashSet<string> enclosed = new HashSet<string>(StringComparer.Ordinal);
        private (long day, long level) lastStamp = WorldStamp.None;
        /// <summary>
        /// Starts at negative infinity, so an idle gate passes before any input is seen.
        /// </summary>
        private float lastInput = float.NegativeInfinity;
        /// <summary>
        /// NaN until owl positions have been sampled; DanceFor checks previousOwlTime to know two
        /// samples exist.
        /// </summary>
        private float lastOwlTime = float.NaN;
        private float previousOwlTime = float.NaN;
        /// <summary>
        /// Time before which each event's hint sign may not show again.
        /// </summary>
        private readonly Dictionary<string, float> nextSignAt = new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>Milliseconds of work an area reading may take in one frame.</summary>
        public double SliceMs { get; set; } = 2;

        /// <summary>The last sounds the events made: what, where and when.</summary>
        public readonly List<(string what, Vector3 at, float time)> Sounds = new List<(string, Vector3, float)>();

        /// <summary>
        /// A one-element list reused so NextChangeAt can be asked about a single hex without
        /// allocating.
        /// </summary>
        private readonly List<WildlifeCriteria.AreaHex> oneHex = new List<WildlifeCriteria.AreaHex> { default };

        /// <summary>
        /// A null key or result falls back to the site's id for the prefs key; a null Hour reads as
        /// midday, 12.
        /// </summary>
        public Func<string> WorldKey { get; set; }
        public Func<float> Hour { get; set; }

        /// <summary>Whether a player's goat is within the given metres of this point.</summary>
        public Func<Vector3, float, bool> GoatWithin { get; set; }
        public Func<Vector3, float, bool> DogWithin { get; set; }

        /// <summary>The ground's height at a site point.</summary>
        public Func<float, float, float> GroundY { get; set; }

        /// <summary>The standing surface's height at a site point; the ground's without one.</summary>
        public Func<float, float, float> StandY { get; set; }

        /// <summary>The time in milliseconds, when a test pins it; the clock's without one.</summary>
        public Func<long> NowMs { get; set; }

        public IReadOnlyList<Watched> Events => events;

        public Play Playing => playing;
        public Play Family => family;
        /// <summary>
        /// Empty while nothing plays, otherwise the buffer refilled each frame, so callers
        /// shouldn't keep it across frames.
        /// </summary>
        public IReadOnlyList<Wildlife.NearCreature> EventPoses =>
            playing == null && family == null && sign == null
                ? Array.Empty<Wildlife.NearCreature>()
                : posesNow;

        /// <summary>The hint sign showing now, or null.</summary>
        public Play Sign => sign;

        /// <summary>Where the hint sign's blue is now, or null.</summary>
        public Vector3? SignBlue
        {
            get
            {
                // The blue's place is computed from the time of the last Update, not from a stored
                // position.
                if (sign == null) return null;
                return EventFlight.CirclePosition(in sign.Circle, lastTime - sign.Start);
            }
        }

        /// <summary>Why the hint sign did not show on the last check, or null.</summary>
        public string LastSignMiss { get; private set; }

        /// <summary>Area readings finished since this was constructed.</summary>
        public int Evaluations { get; private set; }

        public double CheckMs { get; private set; }
        public double SlowestCheckMs { get; private set; }
        public double EnclosureMs { get; private set; }
        public double SlowestIndexMs { get; private set; }
        public double SlowestRunMs { get; private set; }
        public double SlowestPlanMs { get; private set; }
        public double SlowestNextMs { get; private set; }
        public double SlowestSliceMs { get; private set; }
        public int MostRunFrames { get; private set; }
        public bool RunInProgress => running != null;
        /// <summary>
        /// Converts a Stopwatch timestamp difference to milliseconds.
        /// </summary>
        private static double MsSince(long started) =>
            (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;

        public double FrameMs { get; private set; }
        public double SlowestFrameMs { get; private set; }
        public int EnclosedCount => enclosed.Count;
        public string LastMiss { get; private set; }

        /// <summary>Where the sounds go instead of the ambience, when set.</summary>
        public Action<string, Vector3> Sound { get; set; }

        /// <summary>
        /// Indexes creatures and builds each playable event's areas, with centre and radius, and
        /// the creature areas its needs read. Entries of any other choreography are skipped.
        /// </summary>
        public WildlifeEvents(SiteData site, Func<JObject> world, FirstArrivals.PerchLookup perches,
            PlantEcology ecology, Camera camera, Func<Vector3> orbitTarget, JObject criteria, SpeciesCatalog catalog)
        {
            this.site = site;
            this.worldOf = world;
            this.perchesOf = perches;
            this.ecology = ecology;
            this.camera = camera;
            this.orbitTarget = orbitTarget;
            this.criteria = criteria;
            this.catalog = catalog;
            // Every creature is indexed by id before the events, since ReadsFenced and the
            // creature area building below look creatures up.
            foreach (JObject creature in (JArray)criteria["creatures"])
                creatures[(string)creature["id"]] = creature;
            cellNeighbours = site.cells.Select(c => (c.index, (IReadOnlyList<string>)c.neighbors)).ToArray();

            foreach (JObject entry in criteria["events"] as JArray ?? new JArray())
            {
                var kind = KindOf(entry);
                if (kind == null) continue;                       // not yet
                var watched = new Watched
                {
                    Id = (string)entry["id"], Entry = entry, Kind = kind.Value,
                    Resolution = (int)entry["area"]["resolution"],
                    CooldownDays = (string)entry["repeat"]?["mode"] == "cooldown"
                        ? Math.Max(1, (int?)entry["repeat"]["days"] ?? 1) : 0,
                    ReadsFence = ReadsFenced(entry["needs"], criteria) || ReadsFenced(entry["hint"]?["needs"], criteria),
                    ShowWithoutQuiet = (JObject)(entry["show"] as JObject)?.DeepClone(),
                    SignMinutes = kind.Value != Kind.Goslings
                        && (float?)entry["hint"]?["everyMinutes"] is float m && m > 0f ? m : 0f,
                };
                // The clone keeps the entry's own show block whole for GatesHold, which still
                // reads quiet from it.
                watched.ShowWithoutQuiet?.Remove("quiet");
                // Cells outside the field never join an area, so no event reads or plays there.
                foreach (var (id, hexes) in WildlifeCriteria.SiteAreas(
                    site.cells.Where(c => !site.OutsideField(c)).Select(c => c.index), watched.Resolution))
                {
                    var area = new Area { Id = id, Hexes = hexes };
                    // The centre is the mean of member cell positions; the radius is the farthest
                    // member from it. Example: cells at x 0 and 4 on one row give centre x 2,
                    // radius 2, and with the reach added an area radius of 4.
                    float x = 0, z = 0;
                    foreach (string hex in hexes) { var cell = site.CellsByIndex[hex]; x += cell.x; z += cell.z; }
                    x /= hexes.Count;
                    z /= hexes.Count;
                    float radius = 0;
                    foreach (string hex in hexes)
                    {
                        var cell = site.CellsByIndex[hex];
                        radius = Mathf.Max(radius, Mathf.Sqrt((cell.x - x) * (cell.x - x) + (cell.z - z) * (cell.z - z)));
                    }
                    area.Centre = SiteFrame.ToUnity(x, 0, z);
                    area.Radius = radius + 2;            // a cell's reach past its centre: up to one circumradius
                    watched.Areas[id] = area;
                    foreach (string hex in hexes) watched.AreaOfHex[hex] = area;
                }
                // The areas of every creature the event needs, built up front.
                foreach (JToken need in entry["needs"]?["creatures"] as JArray ?? new JArray())
                    if (creatures.TryGetValue((string)need["id"], out var which))
                        CreatureAreas((int)which["area"]["resolution"]);
                events.Add(watched);
            }
        }

        /// <summary>
        /// Returns the cached areas for a resolution, or builds them from the field's cells and
        /// caches them.
        /// </summary>
        private Dictionary<string, List<string>> CreatureAreas(int resolution) =>
            creatureAreas.TryGetValue(resolution, out var areas) ? areas :
                creatureAreas[resolution] = WildlifeCriteria.SiteAreas(
                    site.cells.Where(c => !site.OutsideField(c)).Select(c => c.index), resolution);

        private string Key() => PrefsPrefix + (WorldKey?.Invoke() ?? site.siteId);
        /// <summary>
        /// Reloads the played days whenever the key changes, for example when WorldKey starts
        /// naming another world. Entries are id:day pairs, split at the last colon so an id may
        /// itself hold colons. Entries with an empty id or an unreadable day are dropped.
        /// </summary>
        private Dictionary<string, long> Played()
        {
            string key = Key();
            if (played != null && playedKey == key) return played;
            playedKey = key;
            played = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (string pair in DevicePrefs.GetString(key, "").Split(',',
                         StringSplitOptions.RemoveEmptyEntries))
            {
                int split = pair.LastIndexOf(':');
                if (split > 0 && long.TryParse(pair.Substring(split + 1), out long day))
                    played[pair.Substring(0, split)] = day;
            }
            return played;
        }

        /// <summary>
        /// Whole game days since the game clock's zero; 50 game hours is day 2. A pinned NowMs
        /// replaces the wall clock.
        /// </summary>
        public long GameDay => (long)Math.Floor(SiteWind.GameHours(NowMs?.Invoke() ??
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 24d);
        /// <summary>
        /// True when the event never played. Otherwise it needs a cooldown and a game day at least
        /// its last day plus that cooldown: last played on day 10 with 3 cooldown days, it may play
        /// again from day 13.
        /// </summary>
        public bool Allowed(Watched watched) => !Played().TryGetValue(watched.Id, out long day)
            || (watched.CooldownDays > 0 && GameDay >= day + watched.CooldownDays);
        /// <summary>
        /// Writes every played day for the current key back as one line, sorted by id, and saves at
        /// once.
        /// </summary>
        private void Remember(Watched watched)
        {
            Played()[watched.Id] = GameDay;
            // Ordinal order, not the current culture's.
            DevicePrefs.SetString(playedKey, string.Join(",",
                played.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}:{p.Value}")));
            DevicePrefs.Save();
        }

        /// <summary>Forget what this site has had, to watch again.</summary>
        public void Forget() { DevicePrefs.DeleteKey(Key()); DevicePrefs.Save(); played = null; }

        /// <summary>One frame. Runs what plays; then goes on with an area reading in progress, or
        /// checks whether an event should start (at most once a second—<see cref="CheckSeconds"/>).
        /// </summary>
        public void Update(float time, float light, Wildlife wildlife)
        {
            lastTime = time;
            if (AnyInput()) lastInput = time;
            // The owl is sampled only while not hidden by this class and once per distinct time,
            // so two samples are never taken at the same instant.
            if (wildlife != null && wildlife.Owl is Wildlife.NearCreature bird
                && !owlHeld && time != lastOwlTime)
            {
                previousOwl = lastOwl;
                previousOwlTime = lastOwlTime;
                lastOwlTime = time;
                lastOwl = bird.position;
            }
            // Poses are cleared up front, so each frame's buffers hold only this frame's
            // creatures.
            if (playing != null || family != null || sign != null)
            {
                long d = Stopwatch.GetTimestamp();
                posesNow.Clear(); posesBefore.Clear();
                bool wasPlaying = playing != null;
                if (playing != null)
                {
                    PlayFrame(time, wildlife);
                    // A play that ended this frame leaves nothing in the buffers; the family and
                    // the sign then add their own.
                    if (playing == null) { posesNow.Clear(); posesBefore.Clear(); }
                }
                if (family != null) FamilyFrame(family, time);
                if (sign != null) SignFrame(sign, time);
                if (posesNow.Count > 0)
                    wildlife?.SetEventCreatures(posesNow, posesBefore);
                else
                    wildlife?.ClearEventCreatures();
                FrameMs = (Stopwatch.GetTimestamp() - d) * 1000.0 / Stopwatch.Frequency;
                SlowestFrameMs = Math.Max(SlowestFrameMs, FrameMs);
                // A main play owns the frame: no owl release, no reading and no check until it
                // ends.
                if (wasPlaying) return;
            }
            if (owlHeld && wildlife != null) ReleaseOwl(wildlife);
            // A reading in progress uses this frame's slice and takes the frame, so a check starts
            // only once it is done.
            if (running != null)
            {
                long started = Stopwatch.GetTimestamp();
                GoOn(running, started);
                CheckMs = MsSince(started);
                SlowestCheckMs = Math.Max(SlowestCheckMs, CheckMs);
                return;
            }
            // The next check is set before the early return for no events, so a site without
            // events isn't retried every frame.
            if (time < nextCheck) return;
            nextCheck = time + CheckSeconds;
            if (events.Count == 0) return;
            long began = Stopwatch.GetTimestamp();
            Check(time, light, wildlife);
            CheckMs = MsSince(began);
            SlowestCheckMs = Math.Max(SlowestCheckMs, CheckMs);
        }

        /// <summary>
        /// True while any mouse button, the primary touch or a key is held; Update uses it to time
        /// the player's idleness.
        /// </summary>
        private static bool AnyInput()
        {
            var mouse = Mouse.current;
            if (mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed || mouse.middleButton.isPressed))
                return true;
            var touch = Touchscreen.current;
            if (touch != null && touch.primaryTouch.press.isPressed) return true;
            return KeyInput.AnyHeld();
        }

        /// <summary>
        /// Marks due areas dirty, then for each wanted or hint-due event scans its areas near the
        /// view's middle, nearest first. Each area is read if stale, then acted on by its state: 1
        /// may show the hint and 2 may plan a play. It returns as soon as a play begins or a
        /// reading goes beyond this frame's slice.
        /// </summary>
        private void Check(float time, float light, Wildlife wildlife)
        {
            JObject world = worldOf();
            if (world == null) return;
            TrackChanges(world);
            long step = WorldAnchors.StepTime(world);
            // Every scheduled area whose next change step has passed is marked for reading again;
            // entries for unknown events or areas are just dropped.
            while (schedule.Count > 0 && schedule.Min.at <= step)
            {
                var due = schedule.Min;
                schedule.Remove(due);
                var dueEvent = events.Find(e => e.Id == due.eventId);
                if (dueEvent != null && dueEvent.Areas.TryGetValue(due.areaId, out var dueArea))
                    dueArea.Dirty = true;
            }
            // A missing Hour reads as midday.
            string phase = FirstArrivals.Phase(light, Hour?.Invoke() ?? 12f);
            Vector3 target = orbitTarget();
            PlantIndex index = null;
            // The plant index is built at most once per check, and only when an area is actually
            // reached.
            bool Index()
            {
                if (index != null) return true;
                long started = Stopwatch.GetTimestamp();
                var cells = WorldCells.Of(world);
                bool indexed = cells != null && ecology.TryIndex(cells, out index);
                SlowestIndexMs = Math.Max(SlowestIndexMs, MsSince(started));
                return indexed;
            }
            int runs = 0;
            foreach (var watched in events)
            {
                // A goose event that may not play again can still bring a staying family back, but
                // only while none is shown and its phase allows.
                bool staying = watched.Kind == Kind.Goslings && !Allowed(watched);
                bool wanted = staying
                    ? family == null && FirstArrivals.Shown(watched.ShowWithoutQuiet, phase)
                    : Allowed(watched) && GatesHold(watched, phase, time, null);
                bool signDue = SignDue(watched, phase, time);
                if (!wanted && !signDue) continue;
                // A forced hint treats every near area as read and in state 1, so no reading is
                // needed to show it.
                bool forcedSign = forcedHint == watched;
                near.Clear();
                foreach (var area in watched.Areas.Values)
                {
                    Vector3 offset = area.Centre - target;
                    offset.y = 0f;
                    float distance = offset.magnitude;
                    // An area is near when its centre's flat distance from the orbit target is
                    // within ViewRadius plus its own radius.
                    if (distance <= ViewRadius + area.Radius) near.Add((distance, area));
                }
                near.Sort(Nearest);
                foreach (var (_, area) in near)
                {
                    // An area never read (state −1) or marked dirty needs reading before its state
                    // counts.
                    bool stale = !forcedSign && (area.Dirty || area.State < 0);
                    if (stale && runs >= RunsPerCheck) break;
                    // Without a plant index no area can be judged, so the whole check ends.
                    if (!Index()) return;
                    if (stale)
                    {
                        runs++;
                        running = StartRun(watched, area, world, index, step);
                        // A reading not finished in this frame's slice is left in running; Update
                        // carries it on and this check ends.
                        if (!GoOn(running, Stopwatch.GetTimestamp())) return;
                    }
                    int state = forcedSign ? WildlifeCriteria.EventHint : area.State;
                    if (state == WildlifeCriteria.EventHint)
                    {
                        // A shown sign clears signDue, so at most one sign per event per check.
                        if (signDue && ShowSign(watched, area, index, step, time, forcedSign)) signDue = false;
                        // The scan goes on to farther areas only while a play is still wanted or
                        // the sign is still due; otherwise this event's scan stops.
                        if (wanted || signDue) continue;
                        break;
                    }
                    if (wanted && state == WildlifeCriteria.EventReady)
                    {
                        long planning = Stopwatch.GetTimestamp();
                        Play plan = staying
                            ? FamilyFor(watched, area.Hexes, area.Id, index, step, time, false, true)
                            : PlanFor(watched, area, index, step, time, wildlife, false);
                        SlowestPlanMs = Math.Max(SlowestPlanMs, MsSince(planning));
                        if (plan == null) continue;
                        // A staying family is placed without the quiet gates and without starting
                        // a main play.
                        if (staying) { Stay(plan, time); break; }
                        // The gates are checked again at the planned spot, where the goat and dog
                        // distances apply. A miss here only notes why and goes on to farther
                        // areas.
                        if (!GatesHold(watched, phase, time, plan.Spot))
                            LastMiss = watched.Id + " in " + area.Id + ": not quiet at the spot";
                        else
                        {
                            Begin(plan, wildlife);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the needs' own conditions, or the stay or arrive conditions of a creature they
        /// name, include a "fenced" condition.
        /// </summary>
        private static bool ReadsFenced(JToken needs, JObject criteria)
        {
            bool Fenced(JToken list) =>
                (list as JArray ?? new JArray()).Any(c => (string)c?["type"] == "fenced");
            if (Fenced(needs?["conditions"])) return true;
            foreach (JToken need in needs?["creatures"] as JArray ?? new JArray())
            {
                JToken creature = (criteria["creatures"] as JArray)?.FirstOrDefault(c => (string)c["id"] == (string)need["id"]);
                if (creature != null && (Fenced(creature["stay"]) || Fenced(creature["arrive"]))) return true;
            }
            return false;
        }

        /// <summary>
        /// Dirties areas from what changed since the last check. Changed fence segments dirty every
        /// fence-reading area and queue a flood. A new world or stamp dirties the areas of changed
        /// hexes, or every area when no difference can be found.
        /// </summary>
        private void TrackChanges(JObject world)
        {
            JToken segments = world["fenceSegments"];
            // The reference test skips the deep comparison when the same token comes back.
            if (!ReferenceEquals(segments, lastSegments) && !JToken.DeepEquals(segments, lastSegments))
            {
                fencesDirty = true;
                pendingSegments = segments;
                foreach (var watched in events)
                    if (watched.ReadsFence)
                        foreach (var area in watched.Areas.Values) area.Dirty = true;
            }
            lastSegments = segments;
            var stamp = WorldStamp.Of(world);
            // Same day and level on the same world object means nothing to diff.
            if (stamp.Item1 == lastStamp.day && stamp.Item2 == lastStamp.level && ReferenceEquals(world, lastWorld)) return;
            // Without a previous world, or when the difference can't be computed, every area of
            // every event is marked dirty.
            if (lastWorld != null && WorldChange.TryGetSince(lastWorld, world, out HashSet<string> changes, out bool _, false))
            {
                foreach (string changed in changes)
                    foreach (var watched in events)
                        if (watched.AreaOfHex.TryGetValue(changed, out var area))
                            area.Dirty = true;
            }
            else
            {
                foreach (var watched in events)
                    foreach (var area in watched.Areas.Values) area.Dirty = true;
            }
            lastWorld = world;
            lastStamp = stamp;
        }

        /// <summary>
        /// True only when no flood is pending and the fences are clean. Otherwise it collects a
        /// finished flood, or starts one on a worker with the queued segments and returns false
        /// until that finishes. The lattice is built on the first flood.
        /// </summary>
        private bool FloodReady()
        {
            if (flood != null)
            {
                if (!flood.IsCompleted) return false;
                TakeFlood();
            }
            if (!fencesDirty) return true;
            fencesDirty = false;
            string[] segments = SegmentKeys(pendingSegments);
            var cells = cellNeighbours;
            var known = lattice;
            // The worker gets local copies of the cells, the lattice and the segment keys, so it
            // touches no field of this class.
            flood = Task.Run(() =>
            {
                long started = Stopwatch.GetTimestamp();
                var built = known ?? WildlifeCriteria.LatticeOf(cells);
                return (built, WildlifeCriteria.EnclosedHexes(built, segments), MsSince(started));
            });
            return false;
        }

        /// <summary>
        /// The whole reading's blocking form: waits for a pending flood, then floods any later
        /// fence change on the calling thread.
        /// </summary>
        private void FloodNow()
        {
            if (flood != null)
            {
                ((IAsyncResult)flood).AsyncWaitHandle.WaitOne();
                TakeFlood();
            }
            if (!fencesDirty) return;
            fencesDirty = false;
            long started = Stopwatch.GetTimestamp();
            if (lattice == null) lattice = WildlifeCriteria.LatticeOf(cellNeighbours);
            enclosed = WildlifeCriteria.EnclosedHexes(lattice, SegmentKeys(pendingSegments));
            EnclosureMs = MsSince(started);
        }

        /// <summary>
        /// Takes a finished flood's lattice and enclosed set. On failure the previous enclosed set
        /// stays, and because fencesDirty was already cleared, these segments are flooded again
        /// only after the fences change once more.
        /// </summary>
        private void TakeFlood()
        {
            var done = flood;
            flood = null;
            if (done.IsFaulted || done.IsCanceled)
            {
                if (!floodFailed)
                    Debug.LogError($"Wildlife events: the enclosure flood failed on {site.siteId}, so fenced events keep the last fences' enclosure: {done.Exception?.GetBaseException()}");
                floodFailed = true;
                return;
            }
            var result = done.Result;
            lattice = result.lattice;
            enclosed = result.enclosed;
            EnclosureMs = result.ms;
        }

        /// <summary>
        /// Fence segments as their string keys; anything but an array gives none.
        /// </summary>
        private static string[] SegmentKeys(JToken segments) => (segments as JArray)?.Select(s => (string)s).ToArray() ?? Array.Empty<string>();

        /// <summary>
        /// The enhanced map and the enclosed set are captured now, so a flood finishing later
        /// doesn't change a context already built. A site without a region reads as "hawaii".
        /// </summary>
        private WildlifeCriteria.Context ContextFor(PlantIndex index, long step, WildlifeCriteria.Memo memo)
        {
            var enhanced = index.EnhancedById;
            var inside = enclosed;
            return new WildlifeCriteria.Context
            {
                Catalog = catalog,
                Region = site.Region ?? "hawaii",
                Time = step,
                Groups = criteria["plantGroups"] as JObject,
                Enhanced = id => id != null && enhanced.TryGetValue(id, out bool on) && on,
                Enclosed = hex => inside.Contains(hex),
                Remember = memo,
            };
        }

        /// <summary>
        /// Creature ids from the needs and the hint's needs, in order, duplicates included; callers
        /// that need each once use Distinct.
        /// </summary>
        private static IEnumerable<string> NeededCreatures(JObject entry) =>
            (entry["needs"]?["creatures"] as JArray ?? new JArray())
                .Concat(entry["hint"]?["needs"]?["creatures"] as JArray ?? new JArray())
                .Select(need => (string)need["id"]);

        /// <summary>
        /// Part 0 is always the area's own hexes at the event's resolution. Each other resolution a
        /// needed creature reads adds one part: the creature area holding the area's first hex. The
        /// area is cleared of Dirty now, so a change during the run dirties it again.
        /// </summary>
        private AreaRun StartRun(Watched watched, Area area, JObject world, PlantIndex index, long step)
        {
            var run = new AreaRun { Watched = watched, Area = area, World = world, Index = index, Step = step };
            run.Parts.Add(new AreaRun.Part { Resolution = watched.Resolution, Names = area.Hexes });
            foreach (string id in NeededCreatures(watched.Entry))
            {
                if (!creatures.TryGetValue(id, out var creature)) continue;
                int resolution = (int)creature["area"]["resolution"];
                if (run.At(resolution) == null)
                    run.Parts.Add(new AreaRun.Part
                    {
                        Resolution = resolution,
                        Names = CreatureAreas(resolution)[WildlifeCriteria.AreaOf(area.Hexes[0], resolution)],
                    });
            }
            run.Warm = ContextFor(index, step, run.Memo);
            area.Dirty = false;
            // A fenced event starts its flood now, so it may be done by the time the hexes are
            // read.
            if (watched.ReadsFence) FloodReady();
            return run;
        }

        /// <summary>
        /// Marks the area for reading again and forgets the run if it is the one in progress.
        /// </summary>
        private void Drop(AreaRun run)
        {
            run.Area.Dirty = true;
            if (running == run) running = null;
        }

        /// <summary>Goes on with an area reading until it is done or, unless <paramref name="whole"/>,
        /// its slice of this frame is spent. True when it is done.</summary>
        private bool GoOn(AreaRun run, long began, bool whole = false)
        {
            // A sliced run reads from the current world each frame, so if the world changes
            // meanwhile its hexes may come from different world objects.
            JObject world = whole ? run.World : worldOf();
            // With no world loaded the run just waits for a later frame.
            if (world == null) return Pause(run, began);
            if (!whole) run.Frames++;
            bool worked = false;
            while (run.PartsRead < run.Parts.Count)
            {
                var part = run.Parts[run.PartsRead];
                while (part.Hexes.Count < part.Names.Count)
                {
                    string name = part.Names[part.Hexes.Count];
                    var hex = new WildlifeCriteria.AreaHex(name, WorldCells.Hex(world, name));
                    part.Hexes.Add(hex);
                    worked = true;
                    WildlifeCriteria.Remember(hex, run.Warm);
                    long nextStarted = Stopwatch.GetTimestamp();
                    oneHex[0] = hex;
                    // Each hex's next change is asked on its own, keeping the part's earliest.
                    // Example: hexes changing at steps 40 and 25 leave Next at 25.
                    if (WildlifeCriteria.NextChangeAt(oneHex, run.Step) is long at
                        && (part.Next == null || at < part.Next.Value))
                        part.Next = at;
                    run.NextMs += MsSince(nextStarted);
                    // The slice is checked after every hex, so a frame goes at most one hex past
                    // SliceMs.
                    if (!whole && MsSince(began) >= SliceMs) return Pause(run, began);
                }
                run.PartsRead++;
            }
            // A fenced event's state needs the enclosure, so a sliced run waits for the flood; a
            // whole run floods on the spot.
            if (run.Watched.ReadsFence && run.Final == null)
            {
                if (whole) FloodNow();
                else if (!FloodReady()) return Pause(run, began);
            }
            var watched = run.Watched;
            var area = run.Area;
            var siteRange = new WildlifeCriteria.Site { RegionId = site.Region };
            // The final context and condition list are built once, after all parts are read and
            // the flood is taken.
            if (run.Final == null)
            {
                run.Final = ContextFor(run.Index, run.Step, run.Memo);
                run.Conditions = ConditionsOf(run, siteRange);
            }
            var context = run.Final;
            while (!whole && run.ConditionsRun < run.Conditions.Count)
            {
                // Once this frame already read hexes or ran a condition, the conditions stop at
                // half the slice.
                if (worked && MsSince(began) >= SliceMs / 2) return Pause(run, began);
                var (condition, hexes, resolution) = run.Conditions[run.ConditionsRun++];
                WildlifeCriteria.Holds(condition, hexes, resolution, context);
                worked = true;
            }
            // After any work in this frame, the state itself is left to a later frame once half
            // the slice is gone.
            if (!whole && worked && MsSince(began) >= SliceMs / 2) return Pause(run, began);
            var own = run.Parts[0];
            long? next = own.Next;
            // Creatures at the event's resolution read the area's own hexes. Others read their
            // part, and that part's earliest change also becomes the area's next change when
            // sooner. Unknown creature ids count as level 0.
            area.State = WildlifeCriteria.EventState(watched.Entry, own.Hexes, context, id =>
            {
                if (!creatures.TryGetValue(id, out var creature)) return 0;
                int level = (int)creature["area"]["resolution"];
                if (level == watched.Resolution)
                    return WildlifeCriteria.Level(creature, own.Hexes, context, siteRange);
                var creaturePart = run.At(level);
                if (creaturePart.Next is long change && (next == null || change < next.Value)) next = change;
                return WildlifeCriteria.Level(creature, creaturePart.Hexes, context, siteRange);
            });
            // The area's old schedule entry is replaced, so it is never in the schedule twice.
            if (area.Next is long was) schedule.Remove((was, watched.Id, area.Id));
            area.Next = next;
            if (area.Next is long due) schedule.Add((due, watched.Id, area.Id));
            watched.Evaluations++;
            Evaluations++;
            if (running == run) running = null;
            // Whole runs don't count toward the slowest-run statistics.
            if (whole) return true;
            Pause(run, began);
            SlowestRunMs = Math.Max(SlowestRunMs, run.MainMs);
            SlowestNextMs = Math.Max(SlowestNextMs, run.NextMs);
            MostRunFrames = Math.Max(MostRunFrames, run.Frames);
            return true;
        }

        /// <summary>
        /// Lists the stay and arrive conditions of each distinct needed creature in the site's
        /// range, then the needs' and the hint's own conditions. Each condition is paired with the
        /// hexes and resolution it reads.
        /// </summary>
        private List<(JObject condition, IReadOnlyList<WildlifeCriteria.AreaHex> hexes, int resolution)> ConditionsOf(
            AreaRun run, WildlifeCriteria.Site siteRange)
        {
            var conditions = new List<(JObject condition, IReadOnlyList<WildlifeCriteria.AreaHex> hexes, int resolution)>();
            var own = run.Parts[0];
            foreach (string id in NeededCreatures(run.Watched.Entry).Distinct())
            {
                if (!creatures.TryGetValue(id, out var creature) || !WildlifeCriteria.InRange(creature["range"], siteRange))
                    continue;
                int resolution = (int)creature["area"]["resolution"];
                List<WildlifeCriteria.AreaHex> hexes = resolution == run.Watched.Resolution ? own.Hexes : run.At(resolution).Hexes;
                foreach (JToken list in new[] { creature["stay"], creature["arrive"] })
                    foreach (JToken condition in list as JArray ?? new JArray())
                        conditions.Add(((JObject)condition, hexes, resolution));
            }
            foreach (JToken needs in new[] { run.Watched.Entry["needs"], run.Watched.Entry["hint"]?["needs"] })
                foreach (JToken condition in needs?["conditions"] as JArray ?? new JArray())
                    conditions.Add(((JObject)condition, own.Hexes, run.Watched.Resolution));
            return conditions;
        }

        /// <summary>
        /// Adds this frame's time to the run and always returns false, so a caller can return it as
        /// "not done yet".
        /// </summary>
        private bool Pause(AreaRun run, long began)
        {
            double ms = MsSince(began);
            run.MainMs += ms;
            SlowestSliceMs = Math.Max(SlowestSliceMs, ms);
            return false;
        }

        /// <summary>
        /// An in-progress run over the same area is dropped first, so it can't later overwrite the
        /// fresh state.
        /// </summary>
        private void Evaluate(Watched watched, Area area, JObject world, PlantIndex index, long step)
        {
            if (running != null && running.Area == area) Drop(running);
            GoOn(StartRun(watched, area, world, index, step), Stopwatch.GetTimestamp(), true);
        }

        /// <summary>
        /// −1 for an unknown event or a hex outside its areas, and also for an area never read.
        /// </summary>
        public int StateAt(string eventId, string hex)
        {
            var watched = events.Find(e => e.Id == eventId);
            if (watched == null) return -1;
            if (!watched.AreaOfHex.TryGetValue(hex, out var area)) return -1;
            return area.State;
        }

        public long? NextAt(string eventId, string hex)
        {
            var watched = events.Find(e => e.Id == eventId);
            if (watched == null || !watched.AreaOfHex.TryGetValue(hex, out var area)) return null;
            return area.Next;
        }

        /// <summary>Reads the area of the hex for the event now, whole, and returns its state;
        /// -1 when the event, the area or the world isn't there.</summary>
        public int EvaluateAt(string eventId, string hex)
        {
            var watched = events.Find(e => e.Id == eventId);
            JObject world = worldOf();
            if (watched == null || world == null || !watched.AreaOfHex.TryGetValue(hex, out var area))
                return -1;
            TrackChanges(world);
            var cells = WorldCells.Of(world);
            if (cells == null || !ecology.TryIndex(cells, out PlantIndex index)) return -1;
            Evaluate(watched, area, world, index, WorldAnchors.StepTime(world));
            return area.State;
        }

        /// <summary>Whether the event may show now: its phase, the player's idleness and, at a spot,
        /// no goat or dog near.</summary>
        public bool GatesHold(Watched watched, string phase, float time, Vector3? spot)
        {
            var quiet = watched.Entry["show"]?["quiet"] as JObject;
            if (!FirstArrivals.Shown(watched.ShowWithoutQuiet, phase)) return false;
            if (quiet == null) return true;
            if ((float?)quiet["playerIdleS"] is float idle && time - lastInput < idle) return false;
            if (!(spot is Vector3 at)) return true;
            if ((float?)quiet["goatsBeyondM"] is float goats && GoatWithin != null && GoatWithin(at, goats)) return false;
            if ((float?)quiet["dogBeyondM"] is float dogs && DogWithin != null && DogWithin(at, dogs)) return false;
            return true;
        }

        /// <summary>
        /// Reads the event's own needs; PlantsIn does the work.
        /// </summary>
        private (HashSet<string> species, int minStage, bool enhanced) PlantsWith(Watched watched, params string[] roles) =>
            PlantsIn(watched.Entry["needs"], roles);

        /// <summary>
        /// Merges every plants condition with one of the roles. Species are united from the listed
        /// species or the named group; minStage is the highest asked, at least 1; enhanced holds if
        /// any condition asks it. Example: host conditions with minStage 2 and 3 give 3.
        /// </summary>
        private (HashSet<string> species, int minStage, bool enhanced) PlantsIn(JToken needs, params string[] roles)
        {
            var species = new HashSet<string>(StringComparer.Ordinal);
            int minStage = 1;
            bool enhanced = false;
            foreach (JToken condition in needs?["conditions"] as JArray ?? new JArray())
            {
                if ((string)condition["type"] != "plants" || !roles.Contains((string)condition["role"])) continue;
                string group = (string)condition["group"];
                var list = (group == null
                    ? condition["species"] as JArray
                    : criteria["plantGroups"]?[group]?["species"] as JArray) ?? new JArray();
                foreach (JToken one in list) species.Add((string)one);
                minStage = Math.Max(minStage, (int?)condition["minStage"] ?? 1);
                enhanced |= (bool?)condition["enhanced"] == true;
            }
            return (species, minStage, enhanced);
        }

        /// <summary>
        /// No camera, no plan. Any kind other than swarm or dance plans a family.
        /// </summary>
        private Play PlanFor(Watched watched, Area area, PlantIndex index, long step, float time, Wildlife wildlife, bool forced)
        {
            if (camera == null) return null;
            return watched.Kind switch
            {
                Kind.BlueSwarm => SwarmFor(watched, area?.Hexes, area?.Id, index, step, time, forced),
                Kind.SkyDance => DanceFor(watched, area?.Hexes, area?.Id, index, step, time, wildlife, forced),
                _ => FamilyFor(watched, area?.Hexes, area?.Id, index, step, time, forced, false),
            };
        }

        /// <summary>
        /// Gathers host crown points and food points in the hexes and keeps the crowns near the
        /// view. It narrows them to those near the crown closest to the view's middle, then places
        /// a seeded swarm: starts on perches, landings on food. Forced plans drop the stage,
        /// enhanced, view and distance tests and invent perches when there are none.
        /// </summary>
        private Play SwarmFor(Watched watched, IEnumerable<string> hexes, string areaId, PlantIndex index, long step, float time, bool forced)
        {
            var (hosts, hostStage, hostEnhanced) = PlantsWith(watched, "host");
            var (nectar, nectarStage, nectarEnhanced) = PlantsWith(watched, "nectar");
            var perches = new List<Vector3>();
            var foods = new List<Vector3>();
            Vector3 target = orbitTarget();
            int hostCount = 0;
            foreach (string hex in hexes ?? Enumerable.Empty<string>())
                foreach (PlantIndex.Plant plant in index.InHex(hex))
                {
                    if (plant.Id == null) continue;
                    int stage = plant.StageAt(step);
                    bool enhanced = index.EnhancedById.TryGetValue(plant.Id, out bool on) && on;
                    // Forced plans take every host or food species, whatever its stage or
                    // enhancement.
                    bool host = hosts.Contains(plant.Species) && (forced || stage >= hostStage && (!hostEnhanced || enhanced));
                    bool food = nectar.Contains(plant.Species) && (forced || stage >= nectarStage && (!nectarEnhanced || enhanced));
                    if (!host && !food) continue;
                    var (crown, blooms) = perchesOf(plant.Id, perchPoints, bloomPoints);
                    if (host)
                    {
                        hostCount++;
                        for (int p = 0; p < crown; p++) perches.Add(perchPoints[p]);
                    }
                    if (food)
                    {
                        // Bloom points are lifted 3 cm for landing. A food plant with no drawn
                        // blooms lends its crown points as landings instead.
                        for (int b = 0; b < blooms; b++) foods.Add(bloomPoints[b] + Vector3.up * 0.03f);
                        if (blooms == 0)
                            for (int p = 0; p < crown; p++) foods.Add(perchPoints[p]);
                    }
                }
            if (perches.Count == 0)
            {
                if (!forced)
                {
                    LastMiss = $"{watched.Id} in {areaId}: {hostCount} host plants with a crown drawn";
                    return null;
                }
                // With no crowns, a forced swarm circles six points on a 1.2 m ring, 1.4 m above
                // the view's middle.
                for (int p = 0; p < 6; p++)
                    perches.Add(target + new Vector3(Mathf.Cos(p * 1.047f) * 1.2f, 1.4f, Mathf.Sin(p * 1.047f) * 1.2f));
            }
            var inView = forced ? perches : perches.Where(p => FirstArrivals.InView(camera, p, DanceViewMargin)
                && Vector3.Distance(camera.transform.position, p) <= SwarmCameraDistance).ToList();
            if (inView.Count == 0)
            {
                LastMiss = $"{watched.Id} in {areaId}: no host crown well inside the view within {SwarmCameraDistance:0} m ({perches.Count} perches)";
                return null;
            }
            // The crown point nearest the orbit target on the flat anchors which perches belong
            // together.
            Vector3 nearest = inView.OrderBy(p => { Vector3 flat = p - target; flat.y = 0f; return flat.sqrMagnitude; }).First();
            perches = perches.Where(p =>
            {
                Vector3 offset = p - nearest;
                float up = Mathf.Abs(offset.y);
                offset.y = 0f;
                return offset.magnitude <= SwarmHostsM && up <= SwarmHostsUpM;
            }).ToList();
            // Without food points the blues land back on the host perches; at most the eight foods
            // nearest the anchor are kept.
            if (foods.Count == 0) foods.AddRange(perches);
            foods = foods.OrderBy(p => { Vector3 flat = p - nearest; flat.y = 0f; return flat.sqrMagnitude; }).Take(8).ToList();
            Vector3 centre = Vector3.zero;
            foreach (Vector3 perch in perches) centre += perch;
            centre /= perches.Count;
            // The centre sits at the highest perch, so the swarm flies over the crowns rather than
            // through them.
            centre.y = perches.Max(p => p.y);
            if (!forced)
            {
                if (!FirstArrivals.InView(camera, centre + Vector3.up, 0.05f))
                {
                    Vector3 seen = camera.WorldToViewportPoint(centre + Vector3.up);
                    LastMiss = $"{watched.Id} in {areaId}: the chase over the crowns is out of the view (at {seen.x:0.00},{seen.y:0.00} of the view, {perches.Count} perches)";
                    return null;
                }
                if (Vector3.Distance(camera.transform.position, centre) > SwarmCameraDistance)
                {
                    LastMiss = $"{watched.Id} in {areaId}: the hosts are {Vector3.Distance(camera.transform.position, centre):0} m from the camera";
                    return null;
                }
            }
            float spread = perches.Max(p => { Vector3 flat = p - centre; flat.y = 0f; return flat.magnitude; });
            Vector3 chase = centre;
            Vector3 toCamera = camera.transform.position - centre;
            toCamera.y = 0f;
            float front = Mathf.Min(SwarmFrontM, toCamera.magnitude - SwarmCameraClearM);
            // The chase centre moves toward the camera only when the moved point, one metre up, is
            // still in view (forced plans skip this test).
            if (front > 0f && (forced || FirstArrivals.InView(camera, centre + toCamera.normalized * front + Vector3.up, 0.05f)))
                chase = centre + toCamera.normalized * front;
            // The seed comes from the time in tenths of a second and the area id, so two plans in
            // the same area within one tenth match.
            uint seed = WildlifeFlight.Pcg((uint)Mathf.RoundToInt(time * 10f) ^ GoatLook.Hash(areaId ?? "forced"));
            // Example: seed % 5 = 3 gives 8 + 3 = 11 blues.
            int count = SwarmLow + (int)(seed % (SwarmHigh - SwarmLow + 1));
            var starts = new Vector3[count];
            var landings = new Vector3[count];
            for (int b = 0; b < count; b++)
            {
                var jitter = new Vector3(WildlifeFlight.Rand(seed, (uint)(100 + b)) - 0.5f, 0f,
                    WildlifeFlight.Rand(seed, (uint)(200 + b)) - 0.5f);
                starts[b] = perches[(int)(WildlifeFlight.Pcg(seed + (uint)b) % (uint)perches.Count)] + jitter * 0.5f;
                // Landings cycle through the food points. The first foods.Count blues land almost
                // on their point; extra blues sharing a point spread wider.
                landings[b] = foods[b % foods.Count] + jitter * (b < foods.Count ? 0.05f : 0.3f);
            }
            Vector3 away = camera.transform.forward;
            away.y = 0f;
            away = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.forward;
            return new Play
            {
                Event = watched, Kind = Kind.BlueSwarm, Start = time, Forced = forced, Area = areaId, Spot = centre,
                Swarm = new EventFlight.SwarmPlan
                {
                    seed = seed, starts = starts, flowers = landings, centre = chase,
                    radius = Mathf.Clamp(spread + 0.8f, 1.2f, SwarmRadiusM), away = away,
                },
            };
        }

        /// <summary>
        /// Finds the hex nearest the view's middle where a shelter plant has reached its stage,
        /// with its ground in the camera's box, the point 20 m above it in view, and the ground
        /// within DanceCameraDistance of the camera. Counts why hexes failed. The dancer starts
        /// from the live owl when it has been sampled twice, otherwise from outside the view, and
        /// the mate from the other side.
        /// </summary>
        private Play DanceFor(Watched watched, IEnumerable<string> hexes, string areaId, PlantIndex index, long step, float time, Wildlife wildlife, bool forced)
        {
            var (shelters, stage, _) = PlantsWith(watched, "shelter");
            Vector3 target = orbitTarget();
            Vector3? best = null;
            float bestDistance = float.MaxValue;
            int heightOut = 0, tooFar = 0;
            foreach (string hex in hexes ?? Enumerable.Empty<string>())
            {
                bool grows = false;
                foreach (PlantIndex.Plant plant in index.InHex(hex))
                    if (shelters.Contains(plant.Species) && (forced || plant.StageAt(step) >= stage)) { grows = true; break; }
                if (!grows) continue;
                var cell = site.CellsByIndex[hex];
                Vector3 offset = SiteFrame.ToUnity(cell.x, target.y, cell.z) - target;
                offset.y = 0f;
                // Hexes no nearer than the best so far are skipped before the ground height is
                // looked up.
                if (offset.magnitude >= bestDistance) continue;
                Vector3 ground = SiteFrame.ToUnity(cell.x, GroundY?.Invoke(cell.x, cell.z) ?? target.y, cell.z);
                if (!forced)
                {
                    if (!FirstArrivals.InBox(camera, ground)) continue;
                    if (!FirstArrivals.InView(camera, ground + Vector3.up * 20f, DanceViewMargin)) { heightOut++; continue; }
                    if (Vector3.Distance(camera.transform.position, ground) > DanceCameraDistance) { tooFar++; continue; }
                }
                bestDistance = offset.magnitude;
                best = ground;
            }
            if (best == null)
            {
                if (!forced)
                {
                    LastMiss = $"{watched.Id} in {areaId}: no pili in the middle of the view with the dance's height in view and within {DanceCameraDistance:0} m"
                        + $" ({heightOut} with the height out of the view, {tooFar} too far)";
                    return null;
                }
                best = target;
            }
            Vector3 spot = best.Value;
            uint seed = WildlifeFlight.Pcg((uint)Mathf.RoundToInt(time * 10f) ^ GoatLook.Hash(areaId ?? "forced") ^ 54478u);
            Vector3 right = camera.transform.right;
            right.y = 0f;
            right = right.sqrMagnitude > 1e-6f ? right.normalized : Vector3.right;
            Vector3 away = camera.transform.forward;
            away.y = 0f;
            away = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.forward;
            // One seed bit leans the departure 0.6 to the camera's right or left of straight
            // ahead.
            away = (away + right * ((seed & 1u) == 0u ? 0.6f : -0.6f)).normalized;
            Vector3 velocity = Vector3.zero;
            Vector3 dancerFrom;
            // The owl's velocity counts only when its two samples are under half a second apart
            // and the latest is under half a second old. It is capped at 12 m/s: 4 m over 0.25 s
            // gives 16, cut to 12.
            if (wildlife?.Owl is Wildlife.NearCreature owl && !float.IsNaN(previousOwlTime))
            {
                dancerFrom = owl.position;
                float between = lastOwlTime - previousOwlTime;
                velocity = between > 0.001f && between < 0.5f && time - lastOwlTime < 0.5f
                    ? (lastOwl - previousOwl) / between : Vector3.zero;
                if (velocity.magnitude > 12f) velocity = velocity.normalized * 12f;
            }
            else
                dancerFrom = OutsideView(spot, (seed & 2u) == 0u ? 1f : -1f) ?? spot + right * 40f + Vector3.up * 8f;
            // The mate comes in from the side opposite the dancer's fallback side, chosen by the
            // same seed bit.
            Vector3 mateFrom = OutsideView(spot, (seed & 2u) == 0u ? -1f : 1f) ?? spot - right * 40f + Vector3.up * 6f;
            return new Play
            {
                Event = watched, Kind = Kind.SkyDance, Start = time, Forced = forced, Area = areaId, Spot = spot,
                Dance = new EventFlight.DancePlan
                {
                    seed = seed, spot = spot, dancerFrom = dancerFrom, dancerVelocity = velocity,
                    mateFrom = mateFrom, away = away,
                },
            };
        }

        /// <summary>
        /// Species of the creature's food plants from its stay and arrive conditions; an unknown or
        /// null creature has none.
        /// </summary>
        private HashSet<string> FoodOf(string creature)
        {
            var food = new HashSet<string>(StringComparer.Ordinal);
            if (creature == null || !creatures.TryGetValue(creature, out var entry)) return food;
            foreach (JToken list in new[] { entry["stay"], entry["arrive"] })
                foreach (JToken condition in list as JArray ?? new JArray())
                {
                    if ((string)condition["type"] != "plants" || (string)condition["role"] != "food") continue;
                    string group = (string)condition["group"];
                    var species = (group == null
                        ? condition["species"] as JArray
                        : criteria["plantGroups"]?[group]?["species"] as JArray) ?? new JArray();
                    foreach (JToken one in species) food.Add((string)one);
                }
            return food;
        }

        /// <summary>
        /// Picks the shelter shrub nearest the view's middle, within the eye's distance window and
        /// in view unless forced or staying. It then picks a grass patch from the first family
        /// creature's food plants, or a fallback point toward the camera, and builds a seeded
        /// family of two adults and 2 or 3 goslings.
        /// </summary>
        private Play FamilyFor(Watched watched, IEnumerable<string> hexes, string areaId, PlantIndex index, long step, float time, bool forced, bool stay = false)
        {
            static float Flat(Vector3 a, Vector3 b)
            {
                Vector3 offset = a - b;
                offset.y = 0f;
                return offset.magnitude;
            }
            var (shelters, stage, _) = PlantsWith(watched, "shelter");
            // Food comes from the first creature the event's happens names; without one the family
            // has no grass list.
            HashSet<string> food = FoodOf((string)(watched.Entry["happens"]?["creatures"] as JArray)?.FirstOrDefault());
            Vector3 target = orbitTarget();
            Vector3 Ground(float x, float z) => SiteFrame.ToUnity(x, GroundY?.Invoke(x, z) ?? target.y, z);
            Vector3 eye = camera.transform.position;
            bool anywhere = forced || stay;
            var grass = new List<Vector3>();
            (Vector3 at, string id)? shrub = null;
            float best = float.MaxValue;
            int shrubs = 0, outOfView = 0, badDistance = 0;
            foreach (string hex in hexes ?? Enumerable.Empty<string>())
                foreach (PlantIndex.Plant plant in index.InHex(hex))
                {
                    if (plant.Id == null) continue;
                    // A plant that is food is only grass, never also a shelter.
                    if (food.Contains(plant.Species)) { grass.Add(Ground(plant.WorldX, plant.WorldZ)); continue; }
                    if (!shelters.Contains(plant.Species) || !(forced || plant.StageAt(step) >= stage)) continue;
                    shrubs++;
                    Vector3 at = Ground(plant.WorldX, plant.WorldZ);
                    if (!anywhere)
                    {
                        if (!FirstArrivals.InView(camera, at + Vector3.up * 0.3f, 0.12f)) { outOfView++; continue; }
                        float fromEye = Vector3.Distance(eye, at);
                        if (fromEye > FamilyCameraDistance || fromEye < FamilyCameraClearM) { badDistance++; continue; }
                    }
                    float flat = Flat(at, target);
                    if (flat < best) { best = flat; shrub = (at, plant.Id); }
                }
            // Staying families still need a shrub; only forced plans go on without one, homing at
            // the ground under the view's middle.
            if (shrub == null && !forced)
            {
                LastMiss = $"{watched.Id} in {areaId}: no shelter shrub well inside the view {FamilyCameraClearM:0.0} to {FamilyCameraDistance:0} m away"
                    + $" ({shrubs} shrubs, {outOfView} out of the view, {badDistance} too near or too far)";
                return null;
            }
            Vector3 home;
            if (shrub.HasValue) home = shrub.Value.at;
            else
            {
                var (tx, tz) = SiteFrame.FromUnity(target);
                home = Ground(tx, tz);
            }
            // The shrub's half-width is its crown's farthest flat reach from home, held between
            // 0.4 and 1.2; 0.6 without a crown.
            float radius = 0.6f;
            string shrubId = shrub?.id;
            if (shrubId != null)
            {
                int crown = perchesOf(shrubId, perchPoints, bloomPoints).Item1;
                if (crown > 0)
                {
                    float reach = 0f;
                    for (int p = 0; p < crown; p++) reach = Mathf.Max(reach, Flat(perchPoints[p], home));
                    radius = Mathf.Clamp(reach, 0.4f, 1.2f);
                }
            }
            Vector3 toCamera = eye - home;
            toCamera.y = 0f;
            float distance = toCamera.magnitude;
            // With the camera straight above home, the facing falls back to Vector3.back.
            toCamera = distance > 0.001f ? toCamera / distance : Vector3.back;
            Vector3? graze = null;
            float bestGraze = float.MaxValue;
            foreach (Vector3 patch in grass)
            {
                float fromHome = Flat(patch, home);
                if (fromHome < FamilyGrassNearM || fromHome > FamilyGrassFarM || Flat(patch, eye) < FamilyCameraClearM) continue;
                if (!anywhere && !FirstArrivals.InView(camera, patch + Vector3.up * 0.2f, DanceViewMargin)) continue;
                Vector3 offset = patch - home;
                offset.y = 0f;
                // Patches score their distance from 3 m, plus 2 when they lie away from the
                // camera's side of home. Example: 2.5 m toward the camera scores 0.5, while 3 m
                // behind scores 2, so the nearer-facing patch wins.
                float score = Mathf.Abs(fromHome - 3f) + (Vector3.Dot(offset / fromHome, toCamera) < 0f ? 2f : 0f);
                if (score < bestGraze) { bestGraze = score; graze = patch; }
            }
            if (graze == null)
            {
                // The fallback graze is toward the camera, 1 to 2.5 m from home. Example: a camera
                // 10 m away gives clamp(7.5) = 2.5 m.
                float back = Mathf.Clamp(distance - 2.5f, 1f, 2.5f);
                var (gx, gz) = SiteFrame.FromUnity(home + toCamera * back);
                graze = Ground(gx, gz);
            }
            // A staying family is placed only where its grass is near the view, since FamilyFrame
            // would drop it otherwise.
            if (stay && !GrassNearView(graze.Value))
            {
                LastMiss = watched.Id + " in " + areaId + ": the family's grass is not near the view";
                return null;
            }
            uint seed = WildlifeFlight.Pcg((uint)Mathf.RoundToInt(time * 10f) ^ GoatLook.Hash(areaId ?? "forced") ^ 40606u);
            int goslings = 2 + (int)((seed >> 3) & 1u);
            return new Play
            {
                Event = watched, Kind = Kind.Goslings, Start = time, Forced = forced, Area = areaId, Spot = home,
                Family = EventFlight.Family(seed, home, radius, graze.Value, goslings),
            };
        }

        /// <summary>
        /// A staying family whose grass is out of view starts as if already past its walk-out, so
        /// it is found grazing rather than emerging.
        /// </summary>
        private void Stay(Play plan, float time)
        {
            plan.Staying = true;
            plan.seen = time;
            if (camera != null && !FirstArrivals.InView(camera, plan.Family.graze + Vector3.up * 0.3f, 0.05f))
                plan.Start = time - plan.Family.outAt - 1f;
            family = plan;
            Debug.Log($"Wildlife events: the nēnē family stays in area {plan.Area ?? "-"} at {plan.Spot}.");
        }

        /// <summary>
        /// The event must have a sign interval, no sign may be showing, its timer must have passed,
        /// and its phase must be shown; the quiet gates don't apply.
        /// </summary>
        private bool SignDue(Watched watched, string phase, float time)
        {
            if (watched.SignMinutes <= 0f || sign != null) return false;
            if (nextSignAt.TryGetValue(watched.Id, out float at) && time < at) return false;
            return FirstArrivals.Shown(watched.ShowWithoutQuiet, phase);
        }

        /// <summary>
        /// For a swarm event the hint is one visible blue circling a crown. For the others it is a
        /// call heard from beyond the view, refused when the camera is over DanceCameraDistance
        /// from the view's middle or no voice is free. A shown sign sets the next time: 10 minutes
        /// gives 600 seconds later.
        /// </summary>
        private bool ShowSign(Watched watched, Area area, PlantIndex index, long step, float time, bool forced)
        {
            if (camera == null) return false;
            Vector3 at;
            if (watched.Kind == Kind.BlueSwarm)
            {
                var blue = SignBlueFor(watched, area.Hexes, area.Id, index, step, time, forced);
                if (blue == null) return false;
                sign = blue;
                at = blue.Spot;
            }
            else
            {
                if (!forced && Vector3.Distance(camera.transform.position, orbitTarget()) > DanceCameraDistance)
                {
                    LastSignMiss = $"{watched.Id} in {area.Id}: the camera is more than {DanceCameraDistance:0} m from the view's middle";
                    return false;
                }
                at = SignCallFrom(watched, area.Hexes, index, step, forced);
                if (!PlaySignCall(at))
                {
                    LastSignMiss = watched.Id + " in " + area.Id + ": every call voice is busy";
                    return false;
                }
            }
            watched.Signs++;
            nextSignAt[watched.Id] = time + watched.SignMinutes * 60f;
            LastSignMiss = null;
            Debug.Log($"Wildlife events: the hint sign of {watched.Id} shows{(forced ? " (forced)" : "")} in area {area.Id} at {at}.");
            return true;
        }

        /// <summary>
        /// Picks the host crown nearest the view's middle, with ties to the smaller id. Its loop,
        /// sized by the crown's reach, must fit in view with the camera near enough but clear. The
        /// blue starts from the crown point nearest the eye. Forced signs only need the crown
        /// within 30 m, and fall back to a loop over the view's middle.
        /// </summary>
        private Play SignBlueFor(Watched watched, IEnumerable<string> hexes, string areaId, PlantIndex index, long step, float time, bool forced)
        {
            var (hosts, stage, _) = PlantsIn(watched.Entry["hint"]?["needs"], "host");
            Vector3 target = orbitTarget();
            Vector3 eye = camera.transform.position;
            Vector3 right = camera.transform.right;
            float best = float.MaxValue;
            string bestId = null;
            Vector3 perchFrom = default;
            Vector3 loopCentre = default;
            float loopRadius = 0f;
            int hostCount = 0, drawn = 0;
            foreach (string hex in hexes ?? Enumerable.Empty<string>())
                foreach (PlantIndex.Plant plant in index.InHex(hex))
                {
                    if (plant.Id == null || !hosts.Contains(plant.Species)) continue;
                    if (!forced && plant.StageAt(step) < stage) continue;
                    hostCount++;
                    int crown = perchesOf(plant.Id, perchPoints, bloomPoints).Item1;
                    if (crown == 0) continue;
                    drawn++;
                    Vector3 middle = Vector3.zero;
                    float top = float.MinValue;
                    for (int p = 0; p < crown; p++)
                    {
                        middle += perchPoints[p];
                        top = Mathf.Max(top, perchPoints[p].y);
                    }
                    middle /= crown;
                    float reach = 0f;
                    for (int p = 0; p < crown; p++)
                    {
                        Vector3 offset = perchPoints[p] - middle;
                        offset.y = 0f;
                        reach = Mathf.Max(reach, offset.magnitude);
                    }
                    float loop = Mathf.Clamp(reach + SignLoopOutM, SignLoopLowM, SignLoopHighM);
                    var over = new Vector3(middle.x, top - 0.1f, middle.z);
                    Vector3 fromTarget = over - target;
                    fromTarget.y = 0f;
                    float distance = fromTarget.magnitude;
                    // Farther crowns are skipped before the view tests; equal distances keep the
                    // ordinally smaller plant id.
                    if (distance > best) continue;
                    if (distance == best && string.CompareOrdinal(plant.Id, bestId) > 0) continue;
                    if (!forced)
                    {
                        float fromEye = Vector3.Distance(eye, over);
                        // The loop's centre and both sideways extremes must be in view, and its
                        // near edge must clear the eye.
                        if (fromEye > SwarmCameraDistance || fromEye - loop < SignCameraClearM
                            || !FirstArrivals.InView(camera, over, DanceViewMargin)
                            || !FirstArrivals.InView(camera, over + right * loop, 0.05f)
                            || !FirstArrivals.InView(camera, over - right * loop, 0.05f))
                            continue;
                    }
                    else if (distance > 30f) continue;
                    best = distance;
                    bestId = plant.Id;
                    loopCentre = over;
                    loopRadius = loop;
                    perchFrom = perchPoints[0];
                    for (int p = 1; p < crown; p++)
                        if (Vector3.Distance(eye, perchPoints[p]) < Vector3.Distance(eye, perchFrom))
                            perchFrom = perchPoints[p];
                }
            if (bestId == null)
            {
                if (!forced)
                {
                    LastSignMiss = $"{watched.Id} in {areaId}: no host crown well inside the view within {SwarmCameraDistance:0} m ({hostCount} host plants, {drawn} with a crown drawn)";
                    return null;
                }
                loopCentre = target + Vector3.up * 1.2f;
                loopRadius = 1f;
                perchFrom = loopCentre + Vector3.right * 0.6f;
            }
            uint seed = WildlifeFlight.Pcg((uint)Mathf.RoundToInt(time * 10f) ^ GoatLook.Hash(areaId ?? "forced") ^ 20833u);
            Vector3 away = camera.transform.forward;
            away.y = 0f;
            away = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.forward;
            return new Play
            {
                Event = watched, Kind = Kind.BlueSwarm, Start = time, Forced = forced, Area = areaId, Spot = loopCentre,
                Circle = new EventFlight.CirclePlan
                {
                    seed = seed, start = perchFrom, centre = loopCentre, radius = loopRadius, away = away,
                },
            };
        }

        /// <summary>
        /// Picks a hex 20 to 80 m from the ear with a grown shelter plant whose call point lies
        /// outside the view. It prefers the most sideways direction from the ear, and the nearer
        /// hex when within 0.01 of the best. Without one, it uses a point outside the view beside
        /// the view's middle, or a fixed point 40 m right of the eye.
        /// </summary>
        private Vector3 SignCallFrom(Watched watched, IEnumerable<string> hexes, PlantIndex index, long step, bool forced)
        {
            var (shelters, stage, _) = PlantsIn(watched.Entry["hint"]?["needs"], "shelter");
            Vector3 target = orbitTarget();
            Vector3 eye = camera.transform.position;
            Vector3 ear = SignEar();
            Vector3 right = camera.transform.right;
            right.y = 0f;
            right = right.sqrMagnitude > 1e-6f ? right.normalized : Vector3.right;
            Vector3? best = null;
            float bestSide = -1f;
            float bestDistance = float.MaxValue;
            foreach (string hex in hexes ?? Enumerable.Empty<string>())
            {
                var cell = site.CellsByIndex[hex];
                var offset = new Vector3(cell.x - ear.x, 0f, -cell.z - ear.z);
                float distance = offset.magnitude;
                if (distance < SignCallNearM || distance > SignCallFarM) continue;
                bool grows = false;
                foreach (PlantIndex.Plant plant in index.InHex(hex))
                    if (shelters.Contains(plant.Species) && (forced || plant.StageAt(step) >= stage)) { grows = true; break; }
                if (!grows) continue;
                Vector3 at = SiteFrame.ToUnity(cell.x, (GroundY?.Invoke(cell.x, cell.z) ?? target.y) + SignCallUpM, cell.z);
                if (FirstArrivals.InView(camera, at, -0.05f)) continue;
                float side = Mathf.Abs(Vector3.Dot(offset / distance, right));
                if (side < bestSide - 0.01f) continue;
                if (side <= bestSide + 0.01f && distance >= bestDistance) continue;
                best = at;
                bestSide = side;
                bestDistance = distance;
            }
            uint seed = WildlifeFlight.Pcg((uint)(Mathf.RoundToInt(lastTime * 10f) ^ 20704));
            return best ?? OutsideView(target, (seed & 1u) == 0u ? 1f : -1f) ?? eye + right * 40f + Vector3.up * 3f;
        }

        /// <summary>Where the hint call is heard from: the view's middle, or towards the camera
        /// from it by at most twenty metres.</summary>
        public Vector3 SignEar()
        {
            Vector3 target = orbitTarget();
            if (camera == null) return target;
            Vector3 toCamera = camera.transform.position - target;
            float distance = toCamera.magnitude;
            if (!(distance > 0.001f)) return target;
            return target + toCamera * (Mathf.Min(distance, 20f) / distance);
        }

        /// <summary>
        /// A set Sound, or an ambience that isn't playing, counts as heard. Only a playing ambience
        /// can refuse, and only heard calls are recorded.
        /// </summary>
        private bool PlaySignCall(Vector3 at)
        {
            bool heard = true;
            if (Sound != null) Sound("hint-call", at);
            else if (Ambience.Current is Ambience ambience && ambience.Playing)
                heard = ambience.SignCall(2u, SignCallClip, at);
            if (!heard) return false;
            Sounds.Add(("hint-call", at, lastTime));
            if (Sounds.Count > 64) Sounds.RemoveAt(0);
            return true;
        }

        /// <summary>
        /// The sign ends past the circle's length, or once it is 3 s past the circle's end and out
        /// of view. Otherwise one blue pose is added for now and one for a smoothed frame earlier.
        /// </summary>
        private void SignFrame(Play plan, float time)
        {
            float t = time - plan.Start;
            EventFlight.CirclePlan circle = plan.Circle;
            Vector3 at = EventFlight.CirclePosition(in circle, t);
            if (t > EventFlight.CircleLength(in circle)
                || t > EventFlight.CircleEnd(in circle) + 3f && camera != null && !FirstArrivals.InView(camera, at, -0.02f))
            {
                Debug.Log($"Wildlife events: the hint sign of {plan.Event.Id} ended after {t:0.0} s.");
                sign = null;
                return;
            }
            // The smoothed frame time is held between 1/120 and 1/30 s, so the earlier pose is
            // never too close or too far for motion.
            float dt = Mathf.Clamp(Time.smoothDeltaTime, 1f / 120f, 1f / 30f);
            WildlifeFlight.Pose pose = EventFlight.CirclePose(in circle, t);
            Wildlife.NearCreature now = Wildlife.ToNear(in pose, 4u, dt);
            pose = EventFlight.CirclePose(in circle, Mathf.Max(0f, t - dt));
            Wildlife.NearCreature before = Wildlife.ToNear(in pose, 4u, dt);
            now.scale = before.scale = SwarmBlueScale;
            posesNow.Add(now);
            posesBefore.Add(before);
        }

        /// <summary>Makes the next check show the event's hint sign wherever its area is near, or
        /// stops that with null. Returns why it can't, or null.</summary>
        public string ForceHint(string eventId)
        {
            if (eventId == null)
            {
                forcedHint = null;
                return null;
            }
            var watched = events.Find(e => e.Id == eventId);
            if (watched == null) return "This site has no event " + eventId + ".";
            if (watched.SignMinutes <= 0f) return "The client shows no hint sign for " + eventId + ".";
            forcedHint = watched;
            nextSignAt.Remove(watched.Id);
            return null;
        }

        /// <summary>
        /// Tries one side, then the other, at distances 25 to 60 m in steps of 5. The direction is
        /// mostly sideways, a little away from the camera, and rises 4 m plus 8% of the distance (6
        /// m at 25 m). Returns the first point outside the view, or null.
        /// </summary>
        private Vector3? OutsideView(Vector3 spot, float side)
        {
            Vector3 right = camera.transform.right;
            right.y = 0f;
            right = right.sqrMagnitude > 1e-6f ? right.normalized : Vector3.right;
            Vector3 back = camera.transform.forward;
            back.y = 0f;
            back = back.sqrMagnitude > 1e-6f ? -back.normalized : Vector3.back;
            for (int tries = 0; tries < 2; tries++, side = -side)
                for (float distance = 25f; distance <= 60f; distance += 5f)
                {
                    Vector3 at = spot + (right * side + back * 0.3f).normalized * distance + Vector3.up * (4f + distance * 0.08f);
                    if (!FirstArrivals.InView(camera, at, -0.05f)) return at;
                }
            return null;
        }

        /// <summary>
        /// Starts the play. A dance hides the live owl, a goose play replaces any staying family,
        /// and the ambience dips. The first frame runs at once at the plan's start, so poses appear
        /// this very frame.
        /// </summary>
        private void Begin(Play plan, Wildlife wildlife)
        {
            playing = plan;
            plan.Event.Plays++;
            LastMiss = null;
            if (plan.Kind == Kind.SkyDance && wildlife != null)
            {
                wildlife.HideOwl = true;
                owlHeld = true;
            }
            if (plan.Kind == Kind.Goslings) family = null;
            float gain = plan.Kind switch { Kind.BlueSwarm => SwarmDip, Kind.SkyDance => DanceDip, _ => FamilyDip };
            float seconds = plan.Kind switch { Kind.BlueSwarm => 50f, Kind.SkyDance => 45f, _ => 60f };
            Dip(gain, seconds);
            Debug.Log($"Wildlife events: {plan.Event.Id} plays{(plan.Forced ? " (Dev)" : "")} in area {plan.Area ?? "-"} at {plan.Spot}.");
            posesNow.Clear();
            posesBefore.Clear();
            PlayFrame(plan.Start, wildlife);
            if (family != null) FamilyFrame(family, plan.Start);
            if (sign != null) SignFrame(sign, plan.Start);
            if (posesNow.Count > 0) wildlife?.SetEventCreatures(posesNow, posesBefore);
        }

        /// <summary>
        /// Records the cooldown day once an unforced play reaches 50 s (swarm), 33 s (dance) or 60
        /// s (goslings), so a play stopped earlier doesn't use up the event. Then it poses the
        /// kind's creatures and fires its timed sounds. It ends once nothing is shown past the
        /// kind's length.
        /// </summary>
        private void PlayFrame(float time, Wildlife wildlife)
        {
            Play plan = playing;
            float t = time - plan.Start;
            if (!plan.Forced && !plan.recorded
                && t >= plan.Kind switch { Kind.BlueSwarm => 50f, Kind.SkyDance => 33f, _ => 60f })
            {
                plan.recorded = true;
                Remember(plan.Event);
            }
            float dt = Mathf.Clamp(Time.smoothDeltaTime, 1f / 120f, 1f / 30f);
            float before = Mathf.Max(0f, t - dt);
            bool shown = false;
            if (plan.Kind == Kind.Goslings)
            {
                // At 60 s the goose play becomes the staying family, with its own timeline going
                // on.
                if (t >= 60f)
                {
                    Debug.Log($"Wildlife events: {plan.Event.Id} ended after {t:0.0} s; the family stays.");
                    plan.Staying = true;
                    plan.seen = time;
                    family = plan;
                    playing = null;
                    return;
                }
                FamilyFrame(plan, time);
                return;
            }
            if (plan.Kind == Kind.BlueSwarm)
            {
                EventFlight.SwarmPlan swarm = plan.Swarm;
                for (int b = 0; b < swarm.Count; b++)
                {
                    if (!EventFlight.SwarmOut(in swarm, b, t)) continue;
                    WildlifeFlight.Pose pose = EventFlight.SwarmPose(in swarm, b, t);
                    // After 54 s a blue that isn't resting and has flown out of view is no longer
                    // drawn.
                    bool gone = !EventFlight.SwarmResting(in swarm, b, t) && t > 54f
                        && camera != null && !FirstArrivals.InView(camera, pose.position, -0.02f);
                    if (gone) continue;
                    shown = true;
                    Wildlife.NearCreature now = Wildlife.ToNear(in pose, 4u, dt);
                    WildlifeFlight.Pose poseBefore = EventFlight.SwarmPose(in swarm, b, before);
                    Wildlife.NearCreature then = Wildlife.ToNear(in poseBefore, 4u, dt);
                    now.scale = then.scale = SwarmBlueScale;
                    posesNow.Add(now);
                    posesBefore.Add(then);
                }
                if (!plan.rustled && t >= 0.3f)
                {
                    plan.rustled = true;
                    PlaySound("rustle", swarm.centre);
                }
                if (!plan.settledRustle && t >= 47f)
                {
                    plan.settledRustle = true;
                    PlaySound("rustle", swarm.centre);
                }
            }
            else
            {
                EventFlight.DancePlan dance = plan.Dance;
                for (int who = 0; who < 2; who++)
                {
                    Wildlife.NearCreature now = EventFlight.DancePose(in dance, who, t, dt);
                    if (t > 45f && camera != null && !FirstArrivals.InView(camera, now.position, -0.05f)) continue;
                    shown = true;
                    posesNow.Add(now);
                    posesBefore.Add(EventFlight.DancePose(in dance, who, before, dt));
                }
                var calls = EventFlight.DanceCalls;
                // Each call fires once as t passes it, from the caller's position at the current
                // time.
                while (plan.nextCall < calls.Length && t >= calls[plan.nextCall].Item1)
                {
                    int caller = calls[plan.nextCall++].Item2;
                    PlaySound("call", EventFlight.DancePosition(in dance, caller, t) + Vector3.up * 0.2f);
                }
                while (plan.nextClap < ClapTimes.Length && t >= ClapTimes[plan.nextClap])
                {
                    plan.nextClap++;
                    PlaySound("clap", EventFlight.DancePosition(in dance, 0, t));
                }
                // After 80 s the dance counts as not shown, so it ends even if a dancer is still
                // in view.
                if (t > 80f) shown = false;
            }
            float length = plan.Kind == Kind.BlueSwarm ? 50f : 45f;
            if (!shown && t > length) End(wildlife);
        }

        /// <summary>
        /// A staying family is kept while its grass is near the view and dropped after
        /// FamilyGoneSeconds away. Each member is posed on the ground now and one frame earlier.
        /// Calls and peeps fire in order, but one passed more than a second ago advances the cursor
        /// silently, as happens when Stay shifts the start.
        /// </summary>
        private void FamilyFrame(Play plan, float time)
        {
            EventFlight.FamilyPlan group = plan.Family;
            float t = time - plan.Start;
            if (plan.Staying)
            {
                if (GrassNearView(group.graze)) plan.seen = time;
                else if (time - plan.seen > FamilyGoneSeconds)
                {
                    Debug.Log($"Wildlife events: the nēnē family went with its grass out of the view, {t:0} s into its plan.");
                    family = null;
                    return;
                }
            }
            float dt = Mathf.Clamp(Time.smoothDeltaTime, 1f / 120f, 1f / 30f);
            float before = Mathf.Max(0f, t - dt);
            for (int member = 0; member < group.Count; member++)
            {
                uint species = group.Species(member);
                WildlifeFlight.Pose pose = Grounded(EventFlight.FamilyPose(group, member, t));
                Wildlife.NearCreature now = Wildlife.ToNear(in pose, species, dt);
                pose = Grounded(EventFlight.FamilyPose(group, member, before));
                Wildlife.NearCreature then = Wildlife.ToNear(in pose, species, dt);
                now.scale = then.scale = group.scales[member];
                posesNow.Add(now);
                posesBefore.Add(then);
            }
            while (plan.nextCall < group.calls.Length && t >= group.calls[plan.nextCall].Item1)
            {
                var (at, caller) = group.calls[plan.nextCall++];
                if (t - at < 1f)
                    PlaySound("nene-call", Grounded(EventFlight.FamilyPose(group, caller, t)).position + Vector3.up * 0.4f);
            }
            while (plan.nextPeep < group.peeps.Length && t >= group.peeps[plan.nextPeep].Item1)
            {
                var (at, peeper) = group.peeps[plan.nextPeep++];
                if (t - at < 1f)
                    PlaySound("gosling-peep", Grounded(EventFlight.FamilyPose(group, peeper, t)).position + Vector3.up * 0.15f);
            }
        }

        /// <summary>
        /// With no camera the grass always counts as near; otherwise it must be in view (with the
        /// negative margin) and within 60 m.
        /// </summary>
        private bool GrassNearView(Vector3 graze) =>
            camera == null || FirstArrivals.InView(camera, graze + Vector3.up * 0.3f, FamilyNearView)
                && Vector3.Distance(camera.transform.position, graze) <= 60f;

        /// <summary>
        /// Puts the pose on the standing surface, or the ground without one, and gives the slope
        /// ahead and to the right. Each slope is a central difference over 0.16 m: heights 1.00
        /// behind and 1.04 ahead give 0.25.
        /// </summary>
        private WildlifeFlight.Pose Grounded(WildlifeFlight.Pose pose)
        {
            var ground = StandY ?? GroundY;
            if (ground == null) return pose;
            var (x, z) = SiteFrame.FromUnity(pose.position);
            pose.position.y = ground(x, z);
            float sin = Mathf.Sin(pose.yaw);
            float cos = Mathf.Cos(pose.yaw);
            pose.groundAhead = (ground(x + sin * 0.08f, z - cos * 0.08f) - ground(x - sin * 0.08f, z + cos * 0.08f)) / 0.16f;
            pose.groundRight = (ground(x + cos * 0.08f, z + sin * 0.08f) - ground(x - cos * 0.08f, z - sin * 0.08f)) / 0.16f;
            return pose;
        }

        /// <summary>
        /// Every sound is logged to Sounds first. A set Sound takes it all; otherwise the ambience
        /// plays the matching call or effect, and an unknown name plays nothing.
        /// </summary>
        private void PlaySound(string what, Vector3 at)
        {
            Sounds.Add((what, at, lastTime));
            if (Sounds.Count > 64) Sounds.RemoveAt(0);
            if (Sound != null)
            {
                Sound(what, at);
                return;
            }
            Ambience ambience = Ambience.Current;
            if (ambience == null) return;
            switch (what)
            {
                case "call":
                    ambience.CallFrom(2u, at);
                    break;
                case "clap":
                    ambience.PlayEffect(EventSounds.WingClap, at, ClapLevel, "pueo-wing-clap", 1f, "from a special event");
                    break;
                case "rustle":
                    ambience.PlayEffect(EventSounds.CapsuleRustle, at, RustleLevel, "aalii-capsule-rustle", 1f, "from a special event");
                    break;
                case "nene-call":
                    ambience.PlayEffect(EventSounds.NeneCall(nextSound++ % 4), at, CallLevel, "nene-call", 1f, "from a special event");
                    break;
                case "gosling-peep":
                    ambience.PlayEffect(EventSounds.GoslingPeep(nextSound++ % 3), at, PeepLevel, "gosling-peep", 1f, "from a special event");
                    break;
            }
        }

        /// <summary>
        /// With Sound set, the dip is reported as a "dip gain seconds" string instead of reaching
        /// the ambience.
        /// </summary>
        private void Dip(float gain, float seconds)
        {
            if (Sound != null)
            {
                Sound($"dip {gain:0.00} {seconds:0}", Vector3.zero);
                return;
            }
            Ambience.Current?.Dip(gain, seconds);
        }

        /// <summary>
        /// Event creatures are cleared only when neither a family nor a sign still needs them, and
        /// a held owl may be released.
        /// </summary>
        private void End(Wildlife wildlife)
        {
            Debug.Log($"Wildlife events: {playing.Event.Id} ended after {lastTime - playing.Start:0.0} s.");
            playing = null;
            if (family == null && sign == null) wildlife?.ClearEventCreatures();
            if (wildlife != null) ReleaseOwl(wildlife);
        }

        /// <summary>
        /// The owl stays hidden while the place it is scheduled to appear is in view, so it never
        /// pops in on screen.
        /// </summary>
        private void ReleaseOwl(Wildlife wildlife)
        {
            if (!owlHeld) return;
            if (wildlife.OwlScheduled is Vector3 at && camera != null && FirstArrivals.InView(camera, at, -0.05f))
                return;
            wildlife.HideOwl = false;
            owlHeld = false;
        }

        /// <summary>
        /// Stops everything at once and shows the owl again without the view test ReleaseOwl uses.
        /// </summary>
        public void Stop(Wildlife wildlife)
        {
            playing = null;
            family = null;
            sign = null;
            wildlife?.ClearEventCreatures();
            if (wildlife != null)
            {
                wildlife.HideOwl = false;
                owlHeld = false;
            }
        }

        /// <summary>Plays the event now, near the view, whatever its conditions. Returns what it
        /// plays, or why it can't.</summary>
        public string Trigger(string eventId, Wildlife wildlife)
        {
            var watched = events.Find(e => e.Id == eventId);
            if (watched == null) return "This site has no event " + eventId + ".";
            JObject world = worldOf();
            var cells = world != null ? WorldCells.Of(world) : null;
            if (cells == null || !ecology.TryIndex(cells, out PlantIndex index))
                return "The world is not loaded yet. Try again in a moment.";
            if (camera == null) return "No camera to play the event in.";
            if (playing != null) Stop(wildlife);
            Play plan = ForcedPlan(watched, world, index, wildlife);
            Begin(plan, wildlife);
            return watched.Kind switch
            {
                Kind.BlueSwarm => $"Blackburn blues: {plan.Swarm.Count} blues over the crowns nearest the view.",
                Kind.SkyDance => "Pueo sky dance: a second pueo comes in, and one climbs and claps over the view.",
                _ => $"Nēnē goslings: a pair walks out from under the ʻaʻaliʻi nearest the view with {plan.Family.goslings} goslings and grazes.",
            };
        }

        /// <summary>Where <see cref="Trigger"/> would play the event now, or null.</summary>
        public Vector3? TriggerSpot(string eventId)
        {
            var watched = events.Find(e => e.Id == eventId);
            JObject world = worldOf();
            if (camera == null || watched == null || world == null) return null;
            var cells = WorldCells.Of(world);
            if (cells == null || !ecology.TryIndex(cells, out PlantIndex index)) return null;
            return ForcedPlan(watched, world, index, null).Spot;
        }

        /// <summary>
        /// Takes the hexes of every area whose centre is within its radius plus 30 m of the view's
        /// middle, and plans the event forced there with no area id.
        /// </summary>
        private Play ForcedPlan(Watched watched, JObject world, PlantIndex index, Wildlife wildlife)
        {
            Vector3 target = orbitTarget();
            IEnumerable<string> hexes = watched.Areas.Values.Where(a =>
            {
                Vector3 offset = a.Centre - target;
                offset.y = 0f;
                return offset.magnitude <= a.Radius + 30f;
            }).SelectMany(a => a.Hexes);
            long step = WorldAnchors.StepTime(world);
            return watched.Kind switch
            {
                Kind.BlueSwarm => SwarmFor(watched, hexes, null, index, step, lastTime, true),
                Kind.SkyDance => DanceFor(watched, hexes, null, index, step, lastTime, wildlife, true),
                _ => FamilyFor(watched, hexes, null, index, step, lastTime, true, false),
            };
        }

        /// <summary>
        /// Nearest first; equal distances go by ordinal area id, so the order doesn't depend on
        /// dictionary order.
        /// </summary>
        private static readonly Comparison<(float distM, Area area)> Nearest = (a, b) =>
            a.distM != b.distM ? a.distM.CompareTo(b.distM) : string.CompareOrdinal(a.area.Id, b.area.Id);

        private static readonly float[] ClapTimes = EventFlight.ClapTimes();
    }
}
