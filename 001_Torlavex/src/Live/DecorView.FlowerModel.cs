/*
 * Builds one flower model per garden item and keeps it drawn, swaying and wilting. BuildModel
 * instantiates the prefab and drops the pot or non-pot variant. It sorts renderers into a close
 * tier, a play tier and a far tier of bloom dots on an LODGroup, recolours petals through cached
 * palette materials, and then calls SetUpSway. SetUpSway pairs each renderer with a sway arm and
 * clears SwaySet, so the next ApplySway pushes the per-part shader data. ShowModel and WiltModel
 * later toggle and tint the same Plant, Sprays, Dots and SwayParts arrays through the shared
 * property block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using Torlavex.Vegetation;
using Torlavex.World;
using static Torlavex.World.SceneScan;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Torlavex.Live
{
    public sealed partial class DecorView : Play.IDecorView, IBulk
    {
        /// <summary>
        /// Cached once so SetWilt can set the wilt float by id instead of looking up the name on
        /// every call.
        /// </summary>
        private static readonly int WiltId = Shader.PropertyToID("_Wilt");

        /// <summary>Instantiates a flower model under the item's root and sorts its renderers into the close, play and dot tiers,
        /// the plant parts and the per-bloom sprays.</summary>
        private void BuildModel(Item item, ModelLibrary.FlowerModel model)
        {
            // Cleared before anything else so a rebuilt item keeps none of the previous model's
            // part lists.
            item.Parts = Array.Empty<DecorParts.Part>();
            item.Renderers = Array.Empty<Renderer>();
            item.PickParts = null;
            var instance = Object.Instantiate(model.prefab, item.Root.transform, false);
            instance.name = "model";
            instance.transform.localPosition = Vector3.zero;
            // Only a flower on a tree or a host gets a mount; without one, the mounted-root copies
            // further down are skipped.
            var mount = item.Tree == null && !item.Host.HasValue ? null : DecorLooks.LookOf(item.Id).MountOf(item.Version);
            instance.transform.localRotation = ModelFrame(item.Id);
            item.Model = instance;
            item.ModelPrefab = model.prefab.GetInstanceID();
            item.ModelScale = instance.transform.localScale;
            item.Size = 1f;
            item.SwaySize = 1f;
            item.SpraySize = null;
            item.Growth = null;
            item.GrowthSet = double.NaN;
            var closeParts = new List<Renderer>();
            var playParts = new List<Renderer>();
            var plantParts = new List<Renderer>();
            Renderer freeRoot = null;
            var freeLists = new List<Renderer>();
            var blooms = new List<Renderer>[4];
            for (var n = 0; n < blooms.Length; n++) blooms[n] = new List<Renderer>();
            var blossoms = new Renderer[4];
            var geometry = instance.GetComponentsInChildren<Renderer>(true);
            // The pot variant is used only for a flower on soil whose model actually has
            // pot-prefixed parts.
            item.PotSet = item.OnSoil && geometry.Any(r => r.name.StartsWith(PotPrefix, StringComparison.Ordinal));
            // Drops whichever variant is not in use: on soil with pot parts the plain parts go,
            // otherwise the pot parts go.
            foreach (var r in geometry)
                if (r.name.StartsWith(PotPrefix, StringComparison.Ordinal) != item.PotSet)
                {
                    // Destroy only takes effect at the end of the frame, so the renderer is
                    // unparented first; this keeps the second GetComponentsInChildren below from
                    // seeing it.
                    r.transform.SetParent(null, false);
                    Object.Destroy(r.gameObject);
                }
            foreach (var r in instance.GetComponentsInChildren<Renderer>(true))
            {
                // With PotSet on, every surviving renderer carries the prefix, so stripping it
                // lets the name checks below match pot and plain parts alike.
                if (item.PotSet) r.name = r.name.Substring(PotPrefix.Length);
                var part = r.name;
                // The growth part sits in both tiers but starts hidden; ShowModel enables it only
                // while the item is growing.
                if (part == GrowthPart)
                {
                    item.Growth = r;
                    r.enabled = false;
                    closeParts.Add(r);
                    playParts.Add(r);
                    continue;
                }
                // Names containing "-close" go to the close tier and cast shadows; all other parts
                // go to the play tier with shadows off.
                var closeCopy = part.Contains("-close");
                (closeCopy ? closeParts : playParts).Add(r);
                r.shadowCastingMode = closeCopy ? ShadowCastingMode.On : ShadowCastingMode.Off;
                if (part.StartsWith("free-roots", StringComparison.Ordinal))
                {
                    freeRoot = r;
                    freeLists.Add(r);
                    plantParts.Add(r);
                    continue;
                }
                if (part.StartsWith("plant", StringComparison.Ordinal)) { plantParts.Add(r); continue; }
                // each bloom's spray parts, with their rest pose kept for restoring later.
                var dash = part.LastIndexOf('-');
                // The bloom index is the number after the last dash, so "spray-play-2" lands in
                // bloom 2; an index outside 0 to 3 or a non-numeric suffix leaves the part only in
                // its tier.
                if (part.StartsWith("spray", StringComparison.Ordinal) && dash >= 0 && int.TryParse(part.Substring(dash + 1), out var bloom) && bloom >= 0 && bloom < blooms.Length)
                {
                    blooms[bloom].Add(r);
                    // the stalk keeps its authored pose.
                    if (!part.StartsWith("spray-stalk", StringComparison.Ordinal))
                    {
                        // Recorded so ShowModel can undo any rotation applied to the part after
                        // build.
                        item.SprayRest[r.transform] = r.transform.localRotation;
                        // the flower's dot: a flat quad at the spray mesh's centre, drawn in the far tier.
                        if (!closeCopy)
                        {
                            var quad = r.GetComponent<MeshFilter>()?.sharedMesh;
                            if (quad is not null)
                            {
                                var go = new GameObject("dot-" + bloom);
                                go.transform.SetParent(r.transform, false);
                                go.transform.localPosition = quad.bounds.center;
                                go.AddComponent<MeshFilter>().sharedMesh = DotQuad();
                                var mr = go.AddComponent<MeshRenderer>();
                                mr.sharedMaterial = models.flowerDot != null ? models.flowerDot : lit;
                                mr.shadowCastingMode = ShadowCastingMode.Off;
                                mr.GetPropertyBlock(block);
                                // The dot is sized from the spray mesh's bounds and the part's
                                // world scale, so a scaled-down model gets a proportionally
                                // smaller dot.
                                block.SetFloat("_Size", DotSize(quad.bounds, r.transform.lossyScale));
                                mr.SetPropertyBlock(block);
                                blossoms[bloom] = mr;
                            }
                        }
                    }
                }
            }
            if (mount != null && freeRoot != null)
            {
                // a mounted flower's roots: a close and a play copy built from the free roots' materials.
                var (roots, bark) = RootPart(instance.transform, "bark-roots-close", freeRoot.sharedMaterials);
                // Both copies reuse the free roots' materials; only the close copy keeps shadows,
                // matching the tier rule above.
                var (playRoots, playBark) = RootPart(instance.transform, "bark-roots-play", freeRoot.sharedMaterials);
                playBark.shadowCastingMode = ShadowCastingMode.Off;
                closeParts.Add(bark);
                playParts.Add(playBark);
                plantParts.Add(bark);
                plantParts.Add(playBark);
                item.RootsClose = roots;
                item.RootsPlay = playRoots;
                // The component holds the two root objects on the model instance itself.
                var owner = instance.AddComponent<DecorRootsOwner>();
                owner.Close = roots;
                owner.Play = playRoots;
                if (item.Host.HasValue)
                {
                    // on a host the root copies take over from the free roots.
                    foreach (var r in freeLists) r.gameObject.SetActive(false);
                    item.FaceRoots = new[] { bark, playBark };
                }
            }
            // Draping applies only to a soil place that drapes and a look that trails.
            if (item.SoilPlace is { } place && place.Drapes && DecorLooks.LookOf(item.Id).Trails)
                PotDrape.Apply(item.Root.transform, instance, place);
            item.Plant = plantParts.ToArray();
            item.Sprays = blooms.Select(list => list.ToArray()).ToArray();
            // the petals' colours by palette: each spray part but the stalk gets the look's flower colours.
            var look = DecorLooks.LookOf(item.Id);
            // A negative palette passes this check, and Mathf.Max maps it to the first flower
            // colours.
            if (look != null && item.Palette < look.Flowers.Count)
                foreach (var entry in item.Sprays)
                    foreach (var r in entry)
                        if (!r.name.StartsWith("spray-stalk", StringComparison.Ordinal))
                            if (look.Flowers[Mathf.Max(0, item.Palette)] != null || model.scanPalette != null)
                                r.sharedMaterials = r.sharedMaterials.Select(m => FlowerMaterial(look, model, item.Palette, look.Flowers[Mathf.Max(0, item.Palette)], m)).ToArray();
            item.Dots = blossoms;
            var group = instance.AddComponent<LODGroup>();
            // Three tiers: close parts, play parts, then only the dots; blooms without a dot are
            // filtered out so the LOD holds no null renderers.
            group.SetLODs(new[] { new LOD(CloseTierEnds, closeParts.ToArray()), new LOD(PlayTierEnds, playParts.ToArray()), new LOD(DotsEnd, blossoms.Where(d => d != null).ToArray()) });
            group.RecalculateBounds();
            // Runs last, after the dot objects exist, so dots are picked up as sway parts too.
            SetUpSway(item, model, instance);
        }

        /// <summary>Pairs each of the model's renderers with its sway arm by name, and its bloom ring where the arm is known.</summary>
        private void SetUpSway(Item item, ModelLibrary.FlowerModel model, GameObject root)
        {
            // A model without arms gets no sway data from this method.
            if (model.arms == null || model.arms.Count == 0) { item.SwayParts = null; return; }
            var parts = new List<ValueTuple<Renderer, FlowerSwayArm, int>>();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                var name = r.name;
                var dot = name.StartsWith("dot-", StringComparison.Ordinal);
                // the ring index from the part's name, -1 where it has none.
                var dash = name.LastIndexOf('-'); var ring = dash > 0 && int.TryParse(name.Substring(dash + 1), out var parsed) ? parsed : -1;
                // A dot borrows its bloom's play-spray arm, and the pot prefix is put back because
                // arm names keep it even though renderer names were stripped.
                var armName = (item.PotSet ? PotPrefix : string.Empty) + (dot ? "spray-play-" + ring : name);
                var arm = model.arms.FirstOrDefault(a => a.renderer == armName);
                // The ring is kept only where the matched arm carries a renderer name; otherwise
                // -1 makes the part sway as a leaf.
                parts.Add((r, arm, arm.renderer == null ? -1 : ring));
            }
            item.SwayParts = parts.ToArray();
            item.SwayReach = item.PotSet && model.potReach > 0f ? model.potReach : model.reach;
            // Clearing the last-applied frame forces the next ApplySway to push data even when
            // nothing has moved.
            item.SwaySet = null;
        }

        /// <summary>Pushes the sway shader's per-part data, host tree wind included, whenever the model's frame or its host's wind changed.</summary>
        private void ApplySway(Item item)
        {
            if (item.SwayParts == null || item.Model == null) return;
            var frame = item.Model.transform;
            CopyWindData? wind = item.Tree == null ? null : TreeWind?.Invoke(item.Tree);
            var set = (frame.position, frame.rotation, wind);
            // Skips all work while the model's position, rotation and host wind are unchanged
            // since the last push.
            if (item.SwaySet is { } last && last.Item1 == set.Item1 && last.Item2 == set.Item2 && Nullable.Equals(last.Item3, set.Item3)) return;
            item.SwaySet = set;
            var sway = DecorLooks.LookOf(item.Id).Sway;
            var phase = PlantPhase(item);
            // Without a host tree the flower's own position stands in as the foot, and the height
            // in w is 0.
            var foot = wind.HasValue ? wind.GetValueOrDefault().Foot : frame.position;
            var hostFoot = new Vector4(foot.x, foot.y, foot.z, wind?.Height ?? 0f);
            // x starts as the inverse of the host's height, so a 4 m host gives 0.25; with no wind
            // or zero height it stays 0.
            var branch = new Vector4(wind.HasValue && wind.GetValueOrDefault().Height > 0f ? 1f / wind.GetValueOrDefault().Height : 0f, 0f, 0f, 0f);
            if (wind.HasValue && TreeSurface?.Invoke(item.Tree) is { } surface && surface.Item1)
            {
                var shell = surface.Item2.Shell;
                if (shell is not null)
                {
                    var perMeter = surface.Item2.PerMeter;
                    // When the tree's surface is available, its trunk value per metre and the wind
                    // row at the flower's stage height replace the height-based default.
                    if (shell.trunkPerMeter > 0f) branch.x = shell.trunkPerMeter / perMeter;
                    var row = shell.RowWindAt(surface.Item2.ToStage(frame.position).y);
                    branch.y = row.x;
                    branch.z = row.y;
                    branch.w = row.z * perMeter;
                }
            }
            foreach (var (r, arm, ring) in item.SwayParts)
            {
                if (r == null) continue;
                // Each ring is offset from the plant's phase, so ring 2 starts at phase + 4.8
                // radians and blooms do not move in step.
                var armPhase = phase + Mathf.Max(0, ring) * 2.4f;
                // The frequency steps across rings around the midpoint 1.5: with Hz 1, ring 0 runs
                // at 2π·0.895 and ring 3 at 2π·1.105 radians per second.
                var armHz = sway.Hz * Mathf.PI * 2f * (1f + 0.07f * (Mathf.Max(0, ring) - 1.5f));
                var onArm = ring >= 0;
                var dot = r.name.StartsWith("dot-", StringComparison.Ordinal);
                var chord = onArm ? frame.TransformDirection(arm.chord) : Vector3.zero;
                if (!dot && !r.name.StartsWith("bark-roots", StringComparison.Ordinal))
                {
                    // widen the part's bounds by the sway's reach so a swung part isn't culled.
                    r.ResetLocalBounds();
                    var bounds = r.localBounds;
                    // Local bounds are in the part's own units, so the world margin is divided by
                    // its x scale; a reach of 0.1, an allowance of 0.05 and a scale of 0.5 expand
                    // by 0.6.
                    bounds.Expand(2f * (item.SwayReach + (wind?.Allowance ?? 0f)) / Mathf.Max(0.0001f, r.transform.lossyScale.x));
                    r.localBounds = bounds;
                }
                // The shared block is reloaded from this renderer first so values set on the
                // previous part don't carry over.
                r.GetPropertyBlock(block);
                block.SetVector(SwayHostFootId, hostFoot);
                block.SetVector(SwayHostBranchId, branch);
                block.SetVector(SwayHostShapeId, wind?.Shape ?? Vector4.zero);
                block.SetVector(SwayHostDataId, new Vector4(wind?.Seed ?? 0f, wind?.Allowance ?? 0f, armPhase, sway.Body));
                // The pad data comes from the part's transform relative to the model frame, not to
                // the world.
                block.SetVector(SwayPadId, FlowerSwayArm.Pad(frame.worldToLocalMatrix * r.transform.localToWorldMatrix, item.SwayReach));
                block.SetVector(SwayFlipId, FlowerSwayArm.FlipWords(arm.flips));
                // The arm's chord and length are turned into world space here, so a frame rotation
                // or scale change is caught by the check above.
                block.SetVector(SwayArmId, new Vector4(chord.x, chord.y, chord.z, onArm ? arm.length * frame.lossyScale.x : 0f));
                block.SetVector(SwayCurveId, new Vector4(dot ? arm.dot : onArm ? arm.start : 0f, onArm && !dot ? arm.span : 0f, armHz, onArm ? sway.Bend : 0f));
                // Arm parts get nod, flutter and the ring's frequency; parts off an arm get leaf
                // motion, with free roots on their own frequency.
                block.SetVector(SwayLocalId, onArm
                    ? new Vector4(sway.Nod, armHz, sway.Flutter, 0.9f)
                    : new Vector4(sway.Leaf, (r.name.StartsWith("free-roots", StringComparison.Ordinal) ? FreeRootHz : LeafHz) * Mathf.PI * 2f, 0.2f, 0f));
                r.SetPropertyBlock(block);
            }
            // SyncCopies runs only after all blocks are written, and only when the frame or wind
            // changed.
            SyncCopies(item);
        }

        /// <summary>One shared material per look, source material and palette: the scan palette for a petal where the model has one, the
        /// plain material for single-colour parts, else a copy of the source with the palette's layers. Made once and cached.</summary>
        private static Material FlowerMaterial(DecorLooks.Look look, ModelLibrary.FlowerModel model, int palette, DecorLooks.FlowerColours colours, Material source)
        {
            if (source == null) return null;
            // Materials that name no flower part are returned unchanged and never cached.
            var part = DecorLooks.FlowerPartOf(source.name);
            if (part == null) return source;
            // The cache key is look id, source name and palette, so every item sharing these three
            // gets the same material instance.
            var hatch = look.Id + "/" + source.name + "/" + palette;
            // A cached material that has since been destroyed compares equal to null and is
            // rebuilt.
            if (flowerMaterials.TryGetValue(hatch, out var made) && made != null) return made;
            if (model.scanPalette != null && part == "petal")
            {
                made = new Material(model.scanPalette);
                // With no palette colours, the scan material is told to use its own colours.
                if (colours == null) made.SetFloat("_ScanOwn", 1f);
                else
                {
                    DecorLooks.SetFlowerLayers(made, colours.Petal);
                    if (colours.Lip != null) { made.SetColor("_LipBase", colours.Lip.Base); made.SetColor("_LipThroat", colours.Lip.Throat); made.SetColor("_LipEdge", colours.Lip.Edge); }
                    if (colours.Column is { } dialColumn) made.SetColor("_ScanColumn", dialColumn);
                }
            }
            else
            {
                if (colours == null) return source;
                // Single-colour parts get the plain material with one base colour: column and
                // ridge use the column colour, and a bud uses the sepal base, falling back to the
                // petal base.
                if (part == "column" || part == "bud" || part == "pedicel" || part == "ridge" || part == "callus")
                {
                    var plain = part switch { "column" or "ridge" => colours.Column, "pedicel" => colours.Pedicel, "callus" => colours.Callus, _ => colours.Sepal?.Base ?? colours.Petal?.Base };
                    if (plain == null || models.flowerPlain == null) return source;
                    made = new Material(models.flowerPlain);
                    made.SetColor("_PalBase", plain.Value);
                }
                else
                {
                    // Sepals fall back to the petal layers when the palette has none of their own.
                    var layers = part == "sepal" ? (colours.Sepal ?? colours.Petal) : part == "lip" ? colours.Lip : colours.Petal;
                    if (layers == null) return source;
                    made = new Material(source);
                    DecorLooks.SetFlowerLayers(made, layers);
                }
            }
            made.name = source.name + " palette " + palette;
            // Stored and returned in one step, so later calls with the same key hit the cache.
            return flowerMaterials[hatch] = made;
        }

        /// <summary>Test read: the materials of the first bloom's first non-stalk spray part; empty where the flower isn't a model.</summary>
        public Material[] SprayMaterialsForTest(string cell, long n) =>
            ModelItem(cell, n, out var item) && item.Sprays.Length > 0 && item.Sprays[0].Length > 0
                ? item.Sprays[0].First(r => !r.name.StartsWith("spray-stalk", StringComparison.Ordinal)).sharedMaterials
                : Array.Empty<Material>();

        /// <summary>Test read: the first dot's colour; null where the flower has no dot.</summary>
        public Color? DotColourForTest(string cell, long n)
        {
            // Reads the dot's colour from its property block, not from its material.
            if (!items.TryGetValue(Key(cell, n), out var item) || item.Dots.Length == 0 || item.Dots[0] is null) return null;
            var block = new MaterialPropertyBlock();
            item.Dots[0].GetPropertyBlock(block);
            return block.GetColor("_BaseColor");
        }

        /// <summary>Test read: the world bounds of the first bloom's enabled spray parts, the stalk left out.</summary>
        public Bounds? SprayBoundsForTest(string cell, long n)
        {
            if (!items.TryGetValue(Key(cell, n), out var item) || item.Sprays.Length == 0) return null;
            Bounds? total = null;
            foreach (var r in item.Sprays[0])
            {
                if (!r.enabled || r.name.StartsWith("spray-stalk", StringComparison.Ordinal)) continue;
                // Bounds is a struct, so the copy is grown and written back.
                if (total is { } t)
                {
                    t.Encapsulate(r.bounds);
                    total = t;
                }
                else total = r.bounds;
            }
            return total;
        }

        /// <summary>One shared flat dot quad, 1 m across in XY, UVs the whole square.</summary>
        private static Mesh DotQuad()
        {
            if (dotQuad != null) return dotQuad;
            dotQuad = new Mesh { name = "decor dot" };
            // Four corners of a unit square centred on the origin, wound as two triangles sharing
            // the 0–2 diagonal.
            dotQuad.SetVertices(new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) });
            dotQuad.SetUVs(0, new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
            dotQuad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            // Set explicitly, the bounds give the quad depth it lacks on its own and extend past
            // its half-metre edges.
            dotQuad.bounds = new Bounds(Vector3.zero, Vector3.one * 2);
            return dotQuad;
        }

        /// <summary>A palette index's colour out of the look's own list, clamped; white where the look has no tints.</summary>
        private static Color TintOf(DecorLooks.Look look, int palette) =>
            look.Tints.Count == 0 ? Color.white : look.Tints[Mathf.Clamp(palette, 0, look.Tints.Count - 1)];

        private void ShowModel(Item item, DecorLooks.Look look, Color[] colors, bool visible)
        {
            var tint = TintOf(look, item.Palette);
            // while growing only the growth part draws; otherwise the plant parts do.
            var planting = item.Growth != null && item.State == "growing";
            foreach (var r in item.Plant) { r.enabled = visible && !planting; Paint(r, Pale(item, r, Color.white)); }
            if (item.Growth != null)
            {
                item.Growth.enabled = visible && planting;
                if (planting) { Paint(item.Growth, Pale(item, item.Growth, Color.white)); SetGrowth(item); }
            }
            // No bloom shows while planting; otherwise blooms at an index below Blooms show.
            var blooms = planting ? 0 : item.Blooms;
            for (var i = 0; i < item.Sprays.Length; i++)
            {
                var on = visible && i < blooms;
                foreach (var r in item.Sprays[i])
                {
                    r.enabled = on;
                    // restore each spray part's rest pose.
                    if (item.SprayRest.TryGetValue(r.transform, out var rest)) r.transform.localRotation = rest;
                    if (on) Paint(r, tint);
                }
                var dot = item.Dots[i];
                // Dots are tinted with the first colour, while spray parts get the look's tint.
                if (dot is not null) { dot.enabled = on; if (on) Paint(dot, colors[0]); }
            }
        }

        private void WiltModel(Item item, DecorLooks.Look look, Color[] colors, float share)
        {
            // SwayParts covers every renderer, dots and root copies included; without sway data
            // only plant and spray parts are wilted.
            if (item.SwayParts != null)
                foreach (var (r, _, _) in item.SwayParts) SetWilt(r, share);
            else
            {
                foreach (var r in item.Plant) SetWilt(r, share);
                foreach (var entry in item.Sprays) foreach (var r in entry) SetWilt(r, share);
            }
            for (var i = 0; i < item.Sprays.Length; i++)
            {
                var dot = item.Dots[i];
                // Hidden dots keep their colour; only dots on screen are repainted toward the wilt
                // colour.
                if (dot is not null && dot.enabled) Paint(dot, WiltColor(colors[0], share));
            }
        }

        private void SetWilt(Renderer renderer, float share)
        {
            if (renderer == null) return;
            // The shared block is reloaded from this renderer first so its other sway and colour
            // values survive the write.
            renderer.GetPropertyBlock(block);
            block.SetFloat(WiltId, share);
            renderer.SetPropertyBlock(block);
        }
    }
}
