/*
 * Draws one character figure into a RenderTexture from a hidden stage at Origin, using a camera
 * that sees only the stage layer. Other cameras lose that layer each frame and get the bit back in
 * OnDestroy. In normal mode LateUpdate undoes last frame's head turn, turns the pivot, samples and
 * cross-fades the clip, frames the camera, turns the head, ticks the eyes and sets global light
 * vectors. The pipeline callbacks then draw the key-light shadow map and desktop extras before the
 * camera renders, and restore the pipeline's render scale after it. Lab mode runs StepLabUpdate
 * instead: it polls pack downloads, samples clips through an inertializer, scrolls a treadmill
 * ground under gaits, solves foot and hand contacts, orbits the camera, places tool props, and
 * drives rain, wind and lighting. Both paths share pivot, center, the floor quad, the shadow map
 * and the light globals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlavex.Packs;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Character
{
	/// <summary>
	/// Renders a saved character as a standing figure with nothing but its own light: a key that casts the
	/// figure's shadow, a cool fill and a warm rim. The character turns about its own axis. In lab mode the
	/// stage shows cast members instead, with their motions, weather, wind and ground.
	/// </summary>
	public sealed class CharacterStage : MonoBehaviour
	{
		/// <summary>The stage's own layer, which every other camera is kept from drawing.</summary>
		public const int Layer = 28;

		/// <summary>The standing field of view.</summary>
		const float FieldOfView = 22f;

		/// <summary>How long a change of motion blends from the old pose to the new one.</summary>
		const float CrossFadeSeconds = 0.35f;

		/// <summary>How far sideways the eyes may look.</summary>
		public const float SeeAcrossDegrees = 45f;

		/// <summary>The share of a head turn the head itself makes.</summary>
		public const float HeadShare = 0.45f;

		/// <summary>The furthest the head turns across.</summary>
		public const float HeadMostAcross = 20f;

		/// <summary>The furthest it nods.</summary>
		public const float HeadMostUp = 8f;

		/// <summary>The constant with which the head's turn eases toward its target.</summary>
		public const float HeadSeconds = 0.3f;

		/// <summary>The longest side of the stage's target.</summary>
		const int MaxPixels = 2048;

		/// <summary>
		/// Saved-character models keyed by resource path, so each sex's prefab is instantiated once
		/// under the pivot and then only toggled active. OnDestroy destroys every root in it.
		/// </summary>
		readonly Dictionary<string, Model> models = new Dictionary<string, Model>();
		/// <summary>
		/// Every camera the stage took its layer from, with the full mask it had then. OnDestroy
		/// ORs back only the stage-layer bit of that mask.
		/// </summary>
		readonly List<(Camera Camera, int Mask)> hidden = new List<(Camera, int)>();
		/// <summary>
		/// The model active under the pivot; null until Show loads one, and every normal-mode step
		/// returns early or skips while it is null.
		/// </summary>
		Model shown;
		/// <summary>
		/// The head bone TurnHead rotated after sampling, and its local rotation before the turn.
		/// LateUpdate puts that rotation back before the next sample so the turn never builds up
		/// from frame to frame.
		/// </summary>
		Transform turnedHead;
		Quaternion turnedFrom;
		/// <summary>
		/// The head's eased turn in degrees: x across about world up, y up about a level axis. It
		/// eases toward a target each frame rather than jumping.
		/// </summary>
		Vector2 headTurn;
		/// <summary>
		/// The turntable every model and lab rig hangs under. Normal mode rotates it by -Yaw; lab
		/// mode rotates it by labCharacterYaw, or leaves it at identity.
		/// </summary>
		Transform pivot;
		Camera view;
		/// <summary>
		/// The camera's target. EnsureTexture replaces it only when the rounded size changes, and
		/// ReleaseTexture detaches it from the camera before releasing it.
		/// </summary>
		RenderTexture texture;
		Material skin;
		Material eyeLeft;
		Material eyeRight;
		Material hair;
		Material backdrop;
		Material floorShadow;
		Mesh backdropMesh;
		Mesh floorMesh;
		GameObject floorObject;
		/// <summary>
		/// The card size last given to SetViewSize. Under 16 pixels on either side disables the
		/// camera, and Look uses its height as the pixel count of the frame.
		/// </summary>
		Vector2Int wanted;
		/// <summary>
		/// The clip now playing in normal mode. fadeFrom and fadeFromTime hold the departing clip
		/// and its own running time; fade climbs from 0 to 1 over the cross-fade.
		/// </summary>
		string motion = "idle";
		string fadeFrom;
		float clipTime;
		float fadeFromTime;
		float fade = 1f;
		/// <summary>
		/// The departing clip's local pose per bone, in the same order as shown.Bones. Animate
		/// blends from it only while its count matches the bone count.
		/// </summary>
		readonly List<(Vector3 Position, Quaternion Rotation)> fadePose = new List<(Vector3, Quaternion)>();
		/// <summary>
		/// 0 frames the whole body and 1 the face; Animate and RenderShadow both read it through
		/// SmoothStep. framed is false until the first Frame after a model change, which lets that
		/// frame snap instead of ease.
		/// </summary>
		float frame;
		bool framed;
		/// <summary>
		/// The aim point in stage-local space. Frame sets it in normal mode and FrameLabCamera in
		/// the lab, and RenderShadow places the shadow view around it in both.
		/// </summary>
		Vector3 center;
		float halfHeight;
		/// <summary>
		/// The URP asset whose render scale and upscaling filter BeforeCamera overrode, with the
		/// values to put back. swapped is non-null only between BeforeCamera and AfterCamera of the
		/// stage camera.
		/// </summary>
		UniversalRenderPipelineAsset swapped;
		float savedScale;
		UpscalingFilterSelection savedFilter;
		/// <summary>
		/// Reused buffer for Camera.GetAllCameras. It grows to twice the camera count when too
		/// small, and is cleared after each use.
		/// </summary>
		Camera[] cameraScratch = new Camera[16];

		/// <summary>
		/// When false, StepLabUpdate skips ApplyLabGroundContacts entirely, so the feet keep the
		/// clip's pose.
		/// </summary>
		public bool LabGroundContactsEnabled { get; set; } = true;

		/// <summary>Whether the feet lock to the ground during transitions into and out of a gait.</summary>
		public bool TransitionFootLockEnabled { get; set; } = true;

		/// <summary>
		/// When false, StepLabUpdate skips ApplyLabSecondaryMotion, and the tool prop's planting
		/// contact runs without the secondary motion.
		/// </summary>
		public bool LabSecondaryMotionEnabled { get; set; } = true;

		/// <summary>
		/// Gates the planting contact layer both in ApplyLabSecondaryMotion and in
		/// UpdateLabToolProp.
		/// </summary>
		public bool LabPlantingContactLayerEnabled { get; set; } = true;

		/// <summary>
		/// Lab caches keyed by cast member number: hand bones, loaded rigs and their inertializers,
		/// all filled together in LoadLabModel. labFetches holds pack downloads still in flight,
		/// with the member each was for.
		/// </summary>
		readonly Dictionary<int, LabHandGripBones> labHandGrips = new Dictionary<int, LabHandGripBones>();
		readonly Dictionary<int, CastCharacterRig> labModels = new Dictionary<int, CastCharacterRig>();
		readonly Dictionary<int, (CastMemberInfo Info, CastPackFetch.Fetch Fetch)> labFetches
			= new Dictionary<int, (CastMemberInfo, CastPackFetch.Fetch)>();
		readonly Dictionary<int, CharacterInertializer> labInertializers = new Dictionary<int, CharacterInertializer>();
		/// <summary>
		/// Clips already loaded, keyed first by resource source and then, presumably inside
		/// CastCharacterRig.LoadClip, by clip name; it is shared across all members.
		/// </summary>
		readonly Dictionary<string, Dictionary<string, AnimationClip>> labClipCache =
			new Dictionary<string, Dictionary<string, AnimationClip>>(StringComparer.Ordinal);
		CastCatalog labCatalog;
		CharacterLabPropRig labPropRig;
		/// <summary>
		/// Where in its cycle each gait's left foot strikes, as a fraction of the clip length.
		/// BindLabMotionClip uses the pair to carry the stride point across a walk–run change.
		/// </summary>
		const float WalkLeftStrikePhase = 0.162f;
		const float RunLeftStrikePhase = 0.926f;

		/// <summary>Which cast member the stage holds right now, shown or being downloaded.</summary>
		CastMemberInfo labShownInfo, labPendingInfo;
		/// <summary>
		/// The member last asked for, kept even while its pack downloads or fails to load.
		/// GetLabSnapshot falls back to it when no rig is shown.
		/// </summary>
		CastMemberInfo labChosenInfo;
		CastCharacterRig labShown;
		CharacterInertializer labInertializer;
		/// <summary>
		/// The lab motion, its bound clip and the running clip time. labFadeClip, labFadeClipTime,
		/// labFade and the two motion kinds describe the cross-fade out of the previous clip.
		/// </summary>
		CastMotionInfo labMotion;
		AnimationClip labClip;
		AnimationClip labFadeClip;
		float labClipTime;
		float labFadeClipTime;
		float labFade = 1f;
		CharacterMotionKind labFadeFrom;
		CharacterMotionKind labFadeTo;
		float labFadeDuration = 0.25f;
		/// <summary>
		/// Extra yaw on the pivot in lab mode, in degrees, set only through
		/// SetLabCharacterYawForTest.
		/// </summary>
		float labCharacterYaw;
		/// <summary>
		/// labJumpArcY is how high the figure is lifted this frame. labJumpFadeStartY is that
		/// height at the moment a cross-fade began.
		/// </summary>
		float labJumpArcY, labJumpFadeStartY;
		float labSpeed = 1f;
		/// <summary>
		/// Forced foot contact weights for one test step; -1 means off, and any value of 0 or more
		/// takes the first branch of ApplyLabGroundContacts.
		/// </summary>
		float labTestContactLeft = -1f;
		float labTestContactRight = -1f;
		/// <summary>
		/// "hand_l" or "hand_r" while a hand preset is active, otherwise null. FrameLabCamera then
		/// aims at that hand every frame.
		/// </summary>
		string labHandFocus;
		/// <summary>
		/// False until the first member is shown. That first show snaps the camera to the full
		/// preset instead of easing toward it.
		/// </summary>
		bool labCameraSnapped;
		float? labBlinkOverrideForTest;

		/// <summary>Per-model local Y of the clip root at rest.</summary>
		readonly Dictionary<int, float> labClipBaseY = new Dictionary<int, float>();
		/// <summary>
		/// Lab orbit state. labHeight and labDistance ease toward their targets in FrameLabCamera;
		/// yaw and pitch take effect at once.
		/// </summary>
		float labYaw = -28f;
		float labPitch = 4f;
		float labHeight = 0.88f;
		float labTargetHeight = 0.88f;
		float labDistance = 2.85f;
		float labTargetDistance = 3.85f;
		string labPreset = "full";
		string labLightingId = "day";
		string labWeatherId = "dry";
		string labWindId = "calm";
		string labGroundId = "flat";
		/// <summary>
		/// The key direction of the current lab lighting. SetLabLights writes it and RenderShadow
		/// aims the shadow view along it in lab mode.
		/// </summary>
		Vector3 labActiveKeyDir = new Vector3(0.52f, 0.68f, 0.52f).normalized;
		/// <summary>
		/// Forces SyncLabGroundVisual to rebuild the whole ground mesh, triangles included, instead
		/// of only moving vertices and colours.
		/// </summary>
		bool labGroundDirty = true;
		readonly LabTreadmill labTread = new LabTreadmill();
		/// <summary>
		/// Measured strides keyed "number:motion id". labStrideDirty asks AnimateLab to measure
		/// again before its next sample.
		/// </summary>
		readonly Dictionary<string, LabStride> labStrides = new Dictionary<string, LabStride>();
		bool labStrideDirty = true;
		/// <summary>
		/// Each foot's landing error on the stepped ground, from labTread.LandingError. NaN means
		/// no landing has been measured since the last clip bind.
		/// </summary>
		float labLandErrL = float.NaN, labLandErrR = float.NaN;
		/// <summary>
		/// The treadmill offset the ground mesh was last built at. It starts as NaN, which never
		/// compares equal, so the first sync always builds.
		/// </summary>
		float labGroundDrawnOffset = float.NaN;
		/// <summary>
		/// A test-supplied ground height. While it is set, SampleLabGroundHeight returns it and
		/// LabGroundMoves is false, so the treadmill stops.
		/// </summary>
		Func<float, float, float> labGroundOverride;
		Shader labFigureShader, labFringeShader, labGroundShader;
		float labWetness;
		bool labRainFx;
		float labRainWindApplied = -1f;
		float labRainRateApplied = -1f;
		float labWindLevel;
		float labWindTime;
		/// <summary>
		/// Scratch arrays shared by every stage: MeasureStride fills them with one clip's
		/// per-sample foot heights and depths, and with the planted foot's speeds.
		/// </summary>
		static readonly float[] strideLowL = new float[StrideSamples];
		static readonly float[] strideLowR = new float[StrideSamples];
		static readonly float[] strideZL = new float[StrideSamples];
		static readonly float[] strideZR = new float[StrideSamples];
		static readonly float[] strideRates = new float[StrideSamples];

		/// <summary>The direction the lab's wind blows in.</summary>
		public static readonly Vector3 LabWindDirection = new Vector3(-1f, 0f, -0.55f).normalized;
		/// <summary>
		/// Cells per side of the ground mesh grid, so the mesh has 57 × 57 vertices.
		/// </summary>
		const int GroundGridN = 56;
		/// <summary>Radius of the visible soft-edged ground.</summary>
		const float GroundPlinthRadius = 1.18f;
		GameObject labGroundObj;
		Mesh labGroundMesh;
		Material labGroundMat;
		Vector3[] labGroundVerts;
		Vector3[] labGroundNormals;
		Color[] labGroundColors;
		Vector2[] labGroundUvs;
		int[] labGroundTris;
		/// <summary>
		/// The stride of the gait now bound, or default when it is not a gait. labTreadFrom and
		/// labTreadTo are the treadmill speeds the cross-fade blends between.
		/// </summary>
		LabStride labStride;
		float labTreadFrom, labTreadTo;
		/// <summary>
		/// Set when the treadmill should be realigned so the next landing falls where the stride
		/// expects it. It is acted on once the fade has finished.
		/// </summary>
		bool labTreadAlign;
		/// <summary>
		/// How far the treadmill moved this frame. Planted foot lock points are carried back by
		/// this amount.
		/// </summary>
		float labTreadDelta;
		/// <summary>
		/// The wrapped clip time sampled this frame. GaitFoot and the tool prop phase read it
		/// instead of the unwrapped labClipTime.
		/// </summary>
		float labSampleT;

		/// <summary>Height over the lowest point still counted as planted.</summary>
		const float GaitPlantHeight = 0.05f;
		/// <summary>
		/// Samples per clip in MeasureStride. Every stride array above has this length.
		/// </summary>
		const int StrideSamples = 72;
		GameObject labRainObj;
		ParticleSystem labRainSystem;
		Material labRainMat;
		/// <summary>
		/// Shader ids for the four sole spots on the floor shadow. soleRig records which rig the
		/// cached foot and toe bones belong to, so the bones are looked up again only after a rig
		/// change.
		/// </summary>
		static readonly int SoleAId = Shader.PropertyToID("_SoleA");
		static readonly int SoleBId = Shader.PropertyToID("_SoleB");
		static readonly int SoleCId = Shader.PropertyToID("_SoleC");
		static readonly int SoleDId = Shader.PropertyToID("_SoleD");
		CastCharacterRig soleRig;
		Transform soleFootL, soleToeL, soleFootR, soleToeR;

		const int EnvWidth = 256;
		const int EnvMips = 7;

		/// <summary>Which of the URP asset's renderers is the character stage's own desktop renderer.</summary>
		public const int DesktopRendererIndex = 2;

		/// <summary>
		/// SetUpDesktopCamera switches to the desktop renderer only when the renderer at
		/// DesktopRendererIndex carries exactly this name.
		/// </summary>
		public const string DesktopRendererName = "URP-Character-Renderer";

		/// <summary>The screen-space ambient occlusion feature the desktop renderer carries under this name.</summary>
		public const string StageAmbientOcclusionName = "Character stage ambient occlusion";

		/// <summary>The stage volume's post exposure.</summary>
		public const float DesktopExposure = 0.8f;

		/// <summary>
		/// Desktop look state. A global volume and its profile, the studio environment map and its
		/// material, the six light vectors the map was last drawn from, and the SSAO feature found
		/// on the desktop renderer.
		/// </summary>
		Volume desktopVolume;
		VolumeProfile desktopProfile;
		RenderTexture envMap;
		Material envMaterial;
		Vector4[] envKey;
		ScreenSpaceAmbientOcclusion stageOcclusion;
		bool desktopRenderer;
		/// <summary>
		/// The rig whose hair LOD0 renderers are cached in hairShadowLod0. The cache is rebuilt
		/// when the shown rig changes.
		/// </summary>
		CastCharacterRig hairShadowRig;
		HashSet<Renderer> hairShadowLod0;

		/// <summary>
		/// The key light's shadow: a depth pass of the figure seen along the key, which the figure's own
		/// pass compares its depth against.
		/// </summary>
		Material shadowCaster;
		/// <summary>
		/// The key-light depth map, its reused command buffer and its side in pixels. All are made
		/// lazily by RenderShadow.
		/// </summary>
		RenderTexture shadowMap;
		CommandBuffer shadowCommands;
		const int ShadowSize = 1024;
		static readonly int ShadowMapId = Shader.PropertyToID("_CharShadowMap");
		static readonly int ShadowOrigin = Shader.PropertyToID("_CharShadowOrigin");
		static readonly int ShadowRight = Shader.PropertyToID("_CharShadowRight");
		static readonly int ShadowUp = Shader.PropertyToID("_CharShadowUp");
		static readonly int ShadowForward = Shader.PropertyToID("_CharShadowForward");
		static readonly int ShadowParams = Shader.PropertyToID("_CharShadowParams");
		/// <summary>
		/// The normal-mode key direction. SetLights sends it to shaders and RenderShadow aims the
		/// shadow view along it.
		/// </summary>
		static readonly Vector3 KeyDirection = new Vector3(0.62f, 0.72f, 0.32f).normalized;
		static readonly int KeyDir = Shader.PropertyToID("_CharKeyDir");
		static readonly int KeyColor = Shader.PropertyToID("_CharKeyColor");
		static readonly int FillDir = Shader.PropertyToID("_CharFillDir");
		static readonly int FillColor = Shader.PropertyToID("_CharFillColor");
		static readonly int RimDir = Shader.PropertyToID("_CharRimDir");
		static readonly int RimColor = Shader.PropertyToID("_CharRimColor");
		static readonly int SkyColor = Shader.PropertyToID("_CharSkyColor");
		static readonly int GroundColor = Shader.PropertyToID("_CharGroundColor");
		static readonly int Crown = Shader.PropertyToID("_CharCrown");
		static readonly int Facing = Shader.PropertyToID("_CharFacing");
		static readonly int LabWetId = Shader.PropertyToID("_CharLabWet");
		static readonly int BackdropTopId = Shader.PropertyToID("_Top");
		static readonly int BackdropBottomId = Shader.PropertyToID("_Bottom");
		static readonly int BackdropGlowId = Shader.PropertyToID("_Glow");
		static readonly int FloorShadeId = Shader.PropertyToID("_Shade");
		static readonly int EnvMapId = Shader.PropertyToID("_CharEnvMap");
		static readonly int EnvParamsId = Shader.PropertyToID("_CharEnvParams");
		static readonly int StageParamsId = Shader.PropertyToID("_CharStageParams");
		static readonly int GroundScrollId = Shader.PropertyToID("_CharLabGroundScroll");

		/// <summary>
		/// What the hair cards' shadow pass reads of their own alpha, and what the figure's pass needs to
		/// switch hair cards to alpha-to-coverage when the target is multisampled.
		/// </summary>
		static readonly int ShadowAlphaMapId = Shader.PropertyToID("_CharShadowAlphaMap");
		static readonly int ShadowAlphaSTId = Shader.PropertyToID("_CharShadowAlphaST");
		static readonly int ShadowAlphaParamsId = Shader.PropertyToID("_CharShadowAlphaParams");
		static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
		static readonly int BaseMapSTId = Shader.PropertyToID("_BaseMap_ST");
		static readonly int CutoffId = Shader.PropertyToID("_Cutoff");
		static readonly int AlphaToMaskId = Shader.PropertyToID("_AlphaToMask");
		static readonly int ColorMaskId = Shader.PropertyToID("_ColorMask");
		/// <summary>
		/// Hair materials switched to alpha-to-coverage for the current render. AfterCameraDesktop
		/// switches each back.
		/// </summary>
		readonly List<Material> coverageMaterials = new List<Material>();

		/// <summary>Where the stage stands, far below anything else in the scene.</summary>
		public static readonly Vector3 Origin = new Vector3(0f, -4000f, 0f);

		/// <summary>Why the stage cannot show anything, or null.</summary>
		public string Problem { get; private set; }

		/// <summary>The figure's turn about its own axis, in degrees.</summary>
		public float Yaw { get; set; }

		/// <summary>Frame the face rather than the whole body.</summary>
		public bool FaceView { get; set; }

		/// <summary>
		/// Frames rendered since the current target texture was made. EnsureTexture and
		/// ReleaseTexture reset it, and AfterCamera counts it up.
		/// </summary>
		public int RenderedFrames { get; private set; }

		/// <summary>A fixed time step for tests; zero uses the frame's own.</summary>
		public float StepForTest { get; set; }

		public RenderTexture Texture => texture;

		/// <summary>The record the stage is showing.</summary>
		public CharacterRecord Shown { get; private set; }

		/// <summary>The body's motion, "idle" or "walk"; a change blends over <see cref="CrossFadeSeconds"/>.</summary>
		public string Motion
		{
			// Any value other than "walk" becomes "idle", and setting the motion already playing
			// does nothing.
			get => motion;
			set
			{
				var next = value == "walk" ? "walk" : "idle";

				if (next == motion)
					return;

				// The departing clip keeps its own time and keeps advancing during the fade. The
				// new one starts at zero. Example: switching to walk at clipTime 2.4 leaves
				// fadeFromTime 2.4 and clipTime 0.
				fadeFrom = motion;
				fadeFromTime = clipTime;
				fade = 0f;
				motion = next;
				clipTime = 0f;
			}
		}

		/// <summary>
		/// Places the root at Origin before the component exists. Awake runs inside AddComponent,
		/// so the returned stage already has its camera, floor and materials.
		/// </summary>
		public static CharacterStage Create()
		{
			var rooted = new GameObject("Character stage") { transform = { position = Origin } };
			return rooted.AddComponent<CharacterStage>();
		}

		/// <summary>The character creator's catalogue, or null when it is missing or unreadable.</summary>
		public static CharacterCatalog LoadCatalog()
		{
			// Reads the creator catalogue from Resources each call with no caching. Any exception
			// CharacterCatalog.Parse throws is logged and becomes null.
			var asset = Resources.Load<TextAsset>("Characters/creator");

			if (asset == null)
			{
				Debug.LogError("Character creator: Resources/Characters/creator.json is missing.");
				return null;
			}
			try
			{
				return CharacterCatalog.Parse(asset.text);
			}
			catch (Exception problem)
			{
				Debug.LogError("Character creator: creator.json could not be read: " + problem.Message);
				return null;
			}
		}

		/// <summary>
		/// Every sex string other than "male" maps to the female model, including null and unknown
		/// values.
		/// </summary>
		static string ModelPath(string sex) =>
			"Characters/character-" + (sex == "male" ? "male" : "female");

		/// <summary>
		/// Which hairstyles this model actually has: those the catalogue lists first, in its order, then any
		/// other the model carries.
		/// </summary>
		public static IReadOnlyList<string> HairstylesIn(string sex)
		{
			// Results are cached per model path in a static dictionary shared by all stages. A
			// catalogue change after the first call is therefore not seen.
			var path = ModelPath(sex);

			if (HairstyleCache.TryGetValue(path, out var cached))
				return cached;

			var asset = Resources.Load<GameObject>(path);
			// Hairstyle keys come from skinned renderers named "Hair.<key>", with the
			// five-character prefix cut off. A missing model gives an empty set.
			var renderers = asset == null ? new HashSet<string>(StringComparer.Ordinal)
				: new HashSet<string>(asset.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.name)
					.Where(n => n.StartsWith("Hair.", StringComparison.Ordinal)).Select(n => n.Substring(5)),
					StringComparer.Ordinal);
			var declared = LoadCatalog();
			// With a catalogue, its order is kept and styles this model lacks are dropped. Without
			// one, the sex's default style comes first and the rest follow in ordinal order.
			// Example: renderers {bob, crop}, catalogue [crop, bun] gives [crop] here, and bob is
			// appended next.
			var styles = declared == null ? renderers.OrderBy(k => k != CharacterRecord.DefaultHairstyle(sex))
					.ThenBy(k => k, StringComparer.Ordinal).ToList()
				: declared.Hairstyles.Select(s => s.Key).Where(renderers.Contains).ToList();

			foreach (var key in renderers)
				if (!styles.Contains(key))
					styles.Add(key);

			// Stored only after extras are appended, so later callers get the full list.
			HairstyleCache[path] = styles;
			return styles;
		}

		/// <summary>
		/// Fixed clothing colours; Show sends them to the skin material with every record.
		/// </summary>
		static readonly Color Shirt = new Color32(107, 136, 114, 255), Trousers = new Color32(61, 71, 87, 255), Shoes = new Color32(90, 64, 47, 255);
		/// <summary>
		/// Static cache behind HairstylesIn, keyed by model path.
		/// </summary>
		static readonly Dictionary<string, List<string>> HairstyleCache = new Dictionary<string, List<string>>();

		/// <summary>
		/// Any material can come back null when its shader is missing or unsupported; Problem then
		/// holds the first such message and later code null-checks each material.
		/// </summary>
		void Awake()
		{
			skin = MakeMaterial("CharacterSkin");
			eyeLeft = MakeMaterial("CharacterEye");
			// The right eye gets its own copy of the left eye material, so SetEyeballs can give
			// the two eyes different values.
			eyeRight = eyeLeft == null ? null
				: new Material(eyeLeft) { name = "Character CharacterEye right", hideFlags = HideFlags.DontSave };
			hair = MakeMaterial("CharacterHair");
			backdrop = MakeMaterial("CharacterBackdrop");
			floorShadow = MakeMaterial("CharacterFloorShadow");
			shadowCaster = MakeMaterial("CharacterShadowCaster");

			// All models and lab rigs are parented here, so turning the figure means rotating only
			// this transform.
			pivot = new GameObject("Turntable").transform;
			pivot.SetParent(transform, false);

			MakeCamera();
			MakeFloor();

			// Both callbacks fire for every camera in the scene; BeforeCamera and AfterCamera
			// return at once for any camera other than the stage camera. OnDestroy unsubscribes
			// them.
			RenderPipelineManager.beginCameraRendering += BeforeCamera;
			RenderPipelineManager.endCameraRendering += AfterCamera;
		}

		/// <summary>
		/// When several shaders fail, only the first message is kept in Problem, and each later
		/// failure logs that first message again.
		/// </summary>
		Material MakeMaterial(string shaderName)
		{
			var shader = Resources.Load<Shader>("Characters/" + shaderName);

			if (shader == null || !shader.isSupported)
			{
				if (Problem == null)
					Problem = "The character shader " + shaderName + " is missing from this build or does not run on this device.";

				Debug.LogError("Character creator: " + Problem);
				return null;
			}

			return new Material(shader) { name = "Character " + shaderName, hideFlags = HideFlags.DontSave };
		}

		/// <summary>
		/// The camera starts disabled and sees only the stage layer. LateUpdate enables it once a
		/// figure is shown and the card is at least 16 pixels each way.
		/// </summary>
		void MakeCamera()
		{
			var holder = new GameObject("Character stage camera");
			holder.transform.SetParent(transform, false);
			holder.layer = Layer;

			view = holder.AddComponent<Camera>();
			view.enabled = false;
			view.cullingMask = 1 << Layer;
			view.clearFlags = CameraClearFlags.SolidColor;
			view.backgroundColor = new Color(0.78f, 0.77f, 0.72f);
			view.fieldOfView = FieldOfView;
			view.nearClipPlane = 0.05f;
			view.farClipPlane = 40f;
			view.depth = 51f;
			view.allowHDR = false;
			view.allowMSAA = true;
			view.useOcclusionCulling = false;

			// URP renderer index 1 unless SetUpDesktopCamera finds the desktop renderer. Post
			// processing, shadows and extra textures are off here and some are turned back on for
			// the desktop look.
			var data = view.GetUniversalAdditionalCameraData();
			data.SetRenderer(1);
			data.renderPostProcessing = false;
			data.antialiasing = AntialiasingMode.None;
			data.renderShadows = false;
			data.requiresColorTexture = false;
			data.requiresDepthTexture = false;
			data.stopNaN = false;
			data.dithering = false;
			SetUpDesktopCamera(data);

			// A 2 × 2 quad in camera space, parented to the camera 10 units ahead so it always
			// fills the view behind the figure. Its bounds are far larger than the quad so culling
			// never drops it.
			backdropMesh = new Mesh { name = "Character backdrop", hideFlags = HideFlags.DontSave };
			backdropMesh.SetVertices(new[]
			{
				new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f), new Vector3(-1f, 1f, 0f), new Vector3(1f, 1f, 0f),
			});
			backdropMesh.SetUVs(0, new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) });
			backdropMesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
			backdropMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100f);

			Quad("Backdrop", backdropMesh, backdrop, holder.transform).transform.localPosition = new Vector3(0f, 0f, 10f);
		}

		/// <summary>
		/// A 1.1 m square floor quad centred under the figure. UpdateLabSoleContactShade divides
		/// floor-local positions by 1.1 to map them into this quad's 0–1 UVs.
		/// </summary>
		void MakeFloor()
		{
			floorMesh = new Mesh { name = "Character floor shadow", hideFlags = HideFlags.DontSave };
			floorMesh.SetVertices(new[]
			{
				new Vector3(-0.55f, 0f, -0.55f), new Vector3(0.55f, 0f, -0.55f), new Vector3(-0.55f, 0f, 0.55f), new Vector3(0.55f, 0f, 0.55f),
			});
			floorMesh.SetUVs(0, new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) });
			floorMesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
			floorMesh.RecalculateBounds();

			floorObject = Quad("Floor shadow", floorMesh, floorShadow, transform);
			// Lifted 2 mm above the stage floor and nudged 2 cm forward.
			floorObject.transform.localPosition = new Vector3(0f, 0.002f, 0.02f);
		}

		/// <summary>
		/// Puts the quad on the stage layer with shadows, probes and motion vectors off; these
		/// quads are lit only by the material's own shader.
		/// </summary>
		static GameObject Quad(string name, Mesh mesh, Material material, Transform parent)
		{
			var quad = new GameObject(name) { layer = Layer };
			quad.transform.SetParent(parent, false);
			quad.AddComponent<MeshFilter>().sharedMesh = mesh;

			var drawn = quad.AddComponent<MeshRenderer>();
			drawn.sharedMaterial = material;
			drawn.shadowCastingMode = ShadowCastingMode.Off;
			drawn.receiveShadows = false;
			drawn.lightProbeUsage = LightProbeUsage.Off;
			drawn.reflectionProbeUsage = ReflectionProbeUsage.Off;
			drawn.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
			return quad;
		}

		/// <summary>
		/// Instantiates each sex's model once and caches it by path. A missing asset sets Problem
		/// and returns null each call without caching.
		/// </summary>
		Model Load(string sex)
		{
			var path = ModelPath(sex);

			if (models.TryGetValue(path, out var model))
				return model;

			var asset = Resources.Load<GameObject>(path);

			if (asset == null)
			{
				Problem = "The " + sex + " character model is missing from this build (Resources/" + path + ".glb).";
				Debug.LogError("Character creator: " + Problem);
				return null;
			}

			var root = Instantiate(asset, pivot, false);
			root.name = "Character " + sex;
			model = new Model { Sex = sex, Root = root };

			// Every child moves onto the stage layer, so only the stage camera draws the model.
			foreach (var part in root.GetComponentsInChildren<Transform>(true))
				part.gameObject.layer = Layer;

			// Animators and Animation components are switched off, so bones move only when Animate
			// calls SampleAnimation.
			foreach (var animator in root.GetComponentsInChildren<Animator>(true))
				animator.enabled = false;

			foreach (var player in root.GetComponentsInChildren<Animation>(true))
				player.enabled = false;

			model.Renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
			var top = 0f;

			foreach (var part in model.Renderers)
			{
				// Materials go by renderer name: Body and any unnamed part get skin, Eye.r gets
				// the right eye, other Eye.* the left eye, and Hair.* the hair.
				part.sharedMaterial = part.name == "Body" ? skin
					: part.name == "Eye.r" ? eyeRight
					: part.name.StartsWith("Eye.", StringComparison.Ordinal) ? eyeLeft
					: part.name.StartsWith("Hair.", StringComparison.Ordinal) ? hair
					: skin;
				part.shadowCastingMode = ShadowCastingMode.Off;
				part.receiveShadows = false;
				part.lightProbeUsage = LightProbeUsage.Off;
				part.reflectionProbeUsage = ReflectionProbeUsage.Off;
				part.skinnedMotionVectors = false;
				part.updateWhenOffscreen = true;
				part.allowOcclusionWhenDynamic = false;

				// Height is the top of each mesh's bind-pose bounds, placed through its renderer
				// transform and measured from the root. Any measure of 0.5 m or less is replaced
				// by 1.7 m.
				if (part.sharedMesh != null)
					top = Mathf.Max(top, part.transform.TransformPoint(part.sharedMesh.bounds.max).y - root.transform.position.y);
			}

			model.Height = top > 0.5f ? top : 1.7f;
			model.Bones = root.GetComponentsInChildren<Transform>(true);
			// The head bone is found by its exact name and may be null. TurnHead, Look and Frame
			// each handle a missing head.
			model.Head = model.Bones.FirstOrDefault(b => b.name == "mixamorig:Head");
			var hips = model.Bones.FirstOrDefault(b => b.name == "mixamorig:Hips");
			model.Eyes = MakeEyes(model, path);

			// Clips are loaded from the model's own resource path, skipping those whose names
			// start with "__preview__". A later clip with an existing name replaces the earlier
			// one.
			foreach (var clip in Resources.LoadAll<AnimationClip>(path))
				if (clip != null && !clip.name.StartsWith("__preview__", StringComparison.Ordinal))
					model.Clips[clip.name] = clip;

			if (!model.Clips.ContainsKey("idle") || !model.Clips.ContainsKey("walk"))
				Debug.LogError("Character creator: " + path + " has the clips [" + string.Join(", ", model.Clips.Keys)
					+ "], not idle and walk.");

			// The clip root is found with walk when the model has it, otherwise with any clip.
			// With no clips, ClipRoot stays null and the model stands in its rest pose.
			var sample = model.Clips.TryGetValue("walk", out var walk) ? walk : model.Clips.Values.FirstOrDefault();
			model.ClipRoot = sample != null ? FindClipRoot(root, sample, model.Bones) : null;

			if (model.ClipRoot == null && model.Clips.Count > 0)
				Debug.LogError("Character creator: no part of " + path + " answers to its clips; it stands in its rest pose.");

			Debug.Log(string.Format("Character creator: loaded {0}: {1} meshes ({2}), ", path, model.Renderers.Length,
					string.Join(", ", model.Renderers.Select(r => r.name)))
				+ string.Format("height {0:0.00} m, clips {1} on '{2}', head {3}, hips {4}, ", model.Height,
					string.Join(", ", model.Clips.Keys), model.ClipRoot == null ? "none" : model.ClipRoot.name,
					model.Head != null, hips != null)
				+ string.Format("living eyes {0}.", model.Eyes != null));

			// Loaded models start hidden; Show activates the one it needs.
			root.SetActive(false);
			models[path] = model;
			return model;
		}

		/// <summary>
		/// Needs Eye.l and Eye.r both skinned to the head bone, since the head's bind pose anchors
		/// the eye rig. Without them the eyes stay still and null is returned.
		/// </summary>
		static CharacterEyes MakeEyes(Model model, string path)
		{
			var left = model.Renderers.FirstOrDefault(r => r.name == "Eye.l");
			var right = model.Renderers.FirstOrDefault(r => r.name == "Eye.r");
			var leftHead = left != null && model.Head != null ? Array.IndexOf(left.bones, model.Head) : -1;
			var rightHead = right != null && model.Head != null ? Array.IndexOf(right.bones, model.Head) : -1;

			if (leftHead < 0 || rightHead < 0 || left.sharedMesh == null || right.sharedMesh == null)
			{
				Debug.LogError("Character creator: " + path
					+ " has no pair of eyeballs (Eye.l, Eye.r) skinned to its head, so its eyes do not move.");
				return null;
			}

			try
			{
				var bind = left.sharedMesh.bindposes[leftHead];
				var rig = EyeRig.FromEyeballs(left.sharedMesh, bind, right.sharedMesh, right.sharedMesh.bindposes[rightHead]);

				// Where the eyes rest: three metres ahead of the face and a little below it.
				var focus = new GameObject("Eyes' focus").transform;
				focus.SetParent(model.Root.transform, false);
				// The bind pose maps eyeball mesh space into head space and the head's matrix maps
				// that into world space, so eyeball mesh points can be placed in the world.
				var toWorld = model.Head.localToWorldMatrix * bind;
				var middle = toWorld.MultiplyPoint3x4((rig.leftCentre + rig.rightCentre) * 0.5f);
				var ahead = toWorld.MultiplyVector(rig.forward);
				// The forward is levelled before use. If the eyes look almost straight up or down,
				// the root's forward is used instead.
				ahead.y = 0f;
				focus.position = middle + (ahead.sqrMagnitude > 1e-6f ? ahead.normalized : model.Root.transform.forward) * 3f
					- Vector3.up * 0.5f;

				return new CharacterEyes(model.Head, bind, rig, null, model.Sex == "female" ? 2 : 1, 1f)
				{
					SeeAcross = SeeAcrossDegrees,
					Focus = focus,
				};
			}
			catch (InvalidOperationException problem)
			{
				Debug.LogError("Character creator: " + path + "'s eyes do not move: " + problem.Message);
				return null;
			}
		}

		/// <summary>The transform whose clip sampling actually moves the bones, or null.</summary>
		static Transform FindClipRoot(GameObject root, AnimationClip clip, Transform[] bones)
		{
			var candidates = new List<Transform>();
			var animator = root.GetComponentInChildren<Animator>(true);

			if (animator != null)
				candidates.Add(animator.transform);

			candidates.Add(root.transform);

			foreach (Transform child in root.transform)
				candidates.Add(child);

			var rest = new Quaternion[bones.Length];

			foreach (var candidate in candidates.Distinct())
			{
				clip.SampleAnimation(candidate.gameObject, 0f);

				for (int i = 0; i < bones.Length; i++)
					rest[i] = bones[i].localRotation;

				clip.SampleAnimation(candidate.gameObject, clip.length * 0.5f);

				for (int i = 0; i < bones.Length; i++)
					if (Quaternion.Angle(rest[i], bones[i].localRotation) > 0.5f)
						return candidate;
			}

			return null;
		}

		/// <summary>Show a saved character standing still.</summary>
		public void Show(CharacterRecord record, CharacterCatalog catalog)
		{
			var model = Load(record.Sex);

			if (model == null)
				return;

			if (shown != model)
			{
				// Switching models hides the old one and clears framed, so the next Frame snaps to
				// the new figure's height.
				if (shown != null)
					shown.Root.SetActive(false);
				model.Root.SetActive(true);
				shown = model;
				framed = false;
			}

			Shown = record.Copy();

			// Every shape the catalogue declares and every one the record carries, so a shape set for an
			// earlier record is set back too.
			var names = (catalog == null ? null
				: catalog.Features.Where(f => !f.IsColour).Select(f => f.Key).Union(record.Shapes.Keys).ToList())
				?? record.Shapes.Keys.ToList();

			foreach (var mesh in model.Renderers)
			{
				var shared = mesh.sharedMesh;

				if (shared == null)
					continue;

				foreach (var key in names)
				{
					// Each shape key expands to target names with a flag. When the flag is set the
					// target gets its last frame's weight, the shape's full weight; otherwise it
					// is cleared to zero.
					foreach (var (name, useMax) in CharacterRecord.ShapeKeys(key, record.Shape(key)))
					{
						var index = shared.GetBlendShapeIndex(name);

						if (index >= 0)
							mesh.SetBlendShapeWeight(index, useMax
								? shared.GetBlendShapeFrameWeight(index, shared.GetBlendShapeFrameCount(index) - 1) : 0f);
					}
				}

				// Only the chosen hairstyle shows.
				if (mesh.name.StartsWith("Hair.", StringComparison.Ordinal))
					mesh.enabled = mesh.name.Substring("Hair.".Length) == record.Hairstyle;
			}

			if (catalog != null)
			{
				var skin = Pick(catalog.SkinTones, record.Skin);
				var hair = Pick(catalog.HairColours, record.HairColour);
				var eyes = Pick(catalog.EyeColours, record.EyeColour);

				if (this.skin != null)
				{
					this.skin.SetColor("_SkinColor", skin);
					this.skin.SetColor("_ShirtColor", Shirt);
					this.skin.SetColor("_TrousersColor", Trousers);
					this.skin.SetColor("_ShoesColor", Shoes);
					this.skin.SetColor("_HairColor", hair);
					// The shorter and tied-back styles tint the scalp with the hair colour.
					var skinStyle = record.Hairstyle;
					// Only these six styles set the scalp tint to 1; every other style, and an
					// empty one, clears it to 0.
					this.skin.SetFloat("_ScalpTint", skinStyle == "crop" || skinStyle == "buzz" || skinStyle == "sidepart"
						|| skinStyle == "curls" || skinStyle == "ponytail" || skinStyle == "bun" ? 1f : 0f);
				}

				if (this.hair != null)
					this.hair.SetColor("_HairColor", hair);

				foreach (var material in new[] { eyeLeft, eyeRight })
				{
					if (material == null)
						continue;

					material.SetColor("_IrisColor", eyes);
					// The lids are skin of this record's tone.
					material.SetColor("_LidColor", skin);
				}
			}
		}

		/// <summary>
		/// An empty list gives gray. Otherwise the index is clamped, so with five swatches 9 picks
		/// the fifth and -1 the first.
		/// </summary>
		static Color Pick(List<CharacterCatalog.Swatch> swatches, int index) =>
			swatches.Count == 0 ? Color.gray : swatches[Mathf.Clamp(index, 0, swatches.Count - 1)].Colour;

		/// <summary>Which of the showing model's meshes are drawn (tests).</summary>
		public IEnumerable<string> EnabledRenderers =>
			shown?.Renderers.Where(r => r.enabled && r.gameObject.activeInHierarchy).Select(r => r.name)
			?? Enumerable.Empty<string>();

		/// <summary>The weight on a shape this model has a target for, as a fraction of its range (tests).</summary>
		public float BlendWeight(string renderer, string shape)
		{
			var mesh = shown?.Renderers.FirstOrDefault(x => x.name == renderer)?.sharedMesh;
			var index = mesh == null ? -1 : mesh.GetBlendShapeIndex(shape);

			if (index < 0)
				return -1f;

			var hi = mesh.GetBlendShapeFrameWeight(index, mesh.GetBlendShapeFrameCount(index) - 1);
			return hi <= 0f ? -1f : shown.Renderers.First(x => x.name == renderer).GetBlendShapeWeight(index) / hi;
		}

		/// <summary>Which model the stage is showing, or null (tests).</summary>
		public string ShownSex => shown?.Sex;

		/// <summary>
		/// "eye" reads the left eye material. Unknown parts or missing properties give Color.clear.
		/// </summary>
		public UnityEngine.Color MaterialColor(string part, string property)
		{
			var material = part switch { "skin" => skin, "eye" => eyeLeft, "hair" => hair, _ => null };

			return material == null || !material.HasProperty(property) ? UnityEngine.Color.clear : material.GetColor(property);
		}

		/// <summary>The showing model's head bone, or null before one is shown (tests).</summary>
		public Transform HeadBone => shown?.Head;

		/// <summary>The showing model's gaze, or null before one is shown (tests).</summary>
		public CharacterEyes ShownEyes => shown?.Eyes;

		/// <summary>The head's own turn toward the camera, across and up.</summary>
		public Vector2 HeadTurn => headTurn;

		/// <summary>Which transform the model's clips are sampled on, or null.</summary>
		public Transform ClipRoot => shown?.ClipRoot;

		/// <summary>The stage's camera.</summary>
		public Camera StageCamera => view;

		/// <summary>Turn the figure about its own axis.</summary>
		public void Turn(float degrees)
		{
			Yaw += degrees;
		}

		/// <summary>
		/// Tell the stage how much room its card has, in pixels. Call before or after Show, any number of
		/// times; the long side is capped.
		/// </summary>
		public void SetViewSize(Vector2Int pixels)
		{
			wanted = pixels;
		}

		/// <summary>
		/// dt is the unscaled frame time capped at 0.1 s, or StepForTest when set. Lab mode hands
		/// the whole frame to LateUpdateLab.
		/// </summary>
		void LateUpdate()
		{
			var dt = StepForTest > 0f ? StepForTest : Mathf.Min(Time.unscaledDeltaTime, 0.1f);

			if (LabMode)
			{
				LateUpdateLab(dt);
				return;
			}

			// Yaw is wrapped into [-180, 180): 190 becomes -170. The pivot turns the opposite way
			// to Yaw.
			Yaw = Mathf.Repeat(Yaw + 180f, 360f) - 180f;
			pivot.localRotation = Quaternion.Euler(0f, -Yaw, 0f);

			// The head is put back to its pre-turn pose first, so Animate samples from a clean
			// bone and TurnHead's turn is never applied on top of itself.
			if (turnedHead != null)
			{
				turnedHead.localRotation = turnedFrom;
				turnedHead = null;
			}

			// The order matters. Frame reads the freshly sampled head, TurnHead reads the eyes'
			// forward before Look updates them, and the light globals are set before the camera
			// renders in this frame's pipeline callbacks.
			Animate(dt);
			Frame(dt);
			TurnHead(dt);
			Look(dt);
			SetLights();

			// A point 12 cm along the head's up and 1.5 cm behind the figure's facing, sent to
			// shaders as a global.
			if (shown?.Head != null)
				Shader.SetGlobalVector(Crown, shown.Head.TransformPoint(Vector3.zero) + shown.Head.up * 0.120f - pivot.forward * 0.015f);
			var facing = pivot.forward;
			Shader.SetGlobalVector(Facing, new Vector4(facing.x, facing.y, facing.z, 1f));

			HideFromOtherCameras();

			// With no figure or a card under 16 pixels the camera is turned off; the texture is
			// then not made or resized.
			if (shown == null || wanted.x < 16 || wanted.y < 16)
			{
				view.enabled = false;
				return;
			}

			EnsureTexture(wanted);

			// Batch mode has no player loop rendering for a disabled camera, so render here.
			if (Application.isBatchMode)
			{
				view.enabled = false;
				view.Render();
			}
			else
			{
				view.enabled = true;
			}
		}

		/// <summary>
		/// The head's share of a turn toward the camera: while the eyes look at the camera, the head eases
		/// toward its bearing, limited across and up.
		/// </summary>
		void TurnHead(float dt)
		{
			var head = shown?.Head;
			var eyes = shown?.Eyes;

			if (head == null || eyes == null)
			{
				headTurn = Vector2.zero;
				return;
			}

			var gaze = eyes.FaceForward;
			var flat = Vector3.ProjectOnPlane(gaze, Vector3.up);
			var wanted = Vector2.zero;

			if (eyes.Looking == CharacterEyes.Look.Camera && flat.sqrMagnitude > 1e-6f)
			{
				var off = (view.transform.position - eyes.EyesMiddle).normalized;
				var panned = Vector3.ProjectOnPlane(off, Vector3.up);
				var across = Vector3.SignedAngle(flat, panned, Vector3.up);
				var up = (Mathf.Asin(Mathf.Clamp(off.y, -1f, 1f)) - Mathf.Asin(Mathf.Clamp(gaze.y, -1f, 1f))) * Mathf.Rad2Deg;

				wanted = new Vector2(Mathf.Clamp(across * HeadShare, -HeadMostAcross, HeadMostAcross),
					Mathf.Clamp(up * HeadShare, -HeadMostUp, HeadMostUp));
			}

			// Eases with time constant HeadSeconds. At 60 fps each frame covers 1 −
			// e^(−0.0167/0.3) ≈ 5.4 % of the remaining gap, and the ease does not depend on frame
			// rate.
			headTurn = Vector2.Lerp(headTurn, wanted, 1f - Mathf.Exp(-dt / HeadSeconds));

			// A negligible turn, or eyes looking straight up or down, leaves the head untouched
			// and records nothing to undo.
			if (headTurn.sqrMagnitude < 1e-6f || flat.sqrMagnitude <= 1e-6f)
				return;

			// Undone at the start of the next frame, before the clip is sampled.
			turnedHead = head;
			turnedFrom = head.localRotation;

			// A level axis at right angles to the gaze, so -y pitches the head up and down. The
			// yaw about world up is applied last, in world space, on top of the sampled rotation.
			var axis = Vector3.Cross(Vector3.up, flat).normalized;
			head.rotation = Quaternion.AngleAxis(headTurn.x, Vector3.up) * Quaternion.AngleAxis(-headTurn.y, axis) * head.rotation;
		}

		/// <summary>The eyes follow the camera, knowing how many pixels the eyes cover.</summary>
		void Look(float dt)
		{
			if (shown?.Eyes == null || shown.Head == null)
				return;

			var viewer = view.transform.position;
			var distance = Mathf.Max((viewer - shown.Head.position).magnitude, 0.05f);
			var subtends = shown.Eyes.EyeWidth / distance * Mathf.Max(wanted.y, 1)
				/ (2f * Mathf.Tan(view.fieldOfView * 0.5f * Mathf.Deg2Rad));

			shown.Eyes.Tick(dt, viewer, subtends);
			shown.Eyes.SetEyeballs(eyeLeft, eyeRight);
		}

		/// <summary>
		/// Samples the departing clip first and copies its pose, then samples the current clip over
		/// the same bones, then blends from the copy. Sampling the current clip first would leave
		/// nothing to blend from.
		/// </summary>
		void Animate(float dt)
		{
			if (shown?.ClipRoot == null)
				return;

			var root = shown.ClipRoot.gameObject;
			clipTime += dt;

			// The departing motion's pose, sampled first and kept to blend from.
			if (fade < 1f && fadeFrom != null && shown.Clips.TryGetValue(fadeFrom, out var earlier))
			{
				fadeFromTime += dt;
				earlier.SampleAnimation(root, Mathf.Repeat(fadeFromTime, earlier.length));
				fadePose.Clear();

				foreach (var bone in shown.Bones)
					fadePose.Add((bone.localPosition, bone.localRotation));
			}

			if (shown.Clips.TryGetValue(motion, out var current))
				current.SampleAnimation(root, Mathf.Repeat(clipTime, current.length));

			if (fade < 1f && fadePose.Count == shown.Bones.Length)
			{
				// The fade advances linearly over CrossFadeSeconds and is eased by SmoothStep. At
				// 60 fps a 0.35 s fade takes about 21 frames.
				fade = Mathf.Min(1f, fade + dt / CrossFadeSeconds);
				var t = Mathf.SmoothStep(0f, 1f, fade);

				for (int i = 0; i < shown.Bones.Length; i++)
				{
					var bone = shown.Bones[i];
					bone.localPosition = Vector3.Lerp(fadePose[i].Position, bone.localPosition, t);
					bone.localRotation = Quaternion.Slerp(fadePose[i].Rotation, bone.localRotation, t);
				}
			}
			else
			{
				// When there is no departing pose, the fade is marked done instead of waiting out
				// its time.
				fade = 1f;
			}
		}

		/// <summary>
		/// The frame takes in the face when <see cref="FaceView"/> is set and the whole body when not,
		/// easing between the two rather than jumping.
		/// </summary>
		void Frame(float dt)
		{
			if (shown == null)
				return;

			var height = shown.Height;
			// The head is taken in stage-local space so it matches center. Without a head bone it
			// is assumed 20 cm below the top of the figure.
			var head = shown.Head != null
				? transform.InverseTransformPoint(shown.Head.position)
				: new Vector3(0f, height - 0.20f, 0f);
			var target = FaceView ? 1f : 0f;
			var settled = framed;
			frame = settled ? Mathf.MoveTowards(frame, target, dt / 0.6f) : target;
			var through = Mathf.SmoothStep(0f, 1f, frame);

			var bodyAim = new Vector3(0f, height * 0.5f - 0.03f, 0f);
			var headAim = new Vector3(head.x, head.y + 0.075f, 0f);
			var aim = Vector3.Lerp(bodyAim, headAim, through);

			// Half the height the view must cover: the whole body, or the head alone.
			var bodyHalf = height * 0.6f;
			var headHalf = 0.23f;
			var half = Mathf.Lerp(bodyHalf, headHalf, through);

			// Eased toward the target, except on the first frame of a newly shown figure.
			var speed = settled ? 1f - Mathf.Exp(-dt * 8f) : 1f;
			center = Vector3.Lerp(center, aim, speed);
			halfHeight = Mathf.Lerp(halfHeight, half, speed);
			framed = true;

			var aspect = texture != null ? (float)texture.width / texture.height
				: (wanted.y > 0 ? (float)wanted.x / wanted.y : 1f);

			// Far enough back that the height fits an eleven-degree half angle and the width fits the aspect.
			var heightRule = Mathf.Tan(11f * Mathf.Deg2Rad);
			var widthRule = Mathf.Lerp(0.45f, 0.20f, through);
			var standingDistance = Mathf.Max(halfHeight / heightRule, widthRule / (heightRule * Mathf.Max(aspect, 0.1f)));

			var lift = Mathf.Lerp(0.18f, 0.03f, through);

			// The camera stands on the stage's +z side of the aim point, lifted 18 cm for the body
			// and 3 cm for the face, and looks back at center.
			view.transform.localPosition = center + new Vector3(0f, lift, standingDistance);
			view.transform.localRotation = Quaternion.LookRotation(center - view.transform.localPosition, Vector3.up);

			// The near plane sits 1.5 m short of the aim point and is never closer than 2 cm,
			// which keeps depth precision on the figure.
			view.nearClipPlane = Mathf.Max(0.02f, standingDistance - 1.5f);
			view.farClipPlane = standingDistance + HeadMostAcross;
		}

		/// <summary>The key, the fill and the rim, and a little sky and ground.</summary>
		static void SetLights()
		{
			Shader.SetGlobalVector(KeyDir, KeyDirection);
			Shader.SetGlobalVector(KeyColor, new Vector4(1.36f, 1.32f, 1.26f, 1f));
			Shader.SetGlobalVector(FillDir, new Vector3(-0.75f, 0.15f, 0.45f).normalized);
			Shader.SetGlobalVector(FillColor, new Vector4(0.13f, 0.15f, 0.20f, 1f));
			Shader.SetGlobalVector(RimDir, new Vector3(-0.55f, 0.45f, -0.70f).normalized);
			Shader.SetGlobalVector(RimColor, new Vector4(0.76f, 0.73f, 0.68f, 1f));
			Shader.SetGlobalVector(SkyColor, new Vector4(0.13f, 0.14f, 0.17f, 1f));
			Shader.SetGlobalVector(GroundColor, new Vector4(0.07f, 0.06f, 0.05f, 1f));
			Shader.SetGlobalFloat(LabWetId, 0f);
		}

		/// <summary>
		/// Draws the figure's depth seen along the key light into a float map before the stage
		/// camera renders. The figure's shader then compares against that map through the
		/// _CharShadow* globals.
		/// </summary>
		void RenderShadow(ScriptableRenderContext context)
		{
			var renderers = LabMode ? labShown?.Renderers : shown?.Renderers;

			if (renderers == null || shadowCaster == null)
				return;

			if (shadowMap == null)
			{
				// Single-channel 32-bit float, or 16-bit where RFloat targets are not supported.
				var format = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RFloat)
					? RenderTextureFormat.RFloat : RenderTextureFormat.RHalf;

				shadowMap = new RenderTexture(ShadowSize, ShadowSize, 16, format, RenderTextureReadWrite.Linear)
				{
					name = "Character key shadow",
					filterMode = FilterMode.Point,
					wrapMode = TextureWrapMode.Clamp,
					useMipMap = false,
				};
				shadowMap.Create();
			}

			if (shadowCommands == null)
				shadowCommands = new CommandBuffer { name = "Character key shadow" };

			var cmd = shadowCommands;
			cmd.Clear();

			// The shadow's view is fitted tighter as the frame closes in on the face.
			var through = Mathf.SmoothStep(0f, 1f, frame);
			// How closely the shadow view is fitted. Normal mode uses 62 % of the figure's height
			// for the body down to 0.32 for the face, e.g. 1.054 for a 1.7 m body. Lab mode uses
			// 44 % of the orbit distance clamped to 0.34–1.35, so 3.85 m gives 1.35.
			var fitDepth = LabMode ? Mathf.Clamp(labDistance * 0.44f, 0.34f, 1.35f)
				: Mathf.Lerp(shown.Height * 0.62f, 0.32f, through);

			// The view looks along the light, with a right and up built around it. Its origin is 3
			// m back toward the light from the aim point. fitDepth rides in the w of the right
			// vector.
			var lightDir = -(LabMode ? labActiveKeyDir : KeyDirection);
			var right = Vector3.Cross(Vector3.up, lightDir).normalized;
			var up = Vector3.Cross(lightDir, right);
			const float shadowDistance = 3f;
			var origin = transform.TransformPoint(center) - lightDir * shadowDistance;

			cmd.SetGlobalVector(ShadowOrigin, origin);
			cmd.SetGlobalVector(ShadowRight, new Vector4(right.x, right.y, right.z, fitDepth));
			cmd.SetGlobalVector(ShadowUp, up);
			cmd.SetGlobalVector(ShadowForward, lightDir);
			// The second value shrinks as the fit widens: 0.02 / (2 × 1.054) ≈ 0.0095 for a 1.7 m
			// body.
			cmd.SetGlobalVector(ShadowParams, new Vector4(1f, 0.02f / (2f * fitDepth), 0.008f, 6f));

			cmd.SetRenderTarget(shadowMap);
			// Cleared to 1000 in red, so texels no figure covers read as far from the light.
			cmd.ClearRenderTarget(true, true, new Color(1000f, 0f, 0f, 0f));

			foreach (var mesh in renderers)
			{
				if (!mesh.enabled || mesh.sharedMesh == null)
					continue;

				// In the lab, hair renderers take the alpha-cut path, or cast nothing at all
				// without the desktop look. Every other mesh draws each submesh with the caster's
				// pass 0.
				if (LabMode && (mesh.name == "Hair" || mesh.name == "HairFringe"))
				{
					// Hair cards cast by their own alpha, and only with the desktop look.
					if (!DesktopLook)
						continue;

					DrawHairShadow(cmd, mesh);
					continue;
				}

				for (int submesh = 0; submesh < mesh.sharedMesh.subMeshCount; submesh++)
					cmd.DrawRenderer(mesh, shadowCaster, submesh, 0);
			}

			// The map is bound globally inside the same command buffer, after drawing, so the
			// figure pass reads this frame's map.
			cmd.SetGlobalTexture(ShadowMapId, shadowMap);
			context.ExecuteCommandBuffer(cmd);
			cmd.Clear();
		}

		/// <summary>Take the stage's layer off every other camera, remembering what each had.</summary>
		void HideFromOtherCameras()
		{
			var count = Camera.allCamerasCount;

			if (cameraScratch.Length < count)
				cameraScratch = new Camera[count * 2];

			count = Camera.GetAllCameras(cameraScratch);

			for (int index = 0; index < count; index++)
			{
				var other = cameraScratch[index];

				if (other == view || (other.cullingMask & (1 << Layer)) == 0)
					continue;

				hidden.Add((other, other.cullingMask));
				other.cullingMask &= ~(1 << Layer);
			}

			// Drop this frame's references so the buffer holds no camera alive.
			Array.Clear(cameraScratch, 0, count);
		}

		/// <summary>One target at the card's size, rounded up to sixteen pixels and capped at the longest side.</summary>
		void EnsureTexture(Vector2Int size)
		{
			var scale = Mathf.Min(1f, 2048f / Mathf.Max(size.x, size.y));
			var width = Mathf.Clamp(Mathf.RoundToInt(size.x * scale + 15f) / 16 * 16, 16, MaxPixels);
			var height = Mathf.Clamp(Mathf.RoundToInt(size.y * scale + 15f) / 16 * 16, 16, MaxPixels);

			if (texture != null && texture.width == width && texture.height == height)
				return;

			ReleaseTexture();

			texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
			{
				name = "Character stage",
				antiAliasing = 4,
				filterMode = FilterMode.Bilinear,
				wrapMode = TextureWrapMode.Clamp,
			};
			texture.Create();
			// The camera's aspect follows the rounded size, not the requested one, so framing
			// matches the pixels drawn.
			view.targetTexture = texture;
			view.aspect = (float)width / height;
			RenderedFrames = 0;
		}

		/// <summary>
		/// The texture is detached from the camera and from RenderTexture.active before it is
		/// released.
		/// </summary>
		void ReleaseTexture()
		{
			if (texture == null)
				return;

			if (view != null)
				view.targetTexture = null;

			if (RenderTexture.active == texture)
				RenderTexture.active = null;

			texture.Release();
			DestroyLabObject(texture);
			texture = null;
			RenderedFrames = 0;
		}

		/// <summary>
		/// Before the stage's own camera: its shadow, its desktop state, and the pipeline's render scale at
		/// one so the card is drawn at its own pixels.
		/// </summary>
		void BeforeCamera(ScriptableRenderContext context, Camera camera)
		{
			if (camera != view)
				return;

			// The shadow map is drawn first so the desktop setup and the camera's own passes see
			// it bound.
			RenderShadow(context);
			BeforeCameraDesktop(context);

			if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset settings)
			{
				swapped = settings;
				savedScale = settings.renderScale;
				savedFilter = settings.upscalingFilter;

				settings.renderScale = 1f;
				settings.upscalingFilter = UpscalingFilterSelection.Auto;
			}
		}

		void AfterCamera(ScriptableRenderContext context, Camera camera)
		{
			if (camera != view)
				return;

			AfterCameraDesktop();

			// Restores what BeforeCamera changed and clears swapped, so a later camera is never
			// restored twice.
			if (swapped != null)
			{
				swapped.renderScale = savedScale;
				swapped.upscalingFilter = savedFilter;
				swapped = null;
			}

			RenderedFrames++;
		}

		/// <summary>Give every other camera back what HideFromOtherCameras took, and release what the stage made.</summary>
		void OnDestroy()
		{
			RenderPipelineManager.beginCameraRendering -= BeforeCamera;
			RenderPipelineManager.endCameraRendering -= AfterCamera;

			foreach (var (camera, mask) in hidden)
			{
				if (camera != null)
					camera.cullingMask |= mask & (1 << Layer);
			}

			hidden.Clear();
			ReleaseTexture();
			Shader.SetGlobalVector(ShadowParams, Vector4.zero);
			Shader.SetGlobalVector(Facing, Vector4.zero);
			Shader.SetGlobalFloat(LabWetId, 0f);

			if (shadowMap != null)
			{
				shadowMap.Release();
				DestroyLabObject(shadowMap);
			}

			shadowCommands?.Release();
			ReleaseDesktop();
			DestroyLab();

			foreach (var model in models.Values)
				if (model.Root != null)
					DestroyLabObject(model.Root);

			models.Clear();

			foreach (var material in new[] { skin, eyeLeft, eyeRight, hair, backdrop, floorShadow, shadowCaster })
				if (material != null)
					DestroyLabObject(material);

			if (backdropMesh != null) DestroyLabObject(backdropMesh);
			if (floorMesh != null) DestroyLabObject(floorMesh);
		}

		#region The desktop look

		/// <summary>Whether the stage uses its desktop renderer, post processing and studio environment.</summary>
		public static bool DesktopLook => !QualityTier.Mobile;

		public bool DesktopRendererInUse => desktopRenderer;

		public RenderTexture DesktopEnvironment => envMap;

		/// <summary>
		/// Turns on HDR and post processing and limits volumes to the stage layer. Then, if the
		/// renderer at DesktopRendererIndex has the expected name, it switches to that renderer and
		/// keeps its SSAO feature. A global volume on the stage layer adds ACES tonemapping and
		/// DesktopExposure.
		/// </summary>
		void SetUpDesktopCamera(UniversalAdditionalCameraData data)
		{
			if (!DesktopLook)
				return;

			view.allowHDR = true;
			data.renderPostProcessing = true;
			data.volumeLayerMask = 1 << Layer;

			if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset settings)
			{
				var renderers = settings.rendererDataList.ToArray();

				if (renderers.Length > DesktopRendererIndex && renderers[DesktopRendererIndex] != null
					&& renderers[DesktopRendererIndex].name == DesktopRendererName)
				{
					data.SetRenderer(DesktopRendererIndex);
					desktopRenderer = true;
					stageOcclusion = renderers[DesktopRendererIndex].rendererFeatures
						.OfType<ScreenSpaceAmbientOcclusion>().FirstOrDefault();
				}
			}

			var holder = new GameObject("Character stage volume") { layer = Layer };
			holder.transform.SetParent(transform, false);
			desktopVolume = holder.AddComponent<Volume>();
			desktopVolume.isGlobal = true;
			desktopVolume.priority = 100f;
			desktopProfile = ScriptableObject.CreateInstance<VolumeProfile>();
			desktopProfile.hideFlags = HideFlags.DontSave;
			desktopProfile.Add<Tonemapping>(true).mode.Override(TonemappingMode.ACES);
			desktopProfile.Add<ColorAdjustments>(true).postExposure.Override(DesktopExposure);
			desktopVolume.sharedProfile = desktopProfile;
		}

		/// <summary>
		/// Redraws the studio environment if its lights changed. It then tells shaders whether SSAO
		/// is active and whether the target is multisampled, packed into x and y.
		/// </summary>
		void BeforeCameraDesktop(ScriptableRenderContext context)
		{
			if (!DesktopLook)
				return;

			UpdateEnvironment(context);

			var occlusion = desktopRenderer && stageOcclusion != null && stageOcclusion.isActive;
			var target = view.targetTexture != null ? view.targetTexture : texture;
			var multisampled = target != null && target.antiAliasing > 1;
			Shader.SetGlobalVector(StageParamsId, new Vector4(occlusion ? 1f : 0f, multisampled ? 1f : 0f, 0f, 0f));

			// On a multisampled target, hair cards hide their edges by coverage rather than by alpha.
			coverageMaterials.Clear();
			var renderers = LabMode ? labShown?.Renderers : shown?.Renderers;

			if (!multisampled || renderers == null)
				return;

			foreach (var part in renderers)
			{
				var material = part != null ? part.sharedMaterial : null;

				// Only hair-card materials with an alpha cutoff above 0.01 and the needed
				// properties switch over, and a material shared by several renderers is switched
				// once. A ColorMask of 14 writes red, green and blue but leaves alpha alone.
				if (material == null || !material.IsKeywordEnabled("_HAIR_CARD") || !material.HasProperty(AlphaToMaskId)
					|| !material.HasProperty(CutoffId) || material.GetFloat(CutoffId) <= 0.01f
					|| coverageMaterials.Contains(material))
					continue;

				material.SetFloat(AlphaToMaskId, 1f);
				material.SetFloat(ColorMaskId, 14f);
				coverageMaterials.Add(material);
			}
		}

		/// <summary>
		/// Undoes BeforeCameraDesktop. Coverage goes off, ColorMask goes back to 15 (all four
		/// channels), and the stage and environment params are zeroed for other cameras.
		/// </summary>
		void AfterCameraDesktop()
		{
			if (!DesktopLook)
				return;

			Shader.SetGlobalVector(StageParamsId, Vector4.zero);
			Shader.SetGlobalVector(EnvParamsId, Vector4.zero);

			foreach (var material in coverageMaterials)
			{
				if (material == null)
					continue;

				material.SetFloat(AlphaToMaskId, 0f);
				material.SetFloat(ColorMaskId, 15f);
			}

			coverageMaterials.Clear();
		}

		/// <summary>The studio environment map, redrawn only when the lights it is made of change.</summary>
		void UpdateEnvironment(ScriptableRenderContext context)
		{
			if (envMaterial == null)
			{
				var shader = Shader.Find("Hidden/Torlavex/Character/StudioEnvironment");

				if (shader == null)
					return;

				envMaterial = new Material(shader) { hideFlags = HideFlags.DontSave };
			}

			if (envMap == null)
			{
				envMap = new RenderTexture(EnvWidth, 128, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
				{
					name = "Character studio environment",
					useMipMap = true,
					autoGenerateMips = false,
					filterMode = FilterMode.Trilinear,
					wrapModeU = TextureWrapMode.Repeat,
					wrapModeV = TextureWrapMode.Clamp,
				};
				envMap.Create();
				envKey = null;
			}

			var key = new[]
			{
				Shader.GetGlobalVector(FillDir), Shader.GetGlobalVector(FillColor), Shader.GetGlobalVector(RimDir),
				Shader.GetGlobalVector(RimColor), Shader.GetGlobalVector(SkyColor), Shader.GetGlobalVector(GroundColor),
			};

			if (envKey == null || !key.SequenceEqual(envKey))
			{
				envKey = key;
				var cmd = new CommandBuffer { name = "Character studio environment" };
				cmd.Blit(null, envMap, envMaterial, 0);
				cmd.GenerateMips(envMap);
				context.ExecuteCommandBuffer(cmd);
				cmd.Release();
			}

			Shader.SetGlobalTexture(EnvMapId, envMap);
			Shader.SetGlobalVector(EnvParamsId, new Vector4(1f, 6f, 0f, 0f));
		}

		/// <summary>A hair card's shadow, cut by its own alpha, and only from the hair's nearest level of detail.</summary>
		void DrawHairShadow(CommandBuffer cmd, SkinnedMeshRenderer renderer)
		{
			if (hairShadowRig != labShown)
			{
				hairShadowRig = labShown;
				hairShadowLod0 = null;
				var lods = labShown?.HairLodGroup != null ? labShown.HairLodGroup.GetLODs() : null;

				if (lods != null && lods.Length != 0)
					hairShadowLod0 = new HashSet<Renderer>(lods[0].renderers.Where(r => r != null));
			}

			if (hairShadowLod0 != null && !hairShadowLod0.Contains(renderer))
				return;

			var material = renderer.sharedMaterial;

			if (material == null || !material.HasProperty(BaseMapId))
				return;

			var alpha = material.GetTexture(BaseMapId);

			if (alpha == null)
				return;

			cmd.SetGlobalTexture(ShadowAlphaMapId, alpha);
			cmd.SetGlobalVector(ShadowAlphaSTId, material.HasProperty(BaseMapSTId)
				? material.GetVector(BaseMapSTId) : new Vector4(1f, 1f, 0f, 0f));
			cmd.SetGlobalVector(ShadowAlphaParamsId,
				new Vector4(material.HasProperty(CutoffId) ? material.GetFloat(CutoffId) : 0.42f, 0f, 0f, 0f));

			for (int submesh = 0; submesh < renderer.sharedMesh.subMeshCount; submesh++)
				cmd.DrawRenderer(renderer, shadowCaster, submesh, 1);
		}

		/// <summary>
		/// Calls AfterCameraDesktop first so no hair material is left in coverage mode. It then
		/// destroys the environment map, its material and the volume profile.
		/// </summary>
		void ReleaseDesktop()
		{
			AfterCameraDesktop();

			if (envMap != null)
			{
				envMap.Release();
				DestroyLabObject(envMap);
				envMap = null;
			}

			if (envMaterial != null)
			{
				DestroyLabObject(envMaterial);
				envMaterial = null;
			}

			if (desktopProfile != null)
			{
				DestroyLabObject(desktopProfile);
				desktopProfile = null;
			}
		}

		#endregion

		#region The character lab

		/// <summary>
		/// Set only by CreateLab, which runs after Awake. Nothing in Awake depends on it.
		/// </summary>
		public bool LabMode { get; private set; }

		public bool LabPaused { get; set; }

		public CastCharacterRig ActiveRig => labShown;

		/// <summary>
		/// Reads the shown info and falls back to the rig's own info; 0 when nothing is shown.
		/// </summary>
		public int ActiveNumber => labShown == null ? 0 : (labShownInfo ?? labShown.Info)?.Number ?? 0;

		public CharacterFocusRig ActiveFocusRig => labShown?.FocusRig;

		public CharacterSecondaryMotion ActiveSecondaryMotion => labShown?.SecondaryMotion;

		public LegPlacement ActiveLegs => labShown?.Legs;

		public SurfaceContacts ActiveContacts => labShown?.Contacts;

		public float LabFadeProgress => labFade;

		public float LabFadeDuration => labFadeDuration;

		public float LabJumpArcMeters => labJumpArcY;

		public float LabClipTime => labClipTime;

		public float ActiveLabClipLength => labClip != null ? labClip.length : 0f;

		public CharacterInertializer ActiveInertializer => labInertializer;

		public float ActiveContactLeft { get; private set; }

		public float ActiveContactRight { get; private set; }

		public CharacterToolProp ActiveScytheProp => labPropRig?.ScytheProp;

		public CharacterLabPropRig ActivePropRig => labPropRig;

		/// <summary>
		/// Clamped to 0–1. Null hands blinking back to the secondary motion's wink weights. Showing
		/// a member or starting a motion clears it.
		/// </summary>
		public void SetLabBlinkOverrideForTest(float? blink01)
		{
			labBlinkOverrideForTest = blink01.HasValue ? Mathf.Clamp01(blink01.Value) : (float?)null;
		}

		public string LabLightingId => labLightingId;

		public string LabWeatherId => labWeatherId;

		public float LabWetness => labWetness;

		public bool LabRainFxEnabled => labRainFx;

		public int LabRainParticleCount => labRainSystem != null ? labRainSystem.particleCount : 0;

		public string LabWindId => labWindId;

		public float LabWindLevel => labWindLevel;

		public string LabGroundId => labGroundId;

		public bool LabGroundMeshActive => labGroundObj != null && labGroundObj.activeSelf;

		public LabTreadmill LabTread => labTread;

		public LabStride LabStrideNow => labStride;

		public Vector2 LabLandingErrorsForTest => new Vector2(labLandErrL, labLandErrR);

		/// <summary>
		/// Legs are reset so they do not keep lock points from the old ground. Any non-null
		/// override also stops the treadmill through LabGroundMoves.
		/// </summary>
		public void SetLabGroundHeightForTest(Func<float, float, float> groundHeight)
		{
			labGroundOverride = groundHeight;
			labShown?.Legs?.Reset();
		}

		public void SetLabCharacterYawForTest(float yawDegrees)
		{
			labCharacterYaw = yawDegrees;
		}

		/// <summary>
		/// The same stage as Create, flagged for the lab, so LateUpdate runs LateUpdateLab.
		/// </summary>
		public static CharacterStage CreateLab()
		{
			var stage = Create();
			stage.LabMode = true;
			stage.name = "Character lab stage";
			return stage;
		}

		public static CastCatalog LoadCastCatalog() => CastCharacterRig.LoadCatalog();

		/// <summary>
		/// Picks idle as the starting motion when no motion is chosen yet. A null catalogue is
		/// stored as is, and ShowCastMember loads one on demand.
		/// </summary>
		public void SetLabCatalog(CastCatalog catalog)
		{
			labCatalog = catalog;

			if (labCatalog != null && labMotion == null)
				labMotion = labCatalog.FindMotion("idle");
		}

		/// <summary>Show a cast member, downloading its pack first when it needs one.</summary>
		public void ShowCastMember(int number)
		{
			if (labCatalog == null)
				labCatalog = LoadCastCatalog();

			var info = labCatalog?.FindMember(number);

			if (info == null)
			{
				Problem = $"Cast member #{number} not found in cast.json.";
				return;
			}

			labPendingInfo = null;
			labChosenInfo = info;

			if (info.RigVersion >= 3)
			{
				var fetch = CastPackFetch.Ensure(info.Number);

				if (fetch != null)
				{
					labFetches[info.Number] = (info, fetch);

					if (!fetch.Done)
					{
						HideLabModel();
						Problem = null;
						labPendingInfo = info;
						return;
					}

					if (!fetch.Succeeded)
					{
						labFetches.Remove(info.Number);
						ShowDownloadFailure(info, fetch);
						return;
					}

					labFetches.Remove(info.Number);
				}
			}

			// A load failure hides the figure; LoadLabModel has already set Problem.
			var rig = LoadLabModel(info);

			if (rig == null)
			{
				HideLabModel();
				return;
			}

			labShownInfo = info;
			labBlinkOverrideForTest = null;
			// The outgoing rig's bones are restored before it is hidden, so it shows its rest
			// state if shown again.
			labShown?.RestoreBeforeSample();

			if (labShown != null && labShown != rig)
			{
				labShown.Contacts?.Reset();
				labShown.SetVisible(false);
			}

			labShown = rig;
			// Every per-rig system is reset so the new member starts from rest rather than from
			// its last visit's springs, contacts and blend.
			labInertializer = labInertializers.TryGetValue(info.Number, out var inertializer) ? inertializer : null;
			labInertializer?.Reset();
			labShown.Legs?.Reset();
			labShown.SecondaryMotion?.Reset();
			labShown.FocusRig?.Reset();
			labShown.Contacts?.Reset();
			labShown.HairSprings?.Rest();
			labShown.HemSprings?.Rest();
			labShown.SetVisible(true);
			labFade = 1f;
			labFadeClip = null;
			Problem = null;

			if (labMotion == null)
				labMotion = labCatalog.FindMotion("idle");

			labShown?.PlantingContact?.ResetState();
			// Bound without a cross-fade and without resetting clip time, so a motion the previous
			// member was playing carries on at the same time.
			BindLabMotionClip(labMotion, false, false);

			if (!labCameraSnapped)
			{
				ApplyLabPresetImmediate("full");
				labCameraSnapped = true;
				return;
			}

			// After the first show, named presets are applied again so heights follow the new
			// member's size. Feet, side and custom views keep the camera where it is.
			var preset = labPreset;

			if (preset == "head" || preset == "torso" || preset == "full" || preset == "hand_l" || preset == "hand_r")
				SetLabPreset(labPreset);
		}

		/// <summary>
		/// Speed is clamped to 0.25–1 and unpauses. An unknown motion id changes only speed and
		/// pause. Choosing the motion already playing restarts it from zero without a cross-fade,
		/// compared case-insensitively.
		/// </summary>
		public void TriggerLabMotion(string motionId, float speed)
		{
			labSpeed = Mathf.Clamp(speed, 0.25f, 1f);
			LabPaused = false;
			labBlinkOverrideForTest = null;

			var next = labCatalog?.FindMotion(motionId);

			if (next == null)
				return;

			var previous = labMotion?.Id;
			var same = labMotion != null && string.Equals(labMotion.Id, next.Id, StringComparison.OrdinalIgnoreCase);
			labMotion = next;
			BindLabMotionClip(labMotion, true, !same, previous);
		}

		public void SetLabSpeed(float speed)
		{
			labSpeed = Mathf.Clamp(speed, 0.25f, 1f);
			LabPaused = false;
		}

		/// <summary>
		/// Yaw wraps into [-180, 180); pitch is clamped to -30°–35°, narrower than
		/// SetLabCameraExact's 65°.
		/// </summary>
		public void LabOrbit(float deltaYawDegrees, float deltaPitchDegrees)
		{
			labYaw = Mathf.Repeat(labYaw + deltaYawDegrees + 180f, 360f) - 180f;
			labPitch = Mathf.Clamp(labPitch + deltaPitchDegrees, -30f, 35f);
		}

		/// <summary>
		/// Distance stays within 0.24–4.2 m. Marking the view custom stops ShowCastMember from
		/// reapplying a preset over it.
		/// </summary>
		public void LabZoom(float deltaMeters)
		{
			labTargetDistance = Mathf.Clamp(labTargetDistance + deltaMeters, 0.24f, 4.2f);
			labPreset = "custom";
		}

		/// <summary>
		/// The upper limit is the member's height plus 8 cm, or 1.83 m with no member. Panning also
		/// drops any hand focus.
		/// </summary>
		public void LabPanHeight(float deltaMeters)
		{
			var top = (labShown?.Info.HeightMeters ?? 1.75f) + 0.08f;
			labTargetHeight = Mathf.Clamp(labTargetHeight + deltaMeters, 0.1f, top);
			labPreset = "custom";
			labHandFocus = null;
		}

		/// <summary>
		/// Sets only targets, which FrameLabCamera eases toward. Exceptions: side sets yaw at once,
		/// and hand presets also set the current height so the jump to the hand is immediate.
		/// Unknown ids become full.
		/// </summary>
		public void SetLabPreset(string presetId)
		{
			var height = labShown?.Info.HeightMeters ?? 1.72f;
			var eyes = labShown?.EyeHeight ?? height - 0.12f;
			labPreset = presetId ?? "full";
			labHandFocus = labPreset == "hand_l" || labPreset == "hand_r" ? labPreset : null;

			switch (labPreset)
			{
				case "head":
					labTargetHeight = eyes - 0.025f;
					labTargetDistance = 0.72f;
					labPitch = 2f;
					return;
				case "torso":
					labTargetHeight = height * 0.7f;
					labTargetDistance = 1.48f;
					labPitch = 3f;
					return;
				case "feet":
					labTargetHeight = 0.2f;
					labTargetDistance = 1.15f;
					labPitch = 12f;
					return;
				case "side":
					labYaw = 90f;
					labTargetHeight = height * 0.42f;
					labTargetDistance = 3.4f;
					labPitch = 2f;
					return;
				case "hand_l":
				case "hand_r":
				{
					var left = labPreset == "hand_l";
					var handHeight = height * 0.52f;
					Transform hand = null;

					// The hand's height is read in pivot space from its bone. Without the bone,
					// half the member's height plus 2 % is used and a failure notice is reported.
					if (labShown != null && labHandGrips.TryGetValue(labShown.Info.Number, out var grips))
						hand = left ? grips.leftHand : grips.rightHand;

					if (hand != null && pivot != null)
						handHeight = pivot.InverseTransformPoint(hand.position).y;
					else if (labShown != null)
						FailureNotice.Report("character-lab:hand-rig:" + labShown.Info.Id + ":" + labPreset,
							"Hand bone missing on " + labShown.Info.Name + " for " + labPreset + " view; using torso height fallback.",
							"cast=" + labShown.Info.Id + " preset=" + labPreset);

					labYaw = left ? -32f : 32f;
					labTargetHeight = handHeight;
					labHeight = handHeight;
					labTargetDistance = 0.34f;
					labPitch = 6f;
					return;
				}
				default:
					labPreset = "full";
					labTargetHeight = height * 0.5f;
					labTargetDistance = 3.85f;
					labPitch = 4f;
					return;
			}
		}

		public void ResetLabView()
		{
			labYaw = -28f;
			SetLabPreset("full");
		}

		/// <summary>
		/// Each value given is clamped and sets both target and current, so it is not eased.
		/// Framing with dt 1 leaves e^(−12), about 6 × 10⁻⁶, of any remaining gap.
		/// </summary>
		public void SetLabCameraExact(float? yawDeg, float? pitchDeg, float? distanceMeters, float? heightMeters)
		{
			labPreset = "custom";
			labHandFocus = null;

			if (yawDeg.HasValue)
				labYaw = Mathf.Repeat(yawDeg.Value + 180f, 360f) - 180f;

			if (pitchDeg.HasValue)
				labPitch = Mathf.Clamp(pitchDeg.Value, -30f, 65f);

			if (distanceMeters.HasValue)
			{
				labTargetDistance = Mathf.Clamp(distanceMeters.Value, 0.24f, 5f);
				labDistance = labTargetDistance;
			}

			if (heightMeters.HasValue)
			{
				var top = (labShown?.Info.HeightMeters ?? 1.75f) + 0.25f;
				labTargetHeight = Mathf.Clamp(heightMeters.Value, 0.05f, top);
				labHeight = labTargetHeight;
			}

			FrameLabCamera(1f);
		}

		/// <summary>Start a motion from rest, let it run for the given time, then hold the pose.</summary>
		public void SetLabMotionPose(string motionId, float settleSeconds)
		{
			var next = labCatalog?.FindMotion(motionId);

			if (next == null)
				return;

			labBlinkOverrideForTest = null;
			labShown?.RestoreBeforeSample();
			labInertializer?.Reset();
			labShown?.Legs?.Reset();
			labShown?.Contacts?.Reset();
			labShown?.SecondaryMotion?.Reset();
			labShown?.FocusRig?.Reset();
			labShown?.PlantingContact?.ResetState();
			labShown?.HairSprings?.Rest();
			labShown?.HemSprings?.Rest();
			labPropRig?.ResetPendulums();
			labTread.Reset();
			labWindTime = 0f;
			labJumpArcY = 0f;
			labJumpFadeStartY = 0f;
			labSpeed = 1f;
			labHeight = labTargetHeight;
			labDistance = labTargetDistance;
			FrameLabCamera(1f);

			labMotion = next;
			BindLabMotionClip(labMotion, true, false);
			LabPaused = false;

			var settle = Mathf.Max(0f, settleSeconds);
			var steps = Mathf.Max(1, Mathf.CeilToInt(settle / (1f / 30f)));
			var tick = settle > 0f ? settle / steps : 1f / 30f;

			for (int i = 0; i < steps; i++)
				StepLabUpdate(tick);

			// Pausing before the final zero step lets focus, props and springs settle with no time
			// passing.
			LabPaused = true;
			StepLabUpdate(0f);
		}

		public void ApplyLabPresetImmediate(string presetId)
		{
			SetLabPreset(presetId);
			labHeight = labTargetHeight;
			labDistance = labTargetDistance;
			FrameLabCamera(1f);
		}

		/// <summary>
		/// Trimmed and compared in lower case, so " Dusk " is known.
		/// </summary>
		public static bool IsKnownLabLighting(string id)
		{
			var key = (id ?? "").Trim().ToLowerInvariant();
			return key == "day" || key == "overcast" || key == "dusk" || key == "shade" || key == "night";
		}

		public static bool IsKnownLabGround(string id)
		{
			var key = (id ?? "").Trim().ToLowerInvariant();
			return key == "flat" || key == "slope_side" || key == "slope_up" || key == "step" || key == "step_down"
				|| key == "uneven";
		}

		public void SetLabLighting(string lightingId)
		{
			labLightingId = NormalizeLightingId(lightingId);
			ApplyLabAtmosphere();
		}

		/// <summary>Weather sets the wetness, the rain and the wind that goes with it.</summary>
		public void SetLabWeather(string weatherId)
		{
			labWeatherId = NormalizeWeatherId(weatherId);

			switch (labWeatherId)
			{
				case "damp":
					labWetness = 0.55f;
					labRainFx = false;
					labWindId = "breeze";
					labWindLevel = 0.55f;
					break;
				case "rain":
					labWetness = 0.9f;
					labRainFx = true;
					labWindId = "breeze";
					labWindLevel = 0.95f;
					break;
				case "storm":
					labWetness = 1f;
					labRainFx = true;
					labWindId = "gust";
					labWindLevel = 1.85f;
					break;
				default:
					labWeatherId = "dry";
					labWetness = 0f;
					labRainFx = false;
					labWindId = "calm";
					labWindLevel = 0f;
					break;
			}

			ApplyLabAtmosphere();
			UpdateLabRainEmitter(true);
		}

		/// <summary>
		/// The rain effect can be toggled apart from weather. Turning it on prewarms the rain so it
		/// does not start empty.
		/// </summary>
		public void SetLabRainFx(bool enabled)
		{
			labRainFx = enabled;
			UpdateLabRainEmitter(true);
		}

		/// <summary>
		/// Wind levels here (breeze 0.85) differ from those weather sets. Wind is not part of the
		/// atmosphere colours, so only the rain drift is updated.
		/// </summary>
		public void SetLabWind(string windId)
		{
			labWindId = NormalizeWindId(windId);
			labWindLevel = labWindId switch { "breeze" => 0.85f, "gust" => 1.85f, _ => 0f };
			UpdateLabRainEmitter(false);
		}

		/// <summary>
		/// The mesh is rebuilt only when the ground actually changes. A valid stride also asks for
		/// the treadmill to realign its landing. Legs and the slope cue are reset for the new
		/// surface either way.
		/// </summary>
		public void SetLabGround(string groundId)
		{
			var id = NormalizeGroundId(groundId);
			var changed = !string.Equals(id, labGroundId, StringComparison.Ordinal);
			labGroundId = id;

			if (changed)
				labGroundDirty = true;

			if (changed && labStride.Valid)
				labTreadAlign = true;

			SyncLabGroundVisual();
			labShown?.Legs?.Reset();
			labShown?.SecondaryMotion?.ResetTerrainSlopeCue();
		}

		/// <summary>
		/// Back to day, dry, calm and flat. Rain stops without prewarming, and the legs and slope
		/// cue reset.
		/// </summary>
		public void ResetLabWorld()
		{
			labLightingId = "day";
			labWeatherId = "dry";
			labWetness = 0f;
			labRainFx = false;
			labWindId = "calm";
			labWindLevel = 0f;
			labGroundId = "flat";
			labGroundDirty = true;
			ApplyLabAtmosphere();
			UpdateLabRainEmitter(false);
			SyncLabGroundVisual();
			labShown?.Legs?.Reset();
			labShown?.SecondaryMotion?.ResetTerrainSlopeCue();
		}

		/// <summary>The lab ground's height under a world position.</summary>
		public float SampleLabGroundHeight(float worldX, float worldZ)
		{
			if (labGroundOverride != null)
				return labGroundOverride(worldX, worldZ);

			var origin = pivot != null ? pivot.position : Origin;
			return origin.y + LabGroundOffset(worldX - origin.x, worldZ - origin.z);
		}

		/// <summary>
		/// Steps come from the treadmill. Uneven ground is shifted along z by the treadmill offset
		/// so it scrolls under the feet. Slopes are sampled unscrolled, since moving them would not
		/// change them.
		/// </summary>
		float LabGroundOffset(float localX, float localZ)
		{
			switch (labGroundId)
			{
				case "step":
					return labTread.Steps(localZ, 1);
				case "step_down":
					return labTread.Steps(localZ, -1);
				case "uneven":
					return EvaluateLabGroundOffset(labGroundId, localX, localZ + labTread.Offset);
				default:
					return EvaluateLabGroundOffset(labGroundId, localX, localZ);
			}
		}

		static string NormalizeLightingId(string id) => (id ?? "").Trim().ToLowerInvariant() switch
		{
			"overcast" => "overcast",
			"dusk" => "dusk",
			"shade" => "shade",
			"night" => "night",
			_ => "day",
		};

		static string LightingLabelOf(string id) => id switch
		{
			"overcast" => "Overcast",
			"dusk" => "Golden Dusk",
			"shade" => "Canopy Shade",
			"night" => "Moonlight",
			_ => "Daylight",
		};

		static string NormalizeWeatherId(string id) => (id ?? "").Trim().ToLowerInvariant() switch
		{
			"damp" => "damp",
			"rain" => "rain",
			"storm" => "storm",
			_ => "dry",
		};

		static string WeatherLabelOf(string id) => id switch
		{
			"damp" => "Damp",
			"rain" => "Rain",
			"storm" => "Storm",
			_ => "Dry",
		};

		static string NormalizeWindId(string id) => (id ?? "").Trim().ToLowerInvariant() switch
		{
			"breeze" => "breeze",
			"gust" => "gust",
			_ => "calm",
		};

		static string NormalizeGroundId(string id) => (id ?? "").Trim().ToLowerInvariant() switch
		{
			"slope_side" => "slope_side",
			"slope_up" => "slope_up",
			"step" => "step",
			"step_down" => "step_down",
			"uneven" => "uneven",
			_ => "flat",
		};

		static string GroundLabelOf(string id) => id switch
		{
			"slope_side" => "Side Slope",
			"slope_up" => "Uphill",
			"step" => "Steps Up",
			"step_down" => "Steps Down",
			"uneven" => "Uneven Trail",
			_ => "Flat",
		};

		/// <summary>
		/// Slopes rise 0.249 m per metre and level off at ±0.24 m, about 0.96 m out: 0.5 m gives
		/// 0.1245. Uneven ground adds a swell of up to 0.068 m and a ripple of up to 0.028 m, so it
		/// stays within ±0.096 m.
		/// </summary>
		static float EvaluateLabGroundOffset(string groundId, float localX, float localZ)
		{
			switch (groundId)
			{
				case "slope_side":
					return Mathf.Clamp(localX * 0.249f, -0.24f, 0.24f);
				case "slope_up":
					return Mathf.Clamp(localZ * 0.249f, -0.24f, 0.24f);
				case "uneven":
					var swell = Mathf.Sin(localX * 4.4f + 0.55f) * Mathf.Cos(localZ * 3.6f - 0.35f) * 0.068f;
					var ripple = Mathf.Sin(localZ * 5.8f + localX * 2.4f) * 0.028f;
					return swell + ripple;
				default:
					return 0f;
			}
		}

		/// <summary>
		/// The shown member's info comes first, then the rig's own, then the member last chosen.
		/// The pack line is blank for members without packs and while ViewNote has something to
		/// say.
		/// </summary>
		public CharacterLabSnapshot GetLabSnapshot()
		{
			var info = labShown != null ? labShownInfo ?? labShown.Info : labChosenInfo;

			return new CharacterLabSnapshot
			{
				CharacterId = info?.Id ?? "",
				CharacterNumber = info?.Number ?? 0,
				CharacterName = info?.Name ?? "",
				UsesDesktopV3 = labShown?.UsesDesktopV3 ?? false,
				PackLine = info == null || info.RigVersion < 3 || ViewNote != null
					? "" : CastPackFetch.Line(info.Number, null) ?? "",
				Sex = info?.Sex ?? "",
				HeadSource = info?.HeadSource ?? "",
				BodySource = info?.BodySource ?? "",
				CameraYaw = labYaw,
				CameraPitch = labPitch,
				CameraHeight = labHeight,
				CameraZoom = labDistance,
				HeightPreset = labPreset,
				MotionId = labMotion?.Id ?? "idle",
				MotionLabel = labMotion?.Label ?? "Breathing Idle",
				Speed = labSpeed,
				Paused = LabPaused,
				FocusMode = labMotion?.FocusMode ?? "camera",
				LightingId = labLightingId,
				LightingLabel = LightingLabelOf(labLightingId),
				WeatherId = labWeatherId,
				WeatherLabel = WeatherLabelOf(labWeatherId),
				Wetness = labWetness,
				RainFx = labRainFx,
				WindId = labWindId,
				GroundId = labGroundId,
				GroundLabel = GroundLabelOf(labGroundId),
			};
		}

		/// <summary>Render the lab view once at the given size, or the stage's aspect, to a PNG file.</summary>
		public bool CaptureLabScreenshot(string outputPath, out string error, int width = 0, int height = 0)
		{
			error = null;

			if (labShown == null || view == null)
			{
				error = "Character Lab view is not ready.";
				return false;
			}

			try
			{
				int shotWidth, shotHeight;

				// A given size is clamped to 320–1920 per side. Otherwise the long side is 1440 at
				// the card's aspect, or 1.333 without one: 1440 × 1080 for 1.333, and 720 × 1440
				// for 0.5.
				if (width > 0 && height > 0)
				{
					shotWidth = Mathf.Clamp(width, 320, 1920);
					shotHeight = Mathf.Clamp(height, 320, 1920);
				}
				else
				{
					var aspect = texture != null && texture.height > 0 ? (float)texture.width / texture.height : 1.333f;
					shotWidth = aspect >= 1f ? 1440 : Mathf.RoundToInt(1440f * aspect);
					shotHeight = aspect >= 1f ? Mathf.RoundToInt(1440f / aspect) : 1440;
					shotWidth = Mathf.Clamp(shotWidth, 320, 1920);
					shotHeight = Mathf.Clamp(shotHeight, 320, 1920);
				}

				FrameLabCamera(1f);

				var target = new RenderTexture(shotWidth, shotHeight, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);

				// On the desktop look the shot uses the card's MSAA level, so hair coverage is set
				// up the same way.
				if (DesktopLook && texture != null)
					target.antiAliasing = texture.antiAliasing;

				target.Create();

				var savedTarget = view.targetTexture;
				var savedAspect = view.aspect;
				var savedActive = RenderTexture.active;
				Texture2D image = null;

				// Camera target, aspect and the active texture are restored and the temporary
				// target released even if encoding or writing throws.
				try
				{
					view.targetTexture = target;
					view.aspect = (float)shotWidth / shotHeight;
					view.Render();

					RenderTexture.active = target;
					image = new Texture2D(shotWidth, shotHeight, TextureFormat.RGB24, false, false);
					image.ReadPixels(new Rect(0f, 0f, shotWidth, shotHeight), 0, 0);
					image.Apply(false, false);

					var folder = Path.GetDirectoryName(outputPath);

					if (!string.IsNullOrEmpty(folder))
						Directory.CreateDirectory(folder);

					File.WriteAllBytes(outputPath, image.EncodeToPNG());
				}
				finally
				{
					view.targetTexture = savedTarget;
					view.aspect = savedAspect;
					RenderTexture.active = savedActive;
					target.Release();
					DestroyLabObject(target);
					DestroyLabObject(image);
				}

				return true;
			}
			catch (Exception problem)
			{
				error = problem.Message;
				return false;
			}
		}

		/// <summary>What the lab view should say instead of a figure: a problem, or a download's progress.</summary>
		public string ViewNote
		{
			get
			{
				if (Problem != null)
					return Problem;

				var pending = labPendingInfo;

				if (pending == null)
					return null;

				return CastPackFetch.Line(pending.Number, pending.Name) ?? "Downloading " + pending.Name;
			}
		}

		/// <summary>
		/// Finished fetches are collected before any is handled, because ShowCastMember may add to
		/// labFetches. A failure is shown only for the pending member; others are logged. A success
		/// shows the member only if it is still pending.
		/// </summary>
		void PollCastPacks()
		{
			if (labFetches.Count == 0)
				return;

			List<int> done = null;

			foreach (var pair in labFetches)
				if (pair.Value.Fetch.Done)
					(done ??= new List<int>()).Add(pair.Key);

			if (done == null)
				return;

			foreach (var number in done)
			{
				var (info, fetch) = labFetches[number];
				labFetches.Remove(number);
				var pending = labPendingInfo != null && labPendingInfo.Number == number;

				if (!fetch.Succeeded)
				{
					if (pending)
						ShowDownloadFailure(info, fetch);
					else
						LogDownloadFailure(info, fetch);
				}
				else if (pending)
				{
					ShowCastMember(number);
				}
			}
		}

		void ShowDownloadFailure(CastMemberInfo info, CastPackFetch.Fetch fetch)
		{
			HideLabModel();
			labPendingInfo = null;
			Problem = LogDownloadFailure(info, fetch);
		}

		static string LogDownloadFailure(CastMemberInfo info, CastPackFetch.Fetch fetch)
		{
			var message = info.Name + " could not download: " + fetch.Failure + ". Choose it again to retry.";
			Debug.LogError("Character Lab: " + message);
			return message;
		}

		/// <summary>
		/// Restores the rig's bones, clears its contacts and hides it. The rig stays cached in
		/// labModels for the next show.
		/// </summary>
		void HideLabModel()
		{
			if (labShown != null)
			{
				labShown.RestoreBeforeSample();
				labShown.Contacts?.Reset();
				labShown.SetVisible(false);
			}

			labShown = null;
			labShownInfo = null;
			labInertializer = null;
		}

		/// <summary>
		/// Rigs are built once per member and kept hidden until shown. Their inertializer and hand
		/// bones are cached alongside under the same number. A build failure sets Problem and
		/// caches nothing, so the next try builds again.
		/// </summary>
		CastCharacterRig LoadLabModel(CastMemberInfo info)
		{
			if (labModels.TryGetValue(info.Number, out var rig))
				return rig;

			if (labFigureShader is null)
				labFigureShader = Resources.Load<Shader>("Characters/CharacterFigureV2");

			if (labFringeShader is null)
				labFringeShader = Resources.Load<Shader>("Characters/CharacterHairFringe");

			rig = CastCharacterRig.Create(info, pivot, SampleLabGroundHeight, true, out var problem, Layer, true,
				labFigureShader, labFringeShader);

			if (rig == null)
			{
				Problem = problem;
				return null;
			}

			rig.SetVisible(false);
			labModels[info.Number] = rig;
			labInertializers[info.Number] = CharacterInertializer.Bind(rig.Bones);
			labHandGrips[info.Number] = CacheHandGripBones(rig.Bones);
			return rig;
		}

		/// <summary>
		/// Bind a motion's clip, cross-fading from the current one when asked; between walk and run the new
		/// clip starts at the same point of the stride.
		/// </summary>
		void BindLabMotionClip(CastMotionInfo motionInfo, bool resetTime, bool crossFade, string prevMotionId = null)
		{
			if (labShown == null || motionInfo == null)
				return;

			var source = labShown.Info.Sex == "male" ? motionInfo.ClipMale : motionInfo.ClipFemale;
			var clip = CastCharacterRig.LoadClip(labClipCache, source, motionInfo.ClipName);

			if (clip == null)
			{
				var fallback = labShown.Info.Sex == "male" ? "Characters/Cast/clips-male" : "Characters/Cast/clips-female";
				clip = CastCharacterRig.LoadClip(labClipCache, fallback, "idle");
			}

			var previous = labClip;
			var phased = false;

			if (crossFade && previous != null && clip != null && clip != previous && labShown.Bones != null)
			{
				labShown.RestoreBeforeSample();
				labFadeClip = previous;
				labFadeClipTime = labClipTime;
				labFadeFrom = CharacterTransitionCurve.ClassifyMotion(prevMotionId);
				labFadeTo = CharacterTransitionCurve.ClassifyMotion(motionInfo.Id);
				labFadeDuration = CharacterTransitionCurve.DurationSeconds(labFadeFrom, labFadeTo);
				labInertializer?.BeginTransition(labFadeDuration);
				labJumpFadeStartY = labJumpArcY;
				labFade = 0f;

				if (TryGetLocomotionStrikePhase(prevMotionId, out var fromStrike)
					&& TryGetLocomotionStrikePhase(motionInfo.Id, out var toStrike))
				{
					var fromLength = Mathf.Max(previous.length, 0.01f);
					var toLength = Mathf.Max(clip.length, 0.01f);
					// Walk and run keep the same point in the stride. Example: walk 1.0 s at 0.5 s
					// is phase 0.5; 0.5 − 0.162 + 0.926 wraps to 0.264, so a 0.7 s run starts at
					// 0.185 s. A phased start is not reset to zero.
					var phase = Mathf.Repeat(Mathf.Repeat(labClipTime / fromLength, 1f) - fromStrike + toStrike, 1f);
					labClipTime = phase * toLength;
					phased = true;
				}
			}
			else if (!crossFade)
			{
				labJumpArcY = 0f;
				labJumpFadeStartY = 0f;
				labFade = 1f;
				labFadeClip = null;
				labInertializer?.Reset();
			}

			// Legs and contacts restart only on a hard switch to a different clip; during a
			// cross-fade they carry over.
			if (!crossFade && previous != clip)
			{
				labShown?.Legs?.Reset();
				labShown?.Contacts?.Reset();
			}

			labClip = clip;

			if (resetTime && !phased)
			{
				labClipTime = 0f;
				labShown?.PlantingContact?.ResetState();
			}

			// The treadmill blends from whatever speed it has now toward the new stride's speed.
			// The stride is measured again on the next sample, and old landing errors are dropped.
			labTreadFrom = labTread.Speed;
			labStrideDirty = true;
			labLandErrL = labLandErrR = float.NaN;
		}

		/// <summary>
		/// One lab frame, and the order matters. Bones are restored before sampling, the motion is
		/// layered, and wind leans the head. Feet and hands are solved before the camera frames a
		/// hand, and props then read the solved hands. The ground, soles, rain and springs update,
		/// and lights are set before rendering so RenderShadow uses this frame's key.
		/// </summary>
		void StepLabUpdate(float dt)
		{
			labShown?.RestoreBeforeSample();
			pivot.localRotation = Mathf.Abs(labCharacterYaw) > 0.0001f ? Quaternion.Euler(0f, labCharacterYaw, 0f) : Quaternion.identity;

			AnimateLab(dt);

			if (LabSecondaryMotionEnabled)
				ApplyLabSecondaryMotion(dt);

			ApplyLabWindSway(dt);

			if (LabGroundContactsEnabled)
				ApplyLabGroundContacts(dt);

			FrameLabCamera(dt);
			ApplyLabFocus(LabPaused ? 0f : dt);
			UpdateLabToolProp(LabPaused ? 0f : dt);
			SyncLabGroundVisual();
			UpdateLabSoleContactShade();
			StepLabRain(dt);
			labShown?.SetSpringWind(LabWindDirection, labWindLevel, labWindTime);
			labShown?.ApplySpringChains(LabPaused ? 0f : dt);
			SetLabLights();
			HideFromOtherCameras();
		}

		/// <summary>Darkens the floor shadow under each heel and toe as it comes down to the floor.</summary>
		void UpdateLabSoleContactShade()
		{
			if (floorShadow == null || floorObject == null)
				return;

			if (labShown != soleRig)
			{
				soleRig = labShown;
				soleFootL = soleToeL = soleFootR = soleToeR = null;

				if (soleRig?.Bones != null)
				{
					foreach (var bone in soleRig.Bones)
					{
						if (bone == null)
							continue;

						// Bones are matched by the part after the last colon, so any prefix before
						// it is ignored.
						var boneName = bone.name.Substring(bone.name.LastIndexOf(':') + 1);

						if (boneName == "LeftFoot")
							soleFootL = bone;
						else if (boneName == "LeftToeBase")
							soleToeL = bone;
						else if (boneName == "RightFoot")
							soleFootR = bone;
						else if (boneName == "RightToeBase")
							soleToeR = bone;
					}
				}
			}

			var floor = floorObject.transform;

			Vector4 Spot(Transform bone, float plantedHeight)
			{
				if (bone == null || !floorObject.activeInHierarchy)
					return Vector4.zero;

				var local = floor.InverseTransformPoint(bone.position);
				var contact = 1f - Mathf.Clamp01((local.y - plantedHeight) / 0.06f);
				return new Vector4(local.x / 1.1f + 0.5f, local.z / 1.1f + 0.5f, contact, 0f);
			}

			floorShadow.SetVector(SoleAId, Spot(soleFootL, 0.11f));
			floorShadow.SetVector(SoleBId, Spot(soleToeL, 0.015f));
			floorShadow.SetVector(SoleCId, Spot(soleFootR, 0.11f));
			floorShadow.SetVector(SoleDId, Spot(soleToeR, 0.015f));
		}

		/// <summary>
		/// Polls downloads before stepping, so a finished pack shows in the same frame. Rendering
		/// is enabled, or done by hand in batch mode, only when a rig is shown and the card is big
		/// enough.
		/// </summary>
		void LateUpdateLab(float dt)
		{
			PollCastPacks();
			StepLabUpdate(dt);

			if (labShown == null || wanted.x < 16 || wanted.y < 16)
			{
				view.enabled = false;
				return;
			}

			EnsureTexture(wanted);

			if (Application.isBatchMode)
			{
				view.enabled = false;
				view.Render();
			}
			else
			{
				view.enabled = true;
			}
		}

		/// <summary>
		/// Samples the lab clip at speed-scaled time, looping or holding the last frame by the
		/// motion's Loop flag. The inertializer then blends out of the previous clip. After that it
		/// moves the treadmill, realigns stepping when asked, and lifts the clip root for a jump.
		/// </summary>
		void AnimateLab(float dt)
		{
			if (labShown == null || labClip == null || labShown.ClipRoot == null)
				return;

			var root = labShown.ClipRoot.gameObject;

			// Strides are measured before this frame's sample because MeasureStride poses the
			// bones itself; the sample below then overwrites that pose.
			if (labStrideDirty)
				MeasureLabStrides();

			var step = LabPaused ? 0f : dt * labSpeed;
			labClipTime += step;
			var length = Mathf.Max(labClip.length, 0.01f);
			var loops = labMotion?.Loop ?? true;
			var sampleTime = loops ? Mathf.Repeat(labClipTime, length) : Mathf.Min(labClipTime, length);
			labClip.SampleAnimation(root, sampleTime);

			if (labInertializer != null)
			{
				labInertializer.ApplyAfterSample(dt, LabPaused);
				labFade = labInertializer.NormalizedProgress;
			}
			else
			{
				labFade = 1f;
			}

			// Without an inertializer the blend follows the transition curve for the two motion
			// kinds; with one, its own alpha is used.
			var blend = labFade < 1f
				? (labInertializer == null ? CharacterTransitionCurve.EvaluateEase(labFade, labFadeFrom, labFadeTo) : labInertializer.BlendAlpha)
				: 1f;

			// The ground moves under a gait rather than the figure moving over it.
			var before = labTread.Offset;
			var stepped = labGroundId == "step" || labGroundId == "step_down";
			var strideScale = labShown.Legs == null || stepped ? 1f : labShown.Legs.AppliedStrideScale;
			// The treadmill speed blends from the old speed toward the stride speed, or toward
			// zero under a test ground. It is scaled by the legs' applied stride except on steps,
			// where tread spacing must stay fixed.
			labTread.Advance(step, Mathf.Lerp(labTreadFrom, LabGroundMoves ? labTreadTo : 0f, blend) * strideScale);
			labTreadDelta = labTread.Offset - before;
			labSampleT = sampleTime;

			if (labTreadAlign && labFade >= 1f && labStride.Valid)
			{
				labTreadAlign = false;
				var stepSeconds = labStride.StepSeconds;
				// The next landing at or after now. Example: landing 0.1 s, steps every 0.5 s, now
				// 0.72 s gives 1.1 s. The treadmill is aligned for the 0.38 s still to go at
				// stride speed.
				var landing = labStride.LandingTime + Mathf.Ceil((sampleTime - labStride.LandingTime) / stepSeconds) * stepSeconds;
				labTread.AlignLanding(labStride.LandingZ, labStride.Speed * (landing - sampleTime));
			}

			var clipRoot = labShown.ClipRoot;

			// The clip root's resting height is cached per member the first time it is seen, so
			// jump lifts are added to a fixed base.
			if (!labClipBaseY.TryGetValue(labShown.Info.Number, out var baseY))
			{
				baseY = clipRoot.localPosition.y;
				labClipBaseY[labShown.Info.Number] = baseY;
			}

			// A jump lifts the whole figure along a parabola scaled by its height.
			var jumping = labMotion != null && string.Equals(labMotion.Id, "jump", StringComparison.OrdinalIgnoreCase);
			var arc = 0f;

			// The jump is a parabola over 1.5 s starting 0.16 s in, peaking at 0.44 m times height
			// / 1.7, clamped to 0.88–1.15. Example: a 1.7 m figure at 0.91 s is halfway and 0.44 m
			// up. During a fade into a jump the arc is eased in.
			if (jumping)
			{
				var through = (sampleTime - 0.16f) / 1.5f;

				if (through > 0f && through < 1f)
				{
					var scale = Mathf.Clamp(labShown.Info.HeightMeters / 1.7f, 0.88f, 1.15f);
					var peak = 0.44f * scale;
					arc = 4f * peak * through * (1f - through);
				}

				if (labFade < 1f && labFadeTo == CharacterMotionKind.Jump)
					arc *= CharacterTransitionCurve.EvaluateEase(labFade, labFadeFrom, labFadeTo);
			}
			else if (labJumpArcY > 0.0001f)
			{
				// After a jump the leftover lift sinks at 0.55 m per second, and holds while
				// paused.
				var settle = LabPaused ? 0f : Mathf.Max(0.001f, dt * 0.55f);
				arc = Mathf.MoveTowards(labJumpArcY, 0f, settle);
			}

			labJumpArcY = arc;
			var local = clipRoot.localPosition;

			// The root is written only when its height changes, so the clip's x and z stay as
			// sampled.
			if (Mathf.Abs(local.y - (baseY + labJumpArcY)) > 1e-6f)
				clipRoot.localPosition = new Vector3(local.x, baseY + labJumpArcY, local.z);
		}

		/// <summary>
		/// A test ground override freezes the treadmill, since its heights do not scroll.
		/// </summary>
		bool LabGroundMoves => labGroundOverride == null;

		static bool IsLabGait(string motionId) =>
			string.Equals(motionId, "walk", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(motionId, "run", StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// The walk stride always sets the treadmill's run length, whatever is playing, so stepped
		/// ground stays fixed when switching gaits. Only walk and run get a treadmill speed;
		/// anything else stops it.
		/// </summary>
		void MeasureLabStrides()
		{
			labStrideDirty = false;
			var walk = labCatalog?.FindMotion("walk");
			var walkStride = walk == null ? default : StrideOf(walk, null);

			if (walkStride.Valid)
				labTread.SetRun(walkStride.StepLength);

			var gait = labMotion != null && IsLabGait(labMotion.Id);
			labStride = gait ? StrideOf(labMotion, labClip) : default;
			labTreadTo = labStride.Valid ? labStride.Speed : 0f;
			labTreadAlign = labStride.Valid;
		}

		/// <summary>
		/// Cached per member and motion. When no clip is given, the motion's clip for the member's
		/// sex is loaded to measure.
		/// </summary>
		LabStride StrideOf(CastMotionInfo motionInfo, AnimationClip clip)
		{
			var key = labShown.Info.Number.ToString() + ":" + motionInfo.Id;

			if (labStrides.TryGetValue(key, out var known))
				return known;

			if (clip == null)
			{
				var source = labShown.Info.Sex == "male" ? motionInfo.ClipMale : motionInfo.ClipFemale;
				clip = CastCharacterRig.LoadClip(labClipCache, source, motionInfo.ClipName);
			}

			var stride = MeasureStride(clip);
			labStrides[key] = stride;
			return stride;
		}

		/// <summary>
		/// A gait's stride, measured by sampling the clip: the speed the planted foot slides back at, how many
		/// times the lower foot changes, and when each foot plants and lifts.
		/// </summary>
		LabStride MeasureStride(AnimationClip clip)
		{
			var legs = labShown?.Legs;

			if (clip == null || legs == null || pivot == null)
				return default;

			var root = labShown.ClipRoot.gameObject;
			var length = Mathf.Max(clip.length, 0.01f);
			var dt = length / StrideSamples;

			for (int i = 0; i < StrideSamples; i++)
			{
				clip.SampleAnimation(root, i * dt);
				var heelL = pivot.InverseTransformPoint(legs.left.foot.TransformPoint(legs.left.heelLocal));
				var toeL = pivot.InverseTransformPoint(legs.left.toe.TransformPoint(legs.left.toeLocal));
				var heelR = pivot.InverseTransformPoint(legs.right.foot.TransformPoint(legs.right.heelLocal));
				var toeR = pivot.InverseTransformPoint(legs.right.toe.TransformPoint(legs.right.toeLocal));
				strideLowL[i] = Mathf.Min(heelL.y, toeL.y);
				strideLowR[i] = Mathf.Min(heelR.y, toeR.y);
				strideZL[i] = (heelL.z + toeL.z) * 0.5f;
				strideZR[i] = (heelR.z + toeR.z) * 0.5f;
			}

			var switches = 0;
			var rates = 0;
			var firstSwitch = -1;

			for (int i = 0; i < StrideSamples; i++)
			{
				var next = (i + 1) % StrideSamples;
				var leftDown = strideLowL[i] <= strideLowR[i];
				var nextLeftDown = strideLowL[next] <= strideLowR[next];

				if (leftDown != nextLeftDown)
				{
					switches++;

					if (firstSwitch < 0)
						firstSwitch = next;
				}
				else
				{
					var dz = leftDown ? strideZL[next] - strideZL[i] : strideZR[next] - strideZR[i];
					strideRates[rates++] = -dz / dt;
				}
			}

			if (switches < 2 || rates < 4)
				return default;

			Array.Sort(strideRates, 0, rates);
			var speed = strideRates[rates / 2];

			if (speed < 0.2f)
				return default;

			var leftLands = strideLowL[firstSwitch] <= strideLowR[firstSwitch];
			// A foot counts as still when it moves forward less than a tenth of one sample's
			// travel. For a 1 s clip at 1.4 m/s that is about 1.9 mm per sample.
			var still = 0.1f * speed * dt;
			StanceOf(strideLowL, strideZL, still, out var plantL, out var liftL);
			StanceOf(strideLowR, strideZR, still, out var plantR, out var liftR);
			// The landing is the plant of whichever foot is lower just after the first switch.
			var landing = leftLands ? plantL : plantR;

			return new LabStride
			{
				Valid = true,
				Speed = speed,
				Length = length,
				Steps = switches,
				LandingTime = landing * dt,
				LandingZ = leftLands ? strideZL[landing] : strideZR[landing],
				PlantL = plantL * dt,
				LiftL = liftL * dt,
				PlantR = plantR * dt,
				LiftR = liftR * dt,
			};
		}

		/// <summary>The longest run of samples in which a foot is down, as the samples it plants and lifts at.</summary>
		static void StanceOf(float[] lows, float[] zs, float still, out int plant, out int lift)
		{
			var floor = float.MaxValue;

			for (int i = 0; i < StrideSamples; i++)
				floor = Mathf.Min(floor, lows[i]);

			var start = -1;

			for (int i = 0; i < StrideSamples && start < 0; i++)
				if (!GaitDown(lows, zs, floor, still, i))
					start = i;

			plant = 0;
			lift = 0;

			if (start < 0)
				return;

			var longest = 0;
			var run = 0;

			for (int step = 1; step <= StrideSamples; step++)
			{
				var i = (start + step) % StrideSamples;

				if (step < StrideSamples && GaitDown(lows, zs, floor, still, i))
				{
					run++;
				}
				else
				{
					if (run > longest)
					{
						longest = run;
						plant = (i - run + StrideSamples) % StrideSamples;
						lift = i;
					}

					run = 0;
				}
			}
		}

		/// <summary>
		/// Down means within GaitPlantHeight of the foot's lowest sample and not moving forward
		/// faster than still. A foot sliding backward with the ground passes.
		/// </summary>
		static bool GaitDown(float[] lows, float[] zs, float floor, float still, int i) =>
			lows[i] < floor + GaitPlantHeight && zs[(i + 1) % StrideSamples] - zs[i] < still;

		/// <summary>
		/// Eases height and distance toward their targets at rate 12, then places the camera on a
		/// sphere around the aim point. Example: yaw -28°, pitch 4°, 3.85 m puts it about 1.80 m to
		/// the side, 0.27 m up and 3.39 m forward. Field of view is fixed at 30°, and the near
		/// plane at 6 % of distance, at least 1.5 cm.
		/// </summary>
		void FrameLabCamera(float dt)
		{
			if (labShown == null || view == null)
				return;

			var ease = 1f - Mathf.Exp(-dt * 12f);
			labHeight = Mathf.Lerp(labHeight, labTargetHeight, ease);
			labDistance = Mathf.Lerp(labDistance, labTargetDistance, ease);
			// The aim follows 52 % of a jump's lift, and the distance grows by 45 % of it, so the
			// figure stays in frame through the arc.
			center = new Vector3(0f, labHeight + labJumpArcY * 0.52f, 0f);

			if (!string.IsNullOrEmpty(labHandFocus) && pivot != null
				&& labHandGrips.TryGetValue(labShown.Info.Number, out var grips))
			{
				var hand = labHandFocus == "hand_l" ? grips.leftHand : grips.rightHand;
				var middle = labHandFocus == "hand_l" ? grips.leftMiddle1 : grips.rightMiddle1;

				if (hand != null)
				{
					// A hand view aims 45 % of the way from the wrist to the middle finger's base.
					// It overrides the eased height so the view tracks the hand as it moves.
					var world = middle != null ? Vector3.Lerp(hand.position, middle.position, 0.45f) : hand.position;
					var local = pivot.InverseTransformPoint(world);
					center = new Vector3(local.x, local.y, local.z);
					labHeight = local.y;
					labTargetHeight = local.y;
				}
			}

			var distance = labDistance + labJumpArcY * 0.45f;
			var yaw = labYaw * Mathf.Deg2Rad;
			var pitch = labPitch * Mathf.Deg2Rad;
			var flat = distance * Mathf.Cos(pitch);
			var offset = new Vector3(-flat * Mathf.Sin(yaw), distance * Mathf.Sin(pitch), flat * Mathf.Cos(yaw));
			var position = center + offset;

			view.fieldOfView = 30f;
			view.transform.localPosition = position;
			view.transform.localRotation = Quaternion.LookRotation(center - position, Vector3.up);
			view.nearClipPlane = Mathf.Max(0.015f, labDistance * 0.06f);
			view.farClipPlane = labDistance + 20f;
		}

		/// <summary>
		/// The planting contact layer is active only for squat_plant. It also needs that layer
		/// toggle, contact polish on both the prop rig (or no prop rig) and the secondary motion,
		/// and a planting contact whose props are available.
		/// </summary>
		void ApplyLabSecondaryMotion(float dt)
		{
			if (labShown == null)
				return;

			var motionId = labMotion?.Id ?? "idle";

			if (labShown.SecondaryMotion != null)
			{
				var planting = string.Equals(motionId, "squat_plant", StringComparison.OrdinalIgnoreCase);
				var polish = (labPropRig == null || labPropRig.ContactPolishEnabled)
					&& labShown.SecondaryMotion.ContactAndSitJumpEnabled;
				labShown.SecondaryMotion.PlantingContactLayerActive = LabPlantingContactLayerEnabled & polish & planting
					&& labShown.PlantingContact != null && !labShown.PlantingContact.PropsUnavailable;
			}

			labShown.ApplySecondaryMotion(motionId, LabPaused ? 0f : dt);
		}

		/// <summary>
		/// Missing bones stay null; SetLabPreset and FrameLabCamera then fall back, and the tool
		/// prop is not placed.
		/// </summary>
		static LabHandGripBones CacheHandGripBones(Transform[] bones)
		{
			var grips = default(LabHandGripBones);

			if (bones == null)
				return grips;

			foreach (var bone in bones)
			{
				if (bone == null)
					continue;

				switch (bone.name)
				{
					case "mixamorig:RightForeArm": grips.rightForeArm = bone; break;
					case "mixamorig:RightHand": grips.rightHand = bone; break;
					case "mixamorig:RightHandMiddle1": grips.rightMiddle1 = bone; break;
					case "mixamorig:RightHandIndex1": grips.rightIndex1 = bone; break;
					case "mixamorig:RightHandPinky1": grips.rightPinky1 = bone; break;
					case "mixamorig:LeftForeArm": grips.leftForeArm = bone; break;
					case "mixamorig:LeftHand": grips.leftHand = bone; break;
					case "mixamorig:LeftHandMiddle1": grips.leftMiddle1 = bone; break;
					case "mixamorig:LeftHandIndex1": grips.leftIndex1 = bone; break;
					case "mixamorig:LeftHandPinky1": grips.leftPinky1 = bone; break;
				}
			}

			return grips;
		}

		static Vector3 UnitOr(Vector3 direction, Vector3 fallback) =>
			direction.sqrMagnitude > 1e-6f ? direction.normalized : fallback;

		/// <summary>Places the motion's tool in the hands, or lets the planting contact place it.</summary>
		void UpdateLabToolProp(float dt = 0f)
		{
			if (labShown == null || labMotion == null || !CharacterLabPropRig.TryGetMotionSlots(labMotion.Id, out _, out _))
			{
				labShown?.PlantingContact?.ResetState();
				labPropRig?.HideAll();
				return;
			}

			if (labPropRig == null && pivot != null)
				labPropRig = new CharacterLabPropRig(pivot, Layer);

			if (labPropRig == null)
				return;

			labPropRig.SetStudioLight(labShown.StudioLight);

			if (labShown.PlantingContact != null)
			{
				var polish = labPropRig.ContactPolishEnabled && (!LabSecondaryMotionEnabled
					|| labShown.SecondaryMotion == null || labShown.SecondaryMotion.ContactAndSitJumpEnabled);
				labShown.PlantingContact.Enabled = LabPlantingContactLayerEnabled & polish;
				var length = labClip != null ? Mathf.Max(labClip.length, 0.01f) : 1f;
				var phase = Mathf.Repeat(labSampleT / length, 1f);

				if (labShown.PlantingContact.Solve(labMotion.Id, phase, dt, labPropRig,
					LabSecondaryMotionEnabled ? labShown.SecondaryMotion : null, SampleLabGroundHeight))
					return;
			}

			// The prop needs both hand bones; without them it keeps last frame's placement.
			if (!labHandGrips.TryGetValue(labShown.Info.Number, out var grips) || grips.rightHand == null || grips.leftHand == null)
				return;

			var forward = Vector3.ProjectOnPlane(labShown.Root.transform.forward, Vector3.up);

			if (forward.sqrMagnitude < 1e-6f)
				forward = Vector3.forward;

			forward.Normalize();
			var right = Vector3.Cross(Vector3.up, forward).normalized;

			var rightHand = grips.rightHand.position;
			var leftHand = grips.leftHand.position;
			// The palm sits 55 % of the way from the wrist to the middle finger's base.
			var rightPalm = grips.rightMiddle1 != null ? Vector3.Lerp(rightHand, grips.rightMiddle1.position, 0.55f) : rightHand;
			var leftPalm = grips.leftMiddle1 != null ? Vector3.Lerp(leftHand, grips.leftMiddle1.position, 0.55f) : leftHand;
			var rightFinger = grips.rightMiddle1 != null ? grips.rightMiddle1.position - rightHand : forward;
			var leftFinger = grips.leftMiddle1 != null ? grips.leftMiddle1.position - leftHand : forward;
			var rightFore = grips.rightForeArm != null ? rightHand - grips.rightForeArm.position : rightFinger;
			var leftFore = grips.leftForeArm != null ? leftHand - grips.leftForeArm.position : leftFinger;

			rightFinger = UnitOr(rightFinger, forward);
			leftFinger = UnitOr(leftFinger, forward);
			rightFore = UnitOr(rightFore, rightFinger);
			leftFore = UnitOr(leftFore, leftFinger);

			// The cross product runs in opposite orders for the two hands so they mirror each
			// other. The fallbacks point each palm across the body: -right for the right hand,
			// +right for the left.
			var rightInward = grips.rightIndex1 != null && grips.rightPinky1 != null
				? Vector3.Cross(grips.rightPinky1.position - grips.rightIndex1.position, rightFinger) : -right;
			var leftInward = grips.leftIndex1 != null && grips.leftPinky1 != null
				? Vector3.Cross(leftFinger, grips.leftPinky1.position - grips.leftIndex1.position) : right;

			rightInward = UnitOr(rightInward, -right);
			leftInward = UnitOr(leftInward, right);

			var hands = new CharacterHandFrame
			{
				RightPalm = rightPalm,
				RightFingerDir = rightFinger,
				RightForeDir = rightFore,
				RightPalmInward = rightInward,
				LeftPalm = leftPalm,
				LeftFingerDir = leftFinger,
				LeftForeDir = leftFore,
				LeftPalmInward = leftInward,
				CharacterForward = forward,
				CharacterRight = right,
				RigHeightScale = labShown.Info.HeightMeters > 0.5f ? labShown.Info.HeightMeters / 1.72f : 1f,
				DeltaTime = dt,
			};

			labPropRig.UpdateForMotion(labMotion.Id, in hands, SampleLabGroundHeight);
		}

		/// <summary>Where in its cycle a gait's left foot strikes.</summary>
		static bool TryGetLocomotionStrikePhase(string motionId, out float strikePhase)
		{
			if (string.Equals(motionId, "walk", StringComparison.OrdinalIgnoreCase))
			{
				strikePhase = WalkLeftStrikePhase;
				return true;
			}

			if (string.Equals(motionId, "run", StringComparison.OrdinalIgnoreCase))
			{
				strikePhase = RunLeftStrikePhase;
				return true;
			}

			strikePhase = 0f;
			return false;
		}

		static bool UsesLabLegPlacement(CharacterMotionKind kind) =>
			kind == CharacterMotionKind.Idle || kind == CharacterMotionKind.Walk || kind == CharacterMotionKind.Run;

		static bool IsStandingFieldwork(string motionId)
		{
			if (string.IsNullOrEmpty(motionId))
				return false;

			return string.Equals(motionId, "plant_tree", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(motionId, "toss_seeds", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(motionId, "raze", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(motionId, "fertilize", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(motionId, "harvest_pick", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Without a camera, a point 2.5 m ahead of the pivot and 1.55 m up stands in for the
		/// viewer.
		/// </summary>
		Vector3 LabViewerWorldPosition() =>
			view != null ? view.transform.position : pivot.position + pivot.forward * 2.5f + Vector3.up * 1.55f;

		/// <summary>
		/// Gives the contacts the viewer's squared distance from the rig root before solving.
		/// </summary>
		void SolveLabContactsWithViewer(Vector3 viewer)
		{
			if (labShown?.Contacts == null)
				return;

			var root = labShown.Root != null ? labShown.Root.transform : labShown.ClipRoot;

			if (root != null)
				labShown.Contacts.SetViewerDistanceSq((viewer - root.position).sqrMagnitude);

			labShown.Contacts.Solve();
		}

		/// <summary>
		/// The world height of whichever of heel and toe is lower.
		/// </summary>
		static float SoleHeight(LegPlacement.Leg leg) =>
			Mathf.Min(leg.foot.TransformPoint(leg.heelLocal).y, leg.toe.TransformPoint(leg.toeLocal).y);

		/// <summary>Which feet are planted on the ground this frame, by motion and by where the blend stands.</summary>
		void ApplyLabGroundContacts(float dt)
		{
			if (labShown == null)
				return;

			var step = LabPaused ? 0f : dt;
			var motionId = labMotion?.Id ?? "idle";
			var viewer = LabViewerWorldPosition();
			var legs = labShown.Legs;

			if (legs != null)
			{
				legs.LimitWalkTurnout = string.Equals(motionId, "walk", StringComparison.OrdinalIgnoreCase);
				legs.GroundBothFeetToFloor = false;
			}

			if (labTestContactLeft >= 0f)
			{
				legs?.Solve(step, labTestContactLeft, labTestContactRight, 1f, 0f, 1f);
				SolveLabContactsWithViewer(viewer);
				return;
			}

			if (legs != null)
			{
				legs.SetTransitionStepLift(0f, 0f);

				// A planted foot rides along with the moving ground.
				if (Mathf.Abs(labTreadDelta) > 1e-6f && !IsLabGait(motionId))
				{
					var carried = Vector3.back * labTreadDelta;
					legs.left.lockPoint += carried;
					legs.right.lockPoint += carried;
				}
			}

			var fieldwork = IsStandingFieldwork(motionId);

			if (labFade < 1f && legs != null)
			{
				var from = UsesLabLegPlacement(labFadeFrom) ? 1f : 0f;
				var to = UsesLabLegPlacement(labFadeTo) | fieldwork ? 1f : 0f;

				// This path runs only when exactly one side of the fade uses leg placement. The
				// leg weight follows the blend from one side to the other.
				if (Mathf.Abs(from - to) > 0.5f)
				{
					var blend = labInertializer != null ? labInertializer.BlendAlpha
						: CharacterTransitionCurve.EvaluateEase(labFade, labFadeFrom, labFadeTo);
					var weight = Mathf.Lerp(from, to, blend);

					// Coming out of a sit, both feet are pressed to the floor at full weight.
					if (labFadeFrom == CharacterMotionKind.Sit && to > 0.5f)
					{
						legs.GroundBothFeetToFloor = true;
						weight = 1f;
					}
					else if (labFadeFrom == default && labFadeTo == CharacterMotionKind.Sit)
					{
						var origin = pivot != null ? pivot.position : Origin;
						var heelL = legs.left.foot.TransformPoint(legs.left.heelLocal).y - origin.y - legs.Floor;
						var heelR = legs.right.foot.TransformPoint(legs.right.heelLocal).y - origin.y - legs.Floor;
						var through = Mathf.Clamp01((labFade - 0.12f) / 0.72f);
						var lift = through > 0f && through < 1f ? Mathf.Sin(through * Mathf.PI) * 0.055f : 0f;
						var liftL = heelL < 0.045f ? lift : 0f;
						var liftR = heelR < 0.045f && liftL <= 0.0001f ? lift : 0f;
						legs.SetTransitionStepLift(liftL, liftR);
						weight = labFade < 0.84f ? 1f : Mathf.Clamp01((1f - labFade) / 0.16f);
					}

					if (weight > 0.0001f)
						legs.Solve(step, 0f, 0f, 1f, 0f, weight);

					labShown.ApplyHandContacts(motionId, step, viewer);
					return;
				}
			}

			if (fieldwork && legs != null)
			{
				var length = labClip != null ? Mathf.Max(labClip.length, 0.01f) : 1f;
				var phase = Mathf.Repeat(labClipTime / length, 1f);
				float left, right;

				// Contact comes from the motion's curves when it has them, otherwise from whether
				// each sole is within 9.5 cm of the floor.
				if (labMotion != null && labMotion.HasContactCurves)
				{
					CastCharacterRig.EvaluateFootContacts(labMotion, phase, out left, out right);
				}
				else
				{
					var floor = labShown.ClipRoot.position.y + legs.Floor;
					left = SoleHeight(legs.left) - floor < 0.095f ? 1f : 0f;
					right = SoleHeight(legs.right) - floor < 0.095f ? 1f : 0f;
				}

				// At least one foot stays down: the lower one.
				if (left < 0.5f && right < 0.5f)
				{
					var floor = labShown.ClipRoot.position.y + legs.Floor;

					if (SoleHeight(legs.left) - floor <= SoleHeight(legs.right) - floor)
						left = 1f;
					else
						right = 1f;
				}

				// While still fading in, neither foot is locked, so the feet follow the blend.
				if (labFade < 0.99f)
				{
					left = 0f;
					right = 0f;
				}

				ActiveContactLeft = left;
				ActiveContactRight = right;
				legs.Solve(step, left, right, 1f, 0f, 1f);
				SolveLabContactsWithViewer(viewer);
				return;
			}

			// A settled idle plants both feet and lets the idle flourish lift or shift a foot; in
			// every other case the flourish offsets are cleared.
			var settledIdle = labFade >= 0.99f && string.Equals(motionId, "idle", StringComparison.OrdinalIgnoreCase);

			if (legs != null)
			{
				if (settledIdle && labShown.SecondaryMotion != null)
				{
					var secondary = labShown.SecondaryMotion;
					legs.SetFlourishFoot(secondary.FlourishLeftFootLiftMeters, secondary.FlourishLeftFootOffsetWorld,
						secondary.FlourishRightFootLiftMeters, secondary.FlourishRightFootOffsetWorld);
				}
				else
				{
					legs.SetFlourishFoot(0f, Vector3.zero, 0f, Vector3.zero);
				}
			}

			if (settledIdle && legs != null)
			{
				ActiveContactLeft = 1f;
				ActiveContactRight = 1f;
				legs.Solve(step, 1f, 1f, 1f, 0f, 1f);
				labShown.ApplyHandContacts(motionId, step, viewer);
				return;
			}

			if (labFade < 0.99f && legs != null && string.Equals(motionId, "idle", StringComparison.OrdinalIgnoreCase)
				&& CharacterTransitionCurve.IsLocomotion(labFadeFrom))
			{
				var origin = pivot != null ? pivot.position : Origin;
				var heelL = legs.left.foot.TransformPoint(legs.left.heelLocal).y - origin.y - legs.Floor;
				var heelR = legs.right.foot.TransformPoint(legs.right.heelLocal).y - origin.y - legs.Floor;
				// Fading from a gait into idle, a foot plants if it was already planted, if its
				// heel is within 4.5 cm, or once the fade passes 0.65.
				var left = legs.left.planted || heelL < 0.045f || labFade >= 0.65f ? 1f : 0f;
				var right = legs.right.planted || heelR < 0.045f || labFade >= 0.65f ? 1f : 0f;
				ActiveContactLeft = left;
				ActiveContactRight = right;
				legs.Solve(step, left, right, 1f, 0f, 1f);
				labShown.ApplyHandContacts(motionId, step, viewer);
				return;
			}

			ActiveContactLeft = 0f;
			ActiveContactRight = 0f;

			// Gait contacts need a measured stride and a moving treadmill; under a test ground
			// they fall through to the rig's own contacts.
			if (labStride.Valid && IsLabGait(motionId) && legs != null && LabGroundMoves)
			{
				ApplyLabGaitContacts(step);
				labShown.ApplyHandContacts(motionId, step, viewer);
				return;
			}

			labShown.ApplyGroundContacts(motionId, step, 0f, 0f, viewer);
		}

		/// <summary>A gait's feet plant by the measured stride; on steps the treadmill is nudged so feet land on treads.</summary>
		void ApplyLabGaitContacts(float dt)
		{
			var legs = labShown.Legs;
			var carried = Vector3.back * labTreadDelta;
			legs.left.lockPoint += carried;
			legs.right.lockPoint += carried;
			var origin = pivot != null ? pivot.position : Origin;

			if (labFade < 0.99f)
			{
				if (!TransitionFootLockEnabled)
				{
					ActiveContactLeft = 0f;
					ActiveContactRight = 0f;
					legs.Solve(dt, 0f, 0f, 1f, 0f, 1f);
					SetLabSlopeCue(legs);
					return;
				}

				// Lock-in is a smoothstep from fade 0.25 to 0.80. Example: fade 0.525 gives 0.5.
				// Before it starts, only feet already planted with heels under 6.5 cm stay down;
				// after, stride timing rules, but any heel above 8.5 cm is freed.
				var lockIn = Mathf.Clamp01((labFade - 0.25f) / 0.55f);
				lockIn = lockIn * lockIn * (3f - 2f * lockIn);
				var heelL = legs.left.foot.TransformPoint(legs.left.heelLocal).y - origin.y - legs.Floor;
				var heelR = legs.right.foot.TransformPoint(legs.right.heelLocal).y - origin.y - legs.Floor;
				var left = 0f;
				var right = 0f;

				if (lockIn > 0.0001f)
				{
					left = GaitFoot(legs.left, labStride.PlantL, labStride.LiftL, origin, ref labLandErrL);
					right = GaitFoot(legs.right, labStride.PlantR, labStride.LiftR, origin, ref labLandErrR);

					if (heelL > 0.085f)
						left = 0f;

					if (heelR > 0.085f)
						right = 0f;
				}
				else
				{
					if (legs.left.planted && heelL < 0.065f)
						left = 1f;

					if (legs.right.planted && heelR < 0.065f)
						right = 1f;
				}

				ActiveContactLeft = left;
				ActiveContactRight = right;
				legs.Solve(dt, left, right, 1f, 0f, 1f);
				SetLabSlopeCue(legs);
				return;
			}

			var plantedL = GaitFoot(legs.left, labStride.PlantL, labStride.LiftL, origin, ref labLandErrL);
			var plantedR = GaitFoot(legs.right, labStride.PlantR, labStride.LiftR, origin, ref labLandErrR);
			ActiveContactLeft = plantedL;
			ActiveContactRight = plantedR;

			if (!float.IsNaN(labLandErrL) && !float.IsNaN(labLandErrR) && (labGroundId == "step" || labGroundId == "step_down"))
			{
				var half = labTread.Run * 0.5f;
				// The right error is shifted by whole tread runs to the value nearest the left
				// one, and the two are averaged. Example: run 0.3, left 0.04, right 0.02 gives a
				// shift of 0.03. Left 0.02 and right 0.28 read as -0.02 and cancel to zero. Shifts
				// under 5 mm are ignored.
				var nearR = labLandErrL + Mathf.Repeat(labLandErrR - labLandErrL + half, labTread.Run) - half;
				var shift = (labLandErrL + nearR) * 0.5f;

				if (Mathf.Abs(shift) > 0.005f)
				{
					labTread.ShiftPhase(shift);
					labLandErrL -= shift;
					labLandErrR -= shift;
				}
			}

			legs.Solve(dt, plantedL, plantedR, 1f, 0f, 1f);
			SetLabSlopeCue(legs);
		}

		/// <summary>
		/// Passes the steeper of the slope ahead and the slope under the feet, keeping its sign,
		/// along with the side slope.
		/// </summary>
		void SetLabSlopeCue(LegPlacement legs) =>
			labShown.SecondaryMotion?.SetTerrainSlopeCue(
				Mathf.Abs(legs.AppliedAheadSlopeDeg) > Mathf.Abs(legs.AppliedSlopeDeg) ? legs.AppliedAheadSlopeDeg : legs.AppliedSlopeDeg,
				legs.AppliedSideSlopeDeg);

		/// <summary>Whether a foot is in its stance now, recording its landing error as it plants.</summary>
		float GaitFoot(LegPlacement.Leg leg, float plant, float lift, Vector3 origin, ref float landingError)
		{
			var heel = leg.foot.TransformPoint(leg.heelLocal);
			var toe = leg.toe.TransformPoint(leg.toeLocal);
			var length = labStride.Length;
			var since = Mathf.Repeat(labSampleT - plant, length);
			var down = since < Mathf.Repeat(lift - plant, length);
			// How far ahead the foot must reach: the gap to the stride's landing depth plus the
			// ground still to pass before the cycle ends, never negative.
			leg.landAhead = Mathf.Max(0f, labStride.LandingZ - (heel.z - origin.z) + labStride.Speed * (length - since));

			if (down && !leg.planted)
				landingError = labTread.LandingError((heel.z + toe.z) * 0.5f - origin.z);

			return down ? 1f : 0f;
		}

		/// <summary>
		/// Winks come from the secondary motion unless a test override is set. Idle flourishes set
		/// a matching face: a smile for wave and wink, a raised brow for salute, a furrowed brow
		/// for a head scratch. Pausing clears passing blinks and glances before focus is applied.
		/// </summary>
		void ApplyLabFocus(float dt)
		{
			if (labShown == null)
				return;

			if (labShown.FocusRig != null && labShown.SecondaryMotion != null)
			{
				var secondary = labShown.SecondaryMotion;
				var blink = labBlinkOverrideForTest;
				labShown.FocusRig.SetWink(blink ?? secondary.CurrentWinkLeftWeight, blink ?? secondary.CurrentWinkRightWeight);
				var weight = secondary.CurrentIdleFlourishWeight;

				switch (secondary.CurrentIdleFlourish)
				{
					case IdleFlourishKind.Wave:
						labShown.FocusRig.SetExternalEmote(FacialEmoteKind.SlightSmile, weight * 0.95f);
						break;
					case IdleFlourishKind.Wink:
						labShown.FocusRig.SetExternalEmote(FacialEmoteKind.SlightSmile, weight * 0.85f);
						break;
					case IdleFlourishKind.Salute:
						labShown.FocusRig.SetExternalEmote(FacialEmoteKind.BrowRaise, weight * 0.55f);
						break;
					case IdleFlourishKind.ScratchBackOfHead:
						labShown.FocusRig.SetExternalEmote(FacialEmoteKind.BrowFurrow, weight * 0.8f);
						break;
					default:
						labShown.FocusRig.SetExternalEmote(FacialEmoteKind.None, 0f);
						break;
				}
			}

			if (LabPaused)
				labShown.FocusRig?.ClearTransientBlinkAndGlance();

			labShown.ApplyFocus(dt, LabViewerWorldPosition(), labMotion);
		}

		/// <summary>The head leans with the wind, on two mixed gust rhythms.</summary>
		void ApplyLabWindSway(float dt)
		{
			if (labShown == null || labWindLevel <= 0.01f)
				return;

			labWindTime += LabPaused ? 0f : dt;
			var gust = Mathf.Sin(labWindTime * 2.1f) * 0.65f + Mathf.Sin(labWindTime * 4.7f + 1.2f) * 0.35f;
			var lean = (0.45f + 0.55f * gust) * labWindLevel * 1.15f;

			if (labShown.Head != null)
				labShown.Head.localRotation = labShown.Head.localRotation * Quaternion.Euler(lean * 0.45f, 0f, -lean * 0.85f);
		}

		/// <summary>
		/// Made once. It prefers the lab ground shader and falls back to URP Lit. Triangles are
		/// fixed here for the 57 × 57 grid, 18,816 indices; SyncLabGroundVisual fills the vertices.
		/// </summary>
		void EnsureLabGroundPlinth()
		{
			if (labGroundObj != null)
				return;

			if (labGroundShader is null)
				labGroundShader = Resources.Load<Shader>("Characters/CharacterLabGround");

			var shader = labGroundShader ?? Shader.Find("Universal Render Pipeline/Lit");

			if (shader == null)
				return;

			labGroundMat = new Material(shader) { name = "Character lab uneven ground", hideFlags = HideFlags.DontSave };
			labGroundMesh = new Mesh { name = "Character lab uneven ground mesh", hideFlags = HideFlags.DontSave };

			var rows = GroundGridN + 1;
			var count = rows * rows;
			labGroundVerts = new Vector3[count];
			labGroundNormals = new Vector3[count];
			labGroundColors = new Color[count];
			labGroundUvs = new Vector2[count];
			labGroundTris = new int[GroundGridN * GroundGridN * 6];

			var t = 0;

			for (int row = 0; row < GroundGridN; row++)
			{
				for (int column = 0; column < GroundGridN; column++)
				{
					var a = row * rows + column;
					var b = a + 1;
					var c = a + rows;
					var d = c + 1;
					labGroundTris[t++] = a;
					labGroundTris[t++] = c;
					labGroundTris[t++] = b;
					labGroundTris[t++] = b;
					labGroundTris[t++] = c;
					labGroundTris[t++] = d;
				}
			}

			labGroundObj = new GameObject("Lab uneven ground") { layer = Layer };
			labGroundObj.transform.SetParent(transform, false);
			labGroundObj.transform.localPosition = Vector3.zero;
			labGroundObj.AddComponent<MeshFilter>().sharedMesh = labGroundMesh;

			var drawn = labGroundObj.AddComponent<MeshRenderer>();
			drawn.sharedMaterial = labGroundMat;
			drawn.shadowCastingMode = ShadowCastingMode.Off;
			drawn.receiveShadows = false;
			drawn.lightProbeUsage = LightProbeUsage.Off;
			drawn.reflectionProbeUsage = ReflectionProbeUsage.Off;
			drawn.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
			labGroundDirty = true;
		}

		/// <summary>
		/// Flat ground shows the floor shadow; any other ground a round, soft-edged mesh that follows its
		/// height and scrolls with the treadmill.
		/// </summary>
		void SyncLabGroundVisual()
		{
			var shaped = !string.Equals(labGroundId, "flat", StringComparison.Ordinal);

			if (floorObject != null && floorObject.activeSelf == shaped)
				floorObject.SetActive(!shaped);

			if (!shaped)
			{
				if (labGroundObj != null && labGroundObj.activeSelf)
					labGroundObj.SetActive(false);

				return;
			}

			EnsureLabGroundPlinth();

			if (labGroundObj == null || labGroundMesh == null)
				return;

			if (!labGroundObj.activeSelf)
				labGroundObj.SetActive(true);

			var offset = labTread.Offset;

			if (labGroundMat != null)
				labGroundMat.SetVector(GroundScrollId, new Vector4(0f, offset, 0f, 0f));

			if (!labGroundDirty && offset == labGroundDrawnOffset)
				return;

			var rebuild = labGroundDirty;
			labGroundDirty = false;
			labGroundDrawnOffset = offset;

			var stepped = labGroundId == "step" || labGroundId == "step_down";
			var riser = new Color(0.27f, 0.26f, 0.25f, 1f);
			var rows = GroundGridN + 1;
			var dirt = new Color(0.42f, 0.31f, 0.22f, 1f);
			var grass = new Color(0.37f, 0.44f, 0.26f, 1f);
			var stone = new Color(0.38f, 0.37f, 0.36f, 1f);

			for (int row = 0; row < rows; row++)
			{
				var v = row / (float)GroundGridN * 2f - 1f;

				for (int column = 0; column < rows; column++)
				{
					var u = column / (float)GroundGridN * 2f - 1f;

					// The square grid mapped onto a disc.
					var discX = u * Mathf.Sqrt(Mathf.Max(0f, 1f - 0.5f * v * v));
					var discZ = v * Mathf.Sqrt(Mathf.Max(0f, 1f - 0.5f * u * u));
					var x = discX * GroundPlinthRadius;
					var z = discZ * GroundPlinthRadius;
					var radial = Mathf.Clamp01(Mathf.Sqrt(discX * discX + discZ * discZ));
					var height = LabGroundOffset(x, z);
					// Beyond 88 % of the radius the ground fades to clear and sinks, up to 11 cm
					// at the rim.
					var edge = Mathf.Clamp01((radial - 0.88f) / 0.12f);
					var sink = edge * edge * 0.11f;
					var index = row * rows + column;

					labGroundVerts[index] = new Vector3(x, height - sink, z);
					labGroundUvs[index] = new Vector2(discX * 0.5f + 0.5f, discZ * 0.5f + 0.5f);

					Color colour;

					// Steps shade toward the riser colour by the treadmill's riser share at that
					// depth. Other ground goes from dirt to grass over heights -0.12 to 0.12, and
					// uneven ground adds scrolling stone mottling.
					if (stepped)
					{
						colour = Color.Lerp(stone, riser, labTread.RiserShare(z));
					}
					else
					{
						colour = Color.Lerp(dirt, grass, Mathf.Clamp01((height + 0.12f) / 0.24f));

						if (string.Equals(labGroundId, "uneven", StringComparison.Ordinal))
						{
							var mottle = Mathf.Clamp01(Mathf.Sin(x * 6f) * Mathf.Cos((z + offset) * 6f) * 0.5f + 0.35f);
							colour = Color.Lerp(colour, stone, mottle * 0.38f);
						}
					}

					colour.a = 1f - edge;
					labGroundColors[index] = colour;
				}
			}

			if (rebuild)
			{
				labGroundMesh.Clear(true);
				labGroundMesh.vertices = labGroundVerts;
				labGroundMesh.uv = labGroundUvs;
				labGroundMesh.colors = labGroundColors;
				labGroundMesh.triangles = labGroundTris;
			}
			else
			{
				labGroundMesh.SetVertices(labGroundVerts);
				labGroundMesh.SetColors(labGroundColors);
			}

			labGroundMesh.RecalculateNormals();
			labGroundMesh.RecalculateBounds();
		}

		/// <summary>
		/// A 3.6 m box, 3 m above the stage, emitting thin streaks. They have no start speed, so
		/// velocity over lifetime does all the falling: at 7.5 m/s for 0.55 s they fall about 4.1
		/// m, ending about a metre below the floor. Emission starts at zero.
		/// </summary>
		void EnsureLabRainSystem()
		{
			if (labRainSystem != null)
				return;

			labRainObj = new GameObject("Lab rain streaks") { layer = Layer };
			labRainObj.transform.SetParent(transform, false);
			labRainObj.transform.localPosition = new Vector3(0f, 3f, 0f);
			labRainSystem = labRainObj.AddComponent<ParticleSystem>();

			var main = labRainSystem.main;
			main.loop = true;
			main.startLifetime = 0.55f;
			main.startSpeed = 0f;
			main.startSize3D = true;
			main.startSizeX = 0.008f;
			main.startSizeY = new ParticleSystem.MinMaxCurve(0.22f, 0.42f);
			main.startSizeZ = 0.008f;
			main.startColor = new Color(0.84f, 0.9f, 1f, 0.42f);
			main.maxParticles = 1600;
			main.simulationSpace = ParticleSystemSimulationSpace.Local;
			main.gravityModifier = 0f;
			main.playOnAwake = false;

			var shape = labRainSystem.shape;
			shape.shapeType = ParticleSystemShapeType.Box;
			shape.scale = new Vector3(3.6f, 0.35f, 3.6f);

			var velocity = labRainSystem.velocityOverLifetime;
			velocity.enabled = true;
			velocity.space = ParticleSystemSimulationSpace.Local;
			velocity.x = new ParticleSystem.MinMaxCurve(-1.2f);
			velocity.y = new ParticleSystem.MinMaxCurve(-7.5f);
			velocity.z = new ParticleSystem.MinMaxCurve(-0.8f);

			var emission = labRainSystem.emission;
			emission.rateOverTime = 0f;

			var streaks = labRainSystem.GetComponent<ParticleSystemRenderer>();
			streaks.renderMode = ParticleSystemRenderMode.Stretch;
			streaks.velocityScale = 0.045f;
			streaks.lengthScale = 1f;
			streaks.shadowCastingMode = ShadowCastingMode.Off;
			streaks.receiveShadows = false;

			// A transparent URP unlit particle material with alpha blending and no depth writes.
			// Without the shader the renderer keeps its default material.
			var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");

			if (shader != null)
			{
				labRainMat = new Material(shader) { name = "Character lab rain", hideFlags = HideFlags.DontSave };
				labRainMat.SetFloat("_Surface", 1f);
				labRainMat.SetFloat("_Blend", 0f);
				labRainMat.SetOverrideTag("RenderType", "Transparent");
				labRainMat.renderQueue = 3000;
				labRainMat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
				labRainMat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
				labRainMat.SetInt("_ZWrite", 0);
				labRainMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
				labRainMat.color = new Color(0.84f, 0.9f, 1f, 0.42f);
				streaks.sharedMaterial = labRainMat;
			}
		}

		/// <summary>
		/// Off: zeroes the emission rate, then stops and clears. On: 1400 per second in a storm,
		/// else 820, with a sideways drift of 0.65 + 1.45·wind. Example: wind 0.95 drifts 2.03
		/// across and 1.12 back. Rate and drift are written only when they change.
		/// </summary>
		void UpdateLabRainEmitter(bool prewarmIfStarting)
		{
			if (!labRainFx)
			{
				if (labRainSystem != null)
				{
					if (labRainRateApplied != 0f)
					{
						var off = labRainSystem.emission;
						off.rateOverTime = 0f;
						labRainRateApplied = 0f;
					}

					labRainSystem.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
				}

				return;
			}

			EnsureLabRainSystem();

			if (labRainSystem == null)
				return;

			var storm = string.Equals(labWeatherId, "storm", StringComparison.Ordinal);
			var rate = storm ? 1400f : 820f;

			if (!Mathf.Approximately(rate, labRainRateApplied))
			{
				var emission = labRainSystem.emission;
				emission.rateOverTime = rate;
				labRainRateApplied = rate;
			}

			if (!Mathf.Approximately(labWindLevel, labRainWindApplied))
			{
				var velocity = labRainSystem.velocityOverLifetime;
				var drift = 0.65f + labWindLevel * 1.45f;
				velocity.x = new ParticleSystem.MinMaxCurve(-drift);
				velocity.y = new ParticleSystem.MinMaxCurve(storm ? -9.5f : -7.5f);
				velocity.z = new ParticleSystem.MinMaxCurve(-drift * 0.55f);
				labRainWindApplied = labWindLevel;
			}

			if (!labRainSystem.isPlaying)
			{
				labRainSystem.Play();

				// Prewarming runs one particle lifetime so the rain is already full on its first
				// frame.
				if (prewarmIfStarting)
					labRainSystem.Simulate(0.55f, false, false, false);
			}
		}

		/// <summary>
		/// In batch mode particles are advanced here by hand, and not at all while paused.
		/// </summary>
		void StepLabRain(float dt)
		{
			if (!labRainFx || labRainSystem == null)
				return;

			var step = LabPaused ? 0f : dt;

			// Batch mode does not advance particles on its own.
			if (Application.isBatchMode && step > 0f)
				labRainSystem.Simulate(step, false, false, false);
		}

		/// <summary>The backdrop and floor colours of the lighting, greyed toward the rain's sky in wet weather.</summary>
		void ApplyLabAtmosphere()
		{
			if (backdrop == null)
				return;

			Color top, bottom, glow, floorShade;

			switch (labLightingId)
			{
				case "overcast":
					top = new Color(0.64f, 0.69f, 0.74f, 1f);
					bottom = new Color(0.54f, 0.57f, 0.59f, 1f);
					glow = new Color(0.74f, 0.78f, 0.82f, 1f);
					floorShade = new Color(0.68f, 0.69f, 0.7f, 1f);
					break;
				case "dusk":
					top = new Color(0.36f, 0.35f, 0.5f, 1f);
					bottom = new Color(0.7f, 0.47f, 0.36f, 1f);
					glow = new Color(0.92f, 0.65f, 0.43f, 1f);
					floorShade = new Color(0.46f, 0.42f, 0.46f, 1f);
					break;
				case "shade":
					top = new Color(0.34f, 0.44f, 0.36f, 1f);
					bottom = new Color(0.24f, 0.3f, 0.23f, 1f);
					glow = new Color(0.45f, 0.54f, 0.44f, 1f);
					floorShade = new Color(0.52f, 0.56f, 0.5f, 1f);
					break;
				case "night":
					top = new Color(0.07f, 0.1f, 0.18f, 1f);
					bottom = new Color(0.05f, 0.07f, 0.13f, 1f);
					glow = new Color(0.14f, 0.19f, 0.3f, 1f);
					floorShade = new Color(0.3f, 0.34f, 0.44f, 1f);
					break;
				default:
					top = new Color(0.86f, 0.85f, 0.8f, 1f);
					bottom = new Color(0.7f, 0.69f, 0.63f, 1f);
					glow = new Color(0.95f, 0.93f, 0.88f, 1f);
					floorShade = new Color(0.55f, 0.53f, 0.5f, 1f);
					break;
			}

			var grey = string.Equals(labWeatherId, "storm", StringComparison.Ordinal) ? 0.28f
				: string.Equals(labWeatherId, "rain", StringComparison.Ordinal) ? 0.16f : 0f;

			if (grey > 0f && !string.Equals(labLightingId, "night", StringComparison.Ordinal))
			{
				var rainSky = new Color(0.38f, 0.43f, 0.49f, 1f);
				top = Color.Lerp(top, rainSky, grey);
				bottom = Color.Lerp(bottom, rainSky * 0.85f, grey);
				glow = Color.Lerp(glow, rainSky * 1.12f, grey);
			}

			backdrop.SetColor(BackdropTopId, top);
			backdrop.SetColor(BackdropBottomId, bottom);
			backdrop.SetColor(BackdropGlowId, glow);

			if (floorShadow != null)
				floorShadow.SetColor(FloorShadeId, floorShade);
		}

		/// <summary>The lab's key, fill, rim, sky and ground for its lighting, dimmed and cooled by wet weather.</summary>
		void SetLabLights()
		{
			Vector3 keyDir, fillDir, rimDir;
			Vector4 keyColor, fillColor, rimColor, skyColor, groundColor;

			switch (labLightingId)
			{
				case "overcast":
					keyDir = new Vector3(0.28f, 0.88f, 0.38f).normalized;
					keyColor = new Vector4(0.52f, 0.56f, 0.62f, 1f);
					fillDir = new Vector3(-0.68f, 0.35f, 0.64f).normalized;
					fillColor = new Vector4(0.46f, 0.5f, 0.56f, 1f);
					rimDir = new Vector3(-0.44f, 0.52f, -0.73f).normalized;
					rimColor = new Vector4(0.32f, 0.36f, 0.42f, 1f);
					skyColor = new Vector4(0.62f, 0.66f, 0.72f, 1f);
					groundColor = new Vector4(0.25f, 0.26f, 0.25f, 1f);
					break;
				case "dusk":
					keyDir = new Vector3(0.86f, 0.24f, 0.44f).normalized;
					keyColor = new Vector4(1.75f, 1.04f, 0.56f, 1f);
					fillDir = new Vector3(-0.74f, 0.34f, 0.58f).normalized;
					fillColor = new Vector4(0.24f, 0.3f, 0.48f, 1f);
					rimDir = new Vector3(-0.56f, 0.38f, -0.74f).normalized;
					rimColor = new Vector4(0.95f, 0.58f, 0.34f, 1f);
					skyColor = new Vector4(0.32f, 0.28f, 0.42f, 1f);
					groundColor = new Vector4(0.2f, 0.14f, 0.12f, 1f);
					break;
				case "shade":
					keyDir = new Vector3(0.44f, 0.78f, 0.44f).normalized;
					keyColor = new Vector4(0.38f, 0.44f, 0.36f, 1f);
					fillDir = new Vector3(-0.7f, 0.28f, 0.66f).normalized;
					fillColor = new Vector4(0.26f, 0.35f, 0.28f, 1f);
					rimDir = new Vector3(-0.48f, 0.46f, -0.74f).normalized;
					rimColor = new Vector4(0.28f, 0.34f, 0.28f, 1f);
					skyColor = new Vector4(0.36f, 0.45f, 0.38f, 1f);
					groundColor = new Vector4(0.18f, 0.22f, 0.15f, 1f);
					break;
				case "night":
					keyDir = new Vector3(-0.42f, 0.74f, 0.52f).normalized;
					keyColor = new Vector4(0.22f, 0.29f, 0.44f, 1f);
					fillDir = new Vector3(0.68f, 0.26f, 0.68f).normalized;
					fillColor = new Vector4(0.06f, 0.09f, 0.15f, 1f);
					rimDir = new Vector3(0.48f, 0.46f, -0.74f).normalized;
					rimColor = new Vector4(0.26f, 0.34f, 0.52f, 1f);
					skyColor = new Vector4(0.08f, 0.11f, 0.19f, 1f);
					groundColor = new Vector4(0.04f, 0.05f, 0.08f, 1f);
					break;
				default:
					keyDir = new Vector3(0.52f, 0.68f, 0.52f).normalized;
					keyColor = new Vector4(1.68f, 1.62f, 1.52f, 1f);
					fillDir = new Vector3(-0.72f, 0.28f, 0.6f).normalized;
					fillColor = new Vector4(0.34f, 0.38f, 0.44f, 1f);
					rimDir = new Vector3(-0.48f, 0.46f, -0.74f).normalized;
					rimColor = new Vector4(0.54f, 0.52f, 0.49f, 1f);
					skyColor = new Vector4(0.38f, 0.42f, 0.48f, 1f);
					groundColor = new Vector4(0.22f, 0.19f, 0.17f, 1f);
					break;
			}

			if (string.Equals(labWeatherId, "rain", StringComparison.Ordinal))
			{
				keyColor = new Vector4(keyColor.x * 0.78f, keyColor.y * 0.8f, keyColor.z * 0.84f, 1f);
				skyColor = new Vector4(skyColor.x * 1.12f, skyColor.y * 1.14f, skyColor.z * 1.18f, 1f);
			}
			else if (string.Equals(labWeatherId, "storm", StringComparison.Ordinal))
			{
				keyColor = new Vector4(keyColor.x * 0.58f, keyColor.y * 0.62f, keyColor.z * 0.7f, 1f);
				skyColor = new Vector4(skyColor.x * 1.16f, skyColor.y * 1.2f, skyColor.z * 1.28f, 1f);
			}

			labActiveKeyDir = keyDir;
			Shader.SetGlobalVector(KeyDir, keyDir);
			Shader.SetGlobalVector(KeyColor, keyColor);
			Shader.SetGlobalVector(FillDir, fillDir);
			Shader.SetGlobalVector(FillColor, fillColor);
			Shader.SetGlobalVector(RimDir, rimDir);
			Shader.SetGlobalVector(RimColor, rimColor);
			Shader.SetGlobalVector(SkyColor, skyColor);
			Shader.SetGlobalVector(GroundColor, groundColor);
			Shader.SetGlobalFloat(LabWetId, labWetness);

			// In the lab the crown is 14 cm straight up from the head, in world space.
			if (labShown?.Head != null)
				Shader.SetGlobalVector(Crown, labShown.Head.position + Vector3.up * 0.14f);

			Shader.SetGlobalVector(Facing, new Vector4(pivot.forward.x, pivot.forward.y, pivot.forward.z, 1f));
		}

		/// <summary>
		/// Destroy while playing, DestroyImmediate otherwise, where deferred destruction would not
		/// run.
		/// </summary>
		static void DestroyLabObject(UnityEngine.Object obj)
		{
			if (obj == null)
				return;

			if (Application.isPlaying)
				Destroy(obj);
			else
				DestroyImmediate(obj);
		}

		/// <summary>
		/// Destroys the ground, the rain and their materials, disposes every cached rig and the
		/// prop rig, and clears downloads, caches and the shown member.
		/// </summary>
		void DestroyLab()
		{
			Shader.SetGlobalFloat(LabWetId, 0f);
			DestroyLabObject(labGroundObj);
			labGroundObj = null;
			DestroyLabObject(labGroundMesh);
			labGroundMesh = null;
			DestroyLabObject(labGroundMat);
			labGroundMat = null;
			DestroyLabObject(labRainObj);
			labRainObj = null;
			labRainSystem = null;
			DestroyLabObject(labRainMat);
			labRainMat = null;
			labFetches.Clear();
			labPendingInfo = null;
			labChosenInfo = null;

			foreach (var rig in labModels.Values)
				rig?.Dispose();

			labModels.Clear();
			labInertializers.Clear();
			labHandGrips.Clear();
			labInertializer = null;
			labPropRig?.Dispose();
			labPropRig = null;
			labClipCache.Clear();
			labShown = null;
		}

		public void DisposeLabForTest()
		{
			DestroyLab();
		}

		/// <summary>
		/// Runs Awake by hand when the camera has not been made yet.
		/// </summary>
		public void InitLabForTest()
		{
			if (view == null)
				Awake();
		}

		/// <summary>
		/// One full lab frame, polling and render setup included, with forced contacts off.
		/// </summary>
		public void StepLabForTest(float dt)
		{
			labTestContactLeft = -1f;
			labTestContactRight = -1f;
			LateUpdateLab(dt);
		}

		/// <summary>
		/// One lab step without polling or touching the camera's enabled state or texture.
		/// </summary>
		public void StepLabNoRenderForTest(float dt)
		{
			labTestContactLeft = -1f;
			labTestContactRight = -1f;
			StepLabUpdate(dt);
		}

		/// <summary>
		/// Forces both foot contacts for one frame. The finally clears them even if the step
		/// throws, so later frames never inherit them.
		/// </summary>
		public void StepLabWithContactsForTest(float dt, float contactLeft, float contactRight)
		{
			labTestContactLeft = contactLeft;
			labTestContactRight = contactRight;

			try
			{
				LateUpdateLab(dt);
			}
			finally
			{
				labTestContactLeft = -1f;
				labTestContactRight = -1f;
			}
		}

		/// <summary>
		/// A black background and studio lights off on both the rig and the props. Turning it off
		/// restores the normal background colour.
		/// </summary>
		public void SetLabNightCheck(bool night)
		{
			if (view != null)
				view.backgroundColor = night ? Color.black : new Color(0.78f, 0.77f, 0.72f);

			labShown?.SetStudioLight(!night);
			labPropRig?.SetStudioLight(!night);
		}

		#endregion

		/// <summary>
		/// One saved-character model as Load set it up. Bones lists every transform under the root,
		/// and Clips is keyed by clip name.
		/// </summary>
		sealed class Model
		{
			public string Sex;
			public GameObject Root;
			public Transform ClipRoot;
			public Transform Head;
			public SkinnedMeshRenderer[] Renderers;
			public Transform[] Bones;
			public float Height;
			public CharacterEyes Eyes;
			public readonly Dictionary<string, AnimationClip> Clips = new Dictionary<string, AnimationClip>();
		}

		/// <summary>A gait clip's measured stride.</summary>
		public struct LabStride
		{
			public bool Valid;
			public float Speed;
			public float Length;
			public float LandingTime;
			public float LandingZ;
			public float PlantL;
			public float LiftL;
			public float PlantR;
			public float LiftR;
			public int Steps;

			public float StepLength => Steps <= 0 ? 0f : Speed * Length / Steps;

			public float StepSeconds => Steps <= 0 ? 0f : Length / Steps;
		}

		/// <summary>
		/// Wrist, forearm and finger-base bones per hand. Any may be null when the rig lacks it.
		/// </summary>
		struct LabHandGripBones
		{
			public Transform rightForeArm;
			public Transform rightHand;
			public Transform rightMiddle1;
			public Transform rightIndex1;
			public Transform rightPinky1;
			public Transform leftForeArm;
			public Transform leftHand;
			public Transform leftMiddle1;
			public Transform leftIndex1;
			public Transform leftPinky1;
		}
	}
}
