/*
 * What lies around a site: the surroundings' trees (SiteData.surroundings), the tree belts and
 * tree clearings its override file adds, and the draws that show them. QueueAll queues the draws
 * once a frame ahead of a manual render; a draw whose mesh was destroyed is counted as dropped.
 * Polyline measures distances along a road's centreline.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.World
{
    public static class Surroundings
    {
        /// <summary>The surroundings' draws, in world space, as their builder lays them.</summary>
        public static readonly List<(Mesh Mesh, Material Material, Matrix4x4 Matrix)> Batches = new List<(Mesh, Material, Matrix4x4)>();

        /// <summary>Draws that found their mesh gone, over the whole run.</summary>
        public static int DroppedBatches { get; private set; }

        static int queuedFrame = -1;

        /// <summary>Queues every draw for this frame's cameras; a second call in one frame does nothing.</summary>
        public static void QueueAll()
        {
            if (queuedFrame == Time.frameCount) return;
            queuedFrame = Time.frameCount;
            foreach (var (mesh, material, matrix) in Batches)
            {
                if (mesh == null) { DroppedBatches++; continue; }
                Graphics.DrawMesh(mesh, matrix, material, 0);
            }
        }

        /// <summary>A row of trees of one species, from the site's "treeBelts".</summary>
        public sealed class TreeBelt
        {
            public string Id;
            public string Species;
            /// <summary>Drawn as a planted tree rather than the surroundings' model.</summary>
            public bool DrawAsPlanted;
        }

        /// <summary>The site's tree belts; none without an override file or a "treeBelts" block.</summary>
        public static List<TreeBelt> TreeBelts(string siteId)
        {
            var belts = new List<TreeBelt>();
            var path = SiteOverrides.PathOf(siteId);
            if (string.IsNullOrEmpty(siteId) || !File.Exists(path)) return belts;
            foreach (JToken e in SiteOverrides.Read(path)["treeBelts"] ?? new JArray())
                belts.Add(new TreeBelt { Id = (string)e["id"], Species = (string)e["species"], DrawAsPlanted = (bool?)e["asPlanted"] ?? false });
            return belts;
        }

        /// <summary>The site's tree clearings, each a polygon of site x, z; none without a "treeClearings" block.</summary>
        public static List<List<Vector2>> TreeClearings(string siteId)
        {
            var clearings = new List<List<Vector2>>();
            var path = SiteOverrides.PathOf(siteId);
            if (string.IsNullOrEmpty(siteId) || !File.Exists(path)) return clearings;
            foreach (JToken e in SiteOverrides.Read(path)["treeClearings"] ?? new JArray())
            {
                var polygon = new List<Vector2>();
                foreach (JToken pt in e["polygon"] ?? new JArray()) polygon.Add(new Vector2((float)pt[0], (float)pt[1]));
                if (polygon.Count < 3)
                    throw new InvalidDataException($"{path}: tree clearing {e["id"]} needs a polygon.");
                clearings.Add(polygon);
            }
            return clearings;
        }

        /// <summary>Whether site x, z lies inside any of the clearings (even-odd rule).</summary>
        public static bool InClearing(List<List<Vector2>> clearings, float x, float z)
        {
            foreach (var ring in clearings)
            {
                bool inside = false;
                for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                    if ((ring[i].y > z) != (ring[j].y > z)
                        && x < (ring[j].x - ring[i].x) * (z - ring[i].y) / (ring[j].y - ring[i].y) + ring[i].x)
                        inside = !inside;
                if (inside) return true;
            }
            return false;
        }

        /// <summary>The surroundings' own trees; none when the site carries no surroundings.</summary>
        public static IEnumerable<SiteData.SourceTree> SurroundingTrees(SiteData site)
        {
            foreach (var tree in site?.surroundings?.trees ?? new List<SiteData.SourceTree>())
                if (tree != null) yield return tree;
        }

        /// <summary>A line through points, measured by distance along it from its first point.</summary>
        public sealed class Polyline
        {
            readonly List<Vector2> points;
            readonly float[] along;

            public Polyline(IReadOnlyList<Vector2> points)
            {
                this.points = new List<Vector2>(points);
                along = new float[this.points.Count];
                for (int i = 1; i < along.Length; i++)
                    along[i] = along[i - 1] + Vector2.Distance(this.points[i - 1], this.points[i]);
            }

            public float Length => along.Length == 0 ? 0f : along[along.Length - 1];

            /// <summary>The distance along the line of its nearest point to p.</summary>
            public float Project(Vector2 p)
            {
                float best = 0f, bestGap = float.PositiveInfinity;
                for (int i = 0; i + 1 < points.Count; i++)
                {
                    var a = points[i]; var ab = points[i + 1] - a;
                    float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-6f));
                    float gap = (a + ab * t - p).sqrMagnitude;
                    if (gap < bestGap) { bestGap = gap; best = along[i] + t * (along[i + 1] - along[i]); }
                }
                return best;
            }

            /// <summary>The point at a distance along the line, clamped to its ends, and the unit direction there.</summary>
            public (Vector2 Point, Vector2 Tangent) At(float distance)
            {
                if (points.Count == 0) return (Vector2.zero, Vector2.zero);
                if (points.Count == 1) return (points[0], Vector2.zero);
                int i = 0;
                while (i + 2 < points.Count && along[i + 1] < distance) i++;
                var a = points[i]; var b = points[i + 1];
                float span = along[i + 1] - along[i];
                float t = span > 0f ? Mathf.Clamp01((distance - along[i]) / span) : 0f;
                return (Vector2.Lerp(a, b, t), (b - a).normalized);
            }
        }
    }
}
