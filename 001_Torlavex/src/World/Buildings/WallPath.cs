/*
 * Dry-stone walls along a drawn path, bent rather than mitred. A Spec is the path in the Unity
 * ground plane (x, z) with a corner mark per point; Build checks it and makes its Profile. The
 * profile splits the path into runs at the marked corners (and at a closed path's seam),
 * resamples it densely by arc length s, and records at each sample the cross direction, the near
 * ground under the face, the middle and the back, and the crest, smoothed along the path by
 * LocalLine. Pieces lays whole modules along each run (DryStoneWall's joints and names, Offset in
 * path s); WallBend turns profile and pieces into the bent drawing. Profiles adds a square pier
 * at every marked corner, and Joins lists the walls whose ends meet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.World.Buildings
{
    public static class WallPath
    {
        /// <summary>How far a wall's foot reaches below the lowest ground under it.</summary>
        public const float BaseSink = 0.1f;
        /// <summary>Spacing of a profile's samples along the path.</summary>
        const float SampleStep = 0.1f;
        /// <summary>Ends closer than this join.</summary>
        const float JoinReach = 0.3f;

        public sealed class Spec
        {
            public string Id;
            /// <summary>The module set in the model library.</summary>
            public string Model = "dry-stone";
            public string Rocks = "dark-basalt";
            public float Height;
            /// <summary>Points in the Unity ground plane, x and z.</summary>
            public List<Vector2> Points;
            public List<bool> CornerMarks;
            public bool IsPier;
            /// <summary>The width at the foot, the module's depth scaled to the height.</summary>
            public float Base => DryStoneWall.ModuleThickness * Height / DryStoneWall.ModuleHeight;
        }

        public readonly struct Piece
        {
            public readonly string Module;
            public readonly int Run;
            public readonly float Offset, Scale;

            public Piece(string module, int run, float offset, float scale)
            {
                Module = module; Run = run; Offset = offset; Scale = scale;
            }
        }

        public sealed class Profile
        {
            public Spec Spec;
            public int Seed;
            public bool Closed;
            public float Length;
            /// <summary>Per sample: path s, point, cross direction (toward the back).</summary>
            public float[] S;
            public Vector2[] Dense, Cross;
            public float[] GroundFace, GroundMiddle, GroundBack, Top;
            public float[] FarFace, FarMiddle, FarBack, FarTopShift;
            /// <summary>Per run: its path s span and its first and last sample.</summary>
            public float[] RunStart, RunEnd;
            public int[] RunFirst, RunLast;

            /// <summary>The path s of each dense point.</summary>
            public float[] DenseS => S;

            public Vector2 PointAt(float s) => Along(Dense, s);

            public float TopAt(float s) => At(Top, s);

            /// <summary>The run's own line at s, carried straight on past its ends.</summary>
            public Vector2 PointOn(int run, float s)
            {
                int a = RunFirst[run], b = RunLast[run];
                if (s <= S[a]) return Dense[a] + Tangent(a, a + 1) * (s - S[a]);
                if (s >= S[b]) return Dense[b] + Tangent(b - 1, b) * (s - S[b]);
                return PointAt(s);
            }

            public Vector2 CrossOn(int run, float s) =>
                Along(Cross, Mathf.Clamp(s, S[RunFirst[run]], S[RunLast[run]])).normalized;

            /// <summary>The face and back lines' offsets along the cross direction.</summary>
            public void Faces(float s, out float face, out float back)
            {
                face = -Spec.Base / 2f;
                back = Spec.Base / 2f;
            }

            /// <summary>A per-sample value at s, linearly between samples.</summary>
            public float At(float[] values, float s)
            {
                int i = Index(s);
                float t = S[i + 1] > S[i] ? Mathf.Clamp01((s - S[i]) / (S[i + 1] - S[i])) : 0f;
                return Mathf.Lerp(values[i], values[i + 1], t);
            }

            Vector2 Along(Vector2[] values, float s)
            {
                int i = Index(s);
                float t = S[i + 1] > S[i] ? Mathf.Clamp01((s - S[i]) / (S[i + 1] - S[i])) : 0f;
                return Vector2.Lerp(values[i], values[i + 1], t);
            }

            Vector2 Tangent(int a, int b) => (Dense[b] - Dense[a]).normalized;

            int Index(float s)
            {
                if (Closed && Length > 0f) s = Mathf.Repeat(s, Length);
                int i = Array.BinarySearch(S, s);
                if (i < 0) i = ~i - 1;
                return Mathf.Clamp(i, 0, S.Length - 2);
            }
        }

        /// <summary>The spec's profile on the ground; throws ArgumentException for a path that
        /// cannot stand.</summary>
        public static Profile Build(Spec spec, Func<float, float, float> groundAtUnity)
        {
            var points = spec.Points;
            if (points == null || points.Count < 2) throw new ArgumentException("a path wall needs two points or more");
            if (!(spec.Height > 0f)) throw new ArgumentException($"height {spec.Height} is not above 0");
            if (spec.CornerMarks != null && spec.CornerMarks.Count != points.Count)
                throw new ArgumentException($"{spec.CornerMarks.Count} corner marks for {points.Count} points");
            var profile = new Profile
            {
                Spec = spec,
                Seed = (int)BuildingDesigns.Hash(spec.Id ?? "") & int.MaxValue,
                Closed = points.Count >= 4 && (points[0] - points[points.Count - 1]).sqrMagnitude < 1e-4f,
            };
            var s = new List<float>();
            var dense = new List<Vector2>();
            var cross = new List<Vector2>();
            var runStart = new List<float>();
            var runEnd = new List<float>();
            var runFirst = new List<int>();
            var runLast = new List<int>();
            float along = 0f;
            for (int i = 0; i + 1 < points.Count; i++)
            {
                var span = points[i + 1] - points[i];
                float length = span.magnitude;
                if (length < 1e-4f) continue;
                var direction = span / length;
                // A marked corner, and the path's first point, start a new run.
                if (runFirst.Count == 0 || spec.CornerMarks != null && spec.CornerMarks[i])
                {
                    if (runFirst.Count > 0) { runEnd.Add(along); runLast.Add(s.Count - 1); }
                    runStart.Add(along);
                    runFirst.Add(s.Count);
                    s.Add(along); dense.Add(points[i]); cross.Add(new Vector2(direction.y, -direction.x));
                }
                else if (cross.Count > 0)
                {
                    // A smooth bend: the sample on the bend takes the mean of both crosses.
                    cross[cross.Count - 1] = (cross[cross.Count - 1] + new Vector2(direction.y, -direction.x)).normalized;
                }
                int steps = Mathf.Max(1, Mathf.CeilToInt(length / SampleStep));
                for (int k = 1; k <= steps; k++)
                {
                    s.Add(along + length * k / steps);
                    dense.Add(points[i] + span * ((float)k / steps));
                    cross.Add(new Vector2(direction.y, -direction.x));
                }
                along += length;
            }
            if (runFirst.Count == 0 || along < 0.1f) throw new ArgumentException($"the path is {along:0.00} m long");
            runEnd.Add(along);
            runLast.Add(s.Count - 1);
            profile.Length = along;
            profile.S = s.ToArray();
            profile.Dense = dense.ToArray();
            profile.Cross = cross.ToArray();
            profile.RunStart = runStart.ToArray();
            profile.RunEnd = runEnd.ToArray();
            profile.RunFirst = runFirst.ToArray();
            profile.RunLast = runLast.ToArray();
            int count = s.Count;
            profile.GroundFace = new float[count];
            profile.GroundMiddle = new float[count];
            profile.GroundBack = new float[count];
            var crest = new float[count];
            float half = spec.Base / 2f + 0.05f;
            for (int k = 0; k < count; k++)
            {
                var a = dense[k] - cross[k] * half;
                var b = dense[k] + cross[k] * half;
                profile.GroundFace[k] = groundAtUnity(a.x, a.y);
                profile.GroundMiddle[k] = groundAtUnity(dense[k].x, dense[k].y);
                profile.GroundBack[k] = groundAtUnity(b.x, b.y);
                crest[k] = profile.GroundMiddle[k] + spec.Height;
            }
            // The crest follows the ground, smoothed over a metre.
            profile.Top = LocalLine(profile.S, crest, 1f, profile.Closed ? along : 0f);
            return profile;
        }

        /// <summary>
        /// Values smoothed along a path: each the mean of those within <paramref name="reach"/> of
        /// its s, measured round the loop when <paramref name="period"/> is above 0.
        /// </summary>
        public static float[] LocalLine(float[] s, float[] values, float reach, float period)
        {
            var result = new float[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                float sum = 0f;
                int n = 0;
                for (int j = 0; j < values.Length; j++)
                {
                    float gap = Mathf.Abs(s[j] - s[i]);
                    if (period > 0f) gap = Mathf.Min(gap, period - gap);
                    if (gap > reach) continue;
                    sum += values[j];
                    n++;
                }
                result[i] = sum / n;
            }
            return result;
        }

        /// <summary>The walls' profiles in spec order (a spec that cannot stand throws), then a
        /// pier at every marked corner, named "wall id pier n".</summary>
        public static List<Profile> Profiles(IReadOnlyList<Spec> specs, Func<float, float, float> groundAtUnity)
        {
            var profiles = new List<Profile>();
            var piers = new List<Profile>();
            foreach (var spec in specs)
            {
                var profile = Build(spec, groundAtUnity);
                profiles.Add(profile);
                if (spec.CornerMarks == null) continue;
                int n = 0;
                for (int i = 0; i < spec.Points.Count; i++)
                {
                    if (!spec.CornerMarks[i]) continue;
                    // A square block as deep as the wall's foot, a little taller than the wall.
                    var corner = spec.Points[i];
                    var half = new Vector2(Mathf.Max(spec.Base / 2f, 0.1f), 0f);
                    piers.Add(Build(new Spec
                    {
                        Id = spec.Id + " pier " + n++, Model = spec.Model, Rocks = spec.Rocks, Height = spec.Height + 0.15f,
                        Points = new List<Vector2> { corner - half, corner + half }, IsPier = true,
                    }, groundAtUnity));
                }
            }
            profiles.AddRange(piers);
            return profiles;
        }

        /// <summary>Every pair of walls whose ends meet: each wall's index and end (0 the start, 1
        /// the end), the lower index first.</summary>
        public static List<(int wall, int end, int with, int withEnd)> Joins(IReadOnlyList<Profile> profiles)
        {
            var joins = new List<(int, int, int, int)>();
            for (int a = 0; a < profiles.Count; a++)
                for (int b = a + 1; b < profiles.Count; b++)
                {
                    if (profiles[a].Closed || profiles[b].Closed) continue;
                    for (int e = 0; e < 2; e++)
                        for (int f = 0; f < 2; f++)
                            if ((End(profiles[a], e) - End(profiles[b], f)).sqrMagnitude <= JoinReach * JoinReach)
                                joins.Add((a, e, b, f));
                }
            return joins;
        }

        static Vector2 End(Profile profile, int end) => end == 0 ? profile.Dense[0] : profile.Dense[profile.Dense.Length - 1];

        /// <summary>Whole modules along each run, joints drawn from the seed, with a start and an
        /// end piece on an open path; offsets are in path s.</summary>
        public static List<Piece> Pieces(Profile profile, int seed)
        {
            float scale = profile.Spec.Height / DryStoneWall.ModuleHeight;
            int runs = profile.RunStart.Length;
            var counts = new int[runs];
            int total = 0;
            for (int r = 0; r < runs; r++)
            {
                counts[r] = Mathf.Max(1, Mathf.RoundToInt((profile.RunEnd[r] - profile.RunStart[r]) / (DryStoneWall.ModuleLength * scale)));
                total += counts[r];
            }
            var joints = DryStoneWall.JointOrder(total, profile.Closed, seed);
            var pieces = new List<Piece>();
            if (!profile.Closed)
                pieces.Add(new Piece($"S{DryStoneWall.Joints[joints[0]]}", 0, profile.RunStart[0], scale));
            int next = 0;
            for (int r = 0; r < runs; r++)
            {
                float step = (profile.RunEnd[r] - profile.RunStart[r]) / counts[r];
                for (int m = 0; m < counts[r]; m++, next++)
                    pieces.Add(new Piece($"{DryStoneWall.Joints[joints[next]]}{DryStoneWall.Joints[joints[next + 1]]}", r,
                        profile.RunStart[r] + m * step, step / DryStoneWall.ModuleLength));
            }
            if (!profile.Closed)
                pieces.Add(new Piece($"E{DryStoneWall.Joints[joints[total]]}", runs - 1, profile.RunEnd[runs - 1], scale));
            return pieces;
        }

        /// <summary>
        /// Test walls from a -wallProto file: a JSON array of {id, rocks, model, heightMeters,
        /// points: [[x, z, corner?], ...]} in site coordinates, a third item of 1 marking a corner.
        /// </summary>
        public static List<Spec> ReadPrototype(string path)
        {
            var specs = new List<Spec>();
            foreach (var token in JArray.Parse(File.ReadAllText(path)))
            {
                var spec = new Spec
                {
                    Id = (string)token["id"] ?? "prototype " + specs.Count,
                    Rocks = (string)token["rocks"] ?? "dark-basalt",
                    Height = (float?)token["heightMeters"] ?? 0.8f,
                    Points = new List<Vector2>(),
                    CornerMarks = new List<bool>(),
                };
                if (token["model"] != null) spec.Model = (string)token["model"];
                foreach (JArray point in token["points"] ?? new JArray())
                {
                    var unity = SiteFrame.ToUnity((float)point[0], 0f, (float)point[1]);
                    spec.Points.Add(new Vector2(unity.x, unity.z));
                    spec.CornerMarks.Add(point.Count > 2 && (int)point[2] == 1);
                }
                specs.Add(spec);
            }
            return specs;
        }

        static readonly WallBend.Buffers prototypes = new WallBend.Buffers();

        /// <summary>Draws the specs under <paramref name="parent"/>, a wall per frame.</summary>
        public static IEnumerator BuildOverFrames(List<Spec> specs, ModelLibrary library, Func<float, float, float> groundY, Transform parent)
        {
            float GroundAtUnity(float x, float z)
            {
                var (siteX, siteZ) = SiteFrame.FromUnity(new Vector3(x, 0f, z));
                return groundY(siteX, siteZ);
            }
            foreach (var profile in Profiles(specs, GroundAtUnity))
            {
                if (library?.Wall(profile.Spec.Model) is not { } model)
                {
                    Debug.LogError($"Path walls: no module set {profile.Spec.Model} for {profile.Spec.Id}.");
                    continue;
                }
                var meshes = new Dictionary<string, Mesh>();
                foreach (var mesh in model.meshes)
                    if (mesh != null) meshes[mesh.name] = mesh;
                var pieces = Pieces(profile, profile.Seed);
                var table = WallBend.Make(profile, pieces,
                    name => meshes.TryGetValue(name + "_LOD0", out var mesh) ? mesh.bounds : (Bounds?)null);
                var renderers = new List<(MeshRenderer, int)>();
                var (built, _) = WallBend.Draw(profile.Spec.Id, pieces, table, meshes,
                    DryStoneWall.LookMaterial(model.material, profile.Spec.Rocks, bend: true), 0, renderers);
                built.transform.SetParent(parent, worldPositionStays: true);
                prototypes.Set(profile.Spec.Id, table, renderers);
                yield return null;
            }
        }
    }
}
