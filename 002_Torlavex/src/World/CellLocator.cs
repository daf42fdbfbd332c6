/*
 * Places each cell of a site into square buckets that cover its boundary's bounding box, or only
 * its own point if it has no boundary. Each query then looks at one bucket, or a square of
 * buckets, instead of every cell. Find tests the point against the polygons in its bucket. Near
 * returns the candidates around a point without testing any geometry. One locator per site is
 * built lazily and shared through a weak table.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Torlavex.World
{
    // Which cell this position is in, found through a grid of square buckets laid over the cells'
    // bounding boxes: no tree, no recursion, nothing allocated per query.
    //
    // Built once per site and cached on it, so the cells' boundaries are read once in total.
    public sealed class CellLocator
    {
        const float Bucket = 10f;       // side of a bucket, in world units

        // A weak table: the cache lives as long as the site, it holds nothing of it, and a second
        // site at a reused address cannot find the first one's locator.
        static readonly ConditionalWeakTable<SiteData, Lazy<CellLocator>> shared =
            new ConditionalWeakTable<SiteData, Lazy<CellLocator>>();

        /// <summary>
        /// The same GetValue-with-Lazy pattern as WeakTables.GetOrBuild, so concurrent first calls
        /// for one site build a single locator.
        /// </summary>
        public static CellLocator For(SiteData site) => shared.GetValue(site,
            s => new Lazy<CellLocator>(() => new CellLocator(s), LazyThreadSafetyMode.ExecutionAndPublication)).Value;

        /// <summary>
        /// A cell appears in every bucket its bounding box touches, so one cell may sit in many
        /// lists. Buckets that no cell touches have no entry.
        /// </summary>
        readonly Dictionary<(int, int), List<SiteData.Cell>> buckets = new Dictionary<(int, int), List<SiteData.Cell>>();
        public CellLocator(SiteData site)
        {
            // A null site or a null cell list leaves the table empty. Find then returns null and
            // Near returns an empty list.
            if (site?.cells == null) return;
            foreach (var cell in site.cells)
            {
                var bounds = cell.boundary;
                if (bounds != null && bounds.Count > 0)
                {
                    var minX = float.MaxValue; var maxX = float.MinValue;
                    var minZ = float.MaxValue; var maxZ = float.MinValue;
                    foreach (var p in cell.boundary)
                    {
                        if (p.x < minX) minX = p.x;
                        if (p.x > maxX) maxX = p.x;
                        if (p.z < minZ) minZ = p.z;
                        if (p.z > maxZ) maxZ = p.z;
                    }
                    // Both ends are inclusive. For example, a box spanning x from 5 to 25 covers
                    // bucket columns 0, 1 and 2.
                    for (var i = Key(minX); i <= Key(maxX); i++)
                        for (var k = Key(minZ); k <= Key(maxZ); k++)
                            AddBucket((i, k), cell);
                }
                else AddBucket((Key(cell.x), Key(cell.z)), cell);
            }
        }

        void AddBucket((int, int) key, SiteData.Cell cell)
        {
            if (!buckets.TryGetValue(key, out var list)) buckets[key] = list = new List<SiteData.Cell>();
            list.Add(cell);
        }

        // The cell whose boundary contains this point, if one does. Cells without a boundary are
        // never found this way.
        public SiteData.Cell Find(float x, float z)
        {
            // Only the bucket that holds the point is searched. This is enough because every
            // bucket that a cell's bounding box touches lists that cell.
            if (!buckets.TryGetValue((Key(x), Key(z)), out var list)) return null;
            foreach (var cell in list)
                if (cell.boundary != null && cell.boundary.Count > 0 && Contains(cell.boundary, x, z))
                    return cell;
            return null;
        }

        // Every cell in a bucket that could lie within `radius` of this point, each once, with some
        // margin beyond the radius.
        public List<SiteData.Cell> Near(float x, float z, float radius)
        {
            var found = new List<SiteData.Cell>();
            if (radius < 0 || buckets.Count == 0) return found;
            // The extra 0.6 of a bucket side widens the square that is searched. With x 15, radius
            // 0 and a reach of 6, the columns run from Key(9) = 0 to Key(21) = 2.
            var reach = radius + Bucket * 0.6f;
            // The set is needed because a cell listed in several of the scanned buckets must
            // appear in the result only once.
            var seen = new HashSet<SiteData.Cell>();
            for (var i = Key(x - reach); i <= Key(x + reach); i++)
                for (var k = Key(z - reach); k <= Key(z + reach); k++)
                    if (buckets.TryGetValue((i, k), out var list))
                        foreach (var cell in list)
                            if (seen.Add(cell)) found.Add(cell);
            return found;
        }

        /// <summary>
        /// Math.Floor keeps negative coordinates in their own buckets. For example, -0.5 gives
        /// bucket -1, where truncation would give 0 and merge it with 0 to 10.
        /// </summary>
        static int Key(float value) => (int)Math.Floor(value / Bucket);

        // Even-odd crossings of a ray from the point. An edge level with the point is not a crossing,
        // so a point on the border between two cells falls on one side only.
        static bool Contains(List<SiteData.Point> polygon, float x, float z)
        {
            var inside = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var a = polygon[i]; var b = polygon[j];
                // The first test also excludes edges with equal z values, so the division below
                // never divides by zero.
                if ((a.z > z) != (b.z > z) && x < (b.x - a.x) * (z - a.z) / (b.z - a.z) + a.x)
                    inside = !inside;
            }
            return inside;
        }
    }
}
