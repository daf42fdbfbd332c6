/*
 * Builds the list of what the lighting may find in shade: a sphere for each plant that still lives
 * in its hex, and a raised point over each chosen hex. Hexes picks the cells, keeping the MaxHexes
 * nearest by squared distance when more are selected. Build then clears the caller's list and
 * fills it, plants first and hexes second, adding each key only once. A plant's foot, height and
 * radius come from the caller's Extent delegate when it succeeds. Otherwise they come from the
 * plant's JSON position inside its hex, with small fixed sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Vegetation;
using Torlavex.World;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Target = Torlavex.Vegetation.ShadeView.Target;

namespace Torlavex.Play
{
    /// <summary>
    /// What can be in shade: one sphere per resident plant, sized to it, and one point over each
    /// selected hex, so a hex whose trees were cut down still has a target.
    /// </summary>
    public static class ShadeTargets
    {
        /// <summary>
        /// At most this many hexes take part; where there are more, the nearest are kept.
        /// </summary>
        public const int MaxHexes = 48;

        public const float OwnFoot = 0.5f;

        /// <summary>Measures a plant from its id and canopy ids: its foot, height and radius; false where it cannot.</summary>
        public delegate bool Extent(string id, IReadOnlyList<string> canopyIds, out Vector3 foot, out float height, out float radius);

        /// <summary>
        /// One in-plant sphere at about the middle of the plant (at least 0.25 m above its foot),
        /// sized at 0.8 times its radius, between 0.3 m and 4 m.
        /// </summary>
        public static Target Plant(string id, Vector3 foot, float height, float radius, bool spreads = false) =>
            new($"plant:{id}", foot + Vector3.up * Mathf.Max(0.5f * height, 0.25f),
                Mathf.Clamp(0.8f * radius, 0.3f, 4), CrownsFrom(height), spreads ? 0 : 0.5f);

        /// <summary>The crown sphere's size for a plant of this height.</summary>
        public static float CrownsFrom(float height) => Mathf.Max(1.5f, 0.5f * height);

        /// <summary>One point over a hex, raised by half its tallest plant (between 0.25 m and 1.5 m).</summary>
        public static Target Hex(string index, Vector3 ground, float tallest, float hexRadius) =>
            new($"hex:{index}", ground + Vector3.up * Mathf.Clamp(0.5f * tallest, 0.25f, 1.5f),
                0.85f * hexRadius, CrownsFrom(0), 0.85f * hexRadius);

        /// <summary>
        /// The hexes the participants go to: all selected ones where there are at most MaxHexes,
        /// otherwise the MaxHexes nearest, nearest first.
        /// </summary>
        public static IEnumerable<SiteData.Cell> Hexes(IReadOnlyCollection<string> selection, IReadOnlyDictionary<string, SiteData.Cell> cells, Vector2 near)
        {
            var kept = new List<SiteData.Cell>(Mathf.Min(selection.Count, MaxHexes));
            // At or under the cap, selection order is kept, unknown indices are dropped and no
            // distances are computed.
            if (selection.Count <= MaxHexes) { foreach (var index in selection) if (cells.TryGetValue(index, out var cell)) kept.Add(cell); return kept; }
            var d = new List<float>(MaxHexes + 1);
            foreach (var index in selection)
            {
                if (!cells.TryGetValue(index, out var cell)) continue;
                // This is the squared distance in the ground plane, with near.y standing for z.
                // For example, a cell at (3, 4) with near at (0, 0) gives 25.
                var w = (cell.x - near.x) * (cell.x - near.x) + (cell.z - near.y) * (cell.z - near.y);
                // Once the list is full, a hex no nearer than the current farthest is skipped, so
                // on ties the one met first stays.
                if (kept.Count == MaxHexes && w >= d[MaxHexes - 1]) continue;
                // Insertion sort from the end. The new hex lands after any equal distances, which
                // keeps d and kept in step and in ascending order.
                var slot = d.Count;
                while (slot > 0 && d[slot - 1] > w) slot--;
                d.Insert(slot, w); kept.Insert(slot, cell);
                // Dropping entry 48 keeps the list at the cap.
                if (kept.Count > MaxHexes) { kept.RemoveAt(MaxHexes); d.RemoveAt(MaxHexes); }
            }
            // Over the cap, the result is ordered nearest first.
            return kept;
        }

        /// <summary>
        /// Fills the targets: one sphere per resident plant, then one point over each hex, each key once.
        /// </summary>
        public static void Build(List<Target> into, IEnumerable<(string Id, SiteData.Cell Cell)> plants,
            IEnumerable<SiteData.Cell> hexes, Func<SiteData.Cell, IReadOnlyList<JObject>> residents, Extent extent, Func<float, float, float> groundY, float hexRadius)
        {
            // The caller's list is reused, so targets from any earlier build are discarded.
            into.Clear();
            var keys = new HashSet<string>();
            // A plant that is no longer among its hex's residents shades nothing, so it is skipped.
            foreach (var (id, cell) in plants)
            {
                // Null entries and repeated plant ids are skipped; only the first occurrence is
                // used.
                if (id == null || cell == null || keys.Contains($"plant:{id}")) continue;
                // Residents are matched by their "id" string. A null residents list counts as no
                // match.
                var resident = residents(cell)?.FirstOrDefault(p => (string)p["id"] == id);
                if (resident == null) continue;
                var (foot, height, radius) = FootprintOf(resident, cell);
                // spreads is true only when the resident has neither a position nor canopyIds, and
                // then Plant passes 0 instead of 0.5. For example, height 6 and radius 2 give a
                // centre 3 m above the foot, a size of 1.6 and a crown of 3.
                Add(Plant(id, foot, height, radius, resident?["position"] == null && resident?["canopyIds"] == null));
            }
            foreach (var cell in hexes)
            {
                // The tallest resident sets the point's height over the hex.
                var tallest = 0f;
                // A hex with no residents keeps a tallest of 0, and Hex then raises its point by
                // the minimum 0.25 m. A tallest of 4 would give 2, which is capped at 1.5.
                foreach (var resident in residents(cell) ?? Array.Empty<JObject>()) tallest = Mathf.Max(tallest, FootprintOf(resident, cell).Item2);
                // The point stands over the cell's centre, at the ground height groundY returns
                // there.
                var foot = SiteFrame.ToUnity(cell.x, groundY(cell.x, cell.z), cell.z);
                Add(Hex(cell.index, foot, tallest, hexRadius));
            }
            // A key's point is its own (Plant and Hex compute it out of this one foot and height),
            // so a duplicate's cannot differ from the one that is here.
            void Add(Target target) { if (keys.Add(target.Key)) into.Add(target); }

            // The extent is asked first; without one, the plant stands at its position within the
            // hex (or the hex's centre) with a small default size.
            (Vector3 Foot, float Height, float Radius) FootprintOf(JObject plant, SiteData.Cell cell)
            {
                var id = (string)plant["id"];
                var canopyIds = (plant["canopyIds"] as JArray)?.Select(c => (string)c).ToList();
                // When the extent succeeds, its values are used as they are, with no clamping
                // here.
                if (extent(id, canopyIds, out var foot, out var height, out var radius)) return (foot, height, radius);
                var p = plant["position"];
                // The position is an offset from the cell's centre, and a missing component counts
                // as 0.
                var x = cell.x + ((float?)p?["x"] ?? 0);
                var z = cell.z + ((float?)p?["z"] ?? 0);
                // The fallback height is always 0.5. A plant without a position gets 0.85 of the
                // hex radius, for example 1.7 when hexRadius is 2; a plant with a position gets
                // 0.5.
                return (SiteFrame.ToUnity(x, groundY(x, z), z), 0.5f, p == null ? 0.85f * hexRadius : 0.5f);
            }
        }
    }
}
