/*
 * Reads a site's arrival and landing settings from its override JSON file and turns the arrival
 * into a timed drive path. Load, Has and LoadGroundEnd find the file, and Parse and ParseGroundEnd
 * check each value and throw InvalidDataException with the path and the allowed range. BuildDrive
 * takes the site's roads and projects the start onto the arrival's road. It traces to the corner,
 * rounds it, follows the turn road and runs on past its far end. It smooths the result and gives
 * each point a distance, a speed limit and a time. InCanopyGap loads the roads once per arrival
 * and tests whether a tree's crown comes near the stretch of road just behind the start.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>
    /// A scripted drive onto a site: from the arrival's start along its road,
    /// round the corner into the turn road, through the entrance, and slowing
    /// at the gate.
    /// </summary>
    public sealed class SiteArrival
    {
        /// <summary>
        /// Per-site cache of whether the file has an "arrival" entry, shared by all instances;
        /// nothing here removes entries, so the first answer for an id stands for the rest of the
        /// process.
        /// </summary>
        private static readonly Dictionary<string, bool> has =
            new Dictionary<string, bool>();

        public string Road;
        public string TurnInto;

        /// <summary>
        /// Where the drive starts, on the road.
        /// </summary>
        public Vector2 Start;

        /// <summary>
        /// Converts mph to m/s; for example 35 mph × 0.44704 = 15.6464 m/s, the default Cruise.
        /// </summary>
        public const float MetersPerSecondPerMph = 0.44704f;

        /// <summary>An optional end target; null when the site gives none.</summary>
        public Vector2? EndTarget;

        /// <summary>Height and half width that go with the end target.</summary>
        public float EndHeightMeters = 130f;
        /// <summary>
        /// Only Parse sets these two, and only when "endTarget" is present; otherwise they keep
        /// these defaults even if the file names them.
        /// </summary>
        public float EndFitHalfWidthMeters = 0f;
        public const float EndPitchDegrees = 35f;

        /// <summary>Meters the drive runs on past the far end of the turn road.</summary>
        public float PastEndMeters = 12f;
        /// <summary>
        /// Speeds are held in m/s; these defaults match Parse's fallbacks: about 15.65, 3.58, 4.92
        /// and 3.13 m/s.
        /// </summary>
        public float Cruise = 35f * MetersPerSecondPerMph;
        public float Turn = 8f * MetersPerSecondPerMph;
        public float Entrance = 11f * MetersPerSecondPerMph;
        public float Gate = 7f * MetersPerSecondPerMph;
        /// <summary>
        /// Braking and Acceleration are m/s² rates that cap how fast the speed limits in BuildDrive
        /// may fall ahead of a slow point or rise after one.
        /// </summary>
        public const float Braking = 2.5f;
        public const float Acceleration = 1.5f;
        public float EyeMeters = Acceleration;

        /// <summary>
        /// Distances of the drop; DropBackMeters is how far the drop line
        /// reaches back from the start.
        /// </summary>
        public float DropFromMeters = 55f;
        public float DropBackMeters = 30f;

        public float ApproachSeconds = 3f;
        public float DropSeconds = 2.4f;
        public float RiseSeconds = 6f;

        /// <summary>Tree belts named for the canopy gap.</summary>
        public HashSet<string> CanopyGapBelts = new HashSet<string>();
        /// <summary>
        /// Extra meters added to a crown's reach when InCanopyGap measures it against the drop
        /// line.
        /// </summary>
        public float CanopyGapClearMeters = 1f;

        /// <summary>
        /// Spacing in meters of the final drive points after smoothing.
        /// </summary>
        public const float Step = 0.25f;
        /// <summary>
        /// TurnRadius sizes the rounded corner in BuildDrive and also the window of reduced speed
        /// around TurnAt and GateAt.
        /// </summary>
        public const float TurnRadius = 6f;
        /// <summary>
        /// How far ahead HeadingAt looks when it takes the direction of travel.
        /// </summary>
        public const float LookAhead = 6f;

        /// <summary>
        /// The drop line, read once; null when a road is missing.
        /// </summary>
        private (Vector2 From, Vector2 To)? dropLine;

        /// <summary>
        /// Separates "not read yet" from "read and found no roads", so a missing road is looked up
        /// once and not once per tree.
        /// </summary>
        private bool dropLineRead;
        /// <summary>
        /// Set only by Load; an arrival built by Parse alone leaves it null.
        /// </summary>
        private string siteIdForGap;

        private static string FilePath(string siteId) =>
            Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");

        /// <summary>
        /// Returns null for an empty id, a missing file or a file with no "arrival" entry; a
        /// present but invalid entry throws from Parse.
        /// </summary>
        public static SiteArrival Load(string siteId)
        {
            if (string.IsNullOrEmpty(siteId))
                return null;
            var path = FilePath(siteId);
            if (!File.Exists(path))
                return null;
            var entry = SiteOverrides.Read(path)["arrival"];
            if (entry == null)
                return null;
            var arrival = Parse(entry, path);
            // Stored so that InCanopyGap can later load this site's roads by itself.
            arrival.siteIdForGap = siteId;
            return arrival;
        }

        /// <summary>
        /// A landing point in the x/z plane with a heading that ParseGroundEnd keeps in 0 to 360
        /// degrees.
        /// </summary>
        public readonly struct GroundEnd
        {
            public readonly Vector2 At;
            public readonly float HeadingDegrees;

            public GroundEnd(Vector2 at, float headingDegrees)
            {
                At = at;
                HeadingDegrees = headingDegrees;
            }
        }

        /// <summary>
        /// The site's landing point and heading; null when it has none.
        /// </summary>
        public static GroundEnd? LoadGroundEnd(string siteId)
        {
            if (string.IsNullOrEmpty(siteId))
                return null;
            var path = FilePath(siteId);
            if (!File.Exists(path))
                return null;
            var entry = SiteOverrides.Read(path)["landing"];
            return entry != null ? ParseGroundEnd(entry, path) : (GroundEnd?)null;
        }

        public static GroundEnd ParseGroundEnd(JToken entry, string path)
        {
            var end = entry["end"];
            if (end?["x"] == null || end["z"] == null)
                throw new InvalidDataException(path + ": landing needs \"end\": {\"x\", \"z\"}.");
            // A missing heading becomes 0; both 0 and 360 are accepted.
            var heading = (float?)entry["headingDegrees"] ?? 0f;
            if (heading < 0f || heading > 360f)
                throw new InvalidDataException(
                    $"{path}: landing \"headingDegrees\" is {heading}; use 0 to 360.");
            return new GroundEnd(new Vector2((float)end["x"], (float)end["z"]), heading);
        }

        public static bool Has(string siteId)
        {
            if (string.IsNullOrEmpty(siteId))
                return false;
            if (has.TryGetValue(siteId, out var saved))
                return saved;
            var path = FilePath(siteId);
            bool value;
            try
            {
                // A read failure is logged and cached as false, so a file fixed later still
                // reports false until the process restarts.
                value = File.Exists(path)
                    && SiteOverrides.Read(path)["arrival"] != null;
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"Arrival: could not read {path} ({ex.Message}).");
                value = false;
            }
            // The assignment both caches the answer and returns it.
            return has[siteId] = value;
        }

        public static SiteArrival Parse(JToken entry, string path)
        {
            // Reads a number at the key, or the fallback when the key is absent, and throws if it
            // lies outside min to max; every fallback given below lies in its range.
            float Number(string key, float fallback, float min, float max)
            {
                float value = (float?)entry[key] ?? fallback;
                if (value < min || value > max)
                    throw new InvalidDataException(
                        $"{path}: arrival \"{key}\" is {value}; use {min} to {max}.");
                return value;
            }
            var start = entry["start"];
            if (start?["x"] == null || start["z"] == null)
                throw new InvalidDataException(
                    path + ": arrival needs \"start\": {\"x\", \"z\"} on its road.");
            // The mph keys are converted here, so for example "turnMph": 10 is stored as 4.4704
            // m/s.
            var arrival = new SiteArrival
            {
                Road = (string)entry["road"],
                TurnInto = (string)entry["turnInto"],
                Start = new Vector2((float)start["x"], (float)start["z"]),
                PastEndMeters = Number("pastEndMeters", 12f, 0f, 100f),
                Cruise = Number("cruiseMph", 35f, 3f, 80f) * MetersPerSecondPerMph,
                Turn = Number("turnMph", 8f, 2f, 40f) * MetersPerSecondPerMph,
                Entrance = Number("entranceMph", 11f, 2f, 40f) * MetersPerSecondPerMph,
                Gate = Number("gateMph", 7f, 2f, 40f) * MetersPerSecondPerMph,
                EyeMeters = Number("eyeMeters", 1.5f, 1f, 3f),
                DropFromMeters = Number("dropFromMeters", 55f, 10f, 300f),
                DropBackMeters = Number("dropBackMeters", 30f, 0f, 200f),
                ApproachSeconds = Number("approachSeconds", 3f, 0.5f, 20f),
                DropSeconds = Number("dropSeconds", 2.4f, 0.5f, 20f),
                RiseSeconds = Number("riseSeconds", 6f, 0.5f, 30f),
                CanopyGapClearMeters = Number("canopyGapClearMeters", 1f, 0f, 20f),
            };
            var target = entry["endTarget"];
            if (target != null)
            {
                if (target["x"] == null || target["z"] == null)
                    throw new InvalidDataException(
                        path + ": arrival \"endTarget\" needs \"x\" and \"z\".");
                arrival.EndTarget = new Vector2((float)target["x"], (float)target["z"]);
                arrival.EndHeightMeters = Number("endHeightMeters", 130f, 20f, 2000f);
                arrival.EndFitHalfWidthMeters = Number("endFitHalfWidthMeters", 0f, 0f, 1000f);
            }
            // Checked after the object is built; the ids are only matched against the site's roads
            // later, in DropLine and BuildDrive.
            if (string.IsNullOrEmpty(arrival.Road) || string.IsNullOrEmpty(arrival.TurnInto))
                throw new InvalidDataException(
                    path + ": arrival needs \"road\" and \"turnInto\" (road ids in \"roads\").");
            // A missing list leaves the set empty; repeated names collapse into one entry.
            foreach (var belt in entry["canopyGapBelts"] ?? new JArray())
                arrival.CanopyGapBelts.Add((string)belt);
            return arrival;
        }

        /// <summary>
        /// The stretch of road from DropBackMeters behind the arrival's start up to the start;
        /// null when a road is missing.
        /// </summary>
        public (Vector2 From, Vector2 To)? DropLine(IReadOnlyList<SiteRoad> roads)
        {
            var lane = Find(roads, Road);
            var turn = Find(roads, TurnInto);
            if (lane == null || turn == null)
                return null;
            // Project turns Start into a distance along the road, and At turns a distance back
            // into a point.
            var line = new Surroundings.Polyline(lane.Smoothed(1f));
            var start = line.Project(Start);
            var direction = Forward(line, start, turn);
            // Steps back DropBackMeters against the direction of travel, clamped to the road; for
            // example, a start at 40 m with direction +1 and 30 m back gives a line from 10 m to
            // 40 m, and a start at 20 m is clamped to 0 m.
            return (line.At(Mathf.Clamp(start - direction * DropBackMeters, 0f, line.Length)).Point, line.At(start).Point);
        }

        /// <summary>
        /// Whether a tree's crown lies close to the drop line.
        /// </summary>
        public bool InCanopyGap(SiteData.SourceTree tree)
        {
            // The roads are loaded on the first call only, and the result, null included, serves
            // every later tree.
            if (!dropLineRead)
            {
                dropLineRead = true;
                dropLine = DropLine(SiteRoad.Load(siteIdForGap));
            }
            // When the drop line is null the pattern fails and the tree counts as outside the gap.
            return dropLine is var (from, to) && InCanopyGap(tree, from, to);
        }

        public bool InCanopyGap(SiteData.SourceTree tree, Vector2 from, Vector2 to)
        {
            var crown = CrownCenter(tree);
            var along = to - from;
            // Projects the crown onto the segment and clamps to its ends; the 1e-6 floor keeps a
            // zero-length segment from dividing by zero, giving t = 0 and a distance to From.
            var t = Mathf.Clamp01(Vector2.Dot(crown - from, along) / Mathf.Max(along.sqrMagnitude, 1e-6f));
            // The crown counts as overlapping when it lies within 30% of its diameter plus the
            // clearance; for example, an 8 m crown with 1 m clearance must be within 3.4 m.
            return Vector2.Distance(crown, from + along * t) < tree.crownDiameterMeters * 0.5f * 0.6f + CanopyGapClearMeters;
        }

        /// <summary>The crown's center: the base shifted along the lean, measured at 70% of the tree's height.</summary>
        public static Vector2 CrownCenter(SiteData.SourceTree tree)
        {
            // For example, a 10° lean on a 20 m tree moves the crown tan(10°) × 14 ≈ 2.47 m;
            // leanAzimuth goes to Sin and Cos as it is, in radians, with 0 pointing to +z and π/2
            // to +x.
            var reach = Mathf.Tan(tree.leanDegrees * Mathf.Deg2Rad) * tree.heightMeters * 0.7f;
            return new Vector2(
                tree.x + Mathf.Sin(tree.leanAzimuth) * reach,
                tree.z + Mathf.Cos(tree.leanAzimuth) * reach);
        }

        private static SiteRoad Find(IReadOnlyList<SiteRoad> roads, string id)
        {
            // A null list acts as empty, and when ids repeat the first road wins.
            foreach (var road in roads ?? System.Array.Empty<SiteRoad>())
                if (road.Id == id)
                    return road;
            return null;
        }

        /// <summary>
        /// Returns +1 when the turn road's lane end lies at or ahead of the start along the lane,
        /// and −1 otherwise; every distance step in DropLine and BuildDrive is multiplied by it.
        /// </summary>
        private static float Forward(Surroundings.Polyline lane, float start, SiteRoad turn)
        {
            var turnPoint = TurnEnds(lane, turn).Turn;
            return lane.Project(turnPoint) >= start ? 1f : -1f;
        }

        /// <summary>The road's two ends apart: the one sitting on the lane is where the car turns in, the other is the entrance.</summary>
        private static (Vector2 Entrance, Vector2 Turn) TurnEnds(Surroundings.Polyline lane, SiteRoad turn)
        {
            // Distance from a point to the nearest point of the lane; on a tie the first point is
            // taken as the turn end.
            float Gap(Vector2 p) => Vector2.Distance(p, lane.At(lane.Project(p)).Point);

            var a = turn.Points[0];
            var b = turn.Points[turn.Points.Count - 1];
            return Gap(a) <= Gap(b) ? (b, a) : (a, b);
        }

        /// <summary>
        /// Along the lane to the turn, round a rounded corner, up the turn road and on past
        /// its far end, with a speed limit and a time for every point.
        /// </summary>
        public Drive BuildDrive(IReadOnlyList<SiteRoad> roads, float startSpeed)
        {
            var lane = Find(roads, Road)
                ?? throw new InvalidDataException($"The arrival's road {Road} is not in the site's \"roads\".");
            var turn = Find(roads, TurnInto)
                ?? throw new InvalidDataException($"The arrival's turn {TurnInto} is not in the site's \"roads\".");
            var line = new Surroundings.Polyline(lane.Smoothed(1f));
            var start = line.Project(Start);
            // The deconstruction follows TurnEnds' order, so cornerEnd is the far (entrance) end
            // and throughEnd the end on the lane.
            var (cornerEnd, throughEnd) = TurnEnds(line, turn);
            var direction = Forward(line, start, turn);
            var cornerAt = line.Project(throughEnd);
            // Needs at least 20 m of lane ahead of the start before the corner, measured in the
            // direction of travel.
            if (direction > 0
                ? cornerAt - start < 20f
                : start - cornerAt < 20f)
                throw new InvalidDataException(
                    $"The arrival's start is {Mathf.Abs(cornerAt - start):0} m from the turn into {TurnInto}; put it at least 20 m before the turn.");
            var road = new List<Vector2>(turn.Points);
            // Orders the turn road so it begins at the lane end; the equality works because
            // throughEnd is one of its own points.
            if (road[0] != throughEnd)
                road.Reverse();
            var corner = line.At(cornerAt).Point;
            var inbound = line.At(cornerAt).Tangent * direction;
            var outbound = (road[1] - corner).normalized;
            var half = Vector2.Angle(inbound, outbound) * Mathf.Deg2Rad;
            // A circle of radius TurnRadius touching both legs meets them TurnRadius × tan(θ/2)
            // from the corner, where θ is the angle between the legs; a 90° turn gives 6 m and a
            // 30° turn about 1.61 m. The 0.45 cap keeps a short first road segment from being
            // overrun.
            var radius = Mathf.Min(TurnRadius * Mathf.Tan(half / 2f), 0.45f * Vector2.Distance(corner, road[1]));

            // The road up to the corner's tangent point, the arc around it, the rest of the road, and on out past the entrance.
            var points = new List<Vector2>();
            // Samples the lane every 3 m from the start up to the first tangent point, in either
            // direction along the lane.
            for (float d = start; direction * ((cornerAt - radius * direction) - d) > 0f; d += direction * 3f)
                points.Add(line.At(d).Point);
            var arcStart = corner - inbound * radius;
            var arcEnd = corner + outbound * radius;
            // Seventeen points of a quadratic Bézier with the corner as its control point, running
            // from tangent point to tangent point.
            for (int i = 0; i <= 16; i++)
            {
                var t = i / 16f;
                points.Add((1f - t) * (1f - t) * arcStart + 2f * (1f - t) * t * corner + t * t * arcEnd);
            }
            // Index 0 is the lane end at the corner, which the arc already replaces.
            for (int i = 1; i < road.Count; i++)
                points.Add(road[i]);
            var outDirection = (road[road.Count - 1] - road[road.Count - 2]).normalized;
            // Runs on PastEndMeters beyond the entrance in the direction of the turn road's last
            // segment.
            points.Add(cornerEnd + outDirection * PastEndMeters);

            // The 1 m resample gives Chaikin evenly spaced input, two rounds soften the corners,
            // and the last resample sets the 0.25 m spacing; Chaikin keeps both end points.
            var smooth = Resample(Chaikin(Resample(points, 1f), 2), Step);
            var drive = new Drive { Points = smooth };

            // Reads TurnAt and GateAt, which are set further down before any call. For example,
            // with TurnAt 100 and GateAt 140: Cruise to 94 m, Turn to 108 m, Entrance to 134 m,
            // then Gate.
            float Limit(float along)
            {
                if (along < drive.TurnAt - TurnRadius) return Cruise;
                if (along < drive.TurnAt + 8f) return Turn;
                if (Mathf.Abs(along - drive.GateAt) < TurnRadius) return Gate;
                return along < drive.GateAt ? Entrance : Gate;
            }

            var along = 0f;
            for (int i = 0; i < smooth.Count; i++)
            {
                if (i > 0)
                    along += Vector2.Distance(smooth[i - 1], smooth[i]);
                drive.Along.Add(along);
            }
            // The smoothed path cuts the corner, so the nearest point stands in for it.
            drive.TurnAt = drive.Along[Nearest(smooth, corner)];
            drive.GateAt = drive.Along[Nearest(smooth, cornerEnd)];

            var limits = new float[smooth.Count];
            for (int i = 0; i < smooth.Count; i++)
                limits[i] = Limit(drive.Along[i]);
            // The first point cannot exceed the incoming speed, which is floored at 0.5 m/s.
            limits[0] = Mathf.Min(limits[0], Mathf.Max(startSpeed, 0.5f));
            limits[limits.Length - 1] = Mathf.Min(limits[limits.Length - 1], Gate);
            // The backward pass lets each point be no faster than braking at 2.5 m/s² can bring
            // down to the next one; for example, 20 m before a 3.58 m/s limit it allows √(12.8 +
            // 100) ≈ 10.6 m/s.
            for (int i = smooth.Count - 2; i >= 0; i--)
                limits[i] = Mathf.Min(limits[i], Mathf.Sqrt(limits[i + 1] * limits[i + 1] + 2f * Braking * (drive.Along[i + 1] - drive.Along[i])));
            // The forward pass then limits how fast the speed can rise from the start at 1.5 m/s²;
            // both passes only lower values.
            for (int i = 1; i < smooth.Count; i++)
                limits[i] = Mathf.Min(limits[i], Mathf.Sqrt(limits[i - 1] * limits[i - 1] + 2f * Acceleration * (drive.Along[i] - drive.Along[i - 1])));

            float seconds = 0f;
            for (int i = 0; i < smooth.Count; i++)
            {
                if (i > 0)
                    seconds += (drive.Along[i] - drive.Along[i - 1])
                        / Mathf.Max(0.3f, 0.5f * (limits[i] + limits[i - 1]));
                drive.Times.Add(seconds);
                drive.Speeds.Add(limits[i]);
            }
            return drive;
        }

        /// <summary>
        /// Linear scan; on a tie the earliest point wins.
        /// </summary>
        private static int Nearest(List<Vector2> points, Vector2 p)
        {
            var best = 0;
            for (int i = 1; i < points.Count; i++)
                if ((points[i] - p).sqrMagnitude < (points[best] - p).sqrMagnitude)
                    best = i;
            return best;
        }

        private static List<Vector2> Resample(List<Vector2> points, float step)
        {
            var result = new List<Vector2> { points[0] };
            for (int i = 0; i + 1 < points.Count; i++)
            {
                // Each segment is cut into floor(length / step) equal pieces, at least one; for
                // example, 2.7 m at step 1 gives two 1.35 m pieces, and a zero-length segment
                // repeats its point.
                int pieces = Mathf.Max(1, Mathf.FloorToInt(Vector2.Distance(points[i], points[i + 1]) / step));
                for (int k = 1; k <= pieces; k++)
                    result.Add(Vector2.Lerp(points[i], points[i + 1], k / (float)pieces));
            }
            return result;
        }

        private static List<Vector2> Chaikin(List<Vector2> points, int rounds)
        {
            for (int r = 0; r < rounds; r++)
            {
                // Each round replaces every segment by its quarter and three-quarter points and
                // keeps the two ends, so n points become 2n.
                var result = new List<Vector2> { points[0] };
                for (int i = 0; i + 1 < points.Count; i++)
                {
                    result.Add(Vector2.Lerp(points[i], points[i + 1], 0.25f));
                    result.Add(Vector2.Lerp(points[i], points[i + 1], 0.75f));
                }
                result.Add(points[points.Count - 1]);
                points = result;
            }
            return points;
        }

        /// <summary>
        /// A built drive: points along the path with their distance, time and speed.
        /// </summary>
        public sealed class Drive
        {
            /// <summary>
            /// TurnAt and GateAt are distances along the drive, at the points nearest the corner
            /// and the entrance.
            /// </summary>
            public float TurnAt, GateAt;
            /// <summary>
            /// Points, Along, Times and Speeds are parallel lists of the same length; the lookups
            /// below need at least two points.
            /// </summary>
            public List<Vector2> Points = new List<Vector2>();
            public List<float> Along = new List<float>();
            public List<float> Times = new List<float>();
            public List<float> Speeds = new List<float>();
            public float Seconds => Times.Count > 0 ? Times[Times.Count - 1] : 0f;
            public float Length => Along.Count > 0 ? Along[Along.Count - 1] : 0f;

            public (Vector2 Point, Vector2 Direction, float Speed, float Along) At(float t)
            {
                // Before the first time this gives segment 0 with u = 0, and past the last the
                // final point, as u is clamped.
                int i = Index(Times, t);
                float u = Mathf.Clamp01((t - Times[i]) / Mathf.Max(1e-5f, Times[i + 1] - Times[i]));
                return (Vector2.Lerp(Points[i], Points[i + 1], u),
                    (Points[i + 1] - Points[i]).normalized,
                    Mathf.Lerp(Speeds[i], Speeds[i + 1], u),
                    Mathf.Lerp(Along[i], Along[i + 1], u));
            }

            /// <summary>Any per-point series, read at a distance along the drive.</summary>
            public float Sample(float[] values, float along)
            {
                // The values must be parallel to Along, one per point.
                int i = Index(Along, along);
                float u = Mathf.Clamp01((along - Along[i]) / Mathf.Max(1e-5f, Along[i + 1] - Along[i]));
                return Mathf.Lerp(values[i], values[i + 1], u);
            }

            /// <summary>The point on the drive at a distance along it.</summary>
            public Vector2 PointAt(float along)
            {
                int i = Index(Along, along);
                float u = Mathf.Clamp01((along - Along[i]) / Mathf.Max(1e-5f, Along[i + 1] - Along[i]));
                return Vector2.Lerp(Points[i], Points[i + 1], u);
            }

            /// <summary>Compass heading of the drive ahead, at a distance along it.</summary>
            public float HeadingAt(float along)
            {
                var here = PointAt(along - 0.5f);
                var ahead = PointAt(along + LookAhead) - here;
                // Measured from 0.5 m behind to LookAhead ahead; 0° points toward −y (the −z axis)
                // and 90° toward +x.
                return Mathf.Repeat(Mathf.Atan2(ahead.x, -ahead.y) * Mathf.Rad2Deg, 360f);
            }

            private static int Index(List<float> values, float value)
            {
                // Binary search for the last index in 0 to Count − 2 whose value is at or below
                // the given one; rounding mid up keeps the loop from stalling, and the values must
                // be ascending.
                int lo = 0, hi = values.Count - 2;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    if (values[mid] <= value) lo = mid; else hi = mid - 1;
                }
                return Mathf.Clamp(lo, 0, values.Count - 2);
            }
        }
    }
}
