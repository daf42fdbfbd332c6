/*
 * Reads a site's authored ground zones and builds one polygon per zone, from a point list or a
 * 24-point ellipse, then adds generated rings round mapped tree canopies. Load asks SiteSoftEdges
 * for each zone id so zones with named soft edges get rounded corners, which also loads this site
 * into SiteSoftEdges' cache. Tree rings are made only when canopies are passed, and a tree already
 * inside an authored zone gets none. Any bad entry throws InvalidDataException, and nothing is
 * returned for the site.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Torlavex.World
{
    /// <summary>
    /// A ground zone the file names and the builder paints in a world colour: asphalt, gravel, dirt,
    /// mulch or weed fabric.
    /// </summary>
    public sealed class SiteGroundArea
    {
        public const string Asphalt = "asphalt";
        public const string Gravel = "gravel";
        public const string Dirt = "dirt";
        public const string Mulch = "mulch";
        public const string WeedMat = "weedmat";

        /// <summary>
        /// Checks the surfaces of both groundAreas and treeRings entries.
        /// </summary>
        static readonly string[] Surfaces = { Asphalt, Gravel, Dirt, Mulch, WeedMat };

        public string Id;
        public string Surface;
        public List<UnityEngine.Vector2> Polygon;
        /// <summary>
        /// True only on gravel zones; Load rejects it on any other surface.
        /// </summary>
        public bool Overlay;

        /// <summary>
        /// Loads the "groundAreas" block of a site file, in the order authored. A site file
        /// without a block yields nothing.
        /// {"groundAreas":[
        ///   {"id":"yard","surface":"asphalt","ellipse":{"x":0,"z":14,"rx":9,"rz":10,"angleDegrees":0}},
        ///   {"id":"main-road","surface":"gravel","polygon":[[-7,19.5],[7,19.5],[9,27],[-9,27]]}]}
        /// </summary>
        public static List<SiteGroundArea> Load(string siteId, IReadOnlyList<SiteData.MappedCanopy> canopies = null)
        {
            var areas = new List<SiteGroundArea>();
            var path = Path.Combine(Torlavex.StreamingFiles.Root, "Torlavex", "SiteOverrides", $"{siteId}.json");
            // No id or no file gives an empty list.
            if (string.IsNullOrEmpty(siteId) || !File.Exists(path)) return areas;
            var overrides = SiteOverrides.Read(path);
            foreach (JToken e in overrides["groundAreas"] ?? new JArray())
            {
                string surface = (string)e["surface"];
                // A missing surface casts to null, which is not in Surfaces, so it fails this
                // check too.
                if (System.Array.IndexOf(Surfaces, surface) < 0)
                    throw new InvalidDataException($"{path}: ground area {e["id"]} has surface '{surface}'; use one of {string.Join(", ", Surfaces)}.");
                var polygon = new List<UnityEngine.Vector2>();
                // A polygon wins when both shapes are given; its points are [x, z] pairs.
                if (e["polygon"] is JArray points)
                    foreach (JToken pt in points) polygon.Add(new UnityEngine.Vector2((float)pt[0], (float)pt[1]));
                else if (e["ellipse"] is JObject ellipse)
                {
                    float x = (float)ellipse["x"], z = (float)ellipse["z"];
                    // rz defaults to rx, which makes a circle.
                    float rx = (float)ellipse["rx"], rz = (float)(ellipse["rz"] ?? ellipse["rx"]);
                    float angle = ((float?)ellipse["angleDegrees"] ?? 0) * UnityEngine.Mathf.Deg2Rad;
                    // A point every 15°, each turned by angleDegrees about the centre with the
                    // standard 2D rotation.
                    const int steps = 24;
                    for (int i = 0; i < steps; i++)
                    {
                        float t = i * UnityEngine.Mathf.PI * 2f / steps;
                        var d = new UnityEngine.Vector2(UnityEngine.Mathf.Cos(t) * rx, UnityEngine.Mathf.Sin(t) * rz);
                        polygon.Add(new UnityEngine.Vector2(
                            x + d.x * UnityEngine.Mathf.Cos(angle) - d.y * UnityEngine.Mathf.Sin(angle),
                            z + d.x * UnityEngine.Mathf.Sin(angle) + d.y * UnityEngine.Mathf.Cos(angle)));
                    }
                }
                // Catches a short or empty polygon as well as an entry with neither shape.
                if (polygon.Count < 3)
                    throw new InvalidDataException($"{path}: ground area {e["id"]} needs a polygon or an ellipse.");
                // An edge named in softEdges rounds its area's corners.
                if (SiteSoftEdges.Of(siteId, (string)e["id"]) is SiteSoftEdges.Edge edge && edge.CornerRadius > 0)
                    polygon = SiteSoftEdges.Round(polygon, edge.CornerRadius);
                bool overlay = (bool?)e["overlay"] ?? false;
                if (overlay && surface != Gravel)
                    throw new InvalidDataException($"{path}: ground area {e["id"]} has \"overlay\" with surface '{surface}'; only gravel can lie over other surfaces.");
                areas.Add(new SiteGroundArea { Id = (string)e["id"], Surface = surface, Polygon = polygon, Overlay = overlay });
            }
            // Without canopies, the treeRings block is not read.
            if (canopies == null) return areas;
            // "treeRings": a ring round every tree in the polygon. Canopies already
            // inside another authored zone are skipped, so a hand ring keeps its own width.
            int explicitCount = areas.Count;
            // explicitCount was taken before any ring was added, so only authored zones block a
            // ring. Rings never block each other, and a tree inside two treeRings polygons gets a
            // ring from each.
            foreach (JToken e in overrides["treeRings"] ?? new JArray())
            {
                string surface = (string)e["surface"];
                if (System.Array.IndexOf(Surfaces, surface) < 0)
                    throw new InvalidDataException($"{path}: tree rings {e["id"]} have surface '{surface}'; use one of {string.Join(", ", Surfaces)}.");
                var polygon = new List<UnityEngine.Vector2>();
                foreach (JToken pt in e["polygon"] ?? new JArray()) polygon.Add(new(
                    (float)pt[0], (float)pt[1]));
                if (polygon.Count < 3)
                    throw new InvalidDataException($"{path}: tree rings {e["id"]} need a polygon.");
                // By default the ring reaches 0.6 m beyond the crown edge.
                float margin = (float?)e["marginMeters"] ?? 0.6f;
                foreach (var tree in canopies)
                {
                    var at = new UnityEngine.Vector2(tree.x, tree.z);
                    if (!Inside(polygon, at)) continue;
                    bool covered = false;
                    for (int i = 0; i < explicitCount && !covered; i++)
                        covered = Inside(areas[i].Polygon, at);
                    if (covered) continue;
                    // Example: a 6 m crown with the default margin gives a ring of radius 3.6 m.
                    float outer = tree.crownDiameterMeters / 2f + margin;
                    var ring = new List<UnityEngine.Vector2>(24);
                    for (int i = 0; i < 24; i++)
                    {
                        float t = i * UnityEngine.Mathf.PI * 2f / 24;
                        ring.Add(at + new UnityEngine.Vector2(
                            UnityEngine.Mathf.Cos(t), UnityEngine.Mathf.Sin(t)) * outer);
                    }
                    // Each ring's id joins the block id and the tree id; rings are neither rounded
                    // nor overlays.
                    areas.Add(new SiteGroundArea { Id = $"{e["id"]}:{tree.id}", Surface = surface,
                        Polygon = ring });
                }
            }
            return areas;
        }

        /// <summary>
        /// Even-odd ray test toward +x, with Vector2.y as z. The division runs only when the edge
        /// crosses p's height, so b.y - a.y is never zero there. Points exactly on an edge may fall
        /// on either side.
        /// </summary>
        static bool Inside(List<UnityEngine.Vector2> ring, UnityEngine.Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                var a = ring[i]; var b = ring[j];
                if ((a.y > p.y) != (b.y > p.y)
                    && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }
    }
}
