/*
 * Holds one road from a site's override file and reads the "roads" block, plus the site-wide
 * gravel, dirt and rut colours and the dirt look. Load validates each road as it builds it and
 * throws InvalidDataException at the first bad entry, so a site yields all its roads or none.
 * Strips and Smoothed derive the road's geometry: the strips across it and a Catmull-Rom
 * centreline, which SiteSoftEdges also samples to keep areas open. Each static loader reopens the
 * site file on every call; none of them caches.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Torlavex.World
{
    /// <summary>
    /// A road is an open strip the ground ridge must not cover, read from the site's
    /// "roads" block. Painted surfaces are a colour over the hex's own ground.
    /// </summary>
    public sealed class SiteRoad
    {
        /// <summary>
        /// Surface names exactly as they appear in a road's "surface" field.
        /// </summary>
        public const string Concrete = "concrete";
        public const string Gravel = "gravel";
        public const string Asphalt = "asphalt";
        public const string Dirt = "dirt";
        public const string Streambed = "streambed";
        public const string DirtTrack = "dirt-track";
        public const string Litter = "litter";

        // A dirt track's two ruts: their width and how far in from the road's edge.
        public const float RutWidth = 0.9f;
        /// <summary>
        /// Measured from the road edge to the centre of each rut, as Strips uses it.
        /// </summary>
        public const float RutInset = 0.55f;

        /// <summary>
        /// Validates a road's surface in Load and lists the choices in its error message.
        /// </summary>
        public static readonly string[] Surfaces =
            { Concrete, Gravel, Asphalt, Dirt, Streambed, DirtTrack, Litter };

        public string Id;
        public float Width;
        public List<UnityEngine.Vector2> Points;
        /// <summary>
        /// Concrete matches Load's fallback when "surface" is absent.
        /// </summary>
        public string Surface = Concrete;
        /// <summary>
        /// Channels run 0 to 1, from the authored 0 to 255 numbers divided by 255; null when none
        /// is authored.
        /// </summary>
        public UnityEngine.Color? ColorSrgb;
        public string Look;
        public string Markings;
        /// <summary>
        /// Zero means not authored, and Strips then falls back to the width-based spacing and
        /// RutWidth.
        /// </summary>
        public float RutSpacing, RutWidthOverride;

        /// <summary>An asphalt road authored with the worn look.</summary>
        public bool Worn => Surface == Asphalt && Look == "worn";

        /// <summary>Unpaved surfaces, painted over whatever ground is there.</summary>
        public bool Painted => Surface is Gravel or Dirt or Streambed or DirtTrack;

        /// <summary>The strips this road is made of: two ruts for a track, one strip for
        /// anything else. Centred on the centreline, signed across it.</summary>
        public (float offset, float width)[] Strips()
        {
            // Any surface but a dirt track is a single strip of the full width on the centreline.
            if (Surface != DirtTrack) return new[] { (0f, Width) };
            // Half the spacing between rut centres. Example: with no rutSpacingMeters and the
            // default 3.6 m width, 1.8 - 0.55 = 1.25, so 0.9 m ruts sit at ±1.25 m with their
            // outer sides 0.1 m inside the road edge.
            float half = RutSpacing > 0 ? RutSpacing / 2f : Width / 2f - RutInset;
            float width = RutWidthOverride > 0 ? RutWidthOverride : RutWidth;
            return new[] { (-half, width), (half, width) };
        }

        /// <summary>The centreline curved through its points, sampled about every step metres.</summary>
        public List<UnityEngine.Vector2> Smoothed(float step = 1f)
        {
            var curve = new List<UnityEngine.Vector2>();
            // A single point has nothing to curve through and comes back as a copy.
            if (Points.Count < 2) return new List<UnityEngine.Vector2>(Points);
            for (int i = 0; i + 1 < Points.Count; i++)
            {
                // At the ends, the missing neighbour is the end point itself, so the first and
                // last segments still get tangents.
                var prev = Points[UnityEngine.Mathf.Max(0, i - 1)];
                var a = Points[i];
                var b = Points[i + 1];
                var next = Points[UnityEngine.Mathf.Min(Points.Count - 1, i + 2)];
                // A 2.5 m segment at step 1 gives 3 pieces, sampled at u = 0, 1/3 and 2/3.
                int pieces = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(
                    UnityEngine.Vector2.Distance(a, b) / step));
                for (int s = 0; s < pieces; s++)
                {
                    float u = s / (float)pieces, u2 = u * u, u3 = u2 * u;
                    // Uniform Catmull-Rom: u = 0 gives a exactly, so the curve passes through
                    // every authored point. u stops short of 1, so each b is added once, as the
                    // next segment's start.
                    curve.Add(0.5f * (2f * a + (b - prev) * u
                        + (2f * prev - 5f * a + 4f * b - next) * u2 + (3f * a - prev - 3f * b + next) * u3));
                }
            }
            // The final point is added here because no segment reaches u = 1.
            curve.Add(Points[Points.Count - 1]);
            return curve;
        }

        public static List<SiteRoad> Load(string siteId)
        {
            var roads = new List<SiteRoad>();
            var path = Path.Combine(Torlavex.StreamingFiles.Root, "Torlavex", "SiteOverrides", $"{siteId}.json");
            // No id or no file means no roads, not an error.
            if (string.IsNullOrEmpty(siteId) || !File.Exists(path)) return roads;
            var overrides = SiteOverrides.Read(path);
            foreach (JToken e in overrides["roads"] ?? new JArray())
            {
                var points = new List<UnityEngine.Vector2>();
                // Each point is read from x and z, so the Vector2's y holds the ground z
                // coordinate.
                foreach (JToken pt in (JArray)e["points"])
                    points.Add(new UnityEngine.Vector2((float)pt["x"], (float)pt["z"]));
                if (points.Count < 2)
                    throw new InvalidDataException($"{path}: road {e["id"]} needs at least 2 points.");
                string surface = (string)e["surface"] ?? Concrete;
                if (System.Array.IndexOf(Surfaces, surface) < 0)
                    throw new InvalidDataException($"{path}: road {e["id"]} has surface '{surface}'. Use one of {string.Join(", ", Surfaces)}.");
                UnityEngine.Color? color = null;
                // The else pairs with the inner if: a colorSrgb that is present but not a
                // three-item array throws, and anything else becomes a colour.
                if (e["colorSrgb"] != null)
                    if (!(e["colorSrgb"] is JArray rgb) || rgb.Count != 3)
                        throw new InvalidDataException($"{path}: road {e["id"]}: colorSrgb needs three numbers from 0 to 255.");
                    else color = new UnityEngine.Color((float)rgb[0] / 255f, (float)rgb[1] / 255f, (float)rgb[2] / 255f);
                // Width falls back to 3.6 m; absent rut settings stay 0 so Strips uses its
                // defaults.
                roads.Add(new SiteRoad {
                    Id = (string)e["id"], Width = (float?)e["widthMeters"] ?? 3.6f, Points = points,
                    Surface = surface, Markings = (string)e["markings"], ColorSrgb = color,
                    Look = (string)e["look"], RutSpacing = (float?)e["rutSpacingMeters"] ?? 0,
                    RutWidthOverride = (float?)e["rutWidthMeters"] ?? 0,
                });
                // The look is checked after the road is added, and a bad look throws, so the
                // partly built list is never returned.
                switch (roads[roads.Count - 1].Look)
                {
                    case null:
                    // Only a null look, or "worn" on asphalt, passes; "worn" on any other surface
                    // falls to the default and throws.
                    case "worn" when surface == Asphalt:
                        break;
                    default:
                        throw new InvalidDataException($"{path}: road {e["id"]} has look '{roads[roads.Count - 1].Look}'; only asphalt roads take \"look\": \"worn\".");
                }
            }
            return roads;
        }

        /// <summary>
        /// The hex's gravel colour from "gravelColorSrgb" in its site file, or null to keep
        /// the default colour. Colours are authored as 0-255 sRGB.
        /// </summary>
        public static UnityEngine.Color? LoadGravelColor(string siteId) => LoadColor(siteId, "gravelColorSrgb");

        /// <summary>
        /// Same rules as the gravel colour, read from "dirtColorSrgb".
        /// </summary>
        public static UnityEngine.Color? LoadDirtColor(string siteId) => LoadColor(siteId, "dirtColorSrgb");

        /// <summary>The rut strip's own colour, or null when none is authored.</summary>
        public static UnityEngine.Color? LoadRutColor(string siteId) => LoadColor(siteId, "rutColorSrgb");

        /// <summary>How the built dirt surfaces read: "worn" or "cleared". No key
        /// means worn.</summary>
        public static string LoadDirtLook(string siteId)
        {
            var path = Path.Combine(Torlavex.StreamingFiles.Root, "Torlavex", "SiteOverrides", $"{siteId}.json");
            if (string.IsNullOrEmpty(siteId) || !File.Exists(path)) return "worn";
            // A missing key reads as worn, and any value other than worn or cleared is rejected.
            var look = (string)SiteOverrides.Read(path)["dirtLook"] ?? "worn";
            if (look != "worn" && look != "cleared")
                throw new InvalidDataException($"{path}: dirtLook is '{look}'; use \"worn\" or \"cleared\".");
            return look;
        }

        /// <summary>
        /// Shared by the colour loaders: a missing id, file or key gives null, and a key that is
        /// present but not a three-item array throws.
        /// </summary>
        static UnityEngine.Color? LoadColor(string siteId, string key)
        {
            var path = Path.Combine(Torlavex.StreamingFiles.Root, "Torlavex", "SiteOverrides", $"{siteId}.json");
            if (string.IsNullOrEmpty(siteId) || !File.Exists(path)) return null;
            var rgb = SiteOverrides.Read(path)[key];
            if (rgb == null) return null;
            if (!(rgb is JArray values) || values.Count != 3)
                throw new InvalidDataException($"{path}: {key} needs three numbers from 0 to 255.");
            return new UnityEngine.Color((float)values[0] / 255f, (float)values[1] / 255f, (float)values[2] / 255f);
        }
    }
}
