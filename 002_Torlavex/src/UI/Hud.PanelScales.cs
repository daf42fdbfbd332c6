/*
 * Lets players resize HUD panels by dragging or double-clicking their grips, stores each size in
 * device preferences, and draws every panel at a scale capped so it fits its room. A drag runs
 * through StartResize, which records the anchor corner and starting scale, then MoveResize, which
 * turns pointer motion into a ratio and sets an unsaved scale, then EndResize, which saves once or
 * applies a pending double-click reset. Every size change ends in ApplyPanelScales: it works out
 * ceilings in CapPanelScales, writes panel transforms, then rescales child menus and dialogs and
 * pushes the dock band. While the camera is seated, RestChanged hides the visible interface and
 * records it in hiddenForRest so ShowAfterRest can restore exactly that. TickRest then keeps the
 * rest chip's wording, size and stacking current each frame.
 */
using System;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;
using MInput = Torlavex.Play.MouseInput;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Deletes a stored size and flushes the store at once; any exception from the store is
        /// swallowed, so a failing preference store does not interrupt the caller.
        /// </summary>
        static void ForgetKey(string key)
        {
            try { DevicePrefs.DeleteKey(key); DevicePrefs.Save(); }
            catch (Exception) { }
        }

        /// <summary>
        /// The key is the fixed prefix plus the panel name, so "mission" is stored under
        /// "Torlavex.PanelScale.mission".
        /// </summary>
        static void SaveScale(string name, float scale)
        {
            WriteKey("Torlavex.PanelScale." + name, scale);
        }

        /// <summary>
        /// Writes and flushes immediately; as in ForgetKey, a failure is swallowed and the
        /// in-memory scale stays as set.
        /// </summary>
        static void WriteKey(string key, float scale)
        {
            try { DevicePrefs.SetFloat(key, scale); DevicePrefs.Save(); }
            catch (Exception) { }
        }

        // The developer bar keeps its size under a key of its own.
        static void SaveScaleOf(Resizable panel)
        {
            if (panel.Name == "devbar") WriteKey(DevBarScaleKey, panel.Scale);
            else SaveScale(panel.Name, panel.Scale);
        }

        void StartResize(Resizable panel, VisualElement handle, PointerDownEvent e)
        {
            // Only the primary button resizes; any other press returns before propagation is
            // stopped, so it reaches whatever lies beneath.
            if (e.button != 0) return;
            e.StopPropagation();
            // Cleared on every press so a reset left pending by an earlier press cannot fire on
            // this press's release.
            resetAtRelease = null;
            // Two presses of the same handle, close together, are a double-click: put the
            // panel back when the pointer is released.
            bool twice = e.clickCount >= 2 && lastPress == handle && !lastPressDragged;
            lastPress = handle;
            // EndResize sets this from dragMoved, so a press that follows a real drag is never
            // taken as the second half of a double-click.
            lastPressDragged = false;
            if (twice)
            {
                // Cleared so a third quick press starts a fresh drag rather than another reset.
                lastPress = null;
                resetAtRelease = panel;
                dragMoved = false;
                // Capture is what lets EndResize see the release, since it ignores a release on a
                // handle that holds no capture; no drag anchor or start scale is recorded on this
                // path.
                PointerCaptureHelper.CapturePointer(handle, e.pointerId);
                return;
            }
            // worldBound puts the anchor in the same panel coordinates as the pointer positions it
            // is compared with.
            Rect r = panel.Target.worldBound;
            dragging = panel;
            // The corner the drag is anchored to.
            dragAnchor = new Vector2(Mathf.Lerp(r.xMin, r.xMax, panel.Origin.x),
                Mathf.Lerp(r.yMin, r.yMax, panel.Origin.y));
            // Origin is a fraction of the bounds: with Origin (1, 0) the anchor is the top-right
            // corner (xMax, yMin). A vertical panel takes the anchor's x from the pointer, so the
            // grab vector is purely vertical and only up-and-down motion changes the size.
            if (panel.Vertical) dragAnchor.x = e.position.x;
            dragStart = e.position;
            // The size the panel is actually seen at, not the size it is asked for, so grabbing
            // the handle does not jump it to a smaller size before it moves.
            dragStartScale = panel.Applied > 0f ? panel.Applied : WantedScale(panel);
            // Stays false until the pointer passes the 3 px threshold in MoveResize; EndResize
            // saves only when it has turned true.
            dragMoved = false;
            PointerCaptureHelper.CapturePointer(handle, e.pointerId);
            // The class marks the handle while it is held; EndResize removes it on release.
            handle.AddToClassList("dragging");
        }

        void MoveResize(VisualElement handle, PointerMoveEvent e)
        {
            // A move of another pointer, or one with no drag begun, is left alone and keeps
            // propagating.
            if (dragging == null || !PointerCaptureHelper.HasPointerCapture(handle, e.pointerId))
                return;
            // The vector from the anchor to where the handle was pressed; its length is the
            // distance that stands for the starting scale.
            Vector2 grabbed = dragStart - dragAnchor;
            // A press within a pixel of the anchor gives no direction to measure along, and
            // dividing by its near-zero squared length below would blow up, so such a drag changes
            // nothing.
            if (grabbed.sqrMagnitude < 1f) return;
            // Nothing happens until the pointer is 3 px from the press (9 is 3 squared), so a
            // click does not nudge the size; once past the threshold, every move counts.
            if (!dragMoved && ((Vector2)e.position - dragStart).sqrMagnitude < 9f)
                return;
            // Projects the pointer onto the grab vector as a ratio. Example: anchor (0,0), press
            // at (100,0), pointer at (150,20) gives 150·100/10000 = 1.5, so the panel goes to 1.5
            // times its starting scale; the sideways 20 px is ignored.
            float along = Vector2.Dot((Vector2)e.position - dragAnchor, grabbed)
                          / grabbed.sqrMagnitude;
            dragMoved = true;
            // Kept under the room's ceiling here and then clamped to 0.6–2.5 in SetPanelScale;
            // save is false so the store is written once, on release, instead of on every move.
            SetPanelScale(dragging.Name, Mathf.Min(dragStartScale * along, dragging.Cap), false);
            e.StopPropagation();
        }

        void EndResize(VisualElement handle, PointerUpEvent e)
        {
            if (!PointerCaptureHelper.HasPointerCapture(handle, e.pointerId))
                return;
            // Read before it is cleared because the reset runs last, after the capture and drag
            // state have been torn down.
            Resizable wasReset = resetAtRelease;
            resetAtRelease = null;
            PointerCaptureHelper.ReleasePointer(handle, e.pointerId);
            handle.RemoveFromClassList("dragging");
            // Remembered so that a press right after a drag is not counted toward a double-click.
            lastPressDragged = dragMoved;
            // Only a drag that actually moved is saved; a plain click writes nothing.
            if (dragging != null && dragMoved) SaveScaleOf(dragging);
            dragging = null;
            // Reset with saving on, so the natural size is persisted; for the developer bar, its
            // key is deleted instead.
            if (wasReset != null) ResetPanelScale(wasReset.Name, true);
            e.StopPropagation();
        }

        public void SetPanelScale(string name, float scale, bool save = true)
        {
            Resizable panel = Resized(name);
            // A panel with no handles has no size of its own to set.
            if (panel == null || Array.IndexOf(PlayerSizedPanels, name) < 0) return;
            // Clamped whatever the caller asks: 3.0 becomes 2.5 and 0.4 becomes 0.6. Setting Own
            // makes AskedScale and WantedScale use this value instead of the panel it follows.
            panel.Scale = Mathf.Clamp(scale, 0.6f, 2.5f);
            panel.Own = true;
            // Callers pass false during a drag, so a size is only written when the drag ends.
            if (save) SaveScaleOf(panel);
            // Every panel is reapplied, since one panel's asked size feeds the ceiling of the
            // panel sharing its row in CapPanelScales.
            ApplyPanelScales();
        }

        /// Put a panel back at its natural size.
        public void ResetPanelScale(string name, bool save = true)
        {
            Resizable panel = Resized(name);
            if (panel == null || Array.IndexOf(PlayerSizedPanels, name) < 0) return;
            panel.Scale = 1f;
            // The developer bar gives up its own size and its key is removed, so AskedScale takes
            // its size from the panel it follows, or 1 if none. Other panels keep Own unchanged
            // and store 1 explicitly.
            if (name == "devbar")
            {
                panel.Own = false;
                if (save) ForgetKey(DevBarScaleKey);
            }
            else if (save) SaveScale(name, 1f);
            ApplyPanelScales();
        }

        public void ResetPanelScales()
        {
            // Each reset runs its own full apply pass and writes its own key.
            foreach (string name in PlayerSizedPanels) ResetPanelScale(name);
        }

        /// The size a panel is asked for, for the settings dialog to show.
        public float PanelScaleOf(string name)
        {
            Resizable panel = Resized(name);
            // The uncapped size from WantedScale, so the settings dialog shows what was asked even
            // when the room holds the panel smaller; an unknown name reads as 1.
            return panel == null ? 1f : WantedScale(panel);
        }

        /// The size a panel is drawn at right now, after the room has capped it.
        public float ShownPanelScale(string name)
        {
            // Returns Applied as it stands, which can be zero or below before the panel is laid
            // out or after the right column switches; only a name with no panel gives 1.
            // ApplyMenuScales treats a value at or below zero as natural size.
            return Resized(name)?.Applied ?? 1f;
        }

        /// The most a panel may grow to sit flush with its room, for the caption of its
        /// settings row, so the slider can show it has nowhere further to go.
        public float PanelScaleCap(string name)
        {
            // 2.5 matches the upper clamp in SetPanelScale, so a panel with no computed ceiling
            // reports the largest size a slider can reach.
            return Resized(name)?.Cap ?? 2.5f;
        }

        /// Whether the developer bar has been sized by hand, for the settings dialog to
        /// say so under its slider.
        public bool DevBarOwnSize => Resized("devbar")?.Own ?? false;

        /// A panel's resize handle, for the test that drags one the way a mouse does.
        public VisualElement ResizeHandleForTest(string name, int index = 0)
        {
            Resizable panel = Resized(name);
            // Null for an unknown name or an index past the panel's grips.
            return panel == null || index >= panel.Grips.Count
                ? null : panel.Grips[index];
        }

        /// The panel the right column is read under, for the test.
        public string ColumnPanelForTest => ColumnPanel;

        /// The element a panel resizes, so a test can assert the gesture settled on the
        /// right one without depending on how it is reached.
        public VisualElement ResizeTargetForTest(string name) => Resized(name)?.Target;

        /// The size a panel is asked for. One that does not own its size and follows what
        /// another panel is shown at takes that, or its natural size until the other has
        /// been laid out.
        float WantedScale(Resizable panel)
        {
            // Example: a panel without its own size that follows the shown size of a panel drawn
            // at 1.3 returns 1.3. While that panel's Applied is still zero or below, it returns 1
            // instead.
            if (!panel.Own && panel.FollowsShown)
                return Resized(panel.Follows) is { Applied: > 0f } shown ? shown.Applied : 1f;
            return AskedScale(panel);
        }

        /// What a panel is asked for before the room lets it have it: its own, or, where
        /// it does not have one, what the panel it follows asks for.
        float AskedScale(Resizable panel)
        {
            if (!panel.Own)
                return Resized(panel.Follows) is { } followed ? AskedScale(followed) : 1f;
            return panel.Scale;
        }

        /// The panel the right column is read under: the mission or the coach panel,
        /// whichever one the room is sizing.
        string ColumnPanel => tutorial == null ? "mission" : "coach";

        /// Shrink panels until none of them reaches over another or off the screen.
        /// Written down as a ceiling, so it cannot trigger another layout pass: the
        /// scales are then clamped down to it.
        void CapPanelScales()
        {
            Rect screen = hud.contentRect;
            // Written with negation so that NaN sizes, which fail every comparison, also return
            // early before the HUD is laid out.
            if (!(screen.width > 0) || !(screen.height > 0)) return;
            // Forty percent of the HUD's laid-out height, handed to FitScale together with the
            // tray's measured height.
            float safety = 0.4f * hud.layout.height;
            Resizable tray = Resized("tray");
            if (tray != null)
            {
                // The layout rect is measured before the scale transform, so the ceiling is worked
                // from the tray's natural size.
                Rect r = tray.Target.layout;
                if (r.width > 0 && r.height > 0)
                    tray.Cap = SurfaceLayout.FitScale(2.5f, r.width, screen.width,
                        DecorTrayHeight(r.height), safety);
            }
            Resizable column = Resized(ColumnPanel);
            if (column != null && Resized("inspector") is { } inspector && workspace != null)
            {
                // Two panels side by side, sharing the width of the workspace.
                float available = workspace.contentRect.width
                                  - inspector.Target.resolvedStyle.marginLeft;
                // Natural widths of the two panels, again unaffected by their scale transforms.
                float cw = column.Target.layout.width;
                float cp = inspector.Target.layout.width;
                if (cw > 0 && cp > 0 && available > 0)
                {
                    // Each ceiling is worked out with the other panel at its asked size, and this
                    // one free up to 2.5. A larger inspector therefore lowers the column's ceiling
                    // and the reverse, which is why every size change reapplies all panels.
                    column.Cap = SurfaceLayout.ShareRow(2.5f, cw,
                        WantedScale(inspector), cp, available).Item1;
                    inspector.Cap = SurfaceLayout.ShareRow(WantedScale(column), cw,
                        2.5f, cp, available).Item2;
                }
            }
            if (Resized("devbar") is { } devbar)
            {
                // A need of zero or below leaves the developer bar's previous ceiling in place.
                float need = DevBarCompactNeed();
                if (need > 0)
                    devbar.Cap = SurfaceLayout.FitScale(2.5f, need, screen.width, 0, 0);
            }
            if (Resized("dev") is { } dev)
            {
                Rect panel = devPanel.layout;
                // x is NaN before the panel is placed, so no ceiling is written until it is.
                if (panel.width > 0 && !float.IsNaN(panel.x))
                {
                    // Its width against what is left of the screen to its right.
                    float cap = SurfaceLayout.FitScale(2.5f, panel.width,
                        hud.layout.width - panel.x - 8f, 0, 0);
                    // Nor past its room.
                    if (DevPanelRoom() is { } room)
                        cap = Mathf.Min(cap, Mathf.Max(1f,
                            DevPanelFloorRoom(room) / DevPanelFloorNatural()));
                    // The tighter of the width ceiling and the room ceiling. The room term never
                    // drops below 1, while the width term can. Example: room floor 300 against a
                    // natural floor of 200 gives 1.5, so a width ceiling of 2.0 becomes 1.5.
                    dev.Cap = cap;
                }
            }
        }

        void ApplyPanelScales()
        {
            // Nothing has been registered yet, so there is nothing to apply.
            if (resizables.Count == 0) return;
            // In touch mode no ceilings are worked out, every grip is hidden, and every panel is
            // drawn at 1.
            bool normal = !touchActive;
            if (normal) CapPanelScales();
            foreach (Resizable panel in resizables)
            {
                foreach (VisualElement grip in panel.Grips) Show(grip, normal);
                // One panel speaks for the right column, whichever one the room is sizing.
                if (panel.Name is "mission" or "coach")
                {
                    // The pair member the room is not sizing is skipped entirely and keeps its
                    // last Applied.
                    if (panel.Name != ColumnPanel) continue;
                    // When the room switches between mission and coach, Applied is set to -1 so
                    // the unchanged check below cannot match, and the newly sized panel is
                    // restyled even if its old scale equals the new one.
                    if (columnPanelApplied != panel.Name)
                    {
                        columnPanelApplied = panel.Name;
                        panel.Applied = -1f;
                    }
                }
                // Example: a panel wanting 2.0 under a ceiling of 1.6 is drawn at 1.6; in touch
                // mode every panel gets 1.
                float s = normal ? Mathf.Min(WantedScale(panel), panel.Cap) : 1f;
                // Within a thousandth of the applied scale nothing is written, so repeated passes
                // leave the styles alone.
                if (Mathf.Abs(s - panel.Applied) < 0.001f) continue;
                panel.Applied = s;
                VisualElement t = panel.Target;
                // The transform origin is the same Origin corner the drag is anchored to, so the
                // panel grows away from that corner.
                t.style.transformOrigin = new StyleTransformOrigin(
                    new TransformOrigin(Length.Percent(panel.Origin.x * 100f),
                        Length.Percent(panel.Origin.y * 100f), 0));
                t.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f)));
                switch (panel.Name)
                {
                    // Limited to the height of the panel's place, so a long list scrolls
                    // rather than running off the screen.
                    case "mission":
                    case "coach":
                    case "inspector":
                        // Divided by the scale so the drawn height stays within the parent: at
                        // scale 2.0 the limit is 50 percent, which is drawn as 100 percent.
                        t.style.maxHeight = Length.Percent(100f / s);
                        break;
                    case "devbar":
                        // The bar as wide as the screen at any size, its content flush left.
                        t.style.width = Length.Percent(100f / s);
                        t.style.alignSelf = Align.FlexStart;
                        break;
                }
            }
            // Runs after every panel scale is written and only outside touch mode, before menus
            // read the Applied values just set.
            if (normal) FitDeveloperBar();
            ApplyMenuScales();
            ApplyDialogScales();
            // The band the decor panels push the dock below.
            decorOverTrayApplied = DecorOverTrayHeight;
            // The tray grows downward only: its height change stays behind its top edge,
            // so the dock band is pushed down by how much the tray has grown.
            foreach (Resizable panel in resizables)
            {
                // Layout height is the natural height; NaN or zero means the panel is not laid out
                // yet, so it is skipped.
                float h = panel.Target.layout.height;
                if (float.IsNaN(h) || h <= 0) continue;
                // The extra height the scale adds: a 100 px panel at 1.5 grows 50 px, and at 0.8
                // it shrinks by 20 px.
                float grow = (panel.Applied - 1f) * h;
                switch (panel.Name)
                {
                    case "tray":
                        // Example: growth 50, decor band 20, scale 1.5 gives 80 px of padding. A
                        // tray at 0.8 and 100 px tall gives −20 + 16 = −4, which is held at 0.
                        SetIfChanged(dockRow.style.paddingTop,
                            v => dockRow.style.paddingTop = v,
                            Mathf.Max(0f, grow + decorOverTrayApplied * panel.Applied));
                        break;
                    case "devbar":
                        // A 4 px margin that scales with the bar, plus its growth: a 40 px bar at
                        // 2.0 gets 8 + 40 = 48 px.
                        SetIfChanged(panel.Target.style.marginTop,
                            v => panel.Target.style.marginTop = v,
                            4f * panel.Applied + grow);
                        break;
                }
            }
        }

        /// Set a floating length only when it differs, so the settled layout after a fit
        /// is left alone rather than restyled, even if only by a fraction of a pixel.
        static void SetIfChanged(StyleLength current, Action<StyleLength> set, float value)
        {
            // A write is skipped only when the current style is a concrete length (keyword
            // Undefined) within half a pixel of the value. 80.2 against 80.6 is skipped, while any
            // keyword such as Null or Auto is always overwritten.
            if (current.keyword == StyleKeyword.Undefined
                && Mathf.Abs(current.value.value - value) < 0.5f)
                return;
            set(value);
        }

        /// Give a popup menu the sizing of its parent, scaled from the corner where it
        /// leaves its trigger.
        void InheritSizing(VisualElement menu, string parent, Vector2 origin)
        {
            // The same menu is opened again and again; its entry is worked out once.
            if (menu == null || childMenus.Exists(child => child.Menu == menu)) return;
            // Only the transform origin is set here; ApplyMenuScales writes the scale itself on
            // the next apply pass.
            childMenus.Add(new ChildMenu { Menu = menu, Parent = parent, Origin = origin });
            menu.style.transformOrigin = new StyleTransformOrigin(
                new TransformOrigin(Length.Percent(origin.x * 100f),
                    Length.Percent(origin.y * 100f), 0));
        }

        /// The scale a menu opened from one of the room's own buttons is shown at; a
        /// menu that was not opened that way keeps its natural size.
        public float MenuScale(VisualElement menu)
        {
            ChildMenu child = childMenus.Find(c => c.Menu == menu);
            // A menu that was never registered, or not yet scaled, reads as 1.
            return child is { Applied: > 0f } ? child.Applied : 1f;
        }

        /// Each menu is given the size its parent panel is shown at.
        void ApplyMenuScales()
        {
            foreach (ChildMenu child in childMenus)
            {
                // At phone size a menu is shown at its natural size.
                float s = touchActive ? 1f : ShownPanelScale(child.Parent);
                if (s <= 0f) s = 1f;  // not laid out yet: shown at its natural size
                if (Mathf.Abs(s - child.Applied) < 0.001f) continue;
                child.Applied = s;
                child.Menu.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f)));
            }
        }

        /// The size a child of a resizable panel or the seed-bank popover is scaled with;
        /// at phone size it is shown at its natural size.
        float InheritedScale(string parent)
        {
            if (touchActive || parent == null) return 1f;
            // The seed-bank popover's scale counts only while it is open.
            if (parent == SbParent) return SeedBankOpen ? sbScale : 1f;
            // Of the mission and coach panels, only the one the room is sizing counts.
            if (parent is "mission" or "coach" && parent != ColumnPanel) return 1f;
            // The asked size, not the drawn one, so a dialog is not held back by its panel's room
            // ceiling; ApplyDialogScales caps it against the screen instead.
            return Resized(parent) is { } panel ? AskedScale(panel) : 1f;
        }

        /// The size a panel is asked for, for a dialog parented on it.
        public float PanelScaleSet(string name)
        {
            Resizable panel = Resized(name);
            // Unknown names read as 1.
            return panel == null ? 1f : AskedScale(panel);
        }

        /// Each dialog is given the size its panel is asked for, capped against the dialog
        /// layer, which is the full screen, so it cannot grow off the screen.
        void ApplyDialogScales()
        {
            // Before the dialog layer exists there is no screen to measure against, so nothing is
            // scaled.
            if (dialogLayer == null) return;
            Rect screen = dialogLayer.contentRect;
            foreach (Dialog dialog in dialogs)
            {
                // A dialog with no parent panel keeps whatever scale it already has.
                if (dialog.Parent == null) continue;
                float s = InheritedScale(dialog.Parent);
                Rect box = dialog.Box.layout;
                // Only a dialog grown past its natural size is capped, and never below it.
                if (s > 1f)
                {
                    // An 8 px margin on each side of the screen. Max(1, …) keeps a grown dialog
                    // from being capped below its natural size; Min keeps it from exceeding what
                    // was asked.
                    if (box.width > 0 && box.height > 0 && screen.width > 0 && screen.height > 0)
                        s = Mathf.Min(s, Mathf.Max(1f, SurfaceLayout.FitScale(s,
                            box.width, screen.width - 16f, box.height, screen.height - 16f)));
                    else
                    {
                        // Not laid out yet; shown at its natural size until it can be measured.
                        s = 1f;
                        // One handler is created once and shared by every dialog. It unregisters
                        // itself from whichever box fires it and reruns the whole pass, so each
                        // box that was too early to measure is tried again once.
                        if (dialogLaidOut == null)
                            dialogLaidOut = evt =>
                            {
                                (evt.target as VisualElement)?.UnregisterCallback(dialogLaidOut);
                                ApplyDialogScales();
                            };
                        dialog.Box.RegisterCallback(dialogLaidOut);
                    }
                }
                if (Mathf.Abs(s - dialog.Applied) < 0.001f) continue;
                dialog.Applied = s;
                // A centred origin makes the dialog grow evenly about its middle.
                dialog.Box.style.transformOrigin = new StyleTransformOrigin(
                    new TransformOrigin(Length.Percent(50f), Length.Percent(50f), 0));
                dialog.Box.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f)));
            }
        }

        /// The size a dialog is shown at, for the test that asserts it is parented on the
        /// panel it is given.
        public float DialogScaleForTest(VisualElement box)
        {
            Dialog dialog = dialogs.Find(d => d.Box == box);
            // An unknown box, or one not yet scaled, reads as 1.
            return dialog is { Applied: > 0f } ? dialog.Applied : 1f;
        }

        /// The size the developer panel is drawn at, or its natural size before it is laid out.
        float DevPanelScale => Resized("dev")?.Applied is float s && s > 0f ? s : 1f;

        void BuildRestChip()
        {
            // The chip starts hidden; the surface registered in RegisterRestChip decides when it
            // shows.
            restChip = Box(overlayLayer, "rest-chip", "hidden");
            restChip.name = "rest-chip";
            // The null-conditional makes the button do nothing until BindRest has supplied a rest
            // controller.
            restButton = Btn(restChip, DesktopSitWord, () => rest?.SitOrStand(),
                "rest-button", "w7");
            restButton.name = "rest-sit";
            restButton.tooltip = "Sit down here and look out";
            restHint = Text(restChip, "Press T to stand", "rest-hint");
            restHint.name = "rest-hint";
            // Starts hidden; TickRest switches between the hint and the button.
            restHint.AddToClassList("hidden");
        }

        /// <summary>
        /// Showing is driven by RestChipWanted, and SetShown toggles the chip's hidden class.
        /// </summary>
        Surface RegisterRestChip() => Surfaces.Register(new Surface
        {
            Id = "rest-chip",
            Kind = SurfaceKind.Notice,
            // It belongs to the field: it is gone wherever the world is not.
            Scope = SurfaceScope.Field,
            Attach = SurfaceAttach.Float,
            Layer = SurfaceLayer.Overlay,
            Standing = true,
            Element = restChip,
            Owner = this,
            Wanted = () => RestChipWanted,
            SetShown = shown => Show(restChip, shown),
        });

        /// <summary>
        /// A keyboard is assumed unless the game started on a touch screen; this decides whether
        /// the key hint is offered.
        /// </summary>
        static bool RestHasKey => !InterfaceLayout.StartedOnTouch;
        bool RestSeated => rest != null && rest.Active;

        /// Pin the seated chip centred at the bottom of the safe rect while seated. It is
        /// re-pinned every frame so a change of screen size is followed; the writes are
        /// differenced so a pin already in place writes nothing.
        void PlaceSeatedRest()
        {
            // Nothing is placed unless seated, attached and showing.
            if (!RestSeated || restChip?.parent == null || restChip.ClassListContains("hidden"))
                return;
            float chipWidth = restChip.layout.width;
            Rect screen = restChip.parent.worldBound;
            // A chip or parent not yet laid out has no size to centre with.
            if (float.IsNaN(chipWidth) || chipWidth <= 0 || float.IsNaN(screen.width)) return;
            // On touch the chip keeps to the touch safe rect; otherwise it keeps to the whole
            // parent.
            Rect safe = touchActive ? TouchSafe : screen;
            IStyle s = restChip.style;
            float scale = MenuScale(restChip);
            // Example: parent xMin 0, safe centre 960, chip 200 wide gives left 860.
            float left = safe.center.x - screen.xMin - chipWidth / 2f;
            // The gap below the safe rect plus an 8 px margin scaled like the chip. MenuScale
            // gives 1 unless the chip was registered through InheritSizing.
            float bottom = screen.yMax - safe.yMax + 8f * scale;
            // Divided by the scale so the scaled chip fits the safe width: 800 px at scale 2
            // allows 400.
            float maxWidth = safe.width / scale;
            if (RestStyleDiffers(s.left, left)) s.left = left;
            if (RestStyleDiffers(s.bottom, bottom)) s.bottom = bottom;
            // Placed by left and bottom alone.
            if (s.top.keyword != StyleKeyword.Auto) s.top = StyleKeyword.Auto;
            if (s.right.keyword != StyleKeyword.Auto) s.right = StyleKeyword.Auto;
            if (RestStyleDiffers(s.maxWidth, maxWidth)) s.maxWidth = maxWidth;
        }

        /// The height of the Sit button on a touch screen.
        float RestTouchHeight => Frame5Layout.TiersOf(tabletActive).Primary;

        /// Size the Sit button to the given height. Zero puts it back to its styled size.
        /// Differenced, so a size already set writes nothing.
        void SizeRestButton(float height)
        {
            // Within a quarter pixel of the height last set, nothing is written; restHeightSet
            // holds that height.
            if (Mathf.Abs(height - restHeightSet) < 0.25f) return;
            restHeightSet = height;
            IStyle s = restButton.style;
            if (height <= 0)
            {
                // Null removes the inline values so the stylesheet's own height and corners apply
                // again.
                s.minHeight = StyleKeyword.Null;
                s.borderTopLeftRadius = s.borderTopRightRadius
                    = s.borderBottomLeftRadius = s.borderBottomRightRadius = StyleKeyword.Null;
                return;
            }
            s.minHeight = height;
            // Corners of half the height make a pill: a 48 px button gets 24 px radii.
            s.borderTopLeftRadius = s.borderTopRightRadius
                = s.borderBottomLeftRadius = s.borderBottomRightRadius = height / 2f;
        }

        // Whether a style length is not a set length or is half a pixel or more from the value.
        static bool RestStyleDiffers(StyleLength current, float value)
            => current.keyword == StyleKeyword.Undefined
               ? Mathf.Abs(current.value.value - value) >= 0.5f
               : true;

        bool RestChipWanted
        {
            get
            {
                // Shown while seated until rising, and standing near a seat while the
                // interface is shown.
                if (rest == null) return false;
                // While not walking about, the chip shows in every phase except Rising.
                if (rest.State != RestPhase.Away) return rest.State != RestPhase.Rising;
                // When walking about, it shows only near a seat and only while the player has not
                // hidden the interface.
                return rest.Near != null && !uiHidden;
            }
        }

        void BindRest()
        {
            // Without a camera controller or a rest controller, any earlier binding is left as it
            // was.
            if (bootstrap.CameraController == null) return;
            IRestSit sit = bootstrap.RestSit();
            if (sit == null) return;
            rest = sit;
            rest.Bind(bootstrap);
            // The rest controller gets the HUD's own hit tests and a key gate, so input the
            // interface is using can be withheld from it.
            rest.PointerBlocked = PointerOverInterface;
            rest.ScreenPointBlocked = InterfaceAt;
            rest.KeysAllowed = () => !controller.InterfaceBlocksKeys();
            // Unsubscribe before subscribe so a repeated BindRest cannot stack two
            // RestChanged subscriptions and run its handler twice per event.
            rest.Changed -= RestChanged;
            rest.Changed += RestChanged;
        }

        void UnbindRest()
        {
            if (rest != null) rest.Changed -= RestChanged;
            // Anything still hidden for a rest is restored so unbinding cannot leave the interface
            // invisible.
            if (hiddenForRest.Count > 0) ShowAfterRest();
        }

        public IRestSit Rest => rest;

        /// The controls step back while seated and look out; they come back the moment
        /// the camera stands up.
        void RestChanged()
        {
            // The interface returns as soon as rising begins, not when standing finishes.
            if (rest.Active && rest.State != RestPhase.Rising) HideForRest();
            else if (hiddenForRest.Count > 0) ShowAfterRest();
            dirty = true;
        }

        /// Say what the key does while seated, and what the button does at the spot.
        void TickRest()
        {
            if (restChip == null || rest == null) return;
            bool seated = rest.Active;
            // Seated with a key to stand by, the hint says so; otherwise the button shows.
            bool hint = seated && RestHasKey;
            Show(restHint, hint);
            Show(restButton, !hint);
            // Seated, the button reads "Stand". Otherwise the touch wording is used on touch, and
            // also with a keyboard when standing near a seat while T is currently taken by Tend.
            string word = seated ? "Stand"
                : RestHasKey && (rest.Near == null || controller.TKeyNow != SiteController.TKey.Tend)
                    ? DesktopSitWord : TouchSitWord;
            if (restButton.text != word) restButton.text = word;
            restButton.tooltip = seated
                ? "Stand up (T, or hold a movement key)" : "Sit down here and look out";
            restButton.EnableInClassList("rest-stand", seated);
            // A set height only for an unseated touch layout under Frame5; every other case passes
            // 0, which restores the styled size.
            SizeRestButton(touchActive && Frame5 && !seated ? RestTouchHeight : 0);
            restChip.EnableInClassList("seated", seated);
            // The pointer class is applied only while the hint is showing and the pointer is over
            // the hint itself.
            restChip.EnableInClassList("rest-pointer", hint && PointerOverRestHint());
            // Opening a dialog stands the camera up.
            if (seated && rest.State != RestPhase.Rising && DialogOpen)
                rest.Stand();
            // A hidden chip is neither made pickable nor raised.
            if (restChip.ClassListContains("hidden")) return;
            SetPicking(restChip);
            // Raised every frame so siblings added to the overlay later cannot cover it.
            restChip.BringToFront();
            // Panels shown again while seated are hidden on the next scan.
            if (hiddenForRest.Count > 0 && Time.unscaledTime >= nextRestScan)
            {
                // Unscaled time keeps advancing while the game is paused, so the rescan still runs
                // at most every 0.2 s then.
                nextRestScan = Time.unscaledTime + 0.2f;
                // Hide skips anything already hidden, so repeated scans add only newly shown
                // elements and never record the same element twice.
                HideForRest();
            }
        }

        /// Is the pointer over the hint's own box? The hint is a label, so it exempts
        /// itself from hit testing, and the device is asked where it is directly.
        bool PointerOverRestHint()
        {
            UnityEngine.InputSystem.Mouse mouse = MInput.Current;
            IPanel panel = restHint.panel;
            if (mouse == null || panel == null) return false;
            // The device's y runs up from the bottom of the screen while the panel's runs down
            // from the top, so y is flipped before converting.
            Vector2 screen = mouse.position.ReadValue();
            return restHint.worldBound.Contains(RuntimePanelUtils.ScreenToPanel(panel,
                new Vector2(screen.x, Screen.height - screen.y)));
        }

        /// A free look interacts with a landscape, not a panel, so the view is kept
        /// clear. Only the elements that were showing are remembered, to be restored.
        void HideForRest()
        {
            foreach (VisualElement element in InterfacePanels()) Hide(element);
            // Every other document is hidden whole.
            foreach (UIDocument doc
                     in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                // The HUD's own document is skipped because its panels are handled one by one
                // above, which keeps the rest chip visible.
                if (doc == document) continue;
                VisualElement visual = doc.rootVisualElement;
                if (visual != null) Hide(visual);
            }
            SiteController.HideHover = true;

            void Hide(VisualElement element)
            {
                // The chip and the layer holding it are never hidden, so the way to stand stays on
                // screen.
                if (element == restChip || element == overlayLayer) return;
                // Elements already hidden are not recorded, so ShowAfterRest cannot reveal
                // anything that was hidden for another reason.
                if (element.style.visibility == Visibility.Hidden) return;
                element.style.visibility = Visibility.Hidden;
                hiddenForRest.Add(element);
            }
        }

        void ShowAfterRest()
        {
            foreach (VisualElement element in hiddenForRest)
                element.style.visibility = StyleKeyword.Null;
            hiddenForRest.Clear();
            // Hover stays hidden only if the player has hidden the interface.
            SiteController.HideHover = uiHidden;
        }

        /// Is the element actually drawn: in a panel, displayed, and not hidden with an
        /// ancestor? Visibility hides a whole subtree, so tests must ask upward too.
        static bool ShownWithAncestors(VisualElement element)
        {
            // A detached element is never drawn.
            if (element?.panel == null) return false;
            // Walks up to the root; any ancestor with the hidden class, display None, or
            // visibility Hidden hides the element.
            for (VisualElement e = element; e != null; e = e.parent)
                if (e.ClassListContains("hidden")
                    || e.resolvedStyle.display == DisplayStyle.None
                    || e.resolvedStyle.visibility == Visibility.Hidden)
                    return false;
            return true;
        }

        public bool RestChipShownForTest => ShownWithAncestors(restChip);
        public VisualElement RestChipForTest => restChip;
        public Button RestButtonForTest => restButton;
        public Label RestHintForTest => restHint;
        public bool RestHintShownForTest => ShownWithAncestors(restHint);
        public int HiddenForRestForTest => hiddenForRest.Count;

        /// <summary>
        /// The touch strip in touch mode, the desk strip otherwise; either may be null before it is
        /// built.
        /// </summary>
        Hud.RibbonStrip ShownRibbonStrip => touchActive ? touchRibbon : deskRibbon;
        public bool RibbonStripShown
        {
            get
            {
                RibbonStrip strip = ShownRibbonStrip;
                // Both the strip and its controls must be free of the hidden class.
                return strip != null && !strip.Root.ClassListContains("hidden")
                                       && !strip.Controls.ClassListContains("hidden");
            }
        }
        public Button RibbonTieButton
        {
            get
            {
                RibbonStrip strip = ShownRibbonStrip;
                // Null when there is no strip, the strip is hidden, or the tie button is hidden.
                return strip == null || strip.Root.ClassListContains("hidden")
                                     || strip.Tie.ClassListContains("hidden") ? null : strip.Tie;
            }
        }
        public TextField RibbonNameField => ShownRibbonStrip?.Name;
        public Button RibbonSwatch(string color)
        {
            RibbonStrip strip = ShownRibbonStrip;
            // The swatch is matched by the colour name held in Item1.
            return strip == null ? null : strip.Swatches.FirstOrDefault(s => s.Item1 == color).Item2;
        }
        /// <summary>
        /// Any style other than "lei" returns the cloth button.
        /// </summary>
        public Button RibbonStyleButton(string style) =>
            style == "lei" ? ShownRibbonStrip?.Lei : ShownRibbonStrip?.Cloth;
    }
}
