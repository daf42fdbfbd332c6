/*
 * Turns a plant set into a seeded flock and decides, each update, how every creature is drawn.
 * SetPlants sorts the plants into a 30 m grid. Update then spends a short slice per call in
 * ContinuePlants, linking plants to neighbours and spawning creatures into spare arrays, which are
 * swapped in and uploaded once complete. Update also picks up to 128 creatures nearest the camera,
 * evaluates their poses and passes them, with the owl, arrival, event and review creatures, to
 * Place, which fills per-kind mesh buffers or the near-impostor buffer by pixel size. Draw runs at
 * every camera render and draws those plus one far pass over all creatures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Torlavex.Live
{
    /// <summary>
    /// The 3-D birds and butterflies — mesh close, near impostors at mid range and GPU flight everywhere
    /// else.
    /// </summary>
    public sealed partial class Wildlife : IDisposable
    {
        /// <summary>Must equal the size of <see cref="NearCreature"/> and the shader's record of it.</summary>
        public const int NearCreatureBytes = 112;
        /// <summary>
        /// Every per-kind array is sized by Kinds, and MeshMakers lists exactly twenty-two makers,
        /// one per species index; Place clamps any species outside 0..21 to that range.
        /// </summary>
        const int Kinds = 22; // 6 bird kinds, the owl, 13 butterfly kinds, 2 goose forms
        /// <summary>
        /// MaxPlants and MaxCreatures cap both the build and the GPU tree and creature buffers;
        /// MaxNear caps the set evaluated on the CPU each update; MaxEventCreatures caps what
        /// SetEventCreatures keeps.
        /// </summary>
        public const int MaxPlants = 4096, MaxCreatures = 8192, MaxNear = 128, MaxEventCreatures = 20;
        /// <summary>
        /// Slots per kind in each mesh buffer and in the near-impostor buffer; Place, the review
        /// loop and the warm-up loop drop a creature rather than write past a full kind.
        /// </summary>
        const int NearSlots = 149;
        /// <summary>
        /// Only creatures whose home crown lies within 40 m of the camera can join the near set;
        /// the distance is taken to the crown, not to where the creature is flying.
        /// </summary>
        public const float NearRadius = 40f;
        // Tile sizes in pixels over which the mesh hands over to the near impostor.
        public const float MeshFrom = 22f, MeshTo = 26f;
        /// <summary>
        /// Butterflies switch at smaller tile sizes than birds. Between From and To both the mesh
        /// and a fading impostor are drawn, so for birds the overlap runs from 22 to 26 pixels.
        /// </summary>
        public const float ButterflyMeshFrom = 11f, ButterflyMeshTo = 14f;
        // Copies of each blurred mesh, one per subframe.
        public const int BlurCopies = 6;
        // A butterfly's weight is raised on a plant that hosts its caterpillars, and less on one it takes nectar from.
        public const float HostFactor = 4f, NectarFactor = 2f;
        /// <summary>
        /// Values passed to PowerBudget.NoteMotion for a flying creature and for a resting one that
        /// still moves; RestingSpeedForBudget also serves as the 0.3 m distance inside which Place
        /// draws nothing.
        /// </summary>
        const float FlightSpeedForBudget = 4f, RestingSpeedForBudget = .3f;
        /// <summary>
        /// Sizes reported to PowerBudget.NoteMotion with each moving creature, chosen by whether it
        /// is a bird, a butterfly or the owl.
        /// </summary>
        const float BirdSizeForBudget = .15f, ButterflySizeForBudget = .08f, OwlSizeForBudget = .4f;
        /// <summary>
        /// Property IDs are looked up once; each string must match the name the wildlife shaders or
        /// the sync compute shader declare, or the binding silently goes nowhere.
        /// </summary>
        static readonly int CreaturesId = Shader.PropertyToID("_Creatures");
        static readonly int WildTreesId = Shader.PropertyToID("_WildTrees"), WildCreaturesId = Shader.PropertyToID("_WildCreatures");
        static readonly int WildTimeId = Shader.PropertyToID("_WildTime"), PixelAngleId = Shader.PropertyToID("_WildPixelAngle");
        static readonly int NearFlagsId = Shader.PropertyToID("_WildNearFlags"), ActivityId = Shader.PropertyToID("_WildActivity");
        static readonly int FrameSecondsId = Shader.PropertyToID("_WildFrameSeconds");
        static readonly int HistoryId = Shader.PropertyToID("_WildHistory"), HistoryLatestId = Shader.PropertyToID("_WildHistoryLatest");
        static readonly int CopiesId = Shader.PropertyToID("_WildCopies"), AlbedoAtlasId = Shader.PropertyToID("_WildAlbedoAtlas"),
            NormalAtlasId = Shader.PropertyToID("_WildNormalAtlas"), PreviousCreaturesId = Shader.PropertyToID("_PrevCreatures");
        static readonly int SmallAlbedoAtlasId = Shader.PropertyToID("_WildSmallAlbedoAtlas"), SmallNormalAtlasId = Shader.PropertyToID("_WildSmallNormalAtlas"),
            DrawNoneId = Shader.PropertyToID("_WildDrawNone");
        static readonly int NearGroundId = Shader.PropertyToID("_NearGround");
        /// <summary>
        /// Read once at load: any value of the launch argument except off keeps per-object motion
        /// vectors; Update also needs temporal antialiasing active before it evaluates previous
        /// poses.
        /// </summary>
        public static readonly bool MotionVectors = LaunchArguments.Value("-creatureMotionVectors") != "off";
        /// <summary>
        /// material and impostorMaterial are shared assets loaded from Resources; blurMaterial and
        /// posedMaterial are copies this instance creates and destroys in Dispose.
        /// </summary>
        readonly Material material, blurMaterial, impostorMaterial, posedMaterial;
        /// <summary>
        /// Indexed by species and owned by this instance: Dispose destroys them, including meshes
        /// passed in to the constructor.
        /// </summary>
        readonly Mesh[] meshes;
        readonly GraphicsBuffer[] meshBuffers = new GraphicsBuffer[Kinds];
        readonly GraphicsBuffer[] meshPreviousBuffers = new GraphicsBuffer[Kinds];
        readonly WildlifeAtlas atlas;
        /// <summary>
        /// Per kind, the creatures to draw as meshes this update and, at the same index in
        /// meshPrevious, their pose at the previous instant; meshCounts says how many of each are
        /// filled.
        /// </summary>
        readonly NearCreature[][] meshInstances = new NearCreature[Kinds][];
        readonly NearCreature[][] meshPrevious = new NearCreature[Kinds][];
        /// <summary>
        /// The instant previous poses are evaluated at; Update makes it equal to time whenever
        /// there should be no motion.
        /// </summary>
        float previousTime = float.NaN;
        /// <summary>
        /// True for an update only when motion vectors are enabled and temporal antialiasing is
        /// active; otherwise the previous pose is simply the current one.
        /// </summary>
        bool needMotion;
        readonly int[] meshCounts = new int[Kinds];
        readonly bool[] meshBlurred = new bool[Kinds];
        /// <summary>
        /// Near impostors of every kind for this update, filled up to posedCount.
        /// </summary>
        readonly NearCreature[] posed = new NearCreature[NearSlots];
        /// <summary>
        /// One entry per creature index, 1 while that creature is in the near set; uploaded to
        /// nearFlagBuffer for the far draw and read by IsNear and Nearest.
        /// </summary>
        readonly uint[] nearFlags = new uint[MaxCreatures];
        /// <summary>
        /// Rebuilt each update from the caller's height function and the drawn ground circle; every
        /// CPU pose evaluation after that uses it.
        /// </summary>
        WildlifeFlight.Footing footing;
        /// <summary>
        /// Day activity recorded over time; it goes into every CPU pose evaluation and is uploaded
        /// to the far draw, so both animate from the same samples.
        /// </summary>
        readonly WildlifeFlight.ActivityHistory history = new();
        readonly MaterialPropertyBlock[] meshBlocks = new MaterialPropertyBlock[Kinds];
        readonly MaterialPropertyBlock posedBlock = new(), farBlock = new();
        readonly GraphicsBuffer posedBuffer, treeBuffer, creatureBuffer, nearFlagBuffer;
        int posedCount;
        bool flagsDirty;
        /// <summary>
        /// The live plant and creature arrays. Creatures refer to trees by plant index, so these
        /// two are always swapped with their spares together.
        /// </summary>
        WildlifeFlight.Tree[] trees = new WildlifeFlight.Tree[MaxPlants];
        WildlifeFlight.Creature[] creatures = new WildlifeFlight.Creature[MaxCreatures];
        int treeCount, creatureCount, nearCount, birdCount, butterflyCount;
        bool owlVisible, owlOut;
        NearCreature owl;
        /// <summary>
        /// nextNearSelect starts at zero so the first update picks a near set; time is the instant
        /// the last update evaluated at.
        /// </summary>
        float nextNearSelect = 0, time;
        /// <summary>
        /// Scratch for the near selection: squared crown distances and the matching creature
        /// indices, sorted together only when more than MaxNear qualify.
        /// </summary>
        readonly float[] nearKeys = new float[MaxCreatures];
        readonly int[] nearOrder = new int[MaxCreatures], near = new int[MaxNear];
        /// <summary>
        /// Starts far away so the first update always counts as a camera move.
        /// </summary>
        Vector3 nearCenter = new(float.MaxValue, 0, 0);
        /// <summary>
        /// atlasWarmed flips once, when the atlas first becomes ready; warming is true during the
        /// updates that still place warm-up creatures.
        /// </summary>
        bool atlasWarmed, warming;

        // The plant set being turned into creatures a slice at a time, into the spare arrays.
        int buildCount, buildCursor, buildCreatures;
        /// <summary>
        /// The restoration every slice of the current build uses, captured by SetPlants.
        /// </summary>
        float buildRestoration;
        bool building;
        /// <summary>
        /// Every random choice of the build is seeded from these hashes, so the same plants and
        /// restoration always give the same flock.
        /// </summary>
        readonly uint[] buildHash = new uint[MaxPlants];
        /// <summary>
        /// buildTopTaken marks a perch-only plant already given to a bird, so no two birds claim
        /// the same perch.
        /// </summary>
        readonly bool[] buildBirdTree = new bool[MaxPlants], buildPerchOnly = new bool[MaxPlants], buildTopTaken = new bool[MaxPlants];
        readonly uint[] buildHosts = new uint[MaxPlants], buildNectar = new uint[MaxPlants];
        /// <summary>
        /// The arrays the build fills; after the swap they hold the previous flock and are reused
        /// by the next build.
        /// </summary>
        WildlifeFlight.Tree[] spareTrees = new WildlifeFlight.Tree[MaxPlants];
        WildlifeFlight.Creature[] spareCreatures = new WildlifeFlight.Creature[MaxCreatures];
        /// <summary>
        /// Each plant's grid cell key, sorted with gridOrder so the plants of one cell sit together
        /// and can be found by binary search.
        /// </summary>
        readonly long[] gridKeys = new long[MaxPlants];
        readonly int[] gridOrder = new int[MaxPlants];

        /// <summary>The butterfly kinds a plant species hosts as caterpillars, one bit per kind.</summary>
        public static uint HostMask(string plantSpecies) => plantSpecies switch
        {
            "acacia-koa" => 1u << 4,
            "aalii" => 1u << 4,
            _ => 0,
        };

        /// <summary>The butterfly kinds that take nectar from a plant species, one bit per kind.</summary>
        public static uint NectarMask(string plantSpecies) => plantSpecies switch
        {
            "ilima" => 1u << 15,
            "koaia" => 1u << 4,
            "metrosideros-polymorpha" => 1u << 4,
            _ => 0,
        };

        /// <summary>Re-arm the few frames of offscreen drawing after the player's wildlife warmup has started the atlas.</summary>
        public void WarmUpAgain() => warmupFrames = Math.Max(warmupFrames, 3);

        /// <summary>
        /// Smoothed frame time clamped in Update; it sets the exposure of every pose turned into a
        /// NearCreature, which in turn decides the blurred copies.
        /// </summary>
        float frameSeconds = 1f / 60f;

        // Bakes the impostor atlas a few steps at a time during the site warm-up.
        public void BakeAtlas(int steps)
        {
            // Stops as soon as the atlas is ready, so surplus steps cost nothing; Update also
            // takes one step per call, and both advance the same atlas.
            for (var step = 0; step < steps && !atlas.Ready; step++)
            {
                atlas.Step();
                if (atlas.Ready)
                    Debug.Log($"Wildlife: impostor atlas ready at frame {UnityEngine.Time.frameCount}, {UnityEngine.Time.realtimeSinceStartup:0.00} s (site warm-up).");
            }
        }
        /// <summary>
        /// Updates left that place warm-up creatures. It starts at three and is re-armed when the
        /// atlas first becomes ready or by WarmUpAgain, which never shortens it.
        /// </summary>
        int warmupFrames = 3;
        /// <summary>
        /// Set when a build swaps in new arrays; the next Update uploads them, and SyncCheck
        /// refuses to run until then.
        /// </summary>
        bool dataDirty;
        /// <summary>
        /// The render layer of every draw; Draw also skips cameras whose culling mask leaves this
        /// layer out.
        /// </summary>
        int layer;
        public int Layer { get => layer; set => layer = value; }
        /// <summary>
        /// Hidden only stops drawing; Update still evaluates poses and fills the buffers.
        /// </summary>
        public bool Hidden { get; set; }
        /// <summary>Review creatures drawn at each update, each one its own previous frame.</summary>
        public void SetReview(params NearCreature[] creatures)
        {
            // Each creature also serves as its own previous pose, so these review creatures carry
            // no motion.
            review.Clear();
            review.AddRange(creatures);
            reviewPrevious.Clear();
            reviewPrevious.AddRange(creatures);
        }

        /// <summary>Review creatures with each one's previous frame, for the motion vectors.</summary>
        public void SetReview(NearCreature[] creatures, NearCreature[] previous)
        {
            // If previous is shorter than creatures, Update uses the creature itself for each
            // missing previous pose.
            review.Clear();
            review.AddRange(creatures);
            reviewPrevious.Clear();
            reviewPrevious.AddRange(previous);
        }

        // The arrival is placed with the near creatures at each update, with its pose a frame earlier for motion vectors.
        NearCreature arrival, arrivalBefore;
        bool arrivalOn;
        public bool ArrivalShown => arrivalOn;
        /// <summary>
        /// Both poses are converted with the current frameSeconds, and the arrival is placed at
        /// that same pose on every update until ClearArrival.
        /// </summary>
        public void SetArrival(in WildlifeFlight.Pose now, in WildlifeFlight.Pose before, uint species)
        {
            arrival = ToNear(now, species, frameSeconds);
            arrivalBefore = ToNear(before, species, frameSeconds);
            arrivalOn = true;
        }
        public void ClearArrival() => arrivalOn = false;

        /// <summary>
        /// Parallel lists: eventBefore[i] is the previous pose of eventNow[i].
        /// </summary>
        readonly List<NearCreature> eventNow = new(), eventBefore = new();
        public int EventCreatureCount => eventNow.Count;

        public void SetEventCreatures(IReadOnlyList<NearCreature> now, IReadOnlyList<NearCreature> before)
        {
            eventNow.Clear();
            eventBefore.Clear();
            // Only the first MaxEventCreatures are kept, and a creature with no matching previous
            // pose reuses its current one, so it gets no motion vector.
            for (var i = 0; i < now.Count && i < MaxEventCreatures; i++)
            {
                eventNow.Add(now[i]);
                eventBefore.Add(i < before.Count ? before[i] : now[i]);
            }
        }
        public void ClearEventCreatures() { eventNow.Clear(); eventBefore.Clear(); }

        /// <summary>Keeps the owl out but undrawn.</summary>
        public bool HideOwl { get; set; }

        /// <summary>The owl's position while it is out, drawn or not.</summary>
        public Vector3? OwlScheduled => owlOut ? owl.position : null;

        public bool OwlVisible => owlVisible;
        /// <summary>Until this time the owl stays out even without dusk.</summary>
        public float OwlShownUntil { get; set; } = float.NegativeInfinity;

        /// <summary>
        /// Written only while the arrival is on: whether its last placement reached a mesh slot, an
        /// impostor slot, and its distance from the camera.
        /// </summary>
        public (bool mesh, bool impostor, float distance) ArrivalDraw { get; private set; }
        /// <summary>
        /// Evaluates every creature's pose at the last update's instant, so the cost grows with the
        /// whole flock. With no creatures it returns index -1 at float.MaxValue; on ties the lower
        /// index wins, since only a strictly smaller distance replaces the best.
        /// </summary>
        public (int index, float distance, bool near) Nearest(Vector3 point)
        {
            var best = (index: -1, distance: float.MaxValue, near: false);
            for (var i = 0; i < creatureCount; i++)
            {
                var pose = WildlifeFlight.Evaluate(creatures[i], trees, time, history, footing);
                var distance = Vector3.Distance(pose.position, point);
                if (distance < best.distance) best = (i, distance, nearFlags[i] != 0);
            }
            return best;
        }

        /// <summary>Whether a creature was among the nearest this update — the same flag the impostor reads.</summary>
        public bool IsNear(int creature) => creature >= 0 && creature < creatureCount && nearFlags[creature] != 0;

        /// <summary>The birds of each species kind whose home crown lies within a radius of a point.</summary>
        public void CountBirds(Vector3 point, float radius, int[] counts)
        {
            // Counts by home crown in the horizontal plane, not by where the bird is now; species
            // at or past the array's length are skipped, so an array of Kinds entries counts every
            // bird.
            Array.Clear(counts, 0, counts.Length);
            var radiusSq = radius * radius;
            for (var i = 0; i < creatureCount; i++)
            {
                var kind = creatures[i].species;
                if (kind >= counts.Length || !WildlifeFlight.IsBird(kind)) continue;
                var crown = trees[creatures[i].tree0].crown;
                var dx = crown.x - point.x; var dz = crown.z - point.z;
                if (dx * dx + dz * dz < radiusSq) counts[kind]++;
            }
        }

        /// <summary>The point and stillness of the nth bird of a kind whose home crown lies within a radius.</summary>
        public bool BirdPosition(Vector3 point, float radius, uint species, int nth, out Vector3 position, out bool perched)
        {
            var radiusSq = radius * radius;
            for (var i = 0; i < creatureCount; i++)
            {
                if (creatures[i].species != species) continue;
                var crown = trees[creatures[i].tree0].crown;
                var dx = crown.x - point.x; var dz = crown.z - point.z;
                // nth-- runs only for birds inside the radius because the || stops at the distance
                // test, so with nth 2 the first two matching birds are skipped and the third is
                // returned; only that bird's pose is evaluated.
                if (dx * dx + dz * dz >= radiusSq || nth-- > 0) continue;
                var pose = WildlifeFlight.Evaluate(creatures[i], trees, time, history, footing);
                position = pose.position; perched = pose.resting;
                return true;
            }
            // Reached when fewer than nth + 1 birds of the species lie within the radius.
            position = default; perched = false;
            return false;
        }

        /// <summary>
        /// One mesh per species index, built by the makers in their order.
        /// </summary>
        static Mesh[] AllMeshes()
        {
            var meshes = new Mesh[MeshMakers.Length];
            for (var i = 0; i < meshes.Length; i++) meshes[i] = MeshMakers[i]();
            return meshes;
        }

        public Wildlife() : this(AllMeshes()) { }

        /// <summary>
        /// meshes must hold one mesh per MeshMakers entry in species order. The instance takes
        /// ownership of them and of every GPU buffer it creates, and stays subscribed to camera
        /// rendering until Dispose.
        /// </summary>
        public Wildlife(Mesh[] meshes)
        {
            if (meshes == null || meshes.Length != MeshMakers.Length)
                throw new ArgumentException($"The wildlife needs {MeshMakers.Length} meshes, one per kind.", nameof(meshes));
            // Missing materials throw here, before any GPU buffer is allocated.
            material = Resources.Load<Material>("Creatures/Wildlife")
                ?? throw new InvalidOperationException("Material Resources/Creatures/Wildlife.mat is missing. Run Torlavex ▸ Setup Project and rebuild the player.");
            impostorMaterial = Resources.Load<Material>("Creatures/WildlifeImpostor")
                ?? throw new InvalidOperationException("Material Resources/Creatures/WildlifeImpostor.mat is missing. Run Torlavex ▸ Setup Project and rebuild the player.");
            // The motion-blurred copies: the same meshes and pose buffers, drawn BlurCopies times each with alpha blending.
            blurMaterial = new Material(material)
            {
                name = "Wildlife blurred wings", renderQueue = 2990 - 1,
            };
            // The blur keyword, alpha blending and no depth writes let the BlurCopies copies of
            // each creature layer over one another and over the scene without hiding each other.
            blurMaterial.EnableKeyword("_WILD_BLUR");
            blurMaterial.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            blurMaterial.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            blurMaterial.SetFloat("_ZWrite", 0);
            // The near impostors use the impostor material with the posed keyword and read
            // explicit NearCreature records from posedBuffer, where the far draw reads the tree
            // and creature buffers.
            posedMaterial = new Material(impostorMaterial) { name = "Wildlife near impostors" };
            posedMaterial.EnableKeyword("_WILD_POSED");
            this.meshes = meshes;
            // The atlas bakes impostor images from these same meshes over later updates; the
            // textures bound below are the ones it fills.
            atlas = new WildlifeAtlas(meshes, material, impostorMaterial);
            // Each kind gets two buffers of NearSlots records, current and previous pose, bound
            // together with the copy count in that kind's own property block.
            for (var kind = 0; kind < Kinds; kind++)
            {
                meshInstances[kind] = new NearCreature[NearSlots];
                meshBuffers[kind] = new GraphicsBuffer(GraphicsBuffer.Target.Structured, NearSlots, NearCreatureBytes) { name = $"Wildlife meshes {kind}" };
                meshPrevious[kind] = new NearCreature[NearSlots];
                meshPreviousBuffers[kind] = new GraphicsBuffer(GraphicsBuffer.Target.Structured, NearSlots, NearCreatureBytes) { name = $"Wildlife meshes {kind}, previous frame" };
                meshBlocks[kind] = new MaterialPropertyBlock();
                meshBlocks[kind].SetBuffer(CreaturesId, meshBuffers[kind]);
                meshBlocks[kind].SetBuffer(PreviousCreaturesId, meshPreviousBuffers[kind]);
                meshBlocks[kind].SetFloat(CopiesId, BlurCopies);
            }
            posedBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, NearSlots, NearCreatureBytes) { name = "Wildlife near impostors" };
            // Strides are bytes per record: 16 × 17 = 272 for a tree, 32 for a creature and 4 for
            // a near flag; each must match the size of the elements SetData is given.
            treeBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxPlants, 16 * 17) { name = "Wildlife trees" };
            creatureBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxCreatures, 32) { name = "Wildlife creatures" };
            nearFlagBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxCreatures, 4) { name = "Wildlife near flags" };
            // Uploads the all-zero flags once, so the far draw sees no near creatures before the
            // first selection.
            nearFlagBuffer.SetData(nearFlags);
            posedBlock.SetBuffer(CreaturesId, posedBuffer);
            posedBlock.SetTexture(AlbedoAtlasId, atlas.Albedo); posedBlock.SetTexture(NormalAtlasId, atlas.Normal);
            posedBlock.SetTexture(SmallAlbedoAtlasId, atlas.SmallAlbedo); posedBlock.SetTexture(SmallNormalAtlasId, atlas.SmallNormal);
            // The far block sees every tree, every creature and the near flags; the flight time
            // and activity history are set on it at each draw.
            farBlock.SetBuffer(WildTreesId, treeBuffer); farBlock.SetBuffer(WildCreaturesId, creatureBuffer);
            farBlock.SetBuffer(NearFlagsId, nearFlagBuffer); farBlock.SetTexture(AlbedoAtlasId, atlas.Albedo); farBlock.SetTexture(NormalAtlasId, atlas.Normal);
            farBlock.SetTexture(SmallAlbedoAtlasId, atlas.SmallAlbedo); farBlock.SetTexture(SmallNormalAtlasId, atlas.SmallNormal);
            // From here on Draw runs at the start of every camera render, so Dispose must be
            // called to unsubscribe.
            RenderPipelineManager.beginCameraRendering += Draw;
        }

        public void Dispose()
        {
            // Unsubscribing first keeps Draw from reaching buffers after they are released.
            RenderPipelineManager.beginCameraRendering -= Draw;
            foreach (var buffer in meshBuffers) buffer.Dispose();
            foreach (var buffer in meshPreviousBuffers) buffer.Dispose();
            posedBuffer.Dispose(); treeBuffer.Dispose(); creatureBuffer.Dispose(); nearFlagBuffer.Dispose(); atlas.Dispose();
            foreach (var mesh in meshes) UnityEngine.Object.Destroy(mesh);
            // Only the two materials this instance created are destroyed; the two loaded from
            // Resources are shared assets.
            UnityEngine.Object.Destroy(blurMaterial); UnityEngine.Object.Destroy(posedMaterial);
        }

        /// <summary>
        /// A diagnostics string; the triangle count is the index count divided by three.
        /// </summary>
        public string MeshSizes()
        {
            var builder = new StringBuilder();
            foreach (var mesh in meshes) builder.Append($"{mesh.name} {mesh.triangles.Length / 3} triangles, {mesh.vertexCount} vertices; ");
            return builder.ToString();
        }

        public void SaveAtlas(string folder) => atlas.Save(folder);

        /// <summary>How many butterflies a plant carries and whether a bird lives in it, richer as the site is restored.</summary>
        public static (int butterflies, bool bird) PerPlant(uint hash, bool tree, float restoration)
        {
            restoration = Mathf.Clamp01(restoration);
            // Restoration 0 gives one butterfly per plant, 0.5 gives two, 1 gives three. Trees get
            // a bird with a chance of 30% rising to 90%; other plants never do.
            var butterflies = 1 + Mathf.RoundToInt(2 * restoration);
            // Each random decision passes its own second argument to Rand with the same plant
            // hash.
            var bird = tree && WildlifeFlight.Rand(hash, 77) < .3f + .6f * restoration;
            return (butterflies, bird);
        }

        /// <summary>A tree bird's species: the introduced birds first, the native honeycreepers growing with restoration.</summary>
        public static uint BirdSpecies(uint seed, float restoration)
        {
            restoration = Mathf.Clamp01(restoration);
            float whiteEye = .6f, dove = .1f, finch = .1f, cardinal = .08f;
            var amakihi = .06f + .06f * restoration;
            var apapane = .01f + .02f * restoration;
            // The weights sum to 0.95 at restoration 0 and 1.03 at 1. Example at restoration 0: a
            // Rand of 0.7 gives pick 0.665; minus 0.6 leaves 0.065, minus 0.1 goes negative, so
            // species 6 is returned.
            var pick = WildlifeFlight.Rand(seed, 9) * (whiteEye + dove + finch + cardinal + amakihi + apapane);
            // Subtracting each weight in turn walks the cumulative ranges; the values returned are
            // the MeshMakers indices of the birds, and whatever is left past the ʻAmakihi range is
            // species 0.
            if ((pick -= whiteEye) < 0) return 5;
            if ((pick -= dove) < 0) return 6;
            if ((pick -= finch) < 0) return 7;
            if ((pick -= cardinal) < 0) return 8;
            if ((pick -= amakihi) < 0) return 1;
            return 0;
        }

        /// <summary>A ground bird for a plant with ground under it, or <see cref="uint.MaxValue"/> for none.</summary>
        public static uint GroundBird(uint hash, bool hasGround, float restoration)
        {
            // Only plants with ground under them qualify, with a 15% chance rising to 30% with
            // restoration; the second roll gives species 6 below 0.45, 8 below 0.75 and 7 above.
            if (!hasGround || WildlifeFlight.Rand(hash, 78) >= .15f + .15f * Mathf.Clamp01(restoration)) return uint.MaxValue;
            var pick = WildlifeFlight.Rand(hash, 79);
            return pick < .45f ? 6u : pick < .75f ? 8u : 7u;
        }

        /// <summary>A butterfly's species by weight, favouring the kinds the plant hosts or feeds.</summary>
        public static uint ButterflySpecies(uint seed, uint hosts, uint nectar = 0)
        {
            // A kind both hosted and fed on counts only the host factor. The base weights total
            // 270; if bit 4 is hosted, kind 4 rises from 13.5 to 54 and the total to 310.5, about
            // 17% of picks instead of 5%.
            float Weight(int i) => ButterflyWeight[i] * (((hosts >> i) & 1) != 0 ? HostFactor : ((nectar >> i) & 1) != 0 ? NectarFactor : 1);
            float total = 0;
            for (var i = 0; i < ButterflyWeight.Length; i++) total += Weight(i);
            var pick = WildlifeFlight.Rand(seed, 3) * total;
            // Kinds with no weight are skipped by the weight > 0 test and never chosen; if float
            // rounding leaves pick at or above zero after the last kind, species 9 is returned.
            for (var i = 0; i < ButterflyWeight.Length; i++)
            {
                var weight = Weight(i);
                if (weight > 0 && (pick -= weight) < 0) return (uint)i;
            }
            return 9;
        }

        /// <summary>Start turning a plant set into creatures; the work is sliced over the following updates.</summary>
        public void SetPlants(IReadOnlyList<Plant> plants, float restoration)
        {
            // Plants past MaxPlants are dropped. The spare arrays keep the list order, so a
            // creature's tree index is the plant's index in the list, not its place in the grid
            // order.
            buildCount = Mathf.Min(plants.Count, MaxPlants);
            buildRestoration = restoration;
            for (var i = 0; i < buildCount; i++)
            {
                var plant = plants[i];
                spareTrees[i] = plant.tree;
                buildHash[i] = plant.hash;
                buildPerchOnly[i] = plant.perchOnly;
                buildTopTaken[i] = false;
                buildBirdTree[i] = plant.birdTree;
                buildHosts[i] = plant.hosts;
                buildNectar[i] = plant.nectar;
                // Example with 30 m cells: a crown at x 45, z -10 is in cell (1, -1) and is keyed
                // (1 + 100000) × 1000000 + (-1 + 100000) = 100001099999.
                gridKeys[i] = GridKey(plant.tree.crown, 0, 0);
                gridOrder[i] = i;
            }
            Array.Sort(gridKeys, gridOrder, 0, buildCount);
            // Calling SetPlants during a build overwrites the spare arrays and starts over; the
            // live flock keeps drawing until a build finishes.
            buildCursor = 0;
            buildCreatures = 0;
            building = true;
        }

        /// <summary>
        /// The longest build slice seen, in milliseconds; nothing here resets it.
        /// </summary>
        public double BuildSliceMs { get; private set; }

        /// <summary>
        /// Works through plants from buildCursor until the time budget runs out, returning with the
        /// build still pending; when the loop ends it swaps the spare arrays in and marks them for
        /// upload. A plant's creatures are all made in one pass, so a slice never leaves a plant
        /// half done.
        /// </summary>
        void ContinuePlants(long started, long budget)
        {
            // Reaching MaxCreatures also ends the loop and completes the build; plants not yet
            // reached then get no creatures.
            while (buildCursor < buildCount && buildCreatures < MaxCreatures)
            {
                var home = buildCursor;
                // Perch-only plants spawn nothing and skip the time check; they serve only as
                // perches for birds of nearby plants.
                if (!buildPerchOnly[home])
                {
                    // The three nearest plants within 30 m, the three nearest bird trees, and the nearest free perch.
                    int near0 = -1, near1 = -1, near2 = -1, bird0 = -1, bird1 = -1, bird2 = -1;
                    // 900 is 30 m squared, so every candidate lies within 30 m; because cells are
                    // 30 m wide, the 3 × 3 cells around the home cell hold every such plant.
                    float nearSq0 = 900, nearSq1 = 900, nearSq2 = 900, birdSq0 = 900, birdSq1 = 900, birdSq2 = 900;
                    var perch = -1;
                    var perchSq = 900f;
                    Vector3 crown = spareTrees[home].crown;
                    for (var dx = -1; dx <= 1; dx++)
                        for (var dz = -1; dz <= 1; dz++)
                        {
                            var key = GridKey(spareTrees[home].crown, dx, dz);
                            // BinarySearch may land anywhere in a run of equal keys, so the index
                            // steps back to the cell's first entry before scanning forward.
                            var at = Array.BinarySearch(gridKeys, 0, buildCount, key);
                            if (at < 0) continue;
                            while (at > 0 && gridKeys[at - 1] == key) at--;
                            for (; at < buildCount && gridKeys[at] == key; at++)
                            {
                                var other = gridOrder[at];
                                if (other == home) continue;
                                var distanceSq = ((Vector3)spareTrees[other].crown - crown).sqrMagnitude;
                                if (distanceSq >= 900) continue;
                                if (buildPerchOnly[other])
                                {
                                    // A perch-only plant counts only while no earlier bird has
                                    // taken it, and the nearest free one wins.
                                    if (distanceSq < perchSq && !buildTopTaken[other]) { perchSq = distanceSq; perch = other; }
                                }
                                else
                                {
                                    // Every ordinary plant counts as a neighbour for butterflies,
                                    // and a bird tree counts as a bird neighbour too.
                                    Insert(other, distanceSq, ref near0, ref nearSq0, ref near1, ref nearSq1, ref near2, ref nearSq2);
                                    if (buildBirdTree[other])
                                        Insert(other, distanceSq, ref bird0, ref birdSq0, ref bird1, ref birdSq1, ref bird2, ref birdSq2);
                                }
                            }
                        }
                    var (butterflies, bird) = PerPlant(buildHash[home], buildBirdTree[home], buildRestoration);
                    for (var i = 0; i < butterflies && buildCreatures < MaxCreatures; i++)
                    {
                        // Each butterfly's seed comes from the plant hash and its number i, and i
                        // is also stored as its spot on the plant.
                        var seed = WildlifeFlight.Pcg(buildHash[home] + (uint)(i * 101));
                        spareCreatures[buildCreatures++] = Make(home, near0, near1, near2, seed, ButterflySpecies(seed, buildHosts[home], buildNectar[home]), (uint)i);
                    }
                    if (bird && buildCreatures < MaxCreatures)
                    {
                        var seed = WildlifeFlight.Pcg(buildHash[home] ^ 45357u);
                        // The perch goes into the first empty bird-neighbour slot, or replaces the
                        // third when all three are filled, and is marked taken for the plants
                        // built later.
                        if (perch >= 0)
                        {
                            buildTopTaken[perch] = true;
                            if (bird0 < 0) bird0 = perch;
                            else if (bird1 < 0) bird1 = perch;
                            else bird2 = perch;
                        }
                        spareCreatures[buildCreatures++] = Make(home, bird0, bird1, bird2, seed, BirdSpecies(seed, buildRestoration));
                    }
                    else if (!buildBirdTree[home] && buildCreatures < MaxCreatures)
                    {
                        // Reached when no tree bird was made: a bird tree that missed its roll
                        // gets nothing, while another plant may get a ground bird linked to its
                        // butterfly neighbours; ground0.w above zero counts as ground under the
                        // plant.
                        var species = GroundBird(buildHash[home], spareTrees[home].ground0.w > 0, buildRestoration);
                        if (species != uint.MaxValue)
                            spareCreatures[buildCreatures++] = Make(home, near0, near1, near2, WildlifeFlight.Pcg(buildHash[home] ^ 27918u), species);
                    }
                    // The budget is checked only after a whole plant, and the cursor moves past
                    // that plant before returning, so the next slice does not build it again.
                    if (Stopwatch.GetTimestamp() - started > budget)
                    {
                        buildCursor++;
                        return;
                    }
                }
                buildCursor++;
            }
            (trees, spareTrees) = (spareTrees, trees);
            (creatures, spareCreatures) = (spareCreatures, creatures);
            // Reached only when the build is complete: the finished arrays are live, the old ones
            // become the spares, and nextNearSelect 0 forces the next update to pick the near set
            // from the new creatures.
            treeCount = buildCount;
            creatureCount = buildCreatures;
            building = false;
            dataDirty = true;
            nextNearSelect = 0;
        }

        /// <summary>
        /// dx and dz pick a neighbouring cell. Each cell index is offset by 100000 so it stays
        /// positive, and x is scaled by 1000000, so sorting the keys groups each cell's plants
        /// together.
        /// </summary>
        static long GridKey(Vector4 crown, int dx, int dz) =>
            (Mathf.FloorToInt(crown.x / 30) + dx + 100000L) * 1000000L + Mathf.FloorToInt(crown.z / 30) + dz + 100000L;

        /// <summary>
        /// Keeps the three smallest distances in ascending order, shifting the others down. Example
        /// with slots at 4, 9 and 900: a distance of 6 lands in the middle, giving 4, 6, 9. Slots
        /// start at -1 with 900, and an empty one stays -1.
        /// </summary>
        static void Insert(int index, float distanceSq, ref int n0, ref float d0, ref int n1, ref float d1, ref int n2, ref float d2)
        {
            if (distanceSq < d0)
            {
                n2 = n1; d2 = d1;
                n1 = n0; d1 = d0;
                n0 = index; d0 = distanceSq;
                return;
            }
            if (distanceSq < d1)
            {
                n2 = n1; d2 = d1;
                n1 = index; d1 = distanceSq;
                return;
            }
            if (distanceSq < d2) { n2 = index; d2 = distanceSq; }
        }

        /// <summary>
        /// Because Insert fills neighbour slots in order, count comes out as 1 for the home plant
        /// plus the number of neighbours found, at most 4.
        /// </summary>
        static WildlifeFlight.Creature Make(int home, int first, int second, int third, uint seed, uint species, uint spot = 0)
        {
            var creature = new WildlifeFlight.Creature { tree0 = (uint)home, seed = seed, species = species, count = 1, spot = spot };
            if (first >= 0) { creature.tree1 = (uint)first; creature.count = 2; }
            if (second >= 0) { creature.tree2 = (uint)second; creature.count = 3; }
            if (third >= 0) { creature.tree3 = (uint)third; creature.count = 4; }
            return creature;
        }

        /// <summary>Advance the flock to a time: continue any plant build, reselect the near creatures and place
        /// them, the owl, the arrival, the event and review creatures for drawing.</summary>
        public void Update(float now, Camera camera, float dusk, float dayActivity, Vector3 owlAnchor, Func<float, float, float> groundY)
        {
            var started = Stopwatch.GetTimestamp();
            // Previous poses are evaluated only with both the launch setting and active temporal
            // antialiasing; otherwise each pose doubles as its own previous one.
            needMotion = MotionVectors && TemporalAntialiasing.Current != default;
            // The previous instant falls back to now when time runs backwards or jumps by more
            // than 0.25 s, so a seek or a pause gives no motion streaks.
            previousTime = float.IsNaN(time) || now < time || now - time > .25f ? now : time;
            time = now;
            history.Record(now, dayActivity);
            // Clamped to between 1/120 and 1/30 s, so a 50 ms hitch counts as 33 ms.
            frameSeconds = Mathf.Clamp(UnityEngine.Time.smoothDeltaTime, 1f / 120, 1f / 30);
            Shader.SetGlobalFloat(FrameSecondsId, frameSeconds);
            // One atlas step per update until the atlas is ready; BakeAtlas can take several at
            // once.
            if (!atlas.Ready)
            {
                atlas.Step();
                if (atlas.Ready)
                    Debug.Log($"Wildlife: impostor atlas ready at frame {UnityEngine.Time.frameCount}, {UnityEngine.Time.realtimeSinceStartup:0.00} s.");
            }
            if (building)
            {
                // Stopwatch.Frequency / 5000 ticks is 0.2 ms of building per update. started is
                // then reset, so UpdateMs leaves out the build slice.
                ContinuePlants(started, Stopwatch.Frequency / 5000);
                BuildSliceMs = Math.Max(BuildSliceMs, (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
                started = Stopwatch.GetTimestamp();
            }
            // Uploads only the filled range, once after each build swap.
            if (dataDirty)
            {
                dataDirty = false;
                if (treeCount > 0) treeBuffer.SetData(trees, 0, 0, treeCount);
                if (creatureCount > 0) creatureBuffer.SetData(creatures, 0, 0, creatureCount);
            }
            var cameraPosition = camera.transform.position;
            footing = new WildlifeFlight.Footing(groundY, DrawnGround.Circle);
            // The near set is picked again every 0.25 s, or at once when the camera has moved more
            // than 5 m from where it was last picked (25 is 5 squared).
            if (time >= nextNearSelect || (cameraPosition - nearCenter).sqrMagnitude > 25)
            {
                nextNearSelect = time + .25f;
                nearCenter = cameraPosition;
                var found = 0;
                for (var i = 0; i < creatureCount; i++)
                {
                    var distanceSq = ((Vector3)trees[creatures[i].tree0].crown - cameraPosition).sqrMagnitude;
                    if (distanceSq >= NearRadius * NearRadius) continue;
                    nearKeys[found] = distanceSq;
                    nearOrder[found] = i;
                    found++;
                }
                // Only when more than MaxNear qualify are they sorted by distance and cut to the
                // nearest 128; otherwise the near set keeps creature index order.
                if (found > MaxNear)
                {
                    Array.Sort(nearKeys, nearOrder, 0, found);
                    found = MaxNear;
                }
                // With GpuOnly nothing is near, and every creature is left to the far draw.
                if (GpuOnly) found = 0;
                // The old flags are cleared before the new ones are set, so a creature that stays
                // in the set ends flagged.
                for (var i = 0; i < nearCount; i++) nearFlags[near[i]] = 0;
                nearCount = found;
                Array.Copy(nearOrder, near, found);
                for (var i = 0; i < nearCount; i++) nearFlags[near[i]] = 1;
                flagsDirty = true;
            }
            if (flagsDirty)
            {
                flagsDirty = false;
                // At least one entry is uploaded even when the flock is empty.
                nearFlagBuffer.SetData(nearFlags, 0, 0, Mathf.Max(1, creatureCount));
            }
            // Metres per pixel at one metre of distance: with a 60° field of view and 1080 pixels,
            // 2 × tan 30° / 1080 ≈ 0.00107.
            var pixelAngle = 2 * Mathf.Tan(camera.fieldOfView * .5f * Mathf.Deg2Rad) / Mathf.Max(1, camera.pixelHeight);
            for (var kind = 0; kind < Kinds; kind++)
            {
                meshCounts[kind] = 0;
                meshBlurred[kind] = false;
            }
            posedCount = 0;
            birdCount = butterflyCount = 0;
            // Each near creature is evaluated at the current instant, and again at previousTime
            // only when motion is needed and the two instants differ.
            for (var i = 0; i < nearCount; i++)
            {
                ref var creature = ref creatures[near[i]];
                var pose = WildlifeFlight.Evaluate(creature, trees, time, history, footing);
                var bird = WildlifeFlight.IsBird(creature.species);
                if (bird) birdCount++; else butterflyCount++;
                // Only moving creatures, or resting ones flapping above 0.2, are reported to the
                // power budget.
                if (!pose.resting || pose.flap > .2f)
                    PowerBudget.NoteMotion(pose.position, pose.resting ? RestingSpeedForBudget : FlightSpeedForBudget,
                        bird ? BirdSizeForBudget : ButterflySizeForBudget, bird ? "bird" : "butterfly");
                var before = !needMotion || previousTime == time ? pose : WildlifeFlight.Evaluate(creature, trees, previousTime, history, footing);
                Place(Near(pose, creature.species), Near(before, creature.species), cameraPosition, pixelAngle);
            }
            // The owl is out while dusk is above 0.05 or until OwlShownUntil; HideOwl keeps its
            // pose updating but leaves it unplaced.
            owlOut = dusk > .05f || time < OwlShownUntil;
            owlVisible = owlOut && !HideOwl;
            if (owlOut)
            {
                // The perches near the anchor are recomputed only after SetOwlPerches or when the
                // anchor moves, not on every update.
                if (owlPerchesDirty || owlAnchor != owlPerchAnchor)
                {
                    owlPerchesDirty = false;
                    owlPerchAnchor = owlAnchor;
                    OwlFlight.Near(owlPerches, owlAnchor, owlNear);
                }
                owl = OwlFlight.Pose(time, owlNear, owlAnchor, groundY, frameSeconds, OwlVisit);
                if (owlVisible)
                {
                    PowerBudget.NoteMotion(owl.position, FlightSpeedForBudget, OwlSizeForBudget, "owl");
                    Place(owl, !needMotion || previousTime == time ? owl : OwlFlight.Pose(previousTime, owlNear, owlAnchor, groundY, frameSeconds, OwlVisit),
                        cameraPosition, pixelAngle);
                    // A landing counts once, on the update whose interval from previousTime to
                    // time crosses the visit's landing instant, and only while the owl is drawn.
                    if (OwlVisit is { } visit && previousTime < visit.Landed && time >= visit.Landed) OwlLandings++;
                }
            }
            if (arrivalOn)
            {
                var bird = WildlifeFlight.IsBird((uint)arrival.species);
                if (bird) birdCount++; else butterflyCount++;
                if (arrival.resting < .5f || arrival.flap > .2f)
                    PowerBudget.NoteMotion(arrival.position, arrival.resting > .5f ? RestingSpeedForBudget : FlightSpeedForBudget,
                        bird ? BirdSizeForBudget : ButterflySizeForBudget, bird ? "bird" : "butterfly");
                // Comparing the counts before and after Place shows where the arrival went;
                // neither grows when it is within 0.3 m of the camera or its slots are full.
                var kind = Mathf.Clamp((int)arrival.species, 0, Kinds - 1);
                var meshesBefore = meshCounts[kind];
                var posedBefore = posedCount;
                Place(arrival, arrivalBefore, cameraPosition, pixelAngle);
                ArrivalDraw = (meshCounts[kind] > meshesBefore, posedCount > posedBefore, Vector3.Distance(arrival.position, cameraPosition));
            }
            for (var i = 0; i < eventNow.Count; i++)
            {
                var creature = eventNow[i];
                var bird = WildlifeFlight.IsBird((uint)creature.species);
                if (bird) birdCount++; else butterflyCount++;
                if (creature.resting < .5f || creature.flap > .2f)
                {
                    // Species 2 is the owl, reported with the owl's size.
                    var isOwl = creature.species == 2;
                    PowerBudget.NoteMotion(creature.position, creature.resting > .5f ? RestingSpeedForBudget : FlightSpeedForBudget,
                        isOwl ? OwlSizeForBudget : bird ? BirdSizeForBudget : ButterflySizeForBudget, isOwl ? "owl" : bird ? "bird" : "butterfly");
                }
                Place(creature, eventBefore[i], cameraPosition, pixelAngle);
            }
            // Except in BySize mode, review creatures skip the distance test: Impostor adds each
            // to the near-impostor buffer once the atlas is ready, and Mesh adds each to its
            // kind's mesh buffer.
            for (var i = 0; i < review.Count; i++)
            {
                var creature = review[i];
                var previous = i < reviewPrevious.Count ? reviewPrevious[i] : creature;
                var kind = (int)creature.species;
                if (ReviewMode == ReviewDraw.BySize)
                    Place(creature, previous, cameraPosition, pixelAngle);
                else if (ReviewMode == ReviewDraw.Impostor)
                {
                    if (atlas.Ready && posedCount < posed.Length) posed[posedCount++] = creature;
                }
                else if (meshCounts[kind] < meshInstances[kind].Length)
                {
                    meshPrevious[kind][meshCounts[kind]] = previous;
                    meshInstances[kind][meshCounts[kind]++] = creature;
                    if (creature.exposure * creature.flap > .12f) meshBlurred[kind] = true;
                }
            }
            // Warm-up: one unseen mesh and one all but transparent near impostor of every kind, so their shaders are ready.
            warming = warmupFrames > 0;
            if (warming)
            {
                warmupFrames--;
                for (var kind = 0; kind < Kinds; kind++)
                {
                    // Placed 100 km below the camera at scale 0, so the mesh draw is issued but
                    // shows nothing; marking the kind blurred runs the blur pass as well.
                    var offscreen = new NearCreature { species = kind, position = cameraPosition - Vector3.up * 100000, scale = 0, flap = 1, exposure = 1, fade = 1 };
                    if (meshCounts[kind] < meshInstances[kind].Length)
                    {
                        meshPrevious[kind][meshCounts[kind]] = offscreen;
                        meshInstances[kind][meshCounts[kind]++] = offscreen;
                    }
                    meshBlurred[kind] = true;
                    // The impostor sits 4 m in front of the camera at fade 0.0015, drawn but
                    // practically transparent.
                    var faint = offscreen;
                    faint.position = cameraPosition + camera.transform.forward * 4;
                    faint.scale = 1;
                    faint.fade = .0015f;
                    if (posedCount < posed.Length) posed[posedCount++] = faint;
                }
            }
            // The first time the atlas is ready, warmupFrames goes back to three, so warm-up
            // creatures are placed again now that impostors can draw.
            if (atlas.Ready && !atlasWarmed)
            {
                atlasWarmed = true;
                warmupFrames = 3;
            }
            // Only kinds with something placed are uploaded, and Draw skips the same kinds, so
            // stale buffer contents are never drawn.
            for (var kind = 0; kind < Kinds; kind++)
            {
                if (meshCounts[kind] == 0) continue;
                meshBuffers[kind].SetData(meshInstances[kind], 0, 0, meshCounts[kind]);
                meshPreviousBuffers[kind].SetData(meshPrevious[kind], 0, 0, meshCounts[kind]);
            }
            if (posedCount > 0) posedBuffer.SetData(posed, 0, 0, posedCount);
            // The sum and count feed TakeUpdateMean; UpdateMsMax, like BuildSliceMs, is never
            // reset here.
            UpdateMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            updateSum += UpdateMs;
            updateCount++;
            UpdateMsMax = Math.Max(UpdateMsMax, UpdateMs);
        }

        public int NearCount => nearCount;
        public int MeshCount { get { var n = 0; foreach (var c in meshCounts) n += c; return n; } }
        // How many birds and butterflies were placed this update among the near creatures, the arrival and the
        // event creatures: one entry per creature, however many wings it has.
        public int BirdCount => birdCount;
        public int ButterflyCount => butterflyCount;
        public bool AtlasReady => atlas.Ready;
        public int CreatureCount => creatureCount;
        public double UpdateMs { get; private set; }
        public double UpdateMsMax { get; private set; }

        /// <summary>(mean milliseconds, update count) since the last call.</summary>
        public (double mean, int count) TakeUpdateMean()
        {
            // The mean is 0 when no update ran since the last call.
            var result = (updateCount > 0 ? updateSum / updateCount : 0, updateCount);
            updateSum = 0; updateCount = 0;
            return result;
        }
        double updateSum; int updateCount;

        /// <summary>Overrides the distance test in both directions: true draws meshes only, false near impostors only.</summary>
        public bool? ForceMesh { get; set; }

        /// <summary>
        /// Chooses how Update places review creatures: by their pixel size, or forced to the mesh
        /// or the near-impostor buffer.
        /// </summary>
        public enum ReviewDraw { Mesh, Impostor, BySize }
        public ReviewDraw ReviewMode { get; set; }
        /// <summary>
        /// Takes effect at the next near selection, at most 0.25 s later; from then on every
        /// creature, however close, is left to the far draw.
        /// </summary>
        public bool GpuOnly { get; set; }

        /// <summary>The flight buffer against the GPU's own evaluation of the same records, at the current instant,
        /// over the full creature buffer.</summary>
        public string SyncCheck()
        {
            // Runs synchronously: it dispatches the kernel, reads the output back and compares. It
            // refuses while new creature data awaits upload, since the GPU buffers would still
            // hold the previous flock.
            var compute = Resources.Load<ComputeShader>("Creatures/WildlifeSync");
            if (compute == null) return "sync check: Resources/Creatures/WildlifeSync.compute is missing";
            if (creatureCount == 0) return "sync check: no creatures";
            if (dataDirty) return "sync check: creature data not uploaded yet";
            // Three float4s per creature: position and yaw, then wing and flap in z and w, then
            // phase in x and resting in z.
            using var output = new GraphicsBuffer(GraphicsBuffer.Target.Structured, creatureCount * 3, 16);
            using var historyBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxNear, 4);
            historyBuffer.SetData(history.samples);
            var kernel = compute.FindKernel("Evaluate");
            compute.SetBuffer(kernel, WildTreesId, treeBuffer);
            compute.SetBuffer(kernel, WildCreaturesId, creatureBuffer);
            compute.SetBuffer(kernel, "_WildOut", output);
            compute.SetBuffer(kernel, "_WildHistoryBuffer", historyBuffer);
            compute.SetFloat(WildTimeId, time);
            compute.SetFloat(HistoryLatestId, (float)history.Latest);
            compute.SetFloat(ActivityId, history.Current);
            compute.SetInt("_WildCount", creatureCount);
            var ground = DrawnGround.Circle;
            compute.SetVector(NearGroundId, ground);
            var footingNow = new WildlifeFlight.Footing(null, ground); // flat level without a world, as the compute path is
            // One thread group per 64 creatures, rounded up, so 130 creatures need 3 groups.
            compute.Dispatch(kernel, (creatureCount + 63) / 64, 1, 1);
            var data = new Vector4[creatureCount * 3];
            output.GetData(data);
            float maximum = 0, maximumYaw = 0, maximumWing = 0, maximumFlap = 0, maximumPhase = 0;
            var worst = -1;
            var mismatch = 0;
            for (var i = 0; i < creatureCount; i++)
            {
                var pose = WildlifeFlight.Evaluate(creatures[i], trees, time, history, footingNow);
                var distance = (pose.position - (Vector3)data[i * 3]).magnitude;
                if (distance > maximum) { maximum = distance; worst = i; }
                maximumYaw = Mathf.Max(maximumYaw, Mathf.Abs(Mathf.DeltaAngle(pose.yaw * Mathf.Rad2Deg, data[i * 3].w * Mathf.Rad2Deg)));
                maximumWing = Mathf.Max(maximumWing, Mathf.Abs(pose.wing - data[i * 3 + 1].z));
                maximumFlap = Mathf.Max(maximumFlap, Mathf.Abs(pose.flap - data[i * 3 + 1].w));
                if (pose.flap > 0)
                {
                    // the phase is in cycles, so the distance wraps around
                    var phaseDistance = Mathf.Abs(pose.phase - data[i * 3 + 2].x);
                    // Example: 0.95 against 0.05 differs by 0.9, which counts as 0.1 cycles.
                    maximumPhase = Mathf.Max(maximumPhase, Mathf.Min(phaseDistance - Mathf.Floor(phaseDistance), 1 - (phaseDistance - Mathf.Floor(phaseDistance))));
                }
                // The GPU's resting value counts as resting above 0.5.
                if (pose.resting != data[i * 3 + 2].z > 0.5f) mismatch++;
            }
            return FormattableString.Invariant($"sync check at {time:0.00} s, {creatureCount} creatures: position {maximum * 100:0.000} cm (creature {worst}), heading {maximumYaw:0.000}°, wing {maximumWing:0.0000}, flap {maximumFlap:0.0000}, phase {maximumPhase:0.0000} cycles, resting mismatches {mismatch}");
        }

        NearCreature Near(in WildlifeFlight.Pose p, uint species) => ToNear(p, species, frameSeconds);
        /// <summary>
        /// Always sets scale 1 and fade 1; Place lowers fade for impostors in the handover band.
        /// Species and resting are stored as floats, resting as 1 or 0, and exposure comes from the
        /// wing rate and the frame time.
        /// </summary>
        public static NearCreature ToNear(in WildlifeFlight.Pose p, uint species, float frameSeconds) => new()
        {
            position = p.position, yaw = p.yaw, pitch = p.pitch, bank = p.bank, scale = 1,
            species = species, wing = p.wing, flap = p.flap, phase = p.phase, rate = p.rate,
            look = p.look, nod = p.nod, tail = p.tail, fan = p.fan, flick = p.flick, crouch = p.crouch, fluff = p.fluff, legs = p.legs, posture = p.posture,
            exposure = WildlifeFlight.Exposure(p.rate, frameSeconds), fade = 1,
            resting = p.resting ? 1 : 0, bob = p.bob, step = p.step, stride = p.stride,
            ground = WildlifeFlight.PackGround(p.groundAhead, p.groundRight),
        };
        /// <summary>
        /// Sends one creature to its kind's mesh buffer, the near-impostor buffer or both, by the
        /// pixels its kind's tile spans. Example with a 0.3 m tile and 0.00107: at 10 m it spans 28
        /// pixels, mesh only; at 12 m it spans 23.4, so both are drawn and the impostor fades to
        /// about 0.73.
        /// </summary>
        void Place(NearCreature creature, NearCreature previous, Vector3 camera, float pixelAngle)
        {
            var kind = Mathf.Clamp((int)creature.species, 0, Kinds - 1);
            var distance = Vector3.Distance(creature.position, camera);
            if (distance < RestingSpeedForBudget && ForceMesh is null) return; // inside the lens: nothing, not the nearest mesh

            var pixels = WildlifeFlight.TileMeters[kind] / Mathf.Max(distance * pixelAngle, 1e-6f);
            var butterfly = WildlifeFlight.IsButterfly((uint)kind);
            var meshFrom = butterfly ? ButterflyMeshFrom : MeshFrom;
            var meshTo = butterfly ? ButterflyMeshTo : MeshTo;
            // ForceMesh true gives mesh only and false impostor only; null lets the pixel size
            // decide, and the two ranges overlap between From and To.
            var showMesh = ForceMesh ?? (pixels >= meshFrom);
            var showPosed = ForceMesh.HasValue ? !ForceMesh.Value : pixels < meshTo;
            // The first mesh and first impostor of each kind are logged once each, outside
            // warm-up; bit 1 records a mesh and bit 2 an impostor.
            if (!warming && (showMesh || showPosed) && (firstDrawn[kind] & (showMesh ? 1 : 2)) == 0)
            {
                firstDrawn[kind] |= showMesh ? 1 : 2;
                var (x, y) = SiteFrame.FromUnity(camera);
                Debug.Log(FormattableString.Invariant($"Wildlife: first {(showMesh ? "mesh" : "near impostor")} of species {kind} at frame {UnityEngine.Time.frameCount}, camera ({x:0.0}, {y:0.0})."));
            }
            if (showMesh && meshCounts[kind] < meshInstances[kind].Length)
            {
                meshPrevious[kind][meshCounts[kind]] = previous;
                meshInstances[kind][meshCounts[kind]++] = creature;
                // One creature whose exposure × flap exceeds 0.12 makes every mesh of its kind
                // draw blurred copies this update.
                if (creature.exposure * creature.flap > .12f) meshBlurred[kind] = true;
            }
            // Impostors are dropped while the atlas bakes, leaving the mesh alone.
            if (showPosed && atlas.Ready && posedCount < posed.Length)
            {
                // Fade falls along a smoothstep from 1 at meshFrom pixels to 0 at meshTo, so the
                // impostor fades out as the mesh takes over.
                creature.fade = ForceMesh.HasValue ? 1 : 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(meshFrom, meshTo, pixels));
                posed[posedCount++] = creature;
            }
        }

        // The first near creature of a kind, for the probes.
        readonly List<NearCreature> review = new(), reviewPrevious = new();
        /// <summary>
        /// Prefers a flying species-3 butterfly, then any flying butterfly. All three probes search
        /// only the near set and return the creature's position and its home crown.
        /// </summary>
        public (Vector3 position, Vector3 target)? FlyingButterfly => Find(false, false, 3) ?? Find(false, false);
        public (Vector3 position, Vector3 target)? FlyingBird => Find(true, false);
        public (Vector3 position, Vector3 target)? PerchedBird => Find(true, true);
        public Vector3? OwlPosition => owlVisible ? owl.position : null;
        public NearCreature? Owl => owlVisible ? owl : null;
        readonly List<OwlFlight.Perch> owlPerches = new(), owlNear = new();
        bool owlPerchesDirty;
        Vector3 owlPerchAnchor;
        /// <summary>Replace the owl's perch set; the perches near its anchor are picked again at the next update.</summary>
        public void SetOwlPerches(IEnumerable<OwlFlight.Perch> perches)
        { owlPerches.Clear(); owlPerches.AddRange(perches); owlPerchesDirty = true; }
        public int OwlPerchCount => owlNear.Count;
        /// <summary>A visit the owl flies to.</summary>
        public OwlFlight.Visit? OwlVisit { get; set; }
        /// <summary>How many visit landings the drawn owl has passed.</summary>
        public int OwlLandings { get; private set; }
        (Vector3 position, Vector3 target)? Find(bool bird, bool resting, uint? species = null)
        {
            // Poses are evaluated in near-set order, and the first match is returned; null means
            // no near creature matches.
            for (var i = 0; i < nearCount; i++)
            {
                var creature = creatures[near[i]];
                if (WildlifeFlight.IsBird(creature.species) != bird) continue;
                if (species.HasValue && creature.species != species.Value) continue;
                var pose = WildlifeFlight.Evaluate(creature, trees, time, history, footing);
                if (pose.resting == resting)
                    return (pose.position, trees[creature.tree0].crown);
            }
            return null;
        }

        /// <summary>The instant the last update evaluated at.</summary>
        public float Time => time;
        /// <summary>A creature's evaluated pose at any instant, for callers that follow a recorded creature.</summary>
        public bool TryPose(int creature, float at, out WildlifeFlight.Pose pose)
        {
            // pose stays default for an index outside the current flock; any instant can be asked,
            // using the current footing and history.
            pose = default;
            if (creature < 0 || creature >= creatureCount) return false;
            pose = WildlifeFlight.Evaluate(creatures[creature], trees, at, history, footing);
            return true;
        }
        public int NearIndex(int n) => n < 0 || n >= nearCount ? -1 : near[n];
        public uint SpeciesOf(int creature) => creature < 0 || creature >= creatureCount ? uint.MaxValue : creatures[creature].species;
        public Vector3 HomeOf(int creature) => creature < 0 || creature >= creatureCount ? default : trees[creatures[creature].tree0].crown;
        /// <summary>The first near bird, or -1.</summary>
        public int FirstNearBird()
        {
            for (var i = 0; i < nearCount; i++)
            {
                var species = creatures[near[i]].species;
                if (WildlifeFlight.IsBird(species)) return near[i];
            }
            return -1;
        }
        /// <summary>
        /// Per kind, bit 1 once a mesh and bit 2 once a near impostor has been logged.
        /// </summary>
        readonly int[] firstDrawn = new int[Kinds];

        /// <summary>
        /// Runs at every camera render; only game cameras that see the layer get draws, and they
        /// draw whatever the last Update left in the buffers.
        /// </summary>
        void Draw(ScriptableRenderContext context, Camera camera)
        {
            if (Hidden || camera.cameraType != CameraType.Game || (camera.cullingMask & (1 << layer)) == 0) return;
            // Set per camera, since cameras can differ in field of view and pixel height.
            Shader.SetGlobalFloat(PixelAngleId, 2 * Mathf.Tan(camera.fieldOfView * .5f * Mathf.Deg2Rad) / Mathf.Max(1, camera.pixelHeight));
            // Bounds 20 km wide around the camera keep these procedural draws from being culled.
            var bounds = new Bounds(camera.transform.position, Vector3.one * 20000);
            RenderParams Params(Material m, MaterialPropertyBlock block, bool motion = false, bool shadow = false) => new(m)
            {
                worldBounds = bounds, shadowCastingMode = shadow ? ShadowCastingMode.On : ShadowCastingMode.Off, receiveShadows = true,
                camera = camera, matProps = block, layer = layer,
                motionVectorMode = motion && MotionVectors ? MotionVectorGenerationMode.Object : MotionVectorGenerationMode.Camera,
            };
            // Submesh 0 and submesh 1 each get an instanced draw with object motion vectors; the
            // blur pass redraws submesh 1 only, BlurCopies instances per creature, with camera
            // motion vectors.
            for (var kind = 0; kind < Kinds; kind++)
            {
                if (meshCounts[kind] == 0) continue;
                var mesh = meshes[kind];
                // Only the geese cast shadows, and not while the site warm-up skips shadow draws.
                var casts = WildlifeFlight.IsGoose((uint)kind) && !SiteWarmup.SkipShadowDraws;
                Graphics.RenderMeshPrimitives(Params(material, meshBlocks[kind], motion: true, shadow: casts), mesh, 0, meshCounts[kind]);
                Graphics.RenderMeshPrimitives(Params(material, meshBlocks[kind], motion: true, shadow: casts), mesh, 1, meshCounts[kind]);
                if (meshBlurred[kind])
                    Graphics.RenderMeshPrimitives(Params(blurMaterial, meshBlocks[kind]), mesh, 1, meshCounts[kind] * BlurCopies);
            }
            if (!atlas.Ready && !warming) return; // atlas still baking: only the meshes are drawn
            // Six vertices per instance: two triangles for each impostor.
            if (posedCount > 0)
                Graphics.RenderPrimitives(Params(posedMaterial, posedBlock), MeshTopology.Triangles, 6, posedCount);
            // During warm-up before the atlas is ready, the far draw still runs but is told to
            // draw nothing.
            farBlock.SetFloat(DrawNoneId, atlas.Ready ? 0 : 1);
            // At least one instance is drawn, so warm-up issues the far draw even without
            // creatures.
            if (creatureCount > 0 || warming)
            {
                farBlock.SetFloat(WildTimeId, time);
                farBlock.SetFloat(ActivityId, history.Current);
                farBlock.SetFloatArray(HistoryId, history.samples);
                farBlock.SetFloat(HistoryLatestId, (float)history.Latest);
                Graphics.RenderPrimitives(Params(impostorMaterial, farBlock), MeshTopology.Triangles, 6, Mathf.Max(1, creatureCount));
            }
        }

        /// <summary>The mesh of each kind, indexed by species.</summary>
        public static readonly Func<Mesh>[] MeshMakers =
        {
            () => WildlifeMeshes.Bird(WildlifeMeshes.ApapaneShape, "ʻApapane"),
            () => WildlifeMeshes.Bird(WildlifeMeshes.AmakihiShape, "ʻAmakihi"),
            () => WildlifeMeshes.Owl(),
            () => WildlifeMeshes.Butterfly(true),
            () => WildlifeMeshes.Butterfly(false),
            () => WildlifeMeshes.Bird(WildlifeMeshes.WhiteEyeShape, "Warbling white-eye"),
            () => WildlifeMeshes.Bird(WildlifeMeshes.DoveShape, "Zebra dove"),
            () => WildlifeMeshes.Bird(WildlifeMeshes.FinchShape, "Saffron finch"),
            () => WildlifeMeshes.Bird(WildlifeMeshes.CardinalShape, "Yellow-billed cardinal"),
            () => WildlifeMeshes.Butterfly(WildlifeMeshes.ButterflyOf(9)),
            () => WildlifeMeshes.Butterfly(WildlifeMeshes.ButterflyOf(10)),
            () => WildlifeMeshes.Butterfly(WildlifeMeshes.ButterflyOf(11)),
            () => WildlifeMeshes.Butterfly(WildlifeMeshes.ButterflyOf(12)),
            () => WildlifeMeshes.Butterfly(WildlifeMeshes.ButterflyOf(13)),
            () => WildlifeMeshes.Butterfly(WildlifeMeshes.ButterflyOf(14)),
            () => WildlifeMeshes.Butterfly(WildlifeMeshes.ButterflyOf(15)),
            () => WildlifeMeshes.Butterfly(WildlifeMeshes.ButterflyOf(16)),
            () => WildlifeMeshes.Butterfly(WildlifeMeshes.ButterflyOf(17)),
            () => WildlifeMeshes.Butterfly(WildlifeMeshes.ButterflyOf(18)),
            () => WildlifeMeshes.Butterfly(WildlifeMeshes.ButterflyOf(19)),
            () => WildlifeMeshes.Goose(WildlifeMeshes.NeneShape, "Nēnē"),
            () => WildlifeMeshes.Goose(WildlifeMeshes.GoslingShape, "Nēnē gosling"),
        };

        /// <summary>The base weight of each butterfly kind, by species; zero for the kinds that are not butterflies.</summary>
        public static readonly float[] ButterflyWeight = { 0, 0, 0, 13.5f, 13.5f, 0, 0, 0, 0, 78, 44, 32, 23, 16, 14, 14, 8, 6, 5, 3 };

        /// <summary>
        /// 28 four-byte floats, three for position and twenty-five scalars, make the 112 bytes of
        /// NearCreatureBytes; the fields are uploaded in declaration order as the record the GPU
        /// buffers hold.
        /// </summary>
        public struct NearCreature
        {
            public Vector3 position;
            /// <summary>
            /// species is stored as a float; Update and Place cast it back to an int kind.
            /// </summary>
            public float yaw, pitch, bank, scale, species;
            public float wing, flap, phase, rate;
            public float look, nod, tail, fan, flick, crouch, fluff, legs, posture;
            /// <summary>
            /// resting is 1 or 0 as ToNear sets it, fade scales the impostor's visibility, and
            /// ground holds groundAhead and groundRight packed by WildlifeFlight.PackGround.
            /// </summary>
            public float exposure, fade, resting, bob, step, stride, ground;
        }

        /// <summary>
        /// One plant as SetPlants reads it: hash seeds its creatures, tree goes into the tree
        /// buffer, birdTree allows a tree bird and bird-neighbour use, hosts and nectar are
        /// butterfly bitmasks, and perchOnly makes it a perch that spawns nothing.
        /// </summary>
        public struct Plant
        {
            public uint hash;
            public WildlifeFlight.Tree tree;
            public bool birdTree;
            public uint hosts;
            public uint nectar;
            public bool perchOnly;
        }
    }
}
