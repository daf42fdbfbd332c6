/*
 * Runs the developer-surfaces step as a coroutine: it checks that developer tools are on, closes
 * open menus, and saves the simulated profile, forced layout kind and dev bar scale. For each size
 * in DevSurfaceSizes it runs a normal pass and a largest-bar pass, resets the layout each time and
 * waits six frames. It then passes AtSize a scale that fits the screen, and AtSize runs
 * DevSurfaceAt. The saved state is restored at the end.
 */
using System.Collections;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.Play;

public sealed partial class PlayerSelfTest : MonoBehaviour
{
    /// <summary>
    /// The developer surfaces at every reference size, once with the dev bar
    /// at its configured scale and once at its largest. Each size is shown
    /// scaled down to fit the real screen. The layout the test found is
    /// restored at the end.
    /// </summary>
    private IEnumerator DevSurfaces()
    {
        Hud hud = bootstrap.Interface;
        // Touch play or a missing HUD skips the step silently. Missing developer tools, by
        // contrast, is reported through Check.
        if (playTouch || hud == null)
            yield break;
        if (bootstrap.Controller?.DeveloperToolsEnabled != true)
        {
            Check(false, "surfaces: the Dev step needs developer tools (a server with WORLD_DEBUG=1)");
            yield break;
        }
        if (hud.FilterMenuOpen)
            hud.CloseFilterMenu();
        if (hud.DevPanelOpen)
            hud.DevPanelOpen = false;
        // Virtual devices are added only when none are held yet, so later steps reuse them.
        mouse ??= InputSystem.AddDevice<Mouse>();
        keyboard ??= InputSystem.AddDevice<Keyboard>();

        // These three values are what the final block restores.
        InterfaceLayout.Profile? profile = InterfaceLayout.Simulated;
        InterfaceLayout.Kind? kind = InterfaceLayout.Forced;
        bool ownDevBar = hud.DevBarOwnSize;
        var devBar = hud.PanelScaleOf("devbar");
        // Puts the dev bar back at the scale it had, when it had one of its own.
        static void Ensure(Hud hud, bool own, float scale) { if (own) hud.SetPanelScale("devbar", scale, false); else hud.ResetPanelScale("devbar", false); }

        (int width, int height)[] targets = DevSurfaceSizes;
        for (int index = 0; index < targets.Length; index++)
        {
            (int width, int height) = targets[index];
            bool[] passes = { false, true };
            for (int pass = 0; pass < passes.Length; pass++)
            {
                bool largest = passes[pass];
                InterfaceLayout.Simulate(null);
                // ownSized takes the config's values away for the measured
                // rect, so it has to come back for every resize
                InterfaceLayout.Force(InterfaceLayout.Kind.Desktop);
                if (largest)
                    hud.SetPanelScale("devbar", 2.5f, save: false);
                else
                    Ensure(hud, ownDevBar, devBar);
                hud.ForceRefresh();
                yield return Frames(6);

                // The scale never goes above 1. For example, a 1920x1080 screen showing 2560x1440
                // gets min(0.75, 0.75) = 0.75.
                float scale = Mathf.Min(1f, Mathf.Min((float)Screen.width / width, (float)Screen.height / height));
                yield return AtSize(width, height, scale, () => DevSurfacesAtSize($"{width}x{height}", largest));
            }
        }
        // The restore runs only when every pass has finished.
        InterfaceLayout.Simulate(profile);
        InterfaceLayout.Force(kind);
        Ensure(hud, ownDevBar, devBar);
        hud.ForceRefresh();
        yield return Frames(6);
    }
}
