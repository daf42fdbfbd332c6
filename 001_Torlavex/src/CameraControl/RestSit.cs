/*
 * Runs the seated rest view, the fixed framed shots and the scroll helpers that share the site
 * camera with its orbit controller. RestSit is a per-frame state machine, Away, Arriving, Seated,
 * Standing and back to Away, driven from LateUpdate. It does nothing until Bind supplies the site.
 * While it or ShotView holds the camera, the orbit controller is switched off, and each puts back
 * its saved field of view and near clip on leaving. ScrollMoves only classifies scroll input and
 * ScrollCoast only scales it, so the caller feeds each scroll update through them and applies the
 * result.
 */
using System;
using System.Linq;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.Touch;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.CameraControl
{
    /// <summary>
    /// Sitting for a rest. The eye eases from the orbit camera onto a nearby seat and, once there, only looks: a drag,
    /// the wheel or a touch pan turns it, and the look clamps short of straight up and straight down. Escape, or a move
    /// key held for half a second, stands the eye up; it eases back to the orbit camera's saved framing on the same
    /// curve it arrived on.
    ///
    /// While arriving or seated the ambience gain rises, and it falls back as the eye stands. Birds, where the site's
    /// living world has enough of them, are handed to RestBirds for the time the eye is seated.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class RestSit : MonoBehaviour, IRestSit
    {
        // Eased, never cut.
        public const float MoveSeconds = 1.5f;

        // No seat is offered unless the orbit camera's eye weight is at least this.
        public const float MinEyeWeight = 0.9f;

        // The ambience boost while resting.
        public const float SoundBoostDb = 3f;

        // 0.5 seconds with a move key held stands the eye up, so a key that is only brushed decides nothing.
        public const float StandHoldSeconds = 0.5f;

        // A slight look down from the seat's level.
        public const float SeatedPitch = -3f;

        // Birds are only started when the living world's bird activity reaches this.
        public const float MinBirdActivity = 0.5f;

        /// <summary>
        /// These limit the whole seated pitch, SeatedPitch plus look.y, not the look alone.
        /// </summary>
        public const float MinPitch = -80f, MaxPitch = 80f;
        /// <summary>
        /// Each frame closes 1 - e^(-40·dt) of the gap between look and its goal; at 60 fps that is
        /// about 49% per frame.
        /// </summary>
        const float LookEase = 40f;

        /// <summary>
        /// Null until first read or set; after that the cached value is returned and the launch
        /// argument is not read again.
        /// </summary>
        static bool? sounds;
        // An explicit -restSounds launch argument wins; -restSounds=off turns the boost off. Otherwise it is on in debug builds and on the experimental channel.
        public static bool Sounds
        {
            get
            {
                if (!sounds.HasValue)
                {
                    var v = LaunchArguments.Value("-restSounds");
                    // Any value other than "off" turns the boost on, so "-restSounds=on" gives
                    // true and "-restSounds=off" gives false.
                    sounds = v != null ? v != "off" : Debug.isDebugBuild || BuildInfo.Channel == "experimental";
                }
                return sounds.Value;
            }
            set => sounds = value;
        }

        /// <summary>
        /// These three are filled by Bind; orbit and view are only looked up the first time.
        /// </summary>
        SiteCameraController orbit;
        Camera view;
        SiteBootstrap bootstrap;

        // Orbit framing to gather back to, saved at sit; angles in degrees.
        Vector3 savedTarget;
        /// <summary>
        /// Stand and EndNow put all of these back.
        /// </summary>
        float savedDistance, savedPitch, savedYaw, savedFov, savedNear;

        // Position and view direction of each move, tweened by a normalised time, so it is the same path wherever it starts.
        Vector3 fromPosition, toPosition;
        Quaternion fromRotation, toRotation;
        float fromFov, toFov;
        /// <summary>
        /// moveStart times both the arriving and the standing move; seatedAt marks arrival; seatYaw
        /// is the heading the look turns away from.
        /// </summary>
        float moveStart, seatedAt, seatYaw;
        /// <summary>
        /// Both are in degrees, x for yaw and y for pitch; input writes lookGoal, and look eases
        /// towards it every frame.
        /// </summary>
        Vector2 look, lookGoal;

        /// <summary>
        /// The most recently bound instance.
        /// </summary>
        public static RestSit Current { get; private set; }
        public RestPhase State { get; private set; } = RestPhase.Away;
        public Seat Sitting { get; private set; }
        public Seat Near { get; private set; }
        public event Action Changed;
        public bool Active => State != RestPhase.Away;
        public Vector2 Look => look;
        public float SeatYaw => seatYaw;
        /// <summary>
        /// Zero in every phase but Seated, including while arriving.
        /// </summary>
        public float SeatedSeconds => State == RestPhase.Seated ? Time.unscaledTime - seatedAt : 0f;

        /// <summary>
        /// One RestSit per controller object: an existing one is reused, otherwise one is added.
        /// </summary>
        public static RestSit For(SiteCameraController controller) =>
            controller.GetComponent<RestSit>() is var existing && existing != null ? existing : controller.gameObject.AddComponent<RestSit>();

        /// <summary>
        /// The cast throws an InvalidCastException when the host is not a SiteBootstrap.
        /// </summary>
        public void Bind(ISiteHost host) => Bind((SiteBootstrap)host);

        /// <summary>
        /// LateUpdate returns at once until this has run, so neither seat scanning nor sitting
        /// happens before Bind. The last instance bound becomes both Current and Seats.Current.
        /// </summary>
        public void Bind(SiteBootstrap site)
        {
            bootstrap = site;
            if (orbit is null) orbit = GetComponent<SiteCameraController>();
            if (view is null) view = GetComponent<Camera>();
            Current = this;
            Seats.Current = this;
        }

        /// <summary>
        /// A rest in progress is ended at once, so the orbit controller is re-enabled and reframed
        /// before the component goes away.
        /// </summary>
        void OnDestroy()
        {
            if (Active) EndNow();
            if (Current == this) Current = null;
            if (Seats.Current == this) Seats.Current = null;
            Ambience.RestGain = 1f;
        }

        /// <summary>
        /// Touch events are enabled again on every enable, not only once at creation.
        /// </summary>
        void Awake() => TouchReader.EnableEvents();
        void OnEnable() => TouchReader.EnableEvents();

        /// <summary>
        /// A disabled component gets no LateUpdate to finish the standing move, so the camera is
        /// put back at once instead.
        /// </summary>
        void OnDisable()
        {
            if (Active) EndNow();
        }

        /// <summary>
        /// The orbit controller's StandY is used when it has one, then the site's ground height,
        /// then 0.
        /// </summary>
        float StandHeight(float x, float z) =>
            orbit != null && orbit.StandY != null
                ? orbit.StandY(x, z)
                : bootstrap != null ? bootstrap.GroundY(x, z) : 0f;

        // Seat scan - one per frame while the camera is away. A seat is offered only while the orbit camera is in charge,
        // the site is in its site or overview shortcut context, and no shot is showing.
        Seat FindNear()
        {
            // A seat is only offered once the eye weight reaches 0.9; for example, at 0.85 nothing
            // is offered.
            if (orbit == null || !orbit.enabled || orbit.EyeWeight < MinEyeWeight
                || bootstrap.Site == null) return null;
            // With no controller, the shortcut context does not block the offer.
            var ctx = bootstrap.Controller;
            if (ctx != null && ctx.ShortcutContextNow != ShortcutContext.Site
                && ctx.ShortcutContextNow != ShortcutContext.Overview) return null;
            if (shotView == null) shotView = orbit.GetComponent<ShotView>();
            if (shotView != null && shotView.Current != null) return null;

            // The seat with the lowest NearScore wins; the strict comparison keeps the first seat
            // seen on a tie.
            var feet = Feet();
            float heading = ViewHeading, front = FrontDegrees;
            Seat best = null;
            var bestScore = float.PositiveInfinity;
            void Weigh(Seat seat)
            {
                var s = seat.NearScore(feet, heading, front);
                // The sight-line test only runs for a seat that would beat the current best, so
                // most seats cost only a score.
                if (s < bestScore && Blocker(seat, feet) == null) { best = seat; bestScore = s; }
            }
            // Fixed seats first, so they win a tie.
            foreach (var seat in FixedSeats.Current) Weigh(seat);
            // Decor seats come grouped in lists and are weighed after every fixed seat.
            var decor = bootstrap.View?.Decor;
            if (decor != null)
                foreach (var list in decor.Seats)
                    foreach (var seat in list) Weigh(seat);
            return best;
        }

        // The orbit focus, at standing height above the ground there.
        Vector3 Feet()
        {
            // The ground is sampled at the focus's site-frame coordinates, while x and z stay in
            // Unity space.
            var (dx, dz) = SiteFrame.FromUnity(orbit.Target);
            return new Vector3(orbit.Target.x, StandHeight(dx, dz), orbit.Target.z);
        }

        EyeLevel.Obstacle Blocker(Seat seat, Vector3 feet)
        {
            var (dx, dz) = SiteFrame.FromUnity(feet);
            var (sx, sz) = SiteFrame.FromUnity(seat.NearestMiddle(feet));
            // The segment from the feet to the seat's nearest middle is tested at the orbit eye
            // height against the orbit obstacles; a non-null result is what hides the seat.
            return EyeLevel.Between(new Vector2(dx, dz), new Vector2(sx, sz), orbit.EyeY(dx, dz), orbit.Obstacles);
        }

        /// <summary>
        /// Both test hooks fall back to no blocker or an infinite score before the orbit controller
        /// is found.
        /// </summary>
        public EyeLevel.Obstacle BlockerForTest(Seat seat) =>
            orbit == null ? null : Blocker(seat, Feet());

        public float NearScoreForTest(Seat seat) =>
            orbit == null ? float.PositiveInfinity : seat.NearScore(Feet(), ViewHeading, FrontDegrees);

        /// <summary>
        /// Zero until both the camera and the orbit controller are found.
        /// </summary>
        public float FrontDegrees => view == null || orbit == null ? 0f : Seat.FrontDegrees(orbit.RestFieldOfView, view.aspect);

        /// <summary>
        /// During a view zoom the heading comes from the rest rotation, so zooming does not change
        /// which seat counts as ahead.
        /// </summary>
        float ViewHeading => Seat.Heading(
            orbit != null && orbit.ViewZoomActive ? orbit.RestRotation * Vector3.forward : transform.forward);

        /// <summary>
        /// False when no seat is near or Begin refuses.
        /// </summary>
        public bool Sit() => Near != null && Begin(Near);

        public void SitOrStand()
        {
            if (Active) Stand();
            else Sit();
        }

        bool Begin(Seat seat)
        {
            // Sitting is refused while a rest is already under way or while the orbit controller
            // is off.
            if (orbit == null || view == null || bootstrap == null
                || Active || !orbit.enabled) return false;
            // A shot that is showing is left first, so it does not later take the seated camera away.
            var shots = orbit.GetComponent<ShotView>();
            // Leave reframes the orbit controller on the shot's eye, so the framing saved below is
            // the one after the shot.
            if (shots != null) shots.Leave();
            orbit.StopFollow("sit");

            // Read before the view zoom ends; savedFov, read after it, is the resting value that
            // Stand and EndNow put back.
            var fovAtEntry = view.fieldOfView;
            orbit.EndViewZoomNow();
            savedTarget = orbit.Target;
            savedDistance = orbit.Distance;
            savedPitch = orbit.Pitch;
            savedYaw = orbit.Yaw;
            savedFov = view.fieldOfView;
            savedNear = view.nearClipPlane;
            // With the orbit controller off, only LateUpdate here moves the camera until the rest
            // ends.
            orbit.enabled = false;

            var (seatX, seatZ) = SiteFrame.FromUnity(seat.Eye);
            // While seated, the orbit focus sits on the ground under the seat's eye; Stand and
            // EndNow reframe from savedTarget.
            orbit.Target = SiteFrame.ToUnity(seatX, StandHeight(seatX, seatZ), seatZ);
            Sitting = seat;
            // A seat with no yaw of its own faces the way the camera was facing.
            seatYaw = seat.Yaw ?? Seat.Heading(transform.forward);
            look = lookGoal = Vector2.zero;
            // Cleared so a button or touch held from before the sit is not read as a look drag.
            lookPressed = lookDrag = false;
            touches.Reset();
            Near = null;
            // Resetting the hold timer makes a move key already held at sit time count from its
            // next press.
            moveHeldSince = float.NegativeInfinity;

            // The arriving move starts from the camera's current pose, wherever the orbit left it.
            StartMove(transform.position, transform.rotation, fovAtEntry, RestPhase.Arriving);
            // Birds are only created when the living world has creatures and its bird activity is
            // at least 0.5; they start later, on arrival.
            birds = bootstrap.Living is { BirdActivity: >= MinBirdActivity } living && living.Creatures != null
                ? new RestBirds(living.Creatures, seat.Id, seatYaw, SeatedPitch, savedFov)
                : null;
            Debug.Log($"Rest: sat on \"{seat.Id}\" at {seatX:0.0}, {seatZ:0.0}, facing {seatYaw:0}.");
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Works from Arriving as well as Seated, so standing can reverse a half-finished arrival
        /// from wherever the eye now is.
        /// </summary>
        public void Stand()
        {
            var state = State;
            if (state == RestPhase.Away || state == RestPhase.Standing) return;

            // heading holds the current position and pose the current rotation; both are kept so
            // the return move starts where the eye is.
            var (heading, pose, fov) = (transform.position, transform.rotation, view.fieldOfView);
            // Framing the orbit controller moves the transform to the saved framing, which is then
            // read back as the target of the move.
            orbit.Frame(savedTarget, savedDistance, savedPitch, savedYaw);
            view.fieldOfView = savedFov;
            view.nearClipPlane = savedNear;
            toPosition = transform.position;
            toRotation = transform.rotation;
            toFov = savedFov;
            // The transform and field of view go straight back to the current values, so the frame
            // shows no jump.
            transform.SetPositionAndRotation(heading, pose);
            view.fieldOfView = fov;
            view.nearClipPlane = Mathf.Min(savedNear, 0.1f);

            fromPosition = heading;
            fromRotation = pose;
            fromFov = fov;
            moveStart = Time.unscaledTime;
            // The orbit controller stays off until the standing move finishes in LateUpdate.
            State = RestPhase.Standing;
            birds?.Clear();
            birds = null;
            Changed?.Invoke();
        }

        /// <summary>
        /// Ends the rest in one step with no easing, putting back the field of view, the near clip
        /// and the orbit framing, and resetting the gain.
        /// </summary>
        void EndNow()
        {
            birds?.Clear();
            birds = null;
            State = RestPhase.Away;
            Sitting = null;
            touches.Reset();
            if (view != null)
            {
                view.fieldOfView = savedFov;
                view.nearClipPlane = savedNear;
            }
            if (orbit != null)
            {
                orbit.enabled = true;
                orbit.Frame(savedTarget, savedDistance, savedPitch, savedYaw);
            }
            Ambience.RestGain = 1f;
            Changed?.Invoke();
        }

        void StartMove(Vector3 position, Quaternion rotation, float fov, RestPhase phase)
        {
            fromPosition = position;
            fromRotation = rotation;
            fromFov = fov;
            moveStart = Time.unscaledTime;
            State = phase;
        }

        // The seat's own pitch plus the look, clamped as a whole.
        Quaternion SeatRotation() =>
            Quaternion.Euler(-Mathf.Clamp(SeatedPitch + look.y, MinPitch, MaxPitch), seatYaw + look.x, 0f);

        /// <summary>
        /// Smoothstep, 3t² - 2t³; for example, t = 0.25 gives 0.15625 and t = 0.5 gives 0.5.
        /// </summary>
        static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        void LateUpdate()
        {
            if (bootstrap == null || orbit == null) return;
            // A long frame moves the look ease by at most a 0.05 s step; the sound, below, uses
            // the uncapped time.
            var dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            UpdateSound(Time.unscaledDeltaTime);

            switch (State)
            {
                case RestPhase.Away:
                {
                    var near = FindNear();
                    // Changed only fires when the offered seat changes, not every frame.
                    if (near != Near) { Near = near; Changed?.Invoke(); }
                    break;
                }
                case RestPhase.Arriving:
                {
                    var arrive = Ease((Time.unscaledTime - moveStart) / MoveSeconds);
                    // Standing is checked before the move applies, so a stand during arrival
                    // returns from the pose of the previous frame.
                    if (EndRequested()) { Stand(); break; }
                    ReadLook();
                    EaseLook(dt);
                    // The target is the live seat eye and a SeatRotation that already includes the
                    // look, so the visitor can look around while arriving.
                    transform.SetPositionAndRotation(
                        Vector3.Lerp(fromPosition, Sitting.Eye, arrive),
                        Quaternion.Slerp(fromRotation, SeatRotation(), arrive));
                    // The near clip is pulled to at most 0.1 so geometry close to the seat is not
                    // cut away.
                    view.nearClipPlane = Mathf.Min(savedNear, 0.1f);
                    view.fieldOfView = Mathf.Lerp(fromFov, savedFov, arrive);
                    if (arrive >= 1f)
                    {
                        State = RestPhase.Seated;
                        seatedAt = Time.unscaledTime;
                        // The birds start at the moment of arrival, not at the moment of sitting.
                        birds?.Start(Time.unscaledTime);
                    }
                    break;
                }
                case RestPhase.Seated:
                {
                    if (EndRequested()) { Stand(); break; }
                    ReadLook();
                    EaseLook(dt);
                    transform.SetPositionAndRotation(Sitting.Eye, SeatRotation());
                    birds?.Step(Time.unscaledTime, transform.position, dt);
                    break;
                }
                case RestPhase.Standing:
                {
                    var stand = Ease((Time.unscaledTime - moveStart) / MoveSeconds);
                    // Both ends of this move were fixed in Stand, so nothing that moves in the
                    // meantime changes its path.
                    transform.SetPositionAndRotation(
                        Vector3.Lerp(fromPosition, toPosition, stand),
                        Quaternion.Slerp(fromRotation, toRotation, stand));
                    view.fieldOfView = Mathf.Lerp(fromFov, toFov, stand);
                    if (stand >= 1f)
                    {
                        State = RestPhase.Away;
                        Sitting = null;
                        // The near clip, the orbit controller and the gain are only restored once
                        // the move is complete.
                        view.nearClipPlane = savedNear;
                        orbit.enabled = true;
                        Ambience.RestGain = 1f;
                        Changed?.Invoke();
                    }
                    break;
                }
            }
        }

        // The rest gain moves towards the boost while arriving or seated, and back to 1 otherwise, over one move's time.
        void UpdateSound(float dt)
        {
            // The boost target is 10^(3/20), about 1.413, while arriving or seated with sounds on;
            // otherwise the target is 1.
            var bench = Sounds
                && State is RestPhase.Arriving or RestPhase.Seated
                ? Mathf.Pow(10f, SoundBoostDb / 20f) : 1f;
            // The rate is (1.413 - 1) / 1.5, about 0.275 per second, so the full rise or fall
            // takes one move's time.
            Ambience.RestGain = Mathf.MoveTowards(
                Ambience.RestGain, bench, dt * (Mathf.Pow(10f, SoundBoostDb / 20f) - 1f) / MoveSeconds);
        }

        bool EndRequested()
        {
            // While keys are not allowed, the hold timer is cleared too, so a key held through
            // that time starts counting afresh.
            if (!KeysAllowed()) { moveHeldSince = float.NegativeInfinity; return false; }
            if (standKeys == null) standKeys = new[] { Key.Escape };
            if (KeyInput.AnyPressed(standKeys)) return true;

            // The orbit camera's move keys, less Space and N, plus the arrows.
            if (moveKeys == null) moveKeys = SiteController.CameraMoveKeys
                .Where(k => k != Key.Space && k != Key.N)
                .Concat(new[] { Key.LeftArrow, Key.RightArrow, Key.UpArrow, Key.DownArrow })
                .Distinct()
                .ToArray();
            bool moveDown = false;
            foreach (var key in moveKeys) if (KeyInput.Down(key)) { moveDown = true; break; }
            if (!moveDown) { moveHeldSince = float.NegativeInfinity; return false; }
            if (float.IsNegativeInfinity(moveHeldSince)) moveHeldSince = Time.unscaledTime;
            // For example, a move key pressed at 10.0 s stands the eye at 10.5 s; letting go at
            // 10.3 s resets the count.
            return Time.unscaledTime - moveHeldSince >= StandHoldSeconds;
        }

        static Key[] standKeys;
        static Key[] moveKeys;

        float moveHeldSince = float.NegativeInfinity;

        void EaseLook(float dt) => look = Vector2.Lerp(look, lookGoal, 1 - Mathf.Exp(-LookEase * dt));

        ShotView shotView;
        /// <summary>
        /// The infinite long-press time keeps a resting finger from ever counting as a long press.
        /// </summary>
        readonly TouchGestures touches = new TouchGestures { LongPressSeconds = float.PositiveInfinity };
        Vector2 lastPointer;
        // A drag turns the look only when its press did not start over the interface.
        bool lookPressed, lookDrag;

        void ReadLook()
        {
            if (Sitting == null) return;
            // Pointer travel is divided by the interface scale so a drag turns the same on any
            // scale; the 0.01 floor keeps that division finite.
            var perPanel = Mathf.Max(0.01f, orbit.InterfaceScale());

            var pointer = Mouse.current;
            if (pointer != null)
            {
                var at = Torlavex.UI.FixedCanvas.Pointer(pointer.position.ReadValue());
                var pressed = pointer.leftButton.isPressed || pointer.middleButton.isPressed || pointer.rightButton.isPressed;
                // Whether a drag turns the look is decided only on the press frame; later frames
                // of the same press keep that choice.
                if (pressed && !lookPressed) lookDrag = !PointerBlocked();
                else if (pressed && lookDrag) Turn((at - lastPointer) / perPanel);
                lookPressed = pressed;
                lastPointer = at;
                var wheel = pointer.scroll.ReadValue();
                // The wheel turns 0.03 radians per unit sideways and 0.02 radians upward, so a
                // wheel y of 1 adds about 1.15° of pitch.
                if (wheel.sqrMagnitude > 1e-8f && !PointerBlocked())
                    lookGoal += new Vector2(wheel.x * 0.03f, wheel.y * 0.02f) * Mathf.Rad2Deg;
            }

            touches.PixelsPerPoint = perPanel;
            // A one-finger pan turns the look, the other way round to a drag.
            touches.Update(TouchReader.ReadEvents(), TouchReader.EventTime, ScreenPointBlocked);
            // The pan is negated against the mouse drag.
            if (touches.PanFingers >= 1) Turn(-touches.Pan / perPanel);

            // The goal is held to -77..83 so that SeatedPitch plus the look stays within -80..80.
            lookGoal.y = Mathf.Clamp(lookGoal.y, MinPitch - SeatedPitch, MaxPitch - SeatedPitch);
        }

        /// <summary>
        /// One point turns 0.006 radians of yaw (about 0.34°) and 0.004 radians of pitch; a
        /// 100-point sideways drag turns about 34°.
        /// </summary>
        void Turn(Vector2 points) => lookGoal += new Vector2(points.x * 0.006f, points.y * 0.004f) * Mathf.Rad2Deg;

        public void SetLookForTest(Vector2 degrees) => lookGoal = look = degrees;

        public Vector2 LookGoalForTest => lookGoal;

        RestBirds birds;

        public bool HasBirdsForTest => birds != null;

        public (int flying, int flown) BirdsForTest =>
            birds != null ? (birds.Flying, birds.Flown) : (0, 0);

        public Vector3? BirdOnScreenForTest => birds?.First is { } p ? view.WorldToViewportPoint(p) : null;

        public float SettleSecondsForTest => seatedAt - moveStart;

        public void SkipBirdsForTest(float seconds) => birds?.Skip(seconds);

        /// <summary>
        /// These three hooks default to nothing blocked and keys allowed until the host sets them.
        /// </summary>
        [field: NonSerialized]
        public Func<bool> PointerBlocked { get; set; } = () => false;

        [field: NonSerialized]
        public Func<Vector2, bool> ScreenPointBlocked { get; set; } = _ => false;

        [field: NonSerialized]
        public Func<bool> KeysAllowed { get; set; } = () => true;
    }

    /// <summary>
    /// What one scroll input is for. Alt orbits. On a trackpad a command scroll zooms and a plain one turns the look
    /// where the page has one to turn, or pans otherwise. On the wheel shift or a mostly sideways scroll pans sideways,
    /// and anything else zooms.
    /// </summary>
    public static class ScrollMoves
    {
        /// <summary>
        /// A scroll gap longer than this starts a new gesture in ScrollCoast.
        /// </summary>
        public const float GestureGapSeconds = 0.3f;

        /// <param name="trackpad">Continuous scroll rather than wheel clicks.</param>
        /// <param name="looks">The page has a look to turn, so a plain trackpad scroll turns it.</param>
        /// <param name="command">Command held right now; on a trackpad it zooms.</param>
        public static ScrollMove Of(Vector2 scroll, bool trackpad, bool command, bool alt, bool shift, bool looks)
        {
            // Alt is checked before the device, so it orbits on a wheel and on a trackpad alike.
            if (alt) return ScrollMove.Orbit;
            if (trackpad)
            {
                if (command) return ScrollMove.Zoom;
                return looks ? ScrollMove.Look : ScrollMove.Pan;
            }
            // A wheel scroll of (3, 1) pans sideways since 3 > 2; a scroll of (2, 1) zooms.
            if (shift || Mathf.Abs(scroll.x) > 2f * Mathf.Abs(scroll.y)) return ScrollMove.PanSideways;
            return ScrollMove.Zoom;
        }

        /// <summary>
        /// On a trackpad, a zoom or orbit is held for the rest of the gesture, so an arc still going after the key is
        /// let go keeps its treatment. The wheel is returned as it is.
        /// </summary>
        public static ScrollMove Keep(ScrollMove move, bool trackpad, ref ScrollMove? held)
        {
            // This method never clears held, so once a zoom or orbit is held, every later trackpad
            // move returns it.
            if (!trackpad) return move;
            if (move == ScrollMove.Zoom || move == ScrollMove.Orbit) held = move;
            return held ?? move;
        }
    }

    /// <summary>
    /// Recognises a trackpad's coasting from the timing of its inputs alone: after FallFrames falling updates below
    /// PeakShare of the decaying peak speed the run is taken to be coasting, and its travel fades out over FadeSeconds.
    /// A rise by more than RiseRatio ends the coast, and a gap longer than a gesture's starts afresh.
    /// </summary>
    public sealed class ScrollCoast
    {
        /// <summary>
        /// Six falling updates in a row are needed before a run can be taken as coasting.
        /// </summary>
        public const int FallFrames = 6;
        public const float PeakShare = 0.85f;
        public const float PeakHalfLife = 1.5f;
        public const float FadeSeconds = 0.05f;
        public const float RiseRatio = 1.1f;

        float lastAt = float.NegativeInfinity;
        float lastSpeed;
        float peak;
        int falling;
        /// <summary>
        /// NaN means not coasting; otherwise it holds the time the coast began.
        /// </summary>
        float coastFrom = float.NaN;

        public bool Coasting => !float.IsNaN(coastFrom);

        public void Reset()
        {
            lastAt = float.NegativeInfinity;
            lastSpeed = peak = 0f;
            falling = 0;
            coastFrom = float.NaN;
        }

        /// <summary>
        /// The multiplier for this update's travel: 1 while not coasting, and fading towards 0 once coasting.
        /// </summary>
        public float Gain(float amount, float now)
        {
            // On the first call lastAt is negative infinity, so the gap is infinite and the state
            // resets.
            if (now - lastAt > ScrollMoves.GestureGapSeconds) Reset();
            // The time step is floored at 1/240 s so that two updates with the same timestamp do
            // not divide by zero.
            var breadth = Mathf.Max(now - lastAt, 1f / 240f);
            // The first update of a gesture has no earlier time, so its speed is 0 and it always
            // passes at full gain.
            var speed = float.IsInfinity(lastAt) ? 0f : amount / breadth;
            lastAt = now;

            if (speed <= 0f)
            {
                lastSpeed = 0f;
                return 1f;
            }
            // The peak halves every 1.5 s of elapsed time unless a faster update replaces it.
            peak = Mathf.Max(speed, peak * Mathf.Pow(0.5f, breadth / PeakHalfLife));
            // A rise of more than 10% over the last speed ends the coast and restarts the fall
            // count.
            if (Coasting && speed > lastSpeed * RiseRatio)
            {
                coastFrom = float.NaN;
                falling = 0;
            }

            // Counts consecutive drops in speed; any rise or equal speed sets the count back to 0.
            falling = lastSpeed > 0f && speed < lastSpeed ? falling + 1 : 0;
            lastSpeed = speed;
            // For example, with a peak of 100, a sixth straight drop to 80 (below 85) starts the
            // coast.
            if (!Coasting && falling >= FallFrames && speed < PeakShare * peak) coastFrom = now;
            // The gain is e^(-elapsed / 0.05): 0.05 s into the coast it is about 0.37, and 0.15 s
            // in about 0.05.
            return Coasting ? Mathf.Exp(-(now - coastFrom) / FadeSeconds) : 1f;
        }
    }

    /// <summary>
    /// Shows a fixed framed shot on the site camera: the orbit controller is switched off while it shows, and any key,
    /// click or scroll leaves it, handing the shot's eye back to the orbit camera.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class ShotView : MonoBehaviour, IShotView
    {
        SiteCameraController orbit;
        Camera view;
        Func<float, float, float> groundY;

        // The resting field of view and near clip, put back on leaving.
        float savedFov, savedNear;

        public SiteShots.Shot Current { get; private set; }
        public event Action Changed;

        public static ShotView For(SiteCameraController controller) =>
            controller.GetComponent<ShotView>() is var existing && existing != null ? existing : controller.gameObject.AddComponent<ShotView>();

        /// <summary>
        /// A null shot or ground function is ignored and leaves the camera as it was.
        /// </summary>
        public void Show(SiteShots.Shot shot, Func<float, float, float> ground)
        {
            if (shot == null || ground == null) return;
            if (orbit is null) orbit = GetComponent<SiteCameraController>();
            if (view is null) view = GetComponent<Camera>();

            // The view zoom is ended first so the saved field of view below is the resting one.
            if (orbit != null) orbit.EndViewZoomNow();

            // The resting values only - a second Show while one is up keeps the first ones.
            if (Current == null) { savedFov = view.fieldOfView; savedNear = view.nearClipPlane; }

            groundY = ground;
            Current = shot;
            if (orbit != null)
            {
                orbit.enabled = false;
                // The orbit focus moves to where the shot meets the ground, when it does.
                if (SiteShots.GroundHit(shot, ground) is { } at)
                    orbit.Target = SiteFrame.ToUnity(at.x, at.y, at.z);
            }
            Place();
            Changed?.Invoke();
        }

        public void Leave()
        {
            // Current is cleared before anything else, so LateUpdate stops placing the shot.
            var shot = Current;
            if (shot == null) return;

            Current = null;
            view.fieldOfView = savedFov;
            view.nearClipPlane = savedNear;
            if (orbit != null)
            {
                var eye = SiteShots.Pose(shot, groundY).position;
                var (facing, _) = SiteShots.Axes(shot);
                // Pitch and yaw are worked out in radians from the shot's facing axis and handed
                // to FrameEye as they are.
                var pitch = -Mathf.Asin(Mathf.Clamp(facing.y, -1f, 1f));
                var yaw = Mathf.Atan2(-facing.x, -facing.z);
                orbit.enabled = true;
                orbit.FrameEye(eye, pitch, yaw);
            }
            Changed?.Invoke();
        }

        void Place()
        {
            var (position, pose) = SiteShots.Pose(Current, groundY);
            transform.SetPositionAndRotation(position, pose);
            // The shot's horizontal field of view is turned into a vertical one, falling back to a
            // 16:9 aspect while the camera reports none.
            view.fieldOfView = SiteShots.VerticalFov(Current.horizontalFovDegrees,
                view.aspect > 0f ? view.aspect : 16f / 9f);
            view.nearClipPlane = 0.3f;
        }

        void Update()
        {
            // The leave check runs in Update and the placement in LateUpdate, so a leaving frame
            // is not placed again.
            if (Current != null && LeaveRequested()) Leave();
        }

        void LateUpdate()
        {
            if (Current == null) return;
            // The pose and field of view are placed again every frame, following the ground
            // function and any change of aspect.
            Place();
        }

        /// <summary>Whether anything is asking for the page back - a camera key, or a click or scroll not over the interface.</summary>
        bool LeaveRequested()
        {
            // Any camera key leaves, even when the pointer is over the interface.
            if (KeyInput.AnyPressed(SiteController.CameraAnyKeys)) return true;
            var pointer = Mouse.current;
            return pointer != null && !PointerBlocked() && (
                pointer.leftButton.wasPressedThisFrame ||
                pointer.rightButton.wasPressedThisFrame ||
                pointer.middleButton.wasPressedThisFrame ||
                pointer.scroll.ReadValue() != Vector2.zero);
        }

        [field: NonSerialized]
        public Func<bool> PointerBlocked { get; set; } = () => false;
    }
}
