/*
 * Reapplies the usual render scale whenever the graphics window's pixel size changes. The watcher
 * is created once after the first scene loads, seeded with the current size, and kept across scene
 * loads. From then on, each frame compares the screen size with the last one it handled and calls
 * SiteBootstrap.ApplyUsualRenderScale only on a real change.
 */
using Torlavex.UI;
using UnityEngine;

namespace Torlavex.World
{
    // The render size is relative, so when the graphics window changes size it has to be applied
    // again at the new size. This happens only when the size really differs.
    public sealed class RenderScaleWatch : MonoBehaviour
    {
        Vector2Int size;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // The watcher is created only in play mode on the integrated desktop tier, with a
            // positive pixel budget and no fixed canvas active.
            if (!Application.isPlaying || !QualityTier.IntegratedDesktop || QualityTier.PixelBudget <= 0f
            || FixedCanvas.Active) return;
            const string name = "Render scale watch";
            GameObject host = new GameObject(name);
            DontDestroyOnLoad(host);
            // Seeding with the size at install time means the first Update does not reapply a
            // scale that is already correct.
            host.AddComponent<RenderScaleWatch>().size = new Vector2Int(Screen.width, Screen.height);
        }

        void Update()
        {
            Vector2Int now = new Vector2Int(Screen.width, Screen.height);
            // A zero or negative size, such as from a minimized window, is ignored and not stored,
            // so restoring the earlier size triggers nothing.
            if (now == size || now.x <= 0 || now.y <= 0) return;
            size = now;
            SiteBootstrap.ApplyUsualRenderScale();
        }
    }
}
