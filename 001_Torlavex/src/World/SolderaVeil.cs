/*
 * Builds a distance texture around the tutorial area once, in Initialize, and publishes it and its
 * world rectangle as global shader values. Each frame it moves a strength toward zero after the
 * win, or back toward one otherwise, over LiftSeconds. It then publishes that strength, smoothed,
 * together with the clear, full and blur distances. Disabling or destroying the component zeroes
 * the global veil vector, and enabling it again republishes the texture and strength.
 */
using System;
using System.Collections.Generic;
using Torlavex.Play;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>Soldera's veil: a distance field around the tutorial area's hexes, uploaded as a global R8 texture, with a global strength that lifts to zero at the win.</summary>
    public sealed class SolderaVeil : MonoBehaviour
    {
        public const float TexelMeters = 2f;
        /// <summary>
        /// Margin around the outermost hex centres covered by the field. Distances are capped at
        /// 255 metres in the byte, so cells farther out all read 255.
        /// </summary>
        public const float MarginMeters = 270f;
        /// <summary>
        /// Distances in metres sent with the strength as the y, z and w of the veil vector.
        /// </summary>
        public const float ClearMeters = 10f, FullMeters = 150f, BlurMeters = 60f;
        public const float LiftSeconds = 3f;

        static readonly int FieldId = Shader.PropertyToID("_TorlavexVeilField");
        static readonly int RectId = Shader.PropertyToID("_TorlavexVeilRect");
        static readonly int VeilId = Shader.PropertyToID("_TorlavexVeil");

        Func<Tutorial> tutorial;
        Texture2D field;
        /// <summary>
        /// Starts at 1, so the veil is full until a win.
        /// </summary>
        float strength = 1;

        public float Strength => strength;

        public void Initialize(SiteData site, Func<Tutorial> tutorialNow)
        {
            tutorial = tutorialNow;
            var (pixels, width, height, origin) = Distances(site, site.tutorial.area);
            // R8 stores one byte per texel, matching Distances' output. The linear flag keeps the
            // byte values free of colour conversion, and clamp wrapping makes lookups outside the
            // rectangle read the edge texels.
            field = new Texture2D(width, height, TextureFormat.R8, false, true)
            {
                name = "Soldera veil field", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
            };
            field.SetPixelData(pixels, 0);
            // The CPU copy is released, so the pixels cannot be read back afterwards.
            field.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            Shader.SetGlobalTexture(FieldId, field);
            // The vector holds the field's world origin and the reciprocal of its size in metres,
            // so u = (x - origin.x) * z. For example, 300 texels cover 600 metres and give 1/600.
            Shader.SetGlobalVector(RectId, new Vector4(origin.x, origin.y, 1f / (width * TexelMeters), 1f / (height * TexelMeters)));
            Apply();
        }

        void Update()
        {
            var want = tutorial?.Invoke() is { Won: true } ? 0f : 1f;
            // At 1/LiftSeconds per second, going from 1 to 0 takes 3 seconds; the strength also
            // rises back to 1 if the win state turns false.
            strength = Mathf.MoveTowards(strength, want, Time.unscaledDeltaTime / LiftSeconds);
            Apply();
        }

        void Apply()
        {
            // SmoothStep eases the linear strength so the published value starts and ends its
            // change slowly.
            Shader.SetGlobalVector(VeilId, new Vector4(Mathf.SmoothStep(0, 1, strength), ClearMeters, FullMeters, BlurMeters));
        }

        /// <summary>The veil is global shader state, so it is switched off with this component.</summary>
        void OnDisable()
        {
            Shader.SetGlobalVector(VeilId, Vector4.zero);
        }

        void OnEnable()
        {
            if (field == null) return;
            Shader.SetGlobalTexture(FieldId, field);
            Apply();
        }

        void OnDestroy()
        {
            Shader.SetGlobalVector(VeilId, Vector4.zero);
            if (field != null) Destroy(field);
        }

        /// <summary>Chamfer distance in metres from the area's hexes (two passes, straight and diagonal steps), on a grid of two-metre cells, clamped to a byte.</summary>
        public static (byte[] pixels, int width, int height, Vector2 origin) Distances(SiteData site, IReadOnlyList<string> area)
        {
            var centers = new List<Vector2>();
            foreach (var id in area)
            {
                // Area ids missing from CellsByIndex are skipped; if none match, the exception
                // below is thrown.
                if (site.CellsByIndex.TryGetValue(id, out var cell)) centers.Add(new Vector2(cell.x, cell.z));
            }
            if (centers.Count == 0) throw new InvalidOperationException("Soldera's veil needs the board's area hexes in the site data.");
            var (lowX, lowZ, highX, highZ) = (float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
            foreach (var c in centers)
            {
                lowX = Mathf.Min(lowX, c.x);
                lowZ = Mathf.Min(lowZ, c.y);
                highX = Mathf.Max(highX, c.x);
                highZ = Mathf.Max(highZ, c.y);
            }
            // The hex pitch: the distance from the first center to its nearest neighbour.
            var pitch = float.MaxValue;
            // Only distances from the first centre are tried. The pitch falls back to 7 when there
            // is a single centre or when another centre coincides with the first.
            for (var i = 1; i < centers.Count; i++) pitch = Mathf.Min(pitch, (centers[i] - centers[0]).magnitude);
            if (pitch == float.MaxValue || pitch <= 0) pitch = 7f;
            // Each hex is filled as a disc of half the pitch.
            var radius = pitch / 2f;
            var origin = new Vector2(lowX - MarginMeters, lowZ - MarginMeters);
            // For example, centres spanning 100 metres in x give (100 + 540) / 2 = 320 texels.
            var width = Mathf.CeilToInt((highX - lowX + 2 * MarginMeters) / TexelMeters);
            var height = Mathf.CeilToInt((highZ - lowZ + 2 * MarginMeters) / TexelMeters);
            // Distances in metres; zero inside the hexes.
            var squared = new float[width * height];
            // float.MaxValue marks cells no hex has reached yet.
            Array.Fill(squared, float.MaxValue);
            // Only a square of reach texels around each centre is tested, one texel more than the
            // disc radius needs.
            var reach = Mathf.CeilToInt(radius / TexelMeters) + 1;
            foreach (var c in centers)
            {
                // ci, cj is the texel holding the centre; a nearby texel is inside when its own
                // centre lies within the radius.
                int ci = Mathf.FloorToInt((c.x - origin.x) / TexelMeters), cj = Mathf.FloorToInt((c.y - origin.y) / TexelMeters);
                for (var j = Math.Max(0, cj - reach); j <= Math.Min(height - 1, cj + reach); j++)
                for (var i = Math.Max(0, ci - reach); i <= Math.Min(width - 1, ci + reach); i++)
                {
                    var point = origin + new Vector2((i + .5f) * TexelMeters, (j + .5f) * TexelMeters);
                    if ((point - c).sqrMagnitude <= radius * radius) squared[j * width + i] = 0;
                }
            }
            const float straight = TexelMeters, diagonal = TexelMeters * 1.41421356f;
            // The forward pass scans rows in increasing j and takes the left, upper-left, upper
            // and upper-right neighbours, each already final for this pass.
            for (var j = 0; j < height; j++)
            for (var i = 0; i < width; i++)
            {
                var index = j * width + i;
                var best = squared[index];
                if (i > 0) best = Mathf.Min(best, squared[index - 1] + straight);
                if (j > 0)
                {
                    best = Mathf.Min(best, squared[index - width] + straight);
                    if (i > 0) best = Mathf.Min(best, squared[index - width - 1] + diagonal);
                    if (i < width - 1) best = Mathf.Min(best, squared[index - width + 1] + diagonal);
                }
                squared[index] = best;
            }
            // The backward pass takes the mirror neighbours, so together the passes reach each
            // texel from every direction. With straight steps of 2 m and diagonal ones of about
            // 2.83 m, a texel three straight and one diagonal step from a hex reads about 8.83,
            // stored as 9.
            for (var j = height - 1; j >= 0; j--)
            for (var i = width - 1; i >= 0; i--)
            {
                var index = j * width + i;
                var best = squared[index];
                if (i < width - 1) best = Mathf.Min(best, squared[index + 1] + straight);
                if (j < height - 1)
                {
                    best = Mathf.Min(best, squared[index + width] + straight);
                    if (i < width - 1) best = Mathf.Min(best, squared[index + width + 1] + diagonal);
                    if (i > 0) best = Mathf.Min(best, squared[index + width - 1] + diagonal);
                }
                squared[index] = best;
            }
            var pixels = new byte[width * height];
            // Rounded to whole metres and clamped to 0..255, so each byte is a distance in metres.
            for (var i = 0; i < pixels.Length; i++) pixels[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(squared[i]), 0, 255);
            return (pixels, width, height, origin);
        }
    }
}
