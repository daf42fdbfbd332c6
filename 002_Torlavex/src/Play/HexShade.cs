/*
 * Computes the shaded fraction of one hex by multiplying together the light that every shading
 * source leaves through. Those sources are non-pre-existing trees on the hex at full share, mapped
 * canopies not in the removed set, and non-pre-existing trees on each neighbour at a reduced
 * share. Neighbour records come from the hexOf callback.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.Play
{
	/// <summary>
	/// How much of a hex's ground is covered from the sun. Three things shade: a living tree on the hex (full share),
	/// a living tree on a neighbouring hex (<see cref="NeighborShadeShare"/>), and the resident canopies mapped onto
	/// the cell. Trees marked pre-existing do not count.
	/// </summary>
	public static class HexShade
	{
		public const double NeighborShadeShare = 0.375;

		/// <summary>The share of a tree's shade cast at each growth stage (0-5).</summary>
		static readonly double[] StageShade = { 0, 0, 0.125, 0.25, 0.5, 1.0 };

		static double TreeLight(JToken plant, SpeciesCatalog catalog, double share)
		{
			// A missing growth reads as 0 and is then treated as stage 1, whose stage shade is 0,
			// and stages outside 0-5 are clamped. A neighbour at stage 4 with a ShadeCast of 0.8
			// lets through 1 - 0.375 × 0.8 × 0.5 = 0.85.
			int g = (int?)plant["growth"] ?? 0;
			if (g == 0) g = 1;
			return 1.0 - share * SoilBank.Of(catalog?.Get((string)plant["species"])).ShadeCast
				* StageShade[Math.Max(0, Math.Min(5, g))];
		}

		/// <summary>
		/// The cover of a hex's ground (0.0-1.0). Each shading source leaves part of the light through; the cover is
		/// one minus the product of what they leave. <paramref name="hexOf"/> looks up a neighbouring hex's record by
		/// its id, so that the trees standing on it can be read.
		/// </summary>
		public static double Of(SiteData.Cell cell, JToken state, SpeciesCatalog catalog,
			ICollection<string> removed, IReadOnlyDictionary<string, SiteData.MappedCanopy> canopies,
			Func<string, JToken> hexOf)
		{
			// Checked up front, so it throws even for a cell with no neighbours.
			if (hexOf == null) throw new ArgumentNullException(nameof(hexOf), "HexShade.Of reads the neighbours' trees (G3): pass the world's hex records.");
			// Sources combine multiplicatively: two that leave 0.5 and 0.8 give light 0.4 and
			// cover 0.6.
			double light = 1.0;
			foreach (var (kind, plant) in SiteRules.Entries(state))
				if (kind == "tree" && (bool?)plant["preExisting"] != true) light *= TreeLight(plant, catalog, 1.0);
			if (cell?.canopies != null)
				foreach (var id in cell.canopies)
					if (id != null && (removed == null || !removed.Contains(id)))
					{
						// A canopy id missing from the mapping, or any canopy when there is no
						// mapping at all, is shaded as the "kiawe" species.
						string species = canopies != null && canopies.TryGetValue(id, out var c) ? c.speciesId : null;
						light *= 1.0 - SoilBank.Of(catalog?.Get(species ?? "kiawe")).ShadeCast;
					}
			if (cell?.neighbors != null)
				foreach (var n in cell.neighbors)
					foreach (var (kind, plant) in SiteRules.Entries(n == null ? null : hexOf(n)))
						if (kind == "tree" && (bool?)plant["preExisting"] != true)
							light *= TreeLight(plant, catalog, NeighborShadeShare);
			return 1.0 - light;
		}
	}
}
