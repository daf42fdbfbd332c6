/*
 * Runs the close-up Tend view of one hex and the Then/Now photo comparison dialog. Opening Tend
 * saves the camera view, guides the camera to fit the hex into a free screen area, and each
 * refresh keeps one drag-up marker per weeding target at its projected screen point, dimming
 * targets whose job is still running. Closing Tend guides the camera back and removes the markers.
 * The Then/Now dialog lays a clipped Then image over a Now image, shoots the Now picture step by
 * step when it is missing, and sweeps the divider once; a press-drag moves the divider and a tap
 * closes the dialog. Both features work through fields on the Hud, such as tendHex, tendMarkerFor,
 * tendPending and thenNow, and set dirty when the visible state changes.
 */
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Does nothing unless the site has this hex. The camera view is saved only when Tend was
        /// closed, so moving from one hex to another keeps the view from before Tend began. A
        /// change of hex also hides the old hex's hint.
        /// </summary>
        private void OpenTendOn(string hex) {
            SiteData.Cell cell = default;
            // Comparing with true treats a null Site, which yields a null result, the same as a
            // missing hex.
            if (controller.Site?.CellsByIndex.TryGetValue(hex, out cell) != true) return;
            var cam = bootstrap.CameraController;
            if (tendHex == null && cam != null) tendReturn = new CameraView(cam.Target, cam.Distance, cam.Pitch, cam.Yaw);
            if (tendHex != null && tendHex != hex) HideTendHint();
            tendHex = hex;
            NoteToolUsed("tend");
            if (cam != null) {
                var center = SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z);
                // Boundary corners are raised 0.5 above the ground before the fit. A cell with no
                // boundary is fitted on its centre alone.
                var points = cell.boundary?.Select(p => SiteFrame.ToUnity(p.x, bootstrap.GroundY(p.x, p.z) + 0.5f, p.z)).ToList()
                    ?? new List<Vector3> { center };
                var view = cam.FitView(center, TendPitch, cam.Yaw, points, TendFreeView(), null, TendNearest);
                cam.GuideTo(view.Target, view.Distance, TendPitch, cam.Yaw, TendGlideSeconds);
            }
            dirty = true;
        }

        /// <summary>
        /// Does nothing when Tend is closed. Clearing the marker map lets the next open build fresh
        /// buttons.
        /// </summary>
        private void CloseTend() {
            if (tendHex == null) return;
            tendHex = null;
            if (tendReturn is CameraView back) bootstrap.CameraController?.GuideTo(back.Target, back.Distance, back.Pitch, back.Yaw, TendGlideSeconds);
            tendReturn = null;
            foreach (var marker in tendMarkerFor.Values) marker.Button.RemoveFromHierarchy();
            tendMarkerFor.Clear();
            HideTendHint();
            dirty = true;
        }

        // The part of the screen (as viewport shares) the tended hex should be fitted into.
        private Rect TendFreeView() {
            // Falls back to the screen size while the root has no layout yet, which shows as a
            // width or height of 0.
            float w = root.layout.width > 0f ? root.layout.width : Screen.width;
            float h = root.layout.height > 0f ? root.layout.height : Screen.height;
            // The touch field is in panel coordinates with y pointing down, so y is flipped into
            // viewport shares. For example, a field spanning y 100..500 on a root 1000 high gives
            // yMin 1-0.5+0.04=0.54 and yMax 1-0.1-0.04=0.86. Each x edge is inset by 0.02.
            if (touchActive && Frame5OpenField is Rect field && field.width > 0f && field.height > 0f)
                return Rect.MinMaxRect(field.xMin / w + 0.02f, 1f - field.yMax / h + 0.04f, field.xMax / w - 0.02f, 1f - field.yMin / h - 0.04f);
            // On desktop the hex fits into the middle half of the width. The bottom edge sits 0.14
            // above the flipped top of the bars and is capped at 0.6. For example, bars starting
            // at 0.8 of the height give a bottom of 0.34.
            float bottom = Mathf.Min(1f - Mathf.Clamp01(BottomBarsTopShare()) + 0.14f, 0.6f);
            return Rect.MinMaxRect(0.25f, bottom, 0.75f, 0.88f);
        }

        /// <summary>
        /// UpdateTendView turns this verb and start time into a single sine swell on that verb's
        /// markers.
        /// </summary>
        private void PulseTend(JobVerb verb) {
            tendPulseVerb = verb;
            tendPulseStart = Time.unscaledTime;
        }

        /// <summary>
        /// Each call first closes Tend when the selection is not exactly one hex or when decor or
        /// move mode is on. A newly picked hex is followed if it offers Tend, and Tend closes
        /// otherwise. The call then refreshes the desktop button and brings the markers in line
        /// with the current targets.
        /// </summary>
        private void UpdateTendView() {
            if (tendMarkers == null) return;
            if (tendHex != null) {
                if (controller.Selection.Count != 1 || controller.DecorMode || controller.MoveHeld) CloseTend();
                else {
                    string picked = controller.Selection.First();
                    if (picked != tendHex) {
                        if (TendOffered(picked)) OpenTendOn(picked);
                        else CloseTend();
                    }
                }
            }
            RefreshTendDesktop();
            if (tendHex == null) return;
            var targets = TendTargetsOf(tendHex);
            RefreshTendPending();
            var seen = new HashSet<(JobVerb, string)>();
            float since = Time.unscaledTime - tendPulseStart;
            // The pulse rises from 0 to 1 and back to 0 over TendPulseSeconds as half a sine wave.
            // Halfway through it gives sin(pi/2)=1, so the scale is 1.3. A clock reading before
            // the start gives 0.
            float pulse = since >= 0f && since < TendPulseSeconds ? Mathf.Sin(Mathf.PI * since / TendPulseSeconds) : 0f;
            var panel = root.panel;
            foreach (var target in targets) {
                var key = (target.Verb, target.Key);
                seen.Add(key);
                // Markers are keyed by (verb, key), so a target keeps its button across refreshes.
                // Target is reassigned on every pass.
                if (!tendMarkerFor.TryGetValue(key, out var marker)) tendMarkerFor[key] = marker = MakeTendMarker(target);
                marker.Target = target;
                // The marker point is projected 0.35 above the ground. Without a panel or a window
                // point, the marker is hidden but kept.
                Vector2? at = panel != null ? WindowPoint(target.X, target.Z, 0.35f) : null;
                if (at == null) { Show(marker.Button, false); continue; }
                // Window points count y from the bottom. The y is flipped to a top origin and
                // scaled by CaptureScale before being mapped into the marker layer.
                var local = tendMarkers.WorldToLocal(RuntimePanelUtils.ScreenToPanel(panel,
                    new Vector2(at.Value.x, Screen.height - at.Value.y) * ActionToast.CaptureScale));
                Show(marker.Button, true);
                // The button is centred on the larger of its drawn diameter and its touch size (30
                // and 44 for markers built here), so the target point lands in the middle of the
                // hit area.
                float size = Mathf.Max(marker.Button.Diameter, marker.Button.Touch);
                marker.Button.style.left = local.x - size / 2f;
                marker.Button.style.top = local.y - size / 2f;
                bool pending = tendPending.ContainsKey(key);
                // While pulling, the lift follows the pull (0..48). Otherwise a pending job lifts
                // the marker by 8 and shows it at half opacity. The scale adds 0.3 times the pulse
                // and 0.12 while pulling.
                float lift = marker.Pulling ? marker.Pull : pending ? 8f : 0f;
                float scale = 1f + (tendPulseVerb == target.Verb ? 0.3f * pulse : 0f) + (marker.Pulling ? 0.12f : 0f);
                marker.Button.style.translate = new Translate(0f, -lift);
                marker.Button.style.scale = new Scale(new Vector2(scale, scale));
                marker.Button.style.opacity = pending ? 0.5f : 1f;
            }
            // Every seen key already has a marker, so the counts differ only when some marker's
            // target has gone. ToList copies those keys so the dictionary can be changed inside
            // the loop.
            if (seen.Count != tendMarkerFor.Count) {
                foreach (var gone in tendMarkerFor.Keys.Where(k => !seen.Contains(k)).ToList()) {
                    tendMarkerFor[gone].Button.RemoveFromHierarchy();
                    tendMarkerFor.Remove(gone);
                }
            }
        }

        // (verb, slot) -> job id for every weeding still running on the tended hex.
        private void RefreshTendPending() {
            // The map is cleared on every call so that finished jobs drop out. When no weed job is
            // running, the scan is skipped.
            tendPending.Clear();
            var jobs = controller.Jobs;
            if (jobs == null || jobs.RunningCount(JobVerb.Weed) == 0) return;
            foreach (var job in jobs.Running) {
                if (!job.Items.Contains(tendHex)) continue;
                // Only weed jobs are mapped. Their slot is read from the record's "slot" field
                // through Newtonsoft's string conversion. Jobs without a slot are skipped.
                string slot = job.Verb == JobVerb.Weed ? (string)job.Record?["slot"] : null;
                if (slot != null) tendPending[(job.Verb, slot)] = job.Id;
            }
        }

        // A marker sends its job when pulled up far enough; a click sends on desktop and hints on touch.
        private TendMarker MakeTendMarker(TendTargets.Target target) {
            // The lambdas capture this marker, so they always act on its current Target.
            var marker = new TendMarker { Target = target };
            var button = marker.Button = new RoundButton("tend-" + target.Verb.ToString().ToLowerInvariant() + "-marker", TendMarkerDisc,
                () => TendMarkerClicked(marker), 44f);
            button.AddToClassList("round-verb-ringed");
            button.AddToClassList(GlassDiscClass);
            button.AddToClassList("tend-marker");
            button.style.position = Position.Absolute;
            button.SetIcon<VisualElement>(TendMark(target.Verb), 20f);
            button.tooltip = TendWords(target.Verb).Item3;
            // These handlers trickle down, so they run before handlers on child elements. A target
            // with a pending job never starts a pull. Sent is reset on every press.
            button.RegisterCallback<PointerDownEvent>(e => {
                marker.Sent = false;
                if (tendPending.ContainsKey((marker.Target.Verb, marker.Target.Key))) return;
                marker.Down = e.position;
                marker.Pulling = true;
                marker.Pull = 0f;
            }, TrickleDown.TrickleDown);
            button.RegisterCallback<PointerMoveEvent>(e => {
                if (!marker.Pulling) return;
                // Panel y grows downward, so an upward drag is Down.y minus the current y.
                // Reaching 48 sends the job once and ends the pull. Sent then makes the click that
                // follows do nothing.
                float pulled = marker.Down.y - e.position.y;
                marker.Pull = Mathf.Clamp(pulled, 0f, PullFreePointsTend);
                if (pulled < PullFreePointsTend) return;
                marker.Pulling = false;
                marker.Pull = 0f;
                marker.Sent = true;
                SendTend(marker.Target);
            }, TrickleDown.TrickleDown);
            // Releasing the pointer or losing capture ends the pull without sending.
            button.RegisterCallback<PointerUpEvent>(_ => { marker.Pulling = false; marker.Pull = 0f; }, TrickleDown.TrickleDown);
            button.RegisterCallback<PointerCaptureOutEvent>(_ => { marker.Pulling = false; marker.Pull = 0f; });
            tendMarkers.Add(button);
            // Keeps the hint drawn above the marker just added.
            tendHint.BringToFront();
            return marker;
        }

        /// <summary>
        /// The cases are checked in order. A click after a pull-send is swallowed. A click on a
        /// pending target cancels its job. A desktop click sends the job. A touch click pulses the
        /// verb and shows the hint instead.
        /// </summary>
        private void TendMarkerClicked(TendMarker marker) {
            if (marker.Sent) { marker.Sent = false; return; }
            if (tendPending.TryGetValue((marker.Target.Verb, marker.Target.Key), out var jobId)) {
                if (controller.CancelJob(jobId)) Feedback.Raise(Feedback.Kind.Selection);
                return;
            }
            if (!touchActive) { SendTend(marker.Target); return; }
            Feedback.Raise(Feedback.Kind.Selection);
            PulseTend(marker.Target.Verb);
            ShowTendHint(TendWords(marker.Target.Verb).Item2, marker.Button);
        }

        /// <summary>
        /// The hint sits 6 above the marker's top edge; failing that, 30 below the tool row. If
        /// neither applies, the hint is shown but not moved.
        /// </summary>
        private void ShowTendHint(string text, VisualElement over) {
            if (tendHint == null || string.IsNullOrEmpty(text)) return;
            tendHint.text = text;
            Show(tendHint, true);
            tendHint.BringToFront();
            Vector2 at;
            if (over != null) at = new Vector2(over.layout.center.x, over.layout.yMin - 6f);
            else if (tendTools != null && tendTools.layout.width > 0f)
                at = tendMarkers.WorldToLocal(new Vector2(tendTools.worldBound.center.x, tendTools.worldBound.yMax + 30f));
            else return;
            tendHint.style.left = at.x;
            tendHint.style.top = at.y;
            // Pausing the previous timer stops it from hiding the new hint early. StartingIn
            // counts milliseconds, so the hint hides after 3 seconds.
            tendHintHide?.Pause();
            tendHintHide = tendHint.schedule.Execute(HideTendHint).StartingIn(3000);
        }

        private void HideTendHint() {
            tendHintHide?.Pause();
            if (tendHint != null) Show(tendHint, false);
        }

        /// <summary>
        /// The Tend button shows whenever the controller reports hex detail at hand. dirty is set
        /// only when that changes. The tool row is wanted only on desktop, with Tend open and at
        /// least one target.
        /// </summary>
        private void RefreshTendDesktop() {
            if (tendButton == null) return;
            bool atHand = controller.HexDetailAtHand;
            Show(tendButton, atHand);
            if (atHand != tendEntryShown) {
                tendEntryShown = atHand;
                dirty = true;
            }
            string label = TendOpen ? "Back" : "Tend";
            if (tendButton.text != label) tendButton.text = label;
            string tip = TendOpen ? "Back (T): close Tend and return to the earlier view" : "Tend (T): weed this hex";
            if (tendButton.tooltip != tip) tendButton.tooltip = tip;
            var targets = TendOpen ? TendTargetsOf(tendHex) : null;
            tendToolsWanted = TendOpen && !touchActive && targets != null && targets.Count > 0;
            // Per-verb tool visibility and placement are skipped while the tool surface is hidden
            // or Tend is closed.
            if (!Surfaces.Shows(tendToolsSurface) || targets == null) return;
            foreach (var (verb, tool) in tendToolFor) Show(tool, targets.Any(t => t.Verb == verb));
            PlaceTendTools();
        }

        // The tool row sits just below the hex's lowest on-screen corner, centred on the hex, kept above the bars.
        private void PlaceTendTools() {
            var panel = root.panel;
            // Placement needs a panel, an open hex and a boundary.
            if (panel == null || tendHex == null || !controller.Site.CellsByIndex.TryGetValue(tendHex, out var cell) || cell.boundary == null) return;
            float? bottom = null;
            float? middle = null;
            foreach (var point in cell.boundary) {
                if (WindowPoint(point.x, point.z, 0f) is Vector2 corner) {
                    var local = overlayLayer.WorldToLocal(RuntimePanelUtils.ScreenToPanel(panel,
                        new Vector2(corner.x, Screen.height - corner.y) * ActionToast.CaptureScale));
                    // The largest local y is the corner lowest on screen.
                    bottom = Mathf.Max(bottom ?? local.y, local.y);
                }
            }
            if (WindowPoint(cell.x, cell.z, 0f) is Vector2 center)
                middle = overlayLayer.WorldToLocal(RuntimePanelUtils.ScreenToPanel(panel,
                    new Vector2(center.x, Screen.height - center.y) * ActionToast.CaptureScale)).x;
            if (bottom == null || middle == null) return;
            float width = tendTools.layout.width > 0f ? tendTools.layout.width : 300f;
            var area = overlayLayer.layout;
            // Keeps the row centred on the hex with an 8 margin on each side. For example, a
            // middle of 500 and a width of 300 give a left of 350. The Max keeps the upper bound
            // at 8 or more when the row is wider than the area.
            tendTools.style.left = Mathf.Clamp(middle.Value - width / 2f, 8f, Mathf.Max(8f, area.width - width - 8f));
            // The row sits 12 below the lowest corner, but no lower than the bars' top minus the
            // row's height (48 before layout) minus 8.
            tendTools.style.top = Mathf.Clamp(bottom.Value + 12f, 8f,
                Mathf.Max(8f, area.height * Mathf.Clamp01(BottomBarsTopShare()) - (tendTools.layout.height > 0f ? tendTools.layout.height : 48f) - 8f));
        }

        public bool ThenNowOpen => thenNow != null;
        public float ThenNowSplitForTest => thenNow?.Split ?? -1f;
        public VisualElement ThenNowFrameForTest => thenNow?.Frame;
        public VisualElement ThenNowHandleForTest => thenNow?.Handle;
        /// <summary>
        /// True once a Now picture exists and its sweep has run its full length.
        /// </summary>
        public bool ThenNowReadyForTest => thenNow is { Now: not null } && thenNow.SweepAt >= 0f
            && Time.unscaledTime > thenNow.SweepAt + ThenNowSweepSeconds;

        // Shows the pending Then/Now pair for this site, if one was shot.
        public void ShowThenNowAfterArrival() {
            Torlavex.Play.ThenNow.Pair pair = Torlavex.Play.ThenNow.TakePending(bootstrap != null ? bootstrap.siteId : null);
            if (pair == null) return;
            // If the tutorial is already won when this arrival pair shows, OpenThenNowAtWin later
            // skips straight to its continuation.
            thenNowShownWon = tutorial != null && tutorial.Won;
            OpenThenNow(pair.Then, pair.Now, null, SurfaceScope.Site, null, null);
        }

        // The win's Then/Now, shot once per site; without one, goes straight on to next.
        private void OpenThenNowAtWin(System.Action next) {
            // The typed null tuple lets both branches of the conditional share one nullable type.
            var pair = !thenNowShownWon ? Torlavex.Play.ThenNow.ForWin(bootstrap)
                : null;
            if (pair is { } p) OpenThenNow(p.then, null, p.now, SurfaceScope.Tutorial, next, tutorial?.Id);
            else next();
        }

        private void OpenThenNow(Texture2D then, Texture2D now, ThenNowShoot shoot, SurfaceScope scope,
            System.Action after, string winTutorial) {
            // The Then image sits inside a clip drawn over the Now image, so the split controls
            // how much of Then covers Now.
            var box = Box(null, "then-now");
            box.name = "then-now";
            var view = new ThenNowView { Then = then, Now = now, Shoot = shoot, WinTutorial = winTutorial, OpenedFrame = Time.frameCount };
            view.Frame = Box(box, "then-now-frame");
            view.NowImage = Box(view.Frame, "then-now-image", "then-now-now");
            view.ThenClip = Box(view.Frame, "then-now-clip");
            view.ThenImage = Box(view.ThenClip, "then-now-image", "then-now-then");
            view.ThenImage.style.backgroundImage = new StyleBackground(then);
            if (now != null) view.NowImage.style.backgroundImage = new StyleBackground(now);
            view.Divider = Box(view.Frame, "then-now-divider");
            view.Handle = Box(view.Frame, "then-now-handle");
            Text(view.Handle, "‹ ›", "then-now-handle-glyph");
            view.ThenLabel = Text(view.Frame, "Then", "then-now-label", "then-now-label-then");
            view.NowLabel = Text(view.Frame, "Now", "then-now-label", "then-now-label-now");
            // Every widget but the box passes through; the box alone takes the presses.
            foreach (var el in box.Query<VisualElement>().Build())
                if (el != box) el.pickingMode = PickingMode.Ignore;
            box.pickingMode = PickingMode.Position;
            // When Now is given, the sweep starts 0.35 s later. Otherwise TickThenNow starts the
            // sweep when the shot lands.
            if (now != null) view.SweepAt = Time.unscaledTime + ThenNowPause;
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-photo", Tick = () => TickThenNow(view) };
            view.Dialog = dialog;
            view.Close = CloseX(view.Frame, "then-now-close", () => CloseDialog(dialog), "then-now-close");
            dialog.Focus = view.Close;
            box.RegisterCallback<GeometryChangedEvent>(_ => PlaceThenNow(view));
            box.RegisterCallback<PointerDownEvent>(e => ThenNowPress(view, e.pointerId, e.position));
            box.RegisterCallback<PointerMoveEvent>(e => ThenNowMove(view, e.pointerId, e.position));
            box.RegisterCallback<PointerUpEvent>(e => ThenNowRelease(view, e.pointerId, e.position));
            box.RegisterCallback<PointerCancelEvent>(e => ThenNowRelease(view, e.pointerId, e.position));
            // The continuation passed in by the caller, such as the step after a win, runs last.
            dialog.OnClose = () => { EndThenNowWithInterface(); thenNow = null; after?.Invoke(); };
            thenNow = view;
            PlaceThenNow(view);
            OpenDialog(dialog, scope);
        }

        // Teardown shoots nothing; the held shoot and both pictures are freed.
        private void EndThenNowWithInterface() {
            // thenNow is cleared first. Destroy releases the textures this view held.
            var view = thenNow;
            if (view == null) return;
            thenNow = null;
            view.Shoot?.Dispose();
            view.Shoot = null;
            if (view.Then != null) Destroy(view.Then);
            if (view.Now != null) Destroy(view.Now);
            view.Then = view.Now = null;
        }

        // The Now shot starts a frame after opening and runs to its end, then lands on the Now layer
        // and the reveal sweeps once.
        private void TickThenNow(ThenNowView view) {
            if (view.Shoot != null) {
                // The run starts only when frameCount exceeds OpenedFrame+1. For example, a dialog
                // opened on frame 10 starts shooting on frame 12 or later. Each tick then advances
                // the run by one step.
                view.Run ??= Time.frameCount > view.OpenedFrame + 1 ? view.Shoot.Run() : null;
                if (view.Run != null && !view.Run.MoveNext()) {
                    var shoot = view.Shoot;
                    view.Shoot = null;
                    view.Run = null;
                    // When the run ends, a win's shoot is saved before its picture is taken and
                    // the shoot is disposed.
                    if (view.WinTutorial != null) Torlavex.Play.ThenNow.SaveWin(bootstrap.siteId, view.WinTutorial, shoot);
                    view.Now = shoot.TakePicture();
                    shoot.Dispose();
                    // When the shot yields no picture, the dialog closes.
                    if (view.Now == null) { CloseDialog(view.Dialog); return; }
                    view.NowImage.style.backgroundImage = new StyleBackground(view.Now);
                    view.SweepAt = Time.unscaledTime + 0.35f;
                }
            }
            // A smooth sweep from full Then to the middle, driven by the clock each tick; a drag takes over.
            if (view.SweepAt >= 0f && !view.Dragged) {
                // A smoothstep ease. For example, u=0.5 gives 0.5, so the split is 0.75.
                float u = Mathf.Clamp01((Time.unscaledTime - view.SweepAt) / ThenNowSweepSeconds);
                float smooth = u * u * (3f - 2f * u);
                SetThenNowSplit(view, Mathf.Lerp(1f, ThenNowRestSplit, smooth));
            }
        }

        // ---- the drag: the box captures the pointer on press and releases it on release. ----

        private void ThenNowPress(ThenNowView view, int pointer, Vector2 at) {
            // Only one pointer is tracked at a time. A second press is ignored until the first is
            // released.
            if (view.Pressed) return;
            view.Pressed = true; view.Moved = false;
            view.Pointer = pointer; view.PressAt = at; view.PressTime = Time.unscaledTime;
            PointerCaptureHelper.CapturePointer(view.Dialog.Box, pointer);
        }

        private void ThenNowMove(ThenNowView view, int pointer, Vector2 at) {
            if (!view.Pressed || pointer != view.Pointer || view.Now == null) return;
            // Moves within 8 of the press are ignored until a real move happens. Setting Dragged
            // stops the automatic sweep for the rest of the dialog. Dragging needs the Now
            // picture.
            if (!view.Moved && (at - view.PressAt).magnitude < 8f) return;
            view.Moved = view.Dragged = true;
            var r = view.Frame.worldBound;
            // The split is the pointer's x across the frame. For example, a frame at x 100 with
            // width 400 and a pointer at 300 gives 0.5.
            if (r.width > 0f) SetThenNowSplit(view, Mathf.Clamp01((at.x - r.x) / r.width));
        }

        private void ThenNowRelease(ThenNowView view, int pointer, Vector2 at) {
            if (!view.Pressed || pointer != view.Pointer) return;
            // A tap means no drag, less than 8 of movement and under 0.6 s.
            bool tapped = !view.Moved && (at - view.PressAt).magnitude < ThenNowTapPoints && Time.unscaledTime - view.PressTime < ThenNowTapSeconds;
            EndThenNowPress(view);
            // A tap closes; a drag does not. A stale press against a card that has since closed
            // does not close the next one.
            if (tapped && thenNow == view) CloseDialog(view.Dialog);
        }

        /// <summary>
        /// Capture is released only while the box still holds it. The Pointer is reset to -1.
        /// </summary>
        private static void EndThenNowPress(ThenNowView view) {
            if (view.Pressed && view.Dialog?.Box != null
                && PointerCaptureHelper.HasPointerCapture(view.Dialog.Box, view.Pointer))
                PointerCaptureHelper.ReleasePointer(view.Dialog.Box, view.Pointer);
            view.Pressed = false; view.Pointer = -1;
        }
    }
}
