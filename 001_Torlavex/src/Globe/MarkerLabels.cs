/*
 * Holds two static helpers. MarkerLabels.Place lays out tags in passes: it recalls each marker's
 * previous offset, keeps recalled tags that are still free, pulls far kept tags closer, moves
 * blocked recalled tags to the nearest free corner, and then searches from scratch. Every accepted
 * rect joins a shared tags list that later candidates must avoid, so marker order decides
 * priority. TilePrefetch turns site ids from a pack rule, or a single focused site, into planned
 * tile sets. It queues missing tiles through the pack queue until the memory-tier budget is spent,
 * and it sums the bytes and seconds of jobs that complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torlavex.Packs;
using UnityEngine;
using UnityEngine.Networking;

namespace Torlavex.Globe
{
    // Name tags placed around their point: four diagonals first, then the
    // sides.
    public static class MarkerLabels
    {
        /// <summary>
        /// Candidate subtracts half of this height, 22, so the tag is centred on the point's y.
        /// </summary>
        public const float Height = 44f;
        /// <summary>
        /// Clearance from the screen edges and around every obstacle for tags placed or moved by a
        /// search.
        /// </summary>
        public const float Gap = 8f;
        /// <summary>
        /// Recalled tags get this smaller clearance, so a tag already on screen can stay in a
        /// tighter space than a new tag would get.
        /// </summary>
        public const float KeepGap = 2f;
        /// <summary>
        /// Reach measures to the nearest edge, not the anchor. A right side at distance 112 has
        /// reach exactly 112 and still counts as short, but a diagonal at 112 reaches about 144 and
        /// does not.
        /// </summary>
        public const float ShortReach = 112f;
        /// <summary>
        /// Side of the square around each other marker's point that a tag must clear.
        /// </summary>
        private const float PointSize = 12f;

        /// <summary>
        /// Tried near to far, with all eight directions at each distance, so a near side wins over
        /// any farther diagonal.
        /// </summary>
        private static readonly float[] Distances = { 40f, 72f, 112f, 164f, 220f, 300f };
        /// <summary>
        /// Only Least uses these, after every near distance has been tried.
        /// </summary>
        private static readonly float[] FarDistances = { 400f, 520f };
        /// <summary>
        /// Signs applied to the distance on each axis. An X of 0 centres the tag horizontally on
        /// the point, and a Y of 0 centres it vertically.
        /// </summary>
        private static readonly (int X, int Y)[] Directions =
        {
            (1, -1), (1, 1), (-1, -1), (-1, 1), (0, -1), (0, 1), (1, 0), (-1, 0),
        };

        // markers are (label, point, tag width). Previous corners are kept
        // while they still fit and nothing else took their place.
        public static List<(string Name, Rect Badge, Vector2 Point)> Place(
            IReadOnlyList<(string Label, Vector2 Point, float Width)> markers,
            float width, float height, IReadOnlyList<Rect> buttons, IReadOnlyList<Rect> parcels,
            IReadOnlyList<(string Name, Rect Badge, Vector2 Point)> previous)
        {
            // placed holds the final rect for each marker index, with null meaning not yet placed.
            // tags is the shared obstacle list that every later Blocked test reads.
            var placed = new Rect?[markers.Count];
            var tags = new List<Rect>(markers.Count);
            var recalled = new Rect?[markers.Count];
            for (var i = 0; i < markers.Count; i++)
            {
                // Matches by name, and the first matching entry in previous wins.
                foreach (var p in previous)
                {
                    if (p.Name != markers[i].Label)
                    {
                        continue;
                    }
                    var point = markers[i].Point;
                    // Keeps the old tag-to-point offset: an old point at (100,100) with its badge
                    // at (140,56), moved to a new point at (130,90), gives a box at (170,46). The
                    // width is recomputed for the current screen.
                    recalled[i] = new Rect(point.x + p.Badge.x - p.Point.x,
                        point.y + p.Badge.y - p.Point.y, TagWidth(markers[i].Width, width), Height);
                    break;
                }
            }
            for (var i = 0; i < markers.Count; i++)
            {
                if (recalled[i] is { } box)
                {
                    // Parcels are ignored here, and tags are tested in marker order, so when two
                    // recalled tags now overlap the earlier marker keeps its place.
                    if (Fits(box, width, height, KeepGap) && !Blocked(box, i, 2, KeepGap, markers, buttons, parcels, tags))
                    {
                        placed[i] = box;
                        tags.Add(box);
                    }
                }
            }
            // A kept tag that reaches too far from its point moves closer
            // when a short corner is free.
            for (var i = 0; i < markers.Count; i++)
            {
                if (placed[i] is { } kept && Reach(markers[i].Point, kept) > ShortReach)
                {
                    // Removes its own rect first so it cannot block itself. One round accepts only
                    // short corners at any parcel policy, keeping Gap clearance, and otherwise
                    // falls back to the kept rect.
                    tags.Remove(kept);
                    placed[i] = First(markers[i].Point, kept.width, 1, i, width, height,
                        markers, buttons, parcels, tags) ?? kept;
                    tags.Add(placed[i].Value);
                }
            }
            for (var i = 0; i < markers.Count; i++)
            {
                if (placed[i] is not null)
                {
                    continue;
                }
                if (recalled[i] is { } box)
                {
                    // Tries every near distance with parcels ignored. If nothing is free the
                    // marker stays null and goes to the fresh search below.
                    placed[i] = Nearest(box, i, width, height, markers, buttons, parcels, tags);
                    if (placed[i] is { } moved)
                    {
                        tags.Add(moved);
                    }
                }
            }
            // Still unplaced: a fresh search around the point, then, for a
            // point on screen, the spot with the least overlap. A tag that
            // fits nowhere is left out of this build.
            for (var i = 0; i < markers.Count; i++)
            {
                if (placed[i] is null)
                {
                    var (_, point, w) = markers[i];
                    // Two rounds: short corners under every policy first, then any reach.
                    var got = First(point, TagWidth(w, width), 2, i, width, height,
                        markers, buttons, parcels, tags);
                    // Only for a point inside the screen, edges included. An off-screen point with
                    // no free corner gets no tag.
                    if (got is null && point.x >= 0f && point.x <= width && point.y >= 0f && point.y <= height)
                    {
                        // Least counts overlaps but ignores parcels, and returns null only when no
                        // candidate fits on screen.
                        got = Least(point, TagWidth(w, width), width, height,
                            i, markers, buttons, tags);
                    }
                    if (got is { } g)
                    {
                        placed[i] = g;
                        tags.Add(g);
                    }
                }
            }
            // Keeps marker order and skips markers that got no tag.
            var result = new List<(string, Rect, Vector2)>(markers.Count);
            for (var i = 0; i < markers.Count; i++)
            {
                if (placed[i] is { } box)
                {
                    result.Add((markers[i].Label, box, markers[i].Point));
                }
            }
            return result;
        }

        // The tag as wide as its label wants, no wider than the screen minus
        // the two edge margins.
        private static float TagWidth(float wanted, float width)
        {
            // A wanted width of 500 on a 400 px screen gives 384, which fits exactly between the
            // two Gap margins.
            return Mathf.Min(wanted, width - 2f * Gap);
        }

        // The first round takes only short corners, the second any reach;
        // each round relaxes the parcel policy step by step.
        private static Rect? First(Vector2 point, float w, int rounds, int self, float width, float height,
            IReadOnlyList<(string Label, Vector2 Point, float Width)> markers, IReadOnlyList<Rect> buttons, IReadOnlyList<Rect> parcels, List<Rect> tags)
        {
            // Nesting order matters: every distance and direction is tried under policy 0 before
            // parcels are relaxed, so a far corner clear of parcels beats a near one over a
            // parcel.
            for (var attempt = 0; attempt < rounds; attempt++)
            {
                for (var policy = 0; policy < 3; policy++)
                {
                    foreach (var distance in Distances)
                    {
                        foreach (var direction in Directions)
                        {
                            var box = Candidate(point, w, distance, direction);
                            // The first round drops candidates beyond ShortReach, for example a
                            // top side at 164, whose reach is 142.
                            if (attempt == 0 && Reach(point, box) > ShortReach)
                            {
                                continue;
                            }
                            if (Fits(box, width, height, Gap) && !Blocked(box, self, policy, Gap, markers, buttons, parcels, tags))
                            {
                                return box;
                            }
                        }
                    }
                }
            }
            return null;
        }

        // The tag hangs off the point in the given direction, centred
        // vertically on it.
        private static Rect Candidate(Vector2 point, float w, float distance, (int X, int Y) direction)
        {
            // A direction X of 1 puts the left edge at the distance, -1 puts the right edge there,
            // and 0 centres the tag. A point at (200,300) with w 100, distance 40 and direction
            // (-1,1) gives x 60 and y 318.
            var x = point.x + direction.X * distance - (direction.X < 0 ? w : direction.X == 0 ? w / 2f : 0f);
            var y = point.y + direction.Y * distance - 22f;
            return new Rect(x, y, w, Height);
        }

        private static bool Fits(Rect box, float width, float height, float gap)
        {
            // The whole box must lie at least gap inside every screen edge.
            return box.x >= gap && box.y >= gap && box.xMax <= width - gap && box.yMax <= height - gap;
        }

        // Rect overlap grown by a gap.
        private static bool Near(Rect a, Rect b, float gap)
        {
            // The inequalities are strict, so boxes exactly gap apart do not count as near.
            return a.x < b.x + b.width + gap && a.x + a.width + gap > b.x
                && a.y < b.y + b.height + gap && a.y + a.height + gap > b.y;
        }

        private static Rect PointBox(Vector2 point)
        {
            return new Rect(point.x - PointSize / 2f, point.y - PointSize / 2f, PointSize, PointSize);
        }

        public static float Reach(Vector2 point, Rect box)
        {
            // Both terms are zero when the point is inside the box. A diagonal at 72 gives dx 72
            // and dy 50, so the reach is about 88.
            var dx = Mathf.Max(box.xMin - point.x, 0f, point.x - box.xMax);
            var dy = Mathf.Max(box.yMin - point.y, 0f, point.y - box.yMax);
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        // policy 0: every parcel blocks. policy 1: the parcel holding the
        // marker's own point does not. policy 2: parcels never block.
        private static bool Blocked(Rect box, int self, int policy, float gap,
            IReadOnlyList<(string Label, Vector2 Point, float Width)> markers, IReadOnlyList<Rect> buttons, IReadOnlyList<Rect> parcels, List<Rect> tags)
        {
            // Checks tags, then buttons, then other markers' points, then parcels, and returns on
            // the first hit.
            foreach (var seen in tags)
            {
                if (Near(box, seen, gap))
                {
                    return true;
                }
            }
            for (var i = 0; i < buttons.Count; i++)
            {
                if (Near(box, buttons[i], gap))
                {
                    return true;
                }
            }
            for (var i = 0; i < markers.Count; i++)
            {
                // The marker's own point is not an obstacle for its own tag.
                if (i != self && Near(box, PointBox(markers[i].Point), gap))
                {
                    return true;
                }
            }
            if (policy < 2)
            {
                for (var i = 0; i < parcels.Count; i++)
                {
                    // Policy 1 relies on markers[self] being the marker that is being placed.
                    if (policy != 0 && parcels[i].Contains(markers[self].Point))
                    {
                        continue;
                    }
                    if (Near(box, parcels[i], gap))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // The free corner closest to where the remembered tag would sit.
        private static Rect? Nearest(Rect from, int self, float width, float height,
            IReadOnlyList<(string Label, Vector2 Point, float Width)> markers, IReadOnlyList<Rect> buttons, IReadOnlyList<Rect> parcels, List<Rect> tags)
        {
            Rect? best = null;
            var bestSq = float.MaxValue;
            foreach (var distance in Distances)
            {
                foreach (var direction in Directions)
                {
                    var box = Candidate(markers[self].Point, from.width, distance, direction);
                    // Compares top-left corners only. Testing the distance first skips the
                    // costlier checks for worse candidates, and ties keep the earlier candidate.
                    var sq = (box.position - from.position).sqrMagnitude;
                    if (sq >= bestSq || !Fits(box, width, height, Gap)
                        || Blocked(box, self, 2, Gap, markers, buttons, parcels, tags))
                    {
                        continue;
                    }
                    best = box;
                    bestSq = sq;
                }
            }
            return best;
        }

        // The corner with the least overlap with tags, buttons and other
        // points, near rings first, then far ones.
        private static Rect? Least(Vector2 point, float w, float width, float height, int self,
            IReadOnlyList<(string Label, Vector2 Point, float Width)> markers, IReadOnlyList<Rect> buttons, List<Rect> tags)
        {
            Rect? best = null;
            // Trouble is the summed overlap area with tags, buttons and other points; parcels are
            // not counted.
            var bestTrouble = float.MaxValue;
            for (var ring = 0; ring < 2; ring++)
            {
                foreach (var distance in ring == 0 ? Distances : FarDistances)
                {
                    foreach (var direction in Directions)
                    {
                        var box = Candidate(point, w, distance, direction);
                        if (!Fits(box, width, height, Gap))
                        {
                            continue;
                        }
                        var trouble = 0f;
                        foreach (var seen in tags)
                        {
                            trouble += Overlap(box, seen);
                        }
                        for (var i = 0; i < buttons.Count; i++)
                        {
                            trouble += Overlap(box, buttons[i]);
                        }
                        for (var i = 0; i < markers.Count; i++)
                        {
                            if (i != self)
                            {
                                trouble += Overlap(box, PointBox(markers[i].Point));
                            }
                        }
                        // Only a strictly smaller trouble replaces the best, so ties keep the
                        // nearer, earlier candidate.
                        if (trouble >= bestTrouble)
                        {
                            continue;
                        }
                        best = box;
                        bestTrouble = trouble;
                        // A clear candidate ends the search, so the far distances are reached only
                        // when no near candidate is clear.
                        if (trouble <= 0f)
                        {
                            return box;
                        }
                    }
                }
            }
            return best;
        }

        private static float Overlap(Rect a, Rect b)
        {
            // Boxes at (0,0,10,10) and (5,5,10,10) overlap by 5 on each axis, giving 25. Touching
            // edges give 0.
            var x = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
            var y = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
            return x > 0f && y > 0f ? x * y : 0f;
        }
    }

    // Downloads the imagery tiles around sites ahead of time, at prefetch
    // priority, within a budget set by the memory tier.
    public static class TilePrefetch
    {
        private const float TargetAltitude = 6500f;
        private const float Aspect = 1.7777778f;
        private const float ViewportHeight = 1080f;
        /// <summary>
        /// Passed to the queue as each tile's size and reported as progress after a download.
        /// </summary>
        private const long TileBytesEstimate = 18000L;
        private const int TimeoutSeconds = 12;
        /// <summary>
        /// Labels already handled. The "site:" and "focus:" prefixes keep the two kinds separate,
        /// so one site can be queued once by each path until Reset.
        /// </summary>
        private static readonly HashSet<string> queued = new(StringComparer.Ordinal);
        private static GlobeData data;
        private static bool dataFailed;

        /// <summary>
        /// Counts tiles handed to the queue and only falls back to zero on Reset, so the budget
        /// limits the total since Reset, not the downloads in flight.
        /// </summary>
        public static int Queued { get; private set; }

        /// <summary>
        /// Bytes and Seconds grow only from jobs whose task completed without throwing.
        /// </summary>
        public static long Bytes { get; private set; }

        public static double Seconds { get; private set; }

        // How many tiles may be queued, by memory tier.
        public static int BudgetFor(MemoryTier.Tier tier)
        {
            // Any tier not listed, including unknown ones, gets 192.
            return tier switch
            {
                MemoryTier.Tier.Phone6GB => 96,
                MemoryTier.Tier.Lite => 48,
                MemoryTier.Tier.Phone => 160,
                _ => 192,
            };
        }

        /// <summary>
        /// Read again on every check, so a tier change applies to the next check.
        /// </summary>
        private static int Budget => BudgetFor(MemoryTier.Current);

        private static GlobeData Data
        {
            get
            {
                // Loads at most once. After a failure it keeps returning null until Reset, and
                // CenterOf then yields null.
                if (data is null && !dataFailed)
                {
                    try
                    {
                        data = GlobeData.Load();
                    }
                    catch (Exception error)
                    {
                        dataFailed = true;
                        Debug.Log($"Tile prefetch: no globe data yet ({error.Message}); nothing to prefetch.");
                    }
                }
                return data;
            }
        }

        private static GlobeData.LatLon CenterOf(string siteId)
        {
            var site = Data;
            // Prefers the travel stop's centre, then the project's centre, and gives null when
            // neither exists or the data is missing.
            return site?.travel is not null && site.travel.TryGetValue(siteId, out var stop) && stop.center is not null
                ? stop.center
                : site?.ProjectById(siteId)?.center;
        }

        // The tile set a site opens into at the target altitude, planned by
        // the viewport's own rules.
        public static ViewportImagery.Plan PlanFor(double lat, double lon)
        {
            var rotation = GlobeMath.FromUnitVectors(GlobeMath.LatLonToSphere(lat, lon).normalized, Vector3.forward);
            var extent = ViewportImagery.FootprintOf(1.0010202f, Aspect, Quaternion.Inverse(rotation), lat, lon, ViewportHeight);
            // Plans at TargetAltitude with the Usgs provider.
            return ViewportImagery.PlanFor(extent, lat, TargetAltitude, ViewportImagery.Usgs);
        }

        public static void OnStart()
        {
            // With no rule set, nothing is queued.
            Enqueue(Packs.PackPrefetch.Rule?.Sites(new Packs.PrefetchContext()) ?? Array.Empty<string>());
        }

        public static void OnGlobe(IEnumerable<string> playableSites)
        {
            // A null playable list becomes an empty one.
            Enqueue(Packs.PackPrefetch.Rule?.Sites(new Packs.PrefetchContext
            {
                Playable = playableSites?.ToList() ?? new List<string>(),
            }) ?? Array.Empty<string>());
        }

        // A site was just opened, so its surroundings are likely next.
        public static void Focus(string siteId, double lat, double lon)
        {
            QueueSite("focus:" + siteId, siteId, lat, lon);
        }

        private static void Enqueue(IReadOnlyList<string> sites)
        {
            // Outside play mode, calls do nothing.
            if (!Application.isPlaying)
            {
                return;
            }
            foreach (var siteId in sites)
            {
                // Stops before looking up more centres once the budget is spent.
                if (Queued >= Budget)
                {
                    break;
                }
                var center = CenterOf(siteId);
                if (center is not null)
                {
                    QueueSite("site:" + siteId, siteId, center.lat, center.lon);
                }
            }
        }

        private static void QueueSite(string label, string siteId, double lat, double lon)
        {
            // The label is recorded only after the play-mode and budget checks pass.
            if (!Application.isPlaying || Queued >= Budget || !queued.Add(label))
            {
                return;
            }
            var plan = PlanFor(lat, lon);
            // The status must equal "planned" exactly. The label stays recorded, so this site is
            // not planned again until Reset.
            if (plan.status != "planned")
            {
                Debug.Log($"Tile prefetch: {siteId} has no planned tiles yet ({plan.status}).");
                return;
            }
            var enqueued = 0;
            foreach (var tile in plan.tiles)
            {
                if (Queued >= Budget)
                {
                    break;
                }
                // Tiles already cached are skipped and use no budget.
                if (ViewportImagery.HasTile(tile.key))
                {
                    continue;
                }
                // Counted when queued, so a tile that later fails still uses budget.
                Queued++;
                enqueued++;
                // Track is started and not awaited; its counters change whenever the job settles.
                Track(PackQueue.Want(tile.key, $"globe tile {tile.key}", null,
                    TileBytesEstimate, PackPriority.Prefetch, label, false,
                    (cancel, progress, _) => DownloadAsync(tile, cancel, progress), false));
            }
            if (enqueued > 0)
            {
                Debug.Log($"Tile prefetch: {siteId}, {enqueued} of {plan.tiles.Count} tiles at level {plan.level} ({plan.providerId}).");
            }
        }

        // Counts what actually arrived; a tile that failed is left for a real
        // zoom to download.
        private static async Task Track(PackQueue.Job job)
        {
            try
            {
                // Any exception, cancellation included, means nothing is counted.
                await job.Task;
            }
            catch (Exception error)
            {
                Debug.Log($"Tile prefetch: {job.Label} did not arrive ({error.Message}); a real zoom downloads it itself.");
                return;
            }
            Bytes += job.Bytes;
            Seconds += job.Seconds;
        }

        // Fetches one tile into the viewport cache and returns the host it
        // came from.
        private static async Task<string> DownloadAsync(ViewportImagery.Tile tile, CancellationToken cancel,
            Action<long> progress)
        {
            using var request = UnityWebRequestTexture.GetTexture(tile.url);
            request.timeout = TimeoutSeconds;
            // Cancellation aborts the request. Any exception from Abort is swallowed, so the
            // callback itself never throws.
            using var registration = cancel.Register(() =>
            {
                try
                {
                    request.Abort();
                }
                catch (Exception)
                {
                }
            });
            await request.SendWebRequest();
            // A cancel that lands during the wait throws here even after a successful response, so
            // nothing is cached.
            cancel.ThrowIfCancellationRequested();
            if (request.result != UnityWebRequest.Result.Success)
            {
                throw new Exception($"{tile.url}: {request.error}");
            }
            var texture = DownloadHandlerTexture.GetContent(request);
            // Only 256x256 textures are accepted.
            if (texture is null || texture.width != 256 || texture.height != 256)
            {
                if (texture is not null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
                throw new Exception($"{tile.url}: not a 256x256 tile");
            }
            texture.wrapMode = TextureWrapMode.Clamp;
            ViewportImagery.CacheTile(tile.key, texture, null);
            // Progress reports the fixed estimate, not the bytes actually received.
            progress?.Invoke(TileBytesEstimate);
            // For an absolute URL this returns the authority (host, plus the port when present),
            // and otherwise the raw URL.
            return Uri.TryCreate(tile.url, UriKind.Absolute, out var uri) ? uri.Authority : tile.url;
        }

        /// <summary>
        /// Lets the data reload and every label queue again. Jobs started before the reset can
        /// still add to Bytes and Seconds when they finish.
        /// </summary>
        public static void Reset()
        {
            data = null;
            dataFailed = false;
            queued.Clear();
            Queued = 0;
            Bytes = 0;
            Seconds = 0;
        }
    }
}
