/*
 * Turns mouse, wheel, touch and key input into the globe's orientation, camera distance and screen
 * shift. Each frame, Update first fits the globe to the free screen area. It then cancels a travel
 * glide if the user takes control, reads mouse and then touch input, and finally has Step advance
 * the zoom or flight, the fling glide, the zoom anchor and the north-up ease. Distance is kept as
 * a natural log of metres with a velocity and a target. Flights, wheel steps and pinches write
 * those fields, and Step turns them back into view.Distance. Interrupt is the shared reset that
 * gestures call before they change the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Torlavex.Touch;

namespace Torlavex.Globe
{
    /// <summary>
    /// Update does nothing while view is null, but the viewport, Meters and most public members
    /// read view or viewCamera directly, so Initialize must run before they are used.
    /// </summary>
    public sealed class GlobeController : MonoBehaviour
    {
        // Displacement under which a press is a click; past it, it is a rotation.
        private const float ClickSlop = 8f;

        private GlobeView view;
        private Camera viewCamera;
        /// <summary>
        /// Zoom state in log metres: LogDistance is the current value, LogTarget is where it
        /// settles, and LogVelocity is its rate. Step rewrites view.Distance from LogDistance every
        /// frame, so a change to view.Distance alone lasts only until the next Step.
        /// </summary>
        public double LogDistance, LogVelocity, LogTarget;
        /// <summary>
        /// While set and no flight runs, Step turns the globe each frame so the anchor's lat/lon
        /// sits at the anchor's NDC; Fit moves that NDC along with the shift.
        /// </summary>
        public GlobeMath.Anchor? Anchor;
        /// <summary>
        /// While non-null, the flight drives orientation and the log zoom fields in Step. It is
        /// cleared on arrival, or when its approach phase is within 0.02 in log distance (about 2%)
        /// of its target.
        /// </summary>
        public NavigationFlight Flight;
        /// <summary>
        /// Set by the zoom-out button or by an outward wheel that reaches state scale. While true,
        /// ZoomOutLevel does nothing and outward wheel ticks are absorbed; Step clears it when the
        /// flight ends.
        /// </summary>
        public bool LevelFlight;
        // Set by an inward wheel or pinch step; cleared by any interruption.
        public bool WheelEntryArmed;
        /// <summary>
        /// Time of the last outward wheel tick and the level the gesture began from; a tick more
        /// than 0.35 s after the previous one starts a new gesture.
        /// </summary>
        private (float time, double target)? outwardGesture;
        /// <summary>
        /// Start and end orientations, elapsed seconds and duration of the north-up ease that Step
        /// advances.
        /// </summary>
        private (Quaternion from, Quaternion to, float time, float seconds)? northReset;
        private Vector2 lastPointer;
        /// <summary>
        /// Sum of |dx|+|dy| in interface points since the press; a left release below ClickSlop
        /// raises Clicked.
        /// </summary>
        private float dragTravel;
        /// <summary>
        /// Read from Alt only at the right press, so pressing or releasing Alt mid-drag does not
        /// switch between roll and rotate.
        /// </summary>
        private bool rightRolls;
        public (Vector2 point, float radius)? FitCircle { get; private set; }
        public event Action<Vector2> Clicked;
        public event Action<string, string> LocationChanged;
        public event Action<bool> Zoomed; // true when a step zoomed in
        private readonly Torlavex.Touch.TouchGestures touches = new Torlavex.Touch.TouchGestures();
        /// <summary>
        /// -1 when no mouse grab is active; otherwise 0 for left, 1 for middle and 2 for right.
        /// </summary>
        private int dragButton = -1;
        public const float FitMargin = 12f;
        /// <summary>
        /// True from StartView until the user acts; while true, Fit keeps resetting the distance to
        /// fitDistance.
        /// </summary>
        private bool startFit;
        /// <summary>
        /// Distance in globe radii that puts the rim on FitCircle; it also raises OrbitMeters and
        /// the pinch limit above their fixed floors.
        /// </summary>
        private float? fitDistance;
        /// <summary>
        /// NDC position of FitCircle's centre, which view.Shift eases toward.
        /// </summary>
        private Vector2 shiftTarget;
        // A pinch begun inside the state view may recede no further than it.
        private double? pinchCeiling;
        /// <summary>
        /// Smoothed angular velocity of a one-finger touch drag, in radians per second about a
        /// rotation axis; the fling below uses the same form.
        /// </summary>
        private Vector3 dragVelocity;
        private float lastDragAt = float.NegativeInfinity;
        private Vector3? fling;

        // Viewport in interface points: pixels over the interface scale.
        public float ViewportWidth => viewCamera.pixelWidth / Mathf.Max(0.01f, InterfaceScale());
        public float ViewportHeight => viewCamera.pixelHeight / Mathf.Max(0.01f, InterfaceScale());
        public float Aspect => viewCamera.aspect;

        // Below this distance a touch takes no zoom anchor; the pan drags instead.
        private const float GrabAboveDistance = 1.02f;
        /// <summary>
        /// Hooks the host UI sets; the defaults leave the globe unblocked, with unit scale and no
        /// travel.
        /// </summary>
        public System.Func<bool> PointerBlocked = () => false;
        public System.Func<bool> WheelBlocked = () => false;
        // Shortcut gating.
        public System.Func<bool> KeysBlocked = () => false;
        public System.Func<float> InterfaceScale = () => 1f;
        public System.Func<bool> TravelActive = () => false;
        public System.Func<bool> Traveling = () => false;
        public System.Func<bool> CancelTravel = () => false;
        public System.Func<UnityEngine.Vector2, bool> ScreenPointBlocked = _ => false;
        /// <summary>
        /// Returns the reference size of the free area and its top rect and side rails in that
        /// size's units, or null when there is none.
        /// </summary>
        public System.Func<(UnityEngine.Vector2 rest, UnityEngine.Rect top,
                             System.Collections.Generic.List<UnityEngine.Rect> rails)?>
            FreeArea = () => null;

        /// <summary>
        /// Seeds LogDistance and LogTarget from the view's current distance, so the first Step
        /// holds it instead of jumping.
        /// </summary>
        public void Initialize(GlobeView globe, Camera camera)
        {
            view = globe;
            viewCamera = camera;
            LogDistance = LogTarget = Math.Log(Meters);
        }

        public double Meters => GlobeMath.RadiusToMeters(view.Distance);

        // The rest view is global; Hawaiʻi is framed by button, not on load.
        public void StartView()
        {
            // 3.15 radii is also the floor of OrbitMeters. Fit(true) below snaps the shift at
            // once, and because startFit is set, it replaces this distance with the fit distance
            // when one exists.
            SetMeters(GlobeMath.RadiusToMeters(3.15f));
            startFit = true;
            Fit(true);
        }

        public double OrbitMeters => GlobeMath.RadiusToMeters(Math.Max(3.15f, fitDistance ?? 0));

        /// <summary>
        /// Jumps with no easing: target equals current and velocity is zero, so the log zoom in
        /// Step stays put.
        /// </summary>
        public void SetMeters(double meters)
        {
            view.Distance = (float)GlobeMath.MetersToRadius(meters);
            LogDistance = LogTarget = Math.Log(meters);
            LogVelocity = 0;
        }

        /// <summary>
        /// Drops gesture state and any pending tap, so a touch left half-done when disabled is not
        /// resumed.
        /// </summary>
        private void OnEnable()
        {
            TouchReader.EnableEvents();
            touches.Reset();
            pendingTap = null;
        }

        // User control stops any flight, fling, fit and zoom anchor.
        public void Interrupt()
        {
            startFit = false;
            fling = null;
            if (Flight != null) LogTarget = LogDistance; // halt, don't jump
            Flight = null;
            LevelFlight = false;
            WheelEntryArmed = false;
            Anchor = null;
        }

        public GlobeMath.Frame StateFrame() =>
            GlobeMath.HawaiiStateFrame(Aspect, ViewportWidth, ViewportHeight);

        /// <summary>
        /// Starts a flight from the current orientation and distance, without calling Interrupt. A
        /// destination more than 2% farther than now begins in the clearance phase. LocationChanged
        /// reports Hawaiʻi when the destination is within 1% of the state frame's distance, and
        /// Orbit otherwise.
        /// </summary>
        public void FlyToFrame(GlobeMath.Frame frame)
        {
            startFit = false;
            fling = null;
            Flight = NavigationFlight.Create(
                view.Orientation, Meters, frame.lat, frame.lon, frame.meters, Aspect, false);
            if (frame.meters > Meters * 1.02)
            {
                Flight.Phase = "clearance";
                Flight.ClearanceMeters = frame.meters;
            }
            // StartMotion writes all three log fields, so the flight owns the zoom state from
            // here.
            Flight.StartMotion(out LogDistance, out LogVelocity, out LogTarget);
            Anchor = null;
            northReset = null;
            LocationChanged?.Invoke("EARTH",
                frame.meters <= StateFrame().meters * 1.01 ? "Hawaiʻi" : "Orbit");
        }

        /// <summary>
        /// Interrupt clears any anchor, fling and level flight first; the frame comes from every
        /// project's centre and boundary, and no clearance phase is set.
        /// </summary>
        public void FrameProjects(IReadOnlyList<GlobeData.Project> projects)
        {
            Interrupt();
            var frame = GlobeMath.GroupFrame(
                projects.Select(p => (p.center.lat, p.center.lon, p.boundary)).ToList(),
                Aspect, ViewportWidth, ViewportHeight);
            Flight = NavigationFlight.Create(
                view.Orientation, Meters, frame.lat, frame.lon, frame.meters, Aspect, false);
            Flight.StartMotion(out LogDistance, out LogVelocity, out LogTarget);
            northReset = null;
            LocationChanged?.Invoke("PROJECTS", projects.Count == 1
                ? projects[0].name : "Hawaiʻi projects");
        }

        /// <summary>
        /// Below 98% of the state frame's distance, it flies to the state frame. Otherwise it flies
        /// over the state's centre to the farther of now and OrbitMeters. Example with a 500 km
        /// state frame: from 100 km it flies to the state; from 600 km it flies to at least 600 km.
        /// LevelFlight is set after FlyToFrame, so presses are ignored until arrival.
        /// </summary>
        public void ZoomOutLevel()
        {
            if (LevelFlight) return;
            var haw = StateFrame();
            var target = Meters < haw.meters * 0.98
                ? haw
                : new GlobeMath.Frame
                {
                    lat = haw.lat,
                    lon = haw.lon,
                    meters = Math.Max(Meters, OrbitMeters)
                };
            Interrupt();
            FlyToFrame(target);
            LevelFlight = true;
        }

        /// <summary>
        /// Uses the same 98% threshold as ZoomOutLevel, so the label names the level the button
        /// will fly to.
        /// </summary>
        public string BrandLabel() => Meters < StateFrame().meters * 0.98
            ? "Zoom out to Hawaiʻi" : "Zoom out to orbit";

        public static void AddShortcuts(Torlavex.Play.ShortcutMap map, GlobeController g)
        {
            map.Add(new Torlavex.Play.ShortcutBinding
            {
                Id = "globe-north-up",
                Label = "N",
                Contexts = new[]
                {
                    Torlavex.Play.ShortcutContext.TorlavexFirstPerson,
                    Torlavex.Play.ShortcutContext.InspectionFirstPerson,
                },
                Keys = new[] { Key.N },
                Enabled = () => !g.KeysBlocked() && !g.TravelActive(),
                Run = _ => g.NorthUp(),
            });
        }

        // Ease back to north-up.
        public void NorthUp()
        {
            if (Traveling()) return;
            fling = null;
            // Eases over 0.65 s from the present orientation; the first argument to
            // GlobeMath.NorthUp is the current orientation.
            northReset = (view.Orientation, GlobeMath.NorthUp(view.Orientation), 0f, 0.65f);
        }

        private void Awake()
        {
            TouchReader.EnableEvents();
        }

        private void Update()
        {
            if (view == null || !view.isActiveAndEnabled) return;
            // Fit runs first so the shift, and any anchor it moves, are current before input reads
            // EarthNdc.
            Fit();
            if (Traveling()) northReset = null;
            // A glide in progress yields to user input.
            if (TravelActive() && TookControl()) CancelTravel();
            if (!TravelActive())
            {
                HandleInput();
                HandleTouch();
            }
            else
            {
                // While travel owns the view, every grab, gesture and pending tap is dropped, so a
                // press held through the travel does not resume as a drag.
                dragButton = -1;
                touches.Reset();
                pendingTap = null;
                fling = null;
            }
            if (!TravelActive()) Step(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Without a mouse, only an unblocked touch press counts. With a mouse, an unblocked touch
        /// press, wheel motion or button press counts; each is checked against its own blocking
        /// hook.
        /// </summary>
        private bool TookControl()
        {
            var m = Mouse.current;
            if (m == null) return TouchReader.Pressed(ScreenPointBlocked);
            // Only a pointer over the globe may answer.
            if (TouchReader.Pressed(ScreenPointBlocked)) return true;
            if (!WheelBlocked() && Mathf.Abs(m.scroll.ReadValue().y) > 0.0001f) return true;
            return !PointerBlocked() &&
                   (m.leftButton.wasPressedThisFrame || m.rightButton.wasPressedThisFrame ||
                    m.middleButton.wasPressedThisFrame);
        }

        public void Step(float frameTime)
        {
            float dt = Mathf.Min(frameTime, 0.05f); // clamp stalls

            if (Flight != null)
            {
                // The flight gets a 0.1 s frame cap, while the zoom and fling use the 0.05 s cap
                // in dt.
                view.Orientation = Flight.Step(
                    ref LogDistance, ref LogVelocity, ref LogTarget,
                    Mathf.Min(frameTime, 0.1f), out bool arrived);
                if (arrived ||
                    (Flight.Phase == "approach" &&
                     Math.Abs(LogDistance - LogTarget) < 0.02))
                {
                    Flight = null;
                    LevelFlight = false;
                }
            }
            else
            {
                GlobeMath.StepLogZoom(ref LogDistance, ref LogVelocity, LogTarget, dt, 10.0);
            }
            view.Distance = (float)GlobeMath.MetersToRadius(Math.Exp(LogDistance));

            // The fling glides after the grab ends.
            StepFling(dt);

            // The point under the gesture holds its place; flights steer themselves.
            if (Anchor is { } a && Flight == null)
                view.Orientation = GlobeMath.Anchored(a, view.Distance, Aspect, view.Orientation);

            // Smoothstep ease: at p = 0.25 the weight is 0.0625 × 2.5 = 0.156, and at p = 0.5 it
            // is 0.5. Because the start is fixed, the slerp overrides any anchor turn made this
            // frame until the reset ends at p ≥ 1.
            if (northReset is var n && n != null)
            {
                n = (n.Value.from, n.Value.to, n.Value.time + dt, n.Value.seconds);
                float p = Mathf.Min(1f, n.Value.time / n.Value.seconds);
                view.Orientation = Quaternion.Slerp(n.Value.from, n.Value.to, p * p * (3 - 2 * p));
                northReset = p >= 1 ? null : n;
            }
        }

        private void HandleInput()
        {
            var m = Mouse.current;
            float s = Mathf.Max(0.01f, InterfaceScale());
            if (m != null)
            {
                var ps = Torlavex.UI.FixedCanvas.Pointer(m.position.ReadValue());
                // Flips y to a top-left origin and divides by the interface scale, so pointer
                // positions match EarthCenter and EarthNdc.
                Vector2 p = new Vector2(ps.x, Torlavex.UI.FixedCanvas.PointerHeight - ps.y) / s;
                // A press stops any fling and starts a grab.
                bool blocked = PointerBlocked();
                // Only one button grabs at a time; if several are pressed in one frame, left wins
                // over middle and middle over right, and other presses during a grab are ignored.
                if (dragButton < 0 && !blocked)
                {
                    if (m.leftButton.wasPressedThisFrame ||
                        m.middleButton.wasPressedThisFrame ||
                        m.rightButton.wasPressedThisFrame) fling = null;
                    if (m.leftButton.wasPressedThisFrame)
                    {
                        dragButton = 0;
                        dragTravel = 0;
                        lastPointer = p;
                    }
                    else if (m.middleButton.wasPressedThisFrame)
                    {
                        dragButton = 1;
                        dragTravel = 0;
                        lastPointer = p;
                    }
                    else if (m.rightButton.wasPressedThisFrame)
                    {
                        dragButton = 2;
                        dragTravel = 0;
                        lastPointer = p;
                        rightRolls = Torlavex.Play.KeyInput.Alt;
                    }
                }

                if (dragButton >= 0)
                {
                    Vector2 d = p - lastPointer;
                    // Travel is Manhattan distance: 5 right and 4 down add 9, which passes the
                    // 8-point slop, so the release is no click.
                    dragTravel += Mathf.Abs(d.x) + Mathf.Abs(d.y);
                    if (d.sqrMagnitude > 0)
                    {
                        // Any motion stops flights, fits and anchors and cancels a north-up ease,
                        // so the drag alone sets the orientation.
                        Interrupt();
                        northReset = null;
                        if (dragButton == 1 || (dragButton == 2 && rightRolls))
                        {
                            // Middle drag, or Alt with right drag, rolls about the view axis.
                            view.Orientation =
                                GlobeMath.AxisAngle(Vector3.forward,
                                    GlobeMath.RollDelta(lastPointer, p, EarthCenter))
                                * view.Orientation;
                        }
                        else
                        {
                            // The drag angle per pixel depends on the current distance and
                            // viewport height.
                            view.Orientation = GlobeMath.DragGlobe(
                                view.Orientation, d.x, d.y,
                                GlobeMath.DragRadiansPerPixel(view.Distance, ViewportHeight));
                        }
                    }

                    lastPointer = p;

                    // Release, or a release we never saw, ends the grab.
                    bool still = dragButton switch
                    {
                        0 => m.leftButton.isPressed,
                        1 => m.middleButton.isPressed,
                        _ => m.rightButton.isPressed
                    };
                    if (!still)
                    {
                        // The click reports the release position, not the press position.
                        if (dragButton == 0 && dragTravel < ClickSlop) Clicked?.Invoke(p);
                        dragButton = -1;
                    }
                }

                float dy = m.scroll.ReadValue().y;
                if (!WheelBlocked() && Mathf.Abs(dy) > 0.0001f)
                {
                    // The wheel delta is scaled by 0.1 and clamped to ±0.24. A tick of 1 gives
                    // factor 0.9 (inward), a tick of -1 gives 1.1, and a tick of 120 is clamped to
                    // 0.76.
                    float factor = 1f + Mathf.Clamp(-dy * 100f
                        * 0.001f, -0.24f, 0.24f);
                    Wheel(factor, p);
                }
            }
        }

        // Pointer positions are CSS pixels from the top-left; the shift moves the centre.
        public Vector2 EarthCenter => new Vector2(
            (view.Shift.x + 1f) * ViewportWidth / 2f,
            (1f - view.Shift.y) * ViewportHeight / 2f);

        /// <summary>
        /// Inverse of EarthCenter's mapping: EarthNdc(EarthCenter) is zero, with y up.
        /// </summary>
        public Vector2 EarthNdc(Vector2 css) => new Vector2(
            2 * css.x / ViewportWidth - 1, 1 - 2 * css.y / ViewportHeight) - view.Shift;

        private void Fit(bool snap = false)
        {
            // Outside the touch layout, the fit is cleared and the shift eases back to the centre.
            if (!Torlavex.UI.InterfaceLayout.Touch)
            {
                FitCircle = null;
                fitDistance = null;
                shiftTarget = Vector2.zero;
            }
            else
            if (FreeArea() is var area && area != null
                && ViewportWidth > 1 && ViewportHeight > 1
                && area.Value.rest.x > 1 && area.Value.rest.y > 1)
            {
                // The free area's rects are in its own units; scale them to CSS pixels.
                var k = new Vector2(
                    ViewportWidth / area.Value.rest.x,
                    ViewportHeight / area.Value.rest.y);
                // Converts a rect from the free area's units to CSS pixels by scaling each axis.
                Rect Scaled(Rect box) => Rect.MinMaxRect(
                    box.xMin * k.x, box.yMin * k.y,
                    box.xMax * k.x, box.yMax * k.y);
                // The margin is scaled by the smaller axis factor, so it never grows past
                // FitMargin times either factor.
                var fit = GlobeMath.FitCircle(
                    Scaled(area.Value.top),
                    area.Value.rails.Select(Scaled).ToList(),
                    FitMargin * Mathf.Min(k.x, k.y));
                // Scales the radius by a factor for the free area's long-to-short side ratio.
                fit.radius *= GlobeMath.FillForAspect(
                    Mathf.Max(area.Value.rest.x, area.Value.rest.y) /
                    Mathf.Min(area.Value.rest.x, area.Value.rest.y));
                // A circle too small for a globe leaves the last fit standing.
                if (fit.radius > FlingStop)
                {
                    // The distance comes from the fitted radius and viewport height.
                    FitCircle = fit;
                    fitDistance = GlobeMath.DistanceForOutline(fit.radius, ViewportHeight);
                    // Converts the circle's centre to NDC, the inverse of EarthCenter's formula: a
                    // point at (750, 300) in 1000×600 gives (0.5, 0).
                    shiftTarget = new Vector2(
                        2 * fit.center.x / ViewportWidth - 1,
                        1 - 2 * fit.center.y / ViewportHeight);
                }
            }

            // Retargeting picks up in place.
            Vector2 pos = snap ? shiftTarget
                : Vector2.Lerp(view.Shift, shiftTarget,
                    1 - Mathf.Exp(-Mathf.Min(Time.unscaledDeltaTime, 0.1f) / ShiftSeconds));
            // Without snap, the shift moves a fraction 1 - exp(-dt/0.15) of the way each frame,
            // about 0.105 at 60 fps with dt capped at 0.1 s. Within 1e-4 of the target, it lands
            // on the target exactly.
            if ((pos - shiftTarget).sqrMagnitude < 1e-8f) pos = shiftTarget;
            // A fitting shift carries the tracked point with it.
            if (Anchor is { } fitted && pos != view.Shift)
                Anchor = new GlobeMath.Anchor
                {
                    ndc = fitted.ndc - (pos - view.Shift),
                    lat = fitted.lat,
                    lon = fitted.lon
                };
            // Any anchor has already been moved by the same shift, so the tracked point stays
            // under its gesture.
            view.Shift = pos;
            // Until the user takes control, the start view follows the fit distance.
            if (startFit && fitDistance is float dest
                && Flight == null && !Traveling()
                && Mathf.Abs(view.Distance - dest) > 0.0001f * dest)
                // Carried in metres.
                SetMeters(GlobeMath.RadiusToMeters(dest));
        }

        /// <summary>
        /// Fling time constant: each Step multiplies the fling by exp(-dt/0.25), leaving about 37%
        /// after 0.25 s.
        /// </summary>
        private const float FlingSeconds = 0.25f;
        private const float FlingStop = 20f;    // px/s; slower ends the glide
        // Caps the speed a flick hands to the glide, in px/s.
        private const float FlingMaxPixels = 1500f;
        // A drag sample older than this at lift means the finger rested; no flick.
        public const float FlickLiftSeconds = 0.08f;
        /// <summary>
        /// This cap also sets MaxGlidePixels below, which sums a capped fling's per-step travel as
        /// a geometric series: 1500 × 0.05 / (1 - e^-0.2) ≈ 414 px.
        /// </summary>
        private const float StepCap = 0.05f;    // stalled-frame clamp only
        // The pan's last velocity survives the fingers lifting.
        public static float MaxGlidePixels =>
            FlingMaxPixels * StepCap
            / (1f - Mathf.Exp(-StepCap / FlingSeconds));

        /// <summary>
        /// True from a touch's start until a second finger is held; only then does the end of the
        /// touch flick.
        /// </summary>
        private bool dragOnly;

        // Touch: pan between the fingers, pinch to zoom.
        private const float ShiftSeconds = 0.15f;   // easing time of the fit's shift

        // Two fingers twisting turn the earth's surface with them, once the
        // angle passes the threshold.
        private const float TwistStart = 0.12f;   // rad ≈ 7deg
        /// <summary>
        /// Twist summed since the touch began. Once it reaches TwistStart, twisting latches; the
        /// angle gathered before that is never applied, only the angle from later frames.
        /// </summary>
        private float twistTravel;
        private bool twisting;

        private void HandleTouch()
        {
            float s = Mathf.Max(0.01f, InterfaceScale());

            // Uses Screen.height, flips y to a top-left origin and divides by the interface scale.
            Vector2 Css(Vector2 screen) => new Vector2(screen.x, Screen.height - screen.y) / s;

            // Gestures measure in interface points.
            touches.PixelsPerPoint = s;

            var events = TouchReader.ReadEvents();
            float eventTime = TouchReader.EventTime;
            touches.Update(events, eventTime, ScreenPointBlocked);

            if (touches.Began)
            {
                fling = null;       // a new gesture takes the earth back
                startFit = false;   // the user answered the fit
                twistTravel = 0;
                twisting = false;
                dragOnly = true;
                dragVelocity = Vector3.zero;
                lastDragAt = float.NegativeInfinity;
                // The ceiling is set only when the touch starts closer than 98% of the state
                // frame's distance; otherwise a pinch may recede to the usual limit.
                double approached = StateFrame().meters;
                pinchCeiling = Meters < approached * 0.98 ? approached : null;
            }

            // Counts fingers not lifted in this frame's events; two or more make a pinch.
            int held = 0;
            foreach (var t in events) if (!t.Lifted) held++;
            bool pinching = held >= 2;

            // A zoom within 0.0001 of 1 counts as exactly 1, so a tiny jitter neither zooms nor
            // interrupts.
            float factor = Mathf.Abs(touches.Zoom - 1f) > 0.0001f ? touches.Zoom : 1f;

            if (pinching) dragOnly = false;   // a pinch is never a fling

            float twist = 0f;
            if (touches.Twist != 0f)
            {
                twistTravel += touches.Twist;
                if (twisting) twist = touches.Twist;
                else if (Mathf.Abs(twistTravel) >= TwistStart) twisting = true;
            }

            if (touches.Pan != Vector2.zero || factor != 1f || twist != 0f)
            {
                // Saved before Interrupt clears WheelEntryArmed, so a pure pan during a pinch
                // keeps it armed.
                bool highArmed = WheelEntryArmed;
                Interrupt();    // control takes the gesture; nothing glides
                northReset = null;

                var before = view.Orientation;
                Vector2 now = Css(touches.PanFrom);
                Vector2 next = Css(touches.PanFrom + touches.Pan);
                // Above 1.02 radii, the touched point is grabbed by lat/lon; closer in, the pan
                // drags by pixel distance instead.
                var zoomAnchor = view.Distance > GrabAboveDistance
                    ? GlobeMath.ZoomAnchor(EarthNdc(now), view.Distance, Aspect, view.Orientation)
                    : null;

                // Pan: grab the globe and slide it so the point stays
                // under the fingertip.
                float planeFactor = factor != 1f ? Pinch(factor) : 1f;
                // The pinch above has already changed the distance, so the roll and the anchoring
                // below use the new distance. The anchored pan runs only when the grabbed point
                // existed and the finger's new NDC still hits the sphere.
                if (twist != 0f)
                    view.Orientation = GlobeMath.RollOnScreen(view.Orientation, twist);
                if (zoomAnchor is { } anchor
                    && GlobeMath.SurfacePoint(EarthNdc(next), view.Distance, Aspect) is { })
                    view.Orientation = GlobeMath.Anchored(new GlobeMath.Anchor
                    {
                        ndc = EarthNdc(next),
                        lat = anchor.lat,
                        lon = anchor.lon
                    }, view.Distance, Aspect, view.Orientation);
                else
                {
                    // A twist can carry the touched point over the limb. Keep
                    // the gesture continuous by unwinding that roll before
                    // applying the ordinary drag; no synthetic zoom anchor.
                    Vector2 center = EarthCenter;
                    // Dividing by the pinch ratio and rotating by the twist predicts where the
                    // start point would sit after zoom and roll alone; d is the rest of the
                    // finger's motion. With no pinch or twist, d is simply next minus now.
                    Vector2 local = (now - center) / planeFactor;
                    float c = Mathf.Cos(twist), si = Mathf.Sin(twist);
                    local = new Vector2(local.x * c + local.y * si,
                        -local.x * si + local.y * c);
                    Vector2 d = next - center - local;
                    if (d.sqrMagnitude > 0)
                    {
                        view.Orientation = GlobeMath.DragGlobe(view.Orientation, d.x, d.y,
                            GlobeMath.DragRadiansPerPixel(view.Distance, ViewportHeight));
                    }
                }
                if (pinching)
                {
                    // The pinch pivots about the point between the fingers.
                    Anchor = GlobeMath.ZoomAnchor(EarthNdc(next), view.Distance, Aspect, view.Orientation);
                    // Armed when this frame zooms in, or when it holds the zoom while already
                    // armed.
                    WheelEntryArmed = factor < 1f || (factor == 1f && highArmed);
                }
                else if (dragOnly) TrackDrag(before);
            }

            // Uses the velocity sampled during the drag; Flick itself rejects a finger that rested
            // before lifting.
            if (touches.Ended && dragOnly) Flick();

            if (touches.DoubleTap != null)
            {
                // Two taps: north up.
                pendingTap = null;
                NorthUp();
            }
            else if (touches.Tap is Vector2 tap)
                pendingTap = (Css(tap), eventTime);
            // Measured in event time, so a lone tap is only raised as a click when a later
            // HandleTouch runs past the double-tap window.
            if (pendingTap is { } tapped
                && eventTime - tapped.time > touches.DoubleTapSeconds)
            {
                // Alone after the window: a deliberate one-finger tap.
                pendingTap = null;
                Clicked?.Invoke(tapped.point);
            }
        }

        // Pinch zoom on the height above ground, never closer than 26 m nor
        // beyond the rest limit; returns the ratio of new to old height.
        private float Pinch(float factor)
        {
            // Height above ground in globe radii. 6.371e6 turns it into metres, clamped to at
            // least 26 m. Example: distance 1.1 and factor 0.5 gives 637,100 m × 0.5 = 318,550 m,
            // a radius of 1.05, and a returned ratio of 0.5.
            double height = view.Distance - 1d;
            double moved = Math.Max(26d, height * 6.371e6 * factor);
            // The outer limit is the larger of 5.2 radii and fitDistance.
            double radius = Math.Min((double)Math.Max(5.2f, fitDistance ?? 0), 1d + moved / 6.371e6);
            if (factor > 1f && pinchCeiling is double ceiling)
                radius = Math.Min(radius, Math.Max(view.Distance, GlobeMath.MetersToRadius(ceiling)));
            double meters = GlobeMath.RadiusToMeters(radius);
            // Writes all log fields directly, so Step holds the pinched distance without easing.
            LogDistance = LogTarget = Math.Log(meters);
            LogVelocity = 0;
            view.Distance = (float)radius;
            Zoomed?.Invoke(factor < 1f);
            return (float)((radius - 1d) / height);
        }

        // A tap could be the first of a double; resolved after the window.
        private (Vector2 point, float time)? pendingTap;

        // Shortest-arc turn carried by a unit quaternion: 2 atan2(|v|, w)
        // along v/|v|.
        private static Vector3 TurnOf(Quaternion q)
        {
            // q and -q are the same rotation; making w non-negative keeps the angle at π or less.
            if (q.w < 0) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            var v = new Vector3(q.x, q.y, q.z);
            float s = v.magnitude;
            return s < 1e-12f ? Vector3.zero
                : v / s * (2 * Mathf.Atan2(s, q.w));
        }

        // A running mean of the drag's angular velocity.
        private void TrackDrag(Quaternion before)
        {
            float now = Time.unscaledTime;
            float dt = Mathf.Max(Time.unscaledDeltaTime, 0.001f);
            // The rotation since the frame began, divided by the frame time, gives radians per
            // second.
            var turn = TurnOf(view.Orientation * Quaternion.Inverse(before)) / dt;
            // After a gap of more than 0.1 s the mean restarts; otherwise it blends in each sample
            // with weight 1 - exp(-dt/0.05), about 0.28 at 60 fps.
            dragVelocity = now - lastDragAt > 0.1f ? turn
                : Vector3.Lerp(dragVelocity, turn, 1 - Mathf.Exp(-dt / 0.05f));
            lastDragAt = now;
        }

        private void Flick()
        {
            // Radians per pixel turns the pixel thresholds into angular speeds at the current
            // distance.
            float radiansPerPixel =
                GlobeMath.DragRadiansPerPixel(view.Distance, ViewportHeight);
            float speed = dragVelocity.magnitude;
            if (Time.unscaledTime - lastDragAt > FlickLiftSeconds || speed < FlingStop * radiansPerPixel)
                return;                      // held at the end, or drifted
            // Cap the speed, keeping its direction.
            float cap = FlingMaxPixels * radiansPerPixel;
            // Only the magnitude is scaled, so the fling keeps the drag's axis.
            fling = speed > cap ? dragVelocity * (cap / speed) : dragVelocity;
        }

        // Glide the fling, frame-rate-independently.
        private void StepFling(float delta)
        {
            if (fling is not Vector3 velocity || delta <= 0) return;
            float v = velocity.magnitude;
            // A flight starting ends the fling, as does a speed below FlingStop pixels per second.
            if (Flight != null || v < FlingStop * GlobeMath.DragRadiansPerPixel(view.Distance, ViewportHeight))
            {
                fling = null;
                return;
            }
            // Turns by speed × delta about the fling's axis; normalizing keeps repeated products
            // at unit length.
            view.Orientation = (GlobeMath.AxisAngle(velocity / v, v * delta) * view.Orientation).normalized;
            fling = velocity * Mathf.Exp(-delta / FlingSeconds);
        }

        // The globe's rim circle in CSS pixels, for the drawn outline.
        public (Vector2 center, float radius, List<Vector2> points) Outline()
        {
            float distance = view.Distance;
            // The rim of a unit sphere seen from distance d lies on the plane z = 1/d with radius
            // sqrt(1 - 1/d²): at d = 2, z = 0.5 and r ≈ 0.866.
            float radius = Mathf.Sqrt(1 - 1 / (distance * distance));
            var cameraSpace = Quaternion.Inverse(view.Orientation);
            var points = new List<Vector2>();
            for (int i = 0; i < 96; i++)
            {
                float angle = i * Mathf.PI * 2 / 96;
                // Rotates the camera-space rim point into the globe's frame, then reprojects it
                // through Project, so the outline includes the shift.
                var (lat, lon) = GlobeMath.SphereToLatLon(cameraSpace * new Vector3(
                    radius * Mathf.Cos(angle), radius * Mathf.Sin(angle), 1 / distance));
                var (x, y, _) = Project(lat, lon);
                points.Add(new Vector2((x + 1) / 2 * ViewportWidth, (1 - y) / 2 * ViewportHeight));
            }
            // The centre is the mean of the 96 points, and the radius is their mean distance from
            // it.
            var center = points.Aggregate(Vector2.zero, (sum, p) => sum + p) / points.Count;
            return (center, points.Average(p => (p - center).magnitude), points);
        }

        public bool Flinging => fling.HasValue;

        public void Wheel(float factor, Vector2 pointer)
        {
            // Level flight keeps its destination through repeated outward
            // wheel ticks; an inward tick ends it.
            if (!LevelFlight)
            {
                // Outside a level flight, a running flight is halted where it is, and the point
                // under the pointer becomes the zoom anchor.
                if (Flight != null)
                    LogTarget = LogDistance; // interrupt at current position, don't jump
                Anchor = GlobeMath.ZoomAnchor(EarthNdc(pointer), view.Distance, Aspect, view.Orientation);
                Flight = null;   // wheel bypasses the waypoint path
            }
            startFit = false;
            fling = null;
            bool inward = factor < 1f;
            if (inward)
            {
                outwardGesture = null;
                LevelFlight = false;
            }
            else
            {
                if (LevelFlight)
                {
                    // During a level flight, outward ticks only refresh the gesture time, so
                    // continued scrolling stays one gesture.
                    if (outwardGesture is { } gesture)
                        outwardGesture = (Time.unscaledTime, gesture.target);
                    return;
                }
                var haw = StateFrame();
                // A new gesture records where it began: the state distance if now closer than 98%
                // of it, else 5.2 radii. Ticks within 0.35 s keep the first value.
                double previous = outwardGesture == null || Time.unscaledTime - outwardGesture.Value.time > 0.35f
                    ? Meters < haw.meters * 0.98 ? haw.meters : GlobeMath.RadiusToMeters(5.2f)
                    : outwardGesture.Value.target;
                outwardGesture = (Time.unscaledTime, previous);
                double target = Math.Exp(LogTarget) * factor;
                // A gesture that began below state scale stops there. Example with a 500 km state
                // frame: a 420 km target × 1.24 = 520.8 km reaches it, so it flies to the state
                // frame instead; if already within 98% of it, nothing happens.
                if (Math.Abs(previous - haw.meters) < 1e-6 && target >= haw.meters)
                {
                    if (Meters >= haw.meters * 0.98) return;
                    FlyToFrame(haw);
                    LevelFlight = true;
                    return;
                }
            }
            Flight = null;
            WheelEntryArmed = inward;
            // Zooming in also eases north-up, unless an ease is already running.
            if (inward && northReset == null) NorthUp();

            // Scale the height above ground, never closer than 26 m nor
            // beyond the rest limit.
            double height = (GlobeMath.MetersToRadius(Math.Exp(LogTarget)) - 1) * 6.371e6;
            double moved = Math.Max(26d, height * factor);
            LogTarget = Math.Log(GlobeMath.RadiusToMeters(Math.Min(5.2f,
                1 + moved / 6.371e6)));
            Zoomed?.Invoke(inward);
        }

        // Screen position of a point, shifted with the globe; onFace when it is
        // visible and, when clipped, on screen.
        public (float x, float y, bool onFace) Project(double lat, double lon, bool clip = true)
        {
            var (x, y, onFace) = GlobeMath.Project(lat, lon, view.Distance, Aspect, view.Orientation, 1.000002);
            float screenX = x + view.Shift.x;
            float screenY = y + view.Shift.y;
            // onFace also requires the shifted position to lie inside the screen, unless clip is
            // false.
            return (screenX, screenY,
                onFace && (!clip || Mathf.Abs(screenX) < 1 && Mathf.Abs(screenY) < 1));
        }

        public (double lat, double lon, float heading, Vector2 shift) CurrentView()
        {
            // If an anchor is set, this uses the orientation it would impose, so the report
            // matches what the next Step shows.
            var o = Anchor is { ndc: var ndc, lat: var lat, lon: var lon }
                ? GlobeMath.Anchored(new GlobeMath.Anchor { ndc = ndc, lat = lat, lon = lon },
                    view.Distance, Aspect, view.Orientation)
                : view.Orientation;
            // The view's centre is NDC zero; when ZoomAnchor gives no value, the default anchor is
            // used.
            var c = GlobeMath.ZoomAnchor(Vector2.zero, view.Distance, Aspect, o).GetValueOrDefault();
            // The last element is the anchor's NDC, or zero without an anchor.
            return (c.lat, c.lon, GlobeMath.Heading(c.lat, c.lon, o), Anchor?.ndc ?? Vector2.zero);
        }
    }
}
