/*
 * Lists what a site can read from its camera and drive on it: mouse and touch results, follow,
 * glide, guide and zoom moves, and the orbit state of target, distance, pitch and yaw. Many
 * members are settable delegates that the site assigns, so the camera can ask about ground height,
 * blocked pointers, held keys and panels without knowing the site. Several members have default
 * bodies, so a simpler camera can skip touch gestures, view zoom, stick hiding and scroll
 * blocking.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Torlavex.Touch;

namespace Torlavex.Play
{
    /// <summary>What the camera offers a site.</summary>
    public interface ISiteCamera
    {
        TouchStick Stick { get; }
        /// <summary>
        /// Settable so the site supplies the stick's rules; an implementation reads whatever is
        /// assigned when it needs an answer.
        /// </summary>
        Func<bool> StickAllowed { get; set; }
        Func<bool> StickEveryHeight { get; set; }
        Func<Vector2, bool> StickHoldsAt { get; set; }

        Camera ViewCamera { get; }

        float RestFieldOfView { get; }

        void SpendViewZoomKey();

        /// <summary>Whether the camera is being driven by a gesture.</summary>
        bool CameraGestureActive { get; }
        Func<bool> DoubleTapZooms { get; set; }
        bool Dragging { get; }
        event Action<string, string> FollowEnded;
        string FollowName { get; }
        bool Following { get; }
        void GlideTo(Vector2 goal);
        bool Settled { get; }

        /// <summary>Left released this frame.</summary>
        bool LeftClickReleased { get; }

        /// <summary>A left drag released this frame.</summary>
        bool LeftDragReleased { get; }

        /// <summary>Left button held with movement.</summary>
        bool LeftDragging { get; }

        /// <summary>Where the held left button went down.</summary>
        Vector2? LeftPressOrigin { get; }

        /// <summary>Whether one finger paints rather than moving the camera.</summary>
        Func<bool> OneFingerPaints { get; set; }
        /// <summary>
        /// Returns a nullable pair, so the site can answer with no band at all.
        /// </summary>
        Func<(float low, float high)?> PlayBand { get; set; }
        bool RightClickReleased { get; }
        Func<bool> SpaceAllowed { get; set; }
        Func<bool> FreeFlight { get; set; }
        /// <summary>
        /// The camera reports problems through this as text, and the site decides where that text
        /// goes.
        /// </summary>
        Action<string> Problem { get; set; }
        void SpaceGlide(bool jump = true);
        /// <summary>
        /// Takes a delegate rather than a fixed position, and its result is nullable, so each call
        /// can answer with a new position or none.
        /// </summary>
        void StartFollow(string name, Func<Vector3?> where);
        void StopFollow(string reason = null);
        void TiltStep(float radians);
        (Vector2 start, Vector2 end)? TouchBox { get; }

        /// <summary>A box selection completed this frame, in screen coordinates.</summary>
        (Vector2 start, Vector2 end)? TouchBoxEnded { get; }
        /// <summary>
        /// Nullable screen positions and boxes: null means no such gesture.
        /// </summary>
        Vector2? TouchDoubleTap { get; }
        Vector2? TouchLongPress { get; }
        (Vector2 from, Vector2 to)? TouchPaint { get; }
        bool TouchPaintEnded { get; }
        Vector2? TouchTap { get; }
        event Action<Vector2> TreeDragged;
        void TurnStep(float radians);

        /// <summary>Turning by whole steps.</summary>
        void TurnThirds(int steps);
        float Yaw { get; set; }
        /// <summary>
        /// ZoomStep scales by a ratio, while ZoomInTo and the Distance setter take an absolute
        /// distance.
        /// </summary>
        void ZoomStep(float ratio);
        void ZoomInTo(float distance);
        float Distance { get; set; }
        /// <summary>
        /// Has the same (x, z) to height shape as ISiteHost.GroundY, so the site can assign that
        /// method directly.
        /// </summary>
        Func<float, float, float> GroundY { get; set; }
        /// <summary>
        /// GuideTo takes the four parts of a CameraView separately, and GuideThrough takes a list
        /// of views; StopGuide takes a reason and an arrive flag that is false by default.
        /// </summary>
        void GuideTo(Vector3 target, float distance, float pitch, float yaw, float seconds);
        void GuideThrough(IReadOnlyList<CameraView> views, float seconds);
        void StopGuide(string why, bool arrive = false);

        /// <summary>How far out the camera can pull.</summary>
        float maxDistance { get; }

        bool enabled { get; set; }

        /// <summary>
        /// Null by default, so a camera without touch gestures need not supply any; StickHidden
        /// just below also has a default getter that answers false and a setter that drops what is
        /// assigned.
        /// </summary>
        TouchGestures Touches => null;

        /// <summary>Whether the joystick strip is hidden from touch.</summary>
        Func<bool> StickHidden { get => () => false; set { } }
        /// <summary>
        /// The two fitting methods take the same inputs in a different order: FitDistance puts from
        /// before an optional covered list, while FitView puts covered first and requires it.
        /// FitDistance returns only a distance, FitView a whole placement.
        /// </summary>
        float FitDistance(Vector3 target, float pitch, float yaw, IReadOnlyList<Vector3> points, Rect free, float from, IReadOnlyList<Rect> covered = null);
        CameraView FitView(Vector3 target, float pitch, float yaw, IReadOnlyList<Vector3> points, Rect free, IReadOnlyList<Rect> covered, float from);

        bool Guiding { get; }
        Func<Vector2, Vector2?> HexCenterAt { get; set; }
        float HexRadius { get; set; }
        Func<float> InterfaceScale { get; set; }
        Func<string, bool> KeyHeld { get; set; }
        Func<bool> KeysBlocked { get; set; }
        float LastPlayerMoveAt { get; }
        Func<bool> MovingTree { get; set; }
        Func<Vector2, bool> FingerTakenAt { get; set; }
        float Pitch { get; set; }
        Func<bool> PointerBlocked { get; set; }
        Func<Vector2, bool> ScreenPointBlocked { get; set; }
        Func<Vector2?> SelectedCellCenter { get; set; }
        Func<Vector2, bool> StandFree { get; set; }
        Func<float, float, float> StandY { get; set; }
        Vector3 Target { get; set; }
        Transform transform { get; }

        /// <summary>
        /// A camera that keeps these defaults reports a ground view and a zoom power of 1, and
        /// ignores requests to hold or let go of view zoom.
        /// </summary>
        bool GroundView { get => true; }

        float ViewZoomPower { get => 1f; }
        void HoldViewZoom(float power) { }
        void LetGoViewZoom() { }

        /// <summary>Whether a scroll over a panel leaves the scene where it is.</summary>
        Func<bool> ScrollBlocked { get => () => false; set { } }
    }
}
