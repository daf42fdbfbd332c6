/*
 * What the site camera asks the controller (bound in SiteController.Attach): whether the pointer,
 * keys, scroll or a screen point belong to the interface rather than the field, the interface's
 * scale, whether a tree is being moved, when the touch stick shows, where the selected hex and
 * the hex under a point are; and the steps the controller hands to snapshot preparation and to
 * the world overlay.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using Torlavex.UI;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class SiteController
    {
        /// <summary>The pointer is over the interface or a dialog holds it, so the camera leaves it alone.</summary>
        bool CameraPointerBlocked() => PointerOverInterface() || DialogOpen();

        /// <summary>Interface pixels per point, for the camera's gesture distances.</summary>
        float CameraInterfaceScale() => Hud.InterfaceScale();

        /// <summary>Keys go to the interface or a dialog, not to the camera.</summary>
        bool CameraKeysBlocked() => InterfaceBlocksKeys() || DialogOpen();

        /// <summary>A tree is held for moving, so drags move it rather than the view.</summary>
        bool CameraMovingTree() => MoveHeld;

        /// <summary>Space reaches the camera only when no button has focus and the interface does not take keys.</summary>
        bool CameraSpaceAllowed() => !ButtonFocused() && !InterfaceBlocksKeys();

        /// <summary>The flight controls follow the touch layout.</summary>
        bool FlightTouchLayout() => TouchLayout;

        /// <summary>Free flight is the new flight controls on a layout without touch.</summary>
        static bool FreeFlightOn() => FlightControls.On;

        /// <summary>The selected hex's centre in the site frame, or null.</summary>
        Vector2? SelectedCellCenterPoint() => SelectedCell is { } cell ? new Vector2(cell.x, cell.z) : (Vector2?)null;

        /// <summary>A window point the interface covers, or a dialog that does not let it through.</summary>
        bool CameraScreenPointBlocked(Vector2 window) => InterfaceAt(window) || DialogOpen() && !DialogPassesAt(window);

        /// <summary>The touch stick serves touch layouts while no path, move or decor piece takes the finger.</summary>
        bool CameraStickAllowed() => TouchLayout && !PathActive && !MoveHeld && !DecorMode;

        /// <summary>The stick works at every camera height only in decor mode, where the view stays low.</summary>
        bool CameraStickEveryHeight() => DecorMode;

        /// <summary>The stick hides under a dialog or the hex detail.</summary>
        bool CameraStickHidden() => DialogOpen() || FieldHooks.HexDetailOpen?.Invoke() == true;

        /// <summary>A double tap zooms unless it places decor or draws a fence path.</summary>
        bool CameraDoubleTapZooms() => !DecorMode && !PathActive;

        /// <summary>Scroll goes to the interface, a dialog, or a wall's height while it is wheeled.</summary>
        bool CameraScrollBlocked() => PointerOverInterface() || DialogOpen() || decorWallHeightWheeling;

        /// <summary>The centre of the hex under a window point, in the site frame, or null off the site.</summary>
        Vector2? CameraHexCenterAt(Vector2 window) => CellAt(FixedCanvas.Pointer(window)) is { } cell ? new Vector2(cell.x, cell.z) : (Vector2?)null;

        /// <summary>Snapshot step "interface": the per-world summary the HUD reads.</summary>
        void PrepareStep(JObject world) => SiteViewModel.Prepare(world, Site);

        /// <summary>Snapshot step "shade": the kept trees and crown bound the shade reads.</summary>
        void PrepareShade(JObject world) => ForestShade.KeepTrees(world, Site, Catalog);

        /// <summary>The overlay's job items over a confirmed world at a time.</summary>
        IReadOnlyList<ActionJobs.PredictedItem> OverlayJobItems(JObject world, long at) =>
            jobs?.PredictedItems(world, at) ?? Array.Empty<ActionJobs.PredictedItem>();

        /// <summary>The overlay's fold of the walks over a base world.</summary>
        ActionJobs.Run OverlayWalkRun(JObject world) => jobs?.NewRun(world);

        /// <summary>The seeds of a species running jobs have reserved at a time.</summary>
        long OverlayReservedSeedsAt(string species, long at) => jobs?.Reserved(species, at) ?? 0;

        /// <summary>Pins a world while a worker clones it; the returned action unpins it.</summary>
        Action OverlayPinWorld(JObject world)
        {
            var store = Session?.Client?.Sync;
            if (store == null || world == null) return null;
            store.Pin(world);
            return () => store.Unpin(world);
        }
    }
}
