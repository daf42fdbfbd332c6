/*
 * The project's own frame timers. A PerfMarker adds the time spent inside its scopes to the
 * current frame while timing is on, and EndFrame closes the frame: each marker's total moves to
 * LastFrameMs and a new frame starts from zero. Slowest and SlowestSoFar name the markers that
 * took longest in the last closed frame or in the frame still running. With timing off a scope
 * costs nothing and records nothing. PerfMarkers holds the named markers the code times with,
 * one per name for the whole run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Torlavex
{
    /// <summary>A named timer whose scopes add up per frame while <see cref="Timing"/> is on.</summary>
    public sealed class PerfMarker
    {
        static readonly object gate = new object();
        static readonly List<PerfMarker> all = new List<PerfMarker>();
        static readonly double MsPerTick = 1000d / Stopwatch.Frequency;

        /// <summary>Whether scopes measure; off, they record nothing.</summary>
        public static bool Timing { get; set; }

        /// <summary>Every marker made so far, in the order they were made; a copy, so it stays as read.</summary>
        public static IReadOnlyList<PerfMarker> All
        {
            get { lock (gate) return all.ToArray(); }
        }

        /// <summary>The marker's name, "Torlavex." and what it times.</summary>
        public string Name { get; }
        /// <summary>Milliseconds spent inside the marker's scopes in the last closed frame.</summary>
        public double LastFrameMs { get; private set; }

        long currentTicks;

        internal PerfMarker(string name)
        {
            Name = name;
            lock (gate) all.Add(this);
        }

        /// <summary>Times until the scope is disposed; nothing while timing is off.</summary>
        public Scope Auto() => Timing ? new Scope(this, Stopwatch.GetTimestamp()) : default;

        /// <summary>One timed stretch; dispose it to add its time to the marker's frame.</summary>
        public readonly struct Scope : IDisposable
        {
            readonly PerfMarker marker;
            readonly long started;
            internal Scope(PerfMarker marker, long started) { this.marker = marker; this.started = started; }
            public void Dispose()
            {
                if (marker != null) Interlocked.Add(ref marker.currentTicks, Stopwatch.GetTimestamp() - started);
            }
        }

        /// <summary>Closes the frame: every marker's time so far becomes its LastFrameMs, and the next frame starts from zero.</summary>
        public static void EndFrame()
        {
            foreach (var marker in All)
                marker.LastFrameMs = Interlocked.Exchange(ref marker.currentTicks, 0) * MsPerTick;
        }

        /// <summary>The <paramref name="count"/> markers that took longest in the last closed frame, each of at least
        /// <paramref name="minMs"/>, slowest first: "Torlavex.ApplyCells 31.2 ms, Torlavex.Goats 4.0 ms"; empty when none.</summary>
        public static string Slowest(int count, double minMs = 0) => Text(All.Select(m => (m.Name, ms: m.LastFrameMs)), count, minMs);

        /// <summary>As <see cref="Slowest"/>, for the frame still running.</summary>
        public static string SlowestSoFar(int count, double minMs = 0)
            => Text(All.Select(m => (m.Name, ms: Interlocked.Read(ref m.currentTicks) * MsPerTick)), count, minMs);

        static string Text(IEnumerable<(string name, double ms)> times, int count, double minMs)
            => string.Join(", ", times.Where(t => t.ms > 0 && t.ms >= minMs).OrderByDescending(t => t.ms).Take(count)
                .Select(t => t.name + " " + t.ms.ToString("0.0", CultureInfo.InvariantCulture) + " ms"));
    }

    /// <summary>The markers the code times its work with.</summary>
    public static class PerfMarkers
    {
        static readonly Dictionary<string, PerfMarker> byName = new Dictionary<string, PerfMarker>(StringComparer.Ordinal);

        /// <summary>The marker of a name, made on first use; the same name always gives the same marker.</summary>
        public static PerfMarker Load(string name)
        {
            lock (byName)
            {
                if (!byName.TryGetValue(name, out var marker)) byName[name] = marker = new PerfMarker("Torlavex." + name);
                return marker;
            }
        }

        /// <summary>The marker of a running step, named after its enumerator: a compiler-made iterator of
        /// BuildSteps times as "Step.BuildSteps".</summary>
        public static PerfMarker Step(IEnumerator step)
        {
            var name = step?.GetType().Name ?? "none";
            // An iterator method's class is named "<Method>d__N".
            if (name.StartsWith("<", StringComparison.Ordinal) && name.IndexOf('>') > 1) name = name.Substring(1, name.IndexOf('>') - 1);
            return Load("Step." + name);
        }

        public static readonly PerfMarker AcceptSnapshot = Load("AcceptSnapshot");
        public static readonly PerfMarker ActionResults = Load("ActionResults");
        public static readonly PerfMarker Ambience = Load("Ambience");
        public static readonly PerfMarker AnimalStartle = Load("AnimalStartle");
        public static readonly PerfMarker ApplyArea = Load("ApplyArea");
        public static readonly PerfMarker ApplyCells = Load("ApplyCells");
        public static readonly PerfMarker ApplyFences = Load("ApplyFences");
        public static readonly PerfMarker ApplyGoats = Load("ApplyGoats");
        public static readonly PerfMarker ApplyPlants = Load("ApplyPlants");
        public static readonly PerfMarker ApplySnapshot = Load("ApplySnapshot");
        public static readonly PerfMarker BaseSearch = Load("BaseSearch");
        public static readonly PerfMarker Blocked = Load("Blocked");
        public static readonly PerfMarker CameraUpdate = Load("CameraUpdate");
        public static readonly PerfMarker CanopyShadows = Load("CanopyShadows");
        public static readonly PerfMarker CellFlush = Load("CellFlush");
        public static readonly PerfMarker ClipmapBake = Load("ClipmapBake");
        public static readonly PerfMarker CoverPick = Load("CoverPick");
        public static readonly PerfMarker CoverPlace = Load("CoverPlace");
        public static readonly PerfMarker CoverRefresh = Load("CoverRefresh");
        public static readonly PerfMarker CoverScan = Load("CoverScan");
        public static readonly PerfMarker CoverSlots = Load("CoverSlots");
        public static readonly PerfMarker DeadTrees = Load("DeadTrees");
        public static readonly PerfMarker DigestBuild = Load("DigestBuild");
        public static readonly PerfMarker DigestFull = Load("DigestFull");
        public static readonly PerfMarker Director = Load("Director");
        public static readonly PerfMarker Enhancement = Load("Enhancement");
        public static readonly PerfMarker FlushGround = Load("FlushGround");
        public static readonly PerfMarker FollowPortrait = Load("FollowPortrait");
        public static readonly PerfMarker GoatAlign = Load("GoatAlign");
        public static readonly PerfMarker GoatClip = Load("GoatClip");
        public static readonly PerfMarker GoatLegs = Load("GoatLegs");
        public static readonly PerfMarker GoatLife = Load("GoatLife");
        public static readonly PerfMarker GoatRoute = Load("GoatRoute");
        public static readonly PerfMarker Goats = Load("Goats");
        public static readonly PerfMarker HerdApply = Load("HerdApply");
        public static readonly PerfMarker HudDevPanel = Load("HudDevPanel");
        public static readonly PerfMarker HudLate = Load("HudLate");
        public static readonly PerfMarker HudMessages = Load("HudMessages");
        public static readonly PerfMarker HudPanels = Load("HudPanels");
        public static readonly PerfMarker HudPointer = Load("HudPointer");
        public static readonly PerfMarker HudRefresh = Load("HudRefresh");
        public static readonly PerfMarker HudSelectionView = Load("HudSelectionView");
        public static readonly PerfMarker HudUpdate = Load("HudUpdate");
        public static readonly PerfMarker HudViewModel = Load("HudViewModel");
        public static readonly PerfMarker JobUpdate = Load("JobUpdate");
        public static readonly PerfMarker LivingClouds = Load("LivingClouds");
        public static readonly PerfMarker LivingSignals = Load("LivingSignals");
        public static readonly PerfMarker LivingWildlife = Load("LivingWildlife");
        public static readonly PerfMarker LivingWorld = Load("LivingWorld");
        public static readonly PerfMarker MappedRemoved = Load("MappedRemoved");
        public static readonly PerfMarker NearGround = Load("NearGround");
        public static readonly PerfMarker OnSnapshot = Load("OnSnapshot");
        public static readonly PerfMarker OutlineWarm = Load("OutlineWarm");
        public static readonly PerfMarker OverlayFields = Load("OverlayFields");
        public static readonly PerfMarker OverlayPredict = Load("OverlayPredict");
        public static readonly PerfMarker OverlayRebuild = Load("OverlayRebuild");
        public static readonly PerfMarker ParseReply = Load("ParseReply");
        public static readonly PerfMarker PlanDelete = Load("PlanDelete");
        public static readonly PerfMarker PlanFenceAround = Load("PlanFenceAround");
        public static readonly PerfMarker PlanHexes = Load("PlanHexes");
        public static readonly PerfMarker PlanShoo = Load("PlanShoo");
        public static readonly PerfMarker PlantCreate = Load("PlantCreate");
        public static readonly PerfMarker PlantGlint = Load("PlantGlint");
        public static readonly PerfMarker PlantPlace = Load("PlantPlace");
        public static readonly PerfMarker PlantTicks = Load("PlantTicks");
        public static readonly PerfMarker PlantWind = Load("PlantWind");
        public static readonly PerfMarker Previews = Load("Previews");
        public static readonly PerfMarker RazeCrack = Load("RazeCrack");
        public static readonly PerfMarker RazeCrash = Load("RazeCrash");
        public static readonly PerfMarker RazeEnd = Load("RazeEnd");
        public static readonly PerfMarker RazeFallStart = Load("RazeFallStart");
        public static readonly PerfMarker RazeFell = Load("RazeFell");
        public static readonly PerfMarker RazeMapCopy = Load("RazeMapCopy");
        public static readonly PerfMarker RazeParts = Load("RazeParts");
        public static readonly PerfMarker RazePose = Load("RazePose");
        public static readonly PerfMarker RazePrefetch = Load("RazePrefetch");
        public static readonly PerfMarker RazeRequest = Load("RazeRequest");
        public static readonly PerfMarker RazeShow = Load("RazeShow");
        public static readonly PerfMarker RazeShowFall = Load("RazeShowFall");
        public static readonly PerfMarker RazeTickFalls = Load("RazeTickFalls");
        public static readonly PerfMarker ReplyParsed = Load("ReplyParsed");
        public static readonly PerfMarker ReplyReceived = Load("ReplyReceived");
        public static readonly PerfMarker RequestStart = Load("RequestStart");
        public static readonly PerfMarker RestorationUpload = Load("RestorationUpload");
        public static readonly PerfMarker SelectionMesh = Load("SelectionMesh");
        public static readonly PerfMarker SelectionTally = Load("SelectionTally");
        public static readonly PerfMarker ShowConfirmed = Load("ShowConfirmed");
        public static readonly PerfMarker SiteAnimals = Load("SiteAnimals");
        public static readonly PerfMarker SiteController = Load("SiteController");
        public static readonly PerfMarker SiteLighting = Load("SiteLighting");
        public static readonly PerfMarker Timber = Load("Timber");
        public static readonly PerfMarker TimberPuff = Load("TimberPuff");
        public static readonly PerfMarker TimberSound = Load("TimberSound");
        public static readonly PerfMarker TrunkUpload = Load("TrunkUpload");
        public static readonly PerfMarker VegetationCull = Load("VegetationCull");
        public static readonly PerfMarker VegetationQueue = Load("VegetationQueue");
        public static readonly PerfMarker VegetationUpload = Load("VegetationUpload");
        public static readonly PerfMarker VerbPlan = Load("VerbPlan");
        public static readonly PerfMarker WorldTick = Load("WorldTick");
    }
}
