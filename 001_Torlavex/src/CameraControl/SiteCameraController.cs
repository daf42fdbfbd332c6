/*
 * Drives the Unity camera of a site view in several modes. Each LateUpdate reads mouse, trackpad,
 * keys and touch and turns them into changes of one orbit state: Target, Distance with its
 * log-space zoom goal, Pitch and Yaw. It then steps the timed motions (follow, button turns,
 * glides, landings, guided tours, launches, flight height) and Apply places the transform from
 * that state. Aiming, the free photo camera and the glide back out of it each take over the whole
 * frame instead. The view-zoom lens narrows the field of view on top of any mode and publishes its
 * power to shaders. The host supplies the site through delegate fields. Automatic motions read and
 * write the same shared state, so input or a newer motion usually cancels them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using Torlavex.Ground;
using Torlavex.Play;
using Torlavex.Touch;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.CameraControl {
    /// <summary>
    /// The orbit mode keeps the eye at Distance from Target, turned by Yaw and tilted by Pitch.
    /// EyeLevel maps Distance to an eye weight that blends the pivot from Target toward standing
    /// eye height, so small distances behave like walking at eye level.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class SiteCameraController : MonoBehaviour, ISiteCamera, ITouchPress {
        // ----- Aiming ----------------------------------------------------------
        public const float AimFlightSeconds = 0.8f;

        /// <summary>
        /// aimOn holds from BeginAim until the return flight ends. aimLeaving marks that return
        /// flight, during which AimZoom ignores zoom requests.
        /// </summary>
        bool aimOn, aimLeaving;
        /// <summary>
        /// Seconds into the current aim flight. CameraAim.Ease(aimAge / AimFlightSeconds) gives the
        /// blend share.
        /// </summary>
        float aimAge;
        Vector3 aimEye;
        /// <summary>
        /// aimYaw and aimPitch are in degrees, wrapped and clamped by CameraAim. aimRestFov is the
        /// field of view to return to.
        /// </summary>
        float aimYaw, aimPitch, aimFov, aimRestFov;
        /// <summary>
        /// The pose each aim flight starts from, captured again when the return flight begins.
        /// </summary>
        Vector3 aimFromPosition;
        Quaternion aimFromRotation;
        float aimFromFov;
        /// <summary>
        /// The last lens power published while aiming. -1 makes the first aimed frame publish.
        /// </summary>
        float aimPublished = -1f;

        // The steering state set aside while aiming and given back afterwards.
        Vector3 heldTarget;
        /// <summary>
        /// heldLog keeps logTarget so an unfinished zoom goal survives the aim.
        /// </summary>
        float heldDistance, heldPitch, heldYaw, heldLog;

        /// <summary>
        /// Pitch clamps elsewhere take Min(PitchFloor, Pitch) and Max(MaxPitch, Pitch) as bounds,
        /// so a pitch already outside the range is not snapped back, only kept from going farther
        /// out.
        /// </summary>
        public const float MinDistance = 3f, MinPitch = 0.28f, MaxPitch = 1.32f;   // radians; yaw unbounded
        /// <summary>
        /// Spring frequency of the log-space zoom in StepZoom, and the rate of the double-tap focus
        /// slide. At 60 fps the slide covers 1 - exp(-10/60), about 15%, of the remaining gap per
        /// frame.
        /// </summary>
        const float ZoomFrequency = 10f;
        /// <summary>
        /// Pointer travel, summed as |dx| + |dy| in interface-scaled units, below which a release
        /// counts as a click rather than a drag.
        /// </summary>
        const float ClickSlop = 8f;
        /// <summary>
        /// Radians of yaw per scaled pixel of drag, also scaled by LensRate so a narrowed view
        /// turns more slowly.
        /// </summary>
        public const float DragTurn = 0.006f;
        public const float DragTilt = 0.004f;
        /// <summary>
        /// Radians per scroll unit when a scroll orbits instead of zooming.
        /// </summary>
        public const float ScrollTurn = 0.03f;
        public const float ScrollTilt = 0.02f;
        /// <summary>
        /// When set, EyeY uses this instead of GroundY to find standing height.
        /// </summary>
        [NonSerialized] public Func<float, float, float> StandY;
        public const float PanAreaMargin = 25f;
        /// <summary>
        /// A second polygon that MoveTarget keeps the target within FieldMargin of, and that
        /// LandingSpot uses to reject stand spots.
        /// </summary>
        [NonSerialized] public IReadOnlyList<Vector2> FieldArea;
        [NonSerialized] public float FieldMargin;

        /// <summary>
        /// Set when a touch begins where FingerTakenAt claims the finger. StepTouch then reports
        /// the gesture instead of panning or looking.
        /// </summary>
        bool fingerTaken;
        /// <summary>
        /// The orbit centre in Unity space. MoveTarget always resets its y to the ground height
        /// plus 4.
        /// </summary>
        public Vector3 Target;
        /// <summary>
        /// When larger than maxDistance, this raises Ceiling.
        /// </summary>
        [NonSerialized] public float EntryAllowance;
        /// <summary>
        /// logTarget is ln of the distance the zoom eases toward. logVelocity is the spring's rate.
        /// Code that writes Distance directly zeroes logVelocity and resyncs logTarget so StepZoom
        /// does not pull back.
        /// </summary>
        float logTarget, logVelocity;             // zoom eases exponentially in log space

        Vector2 lastPointer;
        /// <summary>
        /// Reset to zero on each button press. DragTurns and the click tests read it.
        /// </summary>
        float dragTravel;                         // pixels moved since the button went down
        Vector2 leftOrigin;                       // where the left button went down
        /// <summary>
        /// A world point a wheel zoom pulls the target toward while the zoom eases. Any turn or pan
        /// clears it.
        /// </summary>
        Vector3? zoomAnchor;

        /// <summary>
        /// A double tap lands only on a hex that spans at least this many points on screen
        /// (HexScreenPoints).
        /// </summary>
        public const float LandHexPoints = 64f;
        /// <summary>
        /// Chosen when a touch starts. While true, a one-finger pan is reported as TouchPaint
        /// instead of moving the camera.
        /// </summary>
        bool painting;
        /// <summary>
        /// Ground point a double tap slides the target toward each frame. Cleared within 0.5 units
        /// of it, or by any new touch.
        /// </summary>
        Vector3? focusGoal;
        Camera viewCamera;
        public const float EdgeTiltPerPoint = 0.006f;
        public const float EdgeRiseLogPerPoint = 0.008f;
        /// <summary>
        /// Chosen at each touch start: one finger looks around instead of grabbing the ground while
        /// aiming or near eye level.
        /// </summary>
        bool touchLooks;
        /// <summary>
        /// Chosen at the start of each scroll burst (a gap of more than 0.3 s), so the scroll mode
        /// does not flip while the camera moves through the LookWeight threshold.
        /// </summary>
        bool scrollLooks;
        /// <summary>
        /// Lets ScrollMoves.Keep keep the move kind chosen earlier in the burst.
        /// </summary>
        ScrollMove? scrollHeld;

        /// <summary>
        /// The lift, its easing length and its age. EyeLiftNow turns these into the height still
        /// added.
        /// </summary>
        float eyeLift, eyeLiftSeconds, eyeLiftAge;

        /// <summary>
        /// Asked every frame for the subject's position. Non-null means a follow is running.
        /// </summary>
        Func<Vector3?> follow;
        public const float FollowFrequency = 6f;
        /// <summary>
        /// followSpeed is the follow spring's velocity. followPivot.y is the pivot height it
        /// tracks. followBody is the subject's last position, which Apply looks at. followTan is
        /// the play-band offset as a tangent. followGap is how far the spring lags behind its goal.
        /// </summary>
        Vector3 followSpeed;
        Vector3 followPivot;
        Vector3 followBody;
        float followTan;
        float followGap;
        /// <summary>
        /// Smoothed velocity of the subject on the site plane, measured from animalLast each frame.
        /// It drives the lead.
        /// </summary>
        Vector2 animalVelocity;
        Vector2? animalLast;
        /// <summary>
        /// Set by any manual pan in the frame. LateUpdate reads it to drop automatic glides, then
        /// clears it.
        /// </summary>
        bool userPanned;
        /// <summary>
        /// Closest zoom while following. It raises ZoomFloor.
        /// </summary>
        public const float FollowClosest = 10f;
        public const float FollowPitch = 0.45f;
        public const float FollowKeyTilt = 0.9f;

        /// <summary>
        /// Button turns and tilts not yet applied. StepButtons spends them at a capped rate.
        /// </summary>
        float turnLeft, tiltLeft;

        /// <summary>
        /// Frame delta is capped here, so a stall moves springs and timers by at most 0.05 s.
        /// </summary>
        public const float MaxFrameSeconds = 0.05f;
        /// <summary>
        /// Two Space presses within this many seconds count as a double press.
        /// </summary>
        public const float DoublePressSeconds = 0.4f;
        public const float GlideShortest = 0.35f;
        public const float GlideLongest = 0.6f;
        public const float LandShortest = 0.8f;
        public const float LandLongest = 1.6f;
        /// <summary>
        /// The site point the queued glide moves add up from. It is reset only when a glide starts
        /// with the queue empty.
        /// </summary>
        Vector2 glideBase;
        /// <summary>
        /// The landing zoom eases ln Distance from landFrom toward ln MinDistance over
        /// landDuration. landSet is the log it last wrote, used to detect another zoom. landRate is
        /// its speed, handed on when it is interrupted.
        /// </summary>
        float landFrom, landAge, landDuration, landSet, landRate;
        bool landing;
        /// <summary>
        /// Yaw and pitch changes the landing applies in parts. landTurned and landTilted record the
        /// shares applied so far, so each frame adds only the difference.
        /// </summary>
        float landYawChange, landPitchChange, landTurned, landTilted, landWeightFrom;
        /// <summary>
        /// While true, HandleInput and PhotoInput read no mouse or keys.
        /// </summary>
        bool unfocused;
        public const float SlideLookPerUnit = 0.03f;

        /// <summary>
        /// A guided tour either blends from and to values directly, or follows guideKeys through a
        /// spline when several views are given.
        /// </summary>
        Vector3 guideFromTarget, guideToTarget;
        float guideFromLog, guideToLog, guideLift;
        float guideFromPitch, guideToPitch;
        float guideFromYaw, guideYawChange;
        float guideAge, guideSeconds;
        bool guiding;
        CameraView[] guideKeys;
        /// <summary>
        /// Key yaws unwrapped so that each differs from the previous by at most half a turn, which
        /// keeps the spline from spinning the long way.
        /// </summary>
        float[] guideKeyYaws;

        /// <summary>
        /// The view at the end of the last frame. StopGuideOnInput compares the state after input
        /// with it to notice a player move.
        /// </summary>
        Vector3 shownTarget;
        float shownPitch, shownYaw, shownLog;

        public const float LaunchSeconds = 1f;
        public const float LaunchLateSeconds = 0.25f;
        /// <summary>
        /// Message passed to Problem when a launch is refused under a roof.
        /// </summary>
        public const string LaunchUnderRoof = "There is a roof overhead. Step outside to take off.";
        /// <summary>
        /// launching covers the whole rise. launchZooms is true only while the launch still owns
        /// the zoom; a player zoom clears it.
        /// </summary>
        bool launching, launchZooms;
        float launchAge, launchFromLog, launchToLog, launchSet, launchRate;
        /// <summary>
        /// Height, vertical speed and air velocity at take-off, used to carry the jump's motion
        /// into the rise.
        /// </summary>
        float launchHeightFrom, launchSpeedFrom;
        Vector2 launchCarry;
        /// <summary>
        /// launchAge at which the zoom was taken from the launch, or -1. After it, LaunchRise
        /// blends to the plain orbit height.
        /// </summary>
        float launchTakenAt = -1f;
        /// <summary>
        /// FreeFlight() as seen last frame, so NoteFlightControls can act once when it turns off.
        /// </summary>
        bool wasFree;
        /// <summary>
        /// True when the zoom anchor came from SkyAnchor. StepZoom then moves the target along the
        /// view instead of toward the anchor.
        /// </summary>
        bool zoomAnchorInSky;
        /// <summary>
        /// Extra height added to the orbit eye in free flight so it keeps its altitude over rising
        /// ground. flightEase ramps in after a launch.
        /// </summary>
        float flightLift;
        Vector2 flightSpeed;
        float flightDistance, flightPitch, flightKeep;
        float flightEase = 1f;

        /// <summary>
        /// Filled by the host with round and long solids near a point. PhotoMove pushes the photo
        /// eye out of them.
        /// </summary>
        [NonSerialized] public Action<Vector3, float, List<PhotoSolidCylinder>, List<PhotoSolidSegment>> CollectPhotoSolids;
        /// <summary>
        /// The eye where the photo camera was entered. Every photo move stays within 25 units of it
        /// (PhotoRules.LimitSphere).
        /// </summary>
        Vector3 photoEntryEye;
        Vector3 photoEye;
        float photoYaw, photoPitch;
        /// <summary>
        /// Dolly length still to travel along photoDollyWay. StepPhoto spends it exponentially.
        /// </summary>
        float photoDolly;
        Vector3 photoDollyWay;
        const float PhotoDollyRate = 14f;
        /// <summary>
        /// Below PhotoFollowsGround units above ground, sideways photo moves follow the ground
        /// fully; above PhotoHoldsHeight they keep their height; between, they follow in part.
        /// </summary>
        const float PhotoFollowsGround = 2f;
        const float PhotoHoldsHeight = 10f;
        /// <summary>
        /// Longest single sub-step of a photo move, so collision pushes cannot be skipped over.
        /// </summary>
        const float PhotoMaxStep = 0.15f;
        /// <summary>
        /// The eased photo-camera Space glide: positions, optional turn, and timing.
        /// </summary>
        bool photoSpaceGlide, photoSpaceTurn;
        Vector3 photoSpaceFrom, photoSpaceTo;
        float photoSpaceYawFrom, photoSpaceYawTo, photoSpacePitchFrom, photoSpacePitchTo;
        float photoSpaceAge, photoSpaceDuration;
        /// <summary>
        /// The glide from the last photo pose back to the orbit pose after the photo camera is
        /// left.
        /// </summary>
        bool photoExitGlide;
        Vector3 photoExitFromPos;
        Quaternion photoExitFromRot;
        float photoExitFromNear, photoExitAge, photoExitDuration;
        /// <summary>
        /// The field of view before PhotoLens first changed it, or null. EndPhotoLens restores it.
        /// </summary>
        float? photoRestLens;
        Func<float, float, float> photoTops;
        Func<float, float, float> photoGround;
        /// <summary>
        /// Time of the last photo Space press, for the double-press test.
        /// </summary>
        float lastPhotoSpace = float.NegativeInfinity;
        /// <summary>
        /// Scratch lists reused for every photo move and rock query.
        /// </summary>
        readonly List<int> photoRocks = new List<int>();
        readonly List<PhotoSolidCylinder> photoCylinders = new List<PhotoSolidCylinder>();
        readonly List<PhotoSolidSegment> photoSegments = new List<PhotoSolidSegment>();

        /// <summary>
        /// Eye weight from which touch and scroll look around instead of panning, and from which
        /// the touch stick is allowed.
        /// </summary>
        public const float LookWeight = 0.5f;
        /// <summary>
        /// Cached delegate for the stick's edge-band test.
        /// </summary>
        Func<Vector2, bool> stickEdgeFunc;
        /// <summary>
        /// floorSpread below this value turns a pinch-in at the closest zoom into the lens.
        /// </summary>
        const float FloorSpreadStarts = 0.84745765f;
        /// <summary>
        /// lensRestFov is the field of view the lens narrows from. lensKey and lensFingers say
        /// which input holds the lens. lensFromHold says the fingers began with a two-finger hold
        /// rather than a pinch. floorSpread is the running product of pinch ratios while at the
        /// zoom floor.
        /// </summary>
        float lensRestFov;
        bool lensKey, lensFingers, lensFromHold;
        Vector2 lensPointerStart, lensAimStart;
        /// <summary>
        /// Set by SpendViewZoomKey. The key is then ignored until it has been seen released.
        /// </summary>
        bool lensKeySpent;
        float floorSpread = 1f;

        /// <summary>
        /// Eye weight from which the camera walks (see Walking) and a Space press lands at once.
        /// </summary>
        public const float WalkWeight = 0.99f;
        /// <summary>
        /// Sideways offset of each footfall from the walk line, to the left or right by foot.
        /// </summary>
        public const float FootSpacing = 0.12f;
        /// <summary>
        /// Key and stick axes for this frame. StepWalk reads them and clears them at its end.
        /// </summary>
        float keyRight, keyForward, keyTurn;
        bool keyFast;
        /// <summary>
        /// Height the walk (jumps, drops) adds above standing eye level, scaled by eye weight in
        /// OrbitPlace.
        /// </summary>
        float walkLift;
        /// <summary>
        /// Stand height at the previous walk step, used to count climbing in stride length.
        /// </summary>
        float lastStand;
        bool hasStand;
        /// <summary>
        /// Height of walkable tops at a site point, used for ledges and the photo floor.
        /// </summary>
        [NonSerialized] public Func<Vector2, float> TopsAt;
        /// <summary>
        /// Cached delegates, so walking does not allocate closures every frame.
        /// </summary>
        Func<Vector2, float> groundAtFunc;
        Func<float, float> ledgeFunc;
        Vector2 ledgeAt;
        bool ledgeOnWall;
        Func<float, float> stepFunc;
        Func<Vector2, float> standFunc;

        /// <summary>
        /// Wheel zoom amount is -scroll.y * wheelPixelsPerUnit * 0.001, clamped to ±0.24. At 100,
        /// one unit of scroll up gives -0.1, so the distance goal is multiplied by 0.9.
        /// </summary>
        [Tooltip("Browser wheel deltaY per Input System scroll unit. With uniform scroll deltas one wheel notch is 1; browsers report about 100 px.")]
        public float wheelPixelsPerUnit = 100f;
        public float maxDistance = 1650f;
        [NonSerialized] public Func<float, float, float> GroundY = (x, z) => 0f;
        [NonSerialized] public List<EyeLevel.Obstacle> Obstacles = new List<EyeLevel.Obstacle>();
        [NonSerialized] public List<EyeLevel.Roof> Roofs = new List<EyeLevel.Roof>();
        /// <summary>
        /// Rectangle the target may not leave by more than PanAreaMargin.
        /// </summary>
        [NonSerialized] public Rect PanBounds = new Rect(-10000f, -10000f, 20000f, 20000f);
        /// <summary>
        /// Largest distance of the target from the site origin.
        /// </summary>
        [NonSerialized] public float PanRadius = 10000f;
        /// <summary>
        /// Polygon the target is kept within PanAreaMargin of. Fewer than three points means no
        /// limit.
        /// </summary>
        [NonSerialized] public List<Vector2> PanArea = new List<Vector2>();
        /// <summary>
        /// Host queries and switches, with defaults that leave the camera unrestricted.
        /// </summary>
        [NonSerialized] public Func<bool> PointerBlocked = () => false;
        [NonSerialized] public Func<bool> KeysBlocked = () => false;
        [NonSerialized] public Func<string, bool> KeyHeld = _ => false;
        [NonSerialized] public Func<bool> MovingTree = () => false;
        [NonSerialized] public Func<Vector2, bool> FingerTakenAt = _ => false;
        [NonSerialized] public Func<bool> SpaceAllowed = () => true;
        [NonSerialized] public Func<Vector2?> SelectedCellCenter = () => null;
        /// <summary>
        /// The orbit state. Yaw is in radians; face direction on the site plane is (sin Yaw, cos
        /// Yaw).
        /// </summary>
        public float Distance = 1080f;
        public float Pitch = 0.36f;
        public float Yaw = -1.5707964f;
        [NonSerialized] public Func<float> InterfaceScale = () => 1f;
        /// <summary>
        /// -1 when no button drags; otherwise 0 left, 1 middle, 2 right.
        /// </summary>
        int dragButton = -1;
        /// <summary>
        /// Camera keys held back until released. heldKeys holds the keys already seen down, so only
        /// a fresh press is judged.
        /// </summary>
        readonly HashSet<string> suppressed = new HashSet<string>();
        readonly HashSet<string> heldKeys = new HashSet<string>();
        /// <summary>
        /// Time of the last scroll, on ScrollClock. It sets scroll bursts and CameraGestureActive.
        /// </summary>
        float lastScrollAt = -10f;
        [NonSerialized] public Func<Vector2, bool> ScreenPointBlocked = _ => false;
        [NonSerialized] public Func<bool> DoubleTapZooms = () => true;
        [NonSerialized] public Func<bool> ScrollBlocked = () => false;
        [NonSerialized] public Func<Vector2, Nullable<Vector2>> HexCenterAt = _ => null;
        [NonSerialized] public Func<bool> OneFingerPaints = () => false;
        /// <summary>
        /// Touch gesture reader, scroll coasting gain and the eased third-turn helper.
        /// </summary>
        readonly TouchGestures touches = new TouchGestures();
        readonly ScrollCoast coast = new ScrollCoast();
        [NonSerialized] public Func<float> ScrollClock = () => Time.unscaledTime;
        [NonSerialized] public Func<(float left, float right)?> PlayBand = () => null;
        readonly ThirdTurn thirds = new ThirdTurn();
        /// <summary>
        /// Queued glides. Each has its site move, its age and its length in seconds. They run at
        /// once and their eased moves add up.
        /// </summary>
        readonly List<(Vector2 move, float age, float seconds)> glides = new List<(Vector2 move, float age, float seconds)>();
        /// <summary>
        /// Time of the last Space glide press, for the double press that lands.
        /// </summary>
        float lastSpace = float.NegativeInfinity;
        [NonSerialized] public Func<Vector2, bool> StandFree = _ => true;
        [NonSerialized] public float HexRadius = 4f;
        /// <summary>
        /// Unscaled time of the last frame in which StopGuideOnInput saw the player change the
        /// view.
        /// </summary>
        public float LastPlayerMoveAt { get; private set; } = float.NegativeInfinity;
        [NonSerialized] public Func<bool> FreeFlight = () => false;
        [NonSerialized] public Action<string> Problem = message => Debug.LogWarning("Camera: " + message);
        /// <summary>
        /// On-screen touch stick, fed fingers before the gesture reader.
        /// </summary>
        readonly TouchStick stick = new TouchStick();
        [NonSerialized] public Func<bool> StickAllowed = () => false;
        [NonSerialized] public Func<bool> StickHidden = () => false;
        /// <summary>
        /// The view-zoom lens state: power, aim, goal and easing.
        /// </summary>
        readonly ViewZoom lens = new ViewZoom();
        /// <summary>
        /// The camera rotation before the lens aim is applied.
        /// </summary>
        public Quaternion RestRotation { get; private set; } = Quaternion.identity;
        /// <summary>
        /// Walking, jumping and stride state.
        /// </summary>
        readonly GroundWalk walk = new GroundWalk();

        /// <summary>
        /// Degrees tried around the facing direction when searching a stand spot: straight first,
        /// then alternately to each side.
        /// </summary>
        static readonly float[] HexAngles = { 0f, 25f, -25f, 50f, -50f, 75f, -75f };
        /// <summary>
        /// Shader global the lens power is written to.
        /// </summary>
        static readonly int ViewZoomId = Shader.PropertyToID("_ViewZoom");
        /// <summary>
        /// Static, so it is shared by every instance. It scales every published lens power.
        /// </summary>
        static float restPower = 1f;

        public bool Aiming { get { return aimOn; } }
        public (float yaw, float pitch, float fov) Aim {
            get { return (aimYaw, aimPitch, aimFov); }
        }
        /// <summary>
        /// Narrowed aim lenses turn more slowly. Aimed fov 20 with rest fov 60 gives 1/3.
        /// </summary>
        float AimRate {
            get {
                return aimOn && aimRestFov > 0f ? aimFov / aimRestFov : 1f;
            }
        }
        /// <summary>
        /// Flies the photo camera to a fixed eye, yaw, pitch and lens. It returns false unless the
        /// photo camera is on and not already aiming. The orbit state is saved in the held fields.
        /// </summary>
        public bool BeginAim(Vector3 eye, float yaw, float pitch, float fov) {
            if (aimOn || !PhotoCamera) return false;
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            if (viewCamera == null) return false;
            // Any lens, glide, third turn or walk is stopped so none resumes under the aim.
            EndViewZoomNow();
            StopGlide();
            thirds.Stop();
            walk.Reset();
            zoomAnchor = null;
            heldTarget = Target;
            heldDistance = Distance;
            heldPitch = Pitch;
            heldYaw = Yaw;
            heldLog = logTarget;
            aimRestFov = viewCamera.fieldOfView;
            aimEye = eye;
            // Yaw is wrapped to [0, 360).
            aimYaw = Mathf.Repeat(yaw, 360f);
            aimPitch = CameraAim.ClampPitch(pitch);
            aimFov = CameraAim.ClampFov(fov);
            // The flight starts from the current transform and field of view.
            aimFromPosition = transform.position;
            aimFromRotation = transform.rotation;
            aimFromFov = aimRestFov;
            aimAge = 0f;
            aimLeaving = false;
            aimOn = true;
            aimPublished = -1f;
            return true;
        }
        /// <summary>
        /// Starts the return flight from the current pose to the photo eye at the rest lens. It
        /// does nothing if no aim is on or the return is already running.
        /// </summary>
        public void EndAim() {
            if (!aimOn || aimLeaving) return;
            aimFromPosition = transform.position;
            aimFromRotation = transform.rotation;
            aimFromFov = viewCamera != null ? viewCamera.fieldOfView : aimFov;
            // With a photo lens set, the return goes to that lens rather than the one seen at
            // BeginAim.
            if (photoRestLens != null) aimRestFov = lensRestFov;
            aimAge = 0f;
            aimLeaving = true;
        }
        /// <summary>
        /// Ends the aim at once, without a flight, and puts back the rest field of view unless the
        /// lens holds it.
        /// </summary>
        void EndAimNow() {
            if (!aimOn) return;
            aimOn = aimLeaving = false;
            walk.Reset();
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            if (viewCamera != null && !lens.Active) viewCamera.fieldOfView = aimRestFov;
            PublishLens(AimLensPower(aimRestFov));
            Apply();
        }
        /// <summary>
        /// Narrows or widens the aimed lens. The return flight ignores this.
        /// </summary>
        void AimZoom(float ratio) {
            if (aimLeaving) return;
            aimFov = CameraAim.Zoomed(aimFov, ratio);
        }
        /// <summary>
        /// One aimed frame: input turns the aim, then the transform blends from the flight's start
        /// pose to the aimed or return pose.
        /// </summary>
        void AimFrame(float delta) {
            // Leaving the photo camera while aiming drops the aim outright.
            if (!PhotoCamera) {
                EndAimNow();
                NoteShownView();
                return;
            }
            AimInput(delta);
            aimAge += delta;
            float t = CameraAim.Ease(aimAge / AimFlightSeconds);
            Vector3 eye;
            Quaternion look;
            float fov;
            // The return flight heads for the photo eye and look at the rest lens.
            if (aimLeaving) {
                eye = photoEye;
                look = EyeLevel.Look(photoPitch, photoYaw);
                fov = aimRestFov;
            } else {
                eye = aimEye;
                look = CameraAim.Rotation(aimYaw, aimPitch);
                fov = aimFov;
            }
            transform.position = Vector3.Lerp(aimFromPosition, eye, t);
            transform.rotation = Quaternion.Slerp(aimFromRotation, look, t);
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            if (viewCamera != null) {
                viewCamera.fieldOfView = Mathf.Lerp(aimFromFov, fov, t);
                // Always the eye-level near clip, since an aim is a standing view.
                viewCamera.nearClipPlane = EyeLevel.NearClip(1f);
            }
            // Published only when the power changes by more than ScrollTilt (0.02), to limit
            // shader updates.
            float published = AimLensPower(viewCamera != null ? viewCamera.fieldOfView : aimRestFov);
            if (Mathf.Abs(published - aimPublished) > ScrollTilt) {
                aimPublished = published;
                PublishLens(published);
            }
            // When the return completes, the rest lens is restored and the photo pose or orbit is
            // placed again.
            if (aimLeaving && aimAge >= AimFlightSeconds) {
                aimOn = aimLeaving = false;
                walk.Reset();
                if (viewCamera != null) viewCamera.fieldOfView = aimRestFov;
                PublishLens(AimLensPower(aimRestFov));
                if (PhotoCamera) PlacePhoto();
                else Apply();
            }
            NoteShownView();
        }
        /// <summary>
        /// Power is the ratio of half-angle tangents. Rest 60° and fov 30° give tan 30° / tan 15°,
        /// about 2.15.
        /// </summary>
        float AimLensPower(float fov) {
            Nullable<float> rest = photoRestLens;
            return Mathf.Tan((rest ?? aimRestFov) * Mathf.Deg2Rad / 2f) / Mathf.Tan(fov * Mathf.Deg2Rad / 2f);
        }
        void AimInput(float delta) {
            // The steering is run as usual but its state is put back afterwards;
            // only the turn it made is carried onto the aimed view.
            Target = heldTarget;
            Distance = heldDistance;
            Yaw = heldYaw;
            logTarget = heldLog;
            logVelocity = 0f;
            // Pitch starts in the middle of its range so that tilt input has room both ways before
            // the clamp. mountPitch keeps that start so the tilt made can be measured.
            Pitch = (Mathf.Max(PitchFloor, -0.61f) + MaxPitch) * 0.5f;
            float mountPitch = Pitch;
            NoteFlightControls();
            HandleInput(delta);
            HandleTouch(delta);
            // Key axes are cleared so StepWalk moves nothing while aiming.
            keyRight = keyForward = 0f;
            StepWalk(delta);
            if (lens.Active) EndViewZoomNow();
            // The yaw and pitch the steering made are turned into CameraAim's degree frame, via
            // forward vectors, and added to the aim.
            if (!aimLeaving) {
                (float yaw, float pitch) now = CameraAim.FromForward(EyeLevel.Look(0f, heldYaw) * Vector3.forward);
                (float yaw, float pitch) was = CameraAim.FromForward(EyeLevel.Look(0f, Yaw) * Vector3.forward);
                (float yaw, float pitch) rate = CameraAim.FromForward(EyeLevel.Look(mountPitch, heldYaw) * Vector3.forward);
                (float yaw, float pitch) pace = CameraAim.FromForward(EyeLevel.Look(Pitch, heldYaw) * Vector3.forward);
                aimYaw = Mathf.Repeat(aimYaw + Mathf.DeltaAngle(now.yaw, was.yaw), 360f);
                aimPitch = CameraAim.ClampPitch(aimPitch + (pace.pitch - rate.pitch));
            }
            Target = heldTarget;
            Distance = heldDistance;
            Pitch = heldPitch;
            Yaw = heldYaw;
            logTarget = heldLog;
            logVelocity = 0f;
            // Leftover anchors, pan flags and glides are dropped so nothing moves the held state
            // later.
            zoomAnchor = null;
            userPanned = false;
            glides.Clear();
        }

        /// <summary>
        /// ISiteCamera members mostly forward to the public fields. ViewCamera calls GetComponent
        /// on every read.
        /// </summary>
        Camera ISiteCamera.ViewCamera { get { return GetComponent<Camera>(); } }
        float ISiteCamera.maxDistance => maxDistance;
        Vector3 ISiteCamera.Target { get { return Target; } set { Target = value; } }
        Func<float, float, float> ISiteCamera.StandY { get { return StandY; } set { StandY = value; } }
        Func<Vector2, bool> ISiteCamera.StandFree { get { return StandFree; } set { StandFree = value; } }
        Func<Nullable<Vector2>> ISiteCamera.SelectedCellCenter { get { return SelectedCellCenter; } set { SelectedCellCenter = value; } }
        Func<Vector2, bool> ISiteCamera.ScreenPointBlocked { get { return ScreenPointBlocked; } set { ScreenPointBlocked = value; } }
        Func<bool> ISiteCamera.StickAllowed { get { return StickAllowed; } set { StickAllowed = value; } }
        Func<bool> ISiteCamera.StickHidden { get { return StickHidden; } set { StickHidden = value; } }
        /// <summary>
        /// These two always report no stick and ignore assignment.
        /// </summary>
        Func<bool> ISiteCamera.StickEveryHeight { get { return () => false; } set { } }
        Func<Vector2, bool> ISiteCamera.StickHoldsAt { get { return _ => false; } set { } }
        Func<bool> ISiteCamera.PointerBlocked { get { return PointerBlocked; } set { PointerBlocked = value; } }
        float ISiteCamera.Pitch { get { return Pitch; } set { Pitch = value; } }
        Func<bool> ISiteCamera.MovingTree { get { return MovingTree; } set { MovingTree = value; } }
        Func<Vector2, bool> ISiteCamera.FingerTakenAt { get { return FingerTakenAt; } set { FingerTakenAt = value; } }
        Func<bool> ISiteCamera.KeysBlocked { get { return KeysBlocked; } set { KeysBlocked = value; } }
        Func<string, bool> ISiteCamera.KeyHeld { get { return KeyHeld; } set { KeyHeld = value; } }
        Func<float> ISiteCamera.InterfaceScale { get { return InterfaceScale; } set { InterfaceScale = value; } }
        float ISiteCamera.HexRadius { get { return HexRadius; } set { HexRadius = value; } }
        Func<Vector2, Nullable<Vector2>> ISiteCamera.HexCenterAt { get { return HexCenterAt; } set { HexCenterAt = value; } }
        Func<float, float, float> ISiteCamera.GroundY { get { return GroundY; } set { GroundY = value; } }
        float ISiteCamera.Distance { get { return Distance; } set { Distance = value; } }
        float ISiteCamera.Yaw { get { return Yaw; } set { Yaw = value; } }
        Func<bool> ISiteCamera.SpaceAllowed { get { return SpaceAllowed; } set { SpaceAllowed = value; } }
        Func<bool> ISiteCamera.FreeFlight { get { return FreeFlight; } set { FreeFlight = value; } }
        Action<string> ISiteCamera.Problem { get { return Problem; } set { Problem = value; } }
        Func<(float, float)?> ISiteCamera.PlayBand { get { return PlayBand; } set { PlayBand = value; } }
        Func<bool> ISiteCamera.OneFingerPaints { get { return OneFingerPaints; } set { OneFingerPaints = value; } }
        Func<bool> ISiteCamera.DoubleTapZooms { get { return DoubleTapZooms; } set { DoubleTapZooms = value; } }
        Func<bool> ISiteCamera.ScrollBlocked { get { return ScrollBlocked; } set { ScrollBlocked = value; } }
        /// <summary>
        /// Settled means no glide, focus slide or follow, and an eye weight of zero or less.
        /// </summary>
        bool ISiteCamera.Settled {
            get { return glides.Count == 0 && !focusGoal.HasValue && !Following && EyeWeight <= 0f; }
        }
        bool ISiteCamera.enabled { get { return base.enabled; } set { base.enabled = value; } }
        Transform ISiteCamera.transform { get { return base.transform; } }

        // True for the frame in which the left mouse button is released while
        // the cursor is near where it was pressed - a click rather than a drag.
        public bool LeftClickReleased { get; private set; }

        /// <summary>
        /// True once a turning drag has moved at all.
        /// </summary>
        public bool Dragging { get { return DragTurns && dragTravel > 0f; } }

        /// <summary>
        /// True while the middle or right button drags (dragButton above 0), or within 0.5 s of a
        /// scroll.
        /// </summary>
        public bool CameraGestureActive {
            get { return dragButton > 0 || ScrollClock() - lastScrollAt < 0.5f; }
        }

        // True for the frame the right mouse button is released while the cursor is
        // near where it was pressed.
        public bool RightClickReleased { get; private set; }

        /// <summary>
        /// Null unless the left button is dragging.
        /// </summary>
        public System.Nullable<Vector2> LeftPressOrigin {
            get { return dragButton == 0 ? (Nullable<Vector2>)leftOrigin : null; }
        }
        public bool LeftDragging { get { return dragButton == 0 && dragTravel >= ClickSlop; } }
        public bool LeftDragReleased { get; private set; }
        public Vector2 LeftDragEnd { get; private set; }

        /// <summary>
        /// A middle drag always turns the view. A right drag turns it only once past ClickSlop, so
        /// a right click stays a click. A left drag turns it only while aiming.
        /// </summary>
        bool DragTurns {
            get {
                if (dragButton == 1) return true;
                if (dragButton == 2 && dragTravel >= ClickSlop) return true;
                return aimOn && dragButton == 0 && dragTravel >= ClickSlop;
            }
        }

        /// <summary>
        /// The key is held back by CameraKeysFrame until seen released.
        /// </summary>
        public void SuppressKeyUntilReleased(string shortcutId) {
            suppressed.Add(shortcutId);
        }

        /// <summary>
        /// The farthest zoom. maxDistance 1650 with EntryAllowance 2000 gives 2000. Under a roof it
        /// is capped at EyeLevel.RoofDistance.
        /// </summary>
        public float Ceiling {
            get {
                float ceiling = Mathf.Max(maxDistance, EntryAllowance);
                return RoofOver() == null ? ceiling : Mathf.Min(ceiling, EyeLevel.RoofDistance);
            }
        }

        /// <summary>
        /// A roof counts only near eye level (weight at least 0.88) and not during a launch. The
        /// first roof covering the target is returned.
        /// </summary>
        public EyeLevel.Roof RoofOver() {
            if (Roofs.Count == 0 || launching || EyeWeight < 0.88f) return null;
            var (x, z) = SiteFrame.FromUnity(Target);
            Vector2 at = new Vector2(x, z);
            foreach (EyeLevel.Roof roof in Roofs) {
                if (roof.Covers(at)) return roof;
            }
            return null;
        }

        public float EyeWeight { get { return EyeLevel.Weight(Distance); } }
        /// <summary>
        /// The lowest pitch allowed at the current distance. Free flight or the touch layout allow
        /// looking up farther.
        /// </summary>
        public float PitchFloor { get { return EyeLevel.LookUpFloor(Distance, FreeLook()); } }
        bool FreeLook() { return FreeFlight() || InterfaceLayout.Touch; }

        /// <summary>
        /// Projects two points HexRadius to either side of the hex centre along camera right. The
        /// gap is returned in points, or 0 when either point is behind the camera.
        /// </summary>
        public float HexScreenPoints(Vector2 hex) {
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            Vector3 centre = SiteFrame.ToUnity(hex.x, GroundY(hex.x, hex.y), hex.y);
            Vector3 left = viewCamera.WorldToScreenPoint(centre - transform.right * HexRadius);
            Vector3 right = viewCamera.WorldToScreenPoint(centre + transform.right * HexRadius);
            if (left.z <= 0f || right.z <= 0f) return 0f;
            return Vector2.Distance(left, right) / Mathf.Max(0.01f, touches.PixelsPerPoint);
        }

        public event Action<Vector2> TreeDragged;

        /// <summary>
        /// Touch results for this frame. StepTouch and PhotoTouch clear them before reading
        /// touches.
        /// </summary>
        public System.Nullable<Vector2> TouchTap { get; private set; }
        public System.Nullable<Vector2> TouchDoubleTap { get; private set; }
        public (Vector2 from, Vector2 to)? TouchPaint { get; private set; }
        public bool TouchPaintEnded { get; private set; }
        public System.Nullable<Vector2> TouchLongPress { get; private set; }
        public System.Nullable<Vector2> TouchPressAt { get; private set; }
        public System.Nullable<Vector2> TouchDragAt { get; private set; }
        public (Vector2 at, bool flag)? TouchLift { get; private set; }
        public System.Nullable<(Vector2 start, Vector2 end)> TouchBox { get; private set; }
        public System.Nullable<(Vector2 start, Vector2 end)> TouchBoxEnded { get; private set; }
        public TouchGestures Touches { get { return touches; } }

        /// <summary>
        /// Jumps to a given orbit and cancels every running motion. Setting logTarget to the new
        /// distance stops StepZoom from easing back.
        /// </summary>
        public void Frame(Vector3 target, float distance, float pitch, float yaw) {
            Target = target;
            Distance = distance;
            Pitch = pitch;
            Yaw = yaw;
            flightLift = 0f;
            thirds.Stop();
            ThirdsHeldForTest = false;
            zoomAnchor = null;
            photoExitGlide = false;
            StopGlide();
            StopGuide("framed");
            EndLaunch("framed");
            walk.Reset();
            walkLift = 0f;
            logTarget = Mathf.Log(distance);
            logVelocity = 0f;
            Apply();
        }

        /// <summary>
        /// Puts the camera at the given eye point, looking at the given pitch and
        /// yaw, by searching for the distance whose orbit places the eye there.
        /// </summary>
        public void FrameEye(Vector3 eye, float pitch, float yaw) {
            photoExitGlide = false;
            var (ex, ez) = SiteFrame.FromUnity(eye);
            // Pitch is clamped here so the search and the final Frame use the same value.
            pitch = Mathf.Clamp(pitch, -0.61f, MaxPitch);
            Pitch = pitch;
            Yaw = yaw;
            flightLift = 0f;
            walkLift = 0f;
            bool free = FreeLook();
            // Sets Distance and Target for a trial distance and returns the resulting eye height.
            // The target is placed back from the eye along yaw by the orbit's horizontal reach.
            float HeightAt(float distance) {
                Distance = distance;
                float orbitPitch = EyeLevel.OrbitPitch(pitch, distance, free);
                float radius = EyeLevel.Radius(distance, EyeLevel.Weight(distance));
                float x = ex - Mathf.Sin(yaw) * Mathf.Cos(orbitPitch) * radius;
                float z = ez - Mathf.Cos(yaw) * Mathf.Cos(orbitPitch) * radius;
                Target = SiteFrame.ToUnity(x, GroundY(x, z) + 4f, z);
                return OrbitPlace().y;
            }
            // Bisection in log distance for the eye height. If the farthest orbit is still at or
            // below the eye, it is used; if even the closest is at or above, the closest is kept;
            // otherwise 40 halvings find the crossing.
            float low = Mathf.Log(MinDistance);
            float high = Mathf.Log(Mathf.Max(MinDistance, Ceiling));
            float found = Mathf.Exp(low);
            if (HeightAt(Mathf.Exp(high)) <= eye.y) {
                found = Mathf.Exp(high);
            } else if (HeightAt(Mathf.Exp(low)) < eye.y) {
                for (int i = 0; i < 40; i++) {
                    float middle = (low + high) * 0.5f;
                    if (HeightAt(Mathf.Exp(middle)) < eye.y) low = middle; else high = middle;
                }
                found = Mathf.Exp((low + high) * 0.5f);
            }
            // Running the trial once more leaves Target matching the found distance before Frame
            // copies it.
            HeightAt(found);
            Frame(Target, found, pitch, yaw);
            // A follow keeps its closest zoom and minimum pitch.
            if (Following) KeepFollowView();
        }

        void Awake() {
            // logTarget must start equal to Distance, or the first StepZoom would ease away.
            logTarget = Mathf.Log(Distance);
            TouchReader.EnableEvents();
        }

        /// <summary>
        /// Lifts the eye by the given amount and eases the lift away over the
        /// given seconds, so the camera does not jump.
        /// </summary>
        public void EaseEyeFrom(float lift, float seconds) {
            // With zero seconds no lift is set, which also keeps EyeLiftNow from dividing by zero.
            eyeLift = seconds > 0f ? lift : 0f;
            eyeLiftSeconds = seconds;
            eyeLiftAge = 0f;
            Apply();
        }

        /// <summary>The eye lift still being eased away.</summary>
        public float EyeLiftNow {
            get {
                if (eyeLift == 0f) return 0f;
                float u = Mathf.Clamp01(eyeLiftAge / eyeLiftSeconds);
                // Smootherstep 6u^5 - 15u^4 + 10u^3 makes the lift leave and arrive without a
                // jolt. At u = 0.5, half the lift remains.
                float e = u * u * u * (u * (u * 6f - 15f) + 10f);
                return eyeLift * (1f - e);
            }
        }

        /// <summary>
        /// Age grows until the full time, then the lift is dropped.
        /// </summary>
        void StepEyeEase(float delta) {
            if (eyeLift == 0f) return;
            eyeLiftAge += delta;
            if (eyeLiftAge >= eyeLiftSeconds) eyeLift = 0f;
        }

        /// <summary>
        /// Where the zoom is heading - the goal rather than <see cref="Distance"/>,
        /// which lags it while the zoom eases.
        /// </summary>
        public float ZoomGoal { get { return Mathf.Exp(logTarget); } }

        public string FollowName { get; private set; }
        public bool Following { get { return follow != null; } }
        public event Action<string, string> FollowEnded;     // (name, why)
        /// <summary>
        /// Zoom cannot go closer than FollowClosest while following.
        /// </summary>
        public float ZoomFloor { get { return Following ? FollowClosest : MinDistance; } }

        // What the camera pursues is a function asked every frame for where the
        // subject stands now, or null when it is gone.
        public void StartFollow(string name, Func<Vector3?> where) {
            // A null query throws. A launch in progress ends.
            follow = where ?? throw new ArgumentNullException("where");
            EndLaunch("a follow started");
            FollowName = name;
            followSpeed = Vector3.zero;
            // The spring starts at the current target and pivot, so the view does not jump.
            followPivot = new Vector3(Target.x, PivotY(Target), Target.z);
            Nullable<Vector3> standing = where();
            followBody = standing ?? Target;
            var (namX, namZ) = SiteFrame.FromUnity(Target);
            var (aniX, aniZ) = SiteFrame.FromUnity(followBody);
            // The starting lag is the ground distance from target to subject.
            followGap = Vector2.Distance(new Vector2(namX, namZ), new Vector2(aniX, aniZ));
            followTan = 0f;
            animalVelocity = Vector2.zero;
            animalLast = null;
            focusGoal = null;
            zoomAnchor = null;
            userPanned = false;
            glides.Clear();
            // The follow view must not start closer than FollowClosest or flatter than
            // FollowPitch.
            KeepFollowView();
        }

        /// <summary>
        /// Raises the zoom goal to FollowClosest and tops up tiltLeft so StepButtons eases pitch up
        /// to FollowPitch.
        /// </summary>
        void KeepFollowView() {
            if (logTarget < Mathf.Log(FollowClosest)) logTarget = Mathf.Log(FollowClosest);
            if (Pitch + tiltLeft < FollowPitch) tiltLeft = FollowPitch - Pitch;
        }

        /// <summary>Ends the pursuit; with a reason, <see cref="FollowEnded"/> is raised.</summary>
        public void StopFollow(string reason = null) {
            if (follow == null) return;
            string name = FollowName;
            follow = null;
            FollowName = null;
            followGap = 0f;
            // Without a reason no event is raised, as when PauseFollow stops the follow.
            if (reason != null) FollowEnded?.Invoke(name, reason);
        }

        /// <summary>
        /// Moves the target after the subject with a critically damped spring. The spring aims at
        /// the subject, led by a third of a second of its velocity and shifted into the play band.
        /// </summary>
        void StepFollow(float delta) {
            if (follow == null || delta <= 0f) return;
            Nullable<Vector3> where = follow();
            Vector3 body;
            // A null answer means the subject is gone, which ends the follow.
            if (where != null) body = where.Value; else { StopFollow("gone"); return; }
            followBody = body;
            var (ax, az) = SiteFrame.FromUnity(body);
            Vector2 watched = new Vector2(ax, az);
            if (animalLast != null) {
                // Jumps faster than 40 units/s are taken as teleports and ignored. The estimate
                // blends toward the measurement by 1 - exp(-5 delta).
                Vector2 measured = (watched - (Vector2)animalLast) / delta;
                if (measured.magnitude > 40f) measured = animalVelocity;
                animalVelocity = Vector2.Lerp(animalVelocity, measured, 1f - Mathf.Exp(-delta * 5f));
            }
            animalLast = watched;
            var lead = animalVelocity * (1f / 3f);
            // Subtracting ToUnity(0, 0, 0) turns the lead from a site offset into a Unity vector.
            Vector3 goal = FollowAim(body + SiteFrame.ToUnity(lead.x, 0f, lead.y) - SiteFrame.ToUnity(0f, 0f, 0f));
            // The exact step of a critically damped spring of frequency FollowFrequency, the same
            // form StepZoom uses in log space.
            Vector3 error = new Vector3(Target.x, followPivot.y, Target.z) - goal;
            float pull = Mathf.Exp(-FollowFrequency * delta);
            Vector3 accel = followSpeed + FollowFrequency * error;
            Vector3 moved = goal + (error + accel * delta) * pull;
            followSpeed = (followSpeed - accel * FollowFrequency * delta) * pull;
            var (tx, tz) = SiteFrame.FromUnity(Target);
            var (ox, oz) = SiteFrame.FromUnity(moved);
            var (gx, gz) = SiteFrame.FromUnity(goal);
            // The lag is measured to the goal without the lead. StepZoom reads it to keep a
            // zoom-in from outrunning the follow.
            followGap = Vector2.Distance(new Vector2(ox, oz), new Vector2(gx - lead.x, gz - lead.y));
            MoveTarget(ox - tx, oz - tz);
            followPivot = new Vector3(Target.x, moved.y, Target.z);
            float ew = EyeWeight;
            var (ffX, ffZ) = SiteFrame.FromUnity(Target);
            // Target.y is solved so that PivotY, lerp(Target.y, EyeY, ew), lands on the spring
            // height. For ew 0.5, spring y 10 and EyeY 6: (10 - 3) / 0.5 = 14, and lerp(14, 6,
            // 0.5) = 10. From weight 0.95 up, the spring height is used directly.
            Target = new Vector3(Target.x, ew < 0.95f ? (moved.y - ew * EyeY(ffX, ffZ)) / (1f - ew) : moved.y, Target.z);
        }
        /// <summary>
        /// One follow step and placement with no input read.
        /// </summary>
        public void FollowFrame(float delta) { StepFollow(delta); Apply(); }
        /// <summary>
        /// The pivot height blends from Target.y toward standing eye height by eye weight.
        /// </summary>
        float PivotY(Vector3 target) {
            float weight = EyeLevel.Weight(Distance);
            var (seX, seZ) = SiteFrame.FromUnity(target);
            return weight > 0f ? Mathf.Lerp(target.y, EyeY(seX, seZ), weight) : target.y;
        }

        // The followed body shifted so it sits in the middle of the play band
        // rather than the middle of the window.
        Vector3 FollowAim(Vector3 body)
        {
            // The play band's middle, measured from the viewport centre, becomes a tangent at the
            // rest field of view. A band centred 200 px below the middle of an 800 px view gives
            // tan = -0.5 * tan(fov/2). The body is then offset along camera up by the orbit radius
            // times that tangent.
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            float cameraWeight = EyeWeight;
            float placeLift = EyeLevel.Radius(Distance, cameraWeight);
            float tan = 0f;
            if (viewCamera != null && viewCamera.pixelHeight > 0) {
                var band = PlayBand?.Invoke();
                if (band != null) {
                    float half = viewCamera.pixelHeight * 0.5f;
                    float middly = (band.Value.left + band.Value.right) * 0.5f
                        - (viewCamera.pixelRect.y + half);
                    tan = middly / half * Mathf.Tan(RestFieldOfView * 0.5f * Mathf.Deg2Rad);
                }
            }
            followTan = tan;
            return body - transform.up * (placeLift * tan);
        }

        /// <summary>
        /// While following, a pan orbits around the subject instead of moving the target.
        /// </summary>
        void FollowOrbit(float dx, float dy)
        {
            FollowOrbitRadians(-dx * DragTurn * LensRate, dy * DragTilt * LensRate);
        }
        /// <summary>
        /// Tilt keeps the usual clamp. Turning clears the zoom anchor.
        /// </summary>
        void FollowOrbitRadians(float around, float up)
        {
            zoomAnchor = null;
            Yaw += around;
            if (up != 0f)
                Pitch = Mathf.Clamp(Pitch + up, Mathf.Min(PitchFloor, Pitch),
                    Mathf.Max(MaxPitch, Pitch));
        }
        /// <summary>
        /// The edge slider while following: the eye is raised by radius * (e^logStep - 1) at the
        /// same horizontal reach. A pitch and distance with that orbit length are then found, by
        /// bisection on EyeLevel.Radius.
        /// </summary>
        void FollowRise(float logStep)
        {
            if (logStep == 0f) return;
            float distance = Distance;
            float radius = EyeLevel.Radius(distance, EyeLevel.Weight(distance));
            float pitch0 = EyeLevel.OrbitPitch(Pitch, distance, FreeLook());
            float reach = Mathf.Max(radius * Mathf.Cos(pitch0), 0.1f);
            float raised = radius * Mathf.Sin(pitch0) + radius * (Mathf.Exp(logStep) - 1f);
            float want = Mathf.Atan2(raised, reach);
            float pitch = Mathf.Clamp(want, Mathf.Min(PitchFloor, Pitch), Mathf.Max(MaxPitch, Pitch));
            // When the wanted pitch is clamped, the reach is kept and the orbit lengthened to
            // reach / cos(pitch).
            float orbit = want < pitch ? reach / Mathf.Cos(pitch) : Mathf.Sqrt(reach * reach + raised * raised);
            float low = Mathf.Log(Mathf.Min(ZoomFloor, distance));
            float high = Mathf.Log(Mathf.Max(Ceiling, distance));
            for (int i = 0; i < 40; i++) {
                float middle = (low + high) * 0.5f;
                float d = Mathf.Exp(middle);
                if (EyeLevel.Radius(d, EyeLevel.Weight(d)) < orbit) low = middle; else high = middle;
            }
            float found = Mathf.Clamp(Mathf.Exp((low + high) * 0.5f), Mathf.Min(ZoomFloor, distance), Mathf.Max(Ceiling, distance));
            // The slider takes the zoom from a landing.
            if (landing) { landing = false; LandingEnd = "edge slider took over"; }
            Distance = found;
            logTarget = Mathf.Log(found);
            logVelocity = 0f;
            zoomAnchor = null;
            Pitch = Mathf.Clamp(pitch, Mathf.Min(PitchFloor, Pitch), Mathf.Max(MaxPitch, Pitch));
        }

        /// <summary>
        /// Zooms in to the given distance, but never back out: a camera already
        /// closer is left where it is.
        /// </summary>
        public void ZoomInTo(float distance) {
            // Clamped first, so a goal below ZoomFloor or above Ceiling is moved onto it.
            float goal = Mathf.Log(Mathf.Clamp(distance, ZoomFloor, Ceiling));
            if (logTarget <= goal) return;
            zoomAnchor = null;
            logTarget = goal;
        }

        /// <summary>
        /// Multiplies the zoom goal. A ratio of 0.5 halves it, within ZoomFloor and Ceiling. While
        /// aiming it zooms the lens instead.
        /// </summary>
        public void ZoomStep(float ratio) {
            if (aimOn) { AimZoom(ratio); return; }
            zoomAnchor = null;
            logTarget = Mathf.Log(Mathf.Clamp(Mathf.Exp(logTarget) * ratio, ZoomFloor, Ceiling));
        }
        // Button turns and tilts are added up and used up gently each frame.
        public void TurnStep(float radians) { turnLeft += radians; }
        public void TiltStep(float radians) { tiltLeft += radians; }

        /// <summary>
        /// Turns the view about the vertical by some thirds of a full turn, eased.
        /// Negative turns the other way.
        /// </summary>
        public void TurnThirds(int steps) {
            // ThirdTurn.Press refuses a press it cannot take, and the refusal is logged.
            if (!thirds.Press(steps))
                Debug.Log($"Camera: a corner turn of {steps} third(s) was dropped: {thirds.Left * Mathf.Rad2Deg:0}° still to turn.");
        }

        public bool TurningThirds { get { return thirds.Active; } }

        /// <summary>The corner turns still waiting on the view, in radians.</summary>
        public float ThirdsLeftForTest { get { return thirds.Left; } }

        /// <summary>
        /// When set, the third turn is not stepped, so its progress can be checked.
        /// </summary>
        public bool ThirdsHeldForTest {
            get; set;
        }

        /// <summary>
        /// Spends queued button turns: third turns through ThirdTurn, free turns at up to 2.5 rad/s
        /// and tilts at up to 1.5 rad/s. Any button input ends a guided tour.
        /// </summary>
        void StepButtons(float delta) {
            if (guiding) {
                if (turnLeft != 0f || tiltLeft != 0f || thirds.Active)
                    StopGuide("a camera button");
            }
            if (thirds.Active && !ThirdsHeldForTest) Yaw += thirds.Step(delta);
            if (turnLeft != 0f) {
                // Turning 0.5 rad at 60 fps takes steps of about 0.042 rad, so about 12 frames.
                float step = Mathf.Sign(turnLeft) * Mathf.Min(Mathf.Abs(turnLeft), 2.5f * delta);
                Yaw += step;
                turnLeft -= step;
            }
            if (tiltLeft != 0f) {
                float step = Mathf.Sign(tiltLeft) * Mathf.Min(Mathf.Abs(tiltLeft), 1.5f * delta);
                float before = Pitch;
                Pitch = Mathf.Clamp(Pitch + step, Mathf.Min(PitchFloor, Pitch), Mathf.Max(MaxPitch, Pitch));
                // When the clamp holds pitch still, the rest of the tilt is dropped instead of
                // waiting forever.
                tiltLeft = Mathf.Approximately(Pitch, before) ? 0f : tiltLeft - step;
            }
        }

        /// <summary>
        /// Starts clean after a hand-over: no drag, touch, anchor, glide or launch. The current
        /// view becomes the reference for StopGuideOnInput.
        /// </summary>
        void OnEnable() {
            if (Mouse.current != null) lastPointer = FixedCanvas.Pointer(Mouse.current.position.ReadValue());
            dragButton = -1;
            TouchReader.EnableEvents();
            touches.Reset();
            focusGoal = zoomAnchor = null;
            photoExitGlide = false;
            StopGlide();
            EndLaunch("the camera was handed over");
            // Batch mode never counts as unfocused.
            unfocused = !SharedScreen.Focused && !Application.isBatchMode;
            NoteShownView();
        }

        /// <summary>
        /// Aiming, the photo camera and the photo exit glide each take the whole frame. Otherwise
        /// input is read and then StepFrame moves and places the camera.
        /// </summary>
        void LateUpdate() {
            using (PerfMarker.Scope perf = PerfMarkers.CameraUpdate.Auto()) {
            float delta = Mathf.Min(Time.unscaledDeltaTime, MaxFrameSeconds);
            if (aimOn) { AimFrame(delta); return; }
            if (PhotoCamera) { StepPhoto(delta); return; }
            if (photoExitGlide) { StepPhotoExitGlide(delta); return; }
            NoteFlightControls();
            HandleInput(delta);
            HandleTouch(delta);
            StepWalk(delta);
            // Runs after input and before automatic steps, so only player changes end a tour.
            StopGuideOnInput();
            // A manual pan stops an automatic glide.
            if (userPanned && glides.Count > 0) { if (landing) Debug.Log($"Camera: a manual pan stopped the landing's glide to its stand point ({LandingStand.x:0.0}, {LandingStand.y:0.0})."); glides.Clear(); }
            // Cleared every frame so a pan stops glides only in the frame it happens.
            userPanned = false;
            StepFrame(delta);
            }
        }

        /// <summary>
        /// The per-frame stepping with the pointer untouched.
        /// </summary>
        public void StepFrame(float delta) {
            // Follow moves the target first. StepZoom is skipped while a landing, tour or launch
            // zoom writes Distance itself. Apply places the camera from the final state, and
            // NoteShownView records it for next frame's input check.
            StepFollow(delta);
            StepButtons(delta);
            StepGlide(delta);
            StepLanding(delta);
            StepGuide(delta);
            StepLaunch(delta);
            if (!landing && !guiding && !launchZooms) StepZoom(delta);
            StepEyeEase(delta);
            StepViewZoom(delta);
            StepFlightHeight(delta);
            Apply();
            NoteShownView();
        }

        /// <summary>Where a landing meant to put the camera.</summary>
        public Vector2 LandingStand { get; private set; }

        /// <summary>How the landing's stand spot was chosen.</summary>
        public string LandingNote { get; private set; }

        /// <summary>The hex a landing reads its heading and look from.</summary>
        public Vector2 LandingHex { get; private set; }

        // The stand spot a landing aims at, searched around the hex's centre.
        public Vector2 LandingSpot(Vector2 hex) {
            // Spots are tried 1.5, then 1, then 2 edge widths from the hex centre, at each angle
            // of HexAngles around the facing direction. With HexRadius 4 the width is about 6.93,
            // so the first spot is about 10.4 ahead.
            float edge = Mathf.Sqrt(3f) * HexRadius;
            Vector2 face = new Vector2(Mathf.Sin(Yaw), Mathf.Cos(Yaw));
            Nullable<Vector2> first = null;
            int label = 0, walls = 0, props = 0;
            foreach (float ahead in new[] { 1.5f, 1f, 2f }) {
                foreach (float degrees in HexAngles) {
                    float angle = degrees * Mathf.Deg2Rad;
                    Vector2 away = new Vector2(
                        face.x * Mathf.Cos(angle) - face.y * Mathf.Sin(angle),
                        face.x * Mathf.Sin(angle) + face.y * Mathf.Cos(angle));
                    Vector2 spot = hex + away * (ahead * edge);
                    // The first spot is kept as a fallback.
                    first ??= spot;
                    if (!StandFree(spot)) { label++; continue; }
                    // A spot is refused when the area clamp would move it, when it is outside
                    // PanBounds, or when it is more than FieldMargin outside FieldArea.
                    if (Vector2.Distance(ClampToArea(spot, PanArea, PanAreaMargin), spot) > 0.001f || !PanBounds.Contains(spot) || (FieldArea != null && OutsideBy(spot, FieldArea) > FieldMargin)) { walls++; continue; }
                    // A spot the obstacle push would move is at a wall, prop or rail.
                    if (Obstacles.Count > 0 && Vector2.Distance(EyeLevel.PushOut(spot,
                        EyeY(spot.x, spot.y), Obstacles, GlideShortest, float.NegativeInfinity, null, null, null), spot) > 0.001f) { props++; continue; }
                    LandingNote = $"stands at ({spot.x:0.0}, {spot.y:0.0}), {ahead:0.00} hex widths from the hex at {degrees:0}°, after {label + walls + props} blocked spots";
                    return spot;
                }
            }
            // No free spot: the first, straight-ahead spot is used, and the counts of each refusal
            // are logged.
            LandingNote = $"no free spot ({label} by a tree, structure or rock pile; {walls} outside the play area; {props} at a wall, prop or rail): stands at the first, ({first.Value.x:0.0}, {first.Value.y:0.0})";
            Debug.LogWarning($"Camera landing on the hex at ({hex.x:0.0}, {hex.y:0.0}): {LandingNote}.");
            return first.Value;
        }

        /// <summary>
        /// The downward angle from standing eye height at the stand to the hex ground. Horizontal
        /// distance is at least 0.5, and the result is clamped to the pitch range.
        /// </summary>
        float LookPitch(Vector2 stand, Vector2 hex) {
            return Mathf.Clamp(Mathf.Atan2(EyeY(stand.x, stand.y) - GroundY(hex.x, hex.y),
                Mathf.Max(Vector2.Distance(stand, hex), 0.5f)), -0.61f, MaxPitch);
        }

        public bool Gliding { get { return glides.Count > 0; } }
        public string LandingEnd { get; private set; }
        public bool Landing { get { return landing; } }
        /// <summary>At rest: no glide, landing, guided tour, launch or turn under way.</summary>
        public bool Settled => !Gliding && !Landing && !Guiding && !Launching && !TurningThirds;

        /// <summary>
        /// The end point of all queued glides: the base plus every full move.
        /// </summary>
        public Vector2? GlideGoal {
            get {
                if (glides.Count == 0) return null;
                Vector2 goal = glideBase;
                foreach (var glide in glides) goal += glide.move;
                return goal;
            }
        }

        /// <summary>
        /// A new glide starts from the end of those already queued, so quick presses chain. Moves
        /// under 0.001 units add nothing but still clear the anchor and focus.
        /// </summary>
        public void GlideTo(Vector2 goal) {
            var (x, z) = SiteFrame.FromUnity(Target);
            Vector2 from = GlideGoal ?? new Vector2(x, z);
            if (glides.Count == 0) glideBase = from;
            Vector2 move = goal - from;
            focusGoal = null;
            zoomAnchor = null;
            if (move.sqrMagnitude < 1e-6f) return;
            glides.Add((move, 0f, GlideSeconds(move.magnitude, Distance)));
        }

        public void LandAt(Vector2 hex) {
            Vector2 stand = LandingSpot(hex);
            LandingStand = stand;
            Debug.Log($"Camera: landing on the hex at ({hex.x:0.0}, {hex.y:0.0}) from {Distance:0} m: {LandingNote}.");
            LandingHex = hex;
            GlideTo(stand);
            Vector2 toHex = hex - stand;
            // Yaw turns the short way to face from the stand to the hex.
            landYawChange = Mathf.DeltaAngle(Yaw * Mathf.Rad2Deg, Mathf.Atan2(-toHex.x, -toHex.y) * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            landPitchChange = LookPitch(stand, hex) - Pitch;
            landTurned = landTilted = 0f;
            landWeightFrom = EyeWeight;
            landFrom = Mathf.Log(Distance);
            float longest = 0f;
            float early = 0f;
            foreach (var (move, age, seconds) in glides) {
                // The zoom waits for the longest far glide (over half of max(Distance, 10)):
                // landAge starts negative until 30% of that glide's length remains. A fresh 1 s
                // glide gives landAge -0.7.
                if (move.magnitude > 0.5f * Mathf.Max(Distance, 10f) && seconds - age > longest) {
                    longest = seconds - age;
                    early = 0.3f * seconds;
                }
            }
            landAge = -Mathf.Max(0f, longest - early);
            // Longer from farther out: 0.7 + 0.15 * ln(from / MinDistance), clamped to 0.8..1.6 s.
            // From 1080 that is about 0.7 + 0.88 = 1.58 s.
            landDuration = Mathf.Clamp(0.7f + 0.15f * (landFrom - Mathf.Log(MinDistance)), LandShortest, LandLongest);
            landRate = 0f;
            // logTarget is pinned to the landing's own value, so StepLanding can tell when another
            // zoom changes it.
            landSet = landFrom;
            logTarget = landFrom;
            logVelocity = 0f;
            landing = true;
            LandingEnd = null;
        }

        /// <summary>
        /// Glides take longer for moves that are long compared with the distance. With distance
        /// 100, a move of 150 gives share 0.5 and 0.475 s; a move of 600 gives share 2 and 1.2 s,
        /// the cap.
        /// </summary>
        public static float GlideSeconds(float move, float distance) {
            float share = move / (3f * Mathf.Max(distance, 10f));
            return share <= 1f ? Mathf.Lerp(GlideShortest, GlideLongest, share) : Mathf.Min(GlideLongest * share, 1.2f);
        }

        /// <summary>
        /// The caller's name is recorded as the reason. GuideTo is exempt from stopping the tour it
        /// is starting.
        /// </summary>
        public void StopGlide([CallerMemberName] string by = "") {
            if (by != "GuideTo") StopGuide("stopped by " + by);
            if (landing || glides.Count > 0) LandingEnd = "stopped by " + by;
            glides.Clear();
            landing = false;
        }

        /// <summary>
        /// Rebuilds the position each frame from the base plus each move times its eased share, so
        /// overlapping glides blend. The queue is cleared once all are done.
        /// </summary>
        void StepGlide(float delta) {
            if (glides.Count == 0 || delta <= 0f) return;
            Vector2 at = glideBase;
            bool done = true;
            for (int i = 0; i < glides.Count; i++) {
                var (move, age, seconds) = glides[i];
                age += delta;
                glides[i] = (move, age, seconds);
                at += move * EyeLevel.Ease(age / seconds);
                done &= age >= seconds;
            }
            var (x, z) = SiteFrame.FromUnity(Target);
            MoveTarget(at.x - x, at.y - z);
            if (done) glides.Clear();
        }

        void StepLanding(float delta) {
            if (!landing || delta <= 0f) return;
            // Any zoom other than the landing's own ends it, and the landing's rate is handed to
            // the spring so the zoom carries on smoothly.
            if (Mathf.Abs(logTarget - landSet) > 1e-5f) {
                landing = false;
                logVelocity = landRate;
                LandingEnd = "another zoom took over";
                return;
            }
            landAge += delta;
            // The share is held at zero while landAge is still negative.
            float share = Mathf.Max(0f, landAge) / landDuration;
            float log = Mathf.Lerp(landFrom, Mathf.Log(MinDistance), EyeLevel.Ease(share));
            landRate = (log - Mathf.Log(Distance)) / delta;
            Distance = Mathf.Exp(log);
            float turned = EyeLevel.Ease(share);
            // Only the change in share since last frame is added, so yaw from other input still
            // counts.
            Yaw += landYawChange * (turned - landTurned);
            landTurned = turned;
            // Pitch tilts as the eye weight rises toward eye level. Starting at or above weight
            // 0.999, it follows the turn's share instead.
            float tilted = landWeightFrom < 0.999f ? Mathf.Clamp01((EyeWeight - landWeightFrom) / (1f - landWeightFrom)) : turned;
            if (share >= 1f) tilted = 1f;
            Pitch += landPitchChange * (tilted - landTilted);
            landTilted = tilted;
            logTarget = landSet = log;
            logVelocity = 0f;
            if (share >= 1f) {
                landing = false;
                LandingEnd = "landed";
            }
        }

        /// <summary>
        /// Losing focus also drops any drag so it does not stick.
        /// </summary>
        public void OnApplicationFocus(bool focused) {
            if (SharedScreen.IgnoreFocus) return;
            unfocused = !focused;
            if (!focused) dragButton = -1;
        }

        /// <summary>
        /// Reads mouse and keys for the orbit camera. It sets the click flags, drags, scroll and
        /// trackpad gestures, and the key axes that DriveKeys and StepWalk use.
        /// </summary>
        void HandleInput(float delta) {
            bool Held(string id) => KeyHeld(id) && !suppressed.Contains(id);
            // These flags hold for one frame only.
            LeftClickReleased = false;
            RightClickReleased = false;
            LeftDragReleased = false;
            PointingFrame();
            Mouse mouse = Mouse.current;
            bool blocked = PointerBlocked();
            // Without focus, a key-held lens is let go and nothing is read.
            if (unfocused) {
                if (lensKey && !lensFingers) lens.LetGo();
                lensKey = false;
                return;
            }
            ViewZoomKey(mouse, blocked);
            bool movingTree = MovingTree();
            // Moving a tree takes the pointer, so any camera drag ends.
            if (movingTree) dragButton = -1;
            if (mouse != null) {
                Vector2 pointer = FixedCanvas.Pointer(mouse.position.ReadValue());
                bool alt = KeyInput.Alt;
                PointerFrame(pointer, mouse.leftButton.wasPressedThisFrame, mouse.rightButton.wasPressedThisFrame, mouse.middleButton.wasPressedThisFrame,
                    mouse.leftButton.isPressed, mouse.rightButton.isPressed, mouse.middleButton.isPressed, !blocked && !movingTree);
                Vector2 scroll = mouse.scroll.ReadValue();
                // With the lens key held, the wheel dials the lens instead of scrolling.
                if (!blocked && scroll.sqrMagnitude > 1e-8f) {
                    if (lensKey) ViewZoomWheel(scroll.y);
                    else if (!ScrollBlocked()) Scroll(scroll, pointer, KeyInput.Command, alt, KeyInput.Shift);
                }
                TrackpadGestures(PointingWatch.Pinch, PointingWatch.Twist, pointer, blocked);
            }
            if (KeysBlocked()) return;
            CameraKeysFrame(KeyInput.Command);
            // Camera keys are still tracked while a tree moves, but do not move the camera.
            if (movingTree) return;
            float right = (Held("camera-right") ? 1f : 0f) - (Held("camera-left") ? 1f : 0f);
            float forward = (Held("camera-forward") ? 1f : 0f) - (Held("camera-back") ? 1f : 0f);
            float turn = (Held("camera-turn-right") ? 1f : 0f) - (Held("camera-turn-left") ? 1f : 0f);
            DriveKeys(delta, right, forward, turn * LensRate, KeyInput.Shift);
            // Tilt keys move FollowKeyTilt radians per second, slowed by LensRate.
            float tilt = ((Held("camera-tilt-above") ? 1f : 0f) - (Held("camera-tilt-horizon") ? 1f : 0f)) * delta * FollowKeyTilt * LensRate;
            if (tilt != 0f)
                Pitch = Mathf.Clamp(Pitch + tilt, Mathf.Min(PitchFloor, Pitch), Mathf.Max(MaxPitch, Pitch));
        }

        // A camera key pressed together with Command is held back until released.
        public void CameraKeysFrame(bool command) {
            foreach (string id in SiteController.CameraKeyIds) {
                if (!KeyHeld(id)) {
                    suppressed.Remove(id);
                    heldKeys.Remove(id);
                } else if (heldKeys.Add(id) & command) {
                    suppressed.Add(id);
                }
            }
        }

        public bool CameraKeyMovesForTest(string id) {
            return KeyHeld(id) && !suppressed.Contains(id);
        }

        /// <summary>
        /// Space: in the photo camera, a photo glide. With no selected cell, a jump. A second press
        /// within DoublePressSeconds, or a press at walking eye weight, lands on the cell;
        /// otherwise it glides over it.
        /// </summary>
        public void SpaceGlide(bool jump = true) {
            if (aimOn) return;
            if (PhotoCamera) { PhotoSpaceGlide(); return; }
            Vector2? selected = SelectedCellCenter();
            if (selected == null) {
                if (jump) Jump();
                return;
            }
            Vector2 cell = selected.Value;
            if (landing) {
                Debug.Log("Camera: Space during a landing does nothing.");
                return;
            }
            if (Following) {
                Debug.Log("Camera: Space while following does nothing; Stop Follow or Esc ends the follow.");
                return;
            }
            float now = Time.unscaledTime;
            if (now - lastSpace <= DoublePressSeconds || EyeWeight > WalkWeight) {
                LandAt(cell);
                // Reset so the next press glides again instead of landing.
                lastSpace = float.NegativeInfinity;
                return;
            }
            GlideTo(cell);
            lastSpace = now;
        }

        public void KeyMove(float delta, float right, float forward, float turn, bool fast) {
            KeyMove(delta, right, forward, turn, fast ? 1f : 0f);
        }

        /// <summary>
        /// Moves and turns the orbit from key axes. Speed comes from EyeLevel.KeyboardSpeed, and
        /// turning is speed over the orbit lever, so the eye sweeps at about the walking speed.
        /// </summary>
        public void KeyMove(float delta, float right, float forward, float turn, float sprint) {
            if (delta <= 0f || right == 0f && forward == 0f && turn == 0f) return;
            float weight = EyeWeight;
            float speed = EyeLevel.KeyboardSpeed(Distance, weight);
            float lever = EyeLevel.OrbitLever(speed);
            if (sprint > 0f) speed *= Mathf.Lerp(1f, EyeLevel.ShiftFactor(weight), sprint);
            float turned = turn * speed / lever * delta;
            if (right != 0f || forward != 0f) {
                // Moving along the middle heading of this frame's turn, scaled by sin(h)/h, gives
                // the chord of the arc being turned. A straight step would drift outward.
                float heading = Yaw - turned * 0.5f;
                float half = turned * 0.5f;
                float chord = Mathf.Abs(half) > 1e-6f ? Mathf.Sin(half) / half : 1f;
                // Diagonal input is normalised so it is not faster.
                float step = speed * delta * chord / Mathf.Max(1f, Mathf.Sqrt(right * right + forward * forward));
                userPanned = true;
                // While following, move keys orbit and tilt around the subject.
                if (Following) {
                    float length = Mathf.Max(1f, Mathf.Sqrt(right * right + forward * forward));
                    FollowOrbitRadians(right / length * speed / lever * delta, forward / length * FollowKeyTilt * delta);
                    Yaw -= turned;
                    return;
                }
                float dx = (Mathf.Cos(heading) * right - Mathf.Sin(heading) * forward) * step;
                float dz = (-Mathf.Sin(heading) * right - Mathf.Cos(heading) * forward) * step;
                bool holds = FlightHolds;
                // In holding flight, flightLift makes up for the eye height the move changes,
                // eased in by flightEase. The speed feeds StepFlightHeight's look-ahead.
                float before = holds ? OrbitPlace().y : 0f;
                var (fromX, fromZ) = SiteFrame.FromUnity(Target);
                MoveTarget(dx, dz);
                if (holds) {
                    flightLift += (before - OrbitPlace().y) * Mathf.SmoothStep(0f, 1f, flightEase);
                    var (toX, toZ) = SiteFrame.FromUnity(Target);
                    flightSpeed = new Vector2(toX - fromX, toZ - fromZ) / delta;
                }
            }
            Yaw -= turned;
        }

        /// <summary>
        /// The mouse state machine. A press starts a drag when none runs and starting is allowed:
        /// left before right before middle. Motion is summed into dragTravel. On release, the click
        /// flags are set from ClickSlop.
        /// </summary>
        public void PointerFrame(Vector2 position, bool leftPressed, bool rightPressed, bool middlePressed, bool leftHeld, bool rightHeld, bool middleHeld, bool canStart) {
            if (dragButton < 0 && canStart) {
                if (leftPressed) {
                    dragButton = 0;
                    dragTravel = 0f;
                    lastPointer = position;
                    leftOrigin = position;
                } else if (rightPressed) {
                    dragButton = 2;
                    dragTravel = 0f;
                    lastPointer = position;
                } else if (middlePressed) {
                    dragButton = 1;
                    dragTravel = 0f;
                    lastPointer = position;
                }
            }
            float scale = Mathf.Max(0.01f, InterfaceScale());
            float dx = (position.x - lastPointer.x) / scale;
            // Screen y grows upward; dy is flipped so a downward drag is positive.
            float dy = -(position.y - lastPointer.y) / scale;
            lastPointer = position;
            if (dragButton < 0) return;
            dragTravel += Mathf.Abs(dx) + Mathf.Abs(dy);
            bool held;
            switch (dragButton) {
                case 0: held = leftHeld; break;
                case 1: held = middleHeld; break;
                default: held = rightHeld; break;
            }
            if (DragTurns && (dx != 0f || dy != 0f)) {
                zoomAnchor = null;
                Yaw -= dx * DragTurn * LensRate;
                Pitch = Mathf.Clamp(Pitch + dy * DragTilt * LensRate, Mathf.Min(PitchFloor, Pitch), Mathf.Max(MaxPitch, Pitch));
            }
            // The release of the dragging button ends the drag.
            if (held) return;
            if (dragButton == 0) {
                LeftClickReleased = dragTravel < ClickSlop;
                LeftDragReleased = !LeftClickReleased;
                LeftDragEnd = position;
            } else if (dragButton == 2) {
                RightClickReleased = dragTravel < ClickSlop;
            }
            dragButton = -1;
        }

        /// <summary>
        /// Routes a scroll by ScrollMoves to orbit, sideways pan, pan, look or zoom. Which one
        /// applies is fixed at the start of each burst.
        /// </summary>
        void Scroll(Vector2 scroll, Vector2 pointer, bool command, bool alt, bool shift) {
            float now = ScrollClock();
            // A gap of more than 0.3 s starts a burst: look mode is chosen again, the held move is
            // forgotten and the coast gain resets.
            if (now - lastScrollAt > 0.3f) {
                scrollLooks = SlideLooks;
                scrollHeld = null;
                coast.Reset();
            }
            lastScrollAt = now;
            bool trackpad = ControlScheme.Trackpad;
            ScrollMove move = ScrollMoves.Keep(ScrollMoves.Of(scroll, trackpad, command, alt, shift, scrollLooks), trackpad, ref scrollHeld);
            switch (move) {
                case ScrollMove.Orbit:
                    zoomAnchor = null;
                    Yaw -= scroll.x * ScrollTurn;
                    Pitch = Mathf.Clamp(Pitch - scroll.y * ScrollTilt, Mathf.Min(PitchFloor, Pitch), Mathf.Max(MaxPitch, Pitch));
                    return;
                case ScrollMove.PanSideways:
                    zoomAnchor = null;
                    // Sideways pan uses whichever axis moved more.
                    float sideways = Mathf.Abs(scroll.x) > Mathf.Abs(scroll.y) ? scroll.x : scroll.y;
                    PanPixels(-sideways * 4f, 0f);
                    return;
                case ScrollMove.Pan:
                    zoomAnchor = null;
                    SlidePan(scroll, pointer);
                    return;
                case ScrollMove.Look:
                    zoomAnchor = null;
                    SlideLook(scroll, now);
                    return;
                default:
                    if (Mathf.Abs(scroll.y) < 0.0001f) return;
                    // One unit upward at wheelPixelsPerUnit 100 gives -0.1, so the goal shrinks by
                    // 10%.
                    WheelZoom(Mathf.Clamp(-scroll.y * wheelPixelsPerUnit * 0.001f, -0.24f, 0.24f), pointer);
                    return;
            }
        }

        /// <summary>
        /// Zoom toward the pointer: the spot under it becomes the anchor StepZoom pulls the target
        /// to. Free flight scrolls along the view instead, and following zooms straight in.
        /// </summary>
        void WheelZoom(float amount, Vector2 pointer) {
            if (aimOn) { AimZoom(1f + amount); return; }
            if (FreeFlight() && !Following) { ScrollAlongView(amount, pointer); return; }
            logTarget = Mathf.Log(Mathf.Clamp(Mathf.Exp(logTarget) * (1f + amount), ZoomFloor, Ceiling));
            zoomAnchor = Following ? null : PlaneHit(pointer);
            zoomAnchorInSky = false;
        }

        /// <summary>
        /// Starts the pointing-device watch once. The -= then += keeps a single settings handler. A
        /// switch of device is passed to ControlScheme.
        /// </summary>
        static void PointingFrame() {
            if (!PointingWatch.Begun) {
                PointingWatch.Begin(ControlScheme.Trackpad ? PointingDevice.Trackpad : PointingDevice.Mouse, ControlScheme.ChoiceFixed);
                ControlScheme.ChosenInSettings -= PointingWatch.Stop;
                ControlScheme.ChosenInSettings += PointingWatch.Stop;
            }
            PointingWatch.Step();
            if (PointingWatch.Switched != PointingDevice.None)
                ControlScheme.Detected(PointingWatch.Switched == PointingDevice.Trackpad);
        }

        /// <summary>
        /// A pinch p becomes 1 / (1 + p) - 1. p = 0.25 gives -0.2, a zoom in. p is floored at -0.5,
        /// and the result is clamped to ±0.24. Twist turns the view by its degrees.
        /// </summary>
        void TrackpadGestures(float pinch, float twistDegrees, Vector2 pointer, bool blocked) {
            if (blocked || lensKey) return;
            if (pinch != 0f)
                WheelZoom(Mathf.Clamp(1f / (1f + Mathf.Max(pinch, -0.5f)) - 1f, -0.24f, 0.24f), pointer);
            if (twistDegrees != 0f) Yaw -= twistDegrees * Mathf.Deg2Rad;
        }

        public void TrackpadGesturesForTest(float pinch, float twistDegrees, Vector2 pointer, bool blocked = false) {
            TrackpadGestures(pinch, twistDegrees, pointer, blocked);
        }

        /// <summary>
        /// The batch device screen, when active, stands for the real screen size.
        /// </summary>
        static Rect DevicePixelRect() {
            if (BatchDeviceScreen.Active) {
                RectInt pixels = BatchDeviceScreen.PixelRect;
                return new Rect(pixels.x, pixels.y, pixels.width, pixels.height);
            }
            return new Rect(0f, 0f, Screen.width, Screen.height);
        }

        void HandleTouch(float delta) {
            StepTouch(TouchReader.ReadEvents(), TouchReader.EventTime, delta, DevicePixelRect());
        }

        public void TouchFrameForTest(IReadOnlyList<TouchPoint> rawTouches, float now, float delta, Vector2 screen) {
            TouchFrameForTest(rawTouches, now, delta, new Rect(0f, 0f, screen.x, screen.y));
        }

        public void TouchFrameForTest(IReadOnlyList<TouchPoint> rawTouches, float now, float delta, Rect device) {
            StepTouch(rawTouches, now, delta, device);
            StepFrame(delta);
        }

        /// <summary>
        /// The edge-slider bands apply only in the touch layout. They come from Frame5Layout in
        /// points and are converted to pixels; otherwise the bands are empty.
        /// </summary>
        void UpdateEdgeBands(float ppp, Rect device) {
            if (InterfaceLayout.Touch && device.width > 0f && device.height > 0f) {
                float widthPoints = device.width / ppp;
                float heightPoints = device.height / ppp;
                var insets = InterfaceLayout.SafeInsets(ppp);
                float corner = InterfaceLayout.CornerRadius(ppp);
                var (left, right) = Frame5Layout.EdgeSliderBands(widthPoints, heightPoints, insets, corner, InterfaceLayout.Tablet, null);
                touches.LeftEdgeBand = PanelPointsToScreenPixels(left, heightPoints, ppp, device.position);
                touches.RightEdgeBand = PanelPointsToScreenPixels(right, heightPoints, ppp, device.position);
                return;
            }
            touches.LeftEdgeBand = Rect.zero;
            touches.RightEdgeBand = Rect.zero;
        }

        /// <summary>
        /// Panel rectangles have y downward in points; screen pixels have y upward. With height 800
        /// points at 2 px per point, panel y 100..200 becomes pixel y 1200..1400.
        /// </summary>
        static Rect PanelPointsToScreenPixels(Rect panel, float screenHeightPoints, float ppp, Vector2 origin) {
            if (!(panel.width > 0f) || !(panel.height > 0f)) return Rect.zero;
            return Rect.MinMaxRect(origin.x + panel.xMin * ppp, origin.y + (screenHeightPoints - panel.yMax) * ppp,
                origin.x + panel.xMax * ppp, origin.y + (screenHeightPoints - panel.yMin) * ppp);
        }

        /// <summary>
        /// One touch frame for the orbit camera. The stick takes its fingers first, the lens may
        /// take the gesture, and the rest pan, look, zoom, twist, paint or land. Outputs for
        /// callers are set here.
        /// </summary>
        void StepTouch(IReadOnlyList<TouchPoint> rawTouches, float now, float delta, Rect device) {
            TouchTap = null;
            TouchLongPress = null;
            TouchDoubleTap = null;
            TouchPressAt = TouchDragAt = null;
            TouchLift = null;
            TouchPaint = null;
            TouchPaintEnded = false;
            TouchBox = null;
            TouchBoxEnded = null;
            touches.PixelsPerPoint = Mathf.Max(0.01f, InterfaceScale());
            UpdateEdgeBands(touches.PixelsPerPoint, device);
            touches.Update(StickFingers(rawTouches, now, device), now, ScreenPointBlocked);
            DriveStick(delta);
            // Each new touch cancels the focus slide and chooses look or grab, and whether the
            // finger belongs to something else.
            if (touches.Began) {
                focusGoal = null;
                touchLooks = aimOn || EyeWeight >= LookWeight;
                Vector2? began = touches.BeganAt;
                fingerTaken = began != null && FingerTakenAt(began.Value);
            }
            // A lens held by fingers takes the whole gesture.
            if (ViewZoomFingers()) return;
            // A claimed finger only reports press, drag, lift and tap. Edge sliders and two-finger
            // moves still move the camera.
            if (MovingTree() || fingerTaken) {
                if (touches.DragPosition is Vector2 dragged) TreeDragged?.Invoke(dragged);
                TouchPressAt = touches.BeganAt;
                TouchDragAt = touches.DragPosition;
                TouchLift = touches.Lifted;
                // A finger the stick took off the field, or one that began in an edge band, counts
                // as a lift.
                if (TouchLift == null && stick.TookFromField is Vector2 took) TouchLift = (took, false);
                if (TouchLift == null && touches.EdgeBeganAt is Vector2 edge) TouchLift = (edge, false);
                TouchTap = touches.Tap;
                if (touches.EdgeRise != 0f) ApplyEdgeRise(touches.EdgeRise);
                if (touches.EdgeTilt != 0f) ApplyEdgeTilt(touches.EdgeTilt);
                if (touches.PanFingers == 2 && touches.Pan != Vector2.zero) TwoFingerPan();
                if (touches.Zoom != 1f || touches.Twist != 0f) ApplyTwoFingers();
            } else {
                // Painting is chosen at touch start and only where one finger does not look
                // around.
                if (touches.Began) painting = OneFingerPaints() && !touchLooks;
                if (touches.EdgeRise != 0f) ApplyEdgeRise(touches.EdgeRise);
                if (touches.EdgeTilt != 0f) ApplyEdgeTilt(touches.EdgeTilt);
                if (painting && touches.PanFingers == 1 && touches.Pan != Vector2.zero) {
                    TouchPaint = (touches.PanFrom, touches.PanFrom + touches.Pan);
                } else if (touches.Pan != Vector2.zero) {
                    if (touchLooks && touches.PanFingers == 1 && !Following) LookAround(touches.Pan);
                    else TwoFingerPan();
                }
                ApplyTwoFingers();
                TouchTap = touches.Tap;
                TouchDoubleTap = touches.DoubleTap;
                TouchLongPress = touches.LongPress;
                TouchBox = touches.HeldDrag;
                TouchBoxEnded = touches.HeldDragEnded;
                if (touches.DoubleTap is Vector2 doubleTap && DoubleTapZooms()) {
                    if (Following) {
                        logTarget = Mathf.Log(Mathf.Clamp(Mathf.Exp(logTarget) * 0.5f, ZoomFloor, Ceiling));
                    } else {
                        Vector2? hex = HexCenterAt(doubleTap);
                        // A double tap on a hex large on screen lands on it; elsewhere it halves
                        // the zoom goal and slides toward the tapped ground. While following it
                        // only halves the zoom.
                        if (hex != null && HexScreenPoints(hex.Value) >= LandHexPoints) {
                            if (!landing) {
                                focusGoal = null;
                                LandAt(hex.Value);
                            }
                        } else {
                            Vector3? hit = PlaneHit(doubleTap);
                            if (hit != null) focusGoal = hit;
                            logTarget = Mathf.Log(Mathf.Clamp(Mathf.Exp(logTarget) * 0.5f, ZoomFloor, Ceiling));
                        }
                    }
                }
                // A two-finger tap doubles the zoom goal, with MinDistance rather than ZoomFloor
                // as the lower bound.
                if (touches.TwoFingerTap)
                    logTarget = Mathf.Log(Mathf.Clamp(Mathf.Exp(logTarget) * 2f, MinDistance, Ceiling));
                if (touches.Ended && painting) {
                    TouchPaintEnded = true;
                    painting = false;
                }
            }
            // The focus slide covers the same share of the gap per frame as the zoom spring.
            if (focusGoal is Vector3 goal && !Following) {
                var (gx, gz) = SiteFrame.FromUnity(goal);
                var (tx, tz) = SiteFrame.FromUnity(Target);
                float share = 1f - Mathf.Exp(-ZoomFrequency * delta);
                MoveTarget((gx - tx) * share, (gz - tz) * share);
                if (new Vector2(gx - tx, gz - tz).magnitude < 0.5f) focusGoal = null;
            }
        }

        /// <summary>
        /// Near eye level two fingers pan by pixels; from above, they grab the ground.
        /// </summary>
        void TwoFingerPan() {
            if (touchLooks) {
                PanPixels(touches.Pan.x / touches.PixelsPerPoint, -touches.Pan.y / touches.PixelsPerPoint);
                return;
            }
            GrabPan(touches.PanFrom, touches.PanFrom + touches.Pan);
        }

        void ApplyTwoFingers() {
            if (touches.Zoom != 1f) ZoomAbout(touches.Zoom, touches.Center);
            if (touches.Twist != 0f) Yaw -= touches.Twist;
        }

        /// <summary>
        /// Dragging the slider up (positive pixels) tilts down, at EdgeTiltPerPoint radians per
        /// point.
        /// </summary>
        void ApplyEdgeTilt(float pixels) {
            Pitch = Mathf.Clamp(Pitch - pixels / touches.PixelsPerPoint * EdgeTiltPerPoint, Mathf.Min(PitchFloor, Pitch), Mathf.Max(MaxPitch, Pitch));
        }

        float OrbitReach(float distance, float pitch) {
            return EyeLevel.Radius(distance, EyeLevel.Weight(distance)) * Mathf.Cos(EyeLevel.OrbitPitch(pitch, distance, FreeLook()));
        }

        /// <summary>
        /// The edge slider changes height. 100 px at 2 px per point is 50 points, times 0.008 gives
        /// ×e^0.4, about 1.49. The target then shifts by the change in horizontal reach so the eye
        /// rises in place.
        /// </summary>
        void ApplyEdgeRise(float pixels) {
            if (Following) {
                FollowRise(pixels / touches.PixelsPerPoint * EdgeRiseLogPerPoint);
                return;
            }
            bool roofed = RoofOver() != null;
            float before = Distance;
            float after = Mathf.Clamp(before * Mathf.Exp(pixels / touches.PixelsPerPoint * EdgeRiseLogPerPoint), Mathf.Min(ZoomFloor, before), Ceiling);
            if (Mathf.Approximately(after, before)) return;
            if (landing) { landing = false; LandingEnd = "edge slider took over"; }
            if (glides.Count > 0) glides.Clear();
            float eyeBefore = OrbitPlace().y;
            Vector3 targetBefore = Target;
            float reachBefore = OrbitReach(before, Pitch);
            Distance = after;
            logTarget = Mathf.Log(after);
            logVelocity = 0f;
            zoomAnchor = null;
            float floorBefore = EyeLevel.LookUpFloor(before, FreeFlight());
            float floorAfter = EyeLevel.LookUpFloor(after, FreeFlight());
            // A pitch at the old floor is raised to the new one when zooming out.
            if (after > before && Pitch >= floorBefore - 0.0001f && Pitch < floorAfter) Pitch = floorAfter;
            if (!roofed) {
                float reachAfter = OrbitReach(after, Pitch);
                Vector2 move = GroundWalk.ForwardOf(Yaw) * (reachAfter - reachBefore);
                if (move.sqrMagnitude > 1e-12f) {
                    MoveTarget(move.x, move.y, after > before);
                    float eyeAfter = OrbitPlace().y;
                    // The shift is undone if the eye went the wrong way in height or ended under a
                    // roof.
                    if (after > before && eyeAfter <= eyeBefore || after < before && eyeAfter >= eyeBefore || RoofOver() != null)
                        Target = targetBefore;
                }
            }
        }

        /// <summary>
        /// One pixel turns by the vertical field of view over the pixel height. 60° over 1200 px is
        /// about 0.00087 rad.
        /// </summary>
        void LookAround(Vector2 pan) {
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            float perPixel = viewCamera.fieldOfView * Mathf.Deg2Rad / Mathf.Max(1, viewCamera.pixelHeight);
            Yaw += pan.x * perPixel;
            Pitch = Mathf.Clamp(Pitch + pan.y * perPixel, Mathf.Min(PitchFloor, Pitch), Mathf.Max(MaxPitch, Pitch));
        }

        /// <summary>
        /// Scrolling looks around while aiming, near eye level, or when flying and looking up past
        /// MinPitch.
        /// </summary>
        public bool SlideLooks {
            get { return aimOn || EyeWeight >= LookWeight || FreeFlight() && Pitch < MinPitch; }
        }

        /// <summary>
        /// The coast gain speeds up sustained scrolling. ControlScheme can invert the direction.
        /// </summary>
        void SlideLook(Vector2 scroll, float now) {
            float rate = SlideLookPerUnit * ControlScheme.SlideSpeed * LensRate * coast.Gain(scroll.magnitude, now) * (ControlScheme.InvertLook ? -1f : 1f);
            Yaw -= scroll.x * rate;
            Pitch = Mathf.Clamp(Pitch - scroll.y * rate, Mathf.Min(PitchFloor, Pitch), Mathf.Max(MaxPitch, Pitch));
        }

        void SlidePan(Vector2 scroll, Vector2 pointer) {
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            float perPixel = viewCamera.fieldOfView * Mathf.Deg2Rad / Mathf.Max(1, viewCamera.pixelHeight);
            // Each scroll unit is turned into the pixel span of 0.03 rad of view, times the slide
            // speed.
            Vector2 move = -scroll * (SlideLookPerUnit / perPixel * ControlScheme.SlideSpeed);
            if (EyeWeight >= LookWeight) {
                float scale = Mathf.Max(0.01f, InterfaceScale());
                PanPixels(move.x / scale * LensRate, -move.y / scale * LensRate);
                return;
            }
            GrabPan(pointer, pointer + move);
        }

        Vector3? PlaneHit(Vector2 screen) {
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            return PlaneHit(viewCamera.ScreenPointToRay(screen));
        }

        /// <summary>
        /// The plane sits at the pivot height. Hits farther than lerp(20 * Distance, 150, weight)
        /// count as none: at Distance 100 and weight 0, that is 2000.
        /// </summary>
        Vector3? PlaneHit(Ray ray) {
            float weight = EyeWeight;
            var (x, z) = SiteFrame.FromUnity(Target);
            float y = weight > 0f ? Mathf.Lerp(Target.y, GroundY(x, z), weight) : Target.y;
            Plane plane = new Plane(Vector3.up, new Vector3(Target.x, y, Target.z));
            if (!plane.Raycast(ray, out float reach) || reach > Mathf.Lerp(Distance * 20f, 150f, weight)) return null;
            return ray.GetPoint(reach);
        }

        /// <summary>
        /// Moves the target so the ground point under the start stays under the end. The move is
        /// capped at Distance. Without two ground hits it pans by pixels.
        /// </summary>
        void GrabPan(Vector2 from, Vector2 to) {
            userPanned = true;
            if (Following) {
                float scale = Mathf.Max(0.01f, InterfaceScale());
                FollowOrbit((to.x - from.x) / scale, -(to.y - from.y) / scale);
                return;
            }
            if (PlaneHit(from) is Vector3 grabbed && PlaneHit(to) is Vector3 released) {
                Vector3 move = grabbed - released;
                if (move.magnitude > Distance) move = move.normalized * Distance;
                MoveTarget(move.x, -move.z);
                return;
            }
            float pixelScale = Mathf.Max(0.01f, InterfaceScale());
            PanPixels((to.x - from.x) / pixelScale, -(to.y - from.y) / pixelScale);
        }

        /// <summary>
        /// Pinch zoom, applied at once rather than eased. It pulls the target toward the pinch
        /// centre by (1 - after / before) * (1 - eye weight): a ratio of 0.8 from above moves it
        /// 20% of the way.
        /// </summary>
        void ZoomAbout(float ratio, Vector2 center) {
            if (aimOn) { AimZoom(ratio); return; }
            float before = Distance;
            float after = Mathf.Clamp(before * ratio, Mathf.Min(ZoomFloor, before), Ceiling);
            if (Mathf.Approximately(after, before)) return;
            float share = Following ? 0f : 1f - EyeWeight;
            SetDistance(after);
            logTarget = Mathf.Log(after);
            logVelocity = 0f;
            if (share > 0f && PlaneHit(center) is Vector3 hit) {
                var (hx, hz) = SiteFrame.FromUnity(hit);
                var (tx, tz) = SiteFrame.FromUnity(Target);
                float pull = (1f - after / before) * share;
                MoveTarget((hx - tx) * pull, (hz - tz) * pull);
            }
        }

        /// <summary>
        /// Pans opposite the finger along the view's right and forward on the ground, at
        /// EyeLevel.PanPerPixel. Following turns it into an orbit.
        /// </summary>
        void PanPixels(float dx, float dy) {
            userPanned = true;
            if (dx == 0f && dy == 0f) return;
            if (Following) { FollowOrbit(dx, dy); return; }
            float perPixel = EyeLevel.PanPerPixel(Distance, EyeWeight);
            float rightX = Mathf.Cos(Yaw);
            float rightZ = -Mathf.Sin(Yaw);
            float forwardX = -rightZ;
            float forwardZ = rightX;
            MoveTarget(-dx * perPixel * rightX - dy * perPixel * forwardX, -dx * perPixel * rightZ - dy * perPixel * forwardZ);
        }

        /// <summary>
        /// Uses an even-odd crossing test and the nearest point on the edges. A point inside, or
        /// within margin of an edge, is kept; otherwise it is moved to margin from the nearest edge
        /// point, along the outward line. Square 0..10 with p (15, 5) and margin 2 gives (12, 5).
        /// </summary>
        public static Vector2 ClampToArea(Vector2 p, IReadOnlyList<Vector2> polygon, float margin) {
            if (polygon == null || polygon.Count < 3) return p;
            bool inside = false;
            Vector2 nearest = p;
            float nearestSqr = float.MaxValue;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++) {
                Vector2 a = polygon[j];
                Vector2 b = polygon[i];
                if (b.y > p.y != a.y > p.y && p.x < (a.x - b.x) * (p.y - b.y) / (a.y - b.y) + b.x) inside = !inside;
                Vector2 side = b - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, side) / Mathf.Max(side.sqrMagnitude, 1e-6f));
                Vector2 onSide = a + side * t;
                float sqr = (p - onSide).sqrMagnitude;
                if (sqr < nearestSqr) {
                    nearestSqr = sqr;
                    nearest = onSide;
                }
            }
            if (inside || nearestSqr <= margin * margin) return p;
            return nearest + (p - nearest).normalized * margin;
        }

        /// <summary>
        /// Zero inside or for fewer than three corners; otherwise the distance to the nearest edge.
        /// </summary>
        public static float OutsideBy(Vector2 p, IReadOnlyList<Vector2> polygon) {
            if (polygon == null || polygon.Count < 3) return 0f;
            bool inside = false;
            float nearestSqr = float.MaxValue;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++) {
                Vector2 a = polygon[j];
                Vector2 b = polygon[i];
                if (b.y > p.y != a.y > p.y && p.x < (a.x - b.x) * (p.y - b.y) / (a.y - b.y) + b.x) inside = !inside;
                Vector2 side = b - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, side) / Mathf.Max(side.sqrMagnitude, 1e-6f));
                nearestSqr = Mathf.Min(nearestSqr, (p - (a + side * t)).sqrMagnitude);
            }
            return inside ? 0f : Mathf.Sqrt(nearestSqr);
        }

        /// <summary>
        /// The margin grows to how far outside the start already is. A target 30 outside with
        /// margin 25 may stay at 30 but not go farther.
        /// </summary>
        public static Vector2 KeepInField(Vector2 from, Vector2 to, IReadOnlyList<Vector2> field, float margin) {
            if (field == null) return to;
            return ClampToArea(to, field, Mathf.Max(margin, OutsideBy(from, field)));
        }

        public float EyeY(float x, float z) {
            return EyeLevel.EyeY(StandY ?? GroundY, x, z);
        }

        /// <summary>
        /// While off the ground, refuses to move under a roof whose underside would be less than
        /// 0.15 above the head (feet plus 1.5).
        /// </summary>
        bool RoofShutsOut(Vector2 from, Vector2 to) {
            if (Roofs.Count == 0 || !walk.OffGround) return false;
            float head = walk.Feet + 1.5f;
            foreach (EyeLevel.Roof roof in Roofs) {
                if (!roof.Covers(from) && roof.Covers(to) && head > roof.Underside(to) - 0.15f) return true;
            }
            return false;
        }

        /// <summary>
        /// The one path for moving the target. It clamps to PanBounds plus margin, then to
        /// PanRadius, PanArea and FieldArea, each without pulling back a target already outside.
        /// Near eye level it then walks around obstacles and roofs, and finally sets y to the
        /// ground plus 4.
        /// </summary>
        void MoveTarget(float dx, float dz, bool ignoreWalkStops = false) {
            var (x, z) = SiteFrame.FromUnity(Target);
            Vector2 from = new Vector2(x, z);
            x = Mathf.Clamp(x + dx, Mathf.Min(PanBounds.xMin - PanAreaMargin, from.x), Mathf.Max(PanBounds.xMax + PanAreaMargin, from.x));
            z = Mathf.Clamp(z + dz, Mathf.Min(PanBounds.yMin - PanAreaMargin, from.y), Mathf.Max(PanBounds.yMax + PanAreaMargin, from.y));
            float length = Mathf.Sqrt(x * x + z * z);
            // Scales the point back onto the radius: PanRadius 100 with a result 120 away gives
            // ×0.83. The current distance is used instead when larger.
            float scale = Mathf.Min(1f, Mathf.Max(PanRadius, from.magnitude) / (length > 0f ? length : 1f));
            x *= scale;
            z *= scale;
            Vector2 kept = KeepInField(from, KeepInField(from, new Vector2(x, z), PanArea, PanAreaMargin), FieldArea, FieldMargin);
            x = kept.x;
            z = kept.y;
            // Launches and callers that ask skip the walk stops.
            if (EyeWeight > 0.5f && !launching && !ignoreWalkStops) {
                var (fx, fz) = SiteFrame.FromUnity(Target);
                Vector2 walked = EyeLevel.Walk(new Vector2(fx, fz), new Vector2(x, z), p => EyeY(p.x, p.y),
                    Obstacles, GlideShortest, WalkFeet, GroundAtFunc, WalkStand);
                x = walked.x;
                z = walked.y;
                if (RoofShutsOut(new Vector2(fx, fz), new Vector2(x, z))) {
                    x = fx;
                    z = fz;
                }
            }
            Target = SiteFrame.ToUnity(x, GroundY(x, z) + 4f, z);
        }

        /// <summary>
        /// Pitch is changed only when the eye weight changes, so the look carries through the move
        /// to eye level.
        /// </summary>
        void SetDistance(float distance) {
            float before = Distance;
            Distance = distance;
            if (EyeLevel.Weight(distance) != EyeLevel.Weight(before)) {
                float pitch = EyeLevel.PitchAfterZoomAt(Pitch, before, distance, FreeFlight());
                // Zooming in while following does not drop pitch below FollowPitch, unless it was
                // already lower.
                if (Following && distance < before) pitch = Mathf.Max(pitch, Mathf.Min(Pitch, FollowPitch));
                Pitch = pitch;
            }
        }

        /// <summary>
        /// Eases ln Distance toward logTarget with a critically damped spring, then moves the
        /// target for the zoom anchor.
        /// </summary>
        void StepZoom(float delta) {
            if (delta <= 0f) return;
            float low = Mathf.Log(ZoomFloor);
            float high = Mathf.Log(Ceiling);
            logTarget = Mathf.Clamp(logTarget, low, high);
            float log = Mathf.Log(Distance);
            float lowest = Mathf.Min(low, log);
            float highest = Mathf.Max(high, log);
            float goal = logTarget;
            // While the follow lags by more than 1, a zoom-in is held out by that lag. A goal of
            // 20 with a gap of 6 is held at 25 until the follow catches up.
            if (follow != null && followGap > 1f && log > logTarget)
                goal = Mathf.Min(log, Mathf.Max(logTarget, Mathf.Log(Mathf.Exp(logTarget) + followGap - 1f)));
            float error = log - goal;
            float decay = ZoomFrequency * delta;
            // A very large step snaps to the goal.
            if (decay > 745f) {
                log = goal;
                logVelocity = 0f;
            } else {
                float pull = Mathf.Exp(-decay);
                float accel = logVelocity + ZoomFrequency * error;
                log = goal + (error + accel * delta) * pull;
                logVelocity = (logVelocity - accel * decay) * pull;
            }
            // Overshoot outside the range is clamped and stops the spring, but a distance already
            // outside is kept.
            if (log < lowest || log > highest) {
                log = Mathf.Clamp(log, lowest, highest);
                logVelocity = 0f;
            }
            float before = Distance;
            float reachBefore = zoomAnchorInSky ? LaunchReach() : 0f;
            float liftBefore = zoomAnchorInSky ? OrbitLift() : 0f;
            SetDistance(Mathf.Exp(log));
            if (zoomAnchorInSky && zoomAnchor.HasValue) {
                // A sky anchor is used only while looking up (negative pitch).
                if (Pitch >= 0f) {
                    zoomAnchor = null;
                    return;
                }
                // The target moves so the eye travels along the view: the change in reach plus the
                // change in height over the slope.
                float slope = Mathf.Tan(Mathf.Max(-Pitch, 0.02f));
                Vector2 move = GroundWalk.ForwardOf(Yaw) * (LaunchReach() - reachBefore + (OrbitLift() - liftBefore) / slope);
                if (move.sqrMagnitude > 1e-12f) MoveTarget(move.x, move.y);
                if (Mathf.Abs(log - logTarget) < 0.001f) zoomAnchor = null;
            } else if (zoomAnchor is Vector3 anchor) {
                // The anchor pulls by the same share as ZoomAbout and is dropped once the zoom is
                // within 0.001 of its goal.
                float share = 1f - EyeWeight;
                var (ax, az) = SiteFrame.FromUnity(anchor);
                var (tx, tz) = SiteFrame.FromUnity(Target);
                float pull = (1f - Distance / before) * share;
                if (share > 0f && Mathf.Abs(pull) > 1e-6f) MoveTarget((ax - tx) * pull, (az - tz) * pull);
                if (Mathf.Abs(log - logTarget) < 0.001f) zoomAnchor = null;
            }
        }

        /// <summary>
        /// The eye before clearing. While following, the pivot blends from the spring height to eye
        /// level as weight goes from 0.9 to 1. The eye lift and walk lift apply only in proportion
        /// to eye weight.
        /// </summary>
        Vector3 OrbitPlace() {
            float weight = EyeLevel.Weight(Distance);
            var (x, z) = SiteFrame.FromUnity(Target);
            float pivot = PivotY(Target);
            float settled = Mathf.SmoothStep(0f, 1f, (weight - 0.9f) / 0.1f);
            if (follow != null) pivot = Mathf.Lerp(followPivot.y, EyeY(x, z), settled);
            pivot += (EyeLiftNow + walkLift) * weight;
            return EyeLevel.Orbit(x, z, pivot, Distance, Pitch, Yaw, FreeLook());
        }

        /// <summary>
        /// Places the transform: orbit eye plus flight lift, the launch rise, pushes out of solids
        /// and roofs, the walk dip, then the look. The look is bent toward a followed body above
        /// eye level, and the lens aim is added.
        /// </summary>
        public void Apply() {
            float weight = EyeLevel.Weight(Distance);
            float settled = Mathf.SmoothStep(0f, 1f, (weight - 0.9f) / 0.1f);
            Vector3 place = OrbitPlace() + Vector3.up * flightLift;
            if (launching) place = LaunchRise(place);
            Vector3 position = Clear(place) + Vector3.up * (walk.Dip * weight);
            transform.position = position;
            Quaternion look = EyeLevel.Look(Pitch, Yaw);
            // Above eye level a follow looks at the body, offset by the play band's tangent, and
            // hands over to the plain look as settled reaches 1.
            if (follow != null && settled < 1f) {
                Vector3 toBody = followBody - position;
                if (toBody.sqrMagnitude > 0.0001f) {
                    look = Quaternion.Slerp(Quaternion.LookRotation(toBody, Vector3.up) * Quaternion.AngleAxis(Mathf.Atan(followTan) * Mathf.Rad2Deg, Vector3.right), look, settled);
                }
            }
            RestRotation = look;
            transform.rotation = lens.Active ? ViewZoom.Aimed(look, lens.Aim, lens.Power) : look;
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            if (viewCamera != null) viewCamera.nearClipPlane = EyeLevel.NearClip(weight);
        }

        /// <summary>
        /// Pushes the eye out of obstacles, keeps it 0.15 under a roof, and keeps it at least 1.4
        /// above the highest ground around it.
        /// </summary>
        Vector3 Clear(Vector3 position) {
            var (x, z) = SiteFrame.FromUnity(position);
            if (Obstacles.Count > 0) {
                Vector2 pushed = EyeLevel.PushOut(new Vector2(x, z), position.y, Obstacles, GlideShortest, WalkFeet, GroundAtFunc, null, WalkStand);
                x = pushed.x;
                z = pushed.y;
            }
            float y = position.y;
            EyeLevel.Roof roof = RoofOver();
            if (roof != null) y = Mathf.Min(y, roof.Underside(new Vector2(x, z)) - 0.15f);
            float floor = EyeLevel.HighestGround(GroundY, x, z) + 1.4f;
            return SiteFrame.ToUnity(x, Mathf.Max(y, floor), z);
        }

        /// <summary>The ground's slope at a site point, in degrees, from samples half a metre either way.</summary>
        public float SlopeInSequenceForTest(float x, float z) =>
            Mathf.Atan(new Vector2(GroundY(x + 0.5f, z) - GroundY(x - 0.5f, z), GroundY(x, z + 0.5f) - GroundY(x, z - 0.5f)).magnitude) * Mathf.Rad2Deg;

        public float HeightAboveGround {
            get {
                var (x, z) = SiteFrame.FromUnity(transform.position);
                return transform.position.y - GroundY(x, z);
            }
        }

        public bool Guiding { get { return guiding; } }
        public string GuideEnd { get; private set; }
        /// <summary>The coach's last move: when it began (unscaled), how long it takes, and where to.</summary>
        public float LastStart { get; private set; } = float.NegativeInfinity;
        public float LastDuration { get; private set; }
        public string LastDestination { get; private set; }

        /// <summary>
        /// Starts a timed tour to one view. Follows, glides and turns stop. Distance is blended in
        /// log space with an arch.
        /// </summary>
        public void GuideTo(Vector3 target, float distance, float pitch, float yaw, float seconds) {
            if (Following) StopFollow("guide");
            StopGlide();
            thirds.Stop();
            zoomAnchor = null;
            focusGoal = null;
            guideKeys = null;
            guideFromTarget = Target;
            guideToTarget = target;
            guideFromLog = Mathf.Log(Mathf.Max(Distance, MinDistance));
            guideToLog = Mathf.Log(Mathf.Clamp(distance, MinDistance, maxDistance));
            float moved = Vector3.Distance(new Vector3(Target.x, 0f, Target.z), new Vector3(target.x, 0f, target.z));
            // The arch adds log distance when the move is longer than the larger distance. A 1000
            // move at distance 100 gives 0.5 * ln 10, about 1.15, so about ×3.2 at the middle.
            guideLift = Mathf.Max(0f, Mathf.Log(Mathf.Max(1f, moved / Mathf.Max(distance, Distance)))) * 0.5f;
            guideFromPitch = Pitch;
            // Pitch may go as low as the look-up floor of the end distance when that is under
            // MinPitch.
            guideToPitch = Mathf.Clamp(pitch, Mathf.Min(MinPitch, EyeLevel.LookUpFloor(Mathf.Exp(guideToLog))), MaxPitch);
            guideFromYaw = Yaw;
            guideYawChange = Mathf.DeltaAngle(Yaw * Mathf.Rad2Deg, yaw * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            guideAge = 0f;
            guideSeconds = Mathf.Max(0.1f, seconds);
            guiding = true;
            GuideEnd = null;
            LastStart = Time.unscaledTime;
            LastDuration = guideSeconds;
            LastDestination = $"{target} at {distance:0} m";
            Debug.Log($"Camera: the coach moves the view {moved:0} m to a distance of {distance:0} m over {guideSeconds:0.0} s.");
        }

        /// <summary>
        /// Several views become a spline tour from the current view through each in turn. GuideTo
        /// sets the shared state and plain end values, which the keys then replace.
        /// </summary>
        public void GuideThrough(IReadOnlyList<CameraView> views, float seconds) {
            if (views == null || views.Count == 0) return;
            CameraView last = views[views.Count - 1];
            GuideTo(last.Target, last.Distance, last.Pitch, last.Yaw, seconds);
            if (views.Count == 1) return;
            guideKeys = new CameraView[views.Count + 1];
            guideKeyYaws = new float[views.Count + 1];
            guideKeys[0] = new CameraView(Target, Distance, Pitch, Yaw);
            guideKeyYaws[0] = Yaw;
            for (int i = 0; i < views.Count; i++) {
                CameraView view = views[i];
                float distance = Mathf.Clamp(view.Distance, MinDistance, maxDistance);
                float pitch = Mathf.Clamp(view.Pitch, Mathf.Min(MinPitch, EyeLevel.LookUpFloor(distance)), MaxPitch);
                guideKeys[i + 1] = new CameraView(view.Target, distance, pitch, view.Yaw);
                // Each yaw is unwrapped against the previous key.
                guideKeyYaws[i + 1] = guideKeyYaws[i] + Mathf.DeltaAngle(guideKeyYaws[i] * Mathf.Rad2Deg, view.Yaw * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            }
            guideLift = 0f;
        }

        public IReadOnlyList<CameraView> GuideKeysForTest { get { return guideKeys; } }

        /// <summary>
        /// Catmull-Rom through b and c: t = 0 gives b, t = 1 gives c, and a and d shape the
        /// tangents.
        /// </summary>
        public static float CatmullRom(float a, float b, float c, float d, float t) {
            return 0.5f * (2f * b + (c - a) * t + (2f * a - 5f * b + 4f * c - d) * t * t + (3f * b - a - 3f * c + d) * t * t * t);
        }

        /// <summary>
        /// Maps share onto the key segments. Four keys with share 0.5 give along 1.5: the segment
        /// from key 1 to key 2 at t 0.5. End segments repeat their end key as the outer neighbour.
        /// </summary>
        void StepGuideKeys(float share) {
            int last = guideKeys.Length - 1;
            float along = Mathf.Clamp(share * last, 0f, last);
            int from = Mathf.Min((int)along, last - 1);
            float t = along - from;
            int before = Mathf.Max(from - 1, 0);
            int to = from + 1;
            int after = Mathf.Min(from + 2, last);
            float Key(Func<int, float> of) => CatmullRom(of(before), of(from), of(to), of(after), t);
            Target = new Vector3(Key(i => guideKeys[i].Target.x), Key(i => guideKeys[i].Target.y), Key(i => guideKeys[i].Target.z));
            float log = Key(i => Mathf.Log(Mathf.Max(guideKeys[i].Distance, MinDistance)));
            Distance = Mathf.Clamp(Mathf.Exp(log), MinDistance, maxDistance);
            logTarget = Mathf.Log(Distance);
            logVelocity = 0f;
            Pitch = Mathf.Clamp(Key(i => guideKeys[i].Pitch), Mathf.Min(MinPitch, EyeLevel.LookUpFloor(Distance)), MaxPitch);
            Yaw = Key(i => guideKeyYaws[i]);
        }

        /// <summary>
        /// Distance that fits the points inside the free rectangle. When it reaches maxDistance
        /// with panels given, it fits again ignoring the panels.
        /// </summary>
        public float FitDistance(Vector3 target, float pitch, float yaw, IReadOnlyList<Vector3> points, Rect free, float from, IReadOnlyList<Rect> covered = null) {
            Camera cam = viewCamera ?? (viewCamera = GetComponent<Camera>());
            float aspect = cam != null && cam.aspect > 0f ? cam.aspect : 16f / 9f;
            float distance = EyeLevel.Fit(target, pitch, yaw, points, free, RestFieldOfView, aspect, GroundY, from, maxDistance, covered);
            if (distance >= maxDistance && covered != null && covered.Count > 0) {
                Debug.Log("Camera: no distance keeps the points clear of the panels; the fit leaves them out.");
                distance = EyeLevel.Fit(target, pitch, yaw, points, free, RestFieldOfView, aspect, GroundY, from, maxDistance, null);
            }
            return distance;
        }

        /// <summary>
        /// Like FitDistance, but also moves the centre so the points sit in the free rectangle.
        /// </summary>
        public CameraView FitView(Vector3 target, float pitch, float yaw, IReadOnlyList<Vector3> points, Rect free, IReadOnlyList<Rect> covered = null, float from = 0f) {
            Camera cam = viewCamera ?? (viewCamera = GetComponent<Camera>());
            float aspect = cam != null && cam.aspect > 0f ? cam.aspect : 16f / 9f;
            var (centre, distance) = EyeLevel.FitCentered(target, pitch, yaw, points, free, RestFieldOfView, aspect, GroundY, from, maxDistance, covered);
            if (distance >= maxDistance && covered != null && covered.Count > 0) {
                var panels = new List<string>();
                foreach (Rect panel in covered)
                    panels.Add($"{panel.xMin:F2}-{panel.xMax:F2} x {panel.yMin:F2}-{panel.yMax:F2}");
                Debug.Log("Camera: no view keeps the points clear of the panels (" + string.Join(", ", panels) + "); the fit leaves them out.");
                (centre, distance) = EyeLevel.FitCentered(target, pitch, yaw, points, free, RestFieldOfView, aspect, GroundY, from, maxDistance, null);
            }
            return new CameraView(centre, distance, pitch, yaw);
        }

        /// <summary>
        /// Does nothing unless a tour runs. With arrive, it jumps to the tour's end first.
        /// logTarget is resynced so StepZoom holds the current distance.
        /// </summary>
        public void StopGuide(string why, bool arrive = false) {
            if (!guiding) return;
            if (arrive) {
                if (guideKeys != null) {
                    StepGuideKeys(1f);
                } else {
                    Target = guideToTarget;
                    Distance = Mathf.Exp(guideToLog);
                    Pitch = guideToPitch;
                    Yaw = guideFromYaw + guideYawChange;
                }
                Apply();
            }
            guiding = false;
            guideKeys = null;
            GuideEnd = why;
            logTarget = Mathf.Log(Distance);
            logVelocity = 0f;
            if (arrive) NoteShownView();
        }

        /// <summary>
        /// Any difference from the view noted last frame, seen before automatic steps run, is taken
        /// as the player moving the view. It stamps LastPlayerMoveAt and ends a tour, keeping a
        /// zoom goal the player set.
        /// </summary>
        void StopGuideOnInput() {
            bool zoomed = Mathf.Abs(logTarget - shownLog) > 0.0001f;
            bool moved = (Target - shownTarget).sqrMagnitude > 1e-6f
                || Mathf.Abs(Pitch - shownPitch) > 1e-5f
                || Mathf.Abs(Mathf.DeltaAngle(Yaw * Mathf.Rad2Deg, shownYaw * Mathf.Rad2Deg)) > 0.001f
                || zoomed;
            if (!moved) return;
            LastPlayerMoveAt = Time.unscaledTime;
            float kept = logTarget;
            StopGuide("the player took the view");
            if (zoomed) logTarget = kept;
        }

        /// <summary>
        /// Tours use the smootherstep ease. The plain tour adds guideLift * sin(pi * e) to the log
        /// distance, zero at both ends.
        /// </summary>
        void StepGuide(float delta) {
            if (!guiding) return;
            guideAge += delta;
            float u = Mathf.Clamp01(guideAge / guideSeconds);
            float e = u * u * u * (u * (u * 6f - 15f) + 10f);
            if (guideKeys != null) {
                StepGuideKeys(e);
                if (u >= 1f) {
                    guiding = false;
                    guideKeys = null;
                    GuideEnd = "arrived";
                }
                return;
            }
            Target = Vector3.Lerp(guideFromTarget, guideToTarget, e);
            float log = Mathf.Lerp(guideFromLog, guideToLog, e) + guideLift * Mathf.Sin(Mathf.PI * e);
            Distance = Mathf.Exp(log);
            logTarget = log;
            logVelocity = 0f;
            Pitch = Mathf.Lerp(guideFromPitch, guideToPitch, e);
            Yaw = guideFromYaw + guideYawChange * e;
            if (u >= 1f) {
                guiding = false;
                GuideEnd = "arrived";
            }
        }

        void NoteShownView() {
            shownTarget = Target;
            shownPitch = Pitch;
            shownYaw = Yaw;
            shownLog = logTarget;
        }

        public bool Launching { get { return launching; } }
        public string LaunchEnd { get; private set; }
        /// <summary>
        /// The launch's eased share of its second. Key moves are scaled by it during the rise.
        /// </summary>
        float LaunchShare { get { return EyeLevel.Ease(launchAge / LaunchSeconds); } }
        float LaunchKeyShare { get { return LaunchShare; } }

        /// <summary>
        /// Launch needs free flight and an airborne jump not yet falling faster than 5 per second.
        /// </summary>
        public bool CanLaunch {
            get { return FreeFlight() && walk.Airborne && walk.Jumped && walk.VerticalSpeed >= -5f; }
        }

        /// <summary>
        /// Turns a jump into flight. It is refused under a roof. Take-off height, vertical speed
        /// and air velocity are kept for the rise, and the zoom goes out to
        /// EyeLevel.LaunchDistance, clamped between the current distance and Ceiling.
        /// </summary>
        bool Launch() {
            if (RoofOver() != null) {
                Problem(LaunchUnderRoof);
                return false;
            }
            var (x, z) = SiteFrame.FromUnity(transform.position);
            launchHeightFrom = transform.position.y - GroundY(x, z);
            launchSpeedFrom = walk.VerticalSpeed;
            launchCarry = walk.AirVelocity;
            walk.EndInAir();
            walkLift = 0f;
            flightLift = 0f;
            flightEase = 0f;
            launchFromLog = Mathf.Log(Distance);
            launchToLog = Mathf.Log(Mathf.Clamp(EyeLevel.LaunchDistance(Pitch), Distance, Ceiling));
            launchSet = logTarget = launchFromLog;
            logVelocity = launchRate = 0f;
            launchAge = 0f;
            launchTakenAt = -1f;
            zoomAnchor = null;
            focusGoal = null;
            launching = launchZooms = true;
            LaunchEnd = null;
            Debug.Log($"Camera: launch from {launchHeightFrom:0.0} m up at {launchSpeedFrom:0.0} m/s, moving {launchCarry.magnitude:0.0} m/s, to {Mathf.Exp(launchToLog):0.0} m.");
            return true;
        }

        void EndLaunch(string why) {
            if (launching) LaunchEnd = why;
            launching = launchZooms = false;
        }

        /// <summary>
        /// Steps a launch: zoom out along the eased share while it owns the zoom, and carry the
        /// jump's ground speed, fading as the share grows.
        /// </summary>
        void StepLaunch(float delta) {
            if (!launching || delta <= 0f) return;
            // A landing, tour or player zoom takes the zoom. The player's change is kept relative
            // to the launch's target distance and the rate carries on.
            if (launchZooms && (landing || guiding || Mathf.Abs(logTarget - launchSet) > 1e-5f)) {
                launchZooms = false;
                launchTakenAt = launchAge;
                if (!landing && !guiding) {
                    logTarget = Mathf.Clamp(launchToLog + (logTarget - launchSet), Mathf.Log(ZoomFloor), Mathf.Log(Ceiling));
                    logVelocity = launchRate;
                }
            }
            float shareBefore = LaunchShare;
            launchAge += delta;
            float shareAfter = LaunchShare;
            if (launchZooms) {
                float reachBefore = LaunchReach();
                float log = Mathf.Lerp(launchFromLog, launchToLog, shareAfter);
                launchRate = (log - Mathf.Log(Distance)) / delta;
                Distance = Mathf.Exp(log);
                logTarget = launchSet = log;
                logVelocity = 0f;
                // The target moves forward by the change in reach so the eye rises over the same
                // ground.
                Vector2 move = GroundWalk.ForwardOf(Yaw) * (LaunchReach() - reachBefore);
                MoveTarget(move.x, move.y);
            }
            // The share is averaged over the step. The carry is full at take-off and gone at the
            // end.
            Vector2 carry = launchCarry * ((1f - (shareBefore + shareAfter) * 0.5f) * delta);
            if (carry.sqrMagnitude > 1e-12f) MoveTarget(carry.x, carry.y);
            if (launchAge >= LaunchSeconds) {
                launching = launchZooms = false;
                LaunchEnd = "flying";
            }
        }

        /// <summary>
        /// Horizontal reach of the orbit, using the free-look pitch mapping.
        /// </summary>
        float LaunchReach() {
            float weight = EyeWeight;
            return EyeLevel.Radius(Distance, weight) * Mathf.Cos(EyeLevel.OrbitPitch(Pitch, Distance, true));
        }

        /// <summary>
        /// Height of the eye above Target.y at the current distance.
        /// </summary>
        float OrbitLift() {
            float weight = EyeWeight;
            var (x, z) = SiteFrame.FromUnity(Target);
            return Mathf.Lerp(Target.y, EyeY(x, z), weight) - Target.y + EyeLevel.Radius(Distance, weight) * Mathf.Sin(EyeLevel.OrbitPitch(Pitch, Distance, true));
        }

        /// <summary>
        /// The launch height as a cubic Hermite from the take-off height and speed to the orbit
        /// height at the end distance. The difference from the wanted orbit is blended in smoothly,
        /// and a taken zoom blends straight to the wanted height.
        /// </summary>
        Vector3 LaunchRise(Vector3 wanted) {
            var (wx, wz) = SiteFrame.FromUnity(wanted);
            float ground = GroundY(wx, wz);
            var (tx, tz) = SiteFrame.FromUnity(Target);
            float Orbit(float distance) {
                float weight = EyeLevel.Weight(distance);
                return Mathf.Lerp(Target.y, EyeY(tx, tz), weight) + EyeLevel.Radius(distance, weight) * Mathf.Sin(EyeLevel.OrbitPitch(Pitch, distance, true)) - ground;
            }
            float top = Orbit(Mathf.Exp(launchToLog));
            float t = Mathf.Clamp01(launchAge / LaunchSeconds);
            float t2 = t * t;
            float t3 = t2 * t;
            float hermite = launchHeightFrom * (2f * t3 - 3f * t2 + 1f) + launchSpeedFrom * LaunchSeconds * (t3 - 2f * t2 + t) + top * (3f * t2 - 2f * t3);
            float wantedHeight = wanted.y - ground;
            float height = hermite + (wantedHeight - Orbit(Distance)) * Mathf.SmoothStep(0f, 1f, t);
            if (launchTakenAt >= 0f)
                height = Mathf.Lerp(height, wantedHeight, Mathf.SmoothStep(0f, 1f, (launchAge - launchTakenAt) / Mathf.Max(0.001f, LaunchSeconds - launchTakenAt)));
            return new Vector3(wanted.x, ground + height, wanted.z);
        }

        /// <summary>
        /// EyeLevel.ScrollFactor scales and may flip the zoom. A negative factor anchors on the
        /// ground behind, via SkyAnchor, so the eye moves along a raised view.
        /// </summary>
        void ScrollAlongView(float amount, Vector2 pointer) {
            float factor = EyeLevel.ScrollFactor(Pitch);
            logTarget = Mathf.Log(Mathf.Clamp(Mathf.Exp(logTarget) * (1f + amount * factor), ZoomFloor, Ceiling));
            zoomAnchor = factor >= 0f ? PlaneHit(pointer) : SkyAnchor(pointer);
            zoomAnchorInSky = factor < 0f;
        }

        public void ScrollForTest(Vector2 scroll, Vector2 pointer) {
            Scroll(scroll, pointer, false, false, false);
        }

        public void ScrollForTest(Vector2 scroll, Vector2 pointer, bool command, bool alt = false, bool shift = false) {
            Scroll(scroll, pointer, command, alt, shift);
        }

        /// <summary>
        /// When looking up, the reversed ray from the camera hits the ground behind it. Null when
        /// neither the pointer ray nor forward points up.
        /// </summary>
        Vector3? SkyAnchor(Vector2 pointer) {
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            Vector3 direction = viewCamera.ScreenPointToRay(pointer).direction;
            if (direction.y <= 0.001f) direction = transform.forward;
            if (direction.y <= 0.001f) return null;
            return PlaneHit(new Ray(transform.position, -direction));
        }

        /// <summary>
        /// When free flight turns off, a launch ends and pitch is raised to the floor of the older
        /// controls.
        /// </summary>
        void NoteFlightControls() {
            bool canFly = FreeFlight();
            if (wasFree && !canFly) {
                EndLaunch("the old controls were chosen");
                Pitch = Mathf.Max(Pitch, PitchFloor);
            }
            wasFree = canFly;
        }

        public float FlightLift { get { return flightLift; } }

        /// <summary>
        /// Height is held only in free flight above walking weight, with no automatic motion
        /// running.
        /// </summary>
        bool FlightHolds {
            get {
                return FreeFlight() && EyeWeight < WalkWeight && !launching && !landing && !guiding && follow == null && glides.Count == 0;
            }
        }

        /// <summary>
        /// Keeps a flying eye clear of the ground ahead. It records a clearance (1.4..5) whenever
        /// the view changes, then raises flightLift toward the highest ground along the look-ahead.
        /// Zooming in shrinks the lift.
        /// </summary>
        void StepFlightHeight(float delta) {
            Vector2 speed = flightSpeed;
            flightSpeed = Vector2.zero;
            if (!FreeFlight()) {
                flightLift = 0f;
                flightDistance = 0f;
                return;
            }
            if (!launching) flightEase = Mathf.Min(1f, flightEase + delta / 0.3f);
            // Zooming in shrinks the lift in proportion to the flat height above 1.5.
            if (Distance < flightDistance && flightLift != 0f) {
                float was = EyeLevel.FlatHeight(flightDistance, Pitch) - 1.5f;
                float now = EyeLevel.FlatHeight(Distance, Pitch) - 1.5f;
                flightLift *= was > 0.001f ? Mathf.Clamp01(now / was) : 0f;
            }
            Vector3 place = OrbitPlace();
            var (x, z) = SiteFrame.FromUnity(place);
            float ground = GroundY(x, z);
            bool still = Mathf.Abs(Distance - flightDistance) <= 0.0001f * Distance && Mathf.Abs(Pitch - flightPitch) <= 1e-5f;
            flightDistance = Distance;
            flightPitch = Pitch;
            bool holds = FlightHolds;
            if (!holds || !still) flightKeep = Mathf.Min(5f, Mathf.Max(place.y + flightLift - ground, 1.4f));
            if (!holds) {
                // Outside holding, the lift fades with a 0.15 s time constant while walking or
                // following, and otherwise stays.
                if (Walking || follow != null) flightLift *= Mathf.Exp(-delta / 0.15f);
                if (Mathf.Abs(flightLift) < 0.001f) flightLift = 0f;
                return;
            }
            float highest = ground;
            foreach (float ahead in EyeLevel.FlightLookAhead)
                highest = Mathf.Max(highest, GroundY(x + speed.x * ahead, z + speed.y * ahead));
            float need = highest + flightKeep - place.y;
            // The lift only rises here, with a 0.15 s time constant.
            if (need > flightLift) flightLift += (need - flightLift) * (1f - Mathf.Exp(-delta / 0.15f));
        }

        // ----- Photo camera ----------------------------------------------------
        public bool PhotoCamera { get; private set; }
        public bool PhotoExitGliding { get { return photoExitGlide; } }

        /// <summary>
        /// The photo floor, falling back to GroundY until MakePhotoGround sets it.
        /// </summary>
        float PhotoGround(float x, float z) {
            return photoGround?.Invoke(x, z) ?? GroundY(x, z);
        }

        void MakePhotoGround() {
            Func<float, float, float> drawn = DrawnGround.Standing(GroundY);
            // The photo floor is the higher of the terrain and the drawn ground.
            photoGround = (x, z) => Mathf.Max(GroundY(x, z), drawn(x, z));
            photoTops = (x, z) => TopsAt?.Invoke(new Vector2(x, z)) ?? float.NegativeInfinity;
        }

        float PhotoHeight {
            get {
                var (x, z) = SiteFrame.FromUnity(photoEye);
                return photoEye.y - PhotoGround(x, z);
            }
        }

        /// <summary>
        /// Turning off: the orbit pose is placed, and if it differs from the photo pose an exit
        /// glide starts from the photo pose. Turning on: the eye starts at the current transform,
        /// with yaw and pitch from RestRotation.
        /// </summary>
        public void SetPhotoCamera(bool on) {
            dragButton = -1;
            photoDolly = 0f;
            photoSpaceGlide = false;
            if (!on) {
                if (!PhotoCamera) return;
                PhotoCamera = false;
                Vector3 fromPos = photoEye;
                Quaternion fromRot = EyeLevel.Look(photoPitch, photoYaw);
                const float fromNear = 0.03f;
                Apply();
                float moved = Vector3.Distance(fromPos, transform.position);
                float turned = Quaternion.Angle(fromRot, transform.rotation);
                if (moved > 0.01f || turned > 0.1f) {
                    NoteShownView();
                    photoExitGlide = true;
                    photoExitAge = 0f;
                    photoExitDuration = PhotoRules.ExitGlideSeconds(moved);
                    photoExitFromPos = fromPos;
                    photoExitFromRot = fromRot;
                    photoExitFromNear = fromNear;
                    transform.SetPositionAndRotation(fromPos, fromRot);
                    if (viewCamera == null) viewCamera = GetComponent<Camera>();
                    if (viewCamera != null) viewCamera.nearClipPlane = fromNear;
                } else {
                    photoExitGlide = false;
                }
                return;
            }
            if (PhotoCamera) return;
            if (photoExitGlide) {
                photoExitGlide = false;
                Apply();
            }
            photoEntryEye = transform.position;
            photoEye = photoEntryEye;
            Vector3 forward = RestRotation * Vector3.forward;
            // asin(-forward.y) makes looking down a positive pitch, as in the orbit.
            photoPitch = PhotoPitchClamp(Mathf.Asin(Mathf.Clamp(-forward.y, -1f, 1f)));
            photoYaw = Mathf.Atan2(-forward.x, forward.z);
            lastPhotoSpace = float.NegativeInfinity;
            MakePhotoGround();
            PhotoCamera = true;
            // The zero move settles the entry eye out of ground, rocks and solids.
            PhotoMove(Vector3.zero);
            PlacePhoto();
        }

        public (Vector3 eye, float yaw, float pitch) PhotoPoseForTest {
            get { return (photoEye, photoYaw, photoPitch); }
        }

        public Vector3 PhotoEntryEyeForTest { get { return photoEntryEye; } }

        public void PhotoMoveForTest(Vector3 move) {
            if (!PhotoCamera) return;
            PhotoMove(move);
            PlacePhoto();
        }

        public void PhotoPitchForTest(float pitch) {
            if (!PhotoCamera) return;
            photoPitch = PhotoPitchClamp(pitch);
            PlacePhoto();
        }

        public void PhotoLookForTest(float yaw, float pitch) {
            if (!PhotoCamera) return;
            photoYaw = yaw;
            photoPitch = PhotoPitchClamp(pitch);
            PlacePhoto();
        }

        /// <summary>
        /// The height the photo eye would be pushed up to at a point.
        /// </summary>
        public float PhotoFloorAt(Vector3 point) {
            if (photoGround == null) MakePhotoGround();
            Vector3 cleared = PhotoClearGround(point, point.y);
            cleared = PhotoClearRocks(cleared);
            return cleared.y;
        }

        /// <summary>
        /// One photo frame: input, touch, lens, then the Space glide and dolly, each through
        /// PhotoMove so collisions apply.
        /// </summary>
        void StepPhoto(float delta) {
            PhotoInput(delta);
            PhotoTouch();
            StepViewZoom(delta);
            if (photoSpaceGlide) {
                photoSpaceAge += delta;
                float t = CameraAim.Ease(photoSpaceAge / photoSpaceDuration);
                Vector3 at = Vector3.Lerp(photoSpaceFrom, photoSpaceTo, t);
                PhotoMove(at - photoEye);
                if (photoSpaceTurn) {
                    photoYaw = photoSpaceYawFrom + Mathf.DeltaAngle(photoSpaceYawFrom * Mathf.Rad2Deg, photoSpaceYawTo * Mathf.Rad2Deg) * Mathf.Deg2Rad * t;
                    photoPitch = PhotoPitchClamp(Mathf.Lerp(photoSpacePitchFrom, photoSpacePitchTo, t));
                }
                if (photoSpaceAge >= photoSpaceDuration) photoSpaceGlide = false;
            }
            if (photoDolly != 0f) {
                // The dolly covers 1 - exp(-14 delta) of the rest each frame, about 21% at 60 fps,
                // and ends exactly once less than 0.0001 remains.
                float step = photoDolly * (1f - Mathf.Exp(-PhotoDollyRate * delta));
                if (Mathf.Abs(photoDolly - step) < 0.0001f) step = photoDolly;
                photoDolly -= step;
                PhotoMove(photoDollyWay * step);
            }
            // The zero move pushes the eye out again each frame in case solids changed.
            PhotoMove(Vector3.zero);
            PlacePhoto();
        }

        /// <summary>
        /// The orbit is stepped as usual, then the transform is overwritten with a blend from the
        /// photo pose. Any player action gives the orbit full control at once.
        /// </summary>
        void StepPhotoExitGlide(float delta) {
            NoteFlightControls();
            HandleInput(delta);
            HandleTouch(delta);
            StepWalk(delta);
            StopGuideOnInput();
            // LastPlayerMoveAt equal to this frame's time means StopGuideOnInput saw a change.
            bool taken = userPanned || dragButton >= 0 || glides.Count > 0 || LastPlayerMoveAt == Time.unscaledTime
                || Mathf.Abs(keyRight) > 0.0001f || Mathf.Abs(keyForward) > 0.0001f
                || touches.Pan != Vector2.zero || Mathf.Abs(touches.Zoom - 1f) > 0.0001f || touches.Twist != 0f
                || touches.EdgeRise != 0f || touches.EdgeTilt != 0f;
            if (taken) {
                photoExitGlide = false;
                userPanned = false;
                StepFrame(delta);
                NoteShownView();
                return;
            }
            userPanned = false;
            StepFrame(delta);
            NoteShownView();
            Vector3 position = transform.position;
            Quaternion rotation = transform.rotation;
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            float near = viewCamera != null ? viewCamera.nearClipPlane : EyeLevel.NearClip(Distance);
            photoExitAge += delta;
            if (photoExitAge >= photoExitDuration) {
                photoExitGlide = false;
                return;
            }
            float t = CameraAim.Ease(photoExitAge / photoExitDuration);
            Vector3 at = Vector3.Lerp(photoExitFromPos, position, t);
            // The blended eye is kept above the photo floor.
            at = PhotoClearGround(at, at.y);
            transform.SetPositionAndRotation(at, Quaternion.Slerp(photoExitFromRot, rotation, t));
            if (viewCamera != null) viewCamera.nearClipPlane = Mathf.Lerp(photoExitFromNear, near, t);
        }

        void PlacePhoto() {
            Quaternion look = EyeLevel.Look(photoPitch, photoYaw);
            RestRotation = look;
            transform.SetPositionAndRotation(photoEye, lens.Active ? ViewZoom.Aimed(look, lens.Aim, lens.Power) : look);
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            if (viewCamera != null) viewCamera.nearClipPlane = 0.03f;
        }

        /// <summary>
        /// With a cell selected, a close press (double, within 3.5, or within 2 above ground)
        /// stands 3 from the cell on the near side, 1.5 up, facing it; otherwise it glides over the
        /// cell at the same height. With none selected, it lowers to 1.5 above ground, or does
        /// nothing within 1.75. All goals stay inside the 25 sphere.
        /// </summary>
        void PhotoSpaceGlide() {
            photoDolly = 0f;
            var (x, z) = SiteFrame.FromUnity(photoEye);
            Vector2? selected = SelectedCellCenter();
            if (selected is Vector2 cell) {
                float now = Time.unscaledTime;
                float away = Vector2.Distance(new Vector2(x, z), cell);
                bool close = now - lastPhotoSpace <= DoublePressSeconds || away < 3.5f || PhotoHeight <= 2f;
                lastPhotoSpace = close ? float.NegativeInfinity : now;
                if (close) {
                    Vector2 back = new Vector2(x, z) - cell;
                    Vector2 side = back.sqrMagnitude > 0.0001f ? back.normalized : new Vector2(0f, 1f);
                    Vector2 spot = cell + side * 3f;
                    float eyeY = PhotoGround(spot.x, spot.y) + 1.5f;
                    Vector3 goal = PhotoRules.LimitSphere(photoEntryEye, photoEye, SiteFrame.ToUnity(spot.x, eyeY, spot.y), 25f);
                    var (gx, gz) = SiteFrame.FromUnity(goal);
                    Vector2 look = cell - new Vector2(gx, gz);
                    float yaw = look.sqrMagnitude > 0.0001f ? Mathf.Atan2(-look.x, -look.y) : photoYaw;
                    float lookAtY = PhotoGround(cell.x, cell.y) + 0.5f;
                    float pitch = PhotoPitchClamp(Mathf.Atan2(goal.y - lookAtY, Mathf.Max(0.5f, look.magnitude)));
                    StartPhotoSpaceGlide(goal, true, yaw, pitch);
                    return;
                }
                Vector3 over = PhotoRules.LimitSphere(photoEntryEye, photoEye, SiteFrame.ToUnity(cell.x, photoEye.y, cell.y), 25f);
                StartPhotoSpaceGlide(over, false, photoYaw, photoPitch);
                return;
            }
            if (PhotoHeight <= 1.75f) return;
            float down = PhotoGround(x, z) + 1.5f;
            Vector3 lowered = PhotoRules.LimitSphere(photoEntryEye, photoEye, SiteFrame.ToUnity(x, down, z), 25f);
            StartPhotoSpaceGlide(lowered, false, photoYaw, photoPitch);
        }

        /// <summary>
        /// Length is 0.45 + 0.025 * distance, clamped to 0.45..0.85 s: 10 units takes 0.7 s. A
        /// glide under 0.05 that does not turn is skipped.
        /// </summary>
        void StartPhotoSpaceGlide(Vector3 goal, bool turn, float targetYaw, float targetPitch) {
            float length = Vector3.Distance(photoEye, goal);
            if (length < 0.05f && !turn) return;
            photoSpaceGlide = true;
            photoSpaceFrom = photoEye;
            photoSpaceTo = goal;
            photoSpaceTurn = turn;
            photoSpaceYawFrom = photoYaw;
            photoSpaceYawTo = targetYaw;
            photoSpacePitchFrom = photoPitch;
            photoSpacePitchTo = targetPitch;
            photoSpaceAge = 0f;
            photoSpaceDuration = Mathf.Clamp(0.45f + 0.025f * length, 0.45f, 0.85f);
        }

        /// <summary>
        /// Pushes the eye off drawn triangles near it, then raises it to the photo floor, given its
        /// previous height.
        /// </summary>
        Vector3 PhotoClearGround(Vector3 pos, float prevY) {
            var (x, z) = SiteFrame.FromUnity(pos);
            TriangleSurface surface = DrawnGround.Surface;
            if (surface != null) {
                Vector4 circle = DrawnGround.Circle;
                surface.ForEachDrawnTriangleNear(x, z, 0.35f, circle, (a, b, c) => {
                    pos = PhotoRules.PushFromTriangle(pos, a, b, c, 0.1f);
                });
                (x, z) = SiteFrame.FromUnity(pos);
            }
            float floor = PhotoRules.Floor(photoGround, photoTops, x, z, prevY);
            if (pos.y < floor) pos.y = floor;
            return pos;
        }

        /// <summary>
        /// Tests only rocks shown within 4.4. Each rock's bounding sphere, grown by 0.15, is
        /// checked first, then its finest mesh pushes the eye out triangle by triangle.
        /// </summary>
        Vector3 PhotoClearRocks(Vector3 pos) {
            RockField field = RockField.Active;
            if (field == null) return pos;
            var (x, z) = SiteFrame.FromUnity(pos);
            field.RocksNear(x, z, 4.4f, photoRocks);
            if (photoRocks.Count == 0) return pos;
            Vector4 circle = DrawnGround.Circle;
            foreach (int index in photoRocks) {
                if (!field.Shown(index)) continue;
                var rock = field.Rock(index);
                Vector2 at = field.Position(index);
                float groundY = Mathf.Lerp(field.FarGroundY(index), field.GroundY(index), DrawnGround.NearShare(circle, at.x, at.y));
                Matrix4x4 placement = RockLayout.Placement(in rock, at, groundY);
                Vector4 sphere = RockMeshes.Sphere(rock.Shape);
                Vector3 centre = placement.MultiplyPoint3x4(new Vector3(sphere.x, sphere.y, sphere.z));
                float size = Mathf.Max(rock.HalfWidth, Mathf.Max(rock.Height, rock.HalfDepth));
                float reach = sphere.w * size + 0.1f + 0.05f;
                if ((pos - centre).sqrMagnitude > reach * reach) continue;
                var (vertices, indices) = RockMeshes.FinestMesh(rock.Shape);
                for (int i = 0; i + 2 < indices.Length; i += 3) {
                    Vector3 a = placement.MultiplyPoint3x4(vertices[indices[i]]);
                    Vector3 b = placement.MultiplyPoint3x4(vertices[indices[i + 1]]);
                    Vector3 c = placement.MultiplyPoint3x4(vertices[indices[i + 2]]);
                    pos = PhotoRules.PushFromSolidTriangle(pos, a, b, c, centre, 0.1f);
                }
            }
            return pos;
        }

        /// <summary>
        /// Moves the photo eye in sub-steps of at most PhotoMaxStep (at most 64): a move of 1 takes
        /// 7. Solids are collected once around the middle of the move. Three passes of pushes per
        /// step let one push settle against another.
        /// </summary>
        void PhotoMove(Vector3 move) {
            float length = move.magnitude;
            int steps = length > PhotoMaxStep ? Mathf.Clamp(Mathf.CeilToInt(length / PhotoMaxStep), 1, 64) : 1;
            Vector3 step = move / steps;
            Vector3 eye = photoEye;
            photoCylinders.Clear();
            photoSegments.Clear();
            float radius = Mathf.Min(length + 1.5f, 27f);
            CollectPhotoSolids?.Invoke(eye + move * 0.5f, radius, photoCylinders, photoSegments);
            for (int s = 0; s < steps; s++) {
                float prevY = eye.y;
                Vector3 next = PhotoRules.LimitSphere(photoEntryEye, eye, eye + step, 25f);
                for (int pass = 0; pass < 3; pass++) {
                    next = PhotoClearGround(next, prevY);
                    next = PhotoClearRocks(next);
                    if (Obstacles.Count > 0) {
                        var (ox, oz) = SiteFrame.FromUnity(next);
                        Vector2 pushed = EyeLevel.PushOut(new Vector2(ox, oz), next.y + 0.02f, Obstacles, 0.1f, float.NegativeInfinity, null, null, null);
                        next = SiteFrame.ToUnity(pushed.x, next.y, pushed.y);
                    }
                    if (Roofs.Count > 0) {
                        var (rx, rz) = SiteFrame.FromUnity(next);
                        Vector2 at = new Vector2(rx, rz);
                        foreach (EyeLevel.Roof roof in Roofs) {
                            float underside = roof.Underside(at);
                            // A roof stops the eye only if it started at or below the underside,
                            // so it does not pull an eye above the roof down.
                            if (!float.IsInfinity(underside) && prevY <= underside && next.y > underside - 0.1f)
                                next.y = underside - 0.1f;
                        }
                    }
                    for (int i = 0; i < photoCylinders.Count; i++) {
                        PhotoSolidCylinder cylinder = photoCylinders[i];
                        next = PhotoRules.PushFromCylinder(next, cylinder.X, cylinder.Z, cylinder.Radius, cylinder.BaseY, cylinder.TopY, 0.1f);
                    }
                    for (int i = 0; i < photoSegments.Count; i++) {
                        PhotoSolidSegment segment = photoSegments[i];
                        next = PhotoRules.PushFromSegment(next, segment.A, segment.B, segment.Radius, segment.BaseY, segment.TopY, 0.1f);
                    }
                    // The sphere is applied again because the pushes can carry the eye out of it.
                    next = PhotoRules.LimitSphere(photoEntryEye, eye, next, 25f);
                }
                next = PhotoClearGround(next, prevY);
                next = PhotoClearRocks(next);
                eye = next;
            }
            photoEye = eye;
        }

        /// <summary>
        /// Moves on the ground plane relative to photo yaw. At a height of 6, the ground-follow
        /// share is 1 - (6 - 2) / 8 = 0.5.
        /// </summary>
        void PhotoMoveAcross(float right, float ahead) {
            if (right == 0f && ahead == 0f) return;
            photoSpaceGlide = false;
            float sin = Mathf.Sin(photoYaw);
            float cos = Mathf.Cos(photoYaw);
            float dx = cos * right - sin * ahead;
            float dz = -sin * right - cos * ahead;
            var (x, z) = SiteFrame.FromUnity(photoEye);
            float follows = 1f - Mathf.Clamp01((PhotoHeight - PhotoFollowsGround) / (PhotoHoldsHeight - PhotoFollowsGround));
            float dy = (PhotoGround(x + dx, z + dz) - PhotoGround(x, z)) * follows;
            PhotoMove(SiteFrame.ToUnity(dx, dy, dz));
        }

        /// <summary>
        /// Dollies along the pointer ray by PhotoRules.Dolly for the distance to the ground hit.
        /// Eased, the unused dolly is projected onto the new direction and added.
        /// </summary>
        void PhotoZoom(float amount, Vector2 pointer, bool eased = true) {
            photoSpaceGlide = false;
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            Ray ray = viewCamera.ScreenPointToRay(pointer);
            Vector3? hit = GroundAlong(ray);
            float reach = hit.HasValue ? Vector3.Distance(ray.origin, hit.Value) : Mathf.Max(3f, PhotoHeight);
            float dolly = PhotoRules.Dolly(amount, reach);
            if (!eased) {
                PhotoMove(ray.direction * dolly);
                return;
            }
            photoDolly = Vector3.Dot(photoDollyWay * photoDolly, ray.direction) + dolly;
            photoDollyWay = ray.direction;
        }

        static float PhotoPitchClamp(float pitch) {
            return Mathf.Clamp(pitch, -1.4835298f, 1.4835298f);
        }

        /// <summary>
        /// Like HandleInput for the photo camera: drags look, scroll routes, pinch dollies, and
        /// keys move at PhotoRules.MoveSpeed for the height, three times faster with Shift.
        /// </summary>
        void PhotoInput(float delta) {
            bool Held(string id) => KeyHeld(id) && !suppressed.Contains(id);
            LeftClickReleased = false;
            RightClickReleased = false;
            LeftDragReleased = false;
            PointingFrame();
            Mouse mouse = Mouse.current;
            bool blocked = PointerBlocked();
            if (unfocused) {
                if (lensKey && !lensFingers) lens.LetGo();
                lensKey = false;
                return;
            }
            ViewZoomKey(mouse, blocked);
            if (mouse != null) {
                Vector2 pointer = FixedCanvas.Pointer(mouse.position.ReadValue());
                PhotoPointer(pointer, mouse, !blocked);
                Vector2 scroll = mouse.scroll.ReadValue();
                if (!blocked && scroll.sqrMagnitude > 1e-8f) {
                    if (lensKey) ViewZoomWheel(scroll.y);
                    else PhotoScroll(scroll, pointer);
                }
                if (!blocked && !lensKey) {
                    float pinch = PointingWatch.Pinch;
                    if (pinch != 0f)
                        PhotoZoom(Mathf.Clamp(1f / (1f + Mathf.Max(pinch, -0.5f)) - 1f, -0.24f, 0.24f), pointer, true);
                    if (PointingWatch.Twist != 0f) photoYaw -= PointingWatch.Twist * Mathf.Deg2Rad;
                }
            }
            if (KeysBlocked()) return;
            CameraKeysFrame(KeyInput.Command);
            float right = (Held("camera-right") ? 1f : 0f) - (Held("camera-left") ? 1f : 0f);
            float forward = (Held("camera-forward") ? 1f : 0f) - (Held("camera-back") ? 1f : 0f);
            float turn = (Held("camera-turn-right") ? 1f : 0f) - (Held("camera-turn-left") ? 1f : 0f);
            // Rise and lower keys skip the suppression check. Command turns them off.
            float rise = KeyInput.Command ? 0f : (KeyHeld("photo-rise") ? 1f : 0f) - (KeyHeld("photo-lower") ? 1f : 0f);
            float step = PhotoRules.MoveSpeed(PhotoHeight) * (KeyInput.Shift ? 3f : 1f) * delta;
            float length = Mathf.Max(1f, Mathf.Sqrt(right * right + forward * forward));
            PhotoMoveAcross(right / length * step, forward / length * step);
            if (rise != 0f) {
                photoSpaceGlide = false;
                PhotoMove(Vector3.up * (rise * step));
            }
            if (turn != 0f) photoSpaceGlide = false;
            photoYaw -= turn * 1.4f * LensRate * delta;
        }

        /// <summary>
        /// Any button drag turns the photo view. No click flags are set.
        /// </summary>
        void PhotoPointer(Vector2 position, Mouse mouse, bool canStart) {
            if (dragButton < 0 && canStart) {
                if (mouse.leftButton.wasPressedThisFrame) dragButton = 0;
                else if (mouse.rightButton.wasPressedThisFrame) dragButton = 2;
                else if (mouse.middleButton.wasPressedThisFrame) dragButton = 1;
                if (dragButton >= 0) {
                    dragTravel = 0f;
                    lastPointer = position;
                    photoSpaceGlide = false;
                }
            }
            float scale = Mathf.Max(0.01f, InterfaceScale());
            float dx = (position.x - lastPointer.x) / scale;
            float dy = -(position.y - lastPointer.y) / scale;
            lastPointer = position;
            if (dragButton < 0) return;
            dragTravel += Mathf.Abs(dx) + Mathf.Abs(dy);
            photoYaw -= dx * DragTurn * LensRate;
            photoPitch = PhotoPitchClamp(photoPitch + dy * DragTilt * LensRate);
            bool held;
            switch (dragButton) {
                case 0: held = mouse.leftButton.isPressed; break;
                case 1: held = mouse.middleButton.isPressed; break;
                default: held = mouse.rightButton.isPressed; break;
            }
            if (!held) dragButton = -1;
        }

        /// <summary>
        /// Every burst starts in look mode here. Pans move at 5% of the photo move speed per scroll
        /// unit.
        /// </summary>
        void PhotoScroll(Vector2 scroll, Vector2 pointer) {
            photoSpaceGlide = false;
            float now = ScrollClock();
            if (now - lastScrollAt > 0.3f) {
                scrollLooks = true;
                scrollHeld = null;
                coast.Reset();
            }
            lastScrollAt = now;
            bool trackpad = ControlScheme.Trackpad;
            ScrollMove move = ScrollMoves.Keep(ScrollMoves.Of(scroll, trackpad, KeyInput.Command, KeyInput.Alt, KeyInput.Shift, scrollLooks), trackpad, ref scrollHeld);
            switch (move) {
                case ScrollMove.Orbit:
                    photoYaw -= scroll.x * ScrollTurn;
                    photoPitch = PhotoPitchClamp(photoPitch - scroll.y * ScrollTilt);
                    return;
                case ScrollMove.Look:
                    float rate = SlideLookPerUnit * ControlScheme.SlideSpeed * LensRate * coast.Gain(scroll.magnitude, now) * (ControlScheme.InvertLook ? -1f : 1f);
                    photoYaw -= scroll.x * rate;
                    photoPitch = PhotoPitchClamp(photoPitch - scroll.y * rate);
                    return;
                case ScrollMove.PanSideways:
                case ScrollMove.Pan:
                    float step = PhotoRules.MoveSpeed(PhotoHeight) * 0.05f;
                    if (move == ScrollMove.PanSideways) {
                        float sideways = Mathf.Abs(scroll.x) > Mathf.Abs(scroll.y) ? scroll.x : scroll.y;
                        PhotoMoveAcross(sideways * step, 0f);
                        return;
                    }
                    PhotoMoveAcross(scroll.x * step, -scroll.y * step);
                    return;
                default:
                    if (Mathf.Abs(scroll.y) < 0.0001f) return;
                    PhotoZoom(Mathf.Clamp(-scroll.y * wheelPixelsPerUnit * 0.001f, -0.24f, 0.24f), pointer, true);
                    return;
            }
        }

        /// <summary>
        /// Photo touch: edge rise scales height, edge tilt pitches, one finger looks, two fingers
        /// move sideways, pinch dollies at once and twist turns. Outputs for callers stay cleared.
        /// </summary>
        void PhotoTouch() {
            TouchTap = null;
            TouchLongPress = null;
            TouchDoubleTap = null;
            TouchPressAt = TouchDragAt = null;
            TouchLift = null;
            TouchPaint = null;
            TouchPaintEnded = false;
            TouchBox = null;
            TouchBoxEnded = null;
            Rect device = DevicePixelRect();
            float now = TouchReader.EventTime;
            touches.PixelsPerPoint = Mathf.Max(0.01f, InterfaceScale());
            UpdateEdgeBands(touches.PixelsPerPoint, device);
            touches.Update(StickFingers(TouchReader.ReadEvents(), now, device), now, ScreenPointBlocked);
            float ppp = touches.PixelsPerPoint;
            if (touches.EdgeRise != 0f) {
                photoSpaceGlide = false;
                // The rise multiplies the height above ground (at least 0.3) by the same
                // exponential as the orbit slider.
                PhotoMove(Vector3.up * (Mathf.Max(PhotoHeight, 0.3f) * (Mathf.Exp(touches.EdgeRise / ppp * EdgeRiseLogPerPoint) - 1f)));
            }
            if (touches.EdgeTilt != 0f) {
                photoSpaceGlide = false;
                photoPitch = PhotoPitchClamp(photoPitch - touches.EdgeTilt / ppp * EdgeTiltPerPoint);
            }
            if (touches.Pan != Vector2.zero) {
                photoSpaceGlide = false;
                if (viewCamera == null) viewCamera = GetComponent<Camera>();
                float perPixel = viewCamera.fieldOfView * Mathf.Deg2Rad / Mathf.Max(1, viewCamera.pixelHeight);
                if (touches.PanFingers == 1) {
                    photoYaw += touches.Pan.x * perPixel;
                    photoPitch = PhotoPitchClamp(photoPitch + touches.Pan.y * perPixel);
                } else {
                    // Two-finger moves cover about twice the height per view angle.
                    float scale = Mathf.Max(PhotoHeight, 0.5f) * 2f * perPixel;
                    PhotoMoveAcross(-touches.Pan.x * scale, -touches.Pan.y * scale);
                }
            }
            if (touches.Zoom != 1f && touches.Zoom > 0f) PhotoZoom(touches.Zoom - 1f, touches.Center, false);
            if (touches.Twist != 0f) {
                photoSpaceGlide = false;
                photoYaw -= touches.Twist;
            }
        }

        /// <summary>
        /// Stops the follow silently and hands back what is needed to restart it.
        /// </summary>
        public (string name, Func<Vector3?> where)? PauseFollow() {
            if (follow == null) return null;
            var paused = (FollowName, follow);
            StopFollow(null);
            return paused;
        }

        /// <summary>
        /// Resumes only if the subject still answers with a position.
        /// </summary>
        public void ResumeFollow((string name, Func<Vector3?> where)? paused) {
            if (paused is (string, Func<Vector3?>) resumed && resumed.Item2().HasValue)
                StartFollow(resumed.Item1, resumed.Item2);
        }

        float PhotoRestNow { get { return aimOn ? aimRestFov : RestFieldOfView; } }

        /// <summary>
        /// The first set records the lens to restore. The published power is relative to it, so 30
        /// after 60 publishes about 2.15.
        /// </summary>
        public float PhotoLens {
            get { return PhotoRestNow; }
            set {
                if (photoRestLens == null) photoRestLens = PhotoRestNow;
                if (aimOn) aimRestFov = value;
                lensRestFov = value;
                if (viewCamera == null) viewCamera = GetComponent<Camera>();
                if (!lens.Active && viewCamera != null) viewCamera.fieldOfView = value;
                if (!lens.Active)
                    PublishLens(Mathf.Tan(photoRestLens.Value * Mathf.Deg2Rad / 2f) / Mathf.Tan(value * Mathf.Deg2Rad / 2f));
            }
        }

        /// <summary>
        /// Ends any aim, restores the recorded lens and forgets it.
        /// </summary>
        public void EndPhotoLens() {
            EndAimNow();
            if (!(photoRestLens is float rest)) return;
            PhotoLens = rest;
            photoRestLens = null;
            if (!lens.Active) PublishLens(1f);
        }

        /// <summary>
        /// Marches along the ray with steps that grow (×1.03 + 0.05) out to 1500, and returns the
        /// first point at or below the ground.
        /// </summary>
        public Vector3? GroundAlong(Ray ray) {
            for (float along = 0.3f; along < 1500f; along = along * 1.03f + 0.05f) {
                Vector3 point = ray.GetPoint(along);
                var (x, z) = SiteFrame.FromUnity(point);
                if (point.y <= GroundY(x, z)) return point;
            }
            return null;
        }

        // ----- Touch stick -----------------------------------------------------
        public TouchStick Stick { get { return stick; } }

        static float StickRingPoints { get { return InterfaceLayout.Tablet ? 76f : 60f; } }

        /// <summary>
        /// Sets up the stick for this frame and passes the fingers it does not take on to the
        /// gesture reader. It is allowed only near eye level, with no lens fingers, tree move or
        /// photo camera.
        /// </summary>
        List<TouchPoint> StickFingers(IReadOnlyList<TouchPoint> down, float now, Rect device) {
            stick.PixelsPerPoint = touches.PixelsPerPoint;
            stick.RingPoints = StickRingPoints;
            float ppp = touches.PixelsPerPoint;
            var insets = InterfaceLayout.SafeInsets(ppp);
            stick.SafeArea = new Rect(device.x + insets.Left * ppp, device.y + insets.Bottom * ppp,
                device.width - (insets.Left + insets.Right) * ppp, device.height - (insets.Top + insets.Bottom) * ppp);
            stick.HoldsAt = stickEdgeFunc ?? (stickEdgeFunc = touches.InEdgeBand);
            bool allowed = StickAllowed() && !StickHidden() && !lensFingers && EyeWeight >= LookWeight && !MovingTree() && !PhotoCamera;
            return stick.Update(down, allowed, touches, ScreenPointBlocked, device.size, now);
        }

        /// <summary>
        /// Stick motion adds into the key axes for StepWalk. When not walking it also moves the
        /// orbit directly.
        /// </summary>
        void DriveStick(float delta) {
            Vector2 move = stick.Move;
            if (move == Vector2.zero) return;
            keyRight = Mathf.Clamp(keyRight + move.x, -1f, 1f);
            keyForward = Mathf.Clamp(keyForward + move.y, -1f, 1f);
            if (!Walking) KeyMove(delta, move.x, move.y, 0f, 0f);
        }

        // ----- View zoom -------------------------------------------------------
        public float ViewZoomPower { get { return lens.Power; } }
        public bool ViewZoomActive { get { return lens.Active; } }
        /// <summary>
        /// Turns slow down with the lens power and the aim lens.
        /// </summary>
        float LensRate { get { return AimRate / lens.Power; } }

        /// <summary>
        /// While the lens is active the camera's fov is narrowed, so the saved rest fov is
        /// returned. 42 is used with no camera.
        /// </summary>
        public float RestFieldOfView {
            get {
                if (viewCamera == null) viewCamera = GetComponent<Camera>();
                if (lens.Active) return lensRestFov;
                return viewCamera != null ? viewCamera.fieldOfView : 42f;
            }
        }

        public void SpendViewZoomKey() {
            lensKeySpent = true;
        }

        public float TwoFingerHoldSecondsForTest {
            set { touches.TwoFingerHoldSeconds = value; }
        }

        /// <summary>
        /// The power is clamped to 1..16. It yields to a lens held by key or fingers.
        /// </summary>
        public void HoldViewZoom(float power) {
            if (lensKey || lensFingers) return;
            BeginLens();
            lens.Hold(Vector2.zero, Mathf.Clamp(power, 1f, 16f));
        }

        public void LetGoViewZoom() {
            if (lens.Held && !lensKey && !lensFingers) lens.LetGo();
        }

        /// <summary>
        /// Drops the lens at once and restores the rest field of view.
        /// </summary>
        public void EndViewZoomNow() {
            lensKey = lensFingers = false;
            floorSpread = 1f;
            if (!lens.Active) return;
            lens.Stop();
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            if (viewCamera != null) viewCamera.fieldOfView = lensRestFov;
            PublishLens(1f);
        }

        void OnDisable() {
            EndViewZoomNow();
            stick.Reset();
        }

        /// <summary>
        /// Every publish is scaled by the shared restPower.
        /// </summary>
        static void PublishLens(float power) {
            ViewZoom.Now = power * restPower;
            Shader.SetGlobalFloat(ViewZoomId, power * restPower);
        }

        /// <summary>
        /// restPower is the game lens's tangent over the set lens's, at least 1: a set fov of 30
        /// with game fov 60 gives about 2.15. The game lens is the game's own 42° unless named.
        /// </summary>
        public void SetRestLens(float fieldOfView, float gameFieldOfView = 42f) {
            EndViewZoomNow();
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            if (viewCamera != null) viewCamera.fieldOfView = fieldOfView;
            restPower = Mathf.Max(1f, Mathf.Tan(gameFieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad));
            PublishLens(1f);
        }

        /// <summary>
        /// The rest fov is taken only when the lens starts from rest, outside an aim.
        /// </summary>
        void BeginLens() {
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            if (!lens.Active && !aimOn) lensRestFov = viewCamera.fieldOfView;
        }

        /// <summary>
        /// A screen point as tangent offsets from the view centre at the rest lens.
        /// </summary>
        Vector2 RestViewPoint(Vector2 screen) {
            Rect pixels = viewCamera.pixelRect;
            float half = Mathf.Max(1f, pixels.height * 0.5f);
            return (screen - pixels.center) / half * Mathf.Tan(lensRestFov * 0.5f * Mathf.Deg2Rad);
        }

        /// <summary>
        /// The key is accepted only when pressed without Command or Alt. After SpendViewZoomKey it
        /// is ignored until released. The aim starts at the pointer and follows its moves at a
        /// third of their size.
        /// </summary>
        void ViewZoomKey(Mouse mouse, bool blocked) {
            bool held = !KeysBlocked() && KeyHeld("view-zoom") && (lensKey || !KeyInput.Command && !KeyInput.Alt);
            if (lensKeySpent) {
                if (held) held = false;
                else lensKeySpent = false;
            }
            if (held) {
                BeginLens();
                Vector2 point = mouse != null ? RestViewPoint(FixedCanvas.Pointer(mouse.position.ReadValue())) : Vector2.zero;
                if (!lensKey) {
                    lensPointerStart = point;
                    lensAimStart = mouse == null || blocked ? Vector2.zero : point;
                    lens.Hold(lensAimStart, lens.Dialled);
                }
                lens.AimAt(lensAimStart + (point - lensPointerStart) * (1f / 3f));
            } else if (lensKey && !lensFingers) {
                lens.LetGo();
            }
            lensKey = held;
        }

        void ViewZoomWheel(float scrollY) {
            // Scroll y 1 at 100 gives e^0.2, about 1.22, clamped to e^±0.4.
            float ratio = Mathf.Exp(Mathf.Clamp(scrollY * wheelPixelsPerUnit * 0.002f, -0.4f, 0.4f));
            if (aimOn) {
                AimZoom(1f / ratio);
                return;
            }
            lens.Dial(ratio, 2f, true);
        }

        /// <summary>
        /// Fingers take the lens with a two-finger hold, or by pinching in at the zoom floor until
        /// floorSpread falls below FloorSpreadStarts. A pinch-started lens ends when pinched back
        /// out to power 1. While held, pinch dials and pan aims the lens.
        /// </summary>
        bool ViewZoomFingers() {
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            if (touches.Began) {
                lensFingers = false;
                floorSpread = 1f;
            }
            if (touches.TwoFingerHold is Vector2 hold) {
                BeginLens();
                lensFingers = lensFromHold = true;
                lens.Hold(RestViewPoint(FixedCanvas.Pointer(hold)), lens.Dialled);
            } else if (!lensFingers && touches.Zoom != 1f) {
                // Pinch ratios multiply only while at the zoom floor; anywhere else the spread
                // resets.
                floorSpread = Distance <= ZoomFloor * 1.001f ? Mathf.Min(1f, floorSpread * touches.Zoom) : 1f;
                if (floorSpread < FloorSpreadStarts) {
                    BeginLens();
                    lensFingers = true;
                    lensFromHold = false;
                    lens.Hold(RestViewPoint(FixedCanvas.Pointer(touches.Center)), 1f);
                }
            }
            if (!lensFingers) return false;
            if (touches.Ended || !touches.Active) {
                lensFingers = false;
                floorSpread = 1f;
                if (!lensKey) lens.LetGo();
                return false;
            }
            if (touches.Zoom != 1f && touches.Zoom > 0f) {
                if (lensFromHold) lens.Dial(1f / touches.Zoom, 2f, true);
                else lens.Dial(1f / touches.Zoom, 1f, false);
                if (!lensFromHold && lens.Goal <= 1f && touches.Zoom > 1f) {
                    lensFingers = false;
                    floorSpread = 1f;
                    if (!lensKey) lens.LetGo();
                    return false;
                }
            }
            if (touches.Pan != Vector2.zero) {
                Rect pixels = viewCamera.pixelRect;
                float tan = Mathf.Tan(lensRestFov * 0.5f * Mathf.Deg2Rad);
                float perPixel = tan / Mathf.Max(1f, pixels.height * 0.5f);
                // Pan is turned into tangent units and kept inside the view's half-extents.
                lens.Slide(touches.Pan * perPixel, new Vector2(tan * pixels.width / Mathf.Max(1f, pixels.height), tan));
            }
            return true;
        }

        /// <summary>
        /// Eases the lens, narrows the fov and publishes the power. Once the lens ends, the rest
        /// fov returns.
        /// </summary>
        void StepViewZoom(float delta) {
            if (!lens.Active) return;
            lens.Step(delta);
            if (viewCamera == null) viewCamera = GetComponent<Camera>();
            float power = lens.Active ? lens.Power : 1f;
            viewCamera.fieldOfView = lens.Active ? ViewZoom.Narrowed(lensRestFov, power) : lensRestFov;
            PublishLens(power);
        }

        // ----- Walking ---------------------------------------------------------
        public GroundWalk Walk { get { return walk; } }

        /// <summary>
        /// Walking needs walking weight and no landing, glide, follow or launch.
        /// </summary>
        public bool Walking {
            get { return EyeWeight >= WalkWeight && !landing && glides.Count == 0 && follow == null && !launching; }
        }

        public event Action<Footfall> FootDown;

        /// <summary>Unity y of the feet when standing at a site point.</summary>
        public float StandFeet(float x, float z) {
            return EyeY(x, z) - 1.5f;
        }

        float GroundAt(Vector2 p) {
            return GroundY(p.x, p.y);
        }

        Func<Vector2, float> GroundAtFunc {
            get { return groundAtFunc ?? (groundAtFunc = GroundAt); }
        }

        /// <summary>
        /// Ledge height at ledgeAt for given feet: the obstacle ledge or a walkable top, ignoring
        /// tops more than 0.3 above the feet. It records whether the ledge is a wall.
        /// </summary>
        Func<float, float> LedgeFunc {
            get {
                return ledgeFunc ?? (ledgeFunc = feet => {
                    float ledge = EyeLevel.LedgeTop(ledgeAt, feet, Obstacles, GroundAtFunc, out bool onWall, 0.2f, false);
                    float tops = TopsAt?.Invoke(ledgeAt) ?? float.NegativeInfinity;
                    if (tops > feet + 0.3f) tops = float.NegativeInfinity;
                    ledgeOnWall = onWall && ledge >= tops;
                    return Mathf.Max(ledge, tops);
                });
            }
        }

        /// <summary>
        /// Step-up height at ledgeAt, or negative infinity for none.
        /// </summary>
        Func<float, float> StepFunc {
            get {
                return stepFunc ?? (stepFunc = feet => {
                    float step = EyeLevel.LedgeTop(ledgeAt, feet, Obstacles, GroundAtFunc, out bool onWall, 0.2f, true);
                    if (!float.IsNegativeInfinity(step)) ledgeOnWall = onWall;
                    return step;
                });
            }
        }

        /// <summary>
        /// Null unless walking on the ground, so pushes skip standing height in the air.
        /// </summary>
        Func<Vector2, float> WalkStand {
            get {
                if (!Walking || walk.OffGround) return null;
                return standFunc ?? (standFunc = p => StandFeet(p.x, p.y));
            }
        }

        float WalkFeet { get { return walk.OffGround ? walk.Feet : float.NegativeInfinity; } }

        /// <summary>
        /// Records the key axes for StepWalk. During a launch, moves scale with its share. Outside
        /// walking, the orbit moves at once.
        /// </summary>
        void DriveKeys(float delta, float right, float forward, float turn, bool fast) {
            keyRight = right;
            keyForward = forward;
            keyTurn = turn;
            keyFast = fast;
            if (launching) {
                KeyMove(delta, right * LaunchKeyShare, forward * LaunchKeyShare, turn, fast ? 1f : 0f);
                return;
            }
            if (!Walking) KeyMove(delta, right, forward, turn, fast);
        }

        /// <summary>
        /// Runs the walk. On the ground, keys move the target through KeyMove. In the air, the walk
        /// steers, and a blocked steer is reported. Vertical motion, landings, jumps and strides
        /// follow, then the key axes are cleared.
        /// </summary>
        void StepWalk(float delta) {
            var (startX, startZ) = SiteFrame.FromUnity(Target);
            bool walking = Walking;
            float weight = EyeWeight;
            float speed = EyeLevel.KeyboardSpeed(Distance, weight);
            float shift = EyeLevel.ShiftFactor(weight);
            if (!walking) {
                walk.Follow(keyRight, keyForward, keyTurn, keyFast);
            } else if (walk.Airborne) {
                Vector2 steer = walk.Steer(delta, keyRight, keyForward, keyTurn, keyFast, Yaw, speed, shift);
                Yaw -= walk.MidTurn * speed * Mathf.Lerp(1f, shift, walk.MidFast) / EyeLevel.OrbitLever(speed) * delta;
                if (steer.sqrMagnitude > 1e-10f) {
                    userPanned = true;
                    MoveTarget(steer.x, steer.y);
                    var (movedX, movedZ) = SiteFrame.FromUnity(Target);
                    Vector2 moved = new Vector2(movedX - startX, movedZ - startZ);
                    // A move the stops cut short is reported as a blocked velocity.
                    if ((moved - steer).sqrMagnitude > 0.0001f * delta * delta)
                        walk.Blocked(moved / Mathf.Max(delta, 0.0001f));
                }
            } else {
                walk.Keys(delta, keyRight, keyForward, keyTurn, keyFast);
                KeyMove(delta, walk.MidRight, walk.MidForward, walk.MidTurn, walk.MidFast);
            }
            var (x, z) = SiteFrame.FromUnity(Target);
            Vector2 at = new Vector2(x, z);
            // Away from eye level on the ground, the walk is reset and nothing more is stepped.
            if (!walking && !walk.OffGround) {
                walkLift = 0f;
                hasStand = false;
                walk.StepVertical(delta, 0f, _ => float.NegativeInfinity, out _, float.PositiveInfinity, null);
                walk.Stride(delta, 0f, false);
                keyRight = keyForward = keyTurn = 0f;
                keyFast = false;
                return;
            }
            float stand = StandFeet(x, z);
            ledgeAt = at;
            EyeLevel.Roof roof = RoofOver();
            // Under a roof, the feet must stay 1.65 under its underside.
            float ceiling = roof != null ? roof.Underside(at) - 0.15f - 1.5f : float.PositiveInfinity;
            float landed = walk.StepVertical(delta, stand, LedgeFunc, out bool leftGround, ceiling, walking ? StepFunc : null);
            if (leftGround) walk.LeaveGround(walk.GroundVelocity(Yaw, speed, shift));
            if (landed > 0f) {
                walk.Land(Yaw, speed, shift);
                if (walking) Raise(Footfall.Kinds.Landing, at, stand, landed);
                if (walking && walk.JumpWaiting) Jump();
            }
            walkLift = walk.Lift(stand);
            float across = Vector2.Distance(new Vector2(startX, startZ), at);
            // Climbing counts toward stride length but no more than the ground crossed.
            float rise = hasStand ? Mathf.Clamp(stand - lastStand, -across, across) : 0f;
            float travelled = Mathf.Sqrt(across * across + rise * rise);
            lastStand = stand;
            hasStand = true;
            if (walk.Stride(delta, travelled, walking && !walk.Airborne))
                Raise(Footfall.Kinds.Step, Vector2.Lerp(at, new Vector2(startX, startZ), walk.AfterStep), stand, 0f, null, null, walk.AfterStep * delta);
            keyRight = keyForward = keyTurn = 0f;
            keyFast = false;
        }

        /// <summary>
        /// A jump near eye level becomes a launch when it can; otherwise it tries a walk jump and
        /// raises a take-off footfall on success.
        /// </summary>
        public bool Jump() {
            if (!Walking) return false;
            if (CanLaunch && Launch()) return true;
            var (x, z) = SiteFrame.FromUnity(Target);
            float weight = EyeWeight;
            float stand = StandFeet(x, z);
            bool onWall = walk.OnLedge && ledgeOnWall;
            bool onTop = walk.OnLedge && !ledgeOnWall;
            if (!walk.TryJump(stand, walk.GroundVelocity(Yaw, EyeLevel.KeyboardSpeed(Distance, weight), EyeLevel.ShiftFactor(weight))))
                return false;
            Raise(Footfall.Kinds.TakeOff, new Vector2(x, z), stand, 0f, onWall, onTop);
            return true;
        }

        /// <summary>
        /// Walks one frame with given axes and no input read.
        /// </summary>
        public void WalkFrame(float delta, float right, float forward, float turn, bool fast) {
            NoteFlightControls();
            DriveKeys(delta, right, forward, turn, fast);
            StepWalk(delta);
            userPanned = false;
            StepFrame(delta);
        }

        /// <summary>
        /// Footfalls are offset sideways by foot. Their height is the feet in the air, or the stand
        /// height on the ground.
        /// </summary>
        void Raise(Footfall.Kinds kind, Vector2 at, float stand, float impact, bool? onWall = null, bool? onTop = null, float late = 0f) {
            if (FootDown == null) return;
            Vector2 side = GroundWalk.RightOf(Yaw) * (walk.Foot == 0 ? -FootSpacing : FootSpacing);
            FootDown.Invoke(new Footfall(kind, at + side, walk.OffGround ? walk.Feet : stand, walk.StepSpeed, impact, walk.Foot,
                onWall ?? (walk.OnLedge && ledgeOnWall), onTop ?? (walk.OnLedge && !ledgeOnWall), late));
        }
    }
}
