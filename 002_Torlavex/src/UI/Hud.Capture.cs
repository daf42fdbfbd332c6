/*
 * Builds the screenshot and recording controls and the cancel bands on job badges. AddCancelBand
 * inserts a hidden band whose cancel marks the HUD dirty. ShowCancelBand reveals or hides it and
 * refits only when revealing, and FitVerbBand and FitSlotBands size bands to the current layout
 * tiers. CancelPlantings cancels running plant jobs for one species. BuildFeedbackGroup builds the
 * feedback button, the capture menu, the region-capture layer and the outline on the overlay
 * layer, and ShowCaptureMenu opens or closes the menu, refusing to close during a recording.
 */
using System;
using System.IO.Compression;
using System.Linq;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Torlavex.UI
{
    public sealed partial class Hud
    {
        /// <summary>A cancel band inside a cell: cancelling runs the action and marks the
        /// HUD dirty. <paramref name="under"/> pins insertion just before that sibling when it
        /// belongs to the cell; otherwise the band is appended.</summary>
        CancelBand AddCancelBand(VisualElement cell, VisualElement? under, string name, Action cancel)
        {
            // The action is wrapped so dirty is always set afterwards, which forces a repaint on
            // the next LateUpdate refresh.
            var band = new CancelBand(name, () => { cancel(); dirty = true; });
            AcceptShiftClick(band);
            band.AddToClassList("hidden");
            // If under is null or sits in another cell, the band goes at index childCount, the
            // end.
            cell.Insert(under != null && under.parent == cell ? cell.IndexOf(under) : cell.childCount, band);
            return band;
        }

        /// <summary>Reveal or hide one cancel band: only the revealing edge refits it.</summary>
        static void ShowCancelBand(CancelBand? band, bool running)
        {
            if (band == null) return;
            // Visibility is read from the hidden class; a call matching the current state does
            // nothing, so repeated calls are cheap.
            bool shown = !band.ClassListContains("hidden");
            if (running == shown) return;
            Show(band, running);
            // Refit runs only on the revealing edge, never while hiding or staying shown.
            if (running) band.Refit();
        }

        void CancelPlantings(string? species)
        {
            // The destructive feedback fires even when the guard below returns without cancelling
            // anything.
            Feedback.Raise(Feedback.Kind.Destructive);
            if (species == null || controller?.Jobs == null) return;
            // One server time is read, so every handle is judged against the same instant.
            long now = controller.ServerNowMs;
            // Matching handles are copied to a list first, so cancelling does not run while
            // Handles is being enumerated.
            foreach (var h in controller.Jobs.Handles
                         .Where(h => h.Verb == JobVerb.Plant && h.Plants(species) && h.RunningAt(now)).ToList())
                controller.CancelJob(h.Id);
        }

        /// <summary>The holding badge's cancel band, fitted to the disc with the gap down to
        /// the verb word below it.</summary>
        void FitVerbBand(FrameCell cell, Rect disc, Rect? word)
        {
            if (cell.Cancel == null) return;
            var t = Frame5Layout.TiersOf(tabletActive);
            // The gap is the distance from the disc's bottom to the word's bottom, floored at
            // zero, or zero with no word. A disc ending at y=40 with the word ending at 52 gives
            // 12.
            float gap = word is { } w ? Mathf.Max(0f, w.yMax - disc.yMax) : 0;
            cell.Cancel.Fit(new Rect(0, 0, disc.width, disc.height), true,
                gap, t.Touch, t.Badge, t.Label, t.Least);
        }

        void FitSlotBands()
        {
            // Slot bands use the tablet or phone slot size, placed at the origin.
            var g = tabletActive ? Frame5Layout.Tablet : Frame5Layout.Phone;
            var t = Frame5Layout.TiersOf(tabletActive);
            foreach (var c in frSlotCells)
                c.Cancel?.Fit(new Rect(0, 0, g.SlotWidth, g.SlotHeight), false, 0, t.Touch, t.Badge, t.Label, t.Least, 3f);
        }

        /// <summary>Test door: the capture pulldown's state.</summary>
        public bool CaptureMenuOpen => captureMenu != null && !captureMenu.ClassListContains("hidden");

        /// <summary>Test door: whether the interface is currently hidden.</summary>
        public bool InterfaceHiddenForCapture => uiHidden;

        public void SetInterfaceHiddenForTest(bool hidden)
            => SetInterfaceHidden(hidden);

        /// <summary>Screenshot mode: a bare frame of the live world, with the interface
        /// hidden and <see cref="worldOnly"/> set. Idempotent.</summary>
        public void SetWorldOnlyForCapture()
        {
            // worldOnly is set before hiding. If the interface is already hidden, it is only
            // re-applied, so calling this twice ends in the same state.
            worldOnly = true;
            if (uiHidden) ApplyInterfaceHidden();
            else SetInterfaceHidden(true);
        }

        /// <summary>Test door: true only when the interface is hidden AND screenshot mode is
        /// on.</summary>
        public bool WorldOnlyForCapture => worldOnly && uiHidden;

        /// <summary>Test door: area-capture overlay armed.</summary>
        public bool CaptureSelecting => selecting != CapturePurpose.None;

        /// <summary>Test door: the chosen overlay region.</summary>
        public Rect? CaptureRegion => region;

        /// <summary>The most recent diagnostic capture's absolute PNG path.</summary>
        public string? LastCapturePath { get; private set; }

        /// <summary>The capture menu's status text, or null before Build.</summary>
        public string? CaptureStatusText => captureStatus?.text;

        /// <summary>The popup menu itself, or null before Build.</summary>
        public VisualElement? CaptureMenuElement => captureMenu;

        /// <summary>The region-capture overlay layer, or null before Build.</summary>
        public VisualElement? CaptureRegionLayer => regionLayer;

        void BuildFeedbackGroup(VisualElement bar)
        {
            feedbackGroup = Box(bar, "feedback-group");
            Btn(feedbackGroup, "Give Feedback / Report Bugs", OpenFeedback, "feedback-button", "feedback-open", "w6")
                .tooltip = "Feedback and bug reports";
            captureMenuToggle = Btn(feedbackGroup, "Screenshot / Recording",
                () => ShowCaptureMenu(!CaptureMenuOpen), "feedback-button", "capture-menu-toggle", "w6");
            captureMenuToggle.tooltip = "Screenshots and videos";

            // A menu owns its pixels: its own layer, not stacked on the toggle.
            captureMenu = Box(overlayLayer, "capture-menu", "hidden");
            InheritSizing(captureMenu, "devbar", new Vector2(0, 1));
            // Position picking lets the menu take pointer presses instead of passing them to the
            // world.
            captureMenu.pickingMode = PickingMode.Position;

            var row = Box(captureMenu, "capture-menu-row");
            BuildSendButtons(row);
            hideUiButton = Btn(row, "Hide UI", () => SetInterfaceHidden(!uiHidden),
                "capture-button", "capture-hide-ui", "w6");
            hideUiButton.tooltip = "Hide panels";
            cameraButton = Btn(row, "", () => CaptureClicked(CapturePurpose.Screenshot),
                "capture-button", "capture-icon-button", "capture-camera");
            cameraButton.tooltip = "Screenshot (Shift: area)";
            cameraButton.Add(CameraIcon(SolderaApproachMeters));
            recordButton = Btn(row, "", () => CaptureClicked(CapturePurpose.Recording),
                "capture-button", "capture-icon-button", "capture-record");
            recordButton.tooltip = "Record (Shift: area): max 2 min";
            recordIcon = RecordIcon(SolderaApproachMeters);
            recordButton.Add(recordIcon);
            recordTime = Text(recordButton, "", "capture-record-time", "mono");
            // The press's own shift bit picks area capture; read it on the trickle-down.
            foreach (var b in new[] { cameraButton, recordButton })
                b.RegisterCallback<PointerDownEvent>(e => shiftPress = e.shiftKey, TrickleDown.TrickleDown);
            // The Files button opens the captures folder directly.
            filesButton = Btn(row, "Files…", Captures.OpenFolder, "capture-button", "capture-files", "w6");
            filesButton.tooltip = "Open captures folder";
            CloseX(row, "capture-menu-close", () => ShowCaptureMenu(false), "capture-menu-x");

            captureStatus = Text(captureMenu, "", "capture-status", "hidden");

            // Region-capture overlay: a full-screen pointer surface while armed,
            // with the rectangle inside it.
            regionLayer = Box(overlayLayer, "capture-region-layer", "hidden");
            // While armed, this full-screen layer takes every pointer event, so drags define the
            // region rather than reaching the world.
            regionLayer.pickingMode = PickingMode.Position;
            regionBox = Box(regionLayer, "capture-region", "hidden");
            regionSize = Text(regionBox, "", "capture-region-size", "mono");
            regionHint = Text(regionLayer, "", "capture-region-hint");
            // Down, move and up are handled on the layer itself, in the bubble phase.
            regionLayer.RegisterCallback<PointerDownEvent>(RegionPointerDown, TrickleDown.NoTrickleDown);
            regionLayer.RegisterCallback<PointerMoveEvent>(RegionPointerMove, TrickleDown.NoTrickleDown);
            regionLayer.RegisterCallback<PointerUpEvent>(RegionPointerUp, TrickleDown.NoTrickleDown);

            // Persistent post-capture outline. Visual only: never picking.
            regionOutline = Box(overlayLayer, "capture-region-outline", "hidden");
            regionOutline.pickingMode = PickingMode.Ignore;
            // Elements added later draw on top, so the menu is moved last in the overlay layer,
            // above the region layer and the outline.
            captureMenu.BringToFront();
        }

        void ShowCaptureMenu(bool open)
        {
            // Closing while recording would hide the stop button and the timer, which live
            // in this menu.
            if (!open && (Captures.Recording || Captures.Finishing))
            {
                // The close request is dropped and a message is shown instead; opening is never
                // blocked.
                CaptureMessage("Stop the recording first (■).", true);
                return;
            }
            if (!open)
            {
                // Closing abandons a pending region selection.
                CancelRegion();
                // Closing the menu also brings a hidden interface back.
                if (uiHidden) SetInterfaceHidden(false);
            }
            // Opening and closing go through ShowDevSurface; the toggle carries the "open" class,
            // and the menu is placed only when opening.
            ShowDevSurface(captureMenuSurface, captureMenu, open);
            captureMenuToggle.EnableInClassList("open", open);
            if (open) PlaceCaptureMenu();
        }
    }
}
