/*
 * Picks each chicken's look from its index and the flock seed. It also builds, caches, poses and
 * frees the double-sided skinned wing meshes drawn over the chicken's body. A ChickenWings
 * instance makes two shoulder bones under the body and a hidden renderer, and gets its mesh from
 * MeshFor. MeshFor reuses a cached mesh per body mesh, takes a finished background build, or
 * builds on the spot. A build is split three ways: Gather reads Unity mesh data on the calling
 * thread, Compute does arithmetic that may run on a worker, and ToMesh makes the Mesh. The static
 * Meshes and Pending caches are shared by every bird; Pose is called per frame, and Destroy frees
 * one instance's objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Torlavex.Live {
    /// <summary>How one chicken looks.</summary>
    public readonly struct ChickenLook {
        public readonly string Name;
        public readonly string Body;
        public readonly float Size;

        private readonly Color a, b, c;
        private readonly bool natural, barred, speckled, rooster;
        private readonly float paintLum;

        /// <summary>
        /// Optional flags default to false, so only the varieties that pass them turn natural,
        /// barred or speckled colouring on.
        /// </summary>
        private ChickenLook(string name, string body, float size, Color a, Color b, Color c,
                            bool natural = false, bool barred = false, bool speckled = false) {
            Name = name;
            Body = body;
            Size = size;
            this.a = a;
            this.b = b;
            this.c = c;
            this.natural = natural;
            this.barred = barred;
            this.speckled = speckled;
            // IsRooster and IsYoung both follow from the body string, so the string values
            // "Rooster" and "Young" must match those For passes.
            rooster = body == "Rooster";

            paintLum = body == "Young" ? 0.3f : 0.2f;
        }

        public bool IsRooster => rooster;
        public bool IsYoung => Body == "Young";

        /// <summary>
        /// Writes the plumage onto a chicken's material: its three colours, and the natural,
        /// barred and speckled switches with the paint's lightness packed into one vector.
        /// </summary>
        public void ApplyTo(Material material) {
            material.SetColor("_PlumageA", a);
            material.SetColor("_PlumageB", b);
            material.SetColor("_PlumageC", c);
            material.SetVector("_Plumage", new Vector4(natural ? 1f : 0f, barred ? 1f : 0f, speckled ? 1f : 0f, paintLum));
            material.SetFloat("_Rooster", rooster ? 1f : 0f);
        }

        /// <summary>Which look a chicken is, from its index and the population's seed,
        /// so every client gets the same flock.</summary>
        public static ChickenLook For(int index, uint seed, float roosterShare, float youngShare,
                                      bool rooster = false) {
            // Every trait hashes the same seed, index and constant with its own salt (1 to 4), so
            // each trait gets its own value and a given index gives the same look on every call.
            double U(uint salt) => AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(seed, (uint)index, 50204, salt));

            // Size spread is 0.92 plus up to 0.12 of the first hashed value; with U(1) = 0.5 it is
            // 0.98.
            float spread = 0.92f + 0.12f * (float)U(1);

            double pick = U(2);
            string body;
            // Index 0 is always a rooster, as is any call with rooster set, whatever the shares
            // say.
            if (index == 0 || rooster || pick < roosterShare) {
                body = "Rooster";
                // About 0.3 of roosters come out dark feral if U(3) is spread evenly; their size
                // factor is 1.15 against 1.2.
                bool darkFeral = U(3) >= 0.7;
                return new ChickenLook(darkFeral ? "dark feral rooster" : "junglefowl rooster", body,
                    spread * (darkFeral ? 1.15f : 1.2f),
                    darkFeral ? new Color(0.20f, 0.05f, 0.02f) : new Color(0.36f, 0.08f, 0.02f),
                    darkFeral ? new Color(0.62f, 0.24f, 0.05f) : new Color(0.78f, 0.36f, 0.06f),
                    darkFeral ? new Color(0.010f, 0.012f, 0.012f) : new Color(0.012f, 0.020f, 0.016f));
            }
            // The young share is stacked above the rooster share on the same pick. With
            // roosterShare 0.1 and youngShare 0.3, a pick of 0.25 is Young and 0.45 is Hen.
            body = pick < roosterShare + youngShare ? "Young" : "Hen";
            // Young birds are scaled down, so a spread of 0.98 becomes about 0.647.
            if (body == "Young") spread *= 0.66f;

            // Each eighth step of U(4) picks the next variety: the first two steps both land on
            // red-brown, and anything at 7 or above falls to barred.
            int n = (int)(U(4) * 8);
            switch (n) {
                case <= 1:
                    // Red-brown passes default colours and sets natural instead.
                    return new ChickenLook("red-brown", body, spread, default, default, default, natural: true);
                case 2:
                    return new ChickenLook("partridge", body, spread,
                        new Color(0.17f, 0.09f, 0.04f), new Color(0.50f, 0.30f, 0.08f), new Color(0.03f, 0.025f, 0.02f));
                case 3:
                    return new ChickenLook("buff", body, spread,
                        new Color(0.62f, 0.40f, 0.16f), new Color(0.70f, 0.48f, 0.20f), new Color(0.50f, 0.30f, 0.12f));
                case 4:
                    return new ChickenLook("black", body, spread,
                        new Color(0.020f, 0.022f, 0.022f), new Color(0.030f, 0.032f, 0.030f), new Color(0.012f, 0.018f, 0.014f));
                case 5:
                    // A dark base with pale feather tips in the third colour.
                    return new ChickenLook("speckled", body, spread,
                        new Color(0.04f, 0.035f, 0.03f), new Color(0.06f, 0.05f, 0.04f), new Color(0.70f, 0.68f, 0.62f), speckled: true);
                case 6:
                    return new ChickenLook("white", body, spread,
                        new Color(0.72f, 0.70f, 0.64f), new Color(0.75f, 0.72f, 0.65f), new Color(0.66f, 0.64f, 0.58f));
                default:
                    return new ChickenLook("barred", body, spread,
                        new Color(0.50f, 0.50f, 0.48f), new Color(0.55f, 0.55f, 0.52f), new Color(0.03f, 0.03f, 0.03f), barred: true);
            }
        }
    }

    public sealed class ChickenWings {
        /// <summary>
        /// Scales RollShare in Compute's posing; at k = 1 the full FoldRoll goes to PoseWing, below
        /// k = 0.55 none does.
        /// </summary>
        public const float FoldRoll = 1.55f;
        // How much paler the second face of the wing is drawn.
        private const float UndersidePaler = 0.08f;

        public readonly SkinnedMeshRenderer Renderer;
        private readonly Material material;
        /// <summary>The spread over which the wings fade in.</summary>
        public const float FadeFrom = 0.06f;
        public const float FadeTo = 0.25f;

        /// <summary>
        /// Zero up to k = 0.55, then a smooth rise to 1 at k = 1; for example k = 0.775 gives
        /// InverseLerp 0.5 and SmoothStep 0.5.
        /// </summary>
        public static float RollShare(float k) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, k));
        /// <summary>The wing's chord, unscaled to the chicken: 17 cm on a young bird,
        /// 20 cm otherwise.</summary>
        public static float Chord(string body) => body == "Young" ? 0.17f : 0.2f;
        /// <summary>Cold mesh generation, in milliseconds, summed over the
        /// flock's wings (pieces shared between birds count once).</summary>
        public static double MeshMilliseconds { get; private set; }
        /// <summary>How far a wing is rolled about its shoulder, in degrees.</summary>
        public float Roll(int i) => rolls[i];

        /// <summary>Drops every built and pending wing mesh.</summary>
        public static void ForgetMeshes() {
            // Only the dictionaries are emptied: built Mesh objects are not destroyed here, and
            // removing a pending task does not stop it, its result is simply no longer taken.
            Meshes.Clear();
            Pending.Clear();
        }

        /// <summary>Whether every wing mesh started in the background has finished.</summary>
        public static bool StartedMeshesDone() {
            // With nothing pending this returns true.
            foreach (Task<WingArrays> task in Pending.Values)
                if (!task.IsCompleted) return false;
            return true;
        }

        private readonly Transform[] shoulder = new Transform[2];
        private readonly Vector3[] restPosition = new Vector3[2];
        private readonly Quaternion[] restRotation = new Quaternion[2];
        private readonly float[] side = new float[2];
        private readonly float[] rolls = new float[2];
        /// <summary>
        /// Both caches start at -1, outside their reachable ranges, so the first shown Pose always
        /// writes the blend weight and the material value.
        /// </summary>
        private float coverage = -1f, weight = -1f;
        /// <summary>How folded the wings are.</summary>
        public float Fold { get; private set; } = 1f;

        /// <summary>
        /// The shoulders are given in model space, one per side. The body transform parents the new
        /// bones, and the shell renderer supplies layer, shadow, motion-vector and rendering-layer
        /// settings to copy.
        /// </summary>
        public ChickenWings(Transform model, Transform body, Vector3[] shoulders,
                            SkinnedMeshRenderer shell, Mesh shellBaked, Material plumage, float chord, string bodyName, bool startOnly = false) {
            GameObject holder = new("Wings");
            holder.transform.SetParent(model, false);
            holder.layer = shell.gameObject.layer;

            Transform[] bones = new Transform[2];
            for (int i = 0; i < 2; i++) {
                // The sign of a shoulder's x picks the side: +1 for x >= 0, else -1. Compute uses
                // the same test to choose each vertex's bone, so the two must agree.
                side[i] = shoulders[i].x >= 0f ? 1f : -1f;
                Transform joint = new GameObject(side[i] > 0 ? "wingShoulder.R" : "wingShoulder.L").transform;
                joint.SetParent(body, false);
                // The shoulder's position is given in the model's space.
                joint.SetPositionAndRotation(model.TransformPoint(shoulders[i]), model.rotation);
                // The rest pose is kept in the body's local space so Pose can rebuild the rotation
                // from it each call instead of stacking rolls.
                restPosition[i] = joint.localPosition;
                restRotation[i] = joint.localRotation;
                shoulder[i] = bones[i] = joint;
            }

            // Each wing vertex is skinned rigid to its own side's shoulder bone.
            Matrix4x4[] bindposes = new Matrix4x4[2];
            for (int i = 0; i < 2; i++)
                bindposes[i] = bones[i].worldToLocalMatrix * holder.transform.localToWorldMatrix;
            // With startOnly the call only queues a background build (or finds one queued or
            // cached) and returns null, so this renderer is given no mesh.
            Mesh child = MeshFor(shell, shellBaked, shoulders, bindposes, chord, bodyName, startOnly);

            Renderer = holder.AddComponent<SkinnedMeshRenderer>();
            Renderer.sharedMesh = child;
            Renderer.bones = bones;
            Renderer.rootBone = holder.transform;
            // One bone per vertex is enough, since Compute weights each vertex fully to a single
            // shoulder.
            Renderer.quality = SkinQuality.Bone1;
            // Each instance owns its copy of the plumage material, so coverage can differ per
            // bird; Destroy frees it.
            material = new Material(plumage) { name = plumage.name + " wings" };
            // The wings clip no alpha and cull their back faces.
            material.SetFloat("_AlphaCut", 0f);
            material.SetFloat("_Cull", (float)CullMode.Back);
            Renderer.sharedMaterials = new[] { material };
            Renderer.shadowCastingMode = shell.shadowCastingMode;
            Renderer.receiveShadows = shell.receiveShadows;
            Renderer.skinnedMotionVectors = shell.skinnedMotionVectors;
            Renderer.motionVectorGenerationMode = shell.motionVectorGenerationMode;
            Renderer.renderingLayerMask = shell.renderingLayerMask;
            // With updateWhenOffscreen off, the fixed localBounds below decide culling, not the
            // skinned pose.
            Renderer.updateWhenOffscreen = false;

            // Fixed bounds that hold every pose of the wings.
            Renderer.localBounds = new Bounds(new Vector3(0f, 0.3f, -0.02f), new Vector3(1f, 0.8f, 0.7f));
            // The wings start hidden; only Pose turns them on once the spread passes the fade
            // threshold.
            holder.SetActive(false);
        }

        /// <summary>Whether the wings are currently drawn.</summary>
        public bool Shown => Renderer.gameObject.activeSelf;

        /// <summary>Shows, spreads and rolls the wings: hidden below FadeFrom, fully
        /// covered from FadeTo.</summary>
        public void Pose(float spread, float flex, float rollDegrees) {
            // Spread 0.155 sits halfway between FadeFrom and FadeTo, so visible is SmoothStep(0.5)
            // = 0.5; at or below 0.06 it is 0 and the wings are hidden.
            float visible = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(FadeFrom, FadeTo, spread));
            bool show = visible > 0.01f;
            if (Shown != show)
                Renderer.gameObject.SetActive(show);
            if (!show) {
                // While hidden, Fold and the reported rolls are reset, but the shoulders and the
                // cached blend weight are left as they were.
                Fold = 1f;
                rolls[0] = rolls[1] = 0f;
                return;
            }

            // The larger of 1 - spread and flex wins: spread 0.8 with flex 0.1 gives fold 0.2, and
            // flex 0.9 would give 0.9.
            float fold = Mathf.Clamp01(Mathf.Max(1f - spread, flex));
            Fold = fold;
            // Weight runs from 0 at fold 1 to 100 at fold 0, the same scale as the frame weights
            // Compute stores; fold 0.2 gives 80.
            float shapeWeight = (1f - fold) * 100f;
            // Writes are skipped for changes of 0.05 or less, so a steady pose costs no renderer
            // update.
            if (Mathf.Abs(shapeWeight - weight) > 0.05f) {
                Renderer.SetBlendShapeWeight(0, shapeWeight);
                weight = shapeWeight;
            }

            // Values above 0.99 snap to exactly 1 so a fully faded-in wing always ends at full
            // coverage rather than stopping short.
            float shownCoverage = visible > 0.99f ? 1f : visible;
            if (Mathf.Abs(shownCoverage - coverage) > 0.01f) {
                material.SetFloat("_Coverage", shownCoverage);
                coverage = shownCoverage;
            }

            for (int i = 0; i < 2; i++) {
                // Rotation is rebuilt from the rest rotation each call, so rolls never accumulate.
                // The side sign mirrors the roll, so both wings turn the same way relative to the
                // body.
                rolls[i] = rollDegrees;
                shoulder[i].SetLocalPositionAndRotation(restPosition[i],
                    restRotation[i] * Quaternion.AngleAxis(side[i] * rollDegrees, Vector3.forward));
            }
        }

        /// <summary>Frees the wings' material, renderer and shoulder bones.</summary>
        public void Destroy() {
            // The material copy is this instance's own, unlike the shared mesh, which is left in
            // the static cache.
            Free(material);
            if (Renderer != null)
                Free(Renderer.gameObject);
            // The shoulder bones hang under the body, not under the wings holder, so destroying
            // the renderer's object does not remove them.
            foreach (Transform joint in shoulder)
                if (joint != null)
                    Free(joint.gameObject);
        }

        public static void Free(UnityEngine.Object o) {
            // In play mode Unity's Destroy is deferred to the frame's end; outside play mode only
            // DestroyImmediate is allowed.
            if (Application.isPlaying) {
                UnityEngine.Object.Destroy(o);
                return;
            }
            UnityEngine.Object.DestroyImmediate(o);
        }

        /// <summary>Built wing meshes, by the body mesh they were built from.</summary>
        private static readonly Dictionary<Mesh, Mesh> Meshes = new();
        /// <summary>Meshes whose cold generation started elsewhere and will be swapped
        /// in when it completes; only main-thread code touches this.</summary>
        private static readonly Dictionary<Mesh, Task<WingArrays>> Pending = new();
        // The fold values at which spread blend shape frames are stored.
        private static readonly float[] FrameFold = { 0.75f, 0.5f, 0.25f, 0f };

        /// <summary>Everything a wing mesh is built from: the body's mesh data, gathered on the
        /// main thread (Unity's mesh getters are not thread-safe) before a build that
        /// may run on a worker thread.</summary>
        private sealed class WingInput {
            /// <summary>
            /// Per body vertex: true when the vertex is mostly skinned to wing bones, used to limit
            /// the nearest-body search.
            /// </summary>
            public bool[] winged;
            public Vector3[] shoulders;
            public Vector3[] shellPositions;
            public Matrix4x4[] bindposes;
            public float chord;
            public bool rooster, readable;
            public string name;
            public readonly List<Vector2> flowXY = new(), flowZ = new(), tone = new(), paint = new();
        }

        /// <summary>A built wing mesh's numbers, detached from the Mesh object so a
        /// build can stop at the arithmetic and let the object be made later.</summary>
        private sealed class WingArrays {
            public string name;
            public Vector3[] vertices, normals;
            public Color[] colors;
            public Vector2[] uv0, uv1, uv2, uv3, uv5, uv6;
            public int[] triangles;
            public BoneWeight[] weights;
            public Matrix4x4[] bindposes;
            /// <summary>
            /// One entry per blend-shape frame: its weight, and the position and normal deltas for
            /// all 2n vertices.
            /// </summary>
            public readonly List<(float weight, Vector3[] points, Vector3[] normals)> frames = new();
        }

        private static Mesh MeshFor(SkinnedMeshRenderer shell, Mesh shellBaked, Vector3[] shoulders, Matrix4x4[] bindposes,
                                    float chord, string body, bool startOnly) {
            Mesh source = shell.sharedMesh;
            // Unity's null test also fails for a destroyed cached mesh, so a destroyed entry is
            // rebuilt. Birds sharing a body mesh share one wing mesh.
            if (source != null && Meshes.TryGetValue(source, out Mesh built) && built != null)
                return startOnly ? null : built;

            Stopwatch wall = Stopwatch.StartNew();

            // A build for this source was started earlier: take it if it has finished,
            // otherwise build here.
            if (source != null && Pending.TryGetValue(source, out Task<WingArrays> task)) {
                // A start request for a source already queued adds nothing and leaves the queued
                // task in place.
                if (startOnly) return null;
                // The task is taken out either way; if it has not finished, the code falls through
                // and builds here, and that task's result is never used.
                Pending.Remove(source);
                if (task.IsCompleted) {
                    Mesh made = ToMesh(task.GetAwaiter().GetResult());
                    // Only time spent on the calling thread is summed; a worker's own build time
                    // is not counted.
                    MeshMilliseconds += wall.Elapsed.TotalMilliseconds;
                    Meshes[source] = made;
                    return made;
                }
            }

            bool readable = source != null && source.isReadable;
            bool[] winged = null;
            if (source != null && readable) {
                // Which body vertices are mostly weighted to wing bones.
                bool[] isWing = new bool[shell.bones.Length];
                for (int i = 0; i < isWing.Length; i++)
                    isWing[i] = shell.bones[i] != null && shell.bones[i].name.StartsWith("wing", StringComparison.Ordinal);
                BoneWeight[] weights = source.boneWeights;
                winged = new bool[weights.Length];
                // A vertex counts as winged when its wing-bone weights add up to more than half:
                // 0.4 plus 0.2 gives 0.6 and passes, exactly 0.5 does not.
                for (int i = 0; i < winged.Length; i++)
                    winged[i] = (isWing[weights[i].boneIndex0] ? weights[i].weight0 : 0f)
                              + (isWing[weights[i].boneIndex1] ? weights[i].weight1 : 0f)
                              + (isWing[weights[i].boneIndex2] ? weights[i].weight2 : 0f)
                              + (isWing[weights[i].boneIndex3] ? weights[i].weight3 : 0f) > 0.5f;
            }

            // The body arrays are gathered on the main thread; the arithmetic below
            // may run later on a worker.
            WingInput input = Gather(shell.sharedMesh, shellBaked, winged, shoulders, bindposes, chord,
                                     body == "Rooster", "Chicken" + body + "Wings");

            if (startOnly) {
                if (source != null)
                    Pending[source] = Task.Factory.StartNew(() => Compute(input), CancellationToken.None,
                                                            TaskCreationOptions.LongRunning, TaskScheduler.Default);
                MeshMilliseconds += wall.Elapsed.TotalMilliseconds;
                return null;
            }

            Mesh mesh = ToMesh(Compute(input));
            MeshMilliseconds += wall.Elapsed.TotalMilliseconds;
            if (source != null)
                Meshes[source] = mesh;
            return mesh;
        }

        public static Mesh Build(Mesh shellMesh, Mesh shellBaked, bool[] winged, Vector3[] shoulders, Matrix4x4[] bindposes,
                                 float chord, bool rooster, string name) =>
            ToMesh(Compute(Gather(shellMesh, shellBaked, winged, shoulders, bindposes, chord, rooster, name)));

        /// <summary>Every array the wing's arithmetic reads, out of the body's mesh
        /// objects - all Unity API use, so this stays on the calling thread.</summary>
        private static WingInput Gather(Mesh shellMesh, Mesh shellBaked, bool[] winged, Vector3[] shoulders,
                                        Matrix4x4[] bindposes, float chord, bool rooster, string name) {
            WingInput input = new();
            input.winged = winged;
            input.shoulders = shoulders;
            input.bindposes = bindposes;
            input.chord = chord;
            input.rooster = rooster;
            input.name = name;

            // Positions come from the baked shell, the pose the wing template is matched against;
            // without it the array is empty and readable turns false.
            input.shellPositions = shellBaked != null ? shellBaked.vertices : Array.Empty<Vector3>();
            input.readable = shellMesh != null && shellMesh.isReadable
                          && input.shellPositions.Length == shellMesh.vertexCount;
            if (!input.readable) {
                Debug.LogError($"Chicken wings ({name}): the body mesh is not readable, so the wings take"
                             + " plain colours by feather. Re-import pf-chicken.glb with readable meshes.");
            } else {
                // The channels read are UV 2 and 3 for flow, 1 for tone and 6 for paint; when
                // unreadable the lists stay empty and Compute uses its fallback values.
                shellMesh.GetUVs(2, input.flowXY);
                shellMesh.GetUVs(3, input.flowZ);
                shellMesh.GetUVs(1, input.tone);
                shellMesh.GetUVs(6, input.paint);
            }
            return input;
        }

        /// <summary>Most of the build: the wing template posed open and folded, the body
        /// masks nearest-neighbour sampled, and the spread frames, into an arrays bundle.
        /// Touches no Mesh object, so it can run off the main thread.</summary>
        private static WingArrays Compute(WingInput input) {
            bool[] winged = input.winged;
            Vector3[] shoulders = input.shoulders;
            float chord = input.chord;
            bool rooster = input.rooster;
            bool readable = input.readable;
            Vector3[] shellPositions = input.shellPositions;
            List<Vector2> flowXY = input.flowXY, flowZ = input.flowZ, tone = input.tone, paint = input.paint;
            // A young bird's 0.17 chord gives scale 0.85, which shrinks the fold offset below.
            float scale = chord / 0.2f; // the template is the 20 cm chord
            WildlifeMeshes.WingVertices wing = WildlifeMeshes.ChickenWings(shoulders[0], shoulders[1], chord);
            int n = wing.Count;

            Vector3 foldShift = new Vector3(0.004f, -0.008f, 0f) * scale;
            // k is passed straight to PoseWing, with the roll scaled in by RollShare(k). The same
            // scratch arrays are refilled on every call.
            void Pose(float k, Vector3[] positions, Vector3[] normals) {
                for (int i = 0; i < n; i++)
                    positions[i] = WildlifeMeshes.PoseWing(wing, i, k, FoldRoll * RollShare(k), foldShift, out normals[i]);
                // Each feather's normal is tipped along the feather.
                for (int i = 0; i < n; i++) {
                    if (wing.Kind(i) >= 6) continue;
                    // The rounded y of the feather coordinate is used as an index offset to the
                    // vertex it leans towards; kinds 6 and above are skipped.
                    int dv = Mathf.RoundToInt(wing.OnFeather(i).y);
                    // A zero offset, or one that leaves the vertex range, leaves the normal as
                    // posed.
                    if (dv == 0 || i - dv < 0 || i - dv >= n) continue;
                    Vector3 along = positions[i] - positions[i - dv];
                    if (along.sqrMagnitude < 1e-10f) continue;
                    // The normal is bent 0.45 of the way towards the feather's direction before
                    // renormalising.
                    normals[i] = (normals[i] + along.normalized * 0.45f).normalized;
                }
            }

            // The open and folded keys, posed before the colour sampling.
            Vector3[] openPos = new Vector3[n], openNormals = new Vector3[n];
            Pose(1f, openPos, openNormals);
            Vector3[] foldedPos = new Vector3[n], foldedNormals = new Vector3[n];
            Pose(0f, foldedPos, foldedNormals);

            // Each vertex takes the body's masks from the nearest body vertex on its side.
            int[] matched = new int[n];
            if (readable) {
                // Cells of 0.02 units, holding only winged body vertices when the mask fits the
                // positions.
                NearestGrid grid = new NearestGrid(shellPositions, 0.02f, winged);
                for (int i = 0; i < n; i++)
                    matched[i] = grid.Nearest(openPos[i], wing.Side(i));
            }

            // Two copies of the n template vertices: indices 0..n-1 face one way and n..2n-1 the
            // other, so with back faces culled each side shows one copy.
            Vector3[] vertices = new Vector3[2 * n];
            Vector3[] normals = new Vector3[2 * n];
            Color[] colors = new Color[2 * n];
            Vector2[] uv0 = new Vector2[2 * n], uv1 = new Vector2[2 * n], uv2 = new Vector2[2 * n],
                      uv3 = new Vector2[2 * n], uv5 = new Vector2[2 * n], uv6 = new Vector2[2 * n];
            BoneWeight[] weights = new BoneWeight[2 * n];
            for (int s = 0; s < 2; s++) {
                for (int i = 0; i < n; i++) {
                    int v = s * n + i;
                    Vector3 position = openPos[i];
                    vertices[v] = position;
                    // The second copy of the wing faces the other way.
                    normals[v] = s == 0 ? openNormals[i] : -openNormals[i];

                    int kind = wing.Kind(i);
                    Vector2 atFeather = wing.OnFeather(i);
                    // For feather kinds the green channel grows with |y| and x: y = 2, x = 0.5
                    // gives 0.24 + 0.06 * 0.25 = 0.255.
                    float comb = kind < 6 ? 0.12f * Mathf.Abs(atFeather.y) + FadeFrom * atFeather.x * atFeather.x : 0f;
                    bool hulled = kind == 0 || kind == 1 || kind == 2;
                    // Red marks the kinds 0 to 2 on roosters only; blue is the underside paling,
                    // 0.08 on the second copy.
                    float shade = rooster && hulled ? 1f : 0f;
                    colors[v] = new Color(shade, Mathf.Clamp01(comb), s == 1 ? UndersidePaler : 0f, 0f);

                    Vector3 onFold = foldedPos[i];
                    // The folded pose rides along in UV0 and UV1.x, so the shader can read it
                    // whatever the blend state.
                    uv0[v] = new Vector2(onFold.x, onFold.z);
                    // With no readable body, hit is -1 and every body-sampled channel below takes
                    // its fixed fallback; the Count checks also guard a shorter UV list.
                    int hit = readable ? matched[i] : -1;
                    uv1[v] = new Vector2(onFold.y, hit >= 0 && hit < tone.Count ? tone[hit].y : 0.5f);

                    // The flow channels are sampled from the same body vertex.
                    uv2[v] = hit >= 0 && hit < flowXY.Count ? flowXY[hit] : new Vector2(0f, -1f);
                    uv3[v] = new Vector2(hit >= 0 && hit < flowZ.Count ? flowZ[hit].x : -0.3f, 0f);

                    uv5[v] = Vector2.zero;
                    uv6[v] = hit >= 0 && hit < paint.Count ? paint[hit] : new Vector2(FadeTo, 0.5f);

                    // Bone 1 is the side that shares the second shoulder's side.
                    weights[v] = new BoneWeight {
                        boneIndex0 = (wing.Side(i) >= 0f) == (shoulders[1].x >= 0f) ? 1 : 0, weight0 = 1 };
                }
            }

            // Each source triangle, wound to face along the folded normals, once per copy;
            // the second copy is wound the other way.
            int t = wing.triangles.Length;
            int[] triangles = new int[t * 2];
            for (int i = 0; i < t; i += 3) {
                int a = wing.triangles[i], b = wing.triangles[i + 1], c = wing.triangles[i + 2];
                // A triangle whose face normal points against the summed folded normals has b and
                // c swapped so the first copy faces outward in the folded pose.
                if (Vector3.Dot(Vector3.Cross(foldedPos[b] - foldedPos[a], foldedPos[c] - foldedPos[a]),
                                (foldedNormals[a] + foldedNormals[b] + foldedNormals[c])) < 0f)
                    (b, c) = (c, b);
                triangles[i] = a; triangles[i + 1] = b; triangles[i + 2] = c;
                // The back copy is offset by n and wound the opposite way to the front.
                triangles[t + i] = a + n; triangles[t + i + 1] = c + n; triangles[t + i + 2] = b + n;
            }

            WingArrays arrays = new WingArrays {
                name = input.name, vertices = vertices, normals = normals, colors = colors,
                uv0 = uv0, uv1 = uv1, uv2 = uv2, uv3 = uv3, uv5 = uv5, uv6 = uv6,
                triangles = triangles, weights = weights, bindposes = input.bindposes,
            };

            // The spread frames: each folded pose as a delta from the open one.
            Vector3[] framePos = new Vector3[n], frameNormals = new Vector3[n];
            foreach (float frame in FrameFold) {
                // framePos is refilled whole by each Pose, and the deltas are fresh arrays, so
                // reusing it across frames is sound.
                Pose(frame, framePos, frameNormals);
                Vector3[] delta = new Vector3[2 * n], deltaNormal = new Vector3[2 * n];
                for (int i = 0; i < n; i++) {
                    // Both copies share the same position delta, but the back copy's normal delta
                    // is negated because its normals are.
                    delta[i] = delta[n + i] = framePos[i] - openPos[i];
                    deltaNormal[i] = frameNormals[i] - openNormals[i];
                    deltaNormal[n + i] = -frameNormals[i] + openNormals[i];
                }
                // FrameFold 0.75, 0.5, 0.25 and 0 give weights 25, 50, 75 and 100.
                arrays.frames.Add(((1f - frame) * 100f, delta, deltaNormal));
            }
            return arrays;
        }

        /// <summary>Turns the computed numbers into the renderer's mesh, on the main
        /// thread.</summary>
        private static Mesh ToMesh(WingArrays a) {
            Mesh mesh = new Mesh {
                name = a.name,
                indexFormat = a.vertices.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16,
            };
            // Vertices go in first: Unity checks the later attribute arrays and triangle indices
            // against the vertex count.
            mesh.vertices = a.vertices;
            mesh.normals = a.normals;
            mesh.colors = a.colors;
            mesh.SetUVs(0, a.uv0);
            mesh.SetUVs(1, a.uv1);
            mesh.SetUVs(2, a.uv2);
            mesh.SetUVs(3, a.uv3);
            mesh.SetUVs(5, a.uv5);
            mesh.SetUVs(6, a.uv6);
            mesh.triangles = a.triangles;
            mesh.boneWeights = a.weights;
            mesh.bindposes = a.bindposes;
            foreach ((float weight, Vector3[] points, Vector3[] normals) in a.frames)
                mesh.AddBlendShapeFrame("Spread", weight, points, normals, null);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Finds the nearest allowed point to a position, on a uniform grid.</summary>
        private sealed class NearestGrid {
            private readonly Vector3[] points;
            private readonly float cell;
            private readonly bool[] allowed;
            private readonly Dictionary<Vector3Int, List<int>> cells = new();

            public NearestGrid(Vector3[] points, float cell, bool[] allowed) {
                this.points = points;
                this.cell = cell;
                // A mask whose length does not match the points is dropped, and then every point
                // is allowed.
                this.allowed = allowed != null && allowed.Length == points.Length ? allowed : null;
                for (int i = 0; i < points.Length; i++) {
                    if (this.allowed != null && !this.allowed[i]) continue;
                    Vector3Int key = Cell(points[i]);
                    if (!cells.TryGetValue(key, out List<int> list))
                        cells[key] = list = new List<int>();
                    list.Add(i);
                }
            }

            /// <summary>
            /// Floor division keeps negative coordinates in their own cells; -0.01 with cell 0.02
            /// lands in cell -1, not 0.
            /// </summary>
            private Vector3Int Cell(Vector3 p) =>
                new(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell));

            /// <summary>The nearest allowed point on the given side (by the sign of x),
            /// searched in widening cell rings; failing that, the nearest allowed point
            /// on either side.</summary>
            public int Nearest(Vector3 p, float side) {
                Vector3Int at = Cell(p);
                int best = -1;
                float bestDistance = float.PositiveInfinity;
                // The search cube grows to reach 1, 2, 4 and 8 cells and stops at the first reach
                // that finds a point; larger cubes rescan the inner cells.
                for (int reach = 1; reach <= 8 && best < 0; reach *= 2) {
                    for (int dx = -reach; dx <= reach; dx++) {
                        for (int dy = -reach; dy <= reach; dy++) {
                            for (int dz = -reach; dz <= reach; dz++) {
                                if (!cells.TryGetValue(new Vector3Int(at.x + dx, at.y + dy, at.z + dz), out List<int> list))
                                    continue;
                                foreach (int j in list) {
                                    // Points on the other side of x = 0 are skipped; a point at
                                    // exactly x = 0 passes for either side.
                                    if (points[j].x * side < 0f) continue;
                                    float distance = (points[j] - p).sqrMagnitude;
                                    if (distance < bestDistance) {
                                        bestDistance = distance;
                                        best = j;
                                    }
                                }
                            }
                        }
                    }
                }
                if (best >= 0) return best;

                // The fallback scans every allowed point on both sides; bestDistance is still
                // infinite here, so any allowed point wins.
                for (int i = 0; i < points.Length; i++) {
                    if (allowed != null && !allowed[i]) continue;
                    float distance = (points[i] - p).sqrMagnitude;
                    if (distance < bestDistance) {
                        bestDistance = distance;
                        best = i;
                    }
                }
                // With no allowed points at all best stays -1 and index 0 is returned.
                return Mathf.Max(best, 0);
            }
        }
    }
}
