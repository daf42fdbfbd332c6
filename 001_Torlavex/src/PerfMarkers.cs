/*
 * The project's markers by name: one static field per measured subsystem, plus Load and Step for
 * markers named at run time. The same name always gives the same marker.
 */
using System.Collections;
using System.Collections.Generic;

namespace Torlavex
{
    /// <summary>The project's timing markers, each named "Torlavex." and its subsystem.</summary>
    public static class PerfMarkers
    {
        /// <summary>
        /// Keyed by the name as passed to Load, without the "Torlavex." prefix that the marker's
        /// own Name gets. It is declared above the marker fields because static initializers run in
        /// textual order. Every field below calls Load, which would find this dictionary still null
        /// if it were declared later.
        /// </summary>
        static readonly Dictionary<string, PerfMarker> byName = new Dictionary<string, PerfMarker>();

        /// <summary>The marker of the name, made on first use.</summary>
        public static PerfMarker Load(string name)
        {
            // Load may be called from any thread, so lookup and insert happen under one lock. The
            // PerfMarker constructor then locks PerfMarker's own list, so inside Load the two
            // locks are taken byName first, then the list.
            lock (byName)
            {
                // A name becomes a marker only once: Load("Goats") builds "Torlavex.Goats" and
                // registers it in PerfMarker.All, and every later Load("Goats"), including the
                // Goats field below, returns that same object. Markers are never removed, so each
                // distinct name passed here stays in every EndFrame pass.
                if (!byName.TryGetValue(name, out var marker))
                    byName[name] = marker = new PerfMarker("Torlavex." + name);
                return marker;
            }
        }

        /// <summary>The marker of a loading step, named by the step's routine ("&lt;Name&gt;d__7" gives Name).</summary>
        public static PerfMarker Step(IEnumerator step)
        {
            // Only the type's name is used, so two step objects of the same routine type share one
            // marker and their times add up in the same frame. A null step throws here.
            string name = step.GetType().Name;
            // This takes the first '<' and the first '>': "<Fetch>d__3" has open 0 and close 6, so
            // Substring(1, 5) gives "Fetch" and the marker is "Torlavex.Step.Fetch". Without a '<'
            // followed later by a '>', the whole type name is used, so a type named PlainStep
            // gives "Torlavex.Step.PlainStep".
            int open = name.IndexOf('<'), close = name.IndexOf('>');
            return Load("Step." + (open >= 0 && close > open ? name.Substring(open + 1, close - open - 1) : name));
        }

