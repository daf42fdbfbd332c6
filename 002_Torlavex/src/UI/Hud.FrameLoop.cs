/*
 * Runs the overlay's frame loop and its Escape shortcuts. Update does the cheap per-frame work:
 * input and layout tracking, touch fitting, notices and session plumbing. LateUpdate then calls
 * RefreshIfDue, which builds one SiteViewModel at most four times a second, or sooner when dirty
 * is set, and passes it to every panel painter, before the per-frame overlay updates run.
 * AddInterfaceShortcuts binds one Escape action to each ShortcutContext, and
 * InterfaceShortcutContext picks which single context is active.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        void Update()
        {
            using (PerfMarkers.HudUpdate.Auto())
            {
            PlayerPicture.Poll();
            // The hook is called every frame before the controller check, so it must already be
            // assigned; it is told whether the seed bank is open.
            FieldHooks.PauseLife!(SeedBankOpen);
            // This is set ahead of the controller check, so the flag stays current even while no
            // controller exists.
            WorldCovered = SeedBankOpen || RoomOpen;
            // Without a controller only the poll, the pause hook and the cover flag run;
            // everything below reads the controller.
            if (controller == null) return;
            TickGlass();
            TickSandstone();

            InterfaceLayout.Refresh();
            // ApplyLayout runs only when the touch or tablet reading from Refresh differs from the
            // cached touchActive or tabletActive flag, not on every frame.
            if (InterfaceLayout.Touch != touchActive || InterfaceLayout.Tablet != tabletActive) ApplyLayout();
            if (touchActive)
            {
                FitTouch();
                FitKeyboard();
                TickRazeArmed();
            }

            ApplyPanelScales();
            TickActionToast();
            TickFailureNotice();
            RefreshFrame5Brush();
            TickUpdateNotice();
            TickSlowNotice();
            TickSkillsAside();
            TickPackDetail();
            TickGraphicsMap();
            // PlaceStacks runs here and again in LateUpdate after any refresh, so it runs twice
            // per frame.
            PlaceStacks();
            ReadInputModality();
            Tooltips();
            FrameStats.Tick(Time.unscaledDeltaTime);
            TickReports();
            // While connected, the live client is handed each frame to the outbox, the perf hook
            // and the error report, and the server version is checked.
            var session = controller.Session;
            if (session != null && session.Connected)
            {
                FeedbackOutbox.Tick(session.Client, session.Stopping);
                FieldHooks.PerfUse!(session.Client);
                ErrorReport.Use(session.Client);
                ServerVersionNotice.Consider();
            }
            else if (FeedbackOutbox.Destination(controller.Session?.Client) !=
                     controller.Session?.Client?.BaseUrl)
            {
                // When not connected, the outbox is ticked only if its destination differs from
                // the client's base URL (either may be null with no session), using the session's
                // stopping token or, failing that, this component's destroy token.
                FeedbackOutbox.Tick(controller.Session?.Client,
                    controller.Session?.Stopping ?? destroyCancellationToken);
            }

            UpdateDeveloperBar();
            brandButton.tooltip = BrandLabel();
            if (bootstrap.CameraController != null)
                compass.SetCamera(bootstrap.CameraController.transform.rotation);
            TickFollowPortrait();
            TickRest();
            TickStartMapChoice();
            TickWelcome();
            TickCoach();
            TickGrowthFreeze();
            DismissDevMenusOnOutsidePress();
            var m = MouseInput.Current;
            // A left or right press that lands off the interface while no dialog is open blurs
            // whatever element holds UI focus.
            if (m != null && (m.leftButton.wasPressedThisFrame || m.rightButton.wasPressedThisFrame)
                && !DialogOpen && !PointerOverInterface())
                root.panel?.focusController?.focusedElement?.Blur();
            ReleasePointerFocus();
            if (SeedBankOpen)
            {
                ScaleSeedBank();
                DropdownMenus.SeedBankSize(root, sbScale);
            }
            // Only the topmost dialog, the last in the list, gets a per-frame tick, and only if it
            // has one.
            if (DialogOpen) dialogs[^1].Tick?.Invoke();
            }
        }

        /// The one per-frame refresh (debug overlay's view of it).
        public double LastRefreshMs { get; private set; }

        /// <summary>
        /// Throttled: it paints when dirty or when 0.25 s have passed. For example, a refresh at
        /// t=10.0 sets the next one for 10.25, so a clean frame at 10.1 only moves the decor
        /// cursor.
        /// </summary>
        void RefreshIfDue()
        {
            MoveDecorLightCursor();
            if (!dirty && Time.unscaledTime < nextRefresh) return;
            // dirty is cleared before painting, so a painter that sets it again during this
            // refresh causes another pass on the next frame.
            dirty = false;
            nextRefresh = Time.unscaledTime + 0.25f;
            using (PerfMarkers.HudRefresh.Auto())
            {
            var sw = Stopwatch.StartNew();
            UiFonts.NormalizeButtons(root);
            SiteViewModel vm;
            using (PerfMarkers.HudViewModel.Auto())
                vm = current = SiteViewModel.Build(controller!);

            using (PerfMarkers.HudPanels.Auto())
            {
                using (PerfMarkers.Load("HudCoach").Auto()) RefreshCoach(vm);
                RefreshDecor();
                RefreshCalendar();
                // Touch layouts get the phone painters; the desktop painters run only in SiteMode.
                if (touchActive)
                {
                    using (PerfMarkers.Load("HudPhone").Auto())
                    {
                        RefreshPhone(vm);
                        ApplyTutorialPhone();
                        HideSelectFloating();
                        RefreshBox(vm.SelectThenAct);
                        RefreshFollowChipTouch(vm);
                    }
                }
                else
                {
                    if (SiteMode) using (PerfMarkers.Load("HudMission").Auto()) RefreshMission(vm);
                    if (SiteMode) using (PerfMarkers.Load("HudInspector").Auto()) RefreshInspector(vm);
                    if (SiteMode) using (PerfMarkers.Load("HudDock").Auto()) RefreshDock(vm);
                    if (SiteMode) using (PerfMarkers.Load("HudSelect").Auto()) RefreshSelect(vm);
                    if (SiteMode) using (PerfMarkers.Load("HudTutorialTools").Auto()) ApplyTutorialTools();
                    if (SiteMode) using (PerfMarkers.Load("HudProgressLoops").Auto()) RefreshProgressLoops(vm);
                }
                // Problem and tool-card painting runs in both layouts.
                RefreshProblem(vm);
                RefreshToolCards(vm);
            }
            // The diagnostics text is only computed while its panel is visible.
            if (!diagnostics.ClassListContains("hidden")) diagnosticsText.text = DiagnosticsText();
            using (PerfMarkers.HudDevPanel.Auto())
            {
                RefreshDevPanel();
                RefreshOpenDialogs();
            }

            // The timing covers button normalisation through dialog refresh; the cursor move and
            // the throttle check are outside it.
            LastRefreshMs = sw.Elapsed.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Order per frame: take image loads, run the throttled refresh, place stacks, then run the
        /// per-frame overlay updates.
        /// </summary>
        void LateUpdate()
        {
            if (controller == null) return;
            TakeImageLoads();
            RefreshIfDue();
            PlaceStacks();
            using (PerfMarkers.HudLate.Auto())
            {
            using (PerfMarkers.HudPointer.Auto()) UpdatePointerFeedback();
            UpdateDecorWallOverlays();
            UpdateJobBars();
            UpdateTouchStick();
            UpdatePouchShakes();
            UpdateTutorialMarkers();
            UpdateTendView();
            UpdateFocusArrow();
            UpdatePhoto();
            UpdateGestureIntro();
            TickProgressLoops();
            // A dropdown found this frame is recorded, and DropdownMenus.Adopt is given the root.
            dropdownMenuWasOpen = DropdownMenuOpen();
            if (dropdownMenuWasOpen) DropdownMenus.Adopt(root);
            UpdateFocusRing();
            LayoutLoopProbe.Tick();
            }
        }

        /// <summary>
        /// Every binding is Escape under its own context, except the shortcut sheet, which closes
        /// on Shift+Slash and only while that sheet is the top dialog.
        /// </summary>
        public static void AddInterfaceShortcuts(ShortcutMap map, Hud hud)
        {
            map.Add("filter-menu-close", "Esc", new[] { ShortcutContext.FilterMenu },
                _ => hud.CloseFilterMenu(), Key.Escape);
            map.Add("dialog-close", "Esc", new[] { ShortcutContext.Dialog },
                _ => hud.CloseTopDialog(), Key.Escape);
            map.Add(new ShortcutBinding
            {
                Id = "shortcut-sheet-close",
                Label = "?",
                Contexts = new[] { ShortcutContext.Dialog },
                Keys = new[] { Key.Slash },
                Shift = ShiftUse.With,
                Enabled = () => hud.ShortcutSheetOnTop,
                Run = _ => hud.CloseDialog(hud.shortcutSheet)
            });
            map.Add("accession-history-close", "Esc", new[] { ShortcutContext.SeedBankHistory },
                _ => hud.CloseAccessionHistory(), Key.Escape);
            map.Add("capture-cancel", "Esc", new[] { ShortcutContext.Capture },
                _ => hud.CancelRegion(), Key.Escape);
            map.Add("timelapse-overlay-close", "Esc", new[] { ShortcutContext.TimelapseOverlay },
                _ => hud.TimelapseListBack(), Key.Escape);
            map.Add("dev-menu-close", "Esc", new[] { ShortcutContext.DevMenu },
                _ => hud.CloseDevMenus(), Key.Escape);
            map.Add("way-out-planet", "Esc", new[] { ShortcutContext.Globe },
                _ => hud.CloseTopWayOut(), Key.Escape);
            map.Add("show-interface", "Esc", new[] { ShortcutContext.HiddenInterface },
                _ => hud.SetInterfaceHidden(false), Key.Escape);
        }

        /// <summary>
        /// First match wins: the quit question outranks capture, timelapse, dev menu, filter menu,
        /// seed-bank history and plain dialogs. With both a dev menu and a filter menu open,
        /// DevMenu is returned. null means no interface context applies.
        /// </summary>
        ShortcutContext? InterfaceShortcutContext()
        {
            if (QuitQuestionOpen) return ShortcutContext.Dialog;
            if (CaptureSelecting) return ShortcutContext.Capture;
            if (TimelapseOverlayOpen) return ShortcutContext.TimelapseOverlay;
            if (DevMenuOpen) return ShortcutContext.DevMenu;
            if (FilterMenuOpen) return ShortcutContext.FilterMenu;
            // Accession history counts only when a dialog is also open; otherwise it falls through
            // to the plain dialog test.
            if (DialogOpen && AccessionHistoryOpen) return ShortcutContext.SeedBankHistory;
            return DialogOpen ? ShortcutContext.Dialog : null;
        }

        /// <summary>
        /// An open dropdown is detected by any element with the unity-base-dropdown class in the
        /// panel tree; a root not attached to a panel reads as false.
        /// </summary>
        bool DropdownMenuOpen()
            => root.panel?.visualTree.Q(null, "unity-base-dropdown") != null;
    }
}
