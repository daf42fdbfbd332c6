/*
 * Keeps one health value per yard cell and per block, where a block's value is the mean of the
 * yard cells listed for it, and passes each changed value once to the field. SetYard is the only
 * write path: it stores the cell, publishes it through Show, then recomputes every block that
 * holds that cell. For builds an instance only when the site has degraded yard to show; otherwise
 * it resets the shader globals and returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Torlavex.World;

namespace Torlavex.Live
{
    /// <summary>The ground under the live yard: one number per occupied cell, painted into a
    /// texture the far ground reads. Each block shows the average of the yard cells it holds,
    /// so a lot reads dead or prime as a whole.</summary>
    public sealed partial class GroundHealth : IDisposable
    {
        /// <summary>
        /// Each yard cell's own health; SetYard ignores any index that is not already a key here.
        /// </summary>
        readonly Dictionary<string, float> yard;
        /// <summary>
        /// Block index to the yard cells averaged into that block.
        /// </summary>
        readonly Dictionary<string, string[]> stripYard;
        /// <summary>
        /// Yard cell to every block containing it, so one change reaches each of those blocks.
        /// </summary>
        readonly Dictionary<string, string[]> yardStrip;
        /// <summary>
        /// Last value published per index, cell or block, which Has and the indexer read.
        /// </summary>
        readonly Dictionary<string, float> shown;

        public RestorationField Field { get; }

        /// <summary>How many patches the field has been asked to show.</summary>
        public int Writes { get; private set; }

        /// <summary>The yard's ground, if there is any to show and it starts with some to show;
        /// otherwise the field is unbound and there is none.</summary>
        public static GroundHealth For(SiteData site, Ground.GroundProfile profile)
        {
            if (site != null && profile != null && profile.ground.degradedYard > 0
                && profile.siteId == site.siteId && site.ProjectCells.Any(Play.SoilValue.BarePlantable))
                return new GroundHealth(site, true);
            BindNone();
            return null;
        }

        /// <summary>No field: every cell the far ground had looked poorly comes back to full.</summary>
        public static void BindNone()
        {
            Shader.SetGlobalTexture("_GroundHealthField", Texture2D.blackTexture);
            Shader.SetGlobalVector("_GroundHealthArea", Vector4.zero);
        }

        /// <summary>
        /// The yard is every bare plantable project cell; the blocks are the cells bordering it,
        /// each averaging the yard cells beside it. Every yard cell starts at nothing, shown at
        /// once when <paramref name="show"/> is set.
        /// </summary>
        GroundHealth(SiteData site, bool show)
        {
            yard = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (var cell in site.ProjectCells)
                if (Play.SoilValue.BarePlantable(cell)) yard[cell.index] = 0f;
            var strips = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var cell in site.ProjectCells)
            {
                if (!yard.ContainsKey(cell.index) || cell.neighbors == null) continue;
                foreach (var next in cell.neighbors)
                {
                    if (next == null || yard.ContainsKey(next)) continue;
                    if (!strips.TryGetValue(next, out var members)) strips[next] = members = new List<string>();
                    members.Add(cell.index);
                }
            }
            stripYard = strips.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.Ordinal);
            yardStrip = strips.SelectMany(pair => pair.Value.Select(inner => (inner, block: pair.Key)))
                .GroupBy(pair => pair.inner, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Select(pair => pair.block).ToArray(), StringComparer.Ordinal);
            shown = new Dictionary<string, float>(StringComparer.Ordinal);
            Field = RestorationField.Named(site, "_GroundHealthField", "_GroundHealthArea", null);
            if (!show) return;
            foreach (var index in yard.Keys) Show(index, 0f);
            foreach (var block in stripYard.Keys) Show(block, 0f);
        }

        public bool Has(string index) => shown.ContainsKey(index);

        /// <summary>
        /// -1 marks an index never shown, below anything OfLook can yield.
        /// </summary>
        public float this[string index] => shown.TryGetValue(index, out var value) ? value : -1;

        /// <summary>One yard cell's own condition, and the average of every block it
        /// belongs to.</summary>
        public void SetYard(string index, float health)
        {
            // An unknown cell or an unchanged value leaves every block as it was.
            if (!yard.TryGetValue(index, out var was) || was == health) return;
            yard[index] = health;
            Show(index, health);
            if (!yardStrip.TryGetValue(index, out var blocks)) return;
            foreach (var block in blocks)
            {
                var cells = stripYard[block];
                var total = 0f;
                // Rebuilt from all members each time, so cells at 0.2 and 0.8 give their block
                // 0.5.
                foreach (var inner in cells) total += yard[inner];
                Show(block, total / cells.Length);
            }
        }

        void Show(string index, float value)
        {
            // Equal values are skipped, so Writes counts only real changes.
            if (shown.TryGetValue(index, out var was) && was == value) return;
            shown[index] = value;
            ++Writes;
            Field?.SetPresent(index, value);
        }

        /// <summary>A look's condition from its roots (bits 8–10), its layers (bits 11–13) and
        /// its mended flag (bit 7); no roots or no layers read as nothing.</summary>
        public static float OfLook(int look)
        {
            // Three bits each, so roots and layers both range from 0 to 7.
            int roots = (look >> 8) & 7, layers = (look >> 11) & 7;
            if (roots == 0 || layers == 0) return 0;
            // Roots 2, layers 3, not mended gives 0.45 + 0.1 = 0.55; roots 3, layers 2, mended
            // gives 0.9 + 0.05 + 0.1, clamped to 1.
            return Mathf.Clamp01((roots >= 4 ? 1f : roots == 3 ? 0.9f
                : roots == 2 ? 0.45f : 0.2f) + 0.05f * (layers - 1) + ((look & (1 << 7)) != 0 ? 0.1f : 0));
        }

        public void Dispose() => Field?.Dispose();
    }
}
