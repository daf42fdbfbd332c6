using System;
using System.Collections.Generic;
using System.Text;
using Torlavex.Play;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Character
{
    /// <summary>
    /// Visual host for production Cast members on figure materials. It keeps
    /// the Mixamo clips on the authored skeleton, then layers the shared
    /// finish: subsurface skin, body-mask cloth weave, fiber hair, and
    /// physical eyes.
    /// </summary>
    public sealed partial class CastCharacterRig : IDisposable
    {
        /// <summary>
        /// CreateMaterial enables this keyword when a key asks for studio light and disables it
        /// otherwise. StudioLight is part of MaterialKey, so the studio and gameplay looks are
        /// always separate pooled materials, and SetStudioLight swaps between them instead of
        /// toggling one material.
        /// </summary>
        public const string StudioLightKeyword = "_STUDIO_LIGHT";

        /// <summary>
        /// These shaders are loaded through Resources on first use and reused by later Create
        /// calls. A shader passed to Create is used as given and is never written into these
        /// caches. The strand shader is loaded only when a strand hair prefab is detected.
        /// </summary>
        private static Shader cachedFigureShader;
        private static Shader cachedFringeShader;
        private static Shader cachedStrandShader;
        /// <summary>
        /// This rig holds one pool reference for each of these materials, and entry i belongs to
        /// materialKeys[i]. Renderers refer to entries by index through rendererMaterialSlots, so
        /// the three must stay aligned when SetStudioLight replaces entries in place.
        /// </summary>
        private readonly List<Material> ownedMaterials;
        /// <summary>
        /// Keys that match ownedMaterials one for one. Dispose and the Create failure path release
        /// exactly these keys, once per entry, so a key that appears twice was also acquired twice.
        /// </summary>
        private readonly List<MaterialKey> materialKeys;
        /// <summary>
        /// For each entry of Renderers, the index into ownedMaterials that it draws with.
        /// SetStudioLight reapplies materials through this map.
        /// </summary>
        private readonly int[] rendererMaterialSlots;
        /// <summary>
        /// Kept so SetStudioLight can pass ConfigureRenderer the same per-render matrix setting
        /// that Create used.
        /// </summary>
        private readonly bool forceMatrixRecalcPerRender;
        private readonly string reportedTextureFailureKey;

        /// <summary>
        /// Cache for ResolveMotion: the last motion id and what was derived from it.
        /// hasCachedMotion starts false, so the first call classifies even a null id.
        /// </summary>
        bool hasCachedMotion;
        string cachedMotionId;
        CharacterMotionKind cachedMotionKind;
        bool cachedUsesLocomotion;
        bool cachedIsSquat;

        /// <summary>
        /// Cache for ApplyFocus: the motion object, each focus field the cached spec was parsed
        /// from, and the parsed spec. IsFocusSpecCacheValid compares them before the spec is
        /// reused.
        /// </summary>
        bool hasCachedFocus;
        CastMotionInfo cachedFocusMotion;
        string cachedFocusMode;
        Vector3 cachedFocusOffset;
        float cachedHeadShare;
        float cachedNeckShare;
        float cachedMaxYawDeg;
        float cachedMaxPitchUpDeg;
        float cachedMaxPitchDownDeg;
        MotionFocusSpec cachedFocusSpec;

        // Which Cast member JSON owns this Resources model. Built lazily from
        // the packaged catalog.
        static Dictionary<int, string> castJsonBodySources;

        /// <summary>
        /// The default maxDistance of the viewer-gated ApplySpringChains overload.
        /// </summary>
        public const float SpringChainsMaxDistance = 8f;
        /// <summary>
        /// Set once the springs have been rested beyond range, so Rest runs a single time while the
        /// viewer stays far. It is cleared whenever the gated overload steps the springs again.
        /// </summary>
        bool springChainsResting;

        /// <summary>
        /// Small iris preview radius, chosen when the eye shares the head albedo and the left eye's
        /// UVs span at most 0.5. When Create finds nothing else to change, the eye centre keeps a z
        /// of 0 instead.
        /// </summary>
        public const float IrisUvRadius = 0.017f;
        /// <summary>
        /// Whole-iris wash: same maps, uvRadius 0.22.
        /// </summary>
        public const float FullEyeIrisUvRadius = 0.22f;
        /// <summary>
        /// Radius at which the iris map is drawn as an image across the lens.
        /// </summary>
        public const float IrisMapRadius = 0.40f;

        /// <summary>
        /// EDITOR/TEST ONLY: when set, no hair prefab is mounted and the
        /// model's own hair mesh is used.
        /// </summary>
        public static bool LegacyHairOverrideForTest { get; set; }

        /// <summary>
        /// EDITOR/TEST ONLY: when non-null, returns TRUE for a texture key
        /// that should be treated as missing — letting a unit test force the
        /// stand-in fallback path on demand. Null (the default) means use the
        /// real existence check.
        /// </summary>
        public static Func<string, bool> TextureMissingOverrideForTest { get; set; }

        /// <summary>
        /// Runs when the runtime starts, before the first scene loads. It empties the list of
        /// reporting rigs and removes the test hook, so neither carries a texture notice or a
        /// forced-missing key into the new run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetTextureFailureStateOnLoad()
        {
            rigsWithTextureFailures.Clear();
            TextureMissingOverrideForTest = null;
        }

        /// <summary>
        /// Number of distinct pooled materials currently alive.
        /// </summary>
        public static int ActivePooledMaterialCount => sharedMaterials.Count;

        public CastMemberInfo Info { get; }

        /// <summary>
        /// True when this member was built from the desktop v3 model and its pack textures.
        /// </summary>
        public bool UsesDesktopV3 { get; private set; }

        public bool HasStandInTextures => !string.IsNullOrEmpty(reportedTextureFailureKey);

        public string StandInTextureSummary { get; }

        /// <summary>
        /// Dispose sets this to null after it destroys the hierarchy.
        /// AnyLiveRigReportsTextureFailure treats a null Root as a dead rig.
        /// </summary>
        public GameObject Root { get; private set; }
        /// <summary>
        /// The parent of the "Armature" node, or the instantiated root when none is found. Create
        /// also makes sure this object has a disabled Animator.
        /// </summary>
        public Transform ClipRoot { get; }
        public Transform Head { get; }
        /// <summary>
        /// Transforms gathered under the root when it was instantiated. They are gathered again
        /// only when Create inserts the Armature node, so objects Create adds before that step
        /// (fringe copies, the HairCards host, hair chain bones) appear here only in that case.
        /// </summary>
        public Transform[] Bones { get; }
        /// <summary>
        /// Every configured renderer, including generated fringe copies and mounted hair, in the
        /// same order as rendererMaterialSlots. The disabled model hair mesh is not included.
        /// </summary>
        public SkinnedMeshRenderer[] Renderers { get; }
        public LODGroup HairLodGroup { get; }
        public LODGroup BodyLodGroup { get; }
        public IReadOnlyList<Material> OwnedMaterials => ownedMaterials;
        public LegPlacement Legs { get; }
        public SurfaceContacts Contacts { get; }
        public CharacterSecondaryMotion SecondaryMotion { get; }
        public CharacterPlantingContactSolver PlantingContact { get; }
        public CharacterFocusRig FocusRig { get; }
        public CharacterHairSprings HairSprings { get; }
        public CharacterHemSprings HemSprings { get; }
        public CharacterPoseCorrectives PoseCorrectives { get; }
        public CharacterCapsuleAO CapsuleAO { get; }
        /// <summary>
        /// Height of the eye midpoint above the parent (or root) at build time, never below 0.8.
        /// Without both eye bones it is HeightMeters minus 0.12.
        /// </summary>
        public float EyeHeight { get; }
        /// <summary>
        /// The left eye mesh's cornea-apex UV with z and w set to zero. This is not the
        /// radius-carrying vector given to the eye material.
        /// </summary>
        public Vector4 EyeUvCenter { get; }
        public bool StudioLight { get; private set; }
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Stores what Create built. The only work done here is wiring the hand probes and
        /// registering the rig for texture notices.
        /// </summary>
        CastCharacterRig(CastMemberInfo info, GameObject root, Transform clipRoot, Transform head,
            Transform[] bones, SkinnedMeshRenderer[] renderers, LODGroup hairLodGroup,
            List<Material> ownedMaterials, List<MaterialKey> materialKeys, int[] rendererMaterialSlots,
            LegPlacement legs, SurfaceContacts contacts, CharacterSecondaryMotion secondaryMotion,
            CharacterFocusRig focusRig, float eyeHeight, Vector4 eyeUvCenter, bool studioLight,
            bool forceMatrixRecalcPerRender, CharacterHairSprings hairSprings = null,
            CharacterHemSprings hemSprings = null, CharacterPlantingContactSolver plantingContact = null,
            LODGroup bodyLodGroup = null, CharacterPoseCorrectives poseCorrectives = null,
            CharacterCapsuleAO capsuleAO = null, string reportedTextureFailureKey = null,
            string standInTextureSummary = null)
        {
            HairSprings = hairSprings;
            HemSprings = hemSprings;
            PlantingContact = plantingContact;
            BodyLodGroup = bodyLodGroup;
            PoseCorrectives = poseCorrectives;
            CapsuleAO = capsuleAO;
            Info = info;
            Root = root;
            ClipRoot = clipRoot;
            Head = head;
            Bones = bones;
            Renderers = renderers;
            HairLodGroup = hairLodGroup;
            this.ownedMaterials = ownedMaterials;
            this.materialKeys = materialKeys;
            this.rendererMaterialSlots = rendererMaterialSlots;
            Legs = legs;
            Contacts = contacts;
            // The hand probes come from the first two arm contacts. With fewer arms, or no
            // contacts at all, the missing side receives null.
            plantingContact?.SetHandSkinProbes(
                contacts != null && contacts.arms.Length > 0 ? contacts.arms[0].part : null,
                contacts != null && contacts.arms.Length > 1 ? contacts.arms[1].part : null);
            SecondaryMotion = secondaryMotion;
            FocusRig = focusRig;
            EyeHeight = eyeHeight;
            EyeUvCenter = eyeUvCenter;
            StudioLight = studioLight;
            this.forceMatrixRecalcPerRender = forceMatrixRecalcPerRender;
            this.reportedTextureFailureKey = reportedTextureFailureKey;
            StandInTextureSummary = standInTextureSummary;
            // Registering lets another rig's Dispose, or a clean build of the same member, see
            // that this rig still needs the notice for its key.
            if (!string.IsNullOrEmpty(reportedTextureFailureKey)) rigsWithTextureFailures.Add(this);
        }

        /// <summary>
        /// Removes hair-mesh triangles whose three vertices all sit within a
        /// small radius of either eye (baked eyelash cards).
        /// </summary>
        static Mesh StripFemaleEyelashCards(Mesh source, Vector3 eyeLLocal, Vector3 eyeRLocal)
        {
            // Results are cached per source mesh, including entries that map a mesh to itself
            // because nothing was stripped. Each source is therefore scanned once, and every
            // renderer sharing it receives the same copy.
            if (source == null) return null;
            if (StrippedFemaleHairMeshes.TryGetValue(source, out var cached) && cached != null) return cached;
            var verts = source.vertices;
            if (verts == null || verts.Length == 0)
            {
                StrippedFemaleHairMeshes[source] = source;
                return source;
            }

            // Vertices closer than 2.3 cm to either eye centre are marked. Distances are compared
            // squared, so 0.023 becomes about 0.000529.
            const float lashRadius = 0.023f;
            const float lashRadiusSq = lashRadius * lashRadius;
            var dead = new bool[verts.Length];
            var deadCount = 0;
            for (var i = 0; i < verts.Length; i++)
            {
                var p = verts[i];
                // A vertex survives only when it lies outside both spheres. Both eyes use the same
                // radius.
                if ((p - eyeLLocal).sqrMagnitude >= lashRadiusSq && (p - eyeRLocal).sqrMagnitude >= lashRadiusSq) continue;
                dead[i] = true;
                deadCount++;
            }
            // With no marked vertex no triangle can go, so the source is cached as its own result.
            if (deadCount == 0)
            {
                StrippedFemaleHairMeshes[source] = source;
                return source;
            }

            var subs = source.subMeshCount;
            var kept = new int[subs][];
            var removedTriangles = 0;
            for (var s = 0; s < subs; s++)
            {
                var tris = source.GetTriangles(s);
                var list = new List<int>(tris.Length);
                // The t + 2 bound skips a trailing partial triangle when an index list length is
                // not a multiple of three.
                for (var t = 0; t + 2 < tris.Length; t += 3)
                {
                    var a = tris[t];
                    var b = tris[t + 1];
                    var c = tris[t + 2];
                    // Only triangles with all three corners marked are removed, so a card that
                    // reaches partly beyond the radius stays whole.
                    if (dead[a] && dead[b] && dead[c])
                    {
                        removedTriangles++;
                        continue;
                    }
                    list.Add(a);
                    list.Add(b);
                    list.Add(c);
                }
                kept[s] = list.ToArray();
            }
            // Marked vertices that never form a full triangle among themselves leave nothing to
            // remove, so the source is reused here as well.
            if (removedTriangles == 0)
            {
                StrippedFemaleHairMeshes[source] = source;
                return source;
            }

            // Copying leaves the shared mesh asset untouched for its other users. The copy keeps
            // every submesh and only replaces each index list.
            var stripped = UnityEngine.Object.Instantiate(source);
            stripped.name = source.name + "_NoLashCards";
            // Bounds are not calculated per submesh; they are recalculated once after all lists
            // are set.
            for (var s = 0; s < subs; s++) stripped.SetTriangles(kept[s], s, false);
            stripped.RecalculateBounds();
            StrippedFemaleHairMeshes[source] = stripped;
            return stripped;
        }

        /// <summary>
        /// Builds the number-to-body-source map once and reuses it. Members outside 1 to 99 are
        /// ignored, a null BodySource is stored as an empty string, and an unknown number returns
        /// null. If the catalog fails to load, the map stays empty and later calls return null
        /// without trying again.
        /// </summary>
        public static string CastJsonBodySource(int member)
        {
            if (castJsonBodySources == null)
            {
                castJsonBodySources = new Dictionary<int, string>();
                var catalog = LoadCatalog();
                if (catalog != null)
                {
                    foreach (var m in catalog.Members)
                    {
                        if (m != null && m.Number >= 1 && m.Number < 100) castJsonBodySources[m.Number] = m.BodySource ?? "";
                    }
                }
            }
            return castJsonBodySources.TryGetValue(member, out var src) ? src : null;
        }

        /// <summary>
        /// Reads both catalog files from Resources on every call. A missing cast file is logged and
        /// returns null. A missing motions file is allowed and passed on as null. Any parse
        /// exception is logged and becomes null instead of propagating.
        /// </summary>
        public static CastCatalog LoadCatalog()
        {
            var catalog = Resources.Load<TextAsset>("Characters/Cast/cast");
            var manifest = Resources.Load<TextAsset>("Characters/Cast/motions");
            if (catalog == null)
            {
                Debug.LogError("CastCharacterRig: Resources/Characters/Cast/cast.json is missing.");
                return null;
            }
            try { return CastCatalog.Parse(catalog.text, manifest != null ? manifest.text : null); }
            catch (Exception ex) { Debug.LogError("CastCharacterRig: failed to parse cast/motions json: " + ex.Message); return null; }
        }

        /// <summary>
        /// Loads every clip under resourcePath once into the caller-owned cache, keyed
        /// case-insensitively by clip name, and skips clips whose names begin with "__preview__". A
        /// folder with no clips is cached as empty and keeps returning null.
        /// </summary>
        public static AnimationClip LoadClip(Dictionary<string, Dictionary<string, AnimationClip>> cache,
            string resourcePath, string clipName)
        {
            if (string.IsNullOrEmpty(resourcePath)) return null;
            if (!cache.TryGetValue(resourcePath, out var clips))
            {
                clips = new Dictionary<string, AnimationClip>(StringComparer.OrdinalIgnoreCase);
                var loaded = Resources.LoadAll<AnimationClip>(resourcePath);
                for (var i = 0; i < loaded.Length; i++)
                {
                    if (loaded[i] != null && !loaded[i].name.StartsWith("__preview__", StringComparison.Ordinal))
                        clips[loaded[i].name] = loaded[i];
                }
                cache[resourcePath] = clips;
            }
            // A missing or unknown clipName falls through to whichever clip the dictionary
            // enumerates first, so callers get some clip from the folder instead of null.
            if (!string.IsNullOrEmpty(clipName) && clips.TryGetValue(clipName, out var named)) return named;
            foreach (var kvp in clips) return kvp.Value;
            return null;
        }

        public bool SpringChainsRestingForTest => springChainsResting;

        /// <summary>
        /// Only idle, walk and run get leg placement, compared case-insensitively. ResolveMotion
        /// caches this answer per motion id.
        /// </summary>
        public static bool UsesLocomotionLegPlacement(string motionId)
        {
            return string.Equals(motionId, "idle", StringComparison.OrdinalIgnoreCase)
                || string.Equals(motionId, "walk", StringComparison.OrdinalIgnoreCase)
                || string.Equals(motionId, "run", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expected problems return null with error set and logged. Once the prefab is
        /// instantiated, any exception releases every acquired material, clears a reported notice,
        /// destroys the new hierarchy and is rethrown.
        /// </summary>
        public static CastCharacterRig Create(CastMemberInfo info, Transform parent,
            Func<float, float, float> groundHeight, bool studioLight, out string error,
            int layer = -1, bool forceMatrixRecalcPerRender = false,
            Shader figureShader = null, Shader fringeShader = null)
        {
            error = null;
            if (info == null) { error = "CastMemberInfo is null."; return null; }

            // Numbers above 100 are reduced to their last two digits for tags and pack lookups.
            // For example, 112 gives 12 and the tag "c12", while 100 stays 100 and gives "c100".
            // The GameObject name set below still uses the unreduced number.
            var number = info.Number > 100 ? info.Number % 100 : info.Number;
            var cTag = string.Format("c{0:00}", number);
            // A member with RigVersion 3 also counts as v2, so code guarded only by isV2 runs for
            // v3 members too.
            var isV2 = info.RigVersion >= 2;
            var isV3 = info.RigVersion >= 3;
            // v3 models are desktop-only and load only once the member's packs are on the device.
            var useDesktopV3 = !QualityTier.Mobile && isV3
                && Packs.CastPackFetch.OnDevice(number)
                && Prefetch.Load<GameObject>("Characters/Cast/cast-" + string.Format("{0:00}", number) + "-v3") != null;
            // A v3 member is never built from an older model; the build fails instead. The message
            // names the first failing check, in this order: mobile build, packs not on the device,
            // then the model missing.
            if (isV3 && !useDesktopV3)
            {
                error = QualityTier.Mobile
                    ? info.Name + " is a desktop v3 member; this mobile build has no v3 models."
                    : !Packs.CastPackFetch.OnDevice(number)
                        ? info.Name + ": its packs are not on this device yet (the Character Lab downloads them when it is chosen)."
                        : info.Name + ": the desktop v3 model Characters/Cast/cast-" + string.Format("{0:00}", number) + "-v3 is missing from this build and its packs.";
                Debug.LogError("CastCharacterRig: " + error);
                return null;
            }
            // Strand hair needs the desktop v3 path, no test override and a strand prefab that
            // loads from this key. Otherwise the member's card hair asset is used.
            var v3HairKey = "Characters/Cast/Hair/" + cTag + "_v3_hair_strands";
            var useStrandHair = useDesktopV3 && !LegacyHairOverrideForTest
                && Prefetch.Load<GameObject>(v3HairKey) != null;
            // Desktop v3 members load the model through Prefetch, and all others load it through
            // Resources. The error text names the path with a .glb extension.
            var resourcesPath = "Characters/Cast/" + info.Id;
            var sourcePrefab = useDesktopV3
                ? Prefetch.Load<GameObject>(resourcesPath)
                : Resources.Load<GameObject>(resourcesPath);
            if (sourcePrefab == null)
            {
                error = "Cast model missing from Resources/" + resourcesPath + ".glb.";
                Debug.LogError("CastCharacterRig: " + error);
                return null;
            }

            // A shader passed by the caller wins. Otherwise the cached shader is used, loaded and
            // stored on first need. The cache is not written when the load returns null, so a
            // later call tries again.
            if (figureShader == null) figureShader = cachedFigureShader != null ? cachedFigureShader : (cachedFigureShader = Resources.Load<Shader>("Characters/CharacterFigureV2"));
            if (fringeShader == null) fringeShader = cachedFringeShader != null ? cachedFringeShader : (cachedFringeShader = Resources.Load<Shader>("Characters/CharacterHairFringe"));
            // Only the figure shader is required. A missing fringe shader just leaves every fringe
            // and eyelash slot unset.
            if (figureShader == null)
            {
                error = "Resources/Characters/CharacterFigureV2.shader is missing.";
                Debug.LogError("CastCharacterRig: " + error);
                return null;
            }

            // Instantiated with worldPositionStays false, so the prefab keeps its local pose
            // relative to parent.
            var root = UnityEngine.Object.Instantiate(sourcePrefab, parent, false);
            root.name = string.Format("Cast {0:00} {1}", info.Number, info.Name);

            var allTransforms = root.GetComponentsInChildren<Transform>(true);
            // A negative layer leaves the prefab's layers unchanged. Every object created later
            // performs the same check.
            if (layer >= 0)
                for (var i = 0; i < allTransforms.Length; i++) allTransforms[i].gameObject.layer = layer;

            // Animators and legacy Animation components are disabled, so clips are applied only by
            // explicit sampling.
            foreach (var animator in root.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            foreach (var legacy in root.GetComponentsInChildren<Animation>(true)) legacy.enabled = false;

            var head = FindBone(allTransforms, "mixamorig:Head");
            var eyeL = FindBone(allTransforms, "Bip01 LEye");
            var eyeR = FindBone(allTransforms, "Bip01 REye");
            // Eye height is measured from the parent's height when there is a parent. For example,
            // eyes at world y 1.62 and 1.66 with the parent at 0.1 give 0.5 × 3.28 − 0.1 = 1.54. A
            // result below 0.8 is raised to 0.8.
            var boneEyeHeight = parent != null ? parent.position.y : root.transform.position.y;
            var eyeHeight = eyeL != null && eyeR != null
                ? Mathf.Max(0.8f, 0.5f * (eyeL.position.y + eyeR.position.y) - boneEyeHeight)
                : info.HeightMeters - 0.12f;

            // slots and keys grow together through AddPooledSlot. Each entry holds a pool
            // reference, released by the catch block below or later by Dispose.
            var slots = new List<Material>(6);
            var keys = new List<MaterialKey>(6);
            List<V3TextureFallback> v3TextureFallbacks = null;
            string materialFailureKey = null;
            try
            {
                var renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                SkinnedMeshRenderer eyeLRenderer = null, eyeRRenderer = null;
                // Presence of a part's renderer (any LOD) means the slot exists.
                bool hasHead = false, hasBody = false, hasBoots = false, hasShirt = false, hasJeans = false, hasJacket = false;
                for (var i = 0; i < renderers.Length; i++)
                {
                    var r = renderers[i];
                    if (r == null) continue;
                    // Eye renderers are matched by their full names, so an eye mesh with a LOD
                    // suffix would fall through to the part checks instead.
                    if (r.name == "Eye.l") eyeLRenderer = r; else if (r.name == "Eye.r") eyeRRenderer = r;
                    else
                    {
                        var part = StripLodSuffix(r.name, out _);
                        if (part == "Head") hasHead = true; else if (part == "Body") hasBody = true;
                        else if (part == "Boots") hasBoots = true;
                        else if (part == "Shirt" || part == "WorkShirt") hasShirt = true;
                        else if (part == "Jeans" || part == "Pants" || part == "WorkJeans") hasJeans = true;
                        else if (part == "Jacket" || part == "WorkJacket") hasJacket = true;
                    }
                }
                // True when at least one of the two eye renderers exists.
                var hasEyes = eyeLRenderer != null || eyeRRenderer != null;
                // Create has already returned for any v3 member without the desktop path, so at
                // this point this flag, isV3 and useDesktopV3 all have the same value.
                var trackV3Tex = isV3 || useDesktopV3;

                // Only texture keys under this folder are widened to the shared folders by
                // V3Candidates.
                var memberTexPrefix = "Characters/Cast/Textures/" + cTag + "/";
                // The body-shared maps a v3 member borrows from its Cast JSON.
                var sharedBodySource = useDesktopV3 ? CastJsonBodySource(number) : null;
                // EDITOR/TEST ONLY: a key for which the hook reports true counts as missing.
                var missingOverride = TextureMissingOverrideForTest;

                // Without the test hook nothing is treated as missing here; a texture counts as
                // absent when its load returns null.
                bool IsMissing(string key) => missingOverride != null && missingOverride(key);

                // A Resources-only load, used for keys that never come from packs: the shared eye
                // ORM, the member's hair maps and the fixed shared fallbacks.
                Texture2D LoadT(string key) => !IsMissing(key) ? Resources.Load<Texture2D>(key) : null;

                // Gives the order in which a member texture is looked for on the desktop path. For
                // example, with sharedBodySource "S", the key ".../c12/v3_body_orm" yields
                // ".../c12/v3_body_orm", ".../shared/S/v3_body_orm", then
                // ".../shared/v3_body_orm". Without a body source the middle entry is left out.
                // Keys outside the member folder, and any key off the desktop path, yield only
                // themselves.
                string[] V3Candidates(string key)
                {
                    if (!useDesktopV3 || !key.StartsWith(memberTexPrefix, StringComparison.Ordinal))
                        return new[] { key };
                    var name = key.Substring(memberTexPrefix.Length);
                    return string.IsNullOrEmpty(sharedBodySource)
                        ? new[] { key, "Characters/Cast/Textures/shared/" + name }
                        : new[] { key, "Characters/Cast/Textures/shared/" + sharedBodySource + "/" + name,
                                  "Characters/Cast/Textures/shared/" + name };
                }

                // On the desktop path each candidate is tried through Prefetch and then Resources,
                // stopping at the first texture found. Off the desktop path this is a plain LoadT
                // of the key alone.
                Texture2D LoadV3(string key)
                {
                    if (!useDesktopV3) return LoadT(key);
                    foreach (var c in V3Candidates(key))
                    {
                        if (IsMissing(c)) continue;
                        var t = Prefetch.Load<Texture2D>(c) ?? Resources.Load<Texture2D>(c);
                        if (t != null) return t;
                    }
                    return null;
                }

                // Pack-only textures: an existence check against the pack manifest,
                // then a load through Prefetch.
                Texture2D LoadV3Exists(string key)
                {
                    // Unlike LoadV3, this skips any candidate the pack manifest does not list, and
                    // it asks only Prefetch, never Resources. It is called only on the desktop
                    // path.
                    foreach (var c in V3Candidates(key))
                    {
                        if (IsMissing(c) || !PackHasTexture(c)) continue;
                        return Prefetch.Load<Texture2D>(c);
                    }
                    return null;
                }

                // Uses the primary texture when present; otherwise the fallback, and
                // records the slot as a stand-in when v3 textures are tracked.
                Texture2D LoadV3Builtin(string slot, string expectedV3Key, Texture2D primary,
                    Func<Texture2D> fallbackLoader, bool checkSlot)
                {
                    // When the primary texture is found, nothing is recorded, even if it came from
                    // a shared candidate folder rather than the member folder.
                    if (primary != null) return primary;
                    var loaded = fallbackLoader != null ? fallbackLoader() : null;
                    if (trackV3Tex && checkSlot)
                        CollectV3TextureFallback(slot, expectedV3Key, loaded, ref v3TextureFallbacks);
                    return loaded;
                }

                // All head maps follow one pattern. The v3 member key is the primary only for v3
                // members, and the fallback tries the v2 name (for v2 members) and then the
                // unversioned name. For a v2-only member the primary is null, so the fallback
                // supplies the map and nothing is recorded, because v3 tracking is off.
                var headAlbKey = "Characters/Cast/Textures/" + cTag + "/v3_head_albedo";
                var headAlb = LoadV3Builtin("head_albedo", headAlbKey,
                    isV3 ? LoadV3(headAlbKey) : null,
                    () => (isV2 ? LoadV3("Characters/Cast/Textures/" + cTag + "/v2_head_albedo") : null)
                        ?? LoadV3("Characters/Cast/Textures/" + cTag + "/head_albedo"), hasHead);
                var headNrmKey = "Characters/Cast/Textures/" + cTag + "/v3_head_normal";
                var headNrm = LoadV3Builtin("head_normal", headNrmKey,
                    isV3 ? LoadV3(headNrmKey) : null,
                    () => (isV2 ? LoadV3("Characters/Cast/Textures/" + cTag + "/v2_head_normal") : null)
                        ?? LoadV3("Characters/Cast/Textures/" + cTag + "/head_normal"), hasHead);
                var headOrmKey = "Characters/Cast/Textures/" + cTag + "/v3_head_orm";
                var headOrm = LoadV3Builtin("head_orm", headOrmKey,
                    isV3 ? LoadV3(headOrmKey) : null,
                    () => (isV2 ? LoadV3("Characters/Cast/Textures/" + cTag + "/v2_head_orm") : null)
                        ?? LoadV3("Characters/Cast/Textures/" + cTag + "/head_orm"), hasHead);
                var bodyAlbKey = "Characters/Cast/Textures/" + cTag + "/v3_body_albedo";
                var bodyAlb = LoadV3Builtin("body_albedo", bodyAlbKey,
                    isV3 ? LoadV3(bodyAlbKey) : null,
                    () => (isV2 ? LoadV3("Characters/Cast/Textures/" + cTag + "/v2_body_albedo") : null)
                        ?? LoadV3("Characters/Cast/Textures/" + cTag + "/body_albedo"), hasBody);
                var bodyNrmKey = "Characters/Cast/Textures/" + cTag + "/v3_body_normal";
                // On the desktop v3 path, body normals are tried in this order: the pack-listed v3
                // key and its shared candidates, the shared v2 map for info.BodySource, then the
                // shared v2 map for the catalog body source when it differs. If all of these fail,
                // a fixed shared v2 normal from Resources stands in and is recorded. Other members
                // try their own v2 map, then shared v2 and unversioned maps named after
                // BodySource.
                var bodyNrm = LoadV3Builtin("body_normal", bodyNrmKey,
                    useDesktopV3
                        ? (LoadV3Exists(bodyNrmKey)
                            ?? (!string.IsNullOrEmpty(info.BodySource)
                                    ? LoadV3("Characters/Cast/Textures/shared/v2_" + info.BodySource + "_normal")
                                    : null)
                            ?? (!string.IsNullOrEmpty(sharedBodySource) && !string.Equals(sharedBodySource, info.BodySource, StringComparison.Ordinal)
                                    ? LoadV3("Characters/Cast/Textures/shared/v2_" + sharedBodySource + "_normal")
                                    : null))
                        : (isV3 ? LoadV3(bodyNrmKey) : null),
                    () => useDesktopV3
                        ? LoadT("Characters/Cast/Textures/shared/v2_Wood_Male_01_normal")
                        : (isV2 ? LoadV3("Characters/Cast/Textures/" + cTag + "/v2_body_normal")
                                ?? LoadV3("Characters/Cast/Textures/shared/v2_" + info.BodySource + "_normal")
                            : null)
                            ?? LoadV3("Characters/Cast/Textures/shared/" + info.BodySource + "_normal"), hasBody);
                var bodyOrmKey = "Characters/Cast/Textures/" + cTag + "/v3_body_orm";
                // Same chain as the body normal above, with ORM maps in place of normals.
                var bodyOrm = LoadV3Builtin("body_orm", bodyOrmKey,
                    useDesktopV3
                        ? (LoadV3Exists(bodyOrmKey)
                            ?? (!string.IsNullOrEmpty(info.BodySource)
                                    ? LoadV3("Characters/Cast/Textures/shared/v2_" + info.BodySource + "_orm")
                                    : null)
                            ?? (!string.IsNullOrEmpty(sharedBodySource) && !string.Equals(sharedBodySource, info.BodySource, StringComparison.Ordinal)
                                    ? LoadV3("Characters/Cast/Textures/shared/v2_" + sharedBodySource + "_orm")
                                    : null))
                        : (isV3 ? LoadV3(bodyOrmKey) : null),
                    () => useDesktopV3
                        ? LoadT("Characters/Cast/Textures/shared/v2_Wood_Male_01_orm")
                        : (isV2 ? LoadV3("Characters/Cast/Textures/" + cTag + "/v2_body_orm")
                                ?? LoadV3("Characters/Cast/Textures/shared/v2_" + info.BodySource + "_orm")
                            : null)
                            ?? LoadV3("Characters/Cast/Textures/shared/" + info.BodySource + "_orm"), hasBody);
                // The cloth mask and wrinkle map feed only the body skin key of pre-v3 members; v2
                // garments load their own further down.
                Texture2D clothMask = isV3 ? null : LoadV3("Characters/Cast/Textures/" + cTag + "/body_cloth_mask");
                Texture2D wrinkle = !isV3 && isV2
                    ? LoadV3("Characters/Cast/Textures/" + cTag + "/v2_wrinkle")
                        ?? LoadV3("Characters/Cast/Textures/shared/v2_" + info.BodySource + "_wrinkle")
                    : null;
                // The shared eye ORM. It is the eye ORM on mobile and the fallback for a missing
                // v3 eye ORM.
                var eyesOrm = LoadT("Characters/Cast/Textures/shared/eyes_orm");
                // Member hair maps are looked up only when info.HasHair is set, and v2 members try
                // the v2 albedo name first. These maps feed card hair and the prefab hair
                // fallbacks.
                Texture2D hairAlb = info.HasHair
                    ? (isV2 ? LoadT("Characters/Cast/Textures/" + cTag + "/v2_hair_albedo") : null)
                        ?? LoadT("Characters/Cast/Textures/" + cTag + "/hair_albedo")
                    : null;
                var hairNrm = info.HasHair ? LoadT("Characters/Cast/Textures/" + cTag + "/hair_normal") : null;
                var hairOrm = info.HasHair ? LoadT("Characters/Cast/Textures/" + cTag + "/hair_orm") : null;

                // Eye shader center: UV at the cornea apex of the left render eye.
                var eyeUv = ComputeEyeUvCenter(eyeLRenderer != null ? eyeLRenderer.sharedMesh : null);

                // Defaults used on mobile, and kept on desktop when nothing better is found: the
                // eye draws with the head albedo and the shared eye ORM, with no normal map, iris
                // map or head zone map.
                Texture2D headZones = null, eyeIrisMap = null, eyeAlbedo = headAlb, eyeNormal = null, eyeOrm = eyesOrm;
                // Starts as the bare apex UV with z and w set to zero. The desktop branch may fill
                // in a radius and a fourth value.
                var eyeCenter = eyeUv;
                if (!QualityTier.Mobile)
                {
                    // Sets global skin detail state on every desktop Create, while the mobile
                    // branch zeroes the detail parameters instead. Because the state is global,
                    // the most recent call applies to every material that reads it.
                    BindDesktopSkinDetail();
                    var headZonesKey = "Characters/Cast/Textures/" + cTag + "/v3_head_zones";
                    headZones = LoadV3Builtin("head_zones", headZonesKey,
                        isV3 ? LoadV3(headZonesKey) : null,
                        () => LoadV3("Characters/Cast/Textures/" + cTag + "/head_zones"), hasHead);
                    var eyeIrisKey = "Characters/Cast/Textures/" + cTag + "/v3_eye_iris";
                    eyeIrisMap = LoadV3Builtin("eye_iris", eyeIrisKey,
                        isV3 ? LoadV3(eyeIrisKey) : null,
                        () => LoadV3("Characters/Cast/Textures/" + cTag + "/eye_iris"), hasEyes);
                    if (isV3)
                    {
                        var eyeAlbedoKey = "Characters/Cast/Textures/" + cTag + "/v3_eye_albedo";
                        var eyeNormalKey = "Characters/Cast/Textures/" + cTag + "/v3_eye_normal";
                        var eyeOrmKey = "Characters/Cast/Textures/" + cTag + "/v3_eye_orm";
                        eyeAlbedo = LoadV3Builtin("eye_albedo", eyeAlbedoKey,
                            LoadV3(eyeAlbedoKey), () => headAlb, hasEyes);
                        eyeNormal = LoadV3Builtin("eye_normal", eyeNormalKey,
                            LoadV3(eyeNormalKey), null, hasEyes);
                        eyeOrm = LoadV3Builtin("eye_orm", eyeOrmKey,
                            LoadV3(eyeOrmKey), () => eyesOrm, hasEyes);
                    }
                    // Compared by reference. When the v3 eye albedo is missing, its fallback
                    // returns the head albedo itself, so this stays false.
                    var eyeAspectCompensated = !ReferenceEquals(eyeAlbedo, headAlb);
                    // The full-eye radius is used when the eye has its own albedo or the left
                    // eye's UVs span more than 0.5. Otherwise the small iris radius is used.
                    var irisPreviewRadius = eyeAspectCompensated
                        || ComputeEyeUvSpan(eyeLRenderer != null ? eyeLRenderer.sharedMesh : null) > 0.5f
                        ? FullEyeIrisUvRadius : IrisUvRadius;
                    // Fills in the eye centre vector. With an iris map it is (u, v, radius,
                    // IrisMapRadius). With its own albedo but no iris map it is (u, v, radius,
                    // −1). With the shared albedo but a wide UV span it is (u, v, 0.22, 0).
                    // Otherwise it stays (u, v, 0, 0). For example, a v3 eye albedo with no iris
                    // map gives (u, v, 0.22, −1).
                    if (eyeIrisMap != null)
                        eyeCenter = new Vector4(eyeUv.x, eyeUv.y, irisPreviewRadius, IrisMapRadius);
                    else if (eyeAspectCompensated)
                        eyeCenter = new Vector4(eyeUv.x, eyeUv.y, irisPreviewRadius, -1f);
                    else if (!Mathf.Approximately(irisPreviewRadius, IrisUvRadius))
                        eyeCenter = new Vector4(eyeUv.x, eyeUv.y, irisPreviewRadius, 0f);
                }
                else
                {
                    // Mobile leaves the detail texture binding unchanged and only zeroes its
                    // parameters.
                    Shader.SetGlobalVector(SkinDetailParamsId, Vector4.zero);
                }

                // Only pre-v3 members carry a skin tone shift. A null here leaves HasSkinShift
                // false in the key.
                Vector4? skinShift = isV3 ? (Vector4?)null : info.SkinToneShift;
                // Body and head skin use separate keys. The body follows BodyDoubleSided and
                // carries the cloth mask and wrinkle map; the head is single-sided and carries the
                // zone map.
                var skinKey = MaterialKey.ForFigure(figureShader, "_SKIN_SSS",
                    bodyAlb, bodyNrm, bodyOrm, skinShift: skinShift, irisColor: null, irisParams: null,
                    cutoff: 0f, cullOff: info.BodyDoubleSided, studioLight: studioLight,
                    clothMaskMap: clothMask, wrinkleMap: wrinkle);
                var skinHeadKey = MaterialKey.ForFigure(figureShader, "_SKIN_SSS",
                    headAlb, headNrm, headOrm, skinShift: skinShift, irisColor: null, irisParams: null,
                    cutoff: 0f, cullOff: false, studioLight: studioLight,
                    skinZoneMap: headZones);
                var eyeKey = MaterialKey.ForFigure(figureShader, "_EYE_CORNEA",
                    eyeAlbedo, eyeNormal, eyeOrm, null, info.IrisTintColor, info.IrisParams,
                    cutoff: 0f, cullOff: false, studioLight: studioLight,
                    eyeCenter: eyeCenter, eyeIrisMap: eyeIrisMap);
                // Slots are numbered in creation order: skin 0, head skin 1, eye 2, then the rest.
                // Renderers store these indices.
                var skinSlot = AddPooledSlot(slots, keys, in skinKey);
                var skinHeadSlot = AddPooledSlot(slots, keys, in skinHeadKey);
                var eyeSlot = AddPooledSlot(slots, keys, in eyeKey);
                // −1 means no boot material was made, and boot renderers fall back to the body
                // skin slot.
                var bootSlot = -1;
                if (trackV3Tex)
                {
                    // v3 mounts its own Boots maps from the member's texture folder;
                    // without them the shared boot maps (or the body maps) stand in.
                    if (hasBoots)
                    {
                        var v3BootAlb = "Characters/Cast/Textures/" + cTag + "/v3_boots_albedo";
                        var v3BootNrm = "Characters/Cast/Textures/" + cTag + "/v3_boots_normal";
                        var v3BootOrm = "Characters/Cast/Textures/" + cTag + "/v3_boots_orm";
                        // Each v3 boot map is looked up on its own through the candidate folders.
                        var v3BootBase = LoadV3(v3BootAlb);
                        var v3BootNormal = LoadV3(v3BootNrm);
                        var v3BootPack = LoadV3(v3BootOrm);
                        if (v3BootBase != null)
                        {
                            if (v3BootNormal == null)
                                CollectV3TextureFallback("boots_normal", v3BootNrm, null, ref v3TextureFallbacks);
                            if (v3BootPack == null)
                                CollectV3TextureFallback("boots_orm", v3BootOrm, null, ref v3TextureFallbacks);
                            var bootPblKey = MaterialKey.ForFigure(
                                figureShader, null,
                                v3BootBase, v3BootNormal, v3BootPack,
                                null, null, null, 0f, false, studioLight);
                            bootSlot = AddPooledSlot(slots, keys, in bootPblKey);
                        }
                        else
                        {
                            // Without a v3 boot albedo, the shared set named by info.BootKey is
                            // tried. If that albedo is missing too, no boot slot is made and the
                            // body skin maps stand in.
                            Texture2D bootBase = null, bootNormal = null, bootOrm = null;
                            if (!string.IsNullOrEmpty(info.BootKey))
                            {
                                bootBase = LoadV3("Characters/Cast/Textures/shared/" + info.BootKey + "_albedo");
                                bootNormal = LoadV3("Characters/Cast/Textures/shared/" + info.BootKey + "_normal");
                                bootOrm = LoadV3("Characters/Cast/Textures/shared/" + info.BootKey + "_orm");
                                if (bootBase != null)
                                {
                                    var bootPblKey = MaterialKey.ForFigure(
                                        figureShader, null,
                                        bootBase, bootNormal, bootOrm,
                                        null, null, null, 0f, false, studioLight);
                                    bootSlot = AddPooledSlot(slots, keys, in bootPblKey);
                                }
                            }
                            var selectedBase = bootSlot >= 0 ? bootBase : bodyAlb;
                            var selectedNormal = bootSlot >= 0 ? bootNormal : bodyNrm;
                            var selectedOrm = bootSlot >= 0 ? bootOrm : bodyOrm;
                            CollectV3TextureFallback("boots_albedo", v3BootAlb, selectedBase, ref v3TextureFallbacks);
                            if (v3BootNormal == null)
                                CollectV3TextureFallback("boots_normal", v3BootNrm, selectedNormal, ref v3TextureFallbacks);
                            if (v3BootPack == null)
                                CollectV3TextureFallback("boots_orm", v3BootOrm, selectedOrm, ref v3TextureFallbacks);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(info.BootKey))
                {
                    // Pre-v3 boots use only the shared set and record nothing. Without its albedo,
                    // the boots keep the skin slot.
                    var bootBase = LoadV3("Characters/Cast/Textures/shared/" + info.BootKey + "_albedo");
                    var bootNormal = LoadV3("Characters/Cast/Textures/shared/" + info.BootKey + "_normal");
                    var bootOrm = LoadV3("Characters/Cast/Textures/shared/" + info.BootKey + "_orm");
                    if (bootBase != null)
                    {
                        var bootPblKey = MaterialKey.ForFigure(
                            figureShader, null,
                            bootBase, bootNormal, bootOrm,
                            null, null, null, 0f, false, studioLight);
                        bootSlot = AddPooledSlot(slots, keys, in bootPblKey);
                    }
                }
                // −1 means no garment material was made, and the matching renderers draw with the
                // body skin slot.
                int shirtSlot = -1, jeansSlot = -1, jacketSlot = -1;
                // Garment materials are built only for v2 members (v3 included) whose model has at
                // least one garment part.
                if (isV2 && (hasShirt || hasJeans || hasJacket))
                {
                    // v3 members have no body cloth mask at this point, because clothMask is null
                    // for them, so the member's mask is loaded here. Pre-v3 v2 members reuse the
                    // mask loaded earlier.
                    var v2Mask = clothMask ?? LoadV3("Characters/Cast/Textures/" + cTag + "/body_cloth_mask");
                    // The wrinkle chain ends at a fixed shared v2 wrinkle map from Resources.
                    var v2Wrinkle = wrinkle
                        ?? LoadV3("Characters/Cast/Textures/shared/v2_" + info.BodySource + "_wrinkle")
                        ?? LoadT("Characters/Cast/Textures/shared/v2_Wood_Male_01_wrinkle");
                    if (hasShirt) shirtSlot = BuildV2GarmentSlot(figureShader, cTag, "shirt", info.ShirtKey, trackV3Tex,
                        bodyAlb, bodyNrm, bodyOrm, v2Mask, v2Wrinkle, cullOff: true, studioLight: studioLight,
                        slots, keys, LoadV3, ref v3TextureFallbacks);
                    if (hasJeans) jeansSlot = BuildV2GarmentSlot(figureShader, cTag, "jeans", info.JeansKey, trackV3Tex,
                        bodyAlb, bodyNrm, bodyOrm, v2Mask, v2Wrinkle, cullOff: false, studioLight: studioLight,
                        slots, keys, LoadV3, ref v3TextureFallbacks);
                    if (hasJacket) jacketSlot = BuildV2GarmentSlot(figureShader, cTag, "jacket", info.JacketKey, trackV3Tex,
                        bodyAlb, bodyNrm, bodyOrm, v2Mask, v2Wrinkle, cullOff: true, studioLight: studioLight,
                        slots, keys, LoadV3, ref v3TextureFallbacks);
                }

                // Strand hair takes its prefab from the v3 strand key through pack loading. Card
                // hair uses the member's asset through Resources.
                var hairPrefabPath = useStrandHair ? v3HairKey : info.HairCardsAsset;
                var hairAtlasBase = info.HairAtlasBase;
                // Strand hair has a floor on its specular scale. For example, a HairSpecScale of
                // 0.2 becomes 0.36 and 0.5 stays 0.5. Card hair keeps the member's value.
                var hairSpecScale = useStrandHair ? Mathf.Max(info.HairSpecScale, 0.36f) : info.HairSpecScale;
                // The test override or an empty path leaves no prefab, so the model's own hair
                // mesh is kept and the card fallback further down applies.
                var hairPrefab = LegacyHairOverrideForTest || string.IsNullOrEmpty(hairPrefabPath) ? null
                    : (useStrandHair ? Prefetch.Load<GameObject>(hairPrefabPath) : Resources.Load<GameObject>(hairPrefabPath));
                var buildsHair = hairPrefab != null;
                // Tint counts as present when HairTintParams.x exceeds 0.01 or w exceeds 0.5. Only
                // then do the tint colour and parameters enter the hair keys.
                var hasHairTint = info.HairTintParams.x > 0.01f || info.HairTintParams.w > 0.5f;

                int hairCapSlot = -1, hairCardSlot = -1, hairFringeSlot = -1, strandHairCoreSlot = -1, strandHairFringeSlot = -1;
                if (buildsHair)
                {
                    var hasHairMaps = !string.IsNullOrEmpty(hairAtlasBase);
                    var hairAlbKey = hasHairMaps ? hairAtlasBase + "_albedo" : null;
                    var hairNrmKey = hasHairMaps ? hairAtlasBase + "_normal" : null;
                    var hairOrmKey = hasHairMaps ? hairAtlasBase + "_orm" : null;
                    var hairFlowKey = hasHairMaps ? hairAtlasBase + "_flow" : null;
                    var hairAlbMap = LoadV3Builtin("hair_albedo", hairAlbKey, hasHairMaps ? LoadT(hairAlbKey) : null, () => hairAlb, hasHairMaps);
                    var hairNrmMap = LoadV3Builtin("hair_normal", hairNrmKey, hasHairMaps ? LoadT(hairNrmKey) : null, () => hairNrm, hasHairMaps);
                    var hairOrmMap = LoadV3Builtin("hair_orm", hairOrmKey, hasHairMaps ? LoadT(hairOrmKey) : null, () => hairOrm, hasHairMaps);
                    var hairFlowMap = LoadV3Builtin("hair_flow", hairFlowKey, hasHairMaps ? LoadT(hairFlowKey) : null, null, hasHairMaps);

                    var hairTint = hasHairTint ? (Color?)info.HairTintColor : null;
                    var hairTintParams = hasHairTint ? (Vector4?)info.HairTintParams : null;
                    // The cap uses a darker tint, with each channel scaled by 0.45. For example, a
                    // tint of (0.4, 0.3, 0.2) becomes (0.18, 0.135, 0.09).
                    var hairTintLow = hasHairTint
                        ? (Color?)new Color(info.HairTintColor.r * 0.45f, info.HairTintColor.g * 0.45f, info.HairTintColor.b * 0.45f, 1f)
                        : null;
                    // Alpha cutoff for the main and fringe hair materials: 0.38 for v3 members,
                    // 0.42 otherwise.
                    var hairCoverage = isV3 ? 0.38f : 0.42f;

                    // The cap material has no cutoff, is single-sided and uses a specular scale of
                    // 0.02.
                    var hairCapKey = MaterialKey.ForFigure(figureShader, "_HAIR_CARD",
                        hairAlbMap, hairNrmMap, hairOrmMap, null, null, null,
                        cutoff: 0f, cullOff: false, studioLight: studioLight,
                        hairTintColor: hairTintLow, hairTintParams: hairTintParams,
                        specScale: 0.02f, anisoFlowMap: hairFlowMap);
                    // The main card material clips at the coverage value, draws both faces and
                    // uses the member's specular scale, raised for strand hair.
                    var hairMainKey = MaterialKey.ForFigure(figureShader, "_HAIR_CARD",
                        hairAlbMap, hairNrmMap, hairOrmMap, null, null, null,
                        cutoff: hairCoverage, cullOff: true, studioLight: studioLight,
                        hairTintColor: hairTint, hairTintParams: hairTintParams,
                        specScale: hairSpecScale, anisoFlowMap: hairFlowMap);
                    hairCapSlot = AddPooledSlot(slots, keys, in hairCapKey);
                    hairCardSlot = AddPooledSlot(slots, keys, in hairMainKey);
                    // The fringe needs its own shader. Its specular scale is 0.55 of the main one,
                    // so 0.36 gives 0.198.
                    if (fringeShader != null)
                    {
                        var hairFringeKey = MaterialKey.ForFringe(fringeShader,
                            hairAlbMap, hairNrmMap, hairOrmMap, hairCoverage, studioLight,
                            hairTint, hairTintParams, 0.55f * hairSpecScale, null, hairFlowMap);
                        hairFringeSlot = AddPooledSlot(slots, keys, in hairFringeKey);
                    }
                    // Strand detection runs only on desktop. On mobile, a strand prefab still
                    // renders with the card and fringe slots built above.
                    if (!QualityTier.Mobile)
                    {
                        // Strand prefabs (a HairFringe mesh and no HairCap) render through
                        // the dedicated strand shader: one core key and one fringe key.
                        var prefabSkins = hairPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                        var hasCapMesh = false;
                        var hasFringeMesh = false;
                        for (var i = 0; i < prefabSkins.Length; i++)
                        {
                            // Parts are classified by mesh name, falling back to the object name
                            // when a skin has no mesh, and matched case-insensitively.
                            var meshName = prefabSkins[i].sharedMesh != null ? prefabSkins[i].sharedMesh.name : prefabSkins[i].name;
                            if (string.Equals(meshName, "HairCap", StringComparison.OrdinalIgnoreCase)) hasCapMesh = true;
                            else if (string.Equals(meshName, "HairFringe", StringComparison.OrdinalIgnoreCase)) hasFringeMesh = true;
                        }
                        // Strand slots are made only for a prefab with a fringe mesh and no cap
                        // mesh. AttachGeneratedHairCards makes the same distinction when it mounts
                        // the prefab.
                        if (hasFringeMesh && !hasCapMesh)
                        {
                            if (cachedStrandShader == null)
                                cachedStrandShader = Resources.Load<Shader>("Characters/CharacterHairStrand");
                            if (cachedStrandShader != null)
                            {
                                // The core and fringe strand keys differ only in the fringe mode
                                // keyword. CreateMaterial reads that keyword to choose blending,
                                // depth writing and render queue. Neither key carries base maps.
                                var coreKey = MaterialKey.ForFringe(cachedStrandShader, null, null, null, 0f,
                                    studioLight, hairTint, hairTintParams, hairSpecScale, null, hairFlowMap);
                                var strandFringeKey = MaterialKey.ForFringe(cachedStrandShader, null, null, null, 0f,
                                    studioLight, hairTint, hairTintParams, hairSpecScale, "_HAIR_STRAND_FRINGE", hairFlowMap);
                                strandHairCoreSlot = AddPooledSlot(slots, keys, in coreKey);
                                strandHairFringeSlot = AddPooledSlot(slots, keys, in strandFringeKey);
                            }
                        }
                    }
                }
                else if (info.HasHair && hairAlb != null)
                {
                    // Fallback when no hair prefab is mounted: the model's own hair card atlas.
                    var hairMainKey = MaterialKey.ForFigure(figureShader, "_HAIR_CARD",
                        hairAlb, hairNrm, hairOrm, null, null, null,
                        cutoff: 0.42f, cullOff: true, studioLight: studioLight);
                    // Card fallback for the model's own hair: a fixed 0.42 cutoff, double-sided,
                    // plus a fringe material when the fringe shader exists.
                    hairCardSlot = AddPooledSlot(slots, keys, in hairMainKey);
                    if (fringeShader != null)
                    {
                        var hairFringeKey = MaterialKey.ForFringe(fringeShader,
                            hairAlb, hairNrm, hairOrm, cutoff: 0.42f, studioLight: studioLight);
                        hairFringeSlot = AddPooledSlot(slots, keys, in hairFringeKey);
                    }
                    // The specular and fin-fade overrides are written onto the pooled materials
                    // after creation, not carried in their keys. The fringe again gets 0.55 of the
                    // specular value.
                    if (!Mathf.Approximately(info.HairSpecScale, 1f))
                    {
                        slots[hairCardSlot].SetFloat("_SpecScale", info.HairSpecScale);
                        if (hairFringeSlot >= 0) slots[hairFringeSlot].SetFloat("_SpecScale", 0.55f * info.HairSpecScale);
                    }
                    // Fin fade is applied only when positive, to the card material and to the
                    // fringe when one exists.
                    if (info.HairFinFade > 0f)
                    {
                        slots[hairCardSlot].SetFloat("_HairFinFade", info.HairFinFade);
                        if (hairFringeSlot >= 0) slots[hairFringeSlot].SetFloat("_HairFinFade", info.HairFinFade);
                    }
                }

                // −1 leaves eyelash and tearline renderers on the skin slot.
                var eyelashSlot = -1;
                var tearlineSlot = -1;
                if (isV2 && fringeShader != null)
                {
                    // Eyelashes take the hair tint only for v3 members whose hair tint is present.
                    var lashTinted = isV3 && hasHairTint;
                    var lashFiberKey = MaterialKey.ForFringe(fringeShader, null, null, null, 0f,
                        studioLight,
                        hairTintColor: lashTinted ? (Color?)info.HairTintColor : null,
                        hairTintParams: lashTinted ? (Vector4?)info.HairTintParams : null,
                        modeKeyword: "_EYELASH_FIBER");
                    eyelashSlot = AddPooledSlot(slots, keys, in lashFiberKey);
                    var lashMeniscusKey = MaterialKey.ForFringe(fringeShader, null, null, null, 0f,
                        studioLight, modeKeyword: "_TEAR_MENISCUS");
                    tearlineSlot = AddPooledSlot(slots, keys, in lashMeniscusKey);
                }

                // The capacity leaves room for renderers added on top of the model's own: fringe
                // copies and mounted hair parts.
                var renderers2 = new List<SkinnedMeshRenderer>(renderers.Length + (buildsHair ? 6 : 1));
                // rendererSlots[i] is always the material slot of renderers2[i]. Every Add to one
                // list is paired with an Add to the other, here and inside
                // AttachGeneratedHairCards.
                var rendererSlots = new List<int>(renderers.Length + (buildsHair ? 6 : 1));
                // Every body-mesh renderer the visual contacts should sample for skin:
                // the base mesh plus each outfit child.
                var bodyContactSkins = new List<SkinnedMeshRenderer>(6);
                // v2 bodies keep same-name "X_LOD1"/"X_LOD2" renderers beside LOD0.
                // Keep one canonical skin per base name.
                var contactSkinBestLodByBase = isV2
                    ? new Dictionary<string, (int Lod, int SkinIndex)>(6, StringComparer.Ordinal)
                    : null;
                // Sole points prefer boot renderers over the body. Both are taken only from LOD0
                // or unsuffixed meshes, and when several match, the last one seen wins.
                SkinnedMeshRenderer liveBootRenderer = null, bodySoleFallbackRenderer = null;
                var female = string.Equals(info.Sex, "female", StringComparison.OrdinalIgnoreCase);
                // Mounted hair hangs from this transform. It becomes the parent of the model's
                // hair renderer when that renderer is replaced.
                var hairParent = root.transform;

                // Chooses which body-part renderers the contacts sample. Pre-v2 members keep every
                // unsuffixed or LOD0 renderer. v2 members keep one entry per base name and replace
                // it only with a larger LOD index, up to 2, with unsuffixed counting as 0. For
                // example, Body_LOD0, Body_LOD1 and Body_LOD2 seen in that order end with
                // Body_LOD2 in the entry's original position.
                void RecordBodyContactSkin(string baseName, int lod, SkinnedMeshRenderer smr)
                {
                    if (contactSkinBestLodByBase == null)
                    {
                        if (lod <= 0) bodyContactSkins.Add(smr);
                        return;
                    }
                    const int maxLod = 2;
                    var safeLod = lod < 0 ? 0 : lod;
                    if (safeLod > maxLod) return;
                    if (!contactSkinBestLodByBase.TryGetValue(baseName, out var selected))
                    {
                        contactSkinBestLodByBase[baseName] = (safeLod, bodyContactSkins.Count);
                        bodyContactSkins.Add(smr);
                        return;
                    }
                    // A replacement reuses the original list position, so bodyContactSkins never
                    // holds two renderers with the same base name.
                    if (safeLod <= selected.Lod) return;
                    if (selected.SkinIndex >= 0 && selected.SkinIndex < bodyContactSkins.Count)
                        bodyContactSkins[selected.SkinIndex] = smr;
                    contactSkinBestLodByBase[baseName] = (safeLod, selected.SkinIndex);
                }
                // Second pass: every renderer gets a slot chosen by base name, falling back to
                // body skin. Some older meshes are first swapped for reshaped copies.
                for (var i = 0; i < renderers.Length; i++)
                {
                    var r = renderers[i];
                    var baseName = StripLodSuffix(r.name, out var lod);
                    var preferredLod0 = lod <= 0;
                    int slot;
                    if (baseName == "Body")
                    {
                        slot = skinSlot;
                        if (preferredLod0) bodySoleFallbackRenderer = r;
                        RecordBodyContactSkin(baseName, lod, r);
                        // Only pre-v2 members with this flag are changed, and only when both eye
                        // meshes exist. The eye point is the midpoint of the two eye mesh bounds
                        // centres, in world space.
                        if (!isV2 && info.BodyCloseNeckNotch && r.sharedMesh != null && eyeLRenderer != null
                            && eyeRRenderer != null && eyeLRenderer.sharedMesh != null && eyeRRenderer.sharedMesh != null)
                        {
                            var eyeWorld = 0.5f * (eyeLRenderer.transform.TransformPoint(eyeLRenderer.sharedMesh.bounds.center)
                                + eyeRRenderer.transform.TransformPoint(eyeRRenderer.sharedMesh.bounds.center));
                            r.sharedMesh = CloseBackNeckNotch(r.sharedMesh, r.transform, root.transform, eyeWorld);
                        }
                        // Pull bare wrist skin inside the garment cuffs marked by the cloth mask.
                        if (!isV2 && info.BodyWristSkinInCuffs && r.sharedMesh != null && clothMask != null)
                            r.sharedMesh = PullWristSkinIntoCuffs(r.sharedMesh, r.bones, clothMask);
                    }
                    else if (isV2 && (baseName == "Shirt" || baseName == "WorkShirt") && shirtSlot >= 0) slot = shirtSlot;
                    else if (isV2 && (baseName == "Jeans" || baseName == "Pants" || baseName == "WorkJeans") && jeansSlot >= 0)
                    {
                        // All jeans variants are recorded under the base name "Jeans" for contact
                        // selection, so Pants and WorkJeans pieces compete for a single entry.
                        slot = jeansSlot;
                        RecordBodyContactSkin("Jeans", lod, r);
                    }
                    else if (isV2 && (baseName == "Jacket" || baseName == "WorkJacket") && jacketSlot >= 0) slot = jacketSlot;
                    else if (baseName == "Boots")
                    {
                        // Boots use the boot slot when one was built and body skin otherwise.
                        slot = bootSlot >= 0 ? bootSlot : skinSlot;
                        if (preferredLod0) liveBootRenderer = r;
                        RecordBodyContactSkin(baseName, lod, r);
                    }
                    // The head mesh's baked helmet hair duplicates the mounted hair prefab.
                    else if (baseName == "Head")
                    {
                        // Head renderers always use the head skin slot and are always recorded as
                        // contact skin.
                        slot = skinHeadSlot;
                        // Baked hair is stripped from pre-v2 head meshes only when prefab hair
                        // replaces it. HairKeepHead skips the component-based stripping but not
                        // the shell stripping.
                        if (!isV2 && buildsHair && r.sharedMesh != null)
                        {
                            if (!info.HairKeepHead)
                                r.sharedMesh = StripHeadBakedHelmet(r.sharedMesh);
                            // A positive HairShellStrip.z turns shell stripping on. The whole
                            // vector gives the skull ellipse that StripHeadHairShell measures
                            // against.
                            if (info.HairShellStrip.z > 0f && eyeLRenderer != null
                                && eyeRRenderer != null && eyeLRenderer.sharedMesh != null && eyeRRenderer.sharedMesh != null)
                            {
                                var eyeWorld = 0.5f * (eyeLRenderer.transform.TransformPoint(eyeLRenderer.sharedMesh.bounds.center)
                                    + eyeRRenderer.transform.TransformPoint(eyeRRenderer.sharedMesh.bounds.center));
                                r.sharedMesh = StripHeadHairShell(r.sharedMesh, r.transform, root.transform, eyeWorld, info.HairShellStrip);
                            }
                        }
                        RecordBodyContactSkin(baseName, lod, r);
                    }
                    else if (r.name == "Eye.l" || r.name == "Eye.r") slot = eyeSlot;
                    else if (isV2 && baseName == "Eyelashes" && eyelashSlot >= 0) slot = eyelashSlot;
                    else if (isV2 && baseName == "Tearline" && tearlineSlot >= 0) slot = tearlineSlot;
                    else if (baseName == "Hair" && buildsHair)
                    {
                        // Pre-v2 female hair meshes lose their eyelash cards here, even though the
                        // renderer is switched off just below.
                        if (!isV2 && female && eyeLRenderer != null && eyeRRenderer != null
                            && r.sharedMesh != null && eyeLRenderer.sharedMesh != null && eyeRRenderer.sharedMesh != null)
                        {
                            var eyeLLocal = r.transform.InverseTransformPoint(
                                eyeLRenderer.transform.TransformPoint(eyeLRenderer.sharedMesh.bounds.center));
                            var eyeRLocal = r.transform.InverseTransformPoint(
                                eyeRRenderer.transform.TransformPoint(eyeRRenderer.sharedMesh.bounds.center));
                            r.sharedMesh = StripFemaleEyelashCards(r.sharedMesh, eyeLLocal, eyeRLocal);
                        }
                        // The mounted prefab replaces the model's own hair and hangs beside it.
                        hairParent = r.transform.parent != null ? r.transform.parent : root.transform;
                        // The replaced hair renderer is disabled and its object deactivated. The
                        // continue keeps it out of renderers2, so it has no slot and SetVisible
                        // never turns it back on.
                        r.enabled = false;
                        r.gameObject.SetActive(false);
                        continue;
                    }
                    else if (baseName == "Hair" && hairCardSlot >= 0)
                    {
                        // Optional crown and back-band removal for pre-v2 card hair. The eye
                        // midpoint is taken from the eye mesh bounds, as elsewhere.
                        if (!isV2 && info.HairDropLegacyCrown && r.sharedMesh != null && eyeLRenderer != null
                            && eyeRRenderer != null && eyeLRenderer.sharedMesh != null && eyeRRenderer.sharedMesh != null)
                        {
                            var eyeMid = 0.5f * (eyeLRenderer.transform.TransformPoint(eyeLRenderer.sharedMesh.bounds.center)
                                + eyeRRenderer.transform.TransformPoint(eyeRRenderer.sharedMesh.bounds.center));
                            var eyeLocal = r.transform.InverseTransformPoint(eyeMid);
                            r.sharedMesh = DropLegacyHairCrown(r.sharedMesh, eyeLocal);
                        }
                        if (!isV2 && info.HairDropBackBands && r.sharedMesh != null && eyeLRenderer != null
                            && eyeRRenderer != null && eyeLRenderer.sharedMesh != null && eyeRRenderer.sharedMesh != null)
                        {
                            var eyeMid = 0.5f * (eyeLRenderer.transform.TransformPoint(eyeLRenderer.sharedMesh.bounds.center)
                                + eyeRRenderer.transform.TransformPoint(eyeRRenderer.sharedMesh.bounds.center));
                            r.sharedMesh = DropLegacyHairBackBands(r.sharedMesh, r.transform, root.transform,
                                eyeMid, info.HairDropSideTopStrips);
                        }
                        if (!isV2 && female && eyeLRenderer != null && eyeRRenderer != null
                            && r.sharedMesh != null && eyeLRenderer.sharedMesh != null && eyeRRenderer.sharedMesh != null)
                        {
                            var eyeLLocal = r.transform.InverseTransformPoint(
                                eyeLRenderer.transform.TransformPoint(eyeLRenderer.sharedMesh.bounds.center));
                            var eyeRLocal = r.transform.InverseTransformPoint(
                                eyeRRenderer.transform.TransformPoint(eyeRRenderer.sharedMesh.bounds.center));
                            r.sharedMesh = StripFemaleEyelashCards(r.sharedMesh, eyeLLocal, eyeRLocal);
                        }
                        // Card hair renders with the card slot. For LOD0 or unsuffixed meshes, a
                        // fringe copy is added before the mesh itself.
                        slot = hairCardSlot;
                        // The fringe copy is a second renderer that shares the mesh, bones and
                        // local transform and draws the fringe material. Its name, "HairFringe",
                        // marks it as a no-shadow overlay for the LOD group and for
                        // SetStudioLight.
                        if (hairFringeSlot >= 0 && preferredLod0)
                        {
                            var fringeGO = new GameObject("HairFringe");
                            if (layer >= 0) fringeGO.layer = layer;
                            fringeGO.transform.SetParent(r.transform.parent, false);
                            fringeGO.transform.localPosition = r.transform.localPosition;
                            fringeGO.transform.localRotation = r.transform.localRotation;
                            fringeGO.transform.localScale = r.transform.localScale;
                            var fringe = fringeGO.AddComponent<SkinnedMeshRenderer>();
                            fringe.sharedMesh = r.sharedMesh;
                            fringe.bones = r.bones;
                            fringe.rootBone = r.rootBone;
                            fringe.sharedMaterial = slots[hairFringeSlot];
                            // Passing isFringe as true turns shadow casting off for the copy.
                            ConfigureRenderer(fringe, studioLight, true, forceMatrixRecalcPerRender);
                            renderers2.Add(fringe);
                            rendererSlots.Add(hairFringeSlot);
                        }
                    }
                    else slot = skinSlot;
                    // Every branch that reaches this line has set slot; the branch that mounts
                    // prefab hair skips it with continue.
                    r.sharedMaterial = slots[slot];
                    // Eyelash, tearline and HairFringe renderers cast no shadows. All others cast
                    // shadows only outside studio light.
                    ConfigureRenderer(r, studioLight, IsNoShadowOverlayRenderer(r.name), forceMatrixRecalcPerRender);
                    renderers2.Add(r);
                    rendererSlots.Add(slot);
                }
                // Built once all model renderers are known. Fringe copies have no LOD suffix, so
                // they join LOD0 only. Mounted hair is added after this call under its own LOD
                // group, so it never joins this one.
                var bodyLodGroup = BuildOptionalBodyLodGroup(root, renderers2, studioLight);
                // Hair is mounted only when a hair prefab exists. The call appends its renderers
                // and slots to the same two lists.
                var hairLodGroup = !buildsHair ? null : AttachGeneratedHairCards(
                    hairPrefab, hairParent, allTransforms, layer, studioLight, forceMatrixRecalcPerRender,
                    slots, hairCapSlot, hairCardSlot, hairFringeSlot,
                    strandHairCoreSlot, strandHairFringeSlot,
                    renderers2, rendererSlots);

                // Normalize to the Root/Armature/Hips shape the clip paths assume.
                var hipsNode = root.transform.Find("mixamorig:Hips");
                // Hips sitting directly under the root are moved under a new "Armature" node, and
                // the transform list is gathered again so it includes that node.
                if (hipsNode != null && root.transform.Find("Armature") == null)
                {
                    var armature = new GameObject("Armature").transform;
                    if (layer >= 0) armature.gameObject.layer = layer;
                    armature.SetParent(root.transform, false);
                    hipsNode.SetParent(armature, false);
                    allTransforms = root.GetComponentsInChildren<Transform>(true);
                }

                // The motion root is the Armature's parent when one is found, otherwise the
                // instantiated root.
                var armatureRoot = FindBone(allTransforms, "Armature");
                var motionRoot = (armatureRoot != null && armatureRoot.parent != null) ? armatureRoot.parent : root.transform;

                // Bones carry the render; clips are sampled, not driven by the Animator.
                var animator = motionRoot.GetComponent<Animator>();
                // Makes sure the motion root has an Animator and keeps it disabled, like the
                // components disabled earlier.
                if (animator == null) animator = motionRoot.gameObject.AddComponent<Animator>();
                animator.enabled = false;

                // Without a ground function, the ground is the root's height at the moment it is
                // asked for, so moving the root moves the ground with it.
                var groundFn = groundHeight ?? new Func<float, float, float>((x, z) => root.transform.position.y);
                var rigLegs = LegPlacement.ForMixamo(root.transform, groundFn);
                var soleMesh = liveBootRenderer != null ? liveBootRenderer : bodySoleFallbackRenderer;
                // Sole points come from the live boot mesh or the LOD0 body mesh, with 0.015
                // passed along. With neither mesh, no sole points are set.
                if (soleMesh != null)
                    rigLegs.SetSolePoints(soleMesh, 0.015f);
                rigLegs.Floor = 0f;

                // Contacts sample the bodyContactSkins chosen above. The 0.02 value and the 0.25
                // lift cap are passed to the contact helper.
                var rigContacts = SurfaceContacts.ForMixamo(root.transform, groundFn, bodyContactSkins, 0.02f);
                rigContacts.MaxBodyLift = 0.25f;
                // Face shape is applied to the built skeleton before the motion helpers below are
                // bound.
                ApplyFaceShape(root.transform, head, allTransforms, in info.FaceShape);
                // Per-member seeds. For example, member 12 gives 12 × 17 + 5 = 209 here and 12 ×
                // 31 + 7 = 379 for focus.
                var rigSecondaryMotion = CharacterSecondaryMotion.Bind(
                    root.transform, info.Number * 17 + 5);
                // The upper lid offset is converted from millimetres to metres (2 mm gives 0.002)
                // and the gaze pitch is passed through, both only when the face shape has
                // variation.
                var rigFocusRig = CharacterFocusRig.Bind(root.transform, info.Number * 31 + 7,
                    info.FaceShape.HasVariation ? info.FaceShape.UpperLidMm * 0.001f : 0f,
                    info.FaceShape.HasVariation ? info.FaceShape.GazePitchDeg : 0f);

                // Gathered fresh so the helpers see the Armature node and any hair chain bones the
                // hair mount created.
                var allBoneTransforms = root.GetComponentsInChildren<Transform>(true);
                // Hair springs are bound only when prefab hair was mounted with a LOD group.
                var rigHairSprings = (hairLodGroup != null) ? CharacterHairSprings.Bind(head, allBoneTransforms) : null;
                SkinnedMeshRenderer hemSkinMesh = null;
                for (var i = 0; i < renderers2.Count; i++)
                {
                    var hs = renderers2[i];
                    var hemSlug = hs != null ? hs.name : null;
                    if (hemSlug == null) continue;
                    if (hemSlug == "Body"
                        || (isV2 && (hemSlug == "Jacket_LOD0" || hemSlug == "Shirt_LOD0")))
                    {
                        hemSkinMesh = hs;
                        break;
                    }
                    if (hemSkinMesh == null && hemSlug == "Body_LOD0") hemSkinMesh = hs;
                }
                // Hem springs run on v1 and v3 bodies; v2 hems stay in the bind pose.
                var rigHemSprings = isV2 && !isV3 ? null
                    : CharacterHemSprings.Bind(allBoneTransforms, hemSkinMesh);
                // Planting contact is bound with the same hem mesh and the member's height, for
                // every rig version.
                var rigPlantingContact = CharacterPlantingContactSolver.Bind(
                    root.transform, allBoneTransforms, hemSkinMesh, info.HeightMeters);
                var rigPoseCorrectives = CharacterPoseCorrectives.Bind(allBoneTransforms, renderers2);
                var rigCapsuleAO = CharacterCapsuleAO.Bind(root.transform, allBoneTransforms, info.HeightMeters);
                // Capsule occlusion is registered whenever it binds, but it is enabled only for v2
                // members. Dispose unregisters it.
                if (rigCapsuleAO != null)
                {
                    rigCapsuleAO.Enabled = isV2;
                    rigCapsuleAO.Register();
                }
                string standInSummary = null;
                if (trackV3Tex)
                {
                    if (v3TextureFallbacks != null && v3TextureFallbacks.Count > 0)
                    {
                        materialFailureKey = ReportV3TextureFallbacks(
                            info.Name, cTag, v3TextureFallbacks, out standInSummary);
                    }
                    else
                    {
                        ClearV3TextureFallbackIfAny(cTag);
                    }
                }
                // The constructor registers the rig for texture notices when materialFailureKey is
                // set. UsesDesktopV3 is set after construction.
                return new CastCharacterRig(info, root, motionRoot, head, allTransforms,
                    renderers2.ToArray(), hairLodGroup, slots, keys, rendererSlots.ToArray(), rigLegs, rigContacts,
                    rigSecondaryMotion, rigFocusRig, eyeHeight, eyeUv, studioLight, forceMatrixRecalcPerRender,
                    hairSprings: rigHairSprings, hemSprings: rigHemSprings,
                    plantingContact: rigPlantingContact, bodyLodGroup: bodyLodGroup,
                    poseCorrectives: rigPoseCorrectives, capsuleAO: rigCapsuleAO,
                    reportedTextureFailureKey: materialFailureKey,
                    standInTextureSummary: standInSummary) { UsesDesktopV3 = useDesktopV3 };
            }
            catch
            {
                // Clears the notice only if this build reported one and no other live rig reports
                // the same key.
                ClearTextureFailureKey(materialFailureKey);
                // Each key acquired so far is released once. Materials that no other rig uses are
                // destroyed.
                for (var i = 0; i < keys.Count; i++)
                {
                    var key = keys[i];
                    ReleaseMaterial(in key);
                }
                if (root != null)
                {
                    // In play mode Destroy is deferred to the end of the frame; outside play mode
                    // DestroyImmediate is used.
                    if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(root);
                    else UnityEngine.Object.DestroyImmediate(root);
                }
                throw;
            }
        }

        /// <summary>
        /// Toggles only the renderers this rig owns. The disabled model hair stays off either way.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (Renderers == null) return;
            for (var i = 0; i < Renderers.Length; i++)
            {
                if (Renderers[i] != null) Renderers[i].enabled = visible;
            }
        }

        /// <summary>
        /// Swaps every pooled material to its studio-light (or gameplay) variant
        /// and reconfigures the renderers and LOD groups to match.
        /// </summary>
        public void SetStudioLight(bool studioLight)
        {
            // A disposed rig has already released its materials and must not acquire them again.
            // An unchanged mode returns early.
            if (IsDisposed) return;
            if (StudioLight == studioLight) return;
            StudioLight = studioLight;

            // Each slot moves its single reference from the old key to the variant. The variant is
            // created if no rig holds it yet, and the old material is destroyed when this was its
            // last holder. For example, if two rigs share a skin key and one switches, the old key
            // and the new key each end up with one reference.
            for (var i = 0; i < materialKeys.Count; i++)
            {
                var oldKey = materialKeys[i];
                var newKey = oldKey.WithStudioLight(studioLight);
                var material = AcquireMaterial(in newKey);
                ReleaseMaterial(in oldKey);
                materialKeys[i] = newKey;
                ownedMaterials[i] = material;
            }

            if (Renderers != null)
            {
                for (var i = 0; i < Renderers.Length; i++)
                {
                    var renderer = Renderers[i];
                    if (renderer == null) continue;
                    // Renderers pick up the new materials through their stored slot indices and
                    // get the shadow and probe settings of the new mode.
                    renderer.sharedMaterial = ownedMaterials[rendererMaterialSlots[i]];
                    ConfigureRenderer(renderer, studioLight, IsNoShadowOverlayRenderer(renderer.name),
                        forceMatrixRecalcPerRender);
                }
            }
            // Studio light pins both LOD groups to their most detailed level. −1 hands the choice
            // back to screen size.
            if (HairLodGroup != null) HairLodGroup.ForceLOD(studioLight ? 0 : -1);
            if (BodyLodGroup != null) BodyLodGroup.ForceLOD(studioLight ? 0 : -1);
        }

        public void RestoreBeforeSample()
        {
            // Resets each helper to its pre-sample state before a new clip sample. Any helper may
            // be absent.
            FocusRig?.RestoreBeforeSample();
            PlantingContact?.RestoreBeforeSample();
            SecondaryMotion?.RestoreBeforeSample();
            Contacts?.RestoreBeforeSample();
        }

        public void ApplySecondaryMotion(string motionId, float dt)
        {
            // Without secondary motion nothing is resolved. Otherwise the motion id is classified,
            // or read from the cache, before the helper receives the kind.
            if (SecondaryMotion == null) return;
            ResolveMotion(motionId);
            SecondaryMotion.ApplyAfterSample(dt, cachedMotionKind, motionId);
        }

        /// <summary>
        /// Authored contact values for both feet at a normalized clip phase.
        /// </summary>
        public static void EvaluateFootContacts(CastMotionInfo motion, float normalizedPhase,
            out float contactLeft, out float contactRight)
        {
            // Both feet use the same 0.035 value for EvaluateContact. A motion without contact
            // curves, or no motion at all, reports zero contact on both feet.
            if (motion != null && motion.HasContactCurves)
            {
                contactLeft = motion.EvaluateContact(true, normalizedPhase, 0.035f);
                contactRight = motion.EvaluateContact(false, normalizedPhase, 0.035f);
            }
            else
            {
                contactLeft = 0f;
                contactRight = 0f;
            }
        }

        /// <summary>
        /// Push viewer distance into the contacts. Returning true means the
        /// contacts just crossed their distance gate and need a solve.
        /// </summary>
        bool UpdateContactsViewerDistance(Vector3 viewer)
        {
            // Uses the root, or ClipRoot once Dispose has cleared the root. A true result tells
            // the caller the contacts need a solve now.
            if (Contacts == null) return false;
            var rigRoot = Root != null ? Root.transform : ClipRoot;
            if (rigRoot == null) return false;
            return Contacts.SetViewerDistanceSq((viewer - rigRoot.position).sqrMagnitude);
        }

        public void ApplyGroundContacts(string motionId, float dt, float contactWeight = 0f,
            float speedMps = 0f, Vector3? viewer = null)
        {
            // Leg placement runs only for locomotion motions. Hand contacts run for every motion.
            ResolveMotion(motionId);
            // Locomotion-only leg placement.
            if (Legs != null && cachedUsesLocomotion)
            {
                Legs.Solve(dt, contactWeight, speedMps);
                // The slope cue sends whichever of the ahead and applied slopes has the larger
                // magnitude, with the side slope alongside. For example, ahead −6° and applied 4°
                // send −6°.
                SecondaryMotion?.SetTerrainSlopeCue(
                    System.Math.Abs(Legs.AppliedAheadSlopeDeg) > System.Math.Abs(Legs.AppliedSlopeDeg)
                        ? Legs.AppliedAheadSlopeDeg
                        : Legs.AppliedSlopeDeg,
                        Legs.AppliedSideSlopeDeg);
            }
            ApplyHandContacts(motionId, dt, viewer);
        }

        /// <summary>
        /// Posture-owned hand support (squat hand on thigh), then pose correctives
        /// unless they are resting.
        /// </summary>
        public void ApplyHandContacts(string motionId, float dt, Vector3? viewer = null)
        {
            // The squat flag is fed on every call so the helper can ease in and out over dt.
            // Contacts solve on every call, whatever the distance gate returns.
            ResolveMotion(motionId);
            if (Contacts != null)
            {
                Contacts.SetSquatHandOnThigh(cachedIsSquat, dt);
                if (viewer.HasValue) UpdateContactsViewerDistance(viewer.Value);
                Contacts.Solve();
            }
            // Correctives are skipped while they report resting.
            if (PoseCorrectives != null && !PoseCorrectives.RestingForTest)
                PoseCorrectives.Evaluate();
        }

        public void ApplyPoseCorrectives() => PoseCorrectives?.Evaluate();

        /// <summary>
        /// Distance-gated pose correctives: far bodies skip the work.
        /// </summary>
        public void ApplyPoseCorrectives(Vector3 viewer, float maxDistance = 12f)
        {
            // Contacts solve only when the viewer crosses the distance gate. Correctives do their
            // own distance check, with a default of 12.
            if (UpdateContactsViewerDistance(viewer)) Contacts.Solve();
            PoseCorrectives?.Evaluate(viewer, maxDistance);
        }

        /// <summary>
        /// Evaluate the motion's authored eye target after all body IK and anatomy
        /// corrections.
        /// </summary>
        public void ApplyFocus(float dt, Vector3 viewerWorldPos, CastMotionInfo motion)
        {
            // The contact gate is updated even when there is no focus rig.
            if (UpdateContactsViewerDistance(viewerWorldPos)) Contacts.Solve();
            if (FocusRig == null) return;

            // The parsed spec is rebuilt only when the motion, or one of its focus fields, has
            // changed. A null motion uses the default camera spec, and the other cached fields are
            // not read for it.
            if (!IsFocusSpecCacheValid(motion))
            {
                cachedFocusMotion = motion;
                if (motion != null)
                {
                    cachedFocusMode = motion.FocusMode;
                    cachedFocusOffset = motion.FocusOffset;
                    cachedHeadShare = motion.HeadShare;
                    cachedNeckShare = motion.NeckShare;
                    cachedMaxYawDeg = motion.MaxYawDeg;
                    cachedMaxPitchUpDeg = motion.MaxPitchUpDeg;
                    cachedMaxPitchDownDeg = motion.MaxPitchDownDeg;
                    cachedFocusSpec = MotionFocusSpec.ParseMode(motion.FocusMode, motion.FocusOffset,
                        motion.HeadShare, motion.NeckShare, motion.MaxYawDeg,
                        motion.MaxPitchUpDeg, motion.MaxPitchDownDeg);
                }
                else
                {
                    cachedFocusMode = null;
                    cachedFocusSpec = MotionFocusSpec.DefaultCamera;
                }
                hasCachedFocus = true;
            }

            // Terrain and turn cues are fed before the focus rig runs, using values from the
            // latest leg and secondary motion solves.
            if (Legs != null)
                FocusRig.SetTerrainFootingCue(Legs.AppliedAheadSlopeDeg, Legs.AppliedTerrainRoughnessMeters);
            if (SecondaryMotion != null)
                FocusRig.SetTurnYawCue(SecondaryMotion.SmoothedYawRateDegPerSec);
            FocusRig.ApplyAfterSample(dt, viewerWorldPos, in cachedFocusSpec);
        }

        public void ApplySpringChains(float dt)
        {
            // Steps both chains with no distance gate; callers that want gating use the overload
            // below.
            HairSprings?.Step(dt);
            HemSprings?.Step(dt);
        }

        /// <summary>
        /// Single stage wind across all springs. Call before
        /// <see cref="ApplySpringChains(float,Vector3,float)"/> each visible LateUpdate.
        /// </summary>
        public void SetSpringWind(Vector3 directionWorld, float level, float time)
        {
            // Both chains get the same wind, and either chain may be absent.
            HairSprings?.SetWind(directionWorld, level, time);
            HemSprings?.SetWind(directionWorld, level, time);
        }

        /// <summary>
        /// Distance-gated spring chains: beyond the range the springs are put to
        /// rest once and then skipped.
        /// </summary>
        public void ApplySpringChains(float dt, Vector3 viewer, float maxDistance = SpringChainsMaxDistance)
        {
            // Distance is measured from the head, and without a head bone the springs always step.
            // For example, a maxDistance of 8 compares the squared distance with 64, so a head 9 m
            // away (81) rests the springs.
            if (Head != null)
            {
                var distanceSq = (Head.position - viewer).sqrMagnitude;
                if (distanceSq > maxDistance * maxDistance)
                {
                    if (springChainsResting) return;
                    HairSprings?.Rest();
                    HemSprings?.Rest();
                    springChainsResting = true;
                    return;
                }
            }
            // Cleared before stepping, so leaving range again triggers a fresh Rest.
            springChainsResting = false;
            ApplySpringChains(dt);
        }

        public void Dispose()
        {
            // A second call returns at once. The flag is set first, so nothing below runs twice.
            if (IsDisposed) return;
            IsDisposed = true;
            CapsuleAO?.Unregister();
            // Helpers are restored before the hierarchy is destroyed.
            FocusRig?.RestoreBeforeSample();
            SecondaryMotion?.RestoreBeforeSample();
            if (Root != null)
            {
                if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(Root);
                else UnityEngine.Object.DestroyImmediate(Root);
                Root = null;
            }
            if (!string.IsNullOrEmpty(reportedTextureFailureKey))
            {
                // The rig leaves the registry first. The notice is then cleared only if no other
                // live rig still reports the same key.
                rigsWithTextureFailures.Remove(this);
                ClearTextureFailureKey(reportedTextureFailureKey);
            }
            // Releases exactly the references taken in Create or SetStudioLight, then empties both
            // lists so the rig holds none.
            for (var i = 0; i < materialKeys.Count; i++)
            {
                var key = materialKeys[i];
                ReleaseMaterial(in key);
            }
            materialKeys.Clear();
            ownedMaterials.Clear();
        }

        /// <summary>
        /// Called from hot LateUpdate paths. Skips classification when the clip id
        /// is unchanged frame to frame.
        /// </summary>
        void ResolveMotion(string motionId)
        {
            // The reference check is a quick path for the usual case of the same string instance
            // every frame; an equal but distinct string is caught by the ordinal check. A null id
            // matches a cached null.
            if (hasCachedMotion && ReferenceEquals(motionId, cachedMotionId)) return;
            if (hasCachedMotion && string.Equals(motionId, cachedMotionId, StringComparison.Ordinal)) return;
            cachedMotionId = motionId;
            cachedMotionKind = CharacterTransitionCurve.ClassifyMotion(motionId);
            cachedUsesLocomotion = UsesLocomotionLegPlacement(motionId);
            // Only the exact id "squat", compared case-insensitively, turns on thigh hand support.
            cachedIsSquat = string.Equals(motionId, "squat", StringComparison.OrdinalIgnoreCase);
            hasCachedMotion = true;
        }

        /// <summary>
        /// Cache the derived focus state, not just the motion object: the motion's
        /// focus fields can be changed in place, so each is compared against the
        /// values the cached spec was parsed from.
        /// </summary>
        bool IsFocusSpecCacheValid(CastMotionInfo motion)
        {
            // The mode string is compared by reference, so assigning an equal but new string
            // causes a reparse. Float fields are compared exactly.
            if (!hasCachedFocus || !ReferenceEquals(motion, cachedFocusMotion)) return false;
            if (motion == null) return true;
            return ReferenceEquals(motion.FocusMode, cachedFocusMode)
                && motion.FocusOffset == cachedFocusOffset
                && motion.HeadShare == cachedHeadShare
                && motion.NeckShare == cachedNeckShare
                && motion.MaxYawDeg == cachedMaxYawDeg
                && motion.MaxPitchUpDeg == cachedMaxPitchUpDeg
                && motion.MaxPitchDownDeg == cachedMaxPitchDownDeg;
        }

        /// <summary>
        /// UV of the most forward (+Z) vertex of the eye mesh: the cornea apex.
        /// </summary>
        public static Vector4 ComputeEyeUvCenter(Mesh eyeMesh)
        {
            // Falls back to the default apex UV when the mesh is missing or empty, or when its UV
            // count differs from its vertex count. +Z is measured in mesh space, and on a tie the
            // first vertex is kept.
            if (eyeMesh == null) return DefaultEyeUvCenter;
            var vertices = eyeMesh.vertices;
            var uv = eyeMesh.uv;
            if (vertices == null || uv == null || vertices.Length == 0 || uv.Length != vertices.Length)
                return DefaultEyeUvCenter;

            var star = 0;
            var bestZ = vertices[0].z;
            for (var i = 1; i < vertices.Length; i++)
            {
                if (vertices[i].z > bestZ) { star = i; bestZ = vertices[i].z; }
            }

            var starUv = uv[star];
            return new Vector4(starUv.x, starUv.y, 0f, 0f);
        }

        /// <summary>
        /// The larger of the U and V extents over all UVs, or 0 without a mesh or UVs. For example,
        /// U from 0.1 to 0.7 and V from 0.2 to 0.4 give 0.6, which is above Create's 0.5 threshold.
        /// </summary>
        static float ComputeEyeUvSpan(Mesh eyeMesh)
        {
            if (eyeMesh == null) return 0f;
            var uv = eyeMesh.uv;
            if (uv == null || uv.Length == 0) return 0f;
            var minX = uv[0].x;
            var maxX = uv[0].x;
            var minY = uv[0].y;
            var maxY = uv[0].y;
            for (var i = 1; i < uv.Length; i++)
            {
                if (uv[i].x < minX) minX = uv[i].x;
                if (uv[i].x > maxX) maxX = uv[i].x;
                if (uv[i].y < minY) minY = uv[i].y;
                if (uv[i].y > maxY) maxY = uv[i].y;
            }
            return Mathf.Max(maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Recognises only _LOD0, _LOD1 and _LOD2, case-insensitively, and reports −1 for anything
        /// else. For example, "Body_LOD1" gives "Body" and 1, while "Body" gives "Body" and −1.
        /// Names under six characters, too short for a base plus a suffix, are returned as they
        /// are, and null becomes "".
        /// </summary>
        static string StripLodSuffix(string name, out int lodIndex)
        {
            lodIndex = -1;
            if (string.IsNullOrEmpty(name) || name.Length < 6) return name ?? "";
            if (name.EndsWith("_LOD0", StringComparison.OrdinalIgnoreCase))
            {
                lodIndex = 0;
                return name.Substring(0, name.Length - 5);
            }
            if (name.EndsWith("_LOD1", StringComparison.OrdinalIgnoreCase))
            {
                lodIndex = 1;
                return name.Substring(0, name.Length - 5);
            }
            if (name.EndsWith("_LOD2", StringComparison.OrdinalIgnoreCase))
            {
                lodIndex = 2;
                return name.Substring(0, name.Length - 5);
            }
            return name;
        }

        static void CollectV3TextureFallback(string slot, string expectedKey, Texture2D fallbackTex,
            ref List<V3TextureFallback> fallbacks)
        {
            if (fallbacks == null) fallbacks = new List<V3TextureFallback>(4);
            var fallbackName = fallbackTex != null && !string.IsNullOrEmpty(fallbackTex.name) ? fallbackTex.name : null;
            fallbacks.Add(new V3TextureFallback(slot, expectedKey, fallbackName));
        }

        static string ReportV3TextureFallbacks(string memberName, string cTag, List<V3TextureFallback> fallbacks,
            out string detail)
        {
            var key = "cast-tex:" + cTag;
            var who = string.IsNullOrWhiteSpace(memberName) ? cTag : memberName + " (" + cTag + ")";
            if (fallbacks.Count == 1)
            {
                var only = fallbacks[0];
                detail = only.FallbackName != null
                    ? who + " has stand-in textures: " + only.Slot + " missing (using " + only.FallbackName + ")."
                    : who + " has stand-in textures: " + only.Slot + " missing.";
            }
            else
            {
                var summary = new StringBuilder();
                summary.Append(who).Append(" has stand-in textures: ");
                var shown = fallbacks.Count < 3 ? fallbacks.Count : 3;
                for (var i = 0; i < shown; i++)
                {
                    if (i > 0) summary.Append(", ");
                    summary.Append(fallbacks[i].Slot);
                }
                var more = fallbacks.Count - shown;
                if (more > 0) summary.Append(" (+").Append(more).Append(" more)");
                summary.Append(" missing.");
                detail = summary.ToString();
            }

            var log = new StringBuilder();
            for (var i = 0; i < fallbacks.Count; i++)
            {
                if (i > 0) log.Append("; ");
                var f = fallbacks[i];
                log.Append(f.Slot).Append(": missing=").Append(f.ExpectedKey)
                    .Append(", fallback=").Append(f.FallbackName ?? "none");
            }
            FailureNotice.Report(key, detail, log.ToString());
            return key;
        }

        static void ClearV3TextureFallbackIfAny(string cTag)
        {
            // Skips the lookup entirely when no notice is active.
            if (!FailureNotice.Any) return;
            ClearTextureFailureKey("cast-tex:" + cTag);
        }

        static void ClearTextureFailureKey(string key)
        {
            // Null or empty keys are ignored. Otherwise the notice stays while any live rig
            // reports it.
            if (string.IsNullOrEmpty(key)) return;
            if (!AnyLiveRigReportsTextureFailure(key)) FailureNotice.Clear(key);
        }

        static bool AnyLiveRigReportsTextureFailure(string key)
        {
            // Scans backwards so dead entries (disposed, destroyed or without a root) can be
            // removed in the same pass. Keys are matched case-insensitively.
            for (var i = rigsWithTextureFailures.Count - 1; i >= 0; i--)
            {
                var rig = rigsWithTextureFailures[i];
                if (rig == null || rig.IsDisposed || rig.Root == null)
                {
                    rigsWithTextureFailures.RemoveAt(i);
                    continue;
                }
                if (string.Equals(rig.reportedTextureFailureKey, key, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// v2 garment child (Shirt/Jeans/Jacket): member v3 maps first (when
        /// tracked), then the shared garment set, then the member's own garment
        /// maps, then the body's maps.
        /// </summary>
        static int BuildV2GarmentSlot(Shader figureShader, string cTag, string partPrefix, string sharedKey, bool isV3,
            Texture2D fallbackAlb, Texture2D fallbackNrm, Texture2D fallbackOrm, Texture2D fallbackMask,
            Texture2D fallbackWrinkle, bool cullOff, bool studioLight, List<Material> owned, List<MaterialKey> keys,
            Func<string, Texture2D> loadTex, ref List<V3TextureFallback> v3TextureFallbacks)
        {
            // Without a loader, textures come straight from Resources.
            if (loadTex == null) loadTex = Resources.Load<Texture2D>;

            // Each layer tries, in order: the member v3 key (when v3 tracking is on), the shared
            // garment set, the member's own garment map, then the body or v2 fallback. A tracked
            // layer not found under its v3 key is recorded even when a shared map fills it. For
            // example, no ".../c12/v3_shirt_albedo" but a shared shirt albedo records
            // "shirt_albedo" with the shared map's name.
            Texture2D LoadLayer(string suffix, Texture2D fallbackTex, ref List<V3TextureFallback> fallbacks)
            {
                var expectedKey = "Characters/Cast/Textures/" + cTag + "/v3_" + partPrefix + "_" + suffix;
                Texture2D tex = null;
                if (isV3) tex = loadTex(expectedKey);
                var foundV3 = tex != null;
                if (tex == null && !string.IsNullOrEmpty(sharedKey))
                    tex = loadTex("Characters/Cast/Textures/shared/" + sharedKey + "_" + suffix);
                if (tex == null)
                    tex = loadTex("Characters/Cast/Textures/" + cTag + "/" + partPrefix + "_" + suffix);
                if (tex == null) tex = fallbackTex;
                if (isV3 && !foundV3)
                    CollectV3TextureFallback(partPrefix + "_" + suffix, expectedKey, tex, ref fallbacks);
                return tex;
            }

            var albedo = LoadLayer("albedo", fallbackAlb, ref v3TextureFallbacks);
            var normal = LoadLayer("normal", fallbackNrm, ref v3TextureFallbacks);
            var orm = LoadLayer("orm", fallbackOrm, ref v3TextureFallbacks);
            var mask = LoadLayer("cloth_mask", fallbackMask, ref v3TextureFallbacks);
            var wrinkle = LoadLayer("wrinkle", fallbackWrinkle, ref v3TextureFallbacks);
            // Garments use the cloth weave mode, each with its own mask and wrinkle layer.
            var key = MaterialKey.ForFigure(figureShader, "_CLOTH_WEAVE",
                albedo, normal, orm, null, null, null,
                cutoff: 0f, cullOff: cullOff, studioLight: studioLight,
                clothMaskMap: mask, wrinkleMap: wrinkle);
            return AddPooledSlot(owned, keys, in key);
        }

        /// <summary>
        /// Gives tests access to body LOD grouping under the same rules Create uses.
        /// </summary>
        public static LODGroup BuildBodyLodGroupForTest(GameObject root, List<SkinnedMeshRenderer> renderers,
            bool studioLight = false)
        {
            return BuildOptionalBodyLodGroup(root, renderers, studioLight);
        }

        /// <summary>
        /// Builds a body LODGroup from "_LOD0/1/2" renderers not already under a
        /// LODGroup. Renderers without a LOD suffix show at every level, except
        /// no-shadow overlays, which stay at LOD0 only.
        /// </summary>
        static LODGroup BuildOptionalBodyLodGroup(GameObject root, List<SkinnedMeshRenderer> renderers, bool studioLight)
        {
            // Returns null for a missing root or an empty renderer list.
            if (root == null || renderers == null || renderers.Count == 0) return null;
            List<Renderer> lod0 = null, lod1 = null, lod2 = null, unsuffixed = null;
            for (var i = 0; i < renderers.Count; i++)
            {
                var r = renderers[i];
                // Renderers already under any LODGroup, including one on their own object, are
                // left out; mounted hair sits under one.
                if (r == null || r.GetComponentInParent<LODGroup>() != null) continue;
                StripLodSuffix(r.name, out var lod);
                if (lod == 0) (lod0 ??= new List<Renderer>(8)).Add(r);
                else if (lod == 1) (lod1 ??= new List<Renderer>(8)).Add(r);
                else if (lod == 2) (lod2 ??= new List<Renderer>(8)).Add(r);
                else (unsuffixed ??= new List<Renderer>(4)).Add(r);
            }
            // A group needs LOD0 plus at least one farther level. Otherwise nothing is built and
            // every renderer stays visible at all distances.
            if (lod0 == null || (lod1 == null && lod2 == null)) return null;

            if (unsuffixed != null)
            {
                for (var i = 0; i < unsuffixed.Count; i++)
                {
                    var r = unsuffixed[i];
                    // Unsuffixed renderers join every level so they never vanish at distance,
                    // except overlays, which stay at LOD0 only.
                    lod0.Add(r);
                    if (r == null || !IsNoShadowOverlayRenderer(r.name))
                    {
                        lod1?.Add(r);
                        lod2?.Add(r);
                    }
                }
            }

            // Reuses a LODGroup already on the root instead of adding a second one.
            var group = root.GetComponent<LODGroup>();
            if (group == null) group = root.AddComponent<LODGroup>();
            // Three levels switch at 0.22, 0.07 and 0.005 of screen height. With only one far
            // level, LOD0 lasts until 0.14.
            if (lod1 != null && lod2 != null)
            {
                group.SetLODs(new[]
                {
                    new LOD(0.22f, lod0.ToArray()),
                    new LOD(0.07f, lod1.ToArray()),
                    new LOD(0.005f, lod2.ToArray()),
                });
            }
            else
            {
                var far = lod1 ?? lod2;
                group.SetLODs(new[]
                {
                    new LOD(0.14f, lod0.ToArray()),
                    new LOD(0.005f, far.ToArray()),
                });
            }
            group.RecalculateBounds();
            // Studio light pins the group to its most detailed level.
            group.ForceLOD(studioLight ? 0 : -1);
            return group;
        }

        static bool IsNoShadowOverlayRenderer(string rendererName)
        {
            // "HairFringe" must match exactly, while eyelash and tearline names match by prefix,
            // so their LOD variants count too. Matching is case-sensitive.
            if (string.IsNullOrEmpty(rendererName)) return false;
            return rendererName == "HairFringe"
                || rendererName.StartsWith("Eyelashes", StringComparison.Ordinal)
                || rendererName.StartsWith("Tearline", StringComparison.Ordinal);
        }

        static int AddPooledSlot(List<Material> owned, List<MaterialKey> keys, in MaterialKey key)
        {
            // Each call adds one slot and one pool reference, even for a key already in these
            // lists. Two identical keys therefore become two slots that share one material with a
            // count of two.
            var material = AcquireMaterial(in key);
            var index = owned.Count;
            owned.Add(material);
            keys.Add(key);
            return index;
        }

        static Material AcquireMaterial(in MaterialKey key)
        {
            // A pooled material destroyed outside the pool compares as null and is rebuilt in
            // place, keeping its count.
            if (sharedMaterials.TryGetValue(key, out var entry))
            {
                if (entry.Material == null) entry.Material = CreateMaterial(in key);
                entry.RefCount++;
                return entry.Material;
            }
            var material = CreateMaterial(in key);
            sharedMaterials.Add(key, new MaterialPoolEntry { Material = material, RefCount = 1 });
            return material;
        }

        static void ReleaseMaterial(in MaterialKey key)
        {
            // Releasing an unknown key does nothing. The material is destroyed when its count
            // reaches zero.
            if (!sharedMaterials.TryGetValue(key, out var entry)) return;
            entry.RefCount--;
            if (entry.RefCount > 0) return;
            sharedMaterials.Remove(key);
            if (entry.Material == null) return;
            if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(entry.Material);
            else UnityEngine.Object.DestroyImmediate(entry.Material);
        }

        static Material CreateMaterial(in MaterialKey key)
        {
            // The mode keyword, when set, selects the shader variant. The studio keyword is always
            // set explicitly, either on or off.
            var material = new Material(key.Shader);
            if (!string.IsNullOrEmpty(key.ModeKeyword)) material.EnableKeyword(key.ModeKeyword);
            if (key.StudioLight) material.EnableKeyword(StudioLightKeyword);
            else material.DisableKeyword(StudioLightKeyword);

            // The strand shader is recognised by its name and configured entirely in this branch,
            // which returns before the texture and figure settings below.
            if (key.Shader != null && string.Equals(key.Shader.name, "Torlavex/Character/HairStrand", StringComparison.Ordinal))
            {
                // Strand core renders alpha-to-coverage opaque; the strand fringe blends on top.
                var isFringe = string.Equals(key.ModeKeyword, "_HAIR_STRAND_FRINGE", StringComparison.Ordinal);
                if (key.HasHairTint)
                {
                    material.SetColor("_BaseColor", key.HairTintColor);
                    // The tip colour brightens the tint per channel. For example, (0.4, 0.3, 0.2)
                    // gives (0.62, 0.426, 0.26).
                    material.SetColor("_TipColor", new Color(key.HairTintColor.r * 1.55f,
                        key.HairTintColor.g * 1.42f, key.HairTintColor.b * 1.3f, 1f));
                }
                // Core and fringe differ in every value below. The core writes depth with
                // alpha-to-mask; the fringe turns both off, blends, and uses a different colour
                // mask and coverage boost.
                material.SetFloat("_IsFringe", isFringe ? 1f : 0f);
                material.SetFloat("_AlphaToMask", isFringe ? 0f : 1f);
                material.SetFloat("_ZWrite", isFringe ? 0f : 1f);
                material.SetFloat("_SrcBlend", isFringe ? 5f : 1f);
                material.SetFloat("_DstBlend", isFringe ? 10f : 0f);
                material.SetFloat("_ColorMask", isFringe ? 15f : 14f);
                material.SetFloat("_CoverageBoost", isFringe ? 1f : 4.5f);
                material.SetFloat("_SpecScale", key.SpecScale);
                if (key.AnisoFlowMap != null) material.SetTexture("_AnisoFlowMap", key.AnisoFlowMap);
                // The fringe's queue of 3000 comes after the core's 2005, so the fringe draws over
                // the core.
                material.renderQueue = isFringe ? 3000 : 2005;
                return material;
            }

            if (key.BaseMap != null) material.SetTexture("_BaseMap", key.BaseMap);
            if (key.NormalMap != null) material.SetTexture("_BumpMap", key.NormalMap);
            if (key.OrmMap != null) material.SetTexture("_OrmMap", key.OrmMap);
            if (key.ClothMaskMap != null) material.SetTexture("_ClothMaskMap", key.ClothMaskMap);
            if (key.AnisoFlowMap != null) material.SetTexture("_AnisoFlowMap", key.AnisoFlowMap);
            if (key.WrinkleMap != null)
            {
                material.SetTexture("_WrinkleMap", key.WrinkleMap);
                material.SetFloat("_WrinkleStrength", 1f);
            }
            // Normal-mapped materials get a bump scale of 0.95. A mode material without a normal
            // map gets 0, and a plain material without one keeps the shader default.
            if (key.NormalMap != null || !string.IsNullOrEmpty(key.ModeKeyword))
                material.SetFloat("_BumpScale", key.NormalMap != null ? 0.95f : 0f);
            // Cutoff is written when positive, and always for hair cards, so the cap's 0 replaces
            // the shader default.
            if (key.Cutoff > 0f || string.Equals(key.ModeKeyword, "_HAIR_CARD", StringComparison.Ordinal))
                material.SetFloat("_Cutoff", key.Cutoff);
            // Set to 0 when the key asks for double-sided drawing and to 2 otherwise.
            material.SetFloat("_Cull", key.CullOff ? 0f : 2f);
            // Shadow culling is relaxed only for double-sided hair cards. Other double-sided
            // materials still cull in the shadow pass.
            material.SetFloat("_ShadowCull",
                key.CullOff && string.Equals(key.ModeKeyword, "_HAIR_CARD", StringComparison.Ordinal) ? 0f : 2f);
            if (key.HasSkinShift) material.SetVector("_SkinToneShift", key.SkinShift);
            if (key.HasIris)
            {
                material.SetColor("_IrisTintColor", key.IrisColor);
                material.SetVector("_IrisParams", key.IrisParams);
            }
            // Values flagged as absent in the key leave the shader defaults in place.
            if (key.HasEyeCenter) material.SetVector("_EyeCenter", key.EyeCenter);
            if (key.SkinZoneMap != null) material.SetTexture(SkinZoneMapId, key.SkinZoneMap);
            if (key.EyeIrisMap != null) material.SetTexture(EyeIrisMapId, key.EyeIrisMap);
            if (key.HasHairTint)
            {
                material.SetColor("_HairTintColor", key.HairTintColor);
                material.SetVector("_HairTintParams", key.HairTintParams);
            }
            // The specular scale is written only when it differs from 1.
            if (!Mathf.Approximately(key.SpecScale, 1f)) material.SetFloat("_SpecScale", key.SpecScale);
            return material;
        }

        static void BindDesktopSkinDetail()
        {
            // A missing detail map binds the gray texture with zero parameters.
            var detail = Resources.Load<Texture2D>("Characters/Cast/Textures/shared/skin_micro_detail");
            Shader.SetGlobalTexture(SkinDetailMapId, detail != null ? detail : Texture2D.grayTexture);
            Shader.SetGlobalVector(SkinDetailParamsId, detail != null ? SkinDetailParams : Vector4.zero);
        }

        static void ConfigureRenderer(SkinnedMeshRenderer r, bool studioLight, bool isFringe, bool forceMatrixRecalcPerRender)
        {
            // Studio light turns off shadow casting, shadow receiving and probe lighting. Fringe
            // overlays never cast shadows.
            r.shadowCastingMode = !studioLight && !isFringe ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = !studioLight;
            r.lightProbeUsage = studioLight ? LightProbeUsage.Off : LightProbeUsage.BlendProbes;
            r.reflectionProbeUsage = studioLight ? ReflectionProbeUsage.Off : ReflectionProbeUsage.BlendProbes;
            // Every character renderer has motion vectors off, updates its bounds off-screen and
            // has dynamic occlusion off.
            r.skinnedMotionVectors = false;
            r.updateWhenOffscreen = true;
            r.forceMatrixRecalculationPerRender = forceMatrixRecalcPerRender;
            r.allowOcclusionWhenDynamic = false;
        }

        public static void ConfigureOffscreenCamera(Camera cam)
        {
            // Null cameras are ignored.
            if (cam == null) return;
            // Offscreen preview renders are driven manually and kept minimal.
            cam.enabled = false;
            cam.allowHDR = false;
            cam.allowMSAA = false;
            cam.useOcclusionCulling = false;
            var data = CameraExtensions.GetUniversalAdditionalCameraData(cam);
            // Uses renderer index 1 of the active pipeline asset's renderer list, so the asset
            // must define that renderer.
            data.SetRenderer(1);
            data.renderPostProcessing = false;
            data.antialiasing = AntialiasingMode.None;
            data.renderShadows = false;
            data.requiresColorTexture = false;
            data.requiresDepthTexture = false;
            data.stopNaN = false;
            data.dithering = false;
        }

        /// <summary>
        /// Applies the member's face-shape offsets to the facial bones, in a frame
        /// built from the eye line and the root's up axis.
        /// </summary>
        static void ApplyFaceShape(Transform root, Transform head, Transform[] bones, in CastFaceShape shape)
        {
            // Nothing happens without variation, a root, a head or bones. All offsets are clamped,
            // and millimetre values are converted to metres before use.
            if (!shape.HasVariation || root == null || head == null || bones == null) return;

            var eyeL = FindBone(bones, "Bip01 LEye");
            var eyeR = FindBone(bones, "Bip01 REye");
            var lidTopL = FindBone(bones, "Bip01 LEyeBlinkTop");
            var lidTopR = FindBone(bones, "Bip01 REyeBlinkTop");
            var lidBottomL = FindBone(bones, "Bip01 LEyeBlinkBottom");
            var lidBottomR = FindBone(bones, "Bip01 REyeBlinkBottom");
            var browL = FindBone(bones, "Bip01 LInnerEyebrow");
            var browR = FindBone(bones, "Bip01 RInnerEyebrow");
            var browM = FindBone(bones, "Bip01 MMiddleEyebrow");
            var browOuL = FindBone(bones, "Bip01 LOuterEyebrow");
            var browOuR = FindBone(bones, "Bip01 ROuterEyebrow");
            var cheekBoneL = FindBone(bones, "Bip01 LCheek");
            var cheekBoneR = FindBone(bones, "Bip01 RCheek");
            var jawL = FindBone(bones, "Bip01 LMasseter");
            var jawR = FindBone(bones, "Bip01 RMasseter");
            var chin = FindBone(bones, "Bip01 MJaw");
            var lip = FindBone(bones, "Bip01 MBottomLip");
            var lipL = FindBone(bones, "Bip01 LMouthBottom");
            var lipR = FindBone(bones, "Bip01 RMouthBottom");
            var nose = FindBone(bones, "Bip01 MNose");
            var mouthL = FindBone(bones, "Bip01 LMouthCorner");
            var mouthR = FindBone(bones, "Bip01 RMouthCorner");

            var up = root.up.normalized;
            // The right axis runs from the right eye to the left eye and is flattened onto the
            // plane normal to up.
            var right = eyeL != null && eyeR != null ? eyeL.position - eyeR.position : -root.right;
            right = Vector3.ProjectOnPlane(right, up);
            // A near-zero result, such as eyes stacked along up, falls back to the root's left
            // axis.
            right = right.sqrMagnitude > 0.000001f ? right.normalized : -root.right;
            var forward = Vector3.Cross(right, up).normalized;
            // Forward is flipped when needed so it points the same way as the root's forward.
            if (Vector3.Dot(forward, root.forward) < 0f) forward = -forward;

            // Skull width, length and depth are clamped to a fractional scale change of ±0.06.
            var sx = Mathf.Clamp(shape.SkullWidth, -0.06f, 0.06f);
            var sy = Mathf.Clamp(shape.FaceLength, -0.06f, 0.06f);
            var sz = Mathf.Clamp(shape.FaceDepth, -0.06f, 0.06f);
            if (Mathf.Abs(sx) > 0.0001f || Mathf.Abs(sy) > 0.0001f || Mathf.Abs(sz) > 0.0001f)
            {
                var localForward = head.InverseTransformDirection(forward).normalized;
                var localUp = head.InverseTransformDirection(up).normalized;
                var localRight = head.InverseTransformDirection(right).normalized;
                // Each head scale axis grows by the three shifts, weighted by how much of each
                // face axis lies along it. For example, when face forward is the head's local z, a
                // FaceDepth of 0.04 scales z by 1.04 and leaves x and y unchanged.
                var scale = new Vector3(
                    1f + sz * localForward.x * localForward.x + sy * localUp.x * localUp.x + sx * localRight.x * localRight.x,
                    1f + sz * localForward.y * localForward.y + sy * localUp.y * localUp.y + sx * localRight.y * localRight.y,
                    1f + sz * localForward.z * localForward.z + sy * localUp.z * localUp.z + sx * localRight.z * localRight.z);
                head.localScale = Vector3.Scale(head.localScale, scale);
                // Keep the eyes spherical after a non-uniform head resize.
                var headPreviewScale = (head.localScale.x + head.localScale.y + head.localScale.z) / 3f;
                CompensateEyeSphericity(head, eyeL, headPreviewScale);
                CompensateEyeSphericity(head, eyeR, headPreviewScale);
            }

            // Eye spacing is clamped to ±1 mm, and lids move 1.3 times as far and brows 0.45 times
            // as far. For example, 1 mm moves each eye 1 mm outward, the lids 1.3 mm and the brows
            // 0.45 mm.
            var eyeSep = Mathf.Clamp(shape.EyeSpacingMm, -1f, 1f) * 0.001f;
            if (Mathf.Abs(eyeSep) > 0.000001f)
            {
                var lidSep = eyeSep * 1.3f;
                ShiftBone(eyeL, right * eyeSep);
                ShiftBone(lidTopL, right * lidSep);
                ShiftBone(lidBottomL, right * lidSep);
                ShiftBone(eyeR, -right * eyeSep);
                ShiftBone(lidTopR, -right * lidSep);
                ShiftBone(lidBottomR, -right * lidSep);
                var browSep = eyeSep * 0.45f;
                ShiftBone(browL, right * browSep);
                ShiftBone(browOuL, right * browSep);
                ShiftBone(browR, -right * browSep);
                ShiftBone(browOuR, -right * browSep);
            }

            // Lids move; the eye bones themselves stay put.
            var lidUpper = Mathf.Clamp(shape.UpperLidMm, -2.5f, 2.5f) * 0.001f;
            // Lower lids are clamped to ±2 mm and upper lids to ±2.5 mm, and both move straight
            // along up.
            var lidLower = Mathf.Clamp(shape.LowerLidMm, -2.0f, 2.0f) * 0.001f;
            if (Mathf.Abs(lidUpper) > 0.000001f)
            {
                ShiftBone(lidTopL, up * lidUpper);
                ShiftBone(lidTopR, up * lidUpper);
            }
            if (Mathf.Abs(lidLower) > 0.000001f)
            {
                ShiftBone(lidBottomL, up * lidLower);
                ShiftBone(lidBottomR, up * lidLower);
            }

            // Tilt is clamped to ±8°, and below 0.05° nothing changes.
            var eyeTilt = Mathf.Clamp(shape.EyeTiltDeg, -8f, 8f);
            if (Mathf.Abs(eyeTilt) > 0.05f)
            {
                // Tilt is applied to the lid bones of each eye.
                var delta = Mathf.Tan(eyeTilt * Mathf.Deg2Rad);
                // Each side's outward direction is turned upward by the same angle, mirrored
                // across the face. For example, a 5° tilt gives a slope of about 0.087.
                var rotL = Quaternion.FromToRotation(right, (right + up * delta).normalized);
                var rotR = Quaternion.FromToRotation(-right, (-right + up * delta).normalized);
                if (lidTopL != null) lidTopL.rotation = rotL * lidTopL.rotation;
                if (lidBottomL != null) lidBottomL.rotation = rotL * lidBottomL.rotation;
                if (lidTopR != null) lidTopR.rotation = rotR * lidTopR.rotation;
                if (lidBottomR != null) lidBottomR.rotation = rotR * lidBottomR.rotation;
            }

            // Brow offsets. For example, a height of 2 mm and an arch of 2 mm raise the middle
            // brow 1.7 mm, the inner brows 2.2 mm and the outer brows 3.8 mm.
            var browHeight = Mathf.Clamp(shape.BrowHeightMm, -4.5f, 4.5f) * 0.001f;
            var browArch = Mathf.Clamp(shape.BrowArchMm, -4.5f, 4.5f) * 0.001f;
            if (Mathf.Abs(browHeight) > 0.000001f || Mathf.Abs(browArch) > 0.000001f)
            {
                ShiftBone(browM, up * (browHeight - browArch * 0.15f));
                ShiftBone(browL, up * (browHeight + browArch * 0.10f));
                ShiftBone(browR, up * (browHeight + browArch * 0.10f));
                ShiftBone(browOuL, up * (browHeight + browArch * 0.90f));
                ShiftBone(browOuR, up * (browHeight + browArch * 0.90f));
            }

            // Cheek lift also moves the cheeks forward by 0.35 of the lift.
            var cheekWidth = Mathf.Clamp(shape.CheekWidthMm, -5f, 5f) * 0.001f;
            var cheekLift = Mathf.Clamp(shape.CheekLiftMm, -4.5f, 4.5f) * 0.001f;
            if (Mathf.Abs(cheekWidth) > 0.000001f || Mathf.Abs(cheekLift) > 0.000001f)
            {
                ShiftBone(cheekBoneL, right * cheekWidth + up * cheekLift + forward * (cheekLift * 0.35f));
                ShiftBone(cheekBoneR, -right * cheekWidth + up * cheekLift + forward * (cheekLift * 0.35f));
            }

            // Jaw width is clamped to ±7 mm and moves each masseter bone outward by that amount.
            var jawW = Mathf.Clamp(shape.JawWidthMm, -7f, 7f) * 0.001f;
            if (Mathf.Abs(jawW) > 0.000001f)
            {
                ShiftBone(jawL, right * jawW);
                ShiftBone(jawR, -right * jawW);
            }

            // A chin drop moves the chin bone down and the lip bones up by 0.92 of the drop. A
            // forward chin shift moves the lips back by 0.72 of it. For example, a 2 mm drop
            // lowers the chin 2 mm and raises the lips 1.84 mm.
            var chinD = Mathf.Clamp(shape.ChinDropMm, -4.5f, 4.5f) * 0.001f;
            var chinF = Mathf.Clamp(shape.ChinFwdMm, -4f, 4f) * 0.001f;
            if (chin != null && (Mathf.Abs(chinD) > 0.000001f || Mathf.Abs(chinF) > 0.000001f))
            {
                ShiftBone(chin, -up * chinD + forward * chinF);
                var lipDelta = up * (chinD * 0.92f) - forward * (chinF * 0.72f);
                ShiftBone(lip, lipDelta);
                ShiftBone(lipL, lipDelta);
                ShiftBone(lipR, lipDelta);
            }

            var noseP = Mathf.Clamp(shape.NoseProjMm, -4f, 4f) * 0.001f;
            var noseT = Mathf.Clamp(shape.NoseTiltMm, -3.5f, 3.5f) * 0.001f;
            // A NoseScale at or below 0.01 counts as unset and leaves the scale at 1. Otherwise it
            // is clamped to 0.85–1.15 and multiplies the nose's current scale.
            var noseS = shape.NoseScale > 0.01f ? Mathf.Clamp(shape.NoseScale, 0.85f, 1.15f) : 1f;
            if (nose != null)
            {
                if (Mathf.Abs(noseP) > 0.000001f || Mathf.Abs(noseT) > 0.000001f)
                    ShiftBone(nose, forward * noseP + up * noseT);
                if (Mathf.Abs(noseS - 1f) > 0.0001f)
                    nose.localScale *= noseS;
            }

            // Mouth corners move outward by the width and up by the smile, and move back by a
            // quarter of the smile.
            var mouthW = Mathf.Clamp(shape.MouthWidthMm, -4.5f, 4.5f) * 0.001f;
            var mouthS = Mathf.Clamp(shape.MouthSmileMm, -3.5f, 3.5f) * 0.001f;
            if (Mathf.Abs(mouthW) > 0.000001f || Mathf.Abs(mouthS) > 0.000001f)
            {
                ShiftBone(mouthL, right * mouthW + up * mouthS - forward * (mouthS * 0.25f));
                ShiftBone(mouthR, -right * mouthW + up * mouthS - forward * (mouthS * 0.25f));
            }
        }

        static void ShiftBone(Transform bone, Vector3 worldDelta)
        {
            // A world-space move. A missing bone is skipped, so absent face bones are ignored.
            if (bone != null) bone.position += worldDelta;
        }

        // Counter-scales an eye so it stays round inside a non-uniformly scaled head.
        static void CompensateEyeSphericity(Transform head, Transform eye, float targetScale)
        {
            // Measures how long each eye axis becomes under the head's scale and sets the eye
            // scale to targetScale divided by that length, replacing its old scale. For example, a
            // head scale of (1.04, 1, 1), eye axes aligned with the head and a target of 1.0133
            // give an eye scale of (0.974, 1.013, 1.013).
            if (head == null || eye == null) return;
            var localX = head.InverseTransformDirection(eye.right).normalized;
            var localY = head.InverseTransformDirection(eye.up).normalized;
            var localZ = head.InverseTransformDirection(eye.forward).normalized;
            var worldX = Vector3.Scale(head.localScale, localX).magnitude;
            var worldY = Vector3.Scale(head.localScale, localY).magnitude;
            var worldZ = Vector3.Scale(head.localScale, localZ).magnitude;
            eye.localScale = new Vector3(
                worldX > 0.0001f ? targetScale / worldX : 1f,
                worldY > 0.0001f ? targetScale / worldY : 1f,
                worldZ > 0.0001f ? targetScale / worldZ : 1f);
        }

        /// <summary>
        /// A linear exact-name search. The first match wins, and null input gives null.
        /// </summary>
        public static Transform FindBone(Transform[] bones, string name)
        {
            if (bones == null) return null;
            for (var i = 0; i < bones.Length; i++)
            {
                if (bones[i] != null && bones[i].name == name) return bones[i];
            }
            return null;
        }

        /// <summary>
        /// Mounts the hair prefab's skins onto the live skeleton under a
        /// "HairCards" host with its own LODGroup. Hair chain bones missing on
        /// the live rig are recreated under their live parents.
        /// </summary>
        static LODGroup AttachGeneratedHairCards(GameObject hairPrefab, Transform parent, Transform[] liveBones,
            int layer, bool studioLight, bool forceMatrixRecalcPerRender, List<Material> owned, int capSlot, int cardSlot,
            int fringeSlot, int strandCoreSlot, int strandFringeSlot, List<SkinnedMeshRenderer> renderers, List<int> slots)
        {
            // A prefab without skins mounts nothing.
            var hairSkins = hairPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (hairSkins == null || hairSkins.Length == 0) return null;

            // Maps live bones by name; with duplicate names, the first in traversal order wins.
            var boneMap = new Dictionary<string, Transform>(liveBones.Length, StringComparer.Ordinal);
            for (var i = 0; i < liveBones.Length; i++)
            {
                if (liveBones[i] != null && !boneMap.ContainsKey(liveBones[i].name))
                    boneMap.Add(liveBones[i].name, liveBones[i]);
            }
            // Hips stand in for any bone that cannot be mapped. Without hips, such bones stay
            // null.
            boneMap.TryGetValue("mixamorig:Hips", out var fallbackRoot);
            GameObject host = null;

            // Maps a prefab bone to the live rig. Missing "HairChain_" bones are created
            // recursively under their live parents with the prefab's local pose, and any other
            // unmatched bone maps to null. Created bones are added to the map so later lookups
            // reuse them.
            Transform LocalizeHairBone(Transform src)
            {
                if (src == null) return null;
                if (boneMap.TryGetValue(src.name, out var liveBone)) return liveBone;
                if (!src.name.StartsWith("HairChain_", StringComparison.Ordinal)) return null;
                var liveParent = LocalizeHairBone(src.parent);
                if (liveParent == null) return null;
                var go = new GameObject(src.name);
                if (layer >= 0) go.layer = layer;
                var t = go.transform;
                t.SetParent(liveParent, false);
                t.localPosition = src.localPosition;
                t.localRotation = src.localRotation;
                t.localScale = src.localScale;
                boneMap.Add(src.name, t);
                return t;
            }

            // Builds one renderer under holder with the source's local transform. Unmapped bones
            // and the root bone fall back to hips. The renderer and its slot are appended to the
            // rig's lists so SetStudioLight and SetVisible reach it.
            SkinnedMeshRenderer BuildRenderer(Transform holder, string goName, SkinnedMeshRenderer source, int matSlot,
                bool isFringe, Mesh meshOverride = null)
            {
                var go = new GameObject(goName);
                if (layer >= 0) go.layer = layer;
                go.transform.SetParent(holder, false);
                go.transform.localPosition = source.transform.localPosition;
                go.transform.localRotation = source.transform.localRotation;
                go.transform.localScale = source.transform.localScale;

                var skin = go.AddComponent<SkinnedMeshRenderer>();
                skin.sharedMesh = meshOverride != null ? meshOverride : source.sharedMesh;
                var sourceBones = source.bones;
                var remapped = new Transform[sourceBones.Length];
                for (var i = 0; i < sourceBones.Length; i++)
                {
                    var bone = sourceBones[i];
                    if (bone != null && boneMap.TryGetValue(bone.name, out var liveBone))
                        remapped[i] = liveBone;
                    else
                        remapped[i] = fallbackRoot;
                }
                skin.bones = remapped;
                skin.rootBone = source.rootBone != null && boneMap.TryGetValue(source.rootBone.name, out var liveRoot)
                    ? liveRoot : fallbackRoot;
                skin.sharedMaterial = owned[matSlot];
                ConfigureRenderer(skin, studioLight, isFringe, forceMatrixRecalcPerRender);

                renderers.Add(skin);
                slots.Add(matSlot);
                return skin;
            }

            // Needs host, so it is called only after host is created.
            Transform EnsureGroup(string groupName)
            {
                var o = new GameObject(groupName);
                if (layer >= 0) o.layer = layer;
                o.transform.SetParent(host.transform, false);
                return o.transform;
            }

            // All chain bones are created before any renderer is built, so bone remapping can find
            // them.
            for (var i = 0; i < hairSkins.Length; i++)
            {
                var skinBones = hairSkins[i].bones;
                for (var k = 0; k < skinBones.Length; k++)
                {
                    if (skinBones[k] != null && skinBones[k].name.StartsWith("HairChain_", StringComparison.Ordinal))
                        LocalizeHairBone(skinBones[k]);
                }
            }

            // Prefab parts are classified by mesh name, and a later duplicate replaces an earlier
            // one.
            SkinnedMeshRenderer capSkin = null, lod0 = null, fringeLod0 = null, lod1 = null, lod2 = null;
            for (var i = 0; i < hairSkins.Length; i++)
            {
                var source = hairSkins[i];
                var name = source.sharedMesh != null ? source.sharedMesh.name : source.name;
                if (string.Equals(name, "HairCap", StringComparison.OrdinalIgnoreCase)) capSkin = source;
                else if (string.Equals(name, "Hair_LOD0", StringComparison.OrdinalIgnoreCase)) lod0 = source;
                else if (string.Equals(name, "HairFringe", StringComparison.OrdinalIgnoreCase)) fringeLod0 = source;
                else if (string.Equals(name, "Hair_LOD1", StringComparison.OrdinalIgnoreCase)) lod1 = source;
                else if (string.Equals(name, "Hair_LOD2", StringComparison.OrdinalIgnoreCase)) lod2 = source;
            }
            // Without a Hair_LOD0 part nothing is mounted and Create gets null, so no hair springs
            // are bound and the model's hair renderer stays disabled.
            if (lod0 == null) return null;

            host = new GameObject("HairCards");
            if (layer >= 0) host.layer = layer;
            host.transform.SetParent(parent, false);
            host.transform.localPosition = Vector3.zero;
            host.transform.localRotation = Quaternion.identity;
            host.transform.localScale = Vector3.one;

            SkinnedMeshRenderer capInstance = null;
            // The cap is built only when both its mesh and its slot exist.
            if (capSkin != null && capSlot >= 0)
                capInstance = BuildRenderer(EnsureGroup("Cap"), "Hair", capSkin, capSlot, false);

            // Strand levels are decimated only when no cap was built. Otherwise the distance
            // levels follow the card path.
            var useStrandCore = strandCoreSlot >= 0 && fringeLod0 != null && capInstance == null;
            var lodParts = new List<Renderer>(3);
            if (capInstance != null) lodParts.Add(capInstance);
            var lod0Holder = EnsureGroup("LOD0");
            // Strand prefabs draw Hair_LOD0 with the core slot and the HairFringe mesh with the
            // fringe slot, or with the core slot when there is no fringe slot. Card prefabs draw
            // Hair_LOD0 twice: once with the card slot and once as a fringe overlay.
            if (strandCoreSlot >= 0 && fringeLod0 != null)
            {
                lodParts.Add(BuildRenderer(lod0Holder, "Hair", lod0, strandCoreSlot, false));
                lodParts.Add(BuildRenderer(lod0Holder, "HairFringe", fringeLod0,
                    strandFringeSlot >= 0 ? strandFringeSlot : strandCoreSlot, true));
            }
            else
            {
                lodParts.Add(BuildRenderer(lod0Holder, "Hair", lod0, cardSlot, false));
                if (fringeSlot >= 0) lodParts.Add(BuildRenderer(lod0Holder, "HairFringe", lod0, fringeSlot, true));
            }

            // The cap stays visible at every LOD.
            var lod1Parts = new List<Renderer>(3);
            // The cap is added to every level so it stays visible at all distances.
            if (capInstance != null) lod1Parts.Add(capInstance);
            var lod2Parts = new List<Renderer>(2);
            if (capInstance != null) lod2Parts.Add(capInstance);

            if (useStrandCore)
            {
                // Strand hair's distance LODs are decimated copies of the LOD0 strands.
                var decimated = GetDecimatedStrandMeshes(lod0.sharedMesh);
                // cruiseMesh is null only when the source mesh is missing; in that case LOD1
                // repeats the LOD0 parts.
                if (decimated.cruiseMesh != null)
                    lod1Parts.Add(BuildRenderer(EnsureGroup("LOD1"), "Hair", lod0, strandCoreSlot, false, decimated.cruiseMesh));
                else lod1Parts.AddRange(lodParts);
                // Without a far mesh, LOD2 reuses one LOD1 renderer: the second one when LOD1
                // holds more than one, otherwise the first.
                if (decimated.farMesh != null)
                    lod2Parts.Add(BuildRenderer(EnsureGroup("LOD2"), "Hair", lod0, strandCoreSlot, false, decimated.farMesh));
                else if (lod1Parts.Count > 0) lod2Parts.Add(lod1Parts[lod1Parts.Count > 1 ? 1 : 0]);
            }
            else
            {
                if (lod1 != null)
                {
                    var lod1Holder = EnsureGroup("LOD1");
                    lod1Parts.Add(BuildRenderer(lod1Holder, "Hair", lod1, cardSlot, false));
                    if (fringeSlot >= 0) lod1Parts.Add(BuildRenderer(lod1Holder, "HairFringe", lod1, fringeSlot, true));
                }
                else
                {
                    // Without a Hair_LOD1 part, LOD1 repeats the LOD0 parts.
                    lod1Parts.AddRange(lodParts);
                }
                // Without Hair_LOD2, LOD2 reuses a LOD1 renderer only when a Hair_LOD1 part
                // existed. Otherwise LOD2 holds just the cap, if there is one.
                if (lod2 != null) lod2Parts.Add(BuildRenderer(EnsureGroup("LOD2"), "Hair", lod2, cardSlot, false));
                else if (lod1 != null) lod2Parts.Add(lod1Parts[lod1Parts.Count > 1 ? 1 : 0]);
            }

            var hairLOD = host.AddComponent<LODGroup>();
            // Strand hair keeps LOD0 down to 5% of screen height and LOD1 down to 1.8%. Card hair
            // switches at 20% and 6%. Both are culled below 0.2%.
            var lod0Screen = useStrandCore ? 0.05f : 0.2f;
            var lod1Screen = useStrandCore ? 0.018f : 0.06f;
            hairLOD.SetLODs(new LOD[]
            {
                new LOD(lod0Screen, lodParts.ToArray()),
                new LOD(lod1Screen, lod1Parts.ToArray()),
                new LOD(0.002f, lod2Parts.ToArray()),
            });
            hairLOD.RecalculateBounds();
            // Studio light pins the hair to its most detailed level.
            hairLOD.ForceLOD(studioLight ? 0 : -1);
            return hairLOD;
        }

        /// <summary>
        /// Decimates strand hair by connected component: LOD1 keeps every 8th
        /// strand, LOD2 every 20th, with the strand radius (vertex color red)
        /// widened to hold coverage. Bounds stay those of the source mesh.
        /// </summary>
        static (Mesh cruiseMesh, Mesh farMesh) GetDecimatedStrandMeshes(Mesh source)
        {
            // Results are cached per source mesh, and a cached pair is reused only when both of
            // its meshes exist.
            if (source == null) return (null, null);
            if (decimatedStrandMeshes.TryGetValue(source, out var cached)
                && cached.cruiseMesh != null && cached.farMesh != null) return cached;

            var verts = source.vertices;
            var tris = source.triangles;
            // A mesh without geometry maps to itself at both levels.
            if (verts == null || verts.Length == 0 || tris == null || tris.Length < 3)
            {
                var unchanged = (source, source);
                decimatedStrandMeshes[source] = unchanged;
                return unchanged;
            }

            var vertexCount = verts.Length;
            var parent = new int[vertexCount];
            // Union-find with path halving: each step points a node at its grandparent.
            int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
            for (var i = 0; i < vertexCount; i++) parent[i] = i;
            // Joins the three corners of each triangle, so each connected strand becomes one
            // component.
            for (var t = 0; t + 2 < tris.Length; t += 3)
            {
                var a = Find(tris[t]); var b = Find(tris[t + 1]); var c = Find(tris[t + 2]);
                if (b != a) parent[b] = a;
                if (c != a) parent[c] = a;
            }

            var componentIds = new Dictionary<int, int>();
            var triCount = tris.Length / 3;
            var triComponent = new int[triCount];
            var nextComponent = 0;
            // Components are numbered in the order their first triangle appears, and this
            // numbering decides which strands each stride keeps.
            for (var t = 0; t < triCount; t++)
            {
                var rootId = Find(tris[t * 3]);
                if (!componentIds.TryGetValue(rootId, out var componentId))
                {
                    componentId = nextComponent++;
                    componentIds[rootId] = componentId;
                }
                triComponent[t] = componentId;
            }

            var normals = source.normals;
            var tangents = source.tangents;
            var uvs = source.uv;
            var colors = source.colors;
            var bindposes = source.bindposes;
            var sourceBounds = source.bounds;
            var hasNormals = normals != null && normals.Length == vertexCount;
            var hasTangents = tangents != null && tangents.Length == vertexCount;
            var hasUvs = uvs != null && uvs.Length == vertexCount;
            var hasColors = colors != null && colors.Length == vertexCount;
            var bonesPerVertex = source.GetBonesPerVertex();
            var allBoneWeights = source.GetAllBoneWeights();
            // Variable-count weights are used when their counts match the mesh. Otherwise the
            // four-weight array is copied, if its length matches. Prefix sums give each vertex's
            // first weight.
            var useNativeWeights = bonesPerVertex.IsCreated && bonesPerVertex.Length == vertexCount
                && allBoneWeights.IsCreated && allBoneWeights.Length > 0;
            int[] weightStarts = null;
            BoneWeight[] fallbackBoneWeights = null;
            if (useNativeWeights)
            {
                weightStarts = new int[vertexCount];
                var running = 0;
                for (var i = 0; i < vertexCount; i++)
                {
                    weightStarts[i] = running;
                    running += bonesPerVertex[i];
                }
            }
            else
            {
                fallbackBoneWeights = source.boneWeights;
            }

            var remap = new int[vertexCount];
            // Scratch buffers shared by both decimation passes.
            var keptVerts = new List<int>(Mathf.Max(64, vertexCount / 8));
            var newTris = new List<int>(Mathf.Max(96, tris.Length / 8));

            Mesh BuildSubmesh(int stride, float radiusScale, string suffix)
            {
                // Each pass starts with a cleared remap, so kept vertex indices restart at 0.
                for (var vi = 0; vi < vertexCount; vi++) remap[vi] = -1;
                keptVerts.Clear();
                newTris.Clear();
                for (var ti = 0; ti < triCount; ti++)
                {
                    // Keeps whole components whose number is a multiple of stride. For example,
                    // 100 strands numbered 0–99 keep 13 at stride 8 (0, 8, …, 96) and 5 at stride
                    // 20.
                    if (triComponent[ti] % stride != 0) continue;
                    var baseIndex = ti * 3;
                    for (var corner = 0; corner < 3; corner++)
                    {
                        var src = tris[baseIndex + corner];
                        var dst = remap[src];
                        if (dst < 0)
                        {
                            dst = keptVerts.Count;
                            remap[src] = dst;
                            keptVerts.Add(src);
                        }
                        newTris.Add(dst);
                    }
                }
                // A pass that keeps nothing returns the source mesh unchanged.
                if (newTris.Count == 0) return source;

                var keptCount = keptVerts.Count;
                // 32-bit indices are used only when more than 65535 vertices survive.
                var mesh = new Mesh
                {
                    name = source.name + "_" + suffix,
                    indexFormat = keptCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16,
                };
                var newVerts = new Vector3[keptCount];
                for (var k = 0; k < keptCount; k++) newVerts[k] = verts[keptVerts[k]];
                mesh.vertices = newVerts;
                if (hasNormals)
                {
                    var newNormals = new Vector3[keptCount];
                    for (var k = 0; k < keptCount; k++) newNormals[k] = normals[keptVerts[k]];
                    mesh.normals = newNormals;
                }
                if (hasTangents)
                {
                    var newTangents = new Vector4[keptCount];
                    for (var k = 0; k < keptCount; k++) newTangents[k] = tangents[keptVerts[k]];
                    mesh.tangents = newTangents;
                }
                if (hasUvs)
                {
                    var newUvs = new Vector2[keptCount];
                    for (var k = 0; k < keptCount; k++) newUvs[k] = uvs[keptVerts[k]];
                    mesh.uv = newUvs;
                }
                if (hasColors)
                {
                    var newColors = new Color[keptCount];
                    for (var k = 0; k < keptCount; k++)
                    {
                        var col = colors[keptVerts[k]];
                        // Red holds the strand radius and is widened by the scale, clamped to 1.
                        // For example, 0.3 × 2.83 gives 0.849, and 0.3 × 4.47 is clamped to 1. The
                        // two scales square to about 8 and 20, the two strides.
                        col.r = Mathf.Clamp01(col.r * radiusScale);
                        newColors[k] = col;
                    }
                    mesh.colors = newColors;
                }
                if (useNativeWeights)
                {
                    var weightCount = 0;
                    for (var k = 0; k < keptCount; k++) weightCount += bonesPerVertex[keptVerts[k]];
                    // The temporary arrays are disposed in finally, even if SetBoneWeights throws.
                    var newBonesPerVertex = new NativeArray<byte>(keptCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
                    var newWeights = new NativeArray<BoneWeight1>(weightCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
                    try
                    {
                        var w = 0;
                        for (var k = 0; k < keptCount; k++)
                        {
                            var src = keptVerts[k];
                            var boneCount = bonesPerVertex[src];
                            newBonesPerVertex[k] = boneCount;
                            var start = weightStarts[src];
                            for (var b = 0; b < boneCount; b++) newWeights[w++] = allBoneWeights[start + b];
                        }
                        mesh.SetBoneWeights(newBonesPerVertex, newWeights);
                    }
                    finally
                    {
                        newBonesPerVertex.Dispose();
                        newWeights.Dispose();
                    }
                }
                else if (fallbackBoneWeights != null && fallbackBoneWeights.Length == vertexCount)
                {
                    var newBoneWeights = new BoneWeight[keptCount];
                    for (var k = 0; k < keptCount; k++) newBoneWeights[k] = fallbackBoneWeights[keptVerts[k]];
                    mesh.boneWeights = newBoneWeights;
                }
                // Bind poses are shared unchanged, since bone indices are copied as they are.
                if (bindposes != null && bindposes.Length != 0) mesh.bindposes = bindposes;
                mesh.subMeshCount = 1;
                mesh.SetTriangles(newTris, 0, false);
                // The source bounds are kept, so each level culls with the same box as LOD0.
                mesh.bounds = sourceBounds;
                return mesh;
            }

            // LOD1 keeps every 8th strand with its radius × 2.83, and LOD2 every 20th strand with
            // × 4.47.
            var result = (BuildSubmesh(8, 2.83f, "LOD1_Strands"), BuildSubmesh(20, 4.47f, "LOD2_Strands"));
            decimatedStrandMeshes[source] = result;
            return result;
        }

        /// <summary>
        /// Removes the head mesh's baked hair: every connected piece other than the
        /// largest one (the head) that reaches more than 5 mm below the head's
        /// lowest z.
        /// </summary>
        static Mesh StripHeadBakedHelmet(Mesh source)
        {
            // Results are cached per source mesh, including unchanged meshes mapped to themselves.
            if (source == null) return null;
            if (strippedHelmetHeadMeshes.TryGetValue(source, out var cached) && cached != null) return cached;
            var verts = source.vertices;
            var tris = source.triangles;
            if (verts == null || verts.Length == 0 || tris == null || tris.Length < 3) { strippedHelmetHeadMeshes[source] = source; return source; }

            // Union-find connected components.
            var parent = new int[verts.Length];
            // Union-find with path halving joins vertices that share triangles into connected
            // pieces.
            int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
            for (var i = 0; i < verts.Length; i++) parent[i] = i;
            for (var t = 0; t + 2 < tris.Length; t += 3)
            {
                var a = Find(tris[t]); var b = Find(tris[t + 1]); var c = Find(tris[t + 2]);
                if (b != a) parent[b] = a;
                if (c != a) parent[c] = a;
            }
            // Per-component vertex count and min-z.
            var sizes = new Dictionary<int, int>();
            var minZ = new Dictionary<int, float>();
            for (var i = 0; i < verts.Length; i++)
            {
                var r = Find(i);
                // Counts vertices and finds the lowest z per piece, in mesh space.
                sizes[r] = sizes.TryGetValue(r, out var s) ? s + 1 : 1;
                var z = verts[i].z;
                if (!minZ.TryGetValue(r, out var pz) || z < pz) minZ[r] = z;
            }
            // Largest component = the head itself.
            var hairRoot = -1; var hairSize = -1;
            // hairRoot ends up as the root of the piece with the most vertices; on a tie, the
            // first one enumerated wins.
            foreach (var kv in sizes) if (kv.Value > hairSize) { hairSize = kv.Value; hairRoot = kv.Key; }
            if (hairRoot < 0) { strippedHelmetHeadMeshes[source] = source; return source; }
            // For example, a largest piece whose lowest z is −0.10 gives a threshold of −0.105, so
            // another piece reaching −0.12 is dropped and one reaching only −0.104 stays.
            var threshold = minZ[hairRoot] - 0.005f;
            var kept = new List<int>(tris.Length);
            var dropped = 0;
            for (var t = 0; t + 2 < tris.Length; t += 3)
            {
                var r = Find(tris[t]);
                // Whole pieces go at once, because every triangle of a piece shares its root.
                if (r != hairRoot && minZ[r] < threshold) { dropped++; continue; }
                kept.Add(tris[t]); kept.Add(tris[t + 1]); kept.Add(tris[t + 2]);
            }
            if (dropped == 0) { strippedHelmetHeadMeshes[source] = source; return source; }
            var inst = UnityEngine.Object.Instantiate(source);
            inst.name = source.name + "_NoBakedHelmet";
            // Kept triangles are written into submesh 0, with bounds recalculated.
            inst.SetTriangles(kept, 0, true);
            strippedHelmetHeadMeshes[source] = inst;
            return inst;
        }

        /// <summary>
        /// Pulls bare wrist skin inside each sleeve cuff. The cuff ring is found
        /// from cloth-masked, hand-weighted vertices near the wrist; skin vertices
        /// behind the cuff edge are pulled inside the cuff's radius per angular bin.
        /// </summary>
        static Mesh PullWristSkinIntoCuffs(Mesh source, Transform[] bones, Texture2D clothMask)
        {
            // Results are cached per source mesh.
            if (source == null) return null;
            if (wristCuffBodyMeshes.TryGetValue(source, out var cached) && cached != null) return cached;
            var verts = source.vertices;
            var uvs = source.uv;
            var weights = source.boneWeights;
            var bindposes = source.bindposes;
            // Gives up, caching the source, when bones are missing or when the UVs, weights or
            // bind poses do not cover the mesh.
            if (bones == null || verts.Length == 0 || uvs.Length != verts.Length
                || weights.Length != verts.Length || bindposes.Length < bones.Length)
            {
                wristCuffBodyMeshes[source] = source;
                return source;
            }

            // The cloth mask is read once and used for both wrists.
            var mask = ReadClothMask(clothMask, out var maskWidth, out var maskHeight);
            if (mask == null)
            {
                wristCuffBodyMeshes[source] = source;
                return source;
            }

            // A UV is wrapped into 0–1 and sampled at its nearest texel. The texel counts as cloth
            // when its four channels sum to more than 127.
            bool IsCloth(Vector2 uv)
            {
                var px = Mathf.Clamp((int)((uv.x - Mathf.Floor(uv.x)) * maskWidth), 0, maskWidth - 1);
                var py = Mathf.Clamp((int)((uv.y - Mathf.Floor(uv.y)) * maskHeight), 0, maskHeight - 1);
                var texel = mask[py * maskWidth + px];
                return texel.r + texel.g + texel.b + texel.a > 127;
            }

            const int bins = 12;
            var moved = 0;
            // Each side is handled on its own, and a side without both hand and forearm bones is
            // skipped.
            foreach (var side in new[] { "Left", "Right" })
            {
                var handIndex = -1;
                var foreArmIndex = -1;
                var handSet = new bool[bones.Length];
                for (var b = 0; b < bones.Length; b++)
                {
                    if (bones[b] == null) continue;
                    var fullName = bones[b].name;
                    // Bone names are compared after any "prefix:" part, so "rig:LeftHand" becomes
                    // "LeftHand".
                    var shortName = fullName.Substring(fullName.LastIndexOf(':') + 1);
                    if (shortName == side + "Hand") handIndex = b;
                    if (shortName == side + "ForeArm") foreArmIndex = b;
                    // Every bone whose short name starts with side + "Hand" counts toward hand
                    // weight.
                    if (shortName.StartsWith(side + "Hand", StringComparison.Ordinal)) handSet[b] = true;
                }
                if (handIndex < 0 || foreArmIndex < 0) continue;

                float HandWeight(BoneWeight bw)
                {
                    var sum = 0f;
                    if (bw.boneIndex0 >= 0 && bw.boneIndex0 < handSet.Length && handSet[bw.boneIndex0]) sum += bw.weight0;
                    if (bw.boneIndex1 >= 0 && bw.boneIndex1 < handSet.Length && handSet[bw.boneIndex1]) sum += bw.weight1;
                    if (bw.boneIndex2 >= 0 && bw.boneIndex2 < handSet.Length && handSet[bw.boneIndex2]) sum += bw.weight2;
                    if (bw.boneIndex3 >= 0 && bw.boneIndex3 < handSet.Length && handSet[bw.boneIndex3]) sum += bw.weight3;
                    return sum;
                }

                // The wrist and elbow positions are the translations of the inverse bind poses, in
                // mesh space, and the axis points from elbow to wrist.
                var wrist = (Vector3)bindposes[handIndex].inverse.GetColumn(3);
                var elbow = (Vector3)bindposes[foreArmIndex].inverse.GetColumn(3);
                var axis = wrist - elbow;
                if (axis.sqrMagnitude < 1e-08f) continue;
                axis.Normalize();

                var cuffCenter = Vector3.zero;
                var cuffVerts = new List<int>();
                for (var i = 0; i < verts.Length; i++)
                {
                    // Cuff vertices lie within 10 cm of the wrist (0.1 squared), are on cloth and
                    // are at least 30% hand-weighted. Fewer than four means no cuff on that side.
                    if ((verts[i] - wrist).sqrMagnitude > 0.010000001f) continue;
                    if (!IsCloth(uvs[i])) continue;
                    if (HandWeight(weights[i]) < 0.3f) continue;
                    cuffVerts.Add(i);
                    cuffCenter += verts[i];
                }
                if (cuffVerts.Count < 4) continue;
                cuffCenter /= cuffVerts.Count;

                // Builds a basis around the axis, using world right instead of world up when the
                // axis is nearly vertical.
                var e1 = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                var e2 = Vector3.Cross(axis, e1);

                int BinOf(Vector3 radial)
                {
                    var angle = Mathf.Atan2(Vector3.Dot(radial, e2), Vector3.Dot(radial, e1));
                    // Maps the angle around the axis to one of 12 bins. For example, −π gives bin
                    // 0, 0 gives bin 6, and +π would give 12, which is clamped to 11.
                    return Mathf.Clamp((int)((angle + Mathf.PI) / (2f * Mathf.PI) * bins), 0, bins - 1);
                }

                var radiusSum = new float[bins];
                var axialSum = new float[bins];
                var binCount = new int[bins];
                // Per bin: the mean radial distance and the mean axial offset of cuff vertices
                // from the cuff centre.
                foreach (var vi in cuffVerts)
                {
                    var rel = verts[vi] - cuffCenter;
                    var radial = rel - axis * Vector3.Dot(rel, axis);
                    var bin = BinOf(radial);
                    radiusSum[bin] += radial.magnitude;
                    axialSum[bin] += Vector3.Dot(rel, axis);
                    binCount[bin]++;
                }

                var binRadius = new float[bins];
                var binAxial = new float[bins];
                for (var bin = 0; bin < bins; bin++)
                {
                    if (binCount[bin] > 0)
                    {
                        binRadius[bin] = radiusSum[bin] / binCount[bin];
                        binAxial[bin] = axialSum[bin] / binCount[bin];
                        continue;
                    }
                    // Empty bin: borrow from the nearest populated neighbours.
                    for (var step = 1; step < bins; step++)
                    {
                        // Searches outward one bin at a time around the ring. The first step that
                        // reaches a filled neighbour sets the value, averaging both sides when
                        // both are filled.
                        var lo = (bin - step + bins) % bins;
                        var hi = (bin + step) % bins;
                        if (binCount[lo] <= 0 && binCount[hi] <= 0) continue;
                        if (binCount[lo] > 0 && binCount[hi] > 0)
                        {
                            binRadius[bin] = 0.5f * (radiusSum[lo] / binCount[lo] + radiusSum[hi] / binCount[hi]);
                            binAxial[bin] = 0.5f * (axialSum[lo] / binCount[lo] + axialSum[hi] / binCount[hi]);
                        }
                        else if (binCount[lo] > 0)
                        {
                            binRadius[bin] = radiusSum[lo] / binCount[lo];
                            binAxial[bin] = axialSum[lo] / binCount[lo];
                        }
                        else
                        {
                            binRadius[bin] = radiusSum[hi] / binCount[hi];
                            binAxial[bin] = axialSum[hi] / binCount[hi];
                        }
                        break;
                    }
                }

                for (var i = 0; i < verts.Length; i++)
                {
                    // Candidates are bare-skin vertices within 12 cm of the cuff centre.
                    if ((verts[i] - cuffCenter).sqrMagnitude > 0.0144f || IsCloth(uvs[i])) continue;
                    var rel = verts[i] - cuffCenter;
                    var along = Vector3.Dot(rel, axis);
                    var radial = rel - axis * along;
                    var radius = radial.magnitude;
                    if (radius < 1e-05f) continue;
                    var bin = BinOf(radial);
                    // depth is how far the vertex sits behind its bin's cuff edge, toward the
                    // elbow. Vertices past the edge, or more than 10 cm toward the elbow, are left
                    // alone.
                    var depth = binAxial[bin] - along;
                    if (depth <= 0f || along < -0.1f) continue;
                    // The allowed radius shrinks from the full cuff radius to half of it over the
                    // first 5 mm of depth. For example, a bin radius of 0.04 and a depth of 0.0025
                    // give a limit of 0.03, so a vertex at radius 0.035 is pulled in to 0.03 with
                    // its axial position unchanged.
                    var shrink = Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(depth / 0.005f));
                    var limit = binRadius[bin] * shrink;
                    if (radius <= limit) continue;
                    verts[i] = cuffCenter + axis * along + radial * (limit / radius);
                    moved++;
                }
            }

            if (moved == 0)
            {
                wristCuffBodyMeshes[source] = source;
                return source;
            }
            var pulled = UnityEngine.Object.Instantiate(source);
            pulled.name = source.name + "_WristInCuffs";
            // Only positions change; normals stay those of the source.
            pulled.vertices = verts;
            pulled.RecalculateBounds();
            wristCuffBodyMeshes[source] = pulled;
            return pulled;
        }

        static Color32[] ReadClothMask(Texture2D tex, out int w, out int h)
        {
            w = tex.width;
            h = tex.height;
            // Readable textures are read directly.
            if (tex.isReadable) return tex.GetPixels32();

            // Non-readable textures are read back through a temporary render texture.
            var temp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // The previously active target is restored and the temporary target released in
            // finally, even if the readback throws.
            var previous = RenderTexture.active;
            try
            {
                Graphics.Blit(tex, temp);
                RenderTexture.active = temp;
                var readback = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
                readback.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                readback.Apply(false);
                var pixels = readback.GetPixels32();
                UnityEngine.Object.DestroyImmediate(readback);
                return pixels;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temp);
            }
        }

        /// <summary>
        /// Closes the notch at the back of the neck opening: open-boundary vertices
        /// behind and below the eyes that sit lower than the rim are lifted to the
        /// rim, and the nearby back-of-neck skin follows with a smooth falloff.
        /// </summary>
        static Mesh CloseBackNeckNotch(Mesh source, Transform meshSpace, Transform body, Vector3 eyeWorld)
        {
            // Results are cached per source mesh, including unchanged ones.
            if (source == null) return null;
            if (closedNeckNotchBodyMeshes.TryGetValue(source, out var cached) && cached != null) return cached;
            var verts = source.vertices;
            var tris = source.triangles;
            if (verts == null || verts.Length == 0 || tris == null || tris.Length < 3)
            {
                closedNeckNotchBodyMeshes[source] = source;
                return source;
            }

            // The work is done in the body's local space, and toMesh maps moved points back.
            var toBody = body.worldToLocalMatrix * meshSpace.localToWorldMatrix;
            var toMesh = toBody.inverse;
            var eye = body.InverseTransformPoint(eyeWorld);
            var count = verts.Length;
            var bodyVerts = new Vector3[count];
            for (var i = 0; i < count; i++) bodyVerts[i] = toBody.MultiplyPoint3x4(verts[i]);
            // fwd is +1 when the eyes sit at or in front of the mesh centre along body z and −1
            // otherwise, so "behind" means away from the face either way.
            var fwd = eye.z >= toBody.MultiplyPoint3x4(source.bounds.center).z ? 1f : -1f;

            // The notch region lies more than 12 cm behind the eyes, between 12 and 25 cm below
            // them, and within 11 cm to either side.
            bool InBackNotch(Vector3 p) =>
                -fwd * (p.z - eye.z) > 0.12f && p.y < eye.y - 0.12f && p.y > eye.y - 0.25f
                && Mathf.Abs(p.x - eye.x) < 0.11f;

            // Weld coincident vertices so UV seams don't read as open edges.
            var weldId = new int[count];
            var weldIndex = new Dictionary<Vector3Int, int>(count);
            for (var i = 0; i < count; i++)
            {
                // Positions are rounded to a 0.01 mm grid, so vertices split only by UV seams
                // share one weld id.
                var cell = new Vector3Int(
                    Mathf.RoundToInt(bodyVerts[i].x * 100000f),
                    Mathf.RoundToInt(bodyVerts[i].y * 100000f),
                    Mathf.RoundToInt(bodyVerts[i].z * 100000f));
                if (!weldIndex.TryGetValue(cell, out var id))
                {
                    id = weldIndex.Count;
                    weldIndex[cell] = id;
                }
                weldId[i] = id;
            }

            // Counts how many triangles use each welded edge; an edge used by exactly one triangle
            // lies on an open boundary.
            var edgeUse = new Dictionary<long, int>(tris.Length);
            for (var t = 0; t + 2 < tris.Length; t += 3)
            {
                for (var e = 0; e < 3; e++)
                {
                    var a = weldId[tris[t + e]];
                    var b = weldId[tris[t + (e + 1) % 3]];
                    // The smaller id goes into the high 32 bits, so both directions of an edge
                    // share one key.
                    var edgeKey = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    edgeUse.TryGetValue(edgeKey, out var uses);
                    edgeUse[edgeKey] = uses + 1;
                }
            }

            // The first vertex of each weld id stands for its position.
            var representative = new Dictionary<int, int>();
            for (var i = 0; i < count; i++)
                if (!representative.ContainsKey(weldId[i])) representative[weldId[i]] = i;

            var boundaryNeighbours = new Dictionary<int, List<int>>();
            foreach (var edge in edgeUse)
            {
                if (edge.Value != 1) continue;
                var a = (int)(edge.Key >> 32);
                var b = (int)(edge.Key & 0xFFFFFFFFL);
                if (!boundaryNeighbours.TryGetValue(a, out var listA)) boundaryNeighbours[a] = listA = new List<int>(2);
                if (!boundaryNeighbours.TryGetValue(b, out var listB)) boundaryNeighbours[b] = listB = new List<int>(2);
                listA.Add(b);
                listB.Add(a);
            }

            var notchBoundary = new List<int>();
            foreach (var id in boundaryNeighbours.Keys)
                if (InBackNotch(bodyVerts[representative[id]])) notchBoundary.Add(id);
            // Fewer than four boundary points in the notch region means there is nothing to close.
            if (notchBoundary.Count < 4)
            {
                closedNeckNotchBodyMeshes[source] = source;
                return source;
            }

            var top = float.MinValue;
            foreach (var id in notchBoundary) top = Mathf.Max(top, bodyVerts[representative[id]].y);
            var lowered = new HashSet<int>();
            // Notch points more than 12 mm below the highest notch boundary point are the ones to
            // lift. Fewer than three means no notch.
            foreach (var id in notchBoundary)
                if (bodyVerts[representative[id]].y < top - 0.012f) lowered.Add(id);
            if (lowered.Count < 3)
            {
                closedNeckNotchBodyMeshes[source] = source;
                return source;
            }

            var rimHalfWidth = 0f;
            var rimY = 0f;
            var rimZ = 0f;
            var rimCount = 0;
            var notchHalfWidth = 0f;
            // Rim points are boundary neighbours of lifted points that are not lifted themselves.
            // Their mean height and depth give the target, and the widest of them sets the rim
            // half-width.
            foreach (var id in lowered)
            {
                notchHalfWidth = Mathf.Max(notchHalfWidth, Mathf.Abs(bodyVerts[representative[id]].x - eye.x));
                foreach (var nb in boundaryNeighbours[id])
                {
                    if (lowered.Contains(nb)) continue;
                    var p = bodyVerts[representative[nb]];
                    rimHalfWidth = Mathf.Max(rimHalfWidth, Mathf.Abs(p.x - eye.x));
                    rimY += p.y;
                    rimZ += p.z;
                    rimCount++;
                }
            }
            if (rimCount == 0 || notchHalfWidth < 0.0001f)
            {
                closedNeckNotchBodyMeshes[source] = source;
                return source;
            }
            rimY /= rimCount;
            rimZ /= rimCount;

            var movedIds = new List<int>();
            var offsets = new List<Vector3>();
            var anchors = new List<Vector3>();
            foreach (var id in lowered)
            {
                var p = bodyVerts[representative[id]];
                // Lifted points are spread to the rim's width. For example, a notch half-width of
                // 0.02 and a rim half-width of 0.03 move a point 0.01 from the eye line to 0.015.
                // Its height becomes the rim height plus 3 mm, and its depth 3 mm farther behind
                // the rim.
                var targetX = eye.x + (p.x - eye.x) * (rimHalfWidth / notchHalfWidth);
                var target = new Vector3(targetX, rimY + 0.003f, rimZ - fwd * 0.003f);
                movedIds.Add(id);
                anchors.Add(p);
                offsets.Add(target - p);
            }

            var result = (Vector3[])verts.Clone();
            var isMoved = new bool[weldIndex.Count];
            foreach (var id in movedIds) isMoved[id] = true;
            for (var i = 0; i < count; i++)
            {
                var p = bodyVerts[i];
                // Only vertices at least 10 cm behind the eyes are touched.
                if (-fwd * (p.z - eye.z) < 0.1f) continue;
                Vector3 offset;
                if (isMoved[weldId[i]])
                {
                    // Lifted vertices take their exact offset, so seam duplicates move together.
                    offset = offsets[movedIds.IndexOf(weldId[i])];
                }
                else
                {
                    // Inverse-distance blend of the boundary moves, fading out by 9 cm.
                    var weightSum = 0f;
                    // Other vertices take an inverse-square-distance blend of all lifted offsets,
                    // faded by a smoothstep that reaches zero 9 cm from the nearest lifted point.
                    var nearest = float.MaxValue;
                    var accumulated = Vector3.zero;
                    for (var k = 0; k < movedIds.Count; k++)
                    {
                        var d = Vector3.Distance(p, anchors[k]);
                        nearest = Mathf.Min(nearest, d);
                        var weight = 1f / (d * d + 1e-06f);
                        accumulated += offsets[k] * weight;
                        weightSum += weight;
                    }
                    if (nearest >= 0.09f || weightSum <= 0f) continue;
                    var falloff = 1f - Mathf.SmoothStep(0f, 1f, nearest / 0.09f);
                    offset = accumulated / weightSum * falloff;
                }
                if (offset.sqrMagnitude < 1e-12f) continue;
                // Moved points are mapped back into mesh space.
                result[i] = toMesh.MultiplyPoint3x4(p + offset);
            }

            var closed = UnityEngine.Object.Instantiate(source);
            closed.name = source.name + "_NeckNotchClosed";
            closed.vertices = result;
            closed.RecalculateBounds();
            closedNeckNotchBodyMeshes[source] = closed;
            return closed;
        }

        /// <summary>
        /// Drops legacy hair triangles that hang behind the head: the nape band,
        /// connected pieces lying wholly far behind, and optionally side/top strips.
        /// </summary>
        static Mesh DropLegacyHairBackBands(Mesh source, Transform meshSpace, Transform body, Vector3 eyeWorld,
            bool sideTopStrips)
        {
            // Cached per source mesh and per sideTopStrips value, because the flag changes the
            // result.
            if (source == null) return null;
            var cacheKey = (source, sideTopStrips);
            if (backBandStrippedHairMeshes.TryGetValue(cacheKey, out var cached) && cached != null) return cached;
            var verts = source.vertices;
            if (verts == null || verts.Length == 0)
            {
                backBandStrippedHairMeshes[cacheKey] = source;
                return source;
            }

            // Centroids and the eye are compared in body space, with fwd chosen as in
            // CloseBackNeckNotch.
            var toBody = body.worldToLocalMatrix * meshSpace.localToWorldMatrix;
            var eye = body.InverseTransformPoint(eyeWorld);
            var fwd = eye.z >= toBody.MultiplyPoint3x4(source.bounds.center).z ? 1f : -1f;

            var parent = new int[verts.Length];
            int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
            for (var i = 0; i < parent.Length; i++) parent[i] = i;

            // Union-find runs across all submeshes, so a connected piece can span submesh
            // boundaries.
            var subCount = source.subMeshCount;
            var subTris = new int[subCount][];
            var centroids = new List<Vector3>[subCount];
            for (var s = 0; s < subCount; s++)
            {
                var tris = subTris[s] = source.GetTriangles(s);
                var list = centroids[s] = new List<Vector3>(tris.Length / 3);
                for (var t = 0; t + 2 < tris.Length; t += 3)
                {
                    var a = toBody.MultiplyPoint3x4(verts[tris[t]]);
                    var b = toBody.MultiplyPoint3x4(verts[tris[t + 1]]);
                    var c = toBody.MultiplyPoint3x4(verts[tris[t + 2]]);
                    list.Add((a + b + c) / 3f);
                    var root = Find(tris[t]);
                    parent[Find(tris[t + 1])] = root;
                    parent[Find(tris[t + 2])] = Find(tris[t]);
                }
            }

            // Per connected piece: nearest behind-distance, highest rise above the
            // eyes, nearest side offset, and lateral extent.
            var minBehind = new Dictionary<int, float>();
            var maxRise = new Dictionary<int, float>();
            var minSide = new Dictionary<int, float>();
            var minDx = new Dictionary<int, float>();
            var maxDx = new Dictionary<int, float>();
            for (var s = 0; s < subCount; s++)
            {
                for (var t = 0; t + 2 < subTris[s].Length; t += 3)
                {
                    var c = centroids[s][t / 3];
                    var root = Find(subTris[s][t]);
                    var behind = -fwd * (c.z - eye.z);
                    var rise = c.y - eye.y;
                    var side = Mathf.Abs(c.x - eye.x);
                    var dx = c.x - eye.x;
                    minBehind[root] = minBehind.TryGetValue(root, out var mb) ? Mathf.Min(mb, behind) : behind;
                    maxRise[root] = maxRise.TryGetValue(root, out var mr) ? Mathf.Max(mr, rise) : rise;
                    minSide[root] = minSide.TryGetValue(root, out var ms) ? Mathf.Min(ms, side) : side;
                    minDx[root] = minDx.TryGetValue(root, out var lo) ? Mathf.Min(lo, dx) : dx;
                    maxDx[root] = maxDx.TryGetValue(root, out var hi) ? Mathf.Max(hi, dx) : dx;
                }
            }

            var dropped = 0;
            var kept = new List<int>[subCount];
            for (var s = 0; s < subCount; s++)
            {
                var tris = subTris[s];
                var list = new List<int>(tris.Length);
                for (var t = 0; t + 2 < tris.Length; t += 3)
                {
                    var c = centroids[s][t / 3];
                    var behind = -fwd * (c.z - eye.z);
                    var root = Find(tris[t]);
                    // A piece whose nearest triangle is more than 11 cm behind the eyes goes
                    // whole. A triangle in the nape box goes on its own: more than 10 cm behind,
                    // from 10 cm below to 12.5 cm above the eyes, within 7.5 cm to either side.
                    // With the flag set, side bands (more than 5 cm behind, never above 12 cm over
                    // the eyes, never within 6 cm of the centre) and thin strips (under 2.5 cm
                    // wide, reaching within 7 cm of the centre) go as well.
                    var farBehind = minBehind[root] > 0.11f;
                    var sideBand = minBehind[root] > 0.05f && maxRise[root] < 0.12f && minSide[root] > 0.06f;
                    var thinStrip = maxDx[root] - minDx[root] < 0.025f && minSide[root] < 0.07f;
                    var inNape = behind > 0.1f && c.y > eye.y - 0.1f && c.y < eye.y + 0.125f
                        && Mathf.Abs(c.x - eye.x) < 0.075f;
                    if (inNape || farBehind || (sideTopStrips && (sideBand || thinStrip)))
                    {
                        dropped++;
                        continue;
                    }
                    list.Add(tris[t]);
                    list.Add(tris[t + 1]);
                    list.Add(tris[t + 2]);
                }
                kept[s] = list;
            }
            if (dropped == 0)
            {
                backBandStrippedHairMeshes[cacheKey] = source;
                return source;
            }

            var stripped = UnityEngine.Object.Instantiate(source);
            stripped.name = source.name + "_NoBackBands";
            // Bounds are recalculated once, when the last submesh is set.
            for (var s = 0; s < subCount; s++) stripped.SetTriangles(kept[s], s, s == subCount - 1);
            backBandStrippedHairMeshes[cacheKey] = stripped;
            return stripped;
        }

        /// <summary>
        /// Drops legacy hair triangles whose centroid lies more than 1.5 cm above
        /// the eyes (mesh-local).
        /// </summary>
        static Mesh DropLegacyHairCrown(Mesh source, Vector3 eyeLocal)
        {
            // Cached per source mesh. The eye point is in the hair mesh's own space, so "above"
            // means higher in mesh-local y.
            if (source == null) return null;
            if (crownStrippedHairMeshes.TryGetValue(source, out var cached) && cached != null) return cached;
            var verts = source.vertices;
            // For example, an eye y of 1.60 gives a limit of 1.615, so a triangle whose corners
            // average 1.62 is dropped.
            var limit = eyeLocal.y + 0.015f;

            bool AboveEyes(int[] tris, int t) =>
                (verts[tris[t]].y + verts[tris[t + 1]].y + verts[tris[t + 2]].y) / 3f > limit;

            // Counts first so an untouched mesh is never copied.
            var dropped = 0;
            for (var s = 0; s < source.subMeshCount; s++)
            {
                var tris = source.GetTriangles(s);
                for (var t = 0; t + 2 < tris.Length; t += 3)
                    if (AboveEyes(tris, t)) dropped++;
            }
            if (dropped == 0)
            {
                crownStrippedHairMeshes[source] = source;
                return source;
            }

            var stripped = UnityEngine.Object.Instantiate(source);
            stripped.name = source.name + "_NoCrown";
            for (var s = 0; s < source.subMeshCount; s++)
            {
                var tris = source.GetTriangles(s);
                var kept = new List<int>(tris.Length);
                for (var t = 0; t + 2 < tris.Length; t += 3)
                {
                    if (AboveEyes(tris, t)) continue;
                    kept.Add(tris[t]);
                    kept.Add(tris[t + 1]);
                    kept.Add(tris[t + 2]);
                }
                stripped.SetTriangles(kept, s, s == source.subMeshCount - 1);
            }
            crownStrippedHairMeshes[source] = stripped;
            return stripped;
        }

        /// <summary>
        /// Removes the head mesh's baked hair shell: triangles at or behind the
        /// skull center that lie outside the skull ellipse (x: skull.z, z: skull.w)
        /// between the skull center and 16 cm below the eyes. skull.x/y offset the
        /// center up/back from the eyes.
        /// </summary>
        static Mesh StripHeadHairShell(Mesh source, Transform meshSpace, Transform body, Vector3 eyeWorld, Vector4 skull)
        {
            // Cached per source mesh.
            if (source == null) return null;
            if (strippedShellHeadMeshes.TryGetValue(source, out var cached) && cached != null) return cached;
            var verts = source.vertices;
            var tris = source.triangles;
            if (verts == null || verts.Length == 0 || tris == null || tris.Length < 3)
            {
                strippedShellHeadMeshes[source] = source;
                return source;
            }

            var toBody = body.worldToLocalMatrix * meshSpace.localToWorldMatrix;
            var eye = body.InverseTransformPoint(eyeWorld);
            var bodyVerts = new Vector3[verts.Length];
            for (var i = 0; i < verts.Length; i++) bodyVerts[i] = toBody.MultiplyPoint3x4(verts[i]);
            var fwd = eye.z >= toBody.MultiplyPoint3x4(source.bounds.center).z ? 1f : -1f;
            // The skull centre sits skull.x above the eyes and skull.y behind them, and the depth
            // radius is widened by 4%.
            var skullCenter = eye + new Vector3(0f, skull.x, -fwd * skull.y);
            var radiusX = skull.z;
            var radiusZ = skull.w * 1.04f;

            var kept = new List<int>(tris.Length);
            var dropped = 0;
            for (var t = 0; t + 2 < tris.Length; t += 3)
            {
                var minBehind = float.MaxValue;
                var maxEllipse = 0f;
                var minY = float.MaxValue;
                var maxY = float.MinValue;
                for (var k = 0; k < 3; k++)
                {
                    var p = bodyVerts[tris[t + k]];
                    var d = p - skullCenter;
                    minBehind = Mathf.Min(minBehind, -fwd * d.z);
                    var ex = d.x / radiusX;
                    var ez = d.z / radiusZ;
                    maxEllipse = Mathf.Max(maxEllipse, ex * ex + ez * ez);
                    minY = Mathf.Min(minY, p.y);
                    maxY = Mathf.Max(maxY, p.y);
                }
                // A triangle is dropped when all four conditions hold: no corner is more than 1 cm
                // in front of the skull centre, it dips below the centre, it rises above 16 cm
                // under the eyes, and one corner lies outside the ellipse scaled by 1.08 (1.1664
                // is 1.08 squared). For example, with skull.z at 0.08, a corner 9 cm to the side
                // gives 1.125² ≈ 1.27, which is outside.
                if (minBehind > -0.01f && minY < skullCenter.y && maxY > eye.y - 0.16f && maxEllipse > 1.1664f)
                {
                    dropped++;
                    continue;
                }
                kept.Add(tris[t]);
                kept.Add(tris[t + 1]);
                kept.Add(tris[t + 2]);
            }
            if (dropped == 0)
            {
                strippedShellHeadMeshes[source] = source;
                return source;
            }

            var stripped = UnityEngine.Object.Instantiate(source);
            stripped.name = source.name + "_NoHairShell";
            stripped.SetTriangles(kept, 0, true);
            strippedShellHeadMeshes[source] = stripped;
            return stripped;
        }

        /// <summary>
        /// Pack manifest lookup, used only by LoadV3Exists.
        /// </summary>
        static bool PackHasTexture(string key) => Packs.PackAssets.Has(key);

        /// <summary>
        /// One entry per distinct key, counting the slots that hold it across all live rigs. The
        /// entry is removed and its material destroyed when the count reaches zero.
        /// </summary>
        static readonly Dictionary<MaterialKey, MaterialPoolEntry> sharedMaterials =
            new Dictionary<MaterialKey, MaterialPoolEntry>();

        /// <summary>
        /// Each of these caches maps a source mesh to its reshaped copy, or to itself when nothing
        /// changed, and is shared by every rig built from that mesh.
        /// </summary>
        static readonly Dictionary<Mesh, Mesh> StrippedFemaleHairMeshes =
            new Dictionary<Mesh, Mesh>();

        static readonly Dictionary<Mesh, Mesh> strippedHelmetHeadMeshes =
            new Dictionary<Mesh, Mesh>();

        static readonly Dictionary<Mesh, Mesh> strippedShellHeadMeshes =
            new Dictionary<Mesh, Mesh>();
        static readonly Dictionary<(Mesh source, bool sideTopStrips), Mesh> backBandStrippedHairMeshes =
            new Dictionary<(Mesh, bool), Mesh>();
        static readonly Dictionary<Mesh, Mesh> closedNeckNotchBodyMeshes =
            new Dictionary<Mesh, Mesh>();

        static readonly Dictionary<Mesh, Mesh> wristCuffBodyMeshes =
            new Dictionary<Mesh, Mesh>();

        static readonly Dictionary<Mesh, Mesh> crownStrippedHairMeshes =
            new Dictionary<Mesh, Mesh>();

        static readonly Dictionary<Mesh, (Mesh cruiseMesh, Mesh farMesh)> decimatedStrandMeshes =
            new Dictionary<Mesh, (Mesh cruiseMesh, Mesh farMesh)>();

        static readonly List<CastCharacterRig> rigsWithTextureFailures = new List<CastCharacterRig>();

        /// <summary>
        /// Apex UV used when an eye mesh is missing or its UVs cannot be read.
        /// </summary>
        static readonly Vector4 DefaultEyeUvCenter = new Vector4(0.265f, 0.0702f, 0f, 0f);
        static readonly int SkinDetailMapId = Shader.PropertyToID("_CharSkinDetailMap");
        static readonly int SkinDetailParamsId = Shader.PropertyToID("_CharSkinDetailParams");
        static readonly int SkinZoneMapId = Shader.PropertyToID("_SkinZoneMap");
        static readonly int EyeIrisMapId = Shader.PropertyToID("_EyeIrisMap");
        /// <summary>
        /// Global detail parameters, bound whenever the detail map loads.
        /// </summary>
        public static readonly Vector4 SkinDetailParams = new Vector4(22f, 13f, 0.45f, 1f);

        readonly struct V3TextureFallback
        {
            public readonly string Slot;
            public readonly string ExpectedKey;
            public readonly string FallbackName;
            public V3TextureFallback(string slot, string expectedKey, string fallbackName)
            { Slot = slot; ExpectedKey = expectedKey; FallbackName = fallbackName; }
        }

        /// <summary>
        /// A class, so the entry returned by TryGetValue is the stored one and count changes stick;
        /// a struct would only change a copy.
        /// </summary>
        sealed class MaterialPoolEntry
        {
            public Material Material;
            public int RefCount;
        }

        readonly partial struct MaterialKey : IEquatable<MaterialKey>
        {
            /// <summary>
            /// Every value CreateMaterial reads comes from these fields, and GetHashCode mixes in
            /// each of them.
            /// </summary>
            public readonly Shader Shader;
            public readonly string ModeKeyword;
            public readonly Texture2D BaseMap;
            public readonly Texture2D NormalMap;
            public readonly Texture2D OrmMap;
            public readonly Texture2D ClothMaskMap;
            public readonly Texture2D WrinkleMap;
            public readonly Texture2D AnisoFlowMap;
            public readonly Texture2D SkinZoneMap;
            public readonly Texture2D EyeIrisMap;
            /// <summary>
            /// Presence flags tell a missing value apart from a default one. Each paired value
            /// matters only when its flag is true.
            /// </summary>
            public readonly bool HasSkinShift;
            public readonly Vector4 SkinShift;
            public readonly bool HasIris;
            public readonly Color IrisColor;
            public readonly Vector4 IrisParams;
            public readonly bool HasEyeCenter;
            public readonly Vector4 EyeCenter;
            public readonly bool HasHairTint;
            public readonly Color HairTintColor;
            public readonly Vector4 HairTintParams;
            public readonly float Cutoff;
            public readonly bool CullOff;
            public readonly bool StudioLight;
            public readonly float SpecScale;

            /// <summary>
            /// Private, so keys come only from the factories and WithStudioLight. specScale
            /// defaults to 1.
            /// </summary>
            MaterialKey(Shader shader, string modeKeyword, Texture2D baseMap, Texture2D normalMap, Texture2D ormMap,
                Texture2D clothMaskMap, Texture2D wrinkleMap, Texture2D anisoFlowMap, Texture2D skinZoneMap,
                Texture2D eyeIrisMap, bool hasSkinShift, Vector4 skinShift, bool hasIris, Color irisColor,
                Vector4 irisParams, bool hasEyeCenter, Vector4 eyeCenter, bool hasHairTint, Color hairTintColor,
                Vector4 hairTintParams, float cutoff, bool cullOff, bool studioLight, float specScale = 1f)
            {
                Shader = shader;
                ModeKeyword = modeKeyword;
                BaseMap = baseMap;
                NormalMap = normalMap;
                OrmMap = ormMap;
                ClothMaskMap = clothMaskMap;
                WrinkleMap = wrinkleMap;
                AnisoFlowMap = anisoFlowMap;
                SkinZoneMap = skinZoneMap;
                EyeIrisMap = eyeIrisMap;
                HasSkinShift = hasSkinShift;
                SkinShift = skinShift;
                HasIris = hasIris;
                IrisColor = irisColor;
                IrisParams = irisParams;
                HasEyeCenter = hasEyeCenter;
                EyeCenter = eyeCenter;
                HasHairTint = hasHairTint;
                HairTintColor = hairTintColor;
                HairTintParams = hairTintParams;
                Cutoff = cutoff;
                CullOff = cullOff;
                StudioLight = studioLight;
                SpecScale = specScale;
            }

            /// <summary>
            /// Iris data counts as present when either the colour or the parameters is given, and
            /// hair tint works the same way. A missing half is stored as its default.
            /// </summary>
            public static MaterialKey ForFigure(Shader shader, string modeKeyword, Texture2D baseMap, Texture2D normalMap,
                Texture2D ormMap, Vector4? skinShift, Color? irisColor, Vector4? irisParams, float cutoff, bool cullOff,
                bool studioLight, Color? hairTintColor = null, Vector4? hairTintParams = null,
                Texture2D clothMaskMap = null, Vector4? eyeCenter = null, float specScale = 1f,
                Texture2D wrinkleMap = null, Texture2D anisoFlowMap = null, Texture2D skinZoneMap = null,
                Texture2D eyeIrisMap = null)
            {
                return new MaterialKey(shader, modeKeyword, baseMap, normalMap, ormMap, clothMaskMap, wrinkleMap,
                    anisoFlowMap, skinZoneMap, eyeIrisMap,
                    skinShift.HasValue, skinShift.GetValueOrDefault(),
                    irisColor.HasValue || irisParams.HasValue, irisColor.GetValueOrDefault(), irisParams.GetValueOrDefault(),
                    eyeCenter.HasValue, eyeCenter.GetValueOrDefault(),
                    hairTintColor.HasValue || hairTintParams.HasValue, hairTintColor.GetValueOrDefault(),
                    hairTintParams.GetValueOrDefault(),
                    cutoff, cullOff, studioLight, specScale);
            }

            /// <summary>
            /// Fringe keys are always double-sided and never carry skin shift, iris data, eye
            /// centre, cloth mask, wrinkle map, zone map or iris map.
            /// </summary>
            public static MaterialKey ForFringe(Shader shader, Texture2D baseMap, Texture2D normalMap, Texture2D ormMap,
                float cutoff, bool studioLight, Color? hairTintColor = null, Vector4? hairTintParams = null,
                float specScale = 1f, string modeKeyword = null, Texture2D anisoFlowMap = null)
            {
                return new MaterialKey(shader, modeKeyword, baseMap, normalMap, ormMap, null, null, anisoFlowMap, null, null,
                    false, default, false, default, default, false, default,
                    hairTintColor.HasValue || hairTintParams.HasValue, hairTintColor.GetValueOrDefault(),
                    hairTintParams.GetValueOrDefault(),
                    cutoff, true, studioLight, specScale);
            }

            /// <summary>
            /// Copies every field and changes only StudioLight, so the variant differs from the
            /// original key in that one value.
            /// </summary>
            public MaterialKey WithStudioLight(bool studioLight)
            {
                return new MaterialKey(Shader, ModeKeyword, BaseMap, NormalMap, OrmMap, ClothMaskMap, WrinkleMap,
                    AnisoFlowMap, SkinZoneMap, EyeIrisMap, HasSkinShift, SkinShift, HasIris, IrisColor, IrisParams,
                    HasEyeCenter, EyeCenter, HasHairTint, HairTintColor, HairTintParams, Cutoff, CullOff, studioLight,
                    SpecScale);
            }

            /// <summary>
            /// A boxed comparison is passed on to the typed Equals.
            /// </summary>
            public override bool Equals(object obj) => obj is MaterialKey other && Equals(other);

            /// <summary>
            /// Compares exactly what GetHashCode mixes in: the Unity objects by identity, the keyword
            /// ordinally, and each optional value only when both keys flag it present.
            /// </summary>
            public bool Equals(MaterialKey other)
            {
                return Shader == other.Shader
                    && string.Equals(ModeKeyword, other.ModeKeyword, StringComparison.Ordinal)
                    && BaseMap == other.BaseMap && NormalMap == other.NormalMap && OrmMap == other.OrmMap
                    && ClothMaskMap == other.ClothMaskMap && WrinkleMap == other.WrinkleMap
                    && AnisoFlowMap == other.AnisoFlowMap && SkinZoneMap == other.SkinZoneMap
                    && EyeIrisMap == other.EyeIrisMap
                    && HasSkinShift == other.HasSkinShift && (!HasSkinShift || SkinShift.Equals(other.SkinShift))
                    && HasIris == other.HasIris
                    && (!HasIris || IrisColor.Equals(other.IrisColor) && IrisParams.Equals(other.IrisParams))
                    && HasEyeCenter == other.HasEyeCenter && (!HasEyeCenter || EyeCenter.Equals(other.EyeCenter))
                    && HasHairTint == other.HasHairTint
                    && (!HasHairTint || HairTintColor.Equals(other.HairTintColor) && HairTintParams.Equals(other.HairTintParams))
                    && Cutoff.Equals(other.Cutoff) && CullOff == other.CullOff
                    && StudioLight == other.StudioLight && SpecScale.Equals(other.SpecScale);
            }

            public override int GetHashCode()
            {
                var hash = new HashCode();
                // Shader and texture hashes come from the Unity objects themselves, and a missing
                // object adds 0.
                hash.Add(Shader != null ? Shader.GetHashCode() : 0);
                hash.Add(ModeKeyword != null ? StringComparer.Ordinal.GetHashCode(ModeKeyword) : 0);
                hash.Add(BaseMap != null ? BaseMap.GetHashCode() : 0);
                hash.Add(NormalMap != null ? NormalMap.GetHashCode() : 0);
                hash.Add(OrmMap != null ? OrmMap.GetHashCode() : 0);
                hash.Add(ClothMaskMap != null ? ClothMaskMap.GetHashCode() : 0);
                hash.Add(WrinkleMap != null ? WrinkleMap.GetHashCode() : 0);
                hash.Add(AnisoFlowMap != null ? AnisoFlowMap.GetHashCode() : 0);
                hash.Add(SkinZoneMap != null ? SkinZoneMap.GetHashCode() : 0);
                hash.Add(EyeIrisMap != null ? EyeIrisMap.GetHashCode() : 0);
                hash.Add(HasSkinShift);
                // Optional values are hashed only when flagged present, so leftover defaults do
                // not split keys that are otherwise equal.
                if (HasSkinShift) hash.Add(SkinShift);
                hash.Add(HasIris);
                if (HasIris)
                {
                    hash.Add(IrisColor);
                    hash.Add(IrisParams);
                }
                hash.Add(HasEyeCenter);
                if (HasEyeCenter) hash.Add(EyeCenter);
                hash.Add(HasHairTint);
                if (HasHairTint)
                {
                    hash.Add(HairTintColor);
                    hash.Add(HairTintParams);
                }
                hash.Add(Cutoff);
                hash.Add(CullOff);
                hash.Add(StudioLight);
                hash.Add(SpecScale);
                return hash.ToHashCode();
            }
        }
    }
}
