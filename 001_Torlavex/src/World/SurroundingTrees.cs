/*
 * Build makes a root object and, for each remembered tree, picks a kiawe model by the tree's hash
 * and places it on the ground, scaled to the crown diameter. If a vegetation renderer is given and
 * the species is loaded, the tree becomes a renderer copy. If the species is still coming and a
 * preview exists, the preview's largest stage is drawn and swapped for the model when
 * StandIns.Wait calls back. Otherwise a shadowless GameObject copy goes under a 480 m tile, with
 * its _Coverage materials replaced by shared thinned clones. Renderer copies are kept on a Variety
 * component, which redraws them when the art style's variety shape changes.
 */
using System;
using System.Collections.Generic;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.World
{
	// Context trees around a site. Each remembered tree is one of the kiawe models: drawn by the
	// vegetation renderer when it has the species (or a stand-in while the species is on its way),
	// and otherwise as a copy grouped under 480 m tiles, its crown materials thinned to the tree's
	// remembered opacity.
	public static class SurroundingTrees
	{
		const float TileMeters = 480f;
		/// <summary>
		/// Opacity is rounded into levels 0 to 32; 0.5 gives 16, and 0.49 also rounds to 16.
		/// </summary>
		const int CoverageLevels = 32;

		public static GameObject Build(SiteData site, ModelLibrary models,
			Func<float, float, float> groundY, Transform parent,
			VegetationRenderer vegetation = null)
		{
			var root = new GameObject("Surrounding trees");
			root.transform.SetParent(parent, false);
			// An empty root is still returned, so callers always get an object to hold.
			if (site.surroundingTrees == null || site.surroundingTrees.Count == 0) return root;
			// Each copy stands on the bottom of its model's bounds, centred across them; the larger
			// footprint scales the copy so the crown spans the remembered diameter.
			var models_ = new List<(GameObject prefab, Vector3 recenter, float width, VegetationSpecies species)>();
			var preview = vegetation != null ? StandIns.PreviewOf("kiawe") : null;
			foreach (var prefab in models.kiaweContext)
			{
				if (prefab == null) continue;
				var bounds = MappedCanopies.PrefabBounds(prefab);
				var species = vegetation != null
					? VegetationSpecies.Load(VegetationSpecies.ModelKey(prefab.name)) : null;
				// A species that is neither loaded nor on its way is reported.
				if (vegetation != null && species == null
					&& (preview == null || !StandIns.WillArrive(VegetationSpecies.ModelKey(prefab.name))))
					VegetationSpecies.ReportMissing(VegetationSpecies.ModelKey(prefab.name));
				// Recenter moves the bounds' bottom centre onto the pivot. Bounds centred at (1,
				// 2, 0.5) with min.y 0.3 give (-1, -0.3, -0.5).
				models_.Add((prefab, new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z),
					Mathf.Max(bounds.size.x, bounds.size.z), species));
			}
			// No usable prefab means no trees, only the empty root.
			if (models_.Count == 0) return root;
			var variety = root.AddComponent<Variety>();
			variety.vegetation = vegetation;
			variety.amount = ArtStyle.Current.VarietyShape;
			var tiles = new Dictionary<(int, int), Transform>();
			var fades = new Dictionary<(Material material, int level), Material>();
			foreach (var tree in site.surroundingTrees)
			{
				int level = Mathf.RoundToInt(Mathf.Clamp01(tree.opacity) * CoverageLevels);
				// Picks the model by hash: hash -7.6 with three models gives floor(7.6) = 7, and 7
				// % 3 = 1.
				var entry = models_[(int)(Math.Floor(Math.Abs(tree.hash)) % models_.Count)];
				var prefab = entry.prefab;
				var recenter = entry.recenter;
				float width = entry.width;
				var species = entry.species;
				string key = VegetationSpecies.ModelKey(prefab.name);
				if (species == null && preview != null && StandIns.WillArrive(key))
				{
					// The stand-in's largest stage until the species arrives, then the species itself.
					Vector3 at = SiteFrame.ToUnity(tree.x, groundY(tree.x, tree.z) + 0.11f, tree.z);
					Quaternion yaw = SiteFrame.YawToUnity((float)(tree.hash * 0.0017));
					int variant = MappedCanopies.Variant(tree.x, tree.z, preview.variants.Count);
					int stage = preview.StageCount - 1;
					Bounds standInBounds = preview.variants[variant].stages[stage].bounds;
					float radius = Mathf.Max(standInBounds.size.x, standInBounds.size.z) / 2f;
					// Fractional part of |hash| × 0.618034, so each tree gets a phase in [0, 1).
					float phase = (float)(Math.Abs(tree.hash) * 0.618034 % 1.0);
					// Maps levels 0 to 32 onto 0.8 to 1, so level 16 gives 0.9.
					float fade = Mathf.Lerp(0.8f, 1f, level / (float)CoverageLevels);
					var copy = new Variety.Copy {
						species = preview, variant = variant, stage = stage, fade = fade,
						at = at, yaw = yaw,
						scale = tree.crownDiameterMeters / Mathf.Max(0.01f, 2f * radius),
						key = PlantVariety.Key(tree.x, tree.z)
					};
					copy.handle = vegetation.Add(preview, variant, stage, copy.Matrix(variety.amount), phase, fade, false, 0f, true);
					// A negative handle means the renderer took nothing, so no copy is kept and no
					// swap is awaited.
					if (copy.handle >= 0)
					{
						variety.copies.Add(copy);
						StandIns.Wait(key, model =>
						{
							// Destroyed Unity objects compare equal to null, so a callback
							// arriving after teardown does nothing.
							if (vegetation == null || variety == null) return;
							copy.species = model; copy.variant = 0; copy.stage = 0;
							copy.scale = tree.crownDiameterMeters / width;
							copy.recenter = recenter;
							vegetation.Set(copy.handle, model, 0, 0, copy.Matrix(variety.amount), fade, false, 0f, true);
						});
					}
				}
				else if (level != 0 || species != null)
				{
					if (species != null)
					{
						var copy = new Variety.Copy {
							species = species, fade = Mathf.Lerp(0.8f, 1f, level / (float)CoverageLevels),
							recenter = recenter,
							at = SiteFrame.ToUnity(tree.x, groundY(tree.x, tree.z) + 0.11f, tree.z),
							yaw = SiteFrame.YawToUnity((float)(tree.hash * 0.0017)),
							scale = tree.crownDiameterMeters / width,
							key = PlantVariety.Key(tree.x, tree.z)
						};
						copy.handle = vegetation.Add(species, 0, 0, copy.Matrix(variety.amount),
							(float)(Math.Abs(tree.hash) * 0.618034 % 1.0), copy.fade, false, 0f, true);
						if (copy.handle >= 0) variety.copies.Add(copy);
					}
					else
					{
						// Grouped by the tile each one stands on.
						var tileKey = ((int)Math.Floor(tree.x / TileMeters), (int)Math.Floor(tree.z / TileMeters));
						if (!tiles.TryGetValue(tileKey, out var tile))
						{
							tile = tiles[tileKey] = new GameObject($"Tile {tileKey.Item1},{tileKey.Item2}").transform;
							tile.SetParent(root.transform, false);
						}
						var instance = new GameObject("kiawe").transform;
						instance.SetParent(tile, false);
						instance.SetPositionAndRotation(SiteFrame.ToUnity(tree.x, groundY(tree.x, tree.z) + 0.11f, tree.z),
							SiteFrame.YawToUnity((float)(tree.hash * 0.0017)));
						instance.localScale = Vector3.one * (tree.crownDiameterMeters / width);
						var copy = models.Instantiate(prefab, instance);
						copy.transform.localPosition = recenter;   // pivot-neutral (see the note above)
						foreach (var renderer in copy.GetComponentsInChildren<Renderer>())
						{
							renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
							renderer.receiveShadows = false;
							// Level 32 is full opacity and keeps the original materials.
							if (level < CoverageLevels)
							{
								// One thinned material per distinct material and level, shared by every
								// copy at that opacity.
								var materials = renderer.sharedMaterials;
								for (int m = 0; m < materials.Length; m++)
								{
									if (materials[m] == null || !materials[m].HasProperty("_Coverage")) continue;
									// Keyed by source material and level, so every copy at one
									// opacity shares a single clone.
									if (!fades.TryGetValue((materials[m], level), out var faded))
									{
										fades[(materials[m], level)] = faded = new Material(materials[m])
										{
											name = $"{materials[m].name} coverage {level}/{CoverageLevels}"
										};
										// For example, level 16 gives a coverage of 0.5.
										faded.SetFloat("_Coverage", level / (float)CoverageLevels);
									}
									materials[m] = faded;
								}
								renderer.sharedMaterials = materials;
							}
						}
					}
				}
			}
			return root;
		}

		// The copies the vegetation renderer draws, re-set when the art style's variety shape changes.
		public sealed class Variety : MonoBehaviour {
			public VegetationRenderer vegetation;
			public float amount;
			public readonly List<Copy> copies = new List<Copy>();

			void OnEnable() {
				// Subscribed only while enabled, so a disabled or destroyed root receives no style
				// changes.
				ArtStyle.Changed += Restyle;
			}
			void OnDisable() {
				ArtStyle.Changed -= Restyle;
			}
			void Restyle() {
				float now = ArtStyle.Current.VarietyShape;
				// Nothing is redrawn if the amount is unchanged or the renderer is gone.
				if (now == amount || vegetation == null) return;
				amount = now;
				foreach (var copy in copies)
					vegetation.Set(copy.handle, copy.species, copy.variant, copy.stage, copy.Matrix(amount),
						copy.fade, false, 0f, true);
			}

			public sealed class Copy {
				public int handle, variant, stage;
				public VegetationSpecies species;
				public float fade, scale;
				public Vector3 at, recenter;
				public Quaternion yaw;
				public uint key;
				// The shape this tree is drawn with at the given variety amount.
				public Matrix4x4 Matrix(float amount) {
					var (shapeScale, rotation) = PlantVariety.Shape(key, amount);
					// Recenter is applied first, so the bounds' bottom centre lands at at. Then
					// the copy is scaled by the variety shape times scale, and turned by the
					// variety rotation after its yaw.
					return Matrix4x4.TRS(at, rotation * yaw, shapeScale * scale) * Matrix4x4.Translate(recenter);
				}
			}
		}
	}
}
