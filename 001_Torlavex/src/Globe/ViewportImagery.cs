/*
 * Loads satellite imagery for the area under the camera and keeps it as one stitched texture that
 * is cross-faded over the previous one. Update turns a camera footprint into a Plan, a tile
 * rectangle at one zoom level from one provider. When the shown atlas is too coarse or does not
 * cover the view, it starts the Load coroutine. Load fetches tiles through a static cache, copies
 * their bytes in time slices, stitches and mip-levels them through a worker, then uploads the
 * result as Incoming. The shared pending field lets a newer plan or an empty plan stop an older
 * Load at its next check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Torlavex.Ground;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace Torlavex.Globe
{
    // Exact tiles under the camera. They are small ground truth, not a base image:
    // the planet behind may be a source's low zoom or data's low relief.
    public sealed class ViewportImagery
    {
        /// <summary>
        /// One imagery source. Update plans against the Usgs provider first and falls back to Eox,
        /// so the two level ranges meet at OverviewLevelLimit.
        /// </summary>
        public sealed class Provider
        {
            /// <summary>
            /// Prefix of every tile cache key and plan key, and compared between plans to decide
            /// whether the source changed.
            /// </summary>
            public string id;
            /// <summary>
            /// Template whose {z}, {x} and {y} are replaced with the level, wrapped column and row.
            /// </summary>
            public string url;
            public string attribution;
            /// <summary>
            /// Inclusive zoom range that PlanFor clamps to unless the caller passes its own bounds.
            /// </summary>
            public int minLevel, maxLevel;
            /// <summary>
            /// Camera altitude in meters above which PlanFor reports outside-provider.
            /// </summary>
            public double maxAltitude;
            /// <summary>
            /// Degree boxes; a footprint must touch one of them, shifted by -360, 0 or +360, to be
            /// planned.
            /// </summary>
            public GlobeData.Bbox[] coverage;
            /// <summary>
            /// Areas the source leaves blank; QualityWeight fades to 0 within 0.04° of them.
            /// </summary>
            public GlobeData.Bbox[] excluded;
        }

        /// <summary>
        /// Ground box seen by the camera, in degrees. East may exceed 180 or west fall below -180
        /// when the view crosses the antimeridian.
        /// </summary>
        public sealed class Footprint
        {
            /// <summary>
            /// metersPerPixel is the ground size of one screen pixel and drives the choice of zoom
            /// level.
            /// </summary>
            public double west, east, south, north, metersPerPixel;
            public List<(double, double)> samples;              // lat, lon
        }

        /// <summary>
        /// One source tile. z, x and y address the source; column and row place it inside the
        /// plan's rectangle.
        /// </summary>
        public sealed class Tile
        {
            /// <summary>
            /// provider/level/column/row with the wrapped column, so plans that overlap share
            /// cached tiles.
            /// </summary>
            public string key;
            public string url;
            public int z, x, y;
            /// <summary>
            /// Offsets from the rectangle's west column and north row; the stitch places pixels by
            /// them.
            /// </summary>
            public int column, row;
        }

        /// <summary>
        /// Result of PlanFor. Only status "planned" fills the tile list and bounds; the other
        /// statuses carry only the footprint.
        /// </summary>
        public sealed class Plan
        {
            /// <summary>
            /// One of "planned", "outside-provider" or "source-limited".
            /// </summary>
            public string status;
            /// <summary>
            /// Built from the unwrapped tile bounds. It names the atlas texture and keys the
            /// failure backoff.
            /// </summary>
            public string key;
            public string providerId;
            public int level;
            public int width, height;
            public GlobeData.Bbox bbox;
            public List<Tile> tiles;
            public Footprint footprint;
            public Provider provider;
        }

        /// <summary>
        /// A stitched texture paired with the plan it was made from, so its coverage can be tested
        /// later.
        /// </summary>
        public sealed class Atlas
        {
            public Plan plan;
            public Texture2D texture;
        }

        // Source limits live in the provider definition, where attribution and
        // metadata also belong. URLs use the Web Mercator tile matrix convention.
        public static readonly Provider Eox = new Provider
        {
            id = "eox-sentinel-cloudless-2016",
            url = "https://tiles.maps.eox.at/wmts/1.0.0/s2cloudless_3857/default/g/{z}/{y}/{x}.jpg",
            minLevel = 2, maxLevel = OverviewLevelLimit,
            maxAltitude = 4000000.0,
            coverage = new[] { new GlobeData.Bbox { west = -180, east = 180, south = -85, north = 85 } },
            excluded = Array.Empty<GlobeData.Bbox>(),
            attribution = "EOX IT Services GmbH; modified Copernicus Sentinel data 2016 (CC BY 4.0)",
        };

        /// <summary>
        /// Used only where PlanFor picks a level above OverviewLevelLimit. The excluded box is
        /// treated as blank source area.
        /// </summary>
        public static readonly Provider Usgs = new Provider
        {
            id = "usgs-hawaii-2013",
            url = "https://basemap.nationalmap.gov/arcgis/rest/services/USGSImageryOnly/MapServer/tile/{z}/{y}/{x}",
            minLevel = OverviewLevelLimit, maxLevel = 16,
            maxAltitude = 180000.0,
            coverage = new[] { new GlobeData.Bbox { west = -161.5, east = -153.5, south = 17.5, north = 25.5 } },
            excluded = new[] { new GlobeData.Bbox { west = -155.39, east = -155.30, south = 19.985, north = 20.08 } },
            attribution = "USDA, USGS The National Map",
        };

        /// <summary>
        /// Highest overview level and lowest level of the Usgs provider. Update uses Usgs only for
        /// plans above it.
        /// </summary>
        private const int OverviewLevelLimit = 14;
        /// <summary>
        /// Maximum number of cached tile textures before CacheTile starts evicting.
        /// </summary>
        private const int CacheTiles = 256;
        /// <summary>
        /// Concurrency caps the requests in flight per Load. Attempts caps retries per wanted plan.
        /// TimeoutSeconds is set on each request.
        /// </summary>
        private const int Concurrency = 4, Attempts = 3, TimeoutSeconds = 12;
        /// <summary>
        /// Main-thread budget per frame for copying tile bytes before Load yields.
        /// </summary>
        private const double CopySliceMs = 4;
        /// <summary>
        /// Current is the atlas shown. Incoming is the one fading in over it; Update destroys it if
        /// it stops covering the view.
        /// </summary>
        public Atlas Current, Incoming;
        /// <summary>
        /// Incoming's share of the cross-fade, from 0 to 1; reset to 0 whenever Incoming is
        /// replaced or promoted.
        /// </summary>
        public float Blend;
        public Plan Wanted;                     // what the camera currently asks for
        // Set by the host while the view is under the travel cover; atlases are
        // then dropped, not made or uploaded.
        public bool Hidden;
        /// <summary>
        /// Count of dropped atlases, used only in the log message.
        /// </summary>
        private int droppedWhileHidden;
        /// <summary>
        /// Runs the Load and Drain coroutines.
        /// </summary>
        private readonly MonoBehaviour host;
        // Bounded by tile count; images are immutable once a composite has copied bytes.
        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Insertion order of cache keys; eviction scans it from the front, and cache hits do not
        /// reorder it.
        /// </summary>
        private static readonly List<string> cacheOrder = new List<string>();
        /// <summary>
        /// The plan a Load coroutine is serving. replaced = true asks that Load to stop at its next
        /// check without being charged a failure.
        /// </summary>
        private (Plan plan, bool replaced)? pending;
        /// <summary>
        /// Camera state at the last replan; the movement thresholds in Update compare against it.
        /// </summary>
        private (double lat, double lon, double altitude, Quaternion rotation)? lastView;
        /// <summary>
        /// Backoff per wanted plan key: attempts so far and the realtime before which no new Load
        /// may start.
        /// </summary>
        private readonly Dictionary<string, (int attempts, float nextAt)> failures =
            new Dictionary<string, (int attempts, float nextAt)>();
        /// <summary>
        /// Negative, so the first throttled replan is never held back by the 0.08 s interval.
        /// </summary>
        private float lastPlanAt = -1f;

        public ViewportImagery(MonoBehaviour host)
        {
            this.host = host;
        }

        /// <summary>
        /// Called at every point where a hidden view stops an atlas; it increments the count before
        /// logging it.
        /// </summary>
        private void DropHidden()
        {
            Debug.Log(string.Format(
                "Viewport imagery: an atlas under the travel cover was dropped, not made or uploaded ({0} so far).",
                ++droppedWhileHidden));
        }

        /// <summary>
        /// Static, so the counts sum over all instances until ResetStats.
        /// </summary>
        public static int CacheHits { get; private set; }
        public static int CacheMisses { get; private set; }
        public static int BlurryFrames { get; private set; }
        public static void ResetStats() { BlurryFrames = CacheMisses = CacheHits = 0; }
        /// <summary>
        /// Cache lookup only; it neither counts a hit nor reorders the tile.
        /// </summary>
        public static bool HasTile(string key) { return cache.ContainsKey(key); }
        /// <summary>
        /// Takes ownership of texture. keep lists tiles that must not be evicted during this call.
        /// </summary>
        public static void CacheTile(string key, Texture2D texture, IReadOnlyList<Tile> keep = null)
        {
            // A duplicate is destroyed rather than replacing the entry, so a caller must not keep
            // using a texture it passed for a key that is already cached.
            if (cache.ContainsKey(key)) { DestroyTexture(texture); return; }
            cache[key] = texture;
            cacheOrder.Add(key);
            // Evicts the earliest inserted key not in keep. Example: 257 entries with the first
            // key kept removes the second one.
            while (cache.Count > CacheTiles)
            {
                // Never burn the cover: evicting the very tiles the pending
                // plan asked for would force the next frame to pull them again.
                var index = cacheOrder.FindIndex(k => keep == null ||
                    keep.All(t => t.key != k));
                // If every cached key is in keep, the cache stays over CacheTiles until a later
                // insert can evict.
                if (index < 0) break;                       // all kept: over budget
                var old = cacheOrder[index];
                cacheOrder.RemoveAt(index);
                DestroyTexture(cache[old]);
                cache.Remove(old);
            }
        }

        /// <summary>
        /// Null is ignored. Object.Destroy is deferred and only allowed in play mode, so edit mode
        /// destroys at once.
        /// </summary>
        static void DestroyTexture(Texture2D texture)
        {
            if (texture == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
            else UnityEngine.Object.DestroyImmediate(texture);
        }

        // --- projection ---
        public static double MercatorY(double lat)
        {
            // Clamped to the Web Mercator latitude limit, where the projected square ends and Tan
            // stays finite.
            lat = Math.Max(-85.05112878, Math.Min(85.05112878, lat));
            // Normalized Web Mercator y, 0 at the north edge and 1 at the south. Example: lat 0
            // gives (1 - 0) / 2 = 0.5.
            return (1 - Asinh(Math.Tan(lat * Math.PI / 180)) / Math.PI) / 2;
        }
        static double Asinh(double x) { return Math.Log(x + Math.Sqrt(x * x + 1)); }
        /// <summary>
        /// Inverse of MercatorY. Example: y = 0.5 gives atan(sinh 0) = 0°.
        /// </summary>
        static double Latitude(double y) { return Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y))) * 180 / Math.PI; }
        // Longitudes may leave the ±180 interval for a footprint crossing it.
        static double Unwrap(double lon, double anchor)
        {
            // Moves lon by whole turns to within 180° of anchor. Example: lon -179, anchor 179:
            // (-179 - 179 + 540) % 360 = 182, then 182 - 180 = 2, giving 181.
            return anchor + ((lon - anchor + 540) % 360 + 360) % 360 - 180;
        }

        /// <summary>
        /// Closed-interval box overlap with no wrap handling; PlanFor supplies the ±360 shifts.
        /// </summary>
        private static bool Intersects(GlobeData.Bbox a, Footprint b)
        {
            return a.west <= b.east && a.east >= b.west &&
                   a.south <= b.north && a.north >= b.south;
        }
        /// <summary>
        /// Smoothstep on the input clamped to [0, 1]. Example: 0.5 gives 0.25 × 2 = 0.5; 0 and
        /// below give 0.
        /// </summary>
        static float Smooth(double value)
        {
            float x = (float)Math.Max(0, Math.Min(1, value));
            return x * x * (3 - 2 * x);
        }
        // --- geometry ---
        public static Footprint FootprintOf(float distance, float aspect, Quaternion inverseRotation,
                                            double lat, double lon, float viewportHeight)
        {
            // Cast a 9x9 grid of rays through the 42° view onto the unit sphere.
            float tangent = Mathf.Tan(0.5f * 42 * Mathf.Deg2Rad);
            var points = new List<(double, double)>();
            for (int y = 0; y < 9; y++)
                for (int x = 0; x < 9; x++)
                {
                    // x / 4 - 1 runs from -1 to 1 in steps of 0.25, spanning the 42° height and
                    // the aspect-scaled width. Local z = -1 is the view direction.
                    Vector3 local = new Vector3((x / 4f - 1) * tangent * aspect,
                                                (y / 4f - 1) * tangent, -1f).normalized;
                    // The globe has radius 1 and the camera sits distance radii from its center.
                    float k = distance * local.z;      // dot(camera, ray), camera = (0, 0, distance)
                    // Discriminant of |camera + t·ray|² = 1. Negative means this ray passes beside
                    // the globe and adds no point.
                    float a = k * k - distance * distance + 1f;
                    if (a < 0) continue;
                    // Example: distance 2 with the center ray (0, 0, -1) gives k = -2, a = 1 and t
                    // = 1, hitting (0, 0, 1) on the surface.
                    float t = -k - Mathf.Sqrt(a);      // near intersection with the unit sphere
                    Vector3 world = new Vector3(local.x * t, local.y * t, distance + local.z * t);
                    // inverseRotation takes the hit point from camera space to globe space before
                    // it becomes a latitude and longitude.
                    points.Add(GlobeMath.SphereToLatLon(inverseRotation * world));
                }
            // When no ray hits the globe, fall back to a box sized from the altitude.
            double tangentMeters = (distance - 1f) * 6.371e6;
            // Happens when every ray misses. The box's half height in degrees is the altitude
            // times tan 21° times the screen diagonal factor, over meters per degree on a 6371 km
            // sphere.
            if (points.Count == 0)
            {
                double latitude = tangentMeters * Math.Tan(21 * Math.PI / 180) *
                                  Math.Sqrt((double)(1f + aspect * aspect)) * 1.12 / 111194.92664455873;
                // Longitude degrees shrink with cos latitude; the 0.01 floor bounds the width near
                // the poles.
                double longitude = latitude / Math.Max(0.01, Math.Cos(lat * Math.PI / 180));
                points.Add((lat - latitude, lon - longitude));
                points.Add((lat + latitude, lon + longitude));
            }
            // Longitudes are unwrapped around the camera's longitude so a view across ±180 stays
            // one interval instead of spanning the whole globe.
            var lons = points.Select(p => Unwrap(p.Item2, lon)).ToList();
            return new Footprint
            {
                west = lons.Min(), east = lons.Max(),
                south = Math.Max(-85, points.Min(p => p.Item1)),
                north = Math.Min(85, points.Max(p => p.Item1)),
                samples = points,
                // Height of the 42° view at the altitude over viewport height. Not a
                // spherically exact chord; it is a selection signal.
                metersPerPixel = 2 * tangentMeters * Math.Tan(21 * Math.PI / 180) / viewportHeight,
            };
        }

        /// <summary>
        /// 1 away from every excluded area. It eases down to 0 as the footprint comes within 0.04°
        /// of one, and is 0 when they overlap. Example: a 0.02° gap gives Smooth(0.5) = 0.5.
        /// </summary>
        public static float QualityWeight(Footprint footprint, Provider provider)
        {
            float weight = 1;
            foreach (var area in provider.excluded)
            {
                // Gap between the boxes on each axis, or 0 when they overlap on that axis.
                double dx = Math.Max(Math.Max(area.west - footprint.east, footprint.west - area.east), 0);
                double dy = Math.Max(Math.Max(area.south - footprint.north, footprint.south - area.north), 0);
                weight = Mathf.Min(weight, Smooth(Math.Sqrt(dx * dx + dy * dy) / 0.04));
            }
            return weight;
        }

        /// <summary>
        /// How deep the footprint sits inside bounds. The nearest edge margin, as a fraction of the
        /// footprint's span on that axis, is eased over 0.04. Example: 2% clearance gives 0.5; any
        /// edge outside gives 0.
        /// </summary>
        public static float FrameWeight(GlobeData.Bbox bounds, Footprint footprint)
        {
            if (bounds == null || footprint == null) return 0;
            double anchor = (bounds.west + bounds.east) / 2;
            // Only west is unwrapped; east keeps the footprint's width, so a view across ±180 is
            // compared as one interval.
            double west = Unwrap(footprint.west, anchor), east = west + footprint.east - footprint.west;
            double longitude = Math.Max(1e-9, footprint.east - footprint.west);
            double latitude = Math.Max(1e-9, footprint.north - footprint.south);
            return Smooth(Math.Min(Math.Min((west - bounds.west) / longitude,
                                            (bounds.east - east) / longitude),
                                   Math.Min((footprint.south - bounds.south) / latitude,
                                            (bounds.north - footprint.north) / latitude)) / 0.04);
        }

        /// <summary>
        /// True when the footprint lies inside the plan's bounds, shrunk by margin times the box
        /// span on every side. Example: margin 0.04 leaves the inner 92% on each axis.
        /// </summary>
        private static bool Covers(Plan plan, Footprint footprint, double margin = 0)
        {
            if (plan?.bbox == null || footprint == null) return false;
            var bbox = plan.bbox;

            // Footprint longitudes are unwrapped toward the box center so both sit in the same
            // turn.
            double anchor = (bbox.west + bbox.east) / 2;
            double west = Unwrap(footprint.west, anchor), east = west + footprint.east - footprint.west;
            return west >= bbox.west + margin * (bbox.east - bbox.west) &&
                   east <= bbox.east - margin * (bbox.east - bbox.west) &&
                   footprint.south >= bbox.south + margin * (bbox.north - bbox.south) &&
                   footprint.north <= bbox.north - margin * (bbox.north - bbox.south);
        }

        // One Web Mercator rectangle per plan.
        public static Plan PlanFor(Footprint footprint, double centerLat, double altitude, Provider provider,
                                   int? minLevel = null, int? maxLevel = null)
        {
            // The ±360 shifts let a footprint with longitudes beyond ±180 still meet a coverage
            // box.
            if (!provider.coverage.Any(b => new[] { -360, 0, 360 }.Any(shift => Intersects(
                    new GlobeData.Bbox { west = b.west + shift, east = b.east + shift, south = b.south, north = b.north }, footprint)))
                || altitude > provider.maxAltitude)
                return new Plan { status = "outside-provider", footprint = footprint };
            // Do not repeatedly request or pay to fill a guaranteed blank.
            if (QualityWeight(footprint, provider) == 0)
                return new Plan { status = "source-limited", footprint = footprint };

            // Ground resolution per level shrinks with cos latitude. Example: 76.8 m per pixel at
            // the equator: 156543.03 / (76.8 × 0.8) ≈ 2548, log2 ≈ 11.3, level 12. The first
            // constant is the Web Mercator zoom-0 meters per pixel of a 256-pixel tile.
            double cos = Math.Max(0.01, Math.Cos(centerLat * Math.PI / 180));
            // One level of source headroom for SSAA, partially compensated by cos φ.
            int level = (int)Math.Ceiling(Math.Log(156543.033928 * cos / (footprint.metersPerPixel * 0.8), 2));
            // Caller bounds replace the provider's, which is how Update asks for a coarser first
            // atlas.
            int min = minLevel ?? provider.minLevel, max = maxLevel ?? provider.maxLevel;
            level = Math.Max(min, Math.Min(max, level));
            // Lowers the level until the padded rectangle is at most 16 tiles on each axis.
            while (true)
            {
                // The covering is capped at 16x16 tiles. First reduce SSAA; at the
                // provider floor a wholly covered view truthfully says source-limited.
                int n = 1 << level;
                // One spare tile on each side. These columns may be negative or reach n and
                // beyond; they are wrapped only in the tile address.
                int west = (int)Math.Floor((footprint.west + 180) / 360 * n) - 1;
                int east = (int)Math.Floor((footprint.east + 180) / 360 * n) + 1;
                // Rows are clamped to the square's 0..n-1 range, so padding never asks for tiles
                // past the poles.
                int north = Math.Max(0, (int)Math.Floor(MercatorY(footprint.north) * n) - 1);
                int south = Math.Min(n - 1, (int)Math.Floor(MercatorY(footprint.south) * n) + 1);
                // Example: footprint from -155.6° to -155.0° at level 15 spans columns 2219..2276,
                // 58 wide. At level 13 it spans 554..569, 16 wide, which passes.
                if (east - west + 1 <= 16 && south - north + 1 <= 16) break;
                // At the lowest allowed level an oversize rectangle cannot be fetched, so the plan
                // reports the source as the limit.
                if (level <= min) return new Plan { status = "source-limited", footprint = footprint };
                level--;
            }

            {
                // Same bounds as the level that passed the loop, recomputed in this scope.
                int n = 1 << level;
                int west = (int)Math.Floor((footprint.west + 180) / 360 * n) - 1;
                int east = (int)Math.Floor((footprint.east + 180) / 360 * n) + 1;
                int north = Math.Max(0, (int)Math.Floor(MercatorY(footprint.north) * n) - 1);
                int south = Math.Min(n - 1, (int)Math.Floor(MercatorY(footprint.south) * n) + 1);
                var tiles = new List<Tile>();
                // The footprint still chooses the bounded rectangle and order;
                // the address below uses the wrapped Web Mercator column.
                for (int y = north; y <= south; y++)
                    for (int x = west; x <= east; x++)
                    {
                        // Wraps into 0..n-1 even for negative x. Example: x = -1 with n = 8 gives
                        // 7.
                        int wrapped = ((x % n) + n) % n;
                        tiles.Add(new Tile
                        {
                            key = $"{provider.id}/{level}/{wrapped}/{y}",
                            z = level, x = wrapped, y = y, column = x - west, row = y - north,
                            url = provider.url.Replace("{z}", level.ToString())
                                              .Replace("{x}", wrapped.ToString())
                                              .Replace("{y}", y.ToString()),
                        });
                    }
                // Sorting by distance from the rectangle's center queues center tiles first, so
                // Load requests them first.
                double cx = (east - west) / 2.0, cy = (south - north) / 2.0;
                tiles.Sort((a, b) => Math.Sqrt(Math.Pow(a.column - cx, 2) + Math.Pow(a.row - cy, 2))
                    .CompareTo(Math.Sqrt(Math.Pow(b.column - cx, 2) + Math.Pow(b.row - cy, 2))));
                // The bounds come from the whole padded tile rectangle, not the footprint. Width
                // and height are 256 pixels per tile.
                return new Plan
                {
                    status = "planned",
                    key = $"{provider.id}/{level}/{west}/{east}/{north}/{south}",
                    providerId = provider.id,
                    level = level, provider = provider,
                    bbox = new GlobeData.Bbox
                    {
                        west = (double)west / n * 360 - 180,
                        east = (double)(east + 1) / n * 360 - 180,
                        north = Latitude((double)north / n),
                        south = Latitude((double)(south + 1) / n),
                    },
                    width = (east - west + 1) * 256, height = (south - north + 1) * 256,
                    tiles = tiles, footprint = footprint,
                };
            }
        }

        /// <summary>
        /// Call once per frame. It replans when needed, advances the fade, and starts at most one
        /// Load.
        /// </summary>
        public void Update(double lat, double lon, double altitude, Footprint footprint,
                           Quaternion inverseRotation, float delta)
        {
            float now = Time.realtimeSinceStartup;
            // A replan is forced when altitude changes by more than about 16% (|ln ratio| > 0.15),
            // the view turns past the 0.996 quaternion dot, or the ground shift exceeds 12% of the
            // last altitude. Example: at 100 km a 12 km move triggers it.
            bool moved = !lastView.HasValue ||
                Math.Abs(Math.Log(altitude / lastView.Value.altitude)) > 0.15 ||
                Math.Abs(Quaternion.Dot(inverseRotation, lastView.Value.rotation)) < 0.996f ||
                Math.Sqrt(Math.Pow(lat - lastView.Value.lat, 2) +
                          Math.Pow(Unwrap(lon, lastView.Value.lon) - lastView.Value.lon, 2)) *
                    6.371e6 * Math.PI / 180 > lastView.Value.altitude * 0.12;
            // Any exact change replans too, but at most every 0.08 s.
            bool changed = !lastView.HasValue || lastView.Value.lat != lat ||
                           lastView.Value.lon != lon || lastView.Value.altitude != altitude;
            // lastView is updated only here, so small moves add up against the last replan until a
            // threshold trips.
            if (Wanted == null || moved || changed && now - lastPlanAt >= 0.08f)
            {
                Wanted = PlanFor(footprint, lat, altitude, Usgs);
                // Usgs is kept only when it plans above the overview limit; everything else goes
                // to Eox, whose result may itself be unplanned.
                if (Wanted.status != "planned" || Wanted.level <= OverviewLevelLimit)
                    Wanted = PlanFor(footprint, lat, altitude, Eox);
                lastPlanAt = now;
                lastView = (lat, lon, altitude, inverseRotation);
            }
            // Unplanned results carry no provider, so Eox is used for the fallback choice.
            var activeProvider = Wanted.provider ?? Eox;
            var plan = Wanted;
            if (plan.status != "planned")
            {
                // Without a usable plan, a running Load is told to stop; its pending entry is
                // cleared when it exits.
                if (pending.HasValue) pending = (pending.Value.plan, true);   // running load becomes free
                return;
            }

            // A pending plan served its one moment: drop it once it does not
            // still cover the camera or asks a different provider.
            if (pending.HasValue && (!Covers(pending.Value.plan, plan.footprint) ||
                                     pending.Value.plan.providerId != plan.providerId))
                pending = (pending.Value.plan, true);
            // An atlas still fading in is discarded once it no longer covers the view, and the
            // fade restarts with the next one.
            if (Incoming != null && !Covers(Incoming.plan, plan.footprint))
            {
                Dispose(Incoming);
                Incoming = null;
                Blend = 0;
            }
            if (Incoming != null)
            {
                // Blend over 0.35 s, with the frame delta clamped to 0.1 s.
                Blend = Mathf.Min(1, Blend + Mathf.Clamp(delta, 0, 0.1f) / 0.35f);
                // Example: at 60 fps each step adds about 0.048, so the fade takes about 21
                // frames. The 0.1 s clamp keeps it at least 4 frames after a stall.
                if (Blend >= 1)
                {
                    Dispose(Current);
                    Current = Incoming;
                    Incoming = null;
                    Blend = 0;
                }
            }
            // Current counts as blurry without a 4% margin around the view, from another provider,
            // or at a coarser level than wanted.
            bool blurry = !Covers(Current?.plan, plan.footprint, 0.04) ||
                          Current.plan.providerId != plan.providerId ||
                          Current.plan.level < plan.level;
            if (blurry) BlurryFrames++;
            // A failed plan is retried on a doubling backoff, at most three attempts.
            bool eligible = !failures.TryGetValue(plan.key, out var record) ||
                            record.attempts < Attempts && now >= record.nextAt;
            // Starts a load only if the view is blurry, no live Load is running, nothing is fading
            // in, and the backoff allows it.
            if (!blurry || !(pending == null || pending.Value.replaced) || Incoming != null || !eligible) return;
            // Without a current atlas, load a coarser plan first, at most one level
            // below the wanted one; USGS starts no lower than z15.
            var fallbackLevel = ReferenceEquals(activeProvider, Usgs) ? Math.Max(Usgs.minLevel, 15) : activeProvider.minLevel;
            // With an atlas already shown, the wanted plan is loaded directly. Otherwise one level
            // lower is tried: Eox wanting 12 plans within 2..11, and Usgs wanting 16 plans at 15.
            var fallback = Current != null ? plan
                : PlanFor(footprint, lat, altitude, activeProvider, fallbackLevel, Math.Max(fallbackLevel, plan.level - 1));
            if (fallback.status != "planned") return;
            // Failures are charged to the wanted plan's key even when the coarser plan is the one
            // that failed.
            host.StartCoroutine(Load(fallback, plan.key));
        }

        /// <summary>
        /// Fetch, copy, stitch and upload for one plan. It checks after each wait whether it has
        /// been superseded.
        /// </summary>
        IEnumerator Load(Plan plan, string failureKey)
        {
            // Writing pending makes any earlier Load see a different plan and stop.
            pending = (plan, false);
            var images = new Dictionary<string, Texture2D>();
            bool failed = false;
            var queue = new Queue<Tile>(plan.tiles);
            var active = new List<(Tile tile, UnityWebRequest request)>();
            // Runs until every tile is either taken from the cache or has a finished request.
            while (queue.Count > 0 || active.Count > 0)
            {
                // Stops fetching once this plan is no longer the live pending one; unfinished
                // requests go to Drain below.
                if (pending == null || pending.Value.replaced || pending.Value.plan != plan) break;
                while (active.Count < Concurrency && queue.Count > 0)
                {
                    var tile = queue.Dequeue();
                    // Cache hits take no request slot, so a fully cached plan is gathered in one
                    // pass.
                    if (cache.TryGetValue(tile.key, out var cached))
                    {
                        images[tile.key] = cached;
                        CacheHits++;
                        continue;
                    }
                    CacheMisses++;
                    var request = UnityWebRequestTexture.GetTexture(tile.url);
                    request.timeout = TimeoutSeconds;
                    request.SendWebRequest();
                    active.Add((tile, request));
                }
                // Waits one frame between sending requests and polling them.
                yield return null;
                // Counts down so RemoveAt does not skip the next entry.
                for (int i = active.Count - 1; i >= 0; i--)
                {
                    var (tile, request) = active[i];
                    if (!request.isDone) continue;
                    active.RemoveAt(i);
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        var texture = DownloadHandlerTexture.GetContent(request);
                        // Tiles with a failed request or an unexpected size mark the plan failed,
                        // but the remaining requests still finish and are cached.
                        if (texture != null && texture.width == CacheTiles && texture.height == CacheTiles)
                        {
                            images[tile.key] = texture;
                            CacheTile(tile.key, texture, plan.tiles);
                        }
                        else { DestroyTexture(texture); failed = true; }
                    }
                    else failed = true;
                    // Each finished request is disposed here; unfinished ones are handed off
                    // below.
                    request.Dispose();
                }
            }
            // Requests still in flight are not abandoned; Drain waits for them and caches any good
            // tiles.
            if (active.Count > 0) host.StartCoroutine(Drain(active));
            // Decided before pending is cleared, so a superseded Load neither charges a failure
            // nor uploads.
            bool superseded = pending == null || pending.Value.replaced || pending.Value.plan != plan;
            // Cleared here only for a superseded or failed Load, and only if the pending entry is
            // still this plan; otherwise it stays until this Load exits, so Update starts no other.
            if (superseded || failed) ReleasePending(plan);
            if (superseded) yield break;              // no failure charge, no upload
            if (failed)
            {
                // Backoff: 2 s after the first failure, 4 s after the second; after the third,
                // Attempts blocks this key. The table is then cut to 32 entries by removing the
                // first enumerated key.
                int attempts = failures.TryGetValue(failureKey, out var f) ? f.attempts + 1 : 1;
                // Doubling backoff from 2 s.
                failures[failureKey] = (attempts, Time.realtimeSinceStartup + 2f * Mathf.Pow(2, attempts - 1));
                while (failures.Count > 32) failures.Remove(failures.Keys.First());
                yield break;
            }
            // Drop a plan the camera has left.
            if (!Covers(plan, Wanted?.footprint)) { ReleasePending(plan); yield break; }
            // The view is checked again just before copying, because the fetch spanned frames.
            if (Hidden) { ReleasePending(plan); DropHidden(); yield break; }
            // Buffers are now owned by this Load until GiveBack, including on every early exit
            // below.
            var buffers = TakeBuffers(plan.tiles.Count);
            var copies = new List<(Tile tile, byte[] raw, TextureFormat format, Color32[] fallback)>(plan.tiles.Count);
            // Measures main-thread copy time so each frame spends at most CopySliceMs on it.
            var slice = Stopwatch.StartNew();
            for (int i = 0; i < plan.tiles.Count; i++)
            {
                // After each pause the plan, the hidden state and the view coverage are checked
                // again, since they can change between frames.
                if (slice.Elapsed.TotalMilliseconds > CopySliceMs)
                {
                    yield return null;
                    slice.Restart();
                    if (pending != null && pending.Value.plan != plan || Hidden ||
                        !Covers(plan, Wanted?.footprint))
                    {
                        if (Hidden) DropHidden();
                        GiveBack(buffers);
                        ReleasePending(plan);
                        yield break;
                    }
                }
                var tile = plan.tiles[i];
                var texture = images[tile.key];
                if (texture == null) { GiveBack(buffers); ReleasePending(plan); yield break; }
                {
                    // Both listed formats are 256×256 pixels at 4 or 3 bytes each, which fits the
                    // 256×256×4 tile buffers.
                    if (texture.format == TextureFormat.RGBA32 || texture.format == TextureFormat.RGB24)
                    {
                        // Uncompressed tiles are copied as raw bytes into a reusable buffer.
                        var raw = texture.GetRawTextureData<byte>();
                        var target = buffers.tiles[i];
                        // Copies exactly one tile's bytes, 262144 for RGBA32 or 196608 for RGB24;
                        // the rest of a reused buffer is left unread.
                        NativeArray<byte>.Copy(raw, target, 256 * 256 * (texture.format == TextureFormat.RGBA32 ? 4 : 3));
                        copies.Add((tile, target, texture.format, null));
                    }
                    else
                    {
                        // Other formats cannot be reinterpreted as RGBA bytes; this
                        // fallback keeps the decoder's real pixels.
                        copies.Add((tile, null, texture.format, texture.GetPixels32()));
                    }
                }
            }
            // Copied to locals so the worker does not read the plan.
            int width = plan.width, height = plan.height;
            // Length of the composed buffer, sized by ContextGround.ChainLength for this width and
            // height.
            int chainLength = ContextGround.ChainLength(width, height);
            // The stitch runs through Workers.Run on the copied data only; the coroutine polls it
            // below.
            var composing = Workers.Run(() =>
            {
                // A reused chain buffer is kept if it is already long enough, otherwise replaced.
                if (buffers.chain == null || buffers.chain.Length < chainLength)
                    buffers.chain = new Color32[chainLength];
                var chain0 = buffers.chain;
                foreach (var (tile, raw, format, fallback) in copies)
                {
                    // Texture rows count up from the bottom while tile rows count down from the
                    // north, so row 0 lands at the top. Example: height 1024, row 0 gives oy =
                    // 768.
                    int ox = tile.column * 256, oy = height - (tile.row + 1) * 256;
                    for (int y = 0; y < 256; y++)
                        for (int x = 0; x < 256; x++)
                        {
                            int index = y * 256 + x;
                            // RGB24 pixels get full alpha; other formats use the pixels read with
                            // GetPixels32.
                            chain0[(oy + y) * width + ox + x] = fallback != null ? fallback[index] :
                                format == TextureFormat.RGBA32
                                    ? new Color32(raw[index * 4], raw[index * 4 + 1], raw[index * 4 + 2], raw[index * 4 + 3])
                                    : new Color32(raw[index * 3], raw[index * 3 + 1], raw[index * 3 + 2], 255);
                        }
                }
                // The returned list gives, per mip level, the offset into the chain that
                // SetPixelData reads below.
                return ContextGround.LevelsInto(chain0, width, height);
            });
            // The finally clause returns the buffers once the worker has finished, including on
            // every exit inside.
            try
            {
                while (!composing.IsCompleted) yield return null;
                // A failed stitch is logged and not charged to the backoff table.
                if (composing.Exception != null)
                {
                    Debug.LogWarning("Viewport imagery: making the atlas failed (" + composing.Exception.GetBaseException().Message + ").");
                    yield break;
                }
                // Checked again after the worker, since a newer Load may have started while it
                // ran.
                if (pending != null && pending.Value.plan != plan) yield break;
                if (Hidden) { DropHidden(); yield break; }
                // The texture has mipmaps so the levels from the stitch can be uploaded into them.
                var atlas = new Texture2D(plan.width, plan.height, TextureFormat.RGBA32, true)
                {
                    wrapMode = TextureWrapMode.Clamp, anisoLevel = 8, name = plan.key,
                };
                // Offsets index into buffers.chain, which the worker filled.
                var offsets = composing.Result;
                using (PerfMarkers.Load("GlobeAtlasUpload").Auto())
                {
                    // Stops at the shorter of the texture's levels and the supplied offsets.
                    for (int level = 0; level < atlas.mipmapCount && level < offsets.Count; level++)
                        atlas.SetPixelData(buffers.chain, level, offsets[level]);
                    // Mipmaps are not regenerated because each level was supplied, and the CPU
                    // copy is released after upload.
                    atlas.Apply(false, true);
                }
                // Replaces any atlas already fading in; Update only starts a Load while Incoming
                // is null.
                Incoming = new Atlas { plan = plan, texture = atlas };
                Blend = 0;
                // Later failures of this wanted key start again from one attempt.
                failures.Remove(failureKey);            // success clears the record
            }
            // Buffers still in use by an unfinished composition are not returned.
            finally { ReleasePending(plan); if (composing.IsCompleted) GiveBack(buffers); }
        }

        // At most two spare buffer sets are kept for reuse.
        private static Buffers TakeBuffers(int tiles)
        {
            // Pops a spare set or makes one, then grows its list to one 256×256×4 byte buffer per
            // tile; a reused set keeps any extra buffers.
            var buffers = spare.Count > 0 ? spare.Pop() : new Buffers();
            while (buffers.tiles.Count < tiles) buffers.tiles.Add(new byte[256 * 256 * 4]);
            return buffers;
        }
        /// <summary>
        /// Sets beyond two spares are left to the garbage collector.
        /// </summary>
        private static void GiveBack(Buffers buffers) { if (spare.Count < 2) spare.Push(buffers); }

        private void ReleasePending(Plan plan)
        {
            if (pending != null && pending.Value.plan == plan) pending = null;
        }

        /// <summary>
        /// Waits for requests a stopped Load left in flight. Good 256×256 tiles are cached, other
        /// decoded images destroyed, and every request is disposed.
        /// </summary>
        IEnumerator Drain(List<(Tile tile, UnityWebRequest request)> requests)
        {
            foreach (var (tile, request) in requests)
            {
                while (!request.isDone) yield return null;
                // Skips tiles already cached meanwhile, so CacheTile does not destroy a duplicate
                // texture.
                if (request.result == UnityWebRequest.Result.Success && !cache.ContainsKey(tile.key))
                {
                    var texture = DownloadHandlerTexture.GetContent(request);
                    // Cached with no keep list, so this insert may evict any tile.
                    if (texture != null && texture.width == 256 && texture.height == 256)
                        CacheTile(tile.key, texture);
                    else DestroyTexture(texture);
                }
                request.Dispose();
            }
        }
        /// <summary>
        /// Static, so spare buffer sets are shared across instances.
        /// </summary>
        static readonly Stack<Buffers> spare = new Stack<Buffers>();
        // Reusable per-tile byte buffers and the composed mip chain.
        private sealed class Buffers
        {
            /// <summary>
            /// One byte buffer per tile index of a plan, reused across plans.
            /// </summary>
            public readonly List<byte[]> tiles = new List<byte[]>();
            /// <summary>
            /// Grown only when a plan needs a longer chain.
            /// </summary>
            public Color32[] chain;
        }
        /// <summary>
        /// Destroys only the texture; the atlas and its plan are left to the caller.
        /// </summary>
        private static void Dispose(Atlas atlas)
        {
            if (atlas?.texture != null) UnityEngine.Object.Destroy(atlas.texture);
        }
    }
}
