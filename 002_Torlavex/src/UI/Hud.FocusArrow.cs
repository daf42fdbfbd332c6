/*
 * Drives several overlay pieces of the heads-up display, added to overlayLayer or actionOptions
 * and refreshed by tick methods. A failure message is pulled from FailureNotice whenever its
 * version counter moves, and its label is sized to the text. The action toast is handed to
 * ActionToast. For the tutorial, UpdateFocusArrow decides each frame whether anything holds the
 * edge arrow back, projects the focus cells through the camera, picks a flank from their bearing
 * and probes the panel for a free spot; ReturnToFocus, reached from the arrow's tap or the coach
 * card, guides the camera back. RefreshFollowPortrait cuts a rect for a live picture out of the
 * action menu's free space, and TickFollowPortrait tells the portrait surface its pixel size.
 */
using System;
using System.Collections.Generic;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI;

public sealed partial class Hud : MonoBehaviour, IFieldProjector
{
    // Play's failure notice (FailureNotice.Play). A fixed-width flash would be
    // cut off mid-sentence at its longest message.
    float FailureNoticeNaturalWidth
    {
        // The label is measured once for each distinct text, resolved font size and label margins
        // plus padding, and the result is cached in the failureNoticeMeasured fields. 460 is both
        // the fallback when there is no label and the cap, the same as the maxWidth set in
        // BuildFailureNotice.
        get
        {
            if (failureNoticeText == null) { return 460f; }
            string text = failureNoticeText.text ?? "";
            float fontSize = failureNoticeText.resolvedStyle.fontSize;
            IResolvedStyle style = failureNoticeText.resolvedStyle;
            float labelSides = style.marginLeft + style.marginRight + style.paddingLeft + style.paddingRight;
            // Resolved margins or padding can be NaN before the first layout pass; counting them
            // as zero keeps the sum a real number.
            if (float.IsNaN(labelSides)) { labelSides = 0f; }
            if (text == failureNoticeMeasuredText && fontSize == failureNoticeMeasuredFont
                && labelSides == failureNoticeMeasuredLabelSides)
            {
                return failureNoticeMeasuredWidth;
            }
            // The keys are stored before measuring, so a fallback width of 460 also stays cached
            // until one of the keys changes.
            failureNoticeMeasuredText = text;
            failureNoticeMeasuredFont = fontSize;
            failureNoticeMeasuredLabelSides = labelSides;

            // Undefined measure modes on both axes give the width of the whole text on a single
            // line.
            float textWidth = failureNoticeText.MeasureTextSize(text, 0f,
                VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
            float natural = 36f + labelSides; // 36 = 2×16 horizontal padding + 4 accent border
            // Example: a text measuring 200.3 units with no label sides gives ceil 201 + 36 + 1 =
            // 238. A zero, negative or NaN measure gives 460, and no result exceeds 460.
            failureNoticeMeasuredWidth = float.IsNaN(textWidth) || textWidth <= 0f ? 460f : Mathf.Min(460f, Mathf.Ceil(textWidth) + natural + 1f);
            return failureNoticeMeasuredWidth;
        }
    }

    void BuildFailureNotice()
    {
        // Ignore picking lets taps pass through the notice. It starts with the hidden class.
        failureNotice = new VisualElement { name = "failure-notice", pickingMode = PickingMode.Ignore };
        failureNotice.AddToClassList("failure-notice");
        failureNotice.AddToClassList("hidden");
        failureNotice.style.position = Position.Absolute;
        failureNotice.style.maxWidth = 460;

        // `padding` is pinned so a stylesheet rule cannot clip a message.
        failureNotice.style.paddingTop = failureNotice.style.paddingBottom = 9;
        failureNotice.style.paddingLeft = failureNotice.style.paddingRight = 16;
        failureNotice.style.borderLeftWidth = 4;
        failureNotice.style.borderBottomLeftRadius = failureNotice.style.borderBottomRightRadius = 12;
        failureNotice.style.borderTopLeftRadius = failureNotice.style.borderTopRightRadius = 12;

        // With rich text off, the message shows literally and is not parsed for tags. Normal
        // white-space lets it wrap inside the 460-unit max width.
        failureNoticeText = new Label { pickingMode = PickingMode.Ignore, enableRichText = false };
        failureNoticeText.AddToClassList("action-toast-text");
        failureNoticeText.style.fontSize = 15;
        failureNoticeText.style.whiteSpace = WhiteSpace.Normal;
        failureNotice.Add(failureNoticeText);

        overlayLayer.Add(failureNotice);
        // An immediate tick loads a notice that is already pending, without waiting for the next
        // frame.
        TickFailureNotice();
    }

    /// <summary>The one FailureNotice the Play screen shows.</summary>
    void TickFailureNotice()
    {
        // Returns quietly until BuildFailureNotice has run.
        if (failureNotice == null) { return; }
        int version = FailureNotice.Version;
        // The text is rewritten only when FailureNotice's version counter has moved since the last
        // tick.
        if (version == failureNoticeVersion) { return; }
        failureNoticeVersion = version;

        string text = FailureNotice.Format(FailureNotice.Surface.Play, 3);
        failureNoticeText.text = text;
        // A null or empty message sets failureNoticeWanted to false; any other text sets it to
        // true.
        failureNoticeWanted = !string.IsNullOrEmpty(text);
    }

    public ActionToast Toast { get; private set; }

    void BuildActionToast()
    {
        // Toast stays null until this runs, and TickActionToast calls it without a null check.
        Toast = new ActionToast(overlayLayer, controller);
    }

    void TickActionToast()
    {
        Toast.Tick(touchActive, SiteMode, FixedCanvas.LayoutScale(Panel));
    }

    /// <summary>
    /// Reports None whenever the arrow is not displayed, so a focusSide left over from an earlier
    /// showing never reaches a test.
    /// </summary>
    public FocusSide FocusArrowSideForTest => focusArrow == null || focusArrow.style.display != DisplayStyle.Flex
        ? FocusSide.None : focusSide;
    public VisualElement FocusArrowForTest => focusArrow;
    public string FocusArrowHoldForTest => focusHold;
    public IReadOnlyList<string> FocusHexesForTest => focusHexes;

    /// <summary>Where the last "Back" tap took the camera, on any tier's frame. Null
    /// until a tap arrived (tests only — nothing in the build reads it).</summary>
    public CameraView? FocusReturnForTest { get; private set; }

    /// <summary>
    /// How many times the steering card's press brought the view back this run.
    /// </summary>
    public int CoachCardReturnsForTest { get; private set; }

    // The way back: a tap on the arrow guides the camera to the tutorial's focus.
    void BuildFocusArrow()
    {
        // A tap calls ReturnToFocus with fromCard false. The button is not focusable, so it never
        // takes keyboard focus; it has no text because the chevrons draw it.
        focusArrow = new Button(() => { ReturnToFocus(false); }) { name = "tutorial-focus-arrow", text = "" };
        focusArrow.focusable = false;
        focusArrow.AddToClassList("focus-arrow");
        // Two chevrons, indexes 0 and 1. BreatheFocusArrow staggers their opacity in this order.
        focusChevrons = new[] { new FocusChevron(0), new FocusChevron(1) };
        foreach (FocusChevron chevron in focusChevrons) { focusArrow.Add(chevron); }
        focusArrow.style.display = DisplayStyle.None;
        overlayLayer.Add(focusArrow);
    }

    /// <summary>Shows the arrow while the player has lost the lesson's focus: the
    /// cells the step points at, scrolled out of the frame.</summary>
    void UpdateFocusArrow()
    {
        if (focusArrow == null)
        {
            return;
        }
        // The hold checks run in priority order, and the first that matches names the reason. The
        // reason is kept in focusHold, and the arrow stays hidden while any reason is set.
        ISiteCamera camera = bootstrap.CameraController;
        Camera view = camera?.ViewCamera;
        string hold = null;
        if (tutorial == null || !SiteMode)
        {
            hold = "no tutorial";
        }
        else if (view == null || view.orthographic)
        {
            hold = "no 3D site camera";
        }
        else if (coachHidden)
        {
            hold = "tips hidden";
        }
        else if (uiHidden)
        {
            hold = "Hide UI";
        }
        else if (TeachCardOpen)
        {
            hold = "Aunty's card";
        }
        else if (DialogOpen)
        {
            hold = "a dialog";
        }
        else if (RestSeated)
        {
            hold = "the player sits";
        }
        else
        {
            // Travel and camera guiding are checked only when no earlier reason applies. Camera is
            // non-null here because view was non-null.
            ITravel move = bootstrap.Director;
            if (move != null && move.Traveling)
            {
                hold = "a travel";
            }
            else if (camera.Guiding)
            {
                // After a tap starts a guide, this hold keeps the arrow hidden until the move
                // ends.
                hold = "a camera move";
            }
        }

        // The hexes to point at refresh on a quarter-second clock, not per frame, and at
        // once when the step, the area, the selection or the marked goal changes.
        float now = Time.unscaledTime;
        if (hold == null)
        {
            // The tuple compares all four values, so a change in any of them forces an immediate
            // refresh.
            var key = (tutorial.Step, tutorial.Area, controller.SelectionVersion, markedGoal);
            if (now >= focusCheckAt || !key.Equals(focusArrowKey))
            {
                focusCheckAt = now + 0.25f;
                focusArrowKey = key;
                // Hexes and world points are rebuilt together, so focusPoints always matches the
                // current focusHexes.
                focusHexes = SiteController.TutorialFocus(tutorial, controller.GuideMarks(markedGoal, false));
                FocusPoints();
            }
        }
        // Empty points also cover focus cells that FocusPoints dropped because the site does not
        // know them.
        if (hold == null && focusPoints.Count == 0) { hold = "no focus"; }
        // The player can already see what they were asked about.
        if (hold == null && FocusInView(view)) { hold = "the focus is in view"; }
        // The gesture lesson has the player's attention; no arrow over it.
        if (hold == null && GestureIntroShown) { hold = "the gesture lesson"; }
        focusHold = hold;

        if (hold != null)
        {
            // Setting the timer to -1 makes the 0.8 s delay start again from the next frame with
            // no hold.
            focusOutSince = -1f;
            HideFocusArrow(hold);
            return;
        }
        // Example: out of view since 10.0 s; at 10.5 s nothing happens, and from 10.8 s on the
        // arrow is placed.
        if (focusOutSince < 0f)
        {
            focusOutSince = now;
        }
        // The arrow shows only once the focus has been out of view for 0.8 s.
        if (now - focusOutSince < 0.8f)
        {
            return;
        }

        bool shown = focusArrow.style.display == DisplayStyle.Flex;
        // The current side is passed only while the arrow shows, so SideOf can keep it near a
        // seam. A hidden arrow always picks its side fresh.
        FocusSide side = SideOf(FocusBearing(view), shown ? focusSide : FocusSide.None);
        // The arrow is placed again at once when its flank flips or the screen or arrow size
        // changes, otherwise every quarter second. Between placements it only breathes.
        if ((shown && (side != focusSide || FocusPlaceFor() != focusPlacedFor)) || now >= focusPlaceAt)
        {
            focusPlaceAt = now + 0.25f;
            // Nothing clears the flank? Then no arrow.
            if (!PlaceFocusArrow(side))
            {
                HideFocusArrow("no free place at the edge");
                return;
            }
            // Logged once, on the change from hidden to shown.
            if (!shown)
            {
                // focusShownAt starts the 0.3 s fade-in. Clearing focusHidden lets the next hide
                // log its reason.
                focusShownAt = now;
                focusHidden = null;
                Debug.Log($"Tutorial: the way back shows at the {side.ToString().ToLowerInvariant()} "
                          + $"({focusHexes.Count} focus hex(es) out of view, step {tutorial.StepId}).");
            }
        }
        BreatheFocusArrow(now);
    }

    void HideFocusArrow(string why)
    {
        // An arrow that is already hidden changes nothing, so the log below fires only on a real
        // hide. It is also skipped when the reason matches the last one recorded.
        if (focusArrow.style.display == DisplayStyle.None)
        {
            return;
        }
        focusArrow.style.display = DisplayStyle.None;
        if (focusHidden != why)
        {
            Debug.Log($"Tutorial: the way back hides ({why}).");
        }
        focusHidden = why;
    }

    /// <summary>World points of the focus cells, half a unit above the ground.</summary>
    void FocusPoints()
    {
        // The list is rebuilt from scratch. Null or unknown cells are skipped, so it can be
        // shorter than focusHexes.
        focusPoints.Clear();
        SiteData site = bootstrap.Site;
        foreach (string cell in focusHexes)
        {
            if (cell != null && site.CellsByIndex.TryGetValue(cell, out SiteData.Cell c))
            {
                // Height comes from GroundY at the cell's x and z, plus half a unit.
                focusPoints.Add(SiteFrame.ToUnity(c.x, bootstrap.GroundY(c.x, c.z) + 0.5f, c.z));
            }
        }
    }

    /// <summary>Is any of the focus cells in front of the camera and inside the frame's
    /// margin?</summary>
    bool FocusInView(Camera view)
    {
        // Viewport coordinates run from 0 to 1 across the frame. A point counts only inside
        // FocusSeenMargin to 0.97 on both axes, so a cell hugging the border still counts as lost.
        Rect frame = Rect.MinMaxRect(FocusSeenMargin, FocusSeenMargin, 0.97f, 0.97f);
        foreach (Vector3 p in focusPoints)
        {
            Vector3 v = view.WorldToViewportPoint(p);
            // Requiring z > 0 drops points behind the camera, whose x and y can still fall inside
            // the rect.
            if (v.z > 0f && frame.Contains(new Vector2(v.x, v.y)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Which way the focus lies, in DEGREES: 0 dead ahead, positive to the player's right — on
    /// the floor, measured from the view's heading to the centroid of the focus points.
    /// </summary>
    float FocusBearing(Camera view)
    {
        // This needs at least one focus point, since it divides by the count. UpdateFocusArrow
        // calls it only after the "no focus" hold has passed.
        Vector3 centroid = Vector3.zero;
        foreach (Vector3 p in focusPoints)
        {
            centroid += p;
        }
        centroid /= focusPoints.Count;

        Transform t = view.transform;
        Vector3 toward = centroid - t.position;

        Vector3 forward = Vector3.ProjectOnPlane(t.forward, Vector3.up);
        if (forward.sqrMagnitude < 1e-6f) // top-down: read the way the eye was leaning
        {
            forward = Vector3.ProjectOnPlane(t.up, Vector3.up);
        }
        Vector3 right = Vector3.ProjectOnPlane(t.right, Vector3.up);
        // Example: a centroid straight to the right gives along 0 and across positive, so atan2
        // returns 90. Straight behind gives ±180.
        float along = Vector3.Dot(toward, forward.normalized);
        float across = Vector3.Dot(toward, right.normalized);
        return Mathf.Atan2(across, along) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Which flank the arrow takes: the side the focus lies on. Within 15° of the seams a
    /// shown arrow keeps its flank, so a slow drift across cannot walk it from side to side.
    /// </summary>
    public static FocusSide SideOf(float bearing, FocusSide shown)
    {
        // off is the bearing's unsigned distance from dead ahead, from 0 to 180.
        float off = Mathf.Abs(Mathf.DeltaAngle(0f, bearing));
        // A bearing within 15° of dead ahead (off < 15) always keeps a shown flank. Example: at
        // 10° with Left shown, the result stays Left; with nothing shown, it is Right.
        if (shown != FocusSide.None && Mathf.Min(off, OrchardGrassWaitSeconds - off) < 15f)
        {
            return shown;
        }
        // A bearing of exactly zero goes Right. Example: -30° with nothing shown gives Left.
        return Mathf.DeltaAngle(0f, bearing) >= 0f ? FocusSide.Right : FocusSide.Left;
    }

    /// <summary>Puts the arrow on its flank; false when the flank has no free place
    /// for it.</summary>
    bool PlaceFocusArrow(FocusSide side)
    {
        // Before the first layout, the sizes are zero or NaN; !(x > 0) rejects both, so there is
        // no placement.
        float width = root.layout.width;
        float height = root.layout.height;
        if (!(width > 0f) || !(height > 0f))
        {
            return false;
        }
        Vector3 signature = FocusPlaceFor();
        // The size is written only when it changed.
        float size = signature.z;
        if (!Mathf.Approximately(size, focusSize))
        {
            focusSize = size;
            focusArrow.style.height = size;
            focusArrow.style.width = size;
        }
        bool left = side == FocusSide.Left;

        // The arrow sits 6 units in from the edge. On touch it also moves in by whichever is
        // larger, the safe-area inset on that side or the column width.
        float x = 6f;
        if (touchActive)
        {
            // On touch the arrow also clears the safe area and, on the new frame, the
            // column at the screen's edge.
            float column = Frame5 ? (tabletActive ? 42f : SolderaApproachMeters) : 0f;
            x += Mathf.Max(left ? phSafe.Left : phSafe.Right, column);
        }
        // Example: width 1920, not touch, size 72: the right flank gives 1920 − 6 − 6 − 72 = 1836,
        // and the left flank gives 12.
        float placeX = left ? x + 6f : width - x - 6f - size;

        // A shown arrow keeps its place while it stays free; otherwise candidates step
        // 8 units out from the middle, upward first, between 12% and 88% of the height.
        float low = 0.12f * height;
        // settled is the lowest top that still keeps the arrow's bottom at 88% of the height.
        float settled = 0.88f * height - size;
        float middle = (height - size) / 2f;
        // The arrow ignores picking while probing, or it would find itself.
        focusArrow.pickingMode = PickingMode.Ignore;
        float? placeY = null;
        if (focusSide == side && focusArrow.style.display == DisplayStyle.Flex
            && signature == focusPlacedFor)
        {
            // The held top is read back from the inline style written by the last placement.
            float held = focusArrow.style.top.value.value;
            if (FreeAt(placeX, held, size, left))
            {
                placeY = held;
            }
        }
        // Smaller y is higher on screen. Example: height 1080, size 72: middle 504, low 129.6,
        // settled 878.4. Steps go up to 46 (504 − 368 = 136 ≥ 129.6), and the matching downward
        // probes reach 872, which is within settled.
        for (int step = 0; placeY == null && middle - step * FocusSearchStep >= low; step++)
        {
            if (FreeAt(placeX, middle - step * FocusSearchStep, size, left))
            {
                placeY = middle - step * FocusSearchStep;
            }
            else if (step > 0 && middle + step * FocusSearchStep <= settled
                     && FreeAt(placeX, middle + step * FocusSearchStep, size, left))
            {
                placeY = middle + step * FocusSearchStep;
            }
        }
        // Picking is restored so the button takes taps again, whether or not a place was found.
        focusArrow.pickingMode = PickingMode.Position;
        if (placeY == null)
        {
            return false;
        }

        // Face the chevrons inward — only on the move that decides a side change.
        if (side != focusSide)
        {
            // The chevrons are flipped only when the side changes.
            foreach (FocusChevron chevron in focusChevrons)
            {
                chevron.Left = left;
            }
        }

        focusSide = side;
        focusPlacedFor = signature;
        focusArrow.style.left = placeX;
        focusArrow.style.top = placeY.Value;
        focusArrow.style.display = DisplayStyle.Flex;
        return true;
    }

    Vector3 FocusPlaceFor()
    {
        // This is the placement signature: panel width, panel height and arrow size. Any change
        // forces the arrow to be placed again. The size is 72 off touch; on touch it comes from
        // Frame5Layout.LeastButton.
        return new(root.layout.width, root.layout.height, touchActive ? Frame5Layout.LeastButton(tabletActive) : DesktopFocusArrow);
    }

    /// <summary>Whether nine probe points across the arrow's square, widened 6 units toward
    /// the screen's edge, hit nothing but the root.</summary>
    bool FreeAt(float x, float y, float size, bool left)
    {
        // The square is widened 6 units toward the screen edge: to its left on the left flank, to
        // its right on the right flank.
        Rect rect = Rect.MinMaxRect(
            left ? x - 6f : x,
            y,
            left ? x + size : x + size + 6f,
            y + size);
        IPanel panel = root.panel;
        if (panel == null)
        {
            return false;
        }
        // Adding the root's world position turns root-local coordinates into the panel coordinates
        // that Pick expects.
        Vector2 origin = root.worldBound.position;
        for (int i = 0; i < 9; i++)
        {
            // This is a 3×3 grid inset 1 unit from the border. i % 3 picks the column and i / 3
            // the row, each at fraction 0, 0.5 or 1.
            Vector2 at = origin + new Vector2(
                Mathf.Lerp(rect.xMin + 1f, rect.xMax - 1f, (i % 3) / 2f),
                Mathf.Lerp(rect.yMin + 1f, rect.yMax - 1f, (i / 3) / 2f));
            VisualElement hit = panel.Pick(at);
            // Any element other than the root, including other overlays, makes the spot taken.
            if (hit != null && hit != root)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The arrow's breath: gentle, outward, brightening as it arrives.</summary>
    void BreatheFocusArrow(float now)
    {
        // One breath lasts 1.6 s.
        float phase = now / FocusBreath;
        // Outward: to the right flank the pull is +, to the left -.
        float reach = FocusFloat * (0.5f - 0.5f * Mathf.Cos(Mathf.PI * 2f * phase));
        focusArrow.style.translate = new Translate(focusSide == FocusSide.Left ? -reach : reach, 0f);
        // Fades in over 0.3 s after it shows.
        focusArrow.style.opacity = Mathf.Clamp01((now - focusShownAt) / 0.30f);
        // The chevrons in turn, each a quarter-breath behind the last.
        for (int i = 0; i < focusChevrons.Length; i++)
        {
            // Each chevron's opacity swings between 0.6 and 1. The second one lags by a quarter
            // breath, 0.4 s.
            focusChevrons[i].style.opacity =
                Mathf.Lerp(0.6f, 1f, 0.5f + 0.5f * Mathf.Sin(Mathf.PI * 2f * (phase - 0.25f * i)));
        }
    }

    /// <summary>
    /// Guides the camera back to the tutorial's focus: to the step's own pose when it has one,
    /// else to a fit of the focus cells at the current heading. False when there is nothing
    /// to return to.
    /// </summary>
    bool ReturnToFocus(bool fromCard)
    {
        // The label for the log line only.
        string what = fromCard ? "Aunty's card" : "the way back";
        ISiteCamera cam = bootstrap?.CameraController;
        Camera view = cam?.ViewCamera;
        // Returns false without a 3D perspective camera or without focus hexes. CoachCardPressed
        // passes that false on to its caller.
        if (view == null || view.orthographic || focusHexes.Count == 0)
        {
            return false;
        }

        // The frame is every cell of the patch, not its middle one.
        List<Vector3> frame = BloomPoints(focusHexes);
        // An empty frame means none of the focus cells gave a point, so there is nothing to fit.
        if (frame.Count == 0)
        {
            return false;
        }
        // The seeds' lead cell alone goes back through the seeds' pose; otherwise the
        // step's own pose, if it names one.
        TutorialCamera.Pose pose =
            focusHexes.Count == 1 && focusHexes[0] == seedsLead ? SeedsPose(seedsLead) : null;
        pose ??= PoseOf(tutorial);
        if (pose != null)
        {
            CameraView seeAs = PoseOrHeadingView(cam, pose, focusHexes);
            FocusReturnForTest = seeAs;
            // The arrow is hidden before the guide starts. While the camera guides,
            // UpdateFocusArrow's "a camera move" hold keeps it down.
            HideFocusArrow(fromCard ? "a tap on Aunty's card" : "its tap");
            GuideToPose(cam, pose, seeAs, FocusReturnSeconds,
                $"{(fromCard ? "Aunty's card, the way back" : what)} to the tutorial's focus ({focusHexes.Count} hex(es), step {tutorial?.StepId})",
                false);
            return true;
        }

        // A step without a fixed pose: keep the heading, at least the current pitch, and fit
        // the patch into the view.
        float pitch = Mathf.Max(cam.Pitch, focusHexes.Count > 4 ? TeachPaperFade : 0.36f);
        CameraView view2 = cam.FitView(BloomMiddle(focusHexes, cam), pitch, cam.Yaw, frame,
            BloomFree, BloomCovered(), 20f);
        FocusReturnForTest = view2;
        Debug.Log($"Camera: {what} brings the view to the tutorial's focus "
                  + $"({focusHexes.Count} hex(es), step {tutorial?.StepId}), "
                  + $"from a zoom of {cam.Distance:0} to {view2.Distance:0}.");
        HideFocusArrow(fromCard ? "a tap on Aunty's card" : "its tap");
        // Yaw is kept, and the move takes 2.2 s, the same as on the pose path.
        cam.GuideTo(view2.Target, view2.Distance, pitch, cam.Yaw, FocusReturnSeconds);
        return true;
    }

    /// <summary>
    /// The steering card's press is a way back too: it refreshes the focus and guides the
    /// camera to it.
    /// </summary>
    /// <returns><c>false</c> when there is nothing to go back to; the caller still opens
    /// the card.</returns>
    bool CoachCardPressed()
    {
        // With no tutorial, outside the site, while seated or during a travel, the card only
        // opens.
        if (tutorial == null || !SiteMode || RestSeated || bootstrap?.Director is { Traveling: true })
        {
            return false;
        }
        // The focus is recomputed here instead of waiting for the arrow's quarter-second clock.
        // The press may come while the arrow is held, with focusHexes stale.
        focusHexes = SiteController.TutorialFocus(tutorial, controller.GuideMarks(markedGoal, false));
        FocusPoints();
        if (!ReturnToFocus(true))
        {
            return false;
        }
        // Counts only presses that actually started a camera move.
        CoachCardReturnsForTest++;
        return true;
    }

    /// <summary>
    /// Shown means the element exists and does not carry the hidden class.
    /// </summary>
    public bool FollowPortraitShown => followPortrait != null && !followPortrait.ClassListContains("hidden");
    public VisualElement FollowPortraitElement => followPortrait;
    public string FollowPortraitWhyHidden { get; private set; }

    // -------------------------------------------------------------- follow view

    void BuildFollowPortrait()
    {
        followPortrait = Box(actionOptions, "follow-portrait", "hidden");
        followPortrait.name = "follow-portrait";
        // titleRow is found by class inside actionOptions. RefreshFollowPortrait places the strip
        // below it.
        titleRow = actionOptions.Q(null, "action-title-row");
        // A live picture of the followed animal beside its kind name; it folds when the
        // rows need the room.
        followPortrait.tooltip = "Followed animal, live · stop: Stop Follow or Esc";
        // The handler stays registered until UnbindFollowPortrait runs. These two calls must be
        // paired, or the handler keeps firing after the HUD is gone.
        FieldHooks.Portrait.TextureChanged += PortraitTextureChanged;
    }

    void UnbindFollowPortrait()
    {
        FieldHooks.Portrait.TextureChanged -= PortraitTextureChanged;
    }

    /// <summary>The portrait surface gained or lost its texture: show it or clear the box.</summary>
    void PortraitTextureChanged()
    {
        if (followPortrait == null)
        {
            return;
        }
        RenderTexture texture = FieldHooks.Portrait.Texture;
        // With a texture, the background points at the live render texture; without one, the
        // inline background is set to none.
        followPortrait.style.backgroundImage = texture != null
            ? new StyleBackground(Background.FromRenderTexture(texture))
            : new StyleBackground(StyleKeyword.None);
        // This only hides. Showing waits for TickFollowPortrait, which also requires the surface
        // to be Ready.
        if (texture == null)
        {
            Show(followPortrait, false);
        }
    }

    void RefreshFollowPortrait(SelectView select, bool asking)
    {
        if (followPortrait == null)
        {
            return;
        }
        // The rect and reason are reset on every call. When nothing is followed, the rect stays
        // zero, so the strip hides and row margins are cleared below.
        portraitRect = default;
        FollowPortraitWhyHidden = null;

        if (select.Following != null)
        {
            // The player's own settings first: a follower who switched the portrait off
            // should see the classic layout with no reserved strip and no surface.
            FollowPortraitWhyHidden = !FieldHooks.Portrait.Enabled ? "Dev > Graphics > Follow portrait is off"
                : asking ? "the raze confirmation fills the box"
                : null;
            if (FollowPortraitWhyHidden == null)
            {
                // The layout works in the menu's content coordinates.
                Rect box = actionOptions.contentRect;
                float top = box.yMin;
                float bottom = box.yMax;
                float middle = box.center.y;

                // A visible row in the lower half of the box ends the free height above it.
                void Row(VisualElement row, float offset)
                {
                    if (row == null || row.ClassListContains("hidden") || !(row.layout.height > 0f))
                    {
                        return;
                    }
                    if (offset + row.layout.center.y >= middle)
                    {
                        bottom = Mathf.Min(bottom, offset + row.layout.yMin - 3f);
                    }
                }
                // The band starts 3 units below the title row once that row has laid out.
                if (titleRow != null && titleRow.layout.height > 0f)
                {
                    top = titleRow.layout.yMax + 3f;
                }
                for (int i = 0; i < actionOptions.hierarchy.childCount; i++)
                {
                    VisualElement child = actionOptions.hierarchy[i];
                    if (child == followPortrait || child == plantList || child == titleRow)
                    {
                        continue; // the strip, the plant list, the menu's title
                    }
                    // Inside optionsLines, only contextRow counts, offset by optionsLines' own
                    // top.
                    if (child == optionsLines)
                    {
                        if (!child.ClassListContains("hidden"))
                        {
                            Row(contextRow, child.layout.yMin);
                        }
                    }
                    else
                    {
                        Row(child, 0f);
                    }
                }

                // 16:9 when there are no plant rows, 4:3 beside them; the rest of the box
                // keeps room for the title (120 units beside plant rows).
                bool animalless = select.PlantRows.Count == 0;
                // Example: box 400 wide, free band 150 tall, plant rows present. Height is 120;
                // edge is min(160, min(200, 274)) = 160; height stays min(120, 120) = 120. 400 −
                // 160 − 6 = 234 ≥ 120, so the rect is 160×120 at the right edge.
                float height = Mathf.Min(120f, bottom - top);
                float edge = animalless
                    ? Mathf.Min(height * 16f / 9f, Mathf.Min(box.width * PortraitWideShare, box.width - 6f - PortraitMinTitle))
                    : Mathf.Min(height * 4f / 3f, Mathf.Min(box.width * PortraitShare, box.width - 6f - PortraitMinText));
                height = Mathf.Min(height, edge * 0.75f); // never taller than it is wide
                // Written as !(≥ 44) so a NaN height also hides the strip.
                if (!(height >= 44f))
                {
                    FollowPortraitWhyHidden =
                        $"the free height is {Mathf.Max(0f, bottom - top):0} units (it needs {44f:0})";
                }
                else if (box.width - edge - 6f < (animalless ? PortraitMinTitle : PortraitMinText))
                {
                    FollowPortraitWhyHidden =
                        $"the box is {box.width:0} units wide";
                }
                else
                {
                    // The rect sits flush with the box's right edge, starting at the band's top.
                    portraitRect = new Rect(box.xMax - edge, top, edge, height);
                }
            }
        }

        bool beside = portraitRect.width > 0f;
        if (beside)
        {
            // position, not offsets: the strip lives inside a flex column.
            followPortrait.style.left = portraitRect.x;
            followPortrait.style.top = portraitRect.y;
            followPortrait.style.width = portraitRect.width;
            followPortrait.style.height = portraitRect.height;
        }

        // Rows beside the strip get a right margin that keeps them out of its lane; the
        // rest keep their width.
        float margin = beside ? portraitRect.width + 6f : 0f;
        // Writes the strip's width plus 6 as a right margin, or StyleKeyword.Null to drop the
        // inline margin so the stylesheet's value applies.
        void Beside(VisualElement element, bool yes)
        {
            if (element == null)
            {
                return;
            }
            StyleLength wanted = yes
                ? new StyleLength(margin)
                : new StyleLength(StyleKeyword.Null);
            // The style is written only when the value differs.
            if (element.style.marginRight != wanted)
            {
                element.style.marginRight = wanted;
            }
        }
        Rect contentBox = actionOptions.contentRect;
        float laneMiddle = contentBox.center.y;
        for (int i = 0; i < actionOptions.hierarchy.childCount; i++)
        {
            VisualElement child = actionOptions.hierarchy[i];
            if (child == followPortrait)
            {
                continue; // its own size
            }
            if (child == optionsLines)
            {
                // For optionsLines, the margin goes on actionLine and actionMarquee, not on the
                // container.
                Beside(actionLine, beside);
                Beside(actionMarquee, beside);
            }
            else
            {   // The plant list always moves aside; other rows only in the upper half,
                // and never the title row.
                Beside(child, beside && child != titleRow && (child == plantList
                    || child.layout.center.y < laneMiddle));
            }
        }

        // Ticked at once so the surface learns the new rect in the same frame.
        TickFollowPortrait();
    }

    /// <summary>
    /// The surface's one ask per frame: whether it may draw, and at what pixel
    /// measure — the strip's rect in screen pixels (the panel's scale and
    /// the window's canvas factor).
    /// </summary>
    void TickFollowPortrait()
    {
        if (followPortrait == null)
        {
            return;
        }
        // The strip is drawn only with a rect, on the site, off touch, with the menu visible and
        // an animal to show.
        bool wanted = portraitRect.width > 0f && SiteMode && !touchActive
            && !actionOptions.ClassListContains("hidden")
            && FieldHooks.Portrait.Subject != null;

        Vector2Int pixels = Vector2Int.zero;
        if (wanted)
        {
            float total = actionOptions.layout.width;
            // The world-to-layout width ratio catches scaling applied above actionOptions.
            // Example: a 160×120 strip, Panel.scale 1.5 and windowScale 1 gives 240×180 pixels.
            float windowScale = total > 0f ? actionOptions.worldBound.width / total : 1f;
            float scale = (Panel != null ? Panel.scale : 1f) * windowScale;
            pixels = new Vector2Int(
                Mathf.RoundToInt(portraitRect.width * scale),
                Mathf.RoundToInt(portraitRect.height * scale));
        }
        // Display is called every frame, with false and zero pixels when the strip is not wanted.
        FieldHooks.Portrait.Display(wanted, pixels);
        // Shown only once the surface can hold the animal: the strip shows nothing
        // while Ready is false, never a stale frame.
        Show(followPortrait, wanted && FieldHooks.Portrait.Texture != null && FieldHooks.Portrait.Ready);
    }

    public static bool Frame5 => InterfaceLayout.NewTouchFrame;

    /// <summary>
    /// Whether the element stands in one of the corners: it or an ancestor carries the
    /// corner class, or it is a pill (or, on the new frame, the Show-UI button).
    /// </summary>
    public static bool StandsInCorner(VisualElement element)
    {
        // The corner class is looked for on the element and every ancestor.
        for (VisualElement cursor = element; cursor != null; cursor = cursor.parent)
        {
            if (cursor.ClassListContains(CornerClass))
            {
                return true;
            }
        }
        // The pill and Show-UI classes are checked on the element itself only, not on its
        // ancestors.
        return element.ClassListContains("fr5-pill") || element.ClassListContains("fr5-pill-half")
               || (Frame5 && element.ClassListContains("fr-show-ui"));
    }

    /// <summary>
    /// Whether the element stands on the new frame's top band: it or an ancestor is the pill,
    /// the stock strip, its handle or the Show-UI button. Always false on the old frame.
    /// </summary>
    public static bool StandsOnTopBand(VisualElement element)
    {
        if (!Frame5)
        {
            return false;
        }
        // Unlike StandsInCorner, all four top-band classes are matched on ancestors too.
        for (VisualElement cursor = element; cursor != null; cursor = cursor.parent)
        {
            if (cursor.ClassListContains("fr5-pill") || cursor.ClassListContains("fr5-stock")
                || cursor.ClassListContains("fr5-stock-handle")
                || cursor.ClassListContains("fr-show-ui"))
            {
                return true;
            }
        }
        return false;
    }

    public VisualElement Frame5StripForTest => fr5Strip;
    public RoundButton Frame5AssignForTest => fr5Assign;
    public Button Frame5BinForTest => frResourceParts?.Bin;
    public string Frame5BrushSizeForTest => fr5BrushSize?.text;
    public void CloseMenusForTest()
    {
        // Both menus are closed, hold menu first.
        CloseHoldMenu();
        CloseFilterMenu();
    }
}
