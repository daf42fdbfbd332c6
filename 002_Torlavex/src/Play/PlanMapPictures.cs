/*
 * Loads a site's picture transforms from a JSON resource, keeps them per site in a static cache,
 * and picks the picture whose aspect ratio best matches a box. For parses the resource through
 * Parse once per site and remembers the answer, so later calls never touch Resources again. Each
 * Picture carries a linear scale and offset that map footprint points to pixels and back. Pick
 * compares only pictures whose View matches the view asked for.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Play {
    /// The pictures a site's plan map is drawn on, with the transform that
    /// maps footprint points onto each picture and back, read from the
    /// site's transforms file in Resources.
    public sealed class PlanMapPictures {

        /// One picture from Resources/UI/PlanMap/<site>/transforms.json. Scale
        /// and offset put picture pixels where the footprint goes
        /// (pixel = scale * world + offset), and the map rectangle is the
        /// part of the plan map the picture shows.
        public sealed class Picture {
            /// <summary>
            /// Texture holds a full Resources path, which Parse builds from the site and the
            /// entry's file name.
            /// </summary>
            public string Texture, View, Shape;
            public int Width, Height;
            public float Scale, OffsetX, OffsetY;
            public Rect MapRect;

            /// This picture's pixel for a footprint point.
            public Vector2 ToPicture(float x, float z) =>
                new Vector2(Scale * x + OffsetX, Scale * z + OffsetY);

            /// The same pixel back as a footprint point.
            public Vector2 ToWorld(Vector2 pixel) =>
                new Vector2((pixel.x - OffsetX) / Scale, (pixel.y - OffsetY) / Scale);

            /// The picture's width over its height, or 1 when it has no height.
            public float Aspect => Height <= 0 ? 1f : (float) Width / Height;
        }

        /// <summary>
        /// The cache is keyed by site id and shared by every caller. A null value records a site
        /// with no usable pictures, so For does not retry the load.
        /// </summary>
        private static readonly Dictionary<string, PlanMapPictures> Loaded =
            new Dictionary<string, PlanMapPictures>();

        public readonly string Site;
        private readonly Dictionary<string, Picture> pictures = new Dictionary<string, Picture>();

        private PlanMapPictures(string site) {
            Site = site;
        }

        /// The site's pictures, read once from Resources; null when the site has
        /// none shipped or the file holds no usable picture. The result, null
        /// included, is cached per site.
        public static PlanMapPictures For(string siteId) {
            if (string.IsNullOrEmpty(siteId))
                return null;
            if (Loaded.TryGetValue(siteId, out PlanMapPictures cached))
                return cached;
            // Resources.Load takes the path without the file extension and returns null when no
            // such asset is shipped.
            var file = Resources.Load<TextAsset>("UI/PlanMap/" + siteId + "/transforms");
            var planPictures = file != null ? Parse(siteId, file.text) : null;
            Loaded[siteId] = planPictures;
            return planPictures;
        }

        /// The transforms file's pictures, or null when it has no "pictures"
        /// object or none of its entries is usable. An entry without a
        /// four-number mapRect is skipped.
        public static PlanMapPictures Parse(string siteId, string json) {
            var file = new PlanMapPictures(siteId);
            // The file's top level must hold a "pictures" object keyed by picture name. An array
            // or any other value there gives null, the same as a missing key.
            JObject entries = JObject.Parse(json)["pictures"] as JObject;
            if (entries == null)
                return null;
            foreach ((string name, JToken token) in entries) {
                if (!(token is JObject entry))
                    continue;
                var mapRect = entry["mapRect"] as JArray;
                if (mapRect == null || mapRect.Count != 4)
                    continue;
                // mapRect is read in the order xMin, yMin, xMax, yMax, as Rect.MinMaxRect expects.
                file.pictures[name] = new Picture {
                    Texture = "UI/PlanMap/" + siteId + "/" + (string) entry["texture"],
                    View = (string) entry["view"],
                    Shape = (string) entry["shape"],
                    Width = (int) entry["width"],
                    Height = (int) entry["height"],
                    Scale = (float) entry["scale"],
                    OffsetX = (float) entry["offsetX"],
                    OffsetY = (float) entry["offsetY"],
                    MapRect = Rect.MinMaxRect((float) mapRect[0], (float) mapRect[1],
                        (float) mapRect[2], (float) mapRect[3]),
                };
            }
            return file.pictures.Count > 0 ? file : null;
        }

        /// The picture of the asked-for view whose aspect is nearest to the
        /// box's, comparing the smaller of the two aspects over the larger.
        /// `whole` asks for the "whole" view and falls back to the "first"
        /// view when the site has no whole picture; otherwise the "first"
        /// view is asked for, and null is returned when there is none.
        public Picture Pick(bool whole, float boxAspect) {
            string view = whole ? "whole" : "first";
            Picture best = null;
            // Because fit starts below any real ratio, the first picture of the view is always
            // taken. The strict > keeps the earliest of several equal fits.
            float fit = -1f;
            foreach (Picture found in pictures.Values) {
                if (found.View != view)
                    continue;
                // The ratio is at most 1, and 1 is a perfect fit. For a box of 1.5, a 2.0 picture
                // scores 0.75 and a 1.2 picture scores 0.8, so the 1.2 picture wins.
                float ratio = found.Aspect > boxAspect ? boxAspect / found.Aspect : found.Aspect / boxAspect;
                if (ratio > fit) {
                    best = found;
                    fit = ratio;
                }
            }
            // The fallback calls Pick with whole set to false, and that call ends with a picture
            // or null, so it never recurses a second time.
            return best ?? (whole ? Pick(false, boxAspect) : null);
        }

        /// <summary>
        /// This returns every parsed picture of every view, unfiltered.
        /// </summary>
        public IEnumerable<Picture> All => pictures.Values;
    }
}