        /// <summary>
        /// Each field passes its own name through nameof, so the field name, a Load call with that
        /// name and the marker's prefixed Name always agree. The initializers run once, top to
        /// bottom, when the class is initialised, which fixes their order in PerfMarker.All.
        /// </summary>
        public static readonly PerfMarker AcceptSnapshot = Load(nameof(AcceptSnapshot));
        public static readonly PerfMarker ActionResults = Load(nameof(ActionResults));
        public static readonly PerfMarker Ambience = Load(nameof(Ambience));
        public static readonly PerfMarker AnimalStartle = Load(nameof(AnimalStartle));
        public static readonly PerfMarker ApplyArea = Load(nameof(ApplyArea));
        public static readonly PerfMarker ApplyCells = Load(nameof(ApplyCells));
        public static readonly PerfMarker ApplyFences = Load(nameof(ApplyFences));
        public static readonly PerfMarker ApplyGoats = Load(nameof(ApplyGoats));
        public static readonly PerfMarker ApplyPlants = Load(nameof(ApplyPlants));
        public static readonly PerfMarker ApplySnapshot = Load(nameof(ApplySnapshot));
        public static readonly PerfMarker BaseSearch = Load(nameof(BaseSearch));
        public static readonly PerfMarker Blocked = Load(nameof(Blocked));
        public static readonly PerfMarker CameraUpdate = Load(nameof(CameraUpdate));
        public static readonly PerfMarker CanopyShadows = Load(nameof(CanopyShadows));
        public static readonly PerfMarker CellFlush = Load(nameof(CellFlush));
        public static readonly PerfMarker ClipmapBake = Load(nameof(ClipmapBake));
        public static readonly PerfMarker CoverPick = Load(nameof(CoverPick));
        public static readonly PerfMarker CoverPlace = Load(nameof(CoverPlace));
        public static readonly PerfMarker CoverRefresh = Load(nameof(CoverRefresh));
        public static readonly PerfMarker CoverScan = Load(nameof(CoverScan));
        public static readonly PerfMarker CoverSlots = Load(nameof(CoverSlots));
        public static readonly PerfMarker DeadTrees = Load(nameof(DeadTrees));
        public static readonly PerfMarker DigestBuild = Load(nameof(DigestBuild));
        public static readonly PerfMarker DigestFull = Load(nameof(DigestFull));
        public static readonly PerfMarker Director = Load(nameof(Director));
        public static readonly PerfMarker Enhancement = Load(nameof(Enhancement));
        public static readonly PerfMarker FlushGround = Load(nameof(FlushGround));
        public static readonly PerfMarker FollowPortrait = Load(nameof(FollowPortrait));
        public static readonly PerfMarker GoatAlign = Load(nameof(GoatAlign));
        public static readonly PerfMarker GoatClip = Load(nameof(GoatClip));
        public static readonly PerfMarker GoatLegs = Load(nameof(GoatLegs));
        public static readonly PerfMarker GoatLife = Load(nameof(GoatLife));
        public static readonly PerfMarker GoatRoute = Load(nameof(GoatRoute));
        /// <summary>
        /// A scope adds time only to its own marker. If a Goats scope encloses a GoatLegs scope,
        /// the GoatLegs time is counted in both, so the markers' LastFrameMs values must not be
        /// summed as a frame total.
        /// </summary>
        public static readonly PerfMarker Goats = Load(nameof(Goats));
        public static readonly PerfMarker HerdApply = Load(nameof(HerdApply));
        public static readonly PerfMarker HudDevPanel = Load(nameof(HudDevPanel));
        public static readonly PerfMarker HudLate = Load(nameof(HudLate));
        public static readonly PerfMarker HudMessages = Load(nameof(HudMessages));
        public static readonly PerfMarker HudPanels = Load(nameof(HudPanels));
        public static readonly PerfMarker HudPointer = Load(nameof(HudPointer));
        public static readonly PerfMarker HudRefresh = Load(nameof(HudRefresh));
        public static readonly PerfMarker HudSelectionView = Load(nameof(HudSelectionView));
        public static readonly PerfMarker HudUpdate = Load(nameof(HudUpdate));
        public static readonly PerfMarker HudViewModel = Load(nameof(HudViewModel));
        public static readonly PerfMarker JobUpdate = Load(nameof(JobUpdate));
        public static readonly PerfMarker LivingClouds = Load(nameof(LivingClouds));
        public static readonly PerfMarker LivingSignals = Load(nameof(LivingSignals));
        public static readonly PerfMarker LivingWildlife = Load(nameof(LivingWildlife));
        public static readonly PerfMarker LivingWorld = Load(nameof(LivingWorld));
        public static readonly PerfMarker MappedRemoved = Load(nameof(MappedRemoved));
        public static readonly PerfMarker NearGround = Load(nameof(NearGround));
        public static readonly PerfMarker OnSnapshot = Load(nameof(OnSnapshot));
        public static readonly PerfMarker OutlineWarm = Load(nameof(OutlineWarm));
        public static readonly PerfMarker OverlayFields = Load(nameof(OverlayFields));
        public static readonly PerfMarker OverlayPredict = Load(nameof(OverlayPredict));
        public static readonly PerfMarker OverlayRebuild = Load(nameof(OverlayRebuild));
        public static readonly PerfMarker ParseReply = Load(nameof(ParseReply));
        public static readonly PerfMarker PlanDelete = Load(nameof(PlanDelete));
        public static readonly PerfMarker PlanFenceAround = Load(nameof(PlanFenceAround));
        public static readonly PerfMarker PlanHexes = Load(nameof(PlanHexes));
        public static readonly PerfMarker PlanShoo = Load(nameof(PlanShoo));
        public static readonly PerfMarker PlantCreate = Load(nameof(PlantCreate));
        public static readonly PerfMarker PlantGlint = Load(nameof(PlantGlint));
        public static readonly PerfMarker PlantPlace = Load(nameof(PlantPlace));
        public static readonly PerfMarker PlantTicks = Load(nameof(PlantTicks));
        public static readonly PerfMarker PlantWind = Load(nameof(PlantWind));
        public static readonly PerfMarker Previews = Load(nameof(Previews));
        /// <summary>
        /// In PerfMarker.Slowest output the prefix is stripped, so this marker reads as "RazeCrack
        /// 2.5 ms" when it spent 2.5 ms in the last frame and met minMs.
        /// </summary>
        public static readonly PerfMarker RazeCrack = Load(nameof(RazeCrack));
        public static readonly PerfMarker RazeCrash = Load(nameof(RazeCrash));
        public static readonly PerfMarker RazeEnd = Load(nameof(RazeEnd));
        public static readonly PerfMarker RazeFallStart = Load(nameof(RazeFallStart));
        public static readonly PerfMarker RazeFell = Load(nameof(RazeFell));
        public static readonly PerfMarker RazeMapCopy = Load(nameof(RazeMapCopy));
        public static readonly PerfMarker RazeParts = Load(nameof(RazeParts));
        public static readonly PerfMarker RazePose = Load(nameof(RazePose));
        public static readonly PerfMarker RazePrefetch = Load(nameof(RazePrefetch));
        public static readonly PerfMarker RazeRequest = Load(nameof(RazeRequest));
        public static readonly PerfMarker RazeShow = Load(nameof(RazeShow));
        public static readonly PerfMarker RazeShowFall = Load(nameof(RazeShowFall));
        public static readonly PerfMarker RazeTickFalls = Load(nameof(RazeTickFalls));
        /// <summary>
        /// ReplyParsed and ParseReply above are different keys, so they are two separate markers.
        /// The dictionary matches names exactly, case included.
        /// </summary>
        public static readonly PerfMarker ReplyParsed = Load(nameof(ReplyParsed));
        public static readonly PerfMarker ReplyReceived = Load(nameof(ReplyReceived));
        public static readonly PerfMarker RequestStart = Load(nameof(RequestStart));
        public static readonly PerfMarker RestorationUpload = Load(nameof(RestorationUpload));
        public static readonly PerfMarker SelectionMesh = Load(nameof(SelectionMesh));
        public static readonly PerfMarker SelectionTally = Load(nameof(SelectionTally));
        public static readonly PerfMarker ShowConfirmed = Load(nameof(ShowConfirmed));
        public static readonly PerfMarker SiteAnimals = Load(nameof(SiteAnimals));
        public static readonly PerfMarker SiteController = Load(nameof(SiteController));
        public static readonly PerfMarker SiteLighting = Load(nameof(SiteLighting));
        public static readonly PerfMarker Timber = Load(nameof(Timber));
        public static readonly PerfMarker TimberPuff = Load(nameof(TimberPuff));
        public static readonly PerfMarker TimberSound = Load(nameof(TimberSound));
        public static readonly PerfMarker TrunkUpload = Load(nameof(TrunkUpload));
        public static readonly PerfMarker VegetationCull = Load(nameof(VegetationCull));
        public static readonly PerfMarker VegetationQueue = Load(nameof(VegetationQueue));
        public static readonly PerfMarker VegetationUpload = Load(nameof(VegetationUpload));
        public static readonly PerfMarker VerbPlan = Load(nameof(VerbPlan));
        /// <summary>
        /// A new marker can be added anywhere below byName, and its placement decides only its
        /// position in PerfMarker.All. Its times stay zero while PerfMarker.Timing is off, because
        /// Auto then returns an empty scope whose Dispose adds nothing.
        /// </summary>
        public static readonly PerfMarker WorldTick = Load(nameof(WorldTick));
    }
}
