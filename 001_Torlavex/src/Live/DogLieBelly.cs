/*
 * Builds downward blend shapes for a skinned dog body and sets their weights each frame so the
 * belly settles onto the ground. TryCreate measures the pose current at the call in model space.
 * It bins the lowest spine-weighted vertices into a smoothed belly line and lays four evenly
 * spaced bands from the first to the last trunk joint. It keeps up to three lowest sample vertices
 * per band and bakes one shape per band into a copy of every qualifying mesh. Update re-skins
 * those samples in world space, measures their height over the ground and solves the four weights
 * jointly. Destroy frees the mesh copies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live
{
    internal sealed class DogLieBelly
    {
        /// <summary>
        /// Number of fore-and-aft bands; each gets one blend shape per mesh, named LieBelly0 to
        /// LieBelly3 and added in that order.
        /// </summary>
        public const int Bands = 4;
        private const int Aimed = 3;
        /// <summary>
        /// Renderers, their LieBelly0 index and their mesh copies, kept in matching order.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> renderers = new List<SkinnedMeshRenderer>();
        private readonly List<int> firstShape = new List<int>();
        private readonly List<Mesh> copies = new List<Mesh>();
        /// <summary>
        /// Per band and sample: bind-pose position, bone weights, and the offset each band's shape
        /// gives that sample in the body mesh's space.
        /// </summary>
        private readonly Vector3[][] repPos = new Vector3[Bands][];
        private readonly BoneWeight[][] repWeight = new BoneWeight[Bands][];
        private readonly Vector3[][][] repShape = new Vector3[Bands][][];
        /// <summary>
        /// Per-frame scratch: sample height above ground less clearance, and how far each band's
        /// full shape lowers each sample in world space.
        /// </summary>
        private readonly float[][] gaps = new float[Bands][];
        private readonly float[][][] drops = new float[Bands][][];
        /// <summary>
        /// Solved band weights (0 to 1), the sample each band aims at (-1 for none), and the
        /// weights last written to the renderers.
        /// </summary>
        private readonly float[] solved = new float[Bands];
        private readonly int[] aimed = new int[Bands];
        private readonly float[] applied = new float[Bands];
        /// <summary>
        /// Bones and bindposes of the body mesh, used by SkinWorld to re-skin the samples.
        /// </summary>
        private readonly Transform[] bones;
        private readonly Matrix4x4[] bind;

        private DogLieBelly(Transform[] bones, Matrix4x4[] bind) { this.bones = bones; this.bind = bind; }

        public static DogLieBelly TryCreate(GameObject root, Transform model, Transform[] trunk, Transform top)
        {
            // At least two trunk joints are needed because the rear ramp reads the second joint.
            if (root == null || trunk == null || trunk.Length < 2 || top == null) return null;
            var renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer skin = null;
            foreach (var smr in renderers)
                if (smr.name == "DogBody" || smr.name == "BridgeBody") { skin = smr; break; }
            if (skin == null || skin.sharedMesh == null || !skin.sharedMesh.isReadable) return null;

            Vector3 ToModel(Vector3 world) { return model.InverseTransformPoint(world); }
            var joints = new Vector2[trunk.Length];
            // Joints become (fore-aft z, height y) pairs in model space.
            for (int i = 0; i < trunk.Length; i++) { var p = ToModel(trunk[i].position); joints[i] = new Vector2(p.z, p.y); }
            var f05 = ToModel(top.position).z;
            var f01 = joints[0].x;
            var f02 = joints[1].x;
            var f04 = joints[joints.Length - 1].x;
            // The last joint must lie at least 0.001 ahead of the first, or spacing would be zero
            // or negative and BandWeight would divide by it.
            if (f04 - f01 < 0.001f) return null;
            // Band centres fall on f01, f01 + spacing, and so on up to f04; for f01 = -0.3 and f04
            // = 0.3 the spacing is 0.2 and the centres are -0.3, -0.1, 0.1, 0.3.
            var spacing = (f04 - f01) / (Bands - 1);
            // The rear fade-in runs from 40% of the first joint gap behind f01 to 20% ahead of it.
            // The front fade-out starts at the last joint and spans 60% of its distance to top, at
            // least 0.006.
            float rearFrom = f01 - 0.4f * (f02 - f01), rearTo = f01 + 0.2f * (f02 - f01);
            float frontFrom = f04, frontTo = f04 + 0.6f * Mathf.Max(0.01f, f05 - f04);
            var quad = skin.sharedMesh; var verts = quad.vertices; var bw = quad.boneWeights;
            var smrBones = skin.bones; var bind = quad.bindposes;
            if (bw.Length != verts.Length || smrBones.Length != bind.Length) return null;
            var m = new Matrix4x4[smrBones.Length];
            for (int i = 0; i < m.Length; i++)
                m[i] = smrBones[i] != null ? model.worldToLocalMatrix * smrBones[i].localToWorldMatrix * bind[i] : Matrix4x4.zero;
            var spine = SpineWeights(smrBones, bw, trunk, verts, quad.triangles);
            var at = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++) at[i] = Skin(m, bw[i], verts[i], point: true);
            const int Windows = 24; const float Infinity = float.PositiveInfinity;
            var raw = new float[Windows];
            for (int i = 0; i < Windows; i++) raw[i] = Infinity;
            // Each window keeps the lowest height among vertices driven mostly by trunk bones
            // (spine weight above 0.4) inside the rear-to-front range.
            for (int i = 0; i < verts.Length; i++)
                if (spine[i] > 0.4f && at[i].z >= rearFrom && at[i].z <= frontTo)
                {
                    var w = WindowOf(at[i].z);
                    raw[w] = Mathf.Min(raw[w], at[i].y);
                }
            // Empty windows take the lower neighbour. The in-place left-to-right sweep carries
            // values far in one pass, and 24 passes are enough to cover every window if any had
            // data.
            for (int pass = 0; pass < Windows; pass++)
                for (int i = 0; i < Windows; i++)
                    if (float.IsInfinity(raw[i])) { var a = i > 0 ? raw[i - 1] : Infinity; var b = i + 1 < Windows ? raw[i + 1] : Infinity; raw[i] = Mathf.Min(a, b); }
            // An infinite first window after filling means no vertex qualified at all.
            if (float.IsInfinity(raw[0])) return null;
            float[] smooth = (float[])raw.Clone();
            var smoothed = new float[Windows];
            // Three passes of a 1-2-1 kernel with clamped ends. The swap leaves the latest result
            // in smooth, which BellyHeight reads, and raw is left untouched.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < Windows; i++)
                    smoothed[i] = (smooth[Mathf.Max(0, i - 1)] + 2f * smooth[i] + smooth[Mathf.Min(Windows - 1, i + 1)]) / 4f;
                var t = smooth; smooth = smoothed; smoothed = t;
            }
            float unit = 0f;
            // unit is the mean spine-to-belly height at the band centres, each term at least 0.01;
            // a full-weight band lowers the lowest belly point by this much.
            for (int b = 0; b < Bands; b++) { var at2 = f01 + b * spacing; unit += Mathf.Max(0.01f, SpineHeight(at2) - BellyHeight(at2)); }
            unit /= Bands;
            var self = new DogLieBelly(smrBones, bind);
            for (int b = 0; b < Bands; b++)
            {
                var along = f01 + b * spacing;
                var validCount = new List<int>();
                // Candidates lie within 35% of a spacing of the band centre, are mostly
                // trunk-driven and sit where the envelope is at least one half.
                for (int i = 0; i < verts.Length; i++)
                    if (spine[i] >= 0.5f && Mathf.Abs(at[i].z - along) <= 0.35f * spacing && Envelope(at[i].z) >= 0.5f)
                        validCount.Add(i);
                // The candidates are sorted lowest first and up to three are kept. A band with
                // none gets empty arrays, and Update then never aims it.
                validCount.Sort((a, c) => at[a].y.CompareTo(at[c].y));
                int valid = Mathf.Min(3, validCount.Count);
                self.repPos[b] = new Vector3[valid];
                self.repWeight[b] = new BoneWeight[valid];
                self.repShape[b] = new Vector3[valid][];
                self.gaps[b] = new float[valid];
                self.drops[b] = new float[valid][];
                for (int j = 0; j < valid; j++)
                {
                    int i = validCount[j];
                    self.drops[b][j] = new float[Bands];
                    // Bind-pose data is stored rather than the posed point, so Update can re-skin
                    // with the live bones.
                    self.repPos[b][j] = verts[i];
                    self.repWeight[b][j] = bw[i];
                    self.repShape[b][j] = new Vector3[Bands];
                    for (int a = 0; a < Bands; a++)
                        self.repShape[b][j][a] = skin.transform.InverseTransformVector(model.TransformVector(BandShape(a, at[i], spine[i])));
                }
            }
            foreach (var renderer in renderers)
            {
                var name = renderer.name;
                if (renderer.sharedMesh == null || !renderer.sharedMesh.isReadable) continue;
                // Meshes whose names end in Fur or Lids, or contain Eye, get no shapes.
                if (name.EndsWith("Fur", StringComparison.Ordinal) || name.EndsWith("Lids", StringComparison.Ordinal) || name.Contains("Eye")) continue;
                var mesh = renderer.sharedMesh;
                var bones = renderer.bones;
                var meshWeights = mesh.boneWeights;
                var meshVerts = mesh.vertices;
                var meshBind = mesh.bindposes;
                if (meshWeights.Length != meshVerts.Length || bones.Length != meshBind.Length) continue;
                var meshSpine = SpineWeights(bones, meshWeights, trunk, meshVerts, mesh.triangles);
                bool any = false;
                // A mesh takes shapes only if some vertex has spine weight above 0.4.
                for (int i = 0; i < meshVerts.Length && !any; i++) any = meshSpine[i] > 0.4f;
                if (!any) continue;
                var meshMatrices = new Matrix4x4[bones.Length];
                for (int i = 0; i < meshMatrices.Length; i++)
                    meshMatrices[i] = bones[i] != null ? model.worldToLocalMatrix * bones[i].localToWorldMatrix * meshBind[i] : Matrix4x4.zero;
                // Shapes go on a copy; the renderer is pointed at it, and the copy is tracked for
                // Destroy.
                var copy = GameObject.Instantiate(mesh);
                copy.name = mesh.name + " (lie belly)";
                // Maps model-space offsets into this renderer's local space; MultiplyVector
                // ignores the translation.
                var toLocal = renderer.transform.worldToLocalMatrix * model.localToWorldMatrix;
                var deltas = new Vector3[meshVerts.Length];
                for (int band = 0; band < Bands; band++)
                {
                    for (int i = 0; i < meshVerts.Length; i++)
                    {
                        // Vertices with negligible spine weight get a zero offset for every band.
                        var p = meshSpine[i] > 0.001f ? BandShape(band, Skin(meshMatrices, meshWeights[i], meshVerts[i], point: true), meshSpine[i]) : Vector3.zero;
                        deltas[i] = p == Vector3.zero ? Vector3.zero : toLocal.MultiplyVector(p);
                    }
                    // One frame at weight 100, so a blend weight of 100 applies the full offset.
                    copy.AddBlendShapeFrame("LieBelly" + band, 100f, deltas, null, null);
                }
                renderer.sharedMesh = copy;
                self.renderers.Add(renderer);
                // Bands were added consecutively, so this index plus a band number finds that
                // band's shape.
                self.firstShape.Add(copy.GetBlendShapeIndex("LieBelly0"));
                self.copies.Add(copy);
            }
            return self.renderers.Count > 0 ? self : null;

            float Envelope(float f)
            {
                // Smoothstep ramps in across the rear range and out across the front range;
                // halfway along either ramp the value is 0.5.
                return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(rearFrom, rearTo, f)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(frontFrom, frontTo, f)));
            }

            float BandWeight(int k, float f)
            {
                // Tent weights one spacing wide around each band centre; for spacing 0.2, a point
                // 0.05 from a centre gets 0.75 there and 0.25 from the neighbour. The end bands
                // stay at 1 beyond the end joints.
                if (k == 0 && f <= f01) return 1f;
                if (k == Bands - 1 && f >= f04) return 1f;
                return Mathf.Max(0f, 1f - Mathf.Abs(f - (f01 + k * spacing)) / spacing);
            }

            // Spine height at a fore-and-aft position, linear between the joints.
            float SpineHeight(float f)
            {
                // Beyond either end the end joint's height holds.
                if (f <= joints[0].x) return joints[0].y;
                for (int i = 1; i < joints.Length; i++)
                    if (f <= joints[i].x) return Mathf.Lerp(joints[i - 1].y, joints[i].y, Mathf.InverseLerp(joints[i - 1].x, joints[i].x, f));
                return joints[joints.Length - 1].y;
            }
            // Maps a position to one of the 24 equal bins across rear-to-front; the midpoint gives
            // bin 12, and points outside clamp to the end bins.
            int WindowOf(float f) { return Mathf.Clamp((int)((f - rearFrom) / (frontTo - rearFrom) * Windows), 0, Windows - 1); }
            float BellyHeight(float f)
            {
                // Subtracting 0.5 treats each window value as sitting at the window's centre
                // before interpolating; the clamp and the Min keep i + 1 in range.
                var pos = Mathf.Clamp((f - rearFrom) / (frontTo - rearFrom) * Windows - 0.5f, 0f, Windows - 1f);
                int i = Mathf.Min((int)pos, Windows - 2);
                return Mathf.Lerp(smooth[i], smooth[i + 1], pos - i);
            }
            Vector3 BandShape(int band, Vector3 p, float weight)
            {
                var f = p.z;
                var w = Envelope(f) * BandWeight(band, f) * weight;
                if (w <= 0.0001f) return Vector3.zero;
                var yTop = SpineHeight(f);
                var e = Mathf.Max(0.0001f, yTop - BellyHeight(f));
                // Drop grows from nothing at spine height to full at the belly line. With spine
                // 0.5, belly 0.3 and a point at 0.35, e is 0.2 and the drop is unit × w × 0.75.
                var drop = unit * w * Mathf.Clamp01((yTop - p.y) / e);
                return Vector3.down * drop;
            }
        }

        private static float[] SpineWeights(Transform[] smrBones, BoneWeight[] bw, Transform[] trunk, Vector3[] verts, int[] triangles)
        {
            bool[] spineBone = new bool[smrBones.Length];
            // Trunk bones are matched by reference.
            for (int i = 0; i < smrBones.Length; i++) spineBone[i] = System.Array.IndexOf(trunk, smrBones[i]) >= 0;
            var spine = new float[bw.Length];
            for (int i = 0; i < bw.Length; i++)
            {
                var w = bw[i]; float s = 0f;
                // A vertex's spine weight is the sum of its weights on trunk bones; out-of-range
                // indices count as zero.
                if (w.boneIndex0 < spineBone.Length && spineBone[w.boneIndex0]) s += w.weight0;
                if (w.boneIndex1 < spineBone.Length && spineBone[w.boneIndex1]) s += w.weight1;
                if (w.boneIndex2 < spineBone.Length && spineBone[w.boneIndex2]) s += w.weight2;
                if (w.boneIndex3 < spineBone.Length && spineBone[w.boneIndex3]) s += w.weight3;
                spine[i] = s;
            }
            var vertIndex = new int[verts.Length];
            var unique = new Dictionary<Vector3Int, int>();
            for (int i = 0; i < verts.Length; i++)
            {
                // Positions are quantised to 1/10000 so split seam vertices share one key and one
                // value.
                var key = Vector3Int.RoundToInt(verts[i] * 10000f);
                int idx;
                if (!unique.TryGetValue(key, out idx)) { idx = unique.Count; unique[key] = idx; }
                vertIndex[i] = idx;
            }
            var vCount = unique.Count;
            var avg = new float[vCount]; var counts = new int[vCount];
            for (int i = 0; i < verts.Length; i++) { avg[vertIndex[i]] += spine[i]; counts[vertIndex[i]]++; }
            for (int v = 0; v < vCount; v++) avg[v] /= Mathf.Max(1, counts[v]);
            var totalSmooth = new float[vCount];
            var totalCounts = new int[vCount];
            for (int pass = 0; pass < 3; pass++)
            {
                System.Array.Clear(totalSmooth, 0, vCount); System.Array.Clear(totalCounts, 0, vCount);
                // Each triangle edge feeds both ends, so an edge shared by two triangles counts
                // twice. Each pass keeps half the vertex's own value and half its neighbour
                // average, which blurs the spine weight across the surface.
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                    for (int k = 0; k < 3; k++)
                    {
                        int a = vertIndex[triangles[i + k]], b = vertIndex[triangles[i + (k + 1) % 3]];
                        totalSmooth[a] += avg[b]; totalCounts[a]++;
                        totalSmooth[b] += avg[a]; totalCounts[b]++;
                    }
                for (int v = 0; v < vCount; v++)
                    if (totalCounts[v] > 0) avg[v] = 0.5f * avg[v] + 0.5f * totalSmooth[v] / totalCounts[v];
            }
            for (int i = 0; i < verts.Length; i++) spine[i] = avg[vertIndex[i]];
            return spine;
        }

        private static Vector3 Skin(Matrix4x4[] m, BoneWeight w, Vector3 v, bool point)
        {
            // Linear blend skinning over four influences; a point takes the full matrix, while a
            // vector ignores translation so shape offsets are only rotated and scaled.
            Vector3 One(int i, float k) { return i < m.Length && k > 0f ? (point ? m[i].MultiplyPoint3x4(v) : m[i].MultiplyVector(v)) * k : Vector3.zero; }
            return One(w.boneIndex0, w.weight0) + One(w.boneIndex1, w.weight1) + One(w.boneIndex2, w.weight2) + One(w.boneIndex3, w.weight3);
        }

        /// <summary>
        /// World-space skinning matrix for one body bone; a missing bone gives zero.
        /// </summary>
        private Matrix4x4 SkinMatrix(int i) { return bones[i] != null ? bones[i].localToWorldMatrix * bind[i] : Matrix4x4.zero; }

        // Solves the four bands' depths at once: dropping one reaches points the others
        // were aimed at, so the demands are worked through jointly rather than in turn.
        public void Update(float lie, Func<float, float, float> groundY, float clearance)
        {
            // Below a lie of 0.001 nothing is solved; the blend weights are cleared further down.
            if (lie > 0.001f)
            {
                for (int a = 0; a < Bands; a++)
                {
                    for (int j = 0; j < repPos[a].Length; j++)
                    {
                        var w = repWeight[a][j];
                        var world = SkinWorld(w, repPos[a][j], point: true);
                        // Gap is world height above the ground, which is sampled at world x and
                        // negated z, less the clearance; the rear band takes 5% more clearance.
                        gaps[a][j] = world.y - groundY(world.x, -world.z) - clearance * (a == 0 ? 1.05f : 1f);
                        for (int c = 0; c < Bands; c++)
                            drops[a][j][c] = -SkinWorld(w, repShape[a][j][c], point: false).y;
                    }
                }
                for (int a = 0; a < Bands; a++)
                {
                    solved[a] = 0f; aimed[a] = -1;
                    for (int j = 0; j < repPos[a].Length; j++)
                        if (drops[a][j][a] > 1e-5f && (aimed[a] < 0 || gaps[a][j] < gaps[a][aimed[a]])) aimed[a] = j;
                }
                const int Sweeps = 6;
                // Six Gauss-Seidel sweeps: each band takes what its sample still needs after the
                // other bands' current drops. With gap 0.03, others giving 0.01 and its own drop
                // 0.06, the weight is 0.333.
                for (int pass = 0; pass < Sweeps; pass++)
                    for (int a = 0; a < Bands; a++)
                    {
                        int j = aimed[a]; if (j < 0) continue;
                        // A sample already at or below the ground needs no drop.
                        float leftover = Mathf.Max(0f, gaps[a][j]);
                        for (int c = 0; c < Bands; c++) if (c != a) leftover -= drops[a][j][c] * solved[c];
                        solved[a] = Mathf.Clamp01(leftover / drops[a][j][a]);
                    }
            }
            for (int a = 0; a < Bands; a++)
            {
                float w = lie > 0.001f ? solved[a] * Mathf.Clamp01(lie) : 0f;
                // Changes under 0.002 are skipped to spare renderer updates, except a change to
                // exactly zero, so the shapes always clear fully.
                if (Mathf.Abs(w - applied[a]) < 0.002f && !(w == 0f && applied[a] != 0f)) continue;
                applied[a] = w;
                for (int r = 0; r < renderers.Count; r++)
                    if (renderers[r] != null && firstShape[r] >= 0) renderers[r].SetBlendShapeWeight(firstShape[r] + a, w * 100f);
            }
        }
        /// <summary>
        /// Last weights written to the renderers, in the range 0 to 1, one per band.
        /// </summary>
        public IReadOnlyList<float> Weights { get { return applied; } }

        private Vector3 SkinWorld(BoneWeight w, Vector3 v, bool point)
        {
            Vector3 sum = Vector3.zero;
            // Same as Skin but in world space through the body bones; zero weights and
            // out-of-range indices are skipped.
            void Add(int i, float k) { if (k <= 0f || i >= bones.Length) return; var src = SkinMatrix(i); sum += (point ? src.MultiplyPoint3x4(v) : src.MultiplyVector(v)) * k; }
            Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
            return sum;
        }

        public void Destroy()
        {
            // In play mode the copies are freed with Destroy, otherwise with DestroyImmediate; the
            // list is then emptied.
            foreach (var copy in copies) if (copy != null) { if (Application.isPlaying) UnityEngine.Object.Destroy(copy); else UnityEngine.Object.DestroyImmediate(copy); }
            copies.Clear();
        }
    }
}
