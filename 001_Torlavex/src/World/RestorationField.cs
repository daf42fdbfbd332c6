/*
 * Maintains a per-texel field of hex restoration values and keeps a shader-global texture of it up
 * to date. The constructor rasterizes each cell's boundary into texels. Set and SetPresent record
 * per-hex targets, and Upload steps the fades, writes presence and presence times value into the
 * raw buffer, then runs a separable double box blur around each dirty hex into byte pixels. The
 * bytes are uploaded whole or through a staging texture, and Changed reports the world rectangles
 * touched. The texture exists only after CreateTexture, so prepared instances need that call on
 * the main thread before any Upload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>Hex cells carried as texels. With one texel per unit it covers every project cell and a margin around them.</summary>
    public sealed class RestorationField : IDisposable
    {
        /// <summary>A full fade from nothing to restored takes this long.</summary>
        public const float FadeSeconds = 1.5f;

        /// <summary>
        /// World units per texel; world position x maps to texel (x - min.x) / Texel.
        /// </summary>
        readonly float Texel;
        /// <summary>The two-unit blur radius in texels.</summary>
        readonly int Radius;
        /// <summary>
        /// Shader property IDs under which the texture and its area vector are published globally.
        /// </summary>
        readonly int fieldId, areaId;
        readonly string textureName;
        /// <summary>
        /// Maps a cell's string index to its position n in site.cells, which indexes every per-hex
        /// array.
        /// </summary>
        readonly Dictionary<string, int> numbers = new Dictionary<string, int>();
        /// <summary>
        /// Optional filter asked per candidate texel centre; null accepts every texel inside the
        /// boundary.
        /// </summary>
        readonly Func<SiteData.Cell, Vector2, bool> include;
        /// <summary>
        /// Per texel, the hex number that claimed it, or -1; the first cell to claim a texel keeps
        /// it.
        /// </summary>
        readonly int[] owner;
        /// <summary>
        /// Per hex, the flat texel indices (zi * width + xi) it owns; empty for surroundings or
        /// cells with no texel centres inside.
        /// </summary>
        readonly List<int>[] texels;
        /// <summary>
        /// The last requested value per hex, -1 meaning absent; used to skip repeated settings.
        /// </summary>
        readonly float[] restoration;
        readonly int width, depth;
        readonly Vector2 min;
        /// <summary>
        /// Interleaved two-float buffers of width * depth texels: raw holds unfiltered values,
        /// while scratch and stage alternate as blur intermediates.
        /// </summary>
        readonly float[] raw, scratch, stage;
        /// <summary>The texel bounds of each hex's own texels.</summary>
        readonly RectInt[] bounds;
        /// <summary>The values the shaders sample: two UNorm channels per texel. The filter runs
        /// in floats before them.</summary>
        readonly byte[] pixels;
        /// <summary>
        /// Null until CreateTexture runs, so prepared instances must not upload before then.
        /// </summary>
        Texture2D texture;
        /// <summary>
        /// Hexes awaiting a blur, in order; dirtyQueued mirrors it so a hex is queued at most once.
        /// </summary>
        readonly List<int> dirtyHexes = new List<int>();
        readonly HashSet<int> dirtyQueued = new HashSet<int>();
        /// <summary>
        /// Hexes whose current value has not yet reached its target.
        /// </summary>
        readonly List<int> fading = new List<int>();
        /// <summary>The frame the fades last stepped in, so they advance once per frame unless snapped.</summary>
        int stepFrame = -1;
        /// <summary>
        /// Mirrors whether dirtyHexes is non-empty, so Upload can return early.
        /// </summary>
        bool anyDirty;
        /// <summary>
        /// Makes the next Step jump straight to the targets and lets it run even if a step already
        /// happened this frame.
        /// </summary>
        bool snap;
        /// <summary>Set while every dirty hex is drained at once regardless of the time budget.</summary>
        bool unbudgeted;
        /// <summary>
        /// Per hex, (presence, value): target is where the fade heads, current is where it is now.
        /// </summary>
        readonly Vector2[] target;
        readonly Vector2[] current;
        /// <summary>
        /// The worker running a whole-buffer blur; while set, Upload does nothing but poll it.
        /// </summary>
        Task wholeBlur;
        /// <summary>
        /// How many leading dirtyHexes the running blur covers, removed when it finishes.
        /// </summary>
        int wholeBlurHexes;
        /// <summary>
        /// World rectangles collected during an upload and raised through Changed at its end.
        /// </summary>
        readonly List<Rect> changedAreas = new List<Rect>();
        readonly List<RectInt> uploadRects = new List<RectInt>();
        /// <summary>Updated areas are copied through a staging texture of this size to rectangular
        /// regions of the field; where texture copies are not supported the whole field is applied.</summary>
        const int StageSize = 128;
        /// <summary>
        /// Created on the first partial upload and reused after that; stagingPixels holds its RG16
        /// bytes with a row stride of StageSize * 2.
        /// </summary>
        Texture2D stagingTexture;
        byte[] stagingPixels;

        /// <summary>Marks the texels whose centres fall inside the cell's boundary and that no
        /// earlier cell owns.</summary>
        void Rasterize(SiteData.Cell cell, int n)
        {
            // The boundary's bounding box narrows the scan to texels that could lie inside. Z is
            // negated throughout because the field's second axis runs along world -z.
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            foreach (var p in cell.boundary)
            {
                x0 = Mathf.Min(x0, p.x); x1 = Mathf.Max(x1, p.x);
                z0 = Mathf.Min(z0, -p.z); z1 = Mathf.Max(z1, -p.z);
            }
            // Floor and ceil widen the box to whole texels, clamped to the buffer.
            int left = Mathf.Max(0, Mathf.FloorToInt((x0 - min.x) / Texel));
            int right = Mathf.Min(width - 1, Mathf.CeilToInt((x1 - min.x) / Texel));
            int bottom = Mathf.Max(0, Mathf.FloorToInt((z0 - min.y) / Texel));
            int top = Mathf.Min(depth - 1, Mathf.CeilToInt((z1 - min.y) / Texel));
            List<SiteData.Point> poly = cell.boundary;
            for (int zi = bottom; zi <= top; zi++)
            {
                for (int xi = left; xi <= right; xi++)
                {
                    // Texels are tested at their centres: with Texel 1 and min.x -8, texel xi 3
                    // has centre x -4.5.
                    float x = min.x + (xi + .5f) * Texel, z = min.y + (zi + .5f) * Texel;
                    bool inside = false;
                    // Even-odd crossing test: each edge that straddles the centre's z and crosses
                    // to its right flips inside.
                    for (int p = 0, q = poly.Count - 1; p < poly.Count; q = p++)
                        if (-poly[p].z > z != -poly[q].z > z
                            && x < (poly[q].x - poly[p].x) * (z - (-poly[p].z)) / (-poly[q].z - (-poly[p].z)) + poly[p].x)
                            inside = !inside;
                    int index = zi * width + xi;
                    // Earlier cells win shared texels, so each texel belongs to at most one hex.
                    if (inside && owner[index] < 0 && (include == null || include(cell, new Vector2(x, z))))
                    {
                        owner[index] = n;
                        texels[n].Add(index);
                    }
                }
            }
        }

        /// <summary>
        /// Raised with world rectangles (x, -z) whose filtered values changed; the whole field is
        /// reported after a full blur.
        /// </summary>
        public event Action<Rect> Changed;

        /// <summary>
        /// Builds synchronously and creates the texture at once, so it must run on the main thread.
        /// </summary>
        public RestorationField(SiteData site) : this(site, true) { }

        /// <summary>
        /// Builds a field under other shader property names, with an optional texel filter and
        /// texel size.
        /// </summary>
        public static RestorationField Named(
            SiteData site,
            string fieldName,
            string areaName,
            Func<SiteData.Cell, Vector2, bool> include,
            float texel = 1)
            => new RestorationField(site, true, fieldName, areaName, include, texel);

        /// <summary>
        /// Prepares a named field on a worker without the texel filter; CreateTexture must follow
        /// on the main thread.
        /// </summary>
        public static Task<RestorationField> PrepareNamedAsync(SiteData site, string fieldName, string areaName, float texel)
            => Workers.Run(() => new RestorationField(site, false, fieldName, areaName, null, texel));

        /// <summary>The allocation and rasterization of a world's restoration field, which needs
        /// no Unity objects and is therefore worth doing on a worker. Finish with
        /// <see cref="CreateTexture"/> on the main thread.</summary>
        public static Task<RestorationField> PrepareAsync(SiteData site)
            => Workers.Run(() => new RestorationField(site, false));

        /// <summary>
        /// Creates the texture once; later calls return immediately.
        /// </summary>
        public void CreateTexture()
        {
            if (texture != null) return;
            // RG16 matches the two bytes per texel in pixels. The final true makes the texture
            // linear, so the bytes are read unconverted.
            texture = new Texture2D(width, depth, TextureFormat.RG16, false, true)
            {
                name = textureName, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            texture.SetPixelData(pixels, 0);
            texture.Apply(false, false);
            // The area vector holds the field's origin and the reciprocal of its world size, so a
            // shader can map a position to UV as (pos - min) * zw.
            Shader.SetGlobalTexture(fieldId, texture);
            Shader.SetGlobalVector(
                areaId,
                new Vector4(min.x, min.y, 1f / (width * Texel), 1f / (depth * Texel)));
        }

        /// <summary>
        /// Runs without Unity texture objects when gpu is false, which is what allows the worker
        /// path.
        /// </summary>
        RestorationField(
            SiteData site,
            bool gpu,
            string fieldName = "_RestorationField",
            string areaName = "_RestorationArea",
            Func<SiteData.Cell, Vector2, bool> include = null,
            float texel = 1)
        {
            LeakCensus.Track(this);
            Texel = texel;
            // The blur radius spans about two world units: texel 1 gives 2, texel 0.5 gives 4,
            // texel 3 gives 0.67, which rounds to 1. It is never below 1.
            Radius = Mathf.Max(1, Mathf.RoundToInt(2 / texel));
            fieldId = Shader.PropertyToID(fieldName);
            areaId = Shader.PropertyToID(areaName);
            // The default property gets a readable name; other names drop their leading
            // underscores.
            textureName = fieldName == "_RestorationField" ? "Restoration field" : fieldName.TrimStart('_');
            this.include = include;
            // The bounds cover project cells only, so other cells are rasterized only where they
            // fall inside this area.
            float mx = float.MaxValue, Mx = float.MinValue, mz = float.MaxValue, Mz = float.MinValue;
            foreach (var cell in site.ProjectCells)
                foreach (var p in cell.boundary)
                {
                    mx = Mathf.Min(mx, p.x); Mx = Mathf.Max(Mx, p.x);
                    mz = Mathf.Min(mz, -p.z); Mz = Mathf.Max(Mz, -p.z);
                }
            // An 8-unit margin on each side: project cells spanning 100 units at Texel 1 give 116
            // texels.
            min = new Vector2(mx - 8, mz - 8);
            width = Mathf.CeilToInt((Mx - mx + 16) / Texel);
            depth = Mathf.CeilToInt((Mz - mz + 16) / Texel);
            owner = new int[width * depth];
            for (int i = 0; i < owner.Length; i++) owner[i] = -1;
            texels = new List<int>[site.cells.Count];
            restoration = new float[site.cells.Count];
            target = new Vector2[site.cells.Count];
            current = new Vector2[site.cells.Count];
            bounds = new RectInt[site.cells.Count];
            for (int n = 0; n < site.cells.Count; n++)
            {
                var cell = site.cells[n];
                numbers[cell.index] = n;
                // Every hex starts absent (-1), so a first SetPresent is never skipped.
                restoration[n] = -1;
                texels[n] = new List<int>();
                // Cells drawn as surroundings own no texels and so never become dirty.
                if (!site.DrawnAsSurroundings(cell)) Rasterize(cell, n);
                if (texels[n].Count > 0)
                {
                    int left = int.MaxValue, bottom = int.MaxValue, right = int.MinValue, top = int.MinValue;
                    // Recovers texel columns and rows from flat indices to find the hex's own
                    // texel box.
                    foreach (int i in texels[n]) { left = Mathf.Min(left, i % width); right = Mathf.Max(right, i % width); bottom = Mathf.Min(bottom, i / width); top = Mathf.Max(top, i / width); }
                    bounds[n] = new RectInt(left, bottom, right - left + 1, top - bottom + 1);
                }
            }
            // Two floats or bytes per texel, interleaved as presence then presence times value.
            raw = new float[width * depth * 2];
            scratch = new float[raw.Length];
            stage = new float[raw.Length];
            pixels = new byte[raw.Length];
            if (gpu) CreateTexture();
        }

        public bool Blurring => wholeBlur != null;

        /// <summary>Finishes a whole-buffer blur once its worker has completed.</summary>
        public void ContinueBlur()
        {
            // Copied into a local because FinishWholeBlur clears the field.
            var pass = wholeBlur;
            if (pass != null && pass.IsCompleted) FinishWholeBlur();
        }

        void FinishWholeBlur()
        {
            var pass = wholeBlur;
            wholeBlur = null;
            // A faulted blur is logged, but the pixels are still uploaded and the hexes dequeued.
            if (pass.IsFaulted) UnityEngine.Debug.LogException(pass.Exception);
            int hexes = wholeBlurHexes;
            // Only the hexes counted when the blur began are dequeued. Upload skips Step while the
            // worker runs, so raw does not change under it.
            for (int n = 0; n < hexes; n++)
                dirtyQueued.Remove(dirtyHexes[n]);
            dirtyHexes.RemoveRange(0, hexes);
            anyDirty = dirtyHexes.Count > 0;
            using (PerfMarkers.Load("RestorationApply").Auto())
            {
                texture.SetPixelData(pixels, 0);
                texture.Apply(false, false);
            }
            // A full apply counts every texel.
            UploadedTexels += (long)width * depth;
            if (Changed != null)
                using (PerfMarkers.Load("RestorationChanged").Auto())
                    Changed(Rect.MinMaxRect(min.x, min.y, min.x + width * Texel, min.y + depth * Texel));
        }

        /// <summary>Time a budgeted upload may spend blurring in one frame.</summary>
        const double BudgetMs = 1.0;

        public void SnapNextUpload()
        {
            // Takes effect at the next Step, which then ignores both the once-per-frame rule and
            // the fade speed.
            snap = true;
        }

        /// <summary>Registers a new setting. The fade is not advanced until the next upload.</summary>
        public void Set(string index, float value)
        {
            // Unknown indices are ignored.
            if (!numbers.TryGetValue(index, out int n)) return;
            // Zero or negative values mean absent (-1). Others are clamped to at most 1, so 0.4
            // targets (1, 0.4) and 0 targets (0, 0).
            float wanted = value > 0 ? Mathf.Clamp01(value) : -1;
            if (Mathf.Approximately(restoration[n], wanted)) return;
            restoration[n] = wanted;
            target[n] = wanted > 0 ? new Vector2(1, wanted) : Vector2.zero;
            // List.Contains keeps a hex in fading at most once.
            if (!fading.Contains(n)) fading.Add(n);
        }

        /// <summary>Sets a hex as present with the given value. Does nothing when the hex already
        /// has a setting and fades towards exactly that.</summary>
        public void SetPresent(string index, float value)
        {
            if (!numbers.TryGetValue(index, out int n)) return;
            // Presence is always 1 here, so even a value of 0 keeps the hex present.
            Vector2 wanted = new Vector2(1, Mathf.Clamp01(value));
            // Absent hexes (-1) always take the setting, even when the target already matches.
            if (restoration[n] >= 0 && target[n] == wanted) return;
            restoration[n] = wanted.y;
            target[n] = wanted;
            if (!fading.Contains(n)) fading.Add(n);
        }

        /// <summary>Moves every fading hex towards its target, writes it into the unfiltered
        /// buffer and queues it for the next blur.</summary>
        void Step()
        {
            if (fading.Count == 0) return;
            // Several uploads in one frame step the fades only once.
            if (!snap && stepFrame == Time.frameCount) return;
            stepFrame = Time.frameCount;
            // Normal speed covers a full fade in FadeSeconds. The 0.1 s cap limits hitches: at 60
            // fps move is about 0.011, and a 0.5 s frame moves only 0.067.
            float move = snap ? 1f : Mathf.Min(Time.unscaledDeltaTime, .1f) / FadeSeconds;
            // Walks backwards so RemoveAt does not skip entries.
            for (int n = fading.Count - 1; n >= 0; n--)
            {
                int i = fading[n];
                var c = current[i];
                var wanted = target[i];
                // While a hex fades out, its value holds still.
                if (wanted.x <= 0) wanted.y = c.y;
                c = snap ? wanted : new Vector2(Mathf.MoveTowards(c.x, wanted.x, move), Mathf.MoveTowards(c.y, wanted.y, move));
                // Once faded out, the value is cleared too.
                if (wanted.x <= 0 && c.x <= 0) c.y = 0;
                current[i] = c;
                // The second channel stores the value premultiplied by presence, so the blur
                // weights it by presence and a fading hex dims both channels.
                foreach (int t in texels[i]) { raw[t * 2] = c.x; raw[t * 2 + 1] = c.x * c.y; }
                // Only hexes with texels are queued, so their bounds are always set when blurred.
                if (texels[i].Count > 0 && dirtyQueued.Add(i)) { dirtyHexes.Add(i); anyDirty = true; }
                // A hex leaves fading once it reaches its target, or once fully faded out, where
                // its value was already cleared.
                if (c == target[i] || (target[i].x <= 0 && c.x <= 0)) fading.RemoveAt(n);
            }
            snap = false;
        }

        /// <summary>Advances the fades and blurs the changed hexes into the texture, within the
        /// frame budget unless the fades were snapped.</summary>
        public void Upload() => Upload(snap);

        /// <summary>Snaps every fade to its target and blurs every changed hex now, ignoring
        /// the budget.</summary>
        public void UploadAreasAtOnce()
        {
            // unbudgeted lets the loop drain every hex, while all stays false so the per-box path
            // and partial copies are used.
            snap = true;
            unbudgeted = true;
            try { Upload(false); } finally { unbudgeted = false; }
        }

        /// <summary>While a whole-buffer blur runs on a worker, an upload only checks whether it
        /// has finished.</summary>
        void Upload(bool all)
        {
            // While the worker is blurring, neither fades nor texels are touched.
            if (wholeBlur != null)
            {
                if (wholeBlur.IsCompleted) FinishWholeBlur();
                return;
            }
            using (PerfMarkers.Load("RestorationStep").Auto()) Step();
            if (!anyDirty) return;
            using var marker = PerfMarkers.RestorationUpload.Auto();
            // Two box passes of Radius spread a change by 2 * Radius texels, so each hex's box is
            // widened by that much: with Radius 2, apron 4.
            int apron = 2 * Radius;
            long start = Stopwatch.GetTimestamp();
            // Converts the 1 ms budget to Stopwatch ticks.
            long budget = (long)(BudgetMs * Stopwatch.Frequency / 1000.0);
            int i = 0;
            // Blurring costs the area of each dirty hex's padded box. Once those boxes together
            // cover more than the whole buffer, one blur of the whole buffer is cheaper; while
            // playing it runs on a worker.
            if (all && dirtyHexes.Count > 64)
            {
                long boxes = 0;
                foreach (var hex in dirtyHexes)
                {
                    var b = bounds[hex];
                    // Each hex's sample box is its bounds plus two aprons per side: a 3 by 3 hex
                    // with apron 4 costs 19 * 19 = 361.
                    boxes += (long)(b.width + 4 * apron) * (b.height + 4 * apron);
                }
                if (boxes > (long)width * depth)
                {
                    // Bands of 64 rows, rounded up: a depth of 130 gives 3.
                    var blur = new BandedBlur(this, (depth + 63) / 64);
                    if (Application.isPlaying && Workers.Available)
                    {
                        // Remembers how many hexes this blur covers so FinishWholeBlur dequeues
                        // only those.
                        wholeBlurHexes = dirtyHexes.Count;
                        wholeBlur = Workers.Run(blur.Run);
                        return;
                    }
                    blur.Run();
                    foreach (int n in dirtyHexes)
                        dirtyQueued.Remove(n);
                    if (Changed != null)
                        changedAreas.Add(Rect.MinMaxRect(min.x, min.y, min.x + width * Texel, min.y + depth * Texel));
                    // Marks every hex as handled so the per-hex loop below is skipped.
                    i = dirtyHexes.Count;
                }
            }
            while (i < dirtyHexes.Count)
            {
                // The first hex is always blurred, so each budgeted upload makes progress; the
                // rest stay queued for later frames.
                if (!all && !unbudgeted && i > 0 && Stopwatch.GetTimestamp() - start > budget) break;
                var r = bounds[dirtyHexes[i]];
                dirtyQueued.Remove(dirtyHexes[i]);
                // core is the area whose final pixels may change.
                var core = Clip(new RectInt(r.x - apron, r.y - apron, r.width + 2 * apron, r.height + 2 * apron));
                uploadRects.Add(core);
                if (Changed != null)
                    changedAreas.Add(Rect.MinMaxRect(
                        min.x + core.xMin * Texel,
                        min.y + core.yMin * Texel,
                        min.x + core.xMax * Texel,
                        min.y + core.yMax * Texel));
                // sample adds another apron so the first pair of passes can produce every value
                // the second pair reads.
                var sample = Clip(new RectInt(core.x - apron, core.y - apron, core.width + 2 * apron, core.height + 2 * apron));
                // Two box passes in each direction: the first pair covers the widened box so the
                // second pair reads only blurred values.
                BoxX(raw, scratch, Clip(new RectInt(sample.x, sample.y - Radius, sample.width, sample.height + 2 * Radius)));
                BoxZ(scratch, stage, sample);
                BoxX(stage, scratch, Clip(new RectInt(core.x, core.y - Radius, core.width, core.height + 2 * Radius)));
                BoxZToPixels(scratch, core);
                i++;
            }
            // Hexes blurred this time are removed from the front; the remainder keep their order.
            dirtyHexes.RemoveRange(0, i);
            anyDirty = dirtyHexes.Count > 0;
            using (PerfMarkers.Load("RestorationApply").Auto())
            {
                // A snapped upload, a disabled CopyAreas, or no copy support applies the whole
                // byte buffer.
                if (all || !CopyAreas || SystemInfo.copyTextureSupport == UnityEngine.Rendering.CopyTextureSupport.None)
                {
                    texture.SetPixelData(pixels, 0);
                    texture.Apply(false, false);
                    UploadedTexels += (long)width * depth;
                }
                else
                {
                    // Copy only the blurred boxes through the staging texture.
                    foreach (var core in uploadRects) UploadArea(core);
                }
                // Cleared on every path, so rectangles never carry over to a later upload.
                uploadRects.Clear();
                // Nothing to report when no Changed handler was attached while blurring.
                if (changedAreas.Count == 0) return;
                using (PerfMarkers.Load("RestorationChanged").Auto())
                {
                    foreach (var core in changedAreas)
                        Changed?.Invoke(core);
                    changedAreas.Clear();
                }
            }
        }

        void UploadArea(RectInt rect)
        {
            if (stagingTexture == null)
            {
                stagingTexture = new Texture2D(StageSize, StageSize, TextureFormat.RG16, false, true) { name = "Restoration field staging" };
                stagingPixels = new byte[StageSize * StageSize * 2];
            }
            // Splits the rectangle into tiles of at most StageSize: 300 texels wide gives tiles of
            // 128, 128 and 44.
            for (int y = rect.yMin; y < rect.yMax; y += StageSize)
            for (int x = rect.xMin; x < rect.xMax; x += StageSize)
            {
                int w = Mathf.Min(StageSize, rect.xMax - x), h = Mathf.Min(StageSize, rect.yMax - y);
                for (int row = 0; row < h; row++)
                    Array.Copy(pixels, ((y + row) * width + x) * 2, stagingPixels, row * StageSize * 2, w * 2);
                stagingTexture.SetPixelData(stagingPixels, 0);
                stagingTexture.Apply(false, false);
                // Copies only the w by h corner of the staging texture to (x, y) in the field.
                Graphics.CopyTexture(stagingTexture, 0, 0, 0, 0, w, h, texture, 0, 0, x, y);
                UploadedTexels += (long)w * h;
            }
        }
        /// <summary>Whether changed areas are copied into the texture instead of applying all of it;
        /// the launch argument "-restorationUpload whole" turns it off.</summary>
        public static bool CopyAreas = LaunchArguments.Value("-restorationUpload") != "whole";
        /// <summary>
        /// A running total of texels sent to the GPU by full applies and tile copies.
        /// </summary>
        public long UploadedTexels { get; private set; }

        /// <summary>A box average of 2 * Radius + 1 texels along x, clamped at the edges.</summary>
        void BoxX(float[] source, float[] target, RectInt rect)
        {
            // With Radius 2, each texel averages 5 samples weighted 0.2.
            float inverse = 1f / (2 * Radius + 1);
            for (int y = rect.yMin; y < rect.yMax; y++)
                for (int x = rect.xMin; x < rect.xMax; x++)
                {
                    float r = 0, g = 0;
                    for (int d = -Radius; d <= Radius; d++)
                    {
                        // Samples past the left or right edge repeat the edge texel.
                        int sample = Mathf.Clamp(x + d, 0, width - 1) * 2 + y * width * 2;
                        r += source[sample]; g += source[sample + 1];
                    }
                    int p = (y * width + x) * 2;
                    target[p] = r * inverse; target[p + 1] = g * inverse;
                }
        }

        /// <summary>Unbinds the texture where it is still the global one and destroys the textures.</summary>
        public void Dispose()
        {
            // Only unbinds when the global still points at this texture, leaving any other field
            // that took the property in place.
            if (Shader.GetGlobalTexture(fieldId) == texture)
            {
                Shader.SetGlobalTexture(fieldId, Texture2D.blackTexture);
                Shader.SetGlobalVector(areaId, Vector4.zero);
            }
            if (stagingTexture != null)
            {
                // Destroy is deferred and only allowed in play mode; DestroyImmediate is needed
                // outside it.
                if (Application.isPlaying) UnityEngine.Object.Destroy(stagingTexture);
                else UnityEngine.Object.DestroyImmediate(stagingTexture);
            }
            if (texture == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
            else UnityEngine.Object.DestroyImmediate(texture);
        }

        /// <summary>The last vertical pass, written straight into the byte pixels.</summary>
        void BoxZToPixels(float[] source, RectInt rect)
        {
            float inverse = 1f / (2 * Radius + 1);
            for (int y = rect.yMin; y < rect.yMax; y++)
                for (int x = rect.xMin; x < rect.xMax; x++)
                {
                    float lightness = 0, remaining = 0;
                    for (int d = -Radius; d <= Radius; d++)
                    {
                        int sample = (Mathf.Clamp(y + d, 0, depth - 1) * width + x) * 2;
                        lightness += source[sample]; remaining += source[sample + 1];
                    }
                    int p = (y * width + x) * 2;
                    // Clamping before the byte conversion keeps rounding drift within 0 to 255.
                    pixels[p] = (byte)Mathf.RoundToInt(Mathf.Clamp01(lightness * inverse) * 255);
                    pixels[p + 1] = (byte)Mathf.RoundToInt(Mathf.Clamp01(remaining * inverse) * 255);
                }
        }

        void BoxZ(float[] source, float[] target, RectInt rect)
        {
            float inverse = 1f / (2 * Radius + 1);
            for (int y = rect.yMin; y < rect.yMax; y++)
                for (int x = rect.xMin; x < rect.xMax; x++)
                {
                    float r = 0, g = 0;
                    for (int d = -Radius; d <= Radius; d++)
                    {
                        // Samples past the top or bottom edge repeat the edge row.
                        int sample = (Mathf.Clamp(y + d, 0, depth - 1) * width + x) * 2;
                        r += source[sample]; g += source[sample + 1];
                    }
                    int p = (y * width + x) * 2;
                    target[p] = r * inverse; target[p + 1] = g * inverse;
                }
        }

        RectInt Clip(RectInt rect)
        {
            // Clamps the rectangle to the buffer; max(0, ...) keeps an out-of-range rectangle
            // from coming out with a negative size.
            int x0 = Mathf.Max(0, rect.xMin), z0 = Mathf.Max(0, rect.yMin);
            int x1 = Mathf.Min(width, rect.xMax), z1 = Mathf.Min(depth, rect.yMax);
            // A rectangle from x -4 with width 10 becomes x 0 with width 6; one entirely outside
            // comes out empty.
            return new RectInt(x0, z0, Mathf.Max(0, x1 - x0), Mathf.Max(0, z1 - z0));
        }

        /// <summary>The filtered value at a world position.</summary>
        public Vector2 Sample(float x, float z)
        {
            // Nearest texel lookup in the filtered bytes, clamped to the field's edge, returning
            // presence and presence times value in 0 to 1.
            int ix = Mathf.Clamp(Mathf.FloorToInt((x - min.x) / Texel), 0, width - 1);
            int i = (Mathf.Clamp(Mathf.FloorToInt((-z - min.y) / Texel), 0, depth - 1) * width + ix) * 2;
            return new Vector2(pixels[i] / (float)byte.MaxValue, pixels[i + 1] / (float)byte.MaxValue);
        }

        /// <summary>
        /// These wrappers give BandedBlur the four per-box passes, run over bands of full rows.
        /// </summary>
        void PassRawX(RectInt rect) => BoxX(raw, scratch, rect);

        void PassScratchZ(RectInt rect) => BoxZ(scratch, stage, rect);

        void PassStageX(RectInt rect) => BoxX(stage, scratch, rect);

        void PassPixels(RectInt rect) => BoxZToPixels(scratch, rect);

        /// <summary>The four passes over the whole buffer, each split into bands of 64 rows.</summary>
        sealed class BandedBlur
        {
            readonly RestorationField field;
            readonly int bands;

            public BandedBlur(RestorationField field, int bands)
            {
                this.field = field;
                this.bands = bands;
            }

            void Pass(Action<RectInt> pass)
            {
                // Each band is a full-width strip of 64 rows, with the last one shortened to the
                // remaining depth.
                Workers.For(0, bands, b =>
                    pass(new RectInt(0, b * 64, field.width, Mathf.Min(64, field.depth - b * 64))), -1);
            }

            public void Run()
            {
                // Runs the same four passes as the per-hex path, each over all bands before the
                // next pass begins.
                Pass(field.PassRawX);
                Pass(field.PassScratchZ);
                Pass(field.PassStageX);
                Pass(field.PassPixels);
            }
        }
    }
}
