/*
 * Finds a pose for a decor mount against bark and caches it. A spot and normal come from
 * BarkSurface; Fit picks a base rotation, Lie tilts it to the wood under the mount's back, OnFoot
 * slides it along the normal until a foot touches, and a lean loop lifts clear points out of the
 * wood. Solve, SolveAt and SolveRing widen this into rings of nearby spots when the first pose
 * still sinks in. FindSoon and HighestSeatCm can hand slow searches to Task.Run workers, whose
 * results return through concurrent queues. TakeSearched and TakeTops drain those queues into the
 * plain dictionaries and sets, which the workers never touch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Torlavex.Vegetation;

namespace Torlavex.Live
{
    /// <summary>Seats decor mounts on a tree's bark: where a mount sits
    /// and how it leans, with solved seats cached and slow searches
    /// run in the background.</summary>
    public static class DecorSeats
    {
        /// <summary>
        /// Default cap in degrees on lean about the mount's local X, used when the mount gives no
        /// positive LeanDegrees of its own.
        /// </summary>
        public const float MaxLean = 15f;

        /// <summary>
        /// Cap in degrees on the turn about local Y that Fit and Lie may add to the base rotation.
        /// </summary>
        public const float MaxTurn = 30f;

        /// <summary>
        /// Passes Fit takes to lean or turn the mount out of the wood before it settles.
        /// </summary>
        private const int LeanRounds = 4;

        /// <summary>
        /// Widening rings tried around the first spot, Compass tries each, so up to 4 × 8 = 32
        /// extra poses.
        /// </summary>
        private const int Rings = 4;

        /// <summary>
        /// Meters: ring tries whose spot is farther than this from the first spot are skipped;
        /// OnFoot also clamps each round's correction by it.
        /// </summary>
        private const float MaxMove = 0.2f;

        /// <summary>
        /// Meters of slack: Fit stops leaning once depth exceeds the pose to beat by this much, and
        /// it bounds OnFoot's negative sink.
        /// </summary>
        private const float GiveUp = 0.03f;

        /// <summary>
        /// Depth in meters a clear point may sit inside the wood before it counts against a pose.
        /// </summary>
        private const float Tolerance = 0.006f;

        /// <summary>
        /// Extra allowance per meter of a clear point's distance from the mount's local Z axis; a
        /// point 0.5 m out gets 0.006 + 0.03 = 0.036 m.
        /// </summary>
        private const float TolerancePerMeter = 0.06f;

        /// <summary>
        /// Smallest lever arm in meters used as a divisor, so points near an axis do not give huge
        /// angles; Fit also needs at least this arm to lean or turn.
        /// </summary>
        private const float MinLever = 0.08f;

        /// <summary>
        /// Most Fit moves a seat out along the normal for depth it could not remove, and the upper
        /// bound of OnFoot's sink.
        /// </summary>
        private const float MaxPush = 0.01f;

        /// <summary>
        /// Directions tried per ring, 45 degrees apart.
        /// </summary>
        private const int Compass = 8;

        /// <summary>
        /// Lean cap for a mount: its own LeanDegrees when positive, else MaxLean; a null mount gets
        /// MaxLean.
        /// </summary>
        private static float MostLean(MountCard mount) =>
            mount != null && mount.LeanDegrees > 0f ? mount.LeanDegrees : MaxLean;

        /// <summary>
        /// Ring radius step; ring 3 is 0.15, divided by PerMeter for height and scaled by
        /// perBearing for bearing.
        /// </summary>
        private const float RingStep = 0.05f;

        private const float MostIn = 0.03f;

        private const float MostOut = 0.06f;

        /// <summary>
        /// Least per-point variance of the back points' local X or Y, in square meters, for Lie to
        /// fit a slope along that axis; 0.0016 is a spread of 0.04 m.
        /// </summary>
        private const float MinSpread = 0.0016f;

        /// <summary>
        /// Size at which a cache is emptied whole before the next insert, bounding memory without
        /// tracking age.
        /// </summary>
        private const int MostFound = 1024;

        /// <summary>
        /// Gap in meters under the closest foot that still counts as touching; Miss only scores
        /// what lies beyond it.
        /// </summary>
        public const float PadTouches = 0.005f;

        /// <summary>
        /// Cap on the foot-gap part of Miss, so any far-off or unmeasured foot scores at most 0.05.
        /// </summary>
        private const float MostPadMiss = 0.05f;

        /// <summary>
        /// Most background height searches in flight; further background asks return highCm
        /// uncached until some finish.
        /// </summary>
        private const int MostTopSearches = 64;

        /// <summary>
        /// Centimeters searched one by one below highCm before the coarse steps.
        /// </summary>
        private const int MostDropCm = 10;

        /// <summary>
        /// Coarse step: after the fine 10 cm the search tries every 3 cm.
        /// </summary>
        private const int FarStepCm = 3;

        /// <summary>
        /// Deepest the coarse steps go below highCm.
        /// </summary>
        private const int FarDropCm = 40;

        /// <summary>
        /// Most seat searches FindSoon keeps running at once.
        /// </summary>
        private const int MostSearching = 2;

        /// <summary>The last search's seat, saved for the next ask at
        /// the same spot. Null until the first ask this run.</summary>
        private static ((BarkShell, Matrix4x4, float, float, float, float, MountCard) key, DecorSeat seat)? soon;

        /// <summary>
        /// Solved seats keyed by bark, yaw, height and offset; written by Find, FindSoon and
        /// TakeSearched.
        /// </summary>
        private static readonly Dictionary<(BarkShell, Matrix4x4, float, float, float, float, MountCard), DecorSeat> found = new Dictionary<(BarkShell, Matrix4x4, float, float, float, float, MountCard), DecorSeat>();

        /// <summary>
        /// Highest seat in cm per bark, yaw, fine yaw, height range and ring offset with mount.
        /// </summary>
        private static readonly Dictionary<(BarkShell, Matrix4x4, float, int, int, int, int, (int, MountCard)), int> tops = new Dictionary<(BarkShell, Matrix4x4, float, int, int, int, int, (int, MountCard)), int>();

        /// <summary>Their searches in progress - never two of one.</summary>
        private static readonly HashSet<(BarkShell, Matrix4x4, float, int, int, int, int, (int, MountCard))> topsSearching = new HashSet<(BarkShell, Matrix4x4, float, int, int, int, int, (int, MountCard))>();

        /// <summary>...the ones a worker has found, the game thread its
        /// keepers.</summary>
        private static readonly ConcurrentQueue<((BarkShell, Matrix4x4, float, int, int, int, int, (int, MountCard)) key, int top)> topsSearched = new ConcurrentQueue<((BarkShell, Matrix4x4, float, int, int, int, int, (int, MountCard)), int)>();

        /// <summary>Their searches in progress - never two of one.</summary>
        private static readonly HashSet<(BarkShell, Matrix4x4, float, float, float, float, MountCard)> searching = new HashSet<(BarkShell, Matrix4x4, float, float, float, float, MountCard)>();

        /// <summary>...the ones a worker has found, the game thread its
        /// keepers.</summary>
        private static readonly ConcurrentQueue<((BarkShell, Matrix4x4, float, float, float, float, MountCard) key, DecorSeat seat, bool found)> searched = new ConcurrentQueue<((BarkShell, Matrix4x4, float, float, float, float, MountCard), DecorSeat, bool)>();

        /// <summary>
        /// Keys a background search failed on; FindSoon returns false for them without asking again
        /// until Forget.
        /// </summary>
        private static readonly HashSet<(BarkShell, Matrix4x4, float, float, float, float, MountCard)> noSeat = new HashSet<(BarkShell, Matrix4x4, float, float, float, float, MountCard)>();

        /// <summary>
        /// Seats for FindAt, keyed by bark bearing and stage Y rather than yaw and height.
        /// </summary>
        private static readonly Dictionary<(BarkShell, Matrix4x4, float, float, float, float, MountCard), DecorSeat> foundAt = new Dictionary<(BarkShell, Matrix4x4, float, float, float, float, MountCard), DecorSeat>();

        /// <summary>
        /// OnMount keeps a fitted seat only if its position lies at most 1 cm out along the normal
        /// past the plain pose.
        /// </summary>
        private const float MostOutOfPlace = 1f / 100;

        private const float MostFromPlace = 6f / 100;

        /// <summary>
        /// OnMount rejects a fitted seat whose nearest foot clearance is above 1 cm.
        /// </summary>
        private const float MostPadOff = 0.01f;

        public static int TopSearches
        {
            get
            {
                // Drains finished height searches first, so the count covers only those still
                // running.
                TakeTops();
                return topsSearching.Count;
            }
        }

        /// <summary>Drains what the workers found.</summary>
        private static void TakeTops()
        {
            // Each result frees its key for a new search and lands in tops.
            while (topsSearched.TryDequeue(out var taken))
            {
                topsSearching.Remove(taken.key);
                if (tops.Count >= MostFound) tops.Clear();
                tops[taken.key] = taken.top;
            }
        }

        public static int HighestSeatCm(BarkSurface bark, int yaw, int highCm, int lowCm,
            MountCard mount, bool background = false, int outMm = 0, int yawFine = 0)
        {
            // With bad bark, no mount or an empty range the height is returned unchanged, so
            // callers always get a usable value.
            if (!bark.Ok || mount == null || highCm <= lowCm) return highCm;
            TakeTops();
            // Ring offsets only count on Fine bark; otherwise the offset and fine yaw drop out, so
            // those asks share one key.
            if (!OnRing(bark, outMm)) outMm = 0;
            if (outMm == 0) yawFine = 0;
            var key = (bark.Shell, bark.Matrix, bark.FootReach, yaw, yawFine, highCm, lowCm, (outMm, mount));
            if (tops.TryGetValue(key, out int cached)) return cached;
            // In background mode the search runs on a worker and highCm comes back now; a later
            // call finds the answer in tops once TakeTops drains it.
            if (background)
            {
                // Add fails for a key already searching, so one key is never searched twice at
                // once.
                if (topsSearching.Count < MostTopSearches && topsSearching.Add(key))
                    Task.Run(() =>
                    {
                        int t = highCm;
                        // On an exception the worker still queues highCm, so the key leaves
                        // topsSearching.
                        try { t = SeatTop(bark, yaw, highCm, lowCm, mount, outMm, yawFine); }
                        catch (System.Exception e) { Debug.LogException(e); }
                        topsSearched.Enqueue((key, t));
                    });
                return highCm;
            }
            cached = SeatTop(bark, yaw, highCm, lowCm, mount, outMm, yawFine);
            if (tops.Count >= MostFound) tops.Clear();
            tops[key] = cached;
            return cached;
        }

        /// <summary>
        /// Walks down from highCm, never below lowCm, and returns the first height where the mount
        /// sits, else highCm; highCm 100 and lowCm 50 try 100 to 90, then 87, 84, and so on down to
        /// 60.
        /// </summary>
        private static int SeatTop(BarkSurface bark, int yaw, int highCm, int lowCm,
            MountCard mount, int outMm = 0, int yawFine = 0)
        {
            // A ring offset in mm goes to LimbSeatTop in meters, with yawFine divided by 100 added
            // to yaw.
            if (outMm > 0) return LimbSeatTop(bark, yaw + yawFine / 100f, highCm, lowCm, mount, outMm * 0.001f);
            for (int h = highCm; h >= Mathf.Max(lowCm, highCm - MostDropCm); h--)
                if (SitsAt(bark, yaw, h * 0.01f, mount)) return h;
            for (int h = highCm - MostDropCm - FarStepCm; h >= Mathf.Max(lowCm, highCm - FarDropCm); h -= FarStepCm)
                if (SitsAt(bark, yaw, h * 0.01f, mount)) return h;
            return highCm;
        }

        /// <summary>
        /// Same height walk for a spot off the trunk: each lower height is reached by bark.Along
        /// from the top spot, which gives the bearing and offset to test there.
        /// </summary>
        private static int LimbSeatTop(BarkSurface bark, float yaw, int highCm, int lowCm,
            MountCard mount, float outMeters)
        {
            float highUp = highCm * 0.01f;
            bool SitsBelow(int cm)
            {
                float up = cm * 0.01f;
                // At the top height the given yaw and offset are used directly.
                if (cm == highCm) return SitsAt(bark, yaw, up, mount, outMeters);
                return bark.Along(yaw, highUp, outMeters, up, out var bearing, out var outAt)
                    && SitsAt(bark, bearing, up, mount, outAt);
            }
            for (int h = highCm; h >= Mathf.Max(lowCm, highCm - MostDropCm); h--)
                if (SitsBelow(h)) return h;
            for (int h = highCm - MostDropCm - FarStepCm; h >= Mathf.Max(lowCm, highCm - FarDropCm); h -= FarStepCm)
                if (SitsBelow(h)) return h;
            return highCm;
        }

        /// <summary>
        /// A mount sits when the quick pose from Asked has zero Miss, with no search around it.
        /// </summary>
        private static bool SitsAt(BarkSurface bark, float yaw, float up, MountCard mount, float outMeters = 0f)
        {
            var seat = default(DecorSeat);
            return Asked(bark, yaw, up, mount, ref seat, outMeters) && Miss(bark, seat, mount) <= 0f;
        }

        private static bool OnRing(BarkSurface bark, float outMeters)
            => outMeters > 0f && bark.Fine;

        /// <summary>
        /// Key value for the offset, zero when OnRing ignores it, so ignored offsets share cache
        /// entries.
        /// </summary>
        private static float OutKey(BarkSurface bark, float outMeters)
            => OnRing(bark, outMeters) ? outMeters : 0f;

        /// <summary>
        /// Scores a seat: its remaining depth Left if any; otherwise, on Fine bark with feet, how
        /// far the closest foot's absolute gap exceeds PadTouches, capped at MostPadMiss. A gap of
        /// 0.02 scores 0.015; one of 0.003 scores 0.
        /// </summary>
        private static float Miss(BarkSurface bark, DecorSeat seat, MountCard mount)
            => seat.Left > 0f ? seat.Left
                : bark.Fine && mount != null && mount.Foot.Length > 0
                    ? Mathf.Max(0f, Mathf.Min(Mathf.Abs(PadOff(bark, seat, mount)) - PadTouches, MostPadMiss)) : 0f;

        /// <summary>
        /// Blocking lookup: a cached seat or a full Solve on this thread; failures are not cached,
        /// so they are solved again on the next ask.
        /// </summary>
        public static bool Find(BarkSurface bark, float yaw, float up, MountCard mount, ref DecorSeat seat, float outMeters = 0f)
        {
            seat = default;
            if (!bark.Ok) return false;
            var key = (bark.Shell, bark.Matrix, bark.FootReach, yaw, up, OutKey(bark, outMeters), mount);
            if (found.TryGetValue(key, out seat)) return true;
            if (!Solve(bark, yaw, up, mount, ref seat, outMeters)) return false;
            if (found.Count >= MostFound) found.Clear();
            found[key] = seat;
            return true;
        }

        /// <summary>
        /// Returns a seat at once; settled is false when that seat is only the quick pose while a
        /// full Solve runs, or waits to run, on a worker.
        /// </summary>
        public static bool FindSoon(BarkSurface bark, float yaw, float up,
            MountCard mount, ref DecorSeat seat, ref bool settled, float outMeters = 0f)
        {
            seat = default;
            settled = true;
            if (!bark.Ok) return false;
            // Folds in finished searches first, so a key that just completed hits found or noSeat
            // below.
            TakeSearched();
            var key = (bark.Shell, bark.Matrix, bark.FootReach, yaw, up, OutKey(bark, outMeters), mount);
            if (found.TryGetValue(key, out seat)) return true;
            if (noSeat.Contains(key)) { seat = default; return false; }
            // Reuses the quick pose from the previous ask at the same key instead of recomputing
            // it.
            if (soon.HasValue && soon.Value.key.Equals(key)) seat = soon.Value.seat;
            else
            {
                if (!Asked(bark, yaw, up, mount, ref seat, outMeters)) return false;
                // A quick pose with no Miss is final, so it is cached and no search starts.
                if (Miss(bark, seat, mount) <= 0f)
                {
                    if (found.Count >= MostFound) found.Clear();
                    found[key] = seat;
                    return true;
                }
                soon = (key, seat);
            }
            settled = false;
            // With two searches running or this key already running, the quick pose is returned
            // unsettled; the search can start on a later ask.
            if (searching.Count >= MostSearching || !searching.Add(key)) return true;
            SearchesStarted++;
            Task.Run(() =>
            {
                DecorSeat s = default;
                bool ok;
                // Exceptions are logged and reported as a failure, so the key still leaves
                // searching.
                try { ok = Solve(bark, yaw, up, mount, ref s, outMeters); }
                catch (System.Exception e) { Debug.LogException(e); ok = false; }
                searched.Enqueue((key, s, ok));
            });
            return true;
        }

        /// <summary>Drains what the searches found.</summary>
        public static void TakeSearched()
        {
            // Failed keys go to noSeat and found seats to found, each emptied whole at MostFound.
            while (searched.TryDequeue(out var taken))
            {
                searching.Remove(taken.key);
                SearchesDone++;
                if (!taken.found)
                {
                    if (noSeat.Count >= MostFound) noSeat.Clear();
                    noSeat.Add(taken.key);
                }
                else
                {
                    if (found.Count >= MostFound) found.Clear();
                    found[taken.key] = taken.seat;
                }
            }
        }

        /// <summary>Seat searches ever started, and ever finished.</summary>
        public static int SearchesStarted { get; private set; }
        /// <summary>
        /// Counted in TakeSearched when a result is drained, not when the worker ends.
        /// </summary>
        public static int SearchesDone { get; private set; }

        public static void Forget()
        {
            found.Clear();
            noSeat.Clear();
            // Drains tops before clearing, so finished height results do not refill it afterward;
            // searches still in flight will land later.
            TakeTops();
            tops.Clear();
            soon = null;
        }

        /// <summary>
        /// Quick pose without searching: ring spots go through RingSpot and TryRing, others through
        /// the nearest reachable spot and Try. It returns true with whatever depth the pose has
        /// left; only a missing spot gives false.
        /// </summary>
        public static bool Asked(BarkSurface bark, float yaw, float up, MountCard mount, ref DecorSeat seat, float outMeters = 0f)
        {
            seat = default;
            if (!bark.Ok) return false;
            if (OnRing(bark, outMeters))
            {
                if (!bark.RingSpot(yaw, up, outMeters, out var stage, out var stageNormal)) return false;
                seat = TryRing(bark, stage, stageNormal, yaw, mount, float.PositiveInfinity);
                return true;
            }
            float bearing = bark.BearingOf(yaw);
            // Height is divided by PerMeter to get the stage Y.
            float y = bark.StageYOf(up / bark.PerMeter);
            if (!bark.Nearest(ref bearing, ref y) || !bark.Reach(bearing, y, out _)) return false;
            seat = Try(bark, bearing, y, yaw, mount, float.PositiveInfinity);
            return true;
        }

        /// <summary>
        /// Like Find but keyed by bearing and stage Y; the yaw comes from the bearing.
        /// </summary>
        public static bool FindAt(BarkSurface bark, float bearing, float y, MountCard mount, out DecorSeat seat, float outMeters = 0f)
        {
            seat = default;
            if (!bark.Ok) return false;
            var key = (bark.Shell, bark.Matrix, bark.FootReach, bearing, y, OutKey(bark, outMeters), mount);
            if (foundAt.TryGetValue(key, out seat)) return true;
            if (!SolveAt(bark, bearing, y, bark.YawOf(bearing), mount, out seat, outMeters)) return false;
            if (foundAt.Count >= MostFound) foundAt.Clear();
            foundAt[key] = seat;
            return true;
        }

        public static bool OnMount(BarkSurface bark, float bearing, float y, Vector3 point, Vector3 normal,
            (Vector3 point, Quaternion angle) plain, MountCard mount, ref DecorSeat seat, ref bool fitted)
        {
            // The fitted seat is kept only if it barely differs from the plain pose: no depth
            // left, at most MostOutOfPlace out along the normal, its contact within 6 cm of point,
            // and its nearest foot at most MostPadOff off.
            fitted = FindAt(bark, bearing, y, mount, out seat)
                && seat.Left <= 0f && Vector3.Dot(seat.Position - plain.point, normal) <= MostOutOfPlace
                && (seat.Point - point).sqrMagnitude <= 0.06f * 0.06f
                && PadOff(bark, seat, mount) <= MostPadOff;
            if (fitted) return true;
            // Fallback: the plain pose at the nearest bark spot, with fitted false.
            if (!bark.Ok || !bark.Nearest(ref bearing, ref y) || !bark.SpotAt(bearing, y, out var picked, out var arrived))
                return false;
            seat = new DecorSeat(plain.point, plain.angle, picked, arrived, bearing, y, 0f);
            return true;
        }

        public static float PadOff(BarkSurface bark, DecorSeat seat, MountCard mount)
        {
            // Smallest measurable foot clearance in meters; 0 for a mount without feet, infinity
            // if no foot can be measured.
            if (mount == null || mount.Foot.Length == 0) return 0f;
            float deepest = float.PositiveInfinity;
            foreach (var foot in mount.Foot)
                if (bark.Clearance(seat.Position + seat.Rotation * foot, out float clearance)
                    && clearance < deepest) deepest = clearance;
            return deepest;
        }

        /// <summary>
        /// Full search from yaw and height: ring spots go to SolveRing, others to SolveAt. It
        /// returns true whenever a start spot exists, even if the best pose still misses.
        /// </summary>
        public static bool Solve(BarkSurface bark, float yaw, float up, MountCard mount, ref DecorSeat seat, float outMeters = 0f)
        {
            seat = default;
            if (!bark.Ok) return false;
            if (OnRing(bark, outMeters))
                return bark.RingSpot(yaw, up, outMeters, out var stage, out var stageNormal)
                    && SolveRing(bark, stage, stageNormal, yaw, mount, out seat);
            return SolveAt(bark, bark.BearingOf(yaw), bark.StageYOf(up / bark.PerMeter), yaw, mount, out seat);
        }

        public static bool SolveAt(BarkSurface bark, float bearing, float y, float yaw, MountCard mount, out DecorSeat seat, float outMeters = 0f)
        {
            seat = default;
            if (!bark.Ok) return false;
            // A ring offset becomes a flat point outMeters out from the middle along the bearing;
            // if a ring is there, its nearest point, with height clamped to the ring's range, is
            // solved as a ring spot, otherwise the trunk path runs.
            if (OnRing(bark, outMeters))
            {
                Vector2 middle = bark.MiddleAt(y);
                float across = outMeters / bark.PerAcross;
                var flat = new Vector2(middle.x + Mathf.Cos(bearing) * across, middle.y + Mathf.Sin(bearing) * across);
                BarkRing barkRing = bark.RingOf(new Vector3(flat.x, y, flat.y), float.PositiveInfinity);
                if (barkRing != null)
                {
                    Vector2 near = barkRing.Nearest(flat, out var ringNormal, out _);
                    return SolveRing(bark, new Vector3(near.x, Mathf.Clamp(y, 0f, bark.RingTop), near.y),
                        ringNormal, yaw, mount, out seat);
                }
            }
            if (!bark.Nearest(ref bearing, ref y) || !bark.Reach(bearing, y, out float reach)) return false;
            seat = Try(bark, bearing, y, yaw, mount, float.PositiveInfinity);
            float miss = Miss(bark, seat, mount);
            if (miss <= 0f) return true;
            Vector3 start = seat.Point;
            // Bearing change per unit of sideways move, from the lever reach × PerAcross but at
            // least MinLever; a lever of 0.5 turns a 0.05 step into 0.1 radian.
            float perBearing = 1f / Mathf.Max(MinLever, reach * bark.PerAcross);
            // Rings of growing radius, 8 directions each; cosine splits a step into bearing and
            // sine into height, with the bearing change clamped to ±π/2.
            for (int round = 1; round <= Rings; round++)
                for (int step = 0; step < Compass; step++)
                {
                    float around = 2f * Mathf.PI * step / Compass;
                    float tryBearing = bearing + Mathf.Clamp(round * RingStep * Mathf.Cos(around) * perBearing,
                        -Mathf.PI / 2f, Mathf.PI / 2f);
                    float tryY = y + round * RingStep * Mathf.Sin(around) / bark.PerMeter;
                    // Skips tries below 2 cm stage height, above the top, or off the bark.
                    if (tryY < 0.02f || tryY > bark.Top || !bark.SpotAt(tryBearing, tryY, out var spot, out _)) continue;
                    if ((spot - start).sqrMagnitude > MaxMove * MaxMove) continue;
                    // Passing the current miss lets Fit stop early on poses much worse, and such
                    // poses are dropped by the Left check.
                    var tried = Try(bark, tryBearing, tryY, yaw, mount, miss);
                    if (tried.Left > miss) continue;
                    float triedMiss = Miss(bark, tried, mount);
                    if (triedMiss < miss) { seat = tried; miss = triedMiss; }
                    if (miss <= 0f) return true;
                }
            // True with the best pose found, even if it still misses; callers check Miss or Left.
            return true;
        }

        /// <summary>
        /// Same ring search for ring spots, with moves made by bark.Round from the stage point and
        /// the lever taken as the horizontal distance from the ring's middle.
        /// </summary>
        private static bool SolveRing(BarkSurface bark, Vector3 stage, Vector3 stageNormal, float yaw,
            MountCard mount, out DecorSeat seat)
        {
            seat = TryRing(bark, stage, stageNormal, yaw, mount, float.PositiveInfinity);
            float miss = Miss(bark, seat, mount);
            if (miss <= 0f) return true;
            Vector3 start = seat.Point;
            BarkRing barkRing = bark.RingOf(stage, float.PositiveInfinity);
            float reach = barkRing != null ? (new Vector2(stage.x, stage.z) - barkRing.Middle).magnitude : 0f;
            float perBearing = 1f / Mathf.Max(MinLever, reach * bark.PerAcross);
            float top = bark.RingTop;
            for (int round = 1; round <= Rings; round++)
                for (int step = 0; step < Compass; step++)
                {
                    float around = 2f * Mathf.PI * step / Compass;
                    float turn = Mathf.Clamp(round * RingStep * Mathf.Cos(around) * perBearing,
                        -Mathf.PI / 2f, Mathf.PI / 2f);
                    float rise = round * RingStep * Mathf.Sin(around) / bark.PerMeter;
                    if (stage.y + rise < 0.02f || stage.y + rise > top
                        || !bark.Round(stage, turn, rise, out var moved, out var movedNormal)) continue;
                    bark.ToWorld(moved, movedNormal, out var spot, out _);
                    if ((spot - start).sqrMagnitude > MaxMove * MaxMove) continue;
                    var tried = TryRing(bark, moved, movedNormal, yaw, mount, miss);
                    if (tried.Left > miss) continue;
                    float triedMiss = Miss(bark, tried, mount);
                    if (triedMiss < miss) { seat = tried; miss = triedMiss; }
                    if (miss <= 0f) return true;
                }
            return true;
        }

        /// <summary>
        /// One pose at the nearest spot, with no search and no Reach check.
        /// </summary>
        public static bool At(BarkSurface bark, float bearing, float y, float yaw, MountCard mount, ref DecorSeat seat)
        {
            seat = default;
            if (!bark.Ok || !bark.Nearest(ref bearing, ref y)) return false;
            seat = Try(bark, bearing, y, yaw, mount, float.PositiveInfinity);
            return true;
        }

        private static DecorSeat Try(BarkSurface bark, float bearing, float y, float yaw,
            MountCard mount, float toBeat)
        {
            bark.SpotAt(bearing, y, out var point, out var normal);
            return Fit(bark, point, normal, bearing, y, yaw, mount, toBeat);
        }

        /// <summary>
        /// Fits at a ring stage point, taking the bearing of the point from the ring middle, then
        /// rebuilds the seat to carry the lean height, at least 1e-6, and the stage point.
        /// </summary>
        private static DecorSeat TryRing(BarkSurface bark, Vector3 stage, Vector3 stageNormal,
            float yaw, MountCard mount, float toBeat)
        {
            bark.ToWorld(stage, stageNormal, out var point, out var normal);
            Vector2 across = bark.MiddleAt(stage.y) - new Vector2(stage.x, stage.z);
            float bearing = Mathf.Atan2(-across.y, -across.x);
            var seat = Fit(bark, point, normal, bearing, stage.y, yaw, mount, toBeat, onRing: true);
            bark.PlaceOf(stage, out _, out _, out var leanHeight);
            return new DecorSeat(seat.Position, seat.Rotation, seat.Point, seat.Normal,
                seat.Bearing, seat.Y, seat.Left, Mathf.Max(leanHeight, 1e-6f), stage);
        }

        /// <summary>
        /// Picks a base rotation (Flat on Fine bark, Hang otherwise), lets Lie tilt it to the wood
        /// under the back, then for up to LeanRounds seats the feet and finds the clear point sunk
        /// deepest past tolerance. It leans about local X by that point's Y arm or turns about
        /// local Y by its X arm, until nothing sinks, depth passes toBeat plus GiveUp, or no move
        /// is left.
        /// </summary>
        private static DecorSeat Fit(BarkSurface bark, Vector3 point, Vector3 normal,
            float bearing, float y, float yaw, MountCard mount, float toBeat, bool onRing = false)
        {
            var hang = bark.Fine ? Flat(normal, yaw) : Hang(normal, yaw, mount);
            float leanX = 0f, leanY = 0f, left = 0f;
            if (mount != null) Lie(bark, point, normal, hang, mount, ref leanX, ref leanY);
            var angle = hang;
            var at = point;
            for (int round = 0; round < LeanRounds; round++)
            {
                angle = hang * Quaternion.Euler(leanX, leanY, 0f);
                at = OnFoot(bark, point, normal, angle, mount);
                left = 0f;
                Vector3 spot = Vector3.zero;
                if (mount != null) foreach (var local in mount.Clear)
                {
                    float below = onRing ? bark.InsideWood(at + angle * local) : bark.Inside(at + angle * local);
                    if (below <= 0f) continue;
                    // Closer points get less allowance than far ones, since a small angle moves a
                    // far point more.
                    below -= Tolerance + TolerancePerMeter * Mathf.Sqrt(local.x * local.x + local.y * local.y);
                    if (below > left) (left, spot) = (below, local);
                }
                if (left <= 0f || left > toBeat + GiveUp) break;
                // Degrees to lift the deepest point: depth over its arm, times 1.15; 0.01 m at a
                // 0.2 m arm gives 0.0575 rad, about 3.3°.
                float lean = Mathf.Sign(spot.y) * Mathf.Rad2Deg * left * 1.15f / Mathf.Max(Mathf.Abs(spot.y), MinLever);
                float turn = -Mathf.Sign(spot.x) * Mathf.Rad2Deg * left * 1.15f / Mathf.Max(Mathf.Abs(spot.x), MinLever);
                float cap = MostLean(mount);
                float leanTo = Mathf.Clamp(leanX + lean, -cap, cap);
                float turnTo = Mathf.Clamp(leanY + turn, -MaxTurn, MaxTurn);
                // A move counts only with an arm of at least MinLever and when clamping leaves
                // room to change.
                bool leanning = Mathf.Abs(spot.y) >= MinLever && leanTo != leanX;
                bool turning = Mathf.Abs(spot.x) >= MinLever && turnTo != leanY;
                // Lean wins when it is possible and either turning is not, or the Y arm is at
                // least as long.
                if (leanning && (!turning || Mathf.Abs(spot.y) >= Mathf.Abs(spot.x))) { leanX = leanTo; continue; }
                if (!turning) break;
                leanY = turnTo;
            }
            if (left > 0f)
            {
                // Leftover depth is partly made up by moving out along the normal, at most
                // MaxPush; Left still reports the full depth.
                at += normal * Mathf.Min(left, MaxPush);
            }
            return new DecorSeat(at, angle, point, normal, bearing, y, left);
        }

        /// <summary>
        /// Faces the surface with world up as hint; when the normal's horizontal part is under 0.02
        /// long, the hint comes from yaw, backward for upward normals and forward for downward
        /// ones. A zero normal gives plain yaw.
        /// </summary>
        public static Quaternion Flat(Vector3 normal, float yaw)
        {
            if (normal.sqrMagnitude < 1e-8f) return Quaternion.Euler(0f, yaw, 0f);
            var flat = new Vector3(normal.x, 0f, normal.z);
            return flat.sqrMagnitude > 0.0004f
                ? Quaternion.LookRotation(normal, Vector3.up)
                : Quaternion.LookRotation(normal, Quaternion.Euler(0f, yaw, 0f)
                    * (normal.y > 0f ? Vector3.back : Vector3.forward));
        }

        /// <summary>
        /// Faces the normal's horizontal part, or yaw when it is under 0.2 long; with TiltOnUp it
        /// pitches by -TiltOnUp × standing about local X, easing from 30° up to full at 75°. A
        /// normal 52.5° up gives half tilt.
        /// </summary>
        public static Quaternion Hang(Vector3 normal, float yaw, MountCard mount)
        {
            var flat = new Vector3(normal.x, 0f, normal.z);
            var angle = Quaternion.LookRotation(flat.sqrMagnitude > 0.04f ? flat.normalized
                : Quaternion.Euler(0f, yaw, 0f) * Vector3.forward, Vector3.up);
            if (mount == null || mount.TiltOnUp <= 0f || normal.sqrMagnitude < 1e-8f) return angle;
            float slope = Mathf.Rad2Deg * Mathf.Asin(Mathf.Clamp(normal.normalized.y, -1f, 1f));
            float standing = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(UprightFrom, UprightFull, slope));
            if (standing <= 0f) return angle;
            return angle * Quaternion.Euler(-mount.TiltOnUp * standing, 0f, 0f);
        }

        private const float UprightFrom = 30f;
        private const float UprightFull = 75f;

        /// <summary>
        /// Fits a plane, clearance ≈ a + ax·x + ay·y, to the clearances under the back points in
        /// mount space by least squares, then turns by atan(ax) and pitches by -atan(ay); two
        /// passes, each from the new pose.
        /// </summary>
        private static void Lie(BarkSurface bark, Vector3 point, Vector3 normal, Quaternion hang, MountCard mount,
            ref float pitch, ref float turn)
        {
            for (int round = 0; round < 2; round++)
            {
                var angle = hang * Quaternion.Euler(pitch, turn, 0f);
                var at = OnFoot(bark, point, normal, angle, mount);
                float n = 0f, sx = 0f, sy = 0f, sa = 0f, saa = 0f, sab = 0f, sxa = 0f, sya = 0f, syb = 0f;
                foreach (var spot in mount.Back)
                {
                    if (!bark.Clearance(at + angle * spot, out float reach)) continue;
                    // Clearances clamped to ±5 cm so one far point cannot dominate the fit.
                    reach = Mathf.Clamp(reach, -0.05f, 0.05f);
                    n++;
                    sx += spot.x; sy += spot.y; sa += reach;
                    saa += spot.x * spot.x; sab += spot.x * spot.y; sya += spot.y * spot.y;
                    sxa += spot.x * reach; syb += spot.y * reach;
                }
                // Fewer than 4 measured points leave the angles as they are.
                if (n < 4f) break;
                float vxx = saa - sx * sx / n, vyy = sya - sy * sy / n, vxy = sab - sx * sy / n;
                float dx = sxa - sx * sa / n, dy = syb - sy * sa / n;
                float denom = vxx * vyy - vxy * vxy, ax = 0f, ay = 0f;
                // Solves the 2×2 normal equations when both axes spread enough; with only one axis
                // spread, fits that slope alone.
                if (vxx / n > MinSpread && vyy / n > MinSpread && denom > 1e-9f)
                {
                    ax = (dx * vyy - dy * vxy) / denom;
                    ay = (dy * vxx - dx * vxy) / denom;
                }
                else if (vxx / n > MinSpread) ax = dx / vxx;
                else if (vyy / n > MinSpread) ay = dy / vyy;
                turn = Mathf.Clamp(turn + Mathf.Atan(ax) * Mathf.Rad2Deg, -MaxTurn, MaxTurn);
                pitch = Mathf.Clamp(pitch - Mathf.Atan(ay) * Mathf.Rad2Deg, -MostLean(mount), MostLean(mount));
            }
        }

        /// <summary>
        /// Moves the point along the normal by minus the smallest foot clearance each round,
        /// clamped, for 8 rounds on Fine bark or 2 otherwise. It stops after round 1 once within
        /// 0.5 mm; on other bark moves scale by the normal's horizontal part, at least 0.4.
        /// </summary>
        private static Vector3 OnFoot(BarkSurface bark, Vector3 point, Vector3 normal, Quaternion rotation, MountCard mount)
        {
            if (mount == null || mount.Foot.Length == 0) return point;
            float sink = 0f;
            float turned = bark.Fine ? 1f
                : Mathf.Max(0.4f, new Vector2(normal.x, normal.z).magnitude);
            for (int round = 0; round < (bark.Fine ? 8 : 2); round++)
            {
                float depth = float.PositiveInfinity;
                foreach (var foot in mount.Foot)
                    if (bark.Clearance(point + normal * sink + rotation * foot, out float clear) && clear < depth)
                        depth = clear;
                // With no foot measurable the current offset is kept.
                if (float.IsPositiveInfinity(depth) || (round > 1 && Mathf.Abs(depth) < 5e-4f)) break;
                depth = Mathf.Clamp(depth, -GiveUp * turned, MaxMove * turned);
                sink = Mathf.Clamp(sink - depth, -GiveUp * turned, MaxPush * turned);
            }
            return point + normal * sink;
        }
    }
}
