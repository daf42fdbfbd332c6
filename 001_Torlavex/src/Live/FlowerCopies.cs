/*
 * Draws each flower model as instanced copies in a shared VegetationRenderer instead of through
 * its own renderers. Show reads a model's renderers into parts, each a close renderer with an
 * optional play renderer, dot and card. Each part is hashed into a key that picks or builds a
 * shared VegetationSpecies with canonical copy materials, and the part is then placed as a seated
 * instance while the original renderers are forced off. Learn captures a model as a Kind so that
 * ShowKind can place the same flower later with no model at all. When adding a flower would pass
 * the instance limit, the flower keeps only its dot renderers. Stopwatches add up the time spent
 * for Spent, and Release destroys everything this object created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Live
{
    /// <summary>
    /// Draws flowers as copies of their parts instead of as the renderers that hold
    /// them (docs/design/SUPERBLOOM.md, step 1).
    /// </summary>
    public sealed class FlowerCopies
    {
        /// <summary>
        /// Copies stay on unless the -flowerCopies launch argument is exactly "off"; a missing
        /// argument or any other value leaves them on.
        /// </summary>
        public static bool On => LaunchArguments.Value("-flowerCopies") != "off";

        /// <summary>
        /// Used when -flowerShadows is missing, cannot be parsed or is negative.
        /// </summary>
        private const int ShadowLevels = 2;
        /// <summary>
        /// Given to every stage as its windAllowance.
        /// </summary>
        private const float WindReach = 0.35f;
        /// <summary>
        /// Instances of the renderer's Ceiling held back from flowers. Without an explicit limit,
        /// flowers may fill Ceiling minus this many.
        /// </summary>
        private const int Reserve = 1 << 15;
        /// <summary>
        /// Every material of a part must know this keyword for the part to be read (Takes). Each
        /// canonical copy material has it enabled.
        /// </summary>
        private const string CopyKeyword = "_PLANT_COPY";
        /// <summary>
        /// DrawsItsCard accepts play materials on this shader, or on PaletteShader when _ScanOwn is
        /// above one half.
        /// </summary>
        private const string FoliageShader = "Torlavex/Foliage";
        private const string PaletteShader = "Torlavex/FlowerPalette";

        /// <summary>
        /// Keyed by the model's instance id. A model that could not be read keeps an entry whose
        /// Parts is null, so it is never read again until Forget or Clear.
        /// </summary>
        private readonly Dictionary<int, Flower> flowers = new Dictionary<int, Flower>();
        /// <summary>
        /// Parts whose keys hash equal share one species, and with it one set of copy materials and
        /// LODs, across all flowers.
        /// </summary>
        private readonly Dictionary<PartKey, Torlavex.Vegetation.VegetationSpecies> species =
            new Dictionary<PartKey, Torlavex.Vegetation.VegetationSpecies>();
        private readonly VegetationRenderer renderer;
        /// <summary>
        /// Scratch block shared by many methods. ArmOf and DataOf read whatever block was loaded
        /// last, so each of their calls has to come right after a GetPropertyBlock on the renderer
        /// in question.
        /// </summary>
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// Four switch sizes, cloned into every species built here.
        /// </summary>
        private readonly float[] switches;
        private readonly int shadowLevels;
        /// <summary>
        /// Ceiling on renderer.InstanceCount that new flowers and new kind flowers must stay under.
        /// </summary>
        private readonly int limit;
        private int shows;
        /// <summary>
        /// Warning texts already logged, so each distinct reason is logged only once.
        /// </summary>
        private readonly HashSet<string> reported =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Species and materials created here; Release destroys them.
        /// </summary>
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// One copy material per pair of source material and look, so parts that share a source
        /// material also share its copy.
        /// </summary>
        private readonly Dictionary<(Material, int look), Material> canonical =
            new Dictionary<(Material, int look), Material>();
        /// <summary>
        /// Look indices. They select the block of rows in LooksOf and the _CopyLook value written
        /// into each copy material.
        /// </summary>
        private const int CloseLook = 0, PlayLook = 1, DotLook = 2, LookCount = 3;

        /// <summary>
        /// Clear runs first so that every instance and every hidden renderer is restored while the
        /// species still exist. Kinds are dropped as well because their parts refer to species that
        /// are destroyed here.
        /// </summary>
        public void Release()
        {
            Clear();
            foreach (var o in owned)
                if (o != null) { if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o); }
            owned.Clear();
            species.Clear();
            canonical.Clear();
            kinds.Clear();
        }

        /// <summary>
        /// With -flowerRecords set to "parts", learned kinds get Record -1, and ShowKind places one
        /// seated instance per part instead of a single record.
        /// </summary>
        private static readonly bool PartCopies = LaunchArguments.Value("-flowerRecords") == "parts";

        /// <summary>
        /// A limit of zero or more is taken as given. Otherwise -flowerCopyCeiling is used when it
        /// parses to zero or more, capped at Ceiling minus Reserve: a value of 1000 gives min(1000,
        /// Ceiling − 32768). Anything else falls back to the cap itself.
        /// </summary>
        public FlowerCopies(VegetationRenderer renderer, int limit = -1)
        {
            this.renderer = renderer;
            this.limit = limit >= 0
                ? limit
                : int.TryParse(LaunchArguments.Value("-flowerCopyCeiling"),
                               NumberStyles.Integer, CultureInfo.InvariantCulture, out var reservation) &&
                  reservation >= 0
                    ? Mathf.Min(reservation, VegetationRenderer.Ceiling - Reserve)
                    : VegetationRenderer.Ceiling - Reserve;
            switches = Numbers(LaunchArguments.Value("-flowerLevels"), DefaultSwitches);
            shadowLevels = int.TryParse(LaunchArguments.Value("-flowerShadows"),
                                        NumberStyles.Integer, CultureInfo.InvariantCulture,
                                        out var shadows) && shadows >= 0
                ? shadows
                : ShadowLevels;
            // Sets the shader globals on every construction from the static launch flags. This
            // sets _CardSpreadOff to 1 when -cardSpread is "off".
            Shader.SetGlobalFloat(DotShareId, DotShare ? 1f : 0f);
            Shader.SetGlobalFloat(CardSpreadOffId, CardSpread ? 0f : 1f);
        }

        public static readonly int CardSpreadOffId = Shader.PropertyToID("_CardSpreadOff");
        private static readonly bool DotShare =
            LaunchArguments.Value("-flowerDotShare") == "on";
        private static readonly int DotShareId = Shader.PropertyToID("_FlowerDotShare");
        private static readonly bool CardSpread =
            LaunchArguments.Value("-cardSpread") != "off";
        private static readonly bool Cards =
            LaunchArguments.Value("-flowerCards") != "off";
        private static readonly bool FarLeaves =
            LaunchArguments.Value("-flowerFarLeaves") == "on";
        private static readonly string ShadowMesh =
            LaunchArguments.Value("-flowerShadowMesh");

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int SwayHostDataId = Shader.PropertyToID("_SwayHostData");
        private static readonly int SwayArmId = Shader.PropertyToID("_SwayArm");
        private static readonly int SwayCurveId = Shader.PropertyToID("_SwayCurve");
        private static readonly int SwayLocalId = Shader.PropertyToID("_SwayLocal");
        private static readonly int SwayHostBranchId = Shader.PropertyToID("_SwayHostBranch");
        private static readonly int SwayHostShapeId = Shader.PropertyToID("_SwayHostShape");
        private static readonly int SwayPadId = Shader.PropertyToID("_SwayPad");
        private static readonly int SwayFlipId = Shader.PropertyToID("_SwayFlip");
        private static readonly int CopyLookId = Shader.PropertyToID("_CopyLook");
        private static readonly int PlantGrowthId = Shader.PropertyToID("_PlantGrowth");
        private static readonly int ScanOwnId = Shader.PropertyToID("_ScanOwn");

        /// <summary>
        /// Counts the call and times it. Returns true only when the model is now drawn as copies;
        /// false covers a model that cannot be read and a flower pushed down to dots only.
        /// </summary>
        public bool Show(UnityEngine.GameObject model)
        {
            shows++;
            showTime.Start();
            try { return ShowTimed(model); }
            finally { showTime.Stop(); }
        }
        /// <summary>
        /// The stopwatches only add up across calls and are never reset; Spent reports their
        /// totals.
        /// </summary>
        private readonly Stopwatch showTime = new Stopwatch();
        private readonly Stopwatch readTime = new Stopwatch();
        private readonly Stopwatch speciesTime = new Stopwatch();
        private readonly Stopwatch copyTime = new Stopwatch();
        private readonly Stopwatch dotsTime = new Stopwatch();
        // Re-used for reading and keying parts.
        private readonly List<Material> keyMaterials = new List<Material>();

        /// <summary>
        /// True when the item is active in the hierarchy. Otherwise the item's own chain is walked
        /// up to the renderer's parent. The item counts as shown if every object on that chain is
        /// active itself, so an inactive site or anything above it does not hide the item. Without
        /// a renderer, the walk runs to the scene root.
        /// </summary>
        public bool ShowsInSite(UnityEngine.GameObject item)
        {
            if (item == null) return false;
            if (item.activeInHierarchy) return true;
            var site = renderer != null ? renderer.transform.parent : null;
            for (var t = item.transform; t != null && t != site; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        // The flowers drawn as copies, the copies in the table, and the species
        // standing for them.
        public (int Flowers, int Copies, int Species) Counts =>
            (flowers.Values.Count(f => f.Shown) + parked.Count,
             flowers.Values.Sum(f => f.Shown && f.Parts != null
                 ? f.Parts.Count(p => p.Handle >= 0) : 0) +
                 parked.Values.Sum(p => p.Handles.Length),
             species.Count);

        public int Parked => parked.Count;

        public bool Knows(FlowerCopies.KindKey key) => kinds.ContainsKey(key);

        /// <summary>
        /// Returns an empty array for a key that has not been learned.
        /// </summary>
        public IReadOnlyList<FlowerCopies.KindPart> PartsOf(FlowerCopies.KindKey key) =>
            kinds.TryGetValue(key, out var kind) ? kind.Parts : Array.Empty<FlowerCopies.KindPart>();

        /// <summary>
        /// Returns identity for a key that has not been learned.
        /// </summary>
        public UnityEngine.Matrix4x4 FrameOf(FlowerCopies.KindKey key) =>
            kinds.TryGetValue(key, out var kind) ? kind.Frame : UnityEngine.Matrix4x4.identity;

        /// <summary>
        /// Captures a model as a reusable kind. An already known key returns true without reading
        /// the model again, so a later model under the same key is ignored. The model is read as in
        /// Show, but it is not registered as a flower and its renderers are left untouched.
        /// </summary>
        public bool Learn(FlowerCopies.KindKey key, UnityEngine.GameObject model, float plantPhase)
        {
            if (kinds.ContainsKey(key)) return true;
            if (renderer == null || model == null) return false;
            readTime.Start();
            var whole = Read(model);
            readTime.Stop();
            if (whole.Parts == null) return false;
            // Set before SpeciesOf, because DataOf subtracts the flower's phase while building the
            // key and the look rows.
            whole.Phase = PhaseOf(whole);
            var parts = new List<FlowerCopies.KindPart>();
            foreach (var part in whole.Parts)
            {
                // Disabled close parts are left out of the kind altogether.
                if (!part.Close.enabled) continue;
                part.Close.GetPropertyBlock(block);
                part.Tint = block.HasColor(BaseColorId) ? block.GetColor(BaseColorId) : Color.white;
                part.DotTint = Color.white;
                if (part.Dot != null)
                {
                    part.Dot.GetPropertyBlock(block);
                    if (block.HasColor(BaseColorId)) part.DotTint = block.GetColor(BaseColorId);
                }
                speciesTime.Start();
                var grouped = SpeciesOf(whole, part);
                speciesTime.Stop();
                // Has to come after SpeciesOf: KeyOf fills the same keyMaterials list from every
                // renderer it hashes, so reading it earlier would count the wrong renderer's
                // materials.
                part.Close.GetSharedMaterials(keyMaterials);
                var mesh = part.Close.GetComponent<MeshFilter>().sharedMesh;
                parts.Add(new FlowerCopies.KindPart(grouped, part.Grows, mesh,
                    Mathf.Min(mesh.subMeshCount, keyMaterials.Count),
                    Under(whole.Model, part.Close.transform)));
            }
            // Nothing is stored when no part is enabled, so a later call with the same key reads
            // the model again.
            if (parts.Count == 0) return false;
            var prefab = model.transform;
            // PhaseOffset is the model's sway phase minus the plant's phase at learning time;
            // ShowKind adds it back to the phase it is given.
            kinds[key] = new FlowerCopies.Kind
            {
                Parts = parts.ToArray(),
                Frame = UnityEngine.Matrix4x4.TRS(prefab.localPosition, prefab.localRotation, prefab.localScale),
                PhaseOffset = whole.Phase - plantPhase,
                Record = PartCopies ? -1 :
                    renderer.KindFor(parts.Select(part => part.Species).ToArray()),
                Grows = parts.Any(part => part.Grows),
            };
            return true;
        }

        /// <summary>
        /// Flowers currently held at dots only because the limit was reached.
        /// </summary>
        public int PastCeiling =>
            flowers.Values.Count(f => f.Refused);

        public string Spent =>
            $"{shows} shows in {showTime.Elapsed.TotalMilliseconds:0} ms: " +
            $"reading flowers {readTime.Elapsed.TotalMilliseconds:0} ms, " +
            $"their species {speciesTime.Elapsed.TotalMilliseconds:0} ms, " +
            $"their copies {copyTime.Elapsed.TotalMilliseconds:0} ms, " +
            $"dots only {dotsTime.Elapsed.TotalMilliseconds:0} ms; " +
            $"{renderer?.InstanceCount ?? 0} copies, {species.Count} kinds; " +
            $"{Counts.Flowers} flowers drawn as copies, " +
            $"{parked.Count} of them from their kind with no model";

        /// <summary>
        /// Places or moves a kind flower, known by the caller's id, with no model. A different kind
        /// under the same id is removed and added again. Only a new flower is checked against the
        /// limit, so moving an existing one always succeeds. The phase is applied only when
        /// instances are added; later calls just reposition them and refresh growth.
        /// </summary>
        public bool ShowKind(int id, FlowerCopies.KindKey key, UnityEngine.Matrix4x4 root,
                             float plantPhase, Vector4 growth)
        {
            if (renderer == null || !kinds.TryGetValue(key, out var kind)) return false;
            parked.TryGetValue(id, out var flower);
            if (flower != null && !ReferenceEquals(flower.Kind, kind))
            {
                HideKind(id);
                flower = null;
            }
            // A record costs one instance; per-part placement costs one per part.
            var charge = kind.Record >= 0 ? 1 : kind.Parts.Length;
            if (flower == null && renderer.InstanceCount + charge > limit)
                return false;
            shows++;
            copyTime.Start();
            // Applies the prefab's own local transform beneath the given root.
            var world = root * kind.Frame;
            if (flower == null)
            {
                // Converts radians to turns: plantPhase π with an offset of 0 gives 0.5.
                var phase = (plantPhase + kind.PhaseOffset) / (2f * Mathf.PI);
                parked[id] = flower = new FlowerCopies.KindFlower
                    { Kind = kind, Handles = new int[charge] };
                if (kind.Record >= 0) flower.Handles[0] = renderer.AddKind(kind.Record, world, phase);
                else for (var i = 0; i < kind.Parts.Length; i++)
                    flower.Handles[i] = renderer.AddSeated(kind.Parts[i].Species, world, phase);
            }
            else if (kind.Record >= 0) renderer.SetKind(flower.Handles[0], kind.Record, world);
            else for (var i = 0; i < kind.Parts.Length; i++)
                renderer.SetSeated(flower.Handles[i], kind.Parts[i].Species, world);
            if (kind.Record >= 0)
            {
                // Handles can be negative, so growth is written only to instances that were
                // actually added.
                if (kind.Grows && flower.Handles[0] >= 0)
                    renderer.SetGrowthLine(flower.Handles[0], growth.x, growth.y);
            }
            else
                for (var i = 0; i < kind.Parts.Length; i++)
                    if (kind.Parts[i].Grows && flower.Handles[i] >= 0)
                        renderer.SetGrowthLine(flower.Handles[i], growth.x, growth.y);
            copyTime.Stop();
            return true;
        }

        /// <summary>
        /// Does nothing for an id that is not parked.
        /// </summary>
        public void HideKind(int id)
        {
            if (!parked.Remove(id, out var flower)) return;
            if (renderer != null)
                foreach (var handle in flower.Handles)
                    if (handle >= 0) renderer.Remove(handle);
        }

        /// <summary>
        /// Kind flowers, keyed by the id the caller passes to ShowKind.
        /// </summary>
        private readonly Dictionary<int, KindFlower> parked =
            new Dictionary<int, KindFlower>();
        private readonly Dictionary<KindKey, Kind> kinds =
            new Dictionary<KindKey, Kind>();

        // The four switch levels when nothing is given; -flowerLevels retunes them.
        private static readonly float[] DefaultSwitches = { 0.35f, 0.16f, 0.065f, 0.0075f };

        /// <summary>
        /// Takes all of the numbers or none of them. With four defaults, "0.4,0.2" lacks entry 2,
        /// so the error is logged and the defaults are returned. Entries beyond the defaults' count
        /// are ignored. The !(x &gt; 0) test also rejects NaN.
        /// </summary>
        private static float[] Numbers(string value, float[] otherwise)
        {
            if (string.IsNullOrEmpty(value)) return otherwise;
            var parts = value.Split(',');
            var result = new float[otherwise.Length];
            for (var i = 0; i < result.Length; i++)
                if (i >= parts.Length ||
                    !float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out result[i]) ||
                    !(result[i] > 0f))
                {
                    UnityEngine.Debug.LogError($"FlowerCopies: \"{value}\" is not " +
                        $"{otherwise.Length} positive numbers with commas between them; using " +
                        $"{string.Join(",", otherwise)}.");
                    return otherwise;
                }
            return result;
        }

        /// <summary>
        /// Keeps the flower's entry, so showing it again reuses the parts already read.
        /// </summary>
        public void Hide(UnityEngine.GameObject model)
        {
            if (model != null && flowers.TryGetValue(model.GetInstanceID(), out var flower))
                Hide(flower);
        }

        /// <summary>
        /// Only repositions the instances of a flower that is shown. Tints, growth and enabled
        /// state are not looked at again; Show refreshes those.
        /// </summary>
        public void Move(UnityEngine.GameObject model)
        {
            if (renderer == null || model == null ||
                !flowers.TryGetValue(model.GetInstanceID(), out var flower) || !flower.Shown) return;
            var toWorld = flower.Model.localToWorldMatrix;
            foreach (var part in flower.Parts)
                if (part.Handle >= 0)
                    renderer.SetSeated(part.Handle, part.Species, toWorld);
        }

        /// <summary>
        /// Removing the entry makes the next Show read the model afresh.
        /// </summary>
        public void Forget(int modelId)
        {
            if (!flowers.TryGetValue(modelId, out var flower)) return;
            Hide(flower);
            flowers.Remove(modelId);
        }

        public void Clear()
        {
            foreach (var flower in flowers.Values) Hide(flower);
            flowers.Clear();
            // Copies the keys first, because HideKind removes entries from parked.
            foreach (var id in parked.Keys.ToList()) HideKind(id);
        }

        /// <summary>
        /// A model met for the first time is read and cached. If readable, it gets a
        /// FlowerCopyOwner pointing back at this object. Only a flower not yet shown is checked
        /// against the limit, and a refusal switches it to dots. Otherwise every part is refreshed:
        /// hidden parts lose their instance, a changed tint gets a new species, instances are added
        /// or moved and growth is written. The originals are turned off only once, when the flower
        /// first shows.
        /// </summary>
        private bool ShowTimed(UnityEngine.GameObject model)
        {
            if (renderer == null || model == null) return false;
            var id = model.GetInstanceID();
            if (!flowers.TryGetValue(id, out var flower))
            {
                readTime.Start();
                flowers[id] = flower = Read(model);
                readTime.Stop();
                if (flower.Parts != null)
                {
                    var owner = model.GetComponent<FlowerCopyOwner>();
                    if (owner == null) owner = model.AddComponent<FlowerCopyOwner>();
                    owner.Copies = this;
                }
            }
            if (flower.Parts == null) return false;
            if (!flower.Shown && renderer.InstanceCount + flower.Parts.Length > limit)
            {
                if (reported.Add("full"))
                    UnityEngine.Debug.LogWarning(
                        $"FlowerCopies: the plants' renderer holds {renderer.InstanceCount} copies, its " +
                        $"ceiling for flowers, so further flowers draw only their dots, at every " +
                        $"distance (docs/design/SUPERBLOOM.md, step 1).");
                dotsTime.Start();
                DotsOnly(flower, true);
                dotsTime.Stop();
                return false;
            }
            // A flower that was refused earlier but now fits gets its renderers and LOD tiers back
            // before it is drawn as copies.
            if (flower.Refused) DotsOnly(flower, false);
            // The phase is computed once, then kept for the life of the cache entry.
            if (float.IsNaN(flower.Phase)) flower.Phase = PhaseOf(flower);
            var toWorld = flower.Model.localToWorldMatrix;
            var phase = flower.Phase / (2f * Mathf.PI);
            foreach (var part in flower.Parts)
            {
                // A disabled or hidden close part drops its instance but keeps its species, so it
                // can return cheaply.
                if (!part.Close.enabled || !ShowsInSite(part.Close.gameObject)) { Drop(part); continue; }
                part.Close.GetPropertyBlock(block);
                var tint = block.HasColor(BaseColorId) ? block.GetColor(BaseColorId) : Color.white;
                // Read here because the block is about to be replaced by the dot's block.
                var growth = part.Grows ? block.GetVector(PlantGrowthId) : Vector4.zero;
                var leaf = Color.white;
                if (part.Dot != null)
                {
                    part.Dot.GetPropertyBlock(block);
                    if (block.HasColor(BaseColorId)) leaf = block.GetColor(BaseColorId);
                }
                // The key hashes the tint, so a new tint leads to a different species rather than
                // a change to the shared one.
                if (part.Species == null || tint != part.Tint || leaf != part.DotTint)
                {
                    part.Tint = tint;
                    part.DotTint = leaf;
                    speciesTime.Start();
                    part.Species = SpeciesOf(flower, part);
                    speciesTime.Stop();
                }
                copyTime.Start();
                if (part.Handle < 0)
                    part.Handle = renderer.AddSeated(part.Species, toWorld, phase);
                else
                    renderer.SetSeated(part.Handle, part.Species, toWorld);
                copyTime.Stop();
                if (part.Grows && part.Handle >= 0)
                    renderer.SetGrowthLine(part.Handle, growth.x, growth.y);
            }
            // The originals are forced off only on the change to shown, after every part has its
            // instance.
            if (!flower.Shown)
            {
                flower.Shown = true;
                Draws(flower, false);
            }
            return true;
        }

        /// <summary>
        /// A refused flower is restored first, even though it was never shown. The return after
        /// that means an unshown flower is otherwise left alone.
        /// </summary>
        private void Hide(Flower flower)
        {
            if (flower.Refused) DotsOnly(flower, false);
            if (!flower.Shown) return;
            flower.Shown = false;
            foreach (var part in flower.Parts) Drop(part);
            Draws(flower, true);
        }

        /// <summary>
        /// Handle −1 marks a part with no instance, which makes dropping twice harmless.
        /// </summary>
        private void Drop(Part part)
        {
            if (part.Handle < 0) return;
            if (renderer != null) renderer.Remove(part.Handle);
            part.Handle = -1;
        }

        /// <summary>
        /// Turning dots only on forces the close and play renderers off. A dot is forced off only
        /// when its close part would not be shown, so a hidden part does not leave its dot behind.
        /// With a LODGroup, every tier is swapped for the dots alone at the same transition
        /// heights, and the original tiers are saved once and put back when turned off.
        /// </summary>
        private void DotsOnly(Flower flower, bool on)
        {
            flower.Refused = on;
            foreach (var part in flower.Parts)
            {
                if (part.Close != null) part.Close.forceRenderingOff = on;
                if (part.Play != null) part.Play.forceRenderingOff = on;
                if (part.Dot != null) part.Dot.forceRenderingOff = on &&
                    (!part.Close.enabled || !ShowsInSite(part.Close.gameObject));
            }
            if (!flower.Model.TryGetComponent(out LODGroup group)) return;
            if (on && flower.Tiers == null)
            {
                flower.Tiers = group.GetLODs();
                var dots = flower.Parts.Where(p => p.Dot != null).Select(p => p.Dot).ToArray();
                group.SetLODs(flower.Tiers.Select(tier =>
                    new LOD(tier.screenRelativeTransitionHeight, dots)).ToArray());
            }
            else if (!on && flower.Tiers != null)
            {
                group.SetLODs(flower.Tiers);
                flower.Tiers = null;
            }
        }

        /// <summary>
        /// Passing on as true lets the original renderers draw again; false forces them off.
        /// </summary>
        private static void Draws(Flower flower, bool on)
        {
            foreach (var part in flower.Parts)
            {
                if (part.Close != null) part.Close.forceRenderingOff = !on;
                if (part.Play != null) part.Play.forceRenderingOff = !on;
                if (part.Dot != null) part.Dot.forceRenderingOff = !on;
            }
        }

        /// <summary>
        /// Takes the smallest z of _SwayHostData among parts that have that vector. With z values
        /// 1.2 and 0.7, the phase is 0.7. It is 0 when no part has the vector.
        /// </summary>
        private float PhaseOf(Flower flower)
        {
            var phase = float.MaxValue;
            foreach (var part in flower.Parts)
            {
                part.Close.GetPropertyBlock(block);
                if (block.HasVector(SwayHostDataId))
                    phase = Mathf.Min(phase, block.GetVector(SwayHostDataId).z);
            }
            return phase == float.MaxValue ? 0f : phase;
        }

        // The part's position inside its prefab.
        private static UnityEngine.Matrix4x4 Under(UnityEngine.Transform model, UnityEngine.Transform part)
        {
            var matrix = UnityEngine.Matrix4x4.identity;
            // Multiplies local transforms from the part up to, but not including, the model. If
            // the model is not an ancestor, the walk goes on to the scene root.
            for (var s = part; s != null && s != model; s = s.parent)
                matrix = UnityEngine.Matrix4x4.TRS(s.localPosition, s.localRotation, s.localScale) * matrix;
            return matrix;
        }

        /// <summary>
        /// Pairs each renderer named "plant-growth" or containing "-close" with its play renderer,
        /// found by swapping "-close" for "-play", and with that play renderer's dot. Only the
        /// first problem is kept as the reason. Any problem, including none of those renderers at
        /// all, makes the whole model unusable, and it is returned with Parts null.
        /// </summary>
        private Flower Read(UnityEngine.GameObject model)
        {
            var flower = new Flower { Model = model.transform };
            var named = new Dictionary<string, Renderer>(StringComparer.Ordinal);
            var drawn = model.GetComponentsInChildren<Renderer>(true);
            // Renderer.name builds a managed string per read: read them once per model.
            var names = new string[drawn.Length];
            for (var i = 0; i < drawn.Length; i++) names[i] = drawn[i].name;
            string unusable = null;
            for (var i = 0; i < drawn.Length; i++)
            {
                // Duplicate names would make the play lookup ambiguous, so they make the model
                // unusable; the later renderer still takes the name.
                if (named.ContainsKey(names[i]) && unusable == null)
                    unusable = $"two renderers are named {names[i]}";
                named[names[i]] = drawn[i];
            }
            var built = new List<Part>();
            var bounds = default(Bounds);
            var any = false;
            for (var i = 0; i < drawn.Length; i++)
            {
                var close = drawn[i];
                var name = names[i];
                // A growth part never looks for a play renderer.
                bool grows = name == "plant-growth", fed = grows || name.Contains("-close");
                if (!fed) continue;
                if (name.StartsWith("bark-roots", StringComparison.Ordinal))
                    { if (unusable == null) unusable = "its roots are drawn from a host's bark"; continue; }
                var mesh = close.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) { if (unusable == null) unusable = $"{name} has no mesh"; continue; }
                if (!Takes(close))
                    { if (unusable == null) unusable = $"{name} wears a material that cannot draw as a copy"; continue; }
                var part = new Part { Close = close, Grows = grows };
                // A play renderer is used only when it has a mesh and its materials pass Takes;
                // failing that, the part has no play renderer and no dot.
                if (!grows && named.TryGetValue(name.Replace("-close", "-play"),
                                                out var play) &&
                    play.GetComponent<MeshFilter>()?.sharedMesh != null && Takes(play))
                {
                    part.Play = play;
                    if (Cards && DrawsItsCard(play))
                        part.Card = CardOf(play.GetComponent<MeshFilter>().sharedMesh);
                    // If several "dot-" children qualify, the last one wins.
                    foreach (Transform child in play.transform)
                    {
                        if (!child.name.StartsWith("dot-", StringComparison.Ordinal)) continue;
                        var renderer = child.GetComponent<Renderer>();
                        if (renderer == null) continue;
                        if (renderer.GetComponent<MeshFilter>()?.sharedMesh != null && Takes(renderer))
                            part.Dot = renderer;
                    }
                }
                built.Add(part);
                // The flower's bounds are the union of its close meshes' bounds, in model space.
                var box = Moved(mesh.bounds, Under(flower.Model, close.transform));
                if (any) bounds.Encapsulate(box);
                else { bounds = box; any = true; }
            }
            if (unusable == null && built.Count == 0) unusable = "it has no close parts";
            if (unusable != null)
            {
                // Logged once per distinct reason text.
                if (reported.Add(unusable))
                    UnityEngine.Debug.LogWarning($"FlowerCopies: " +
                        $"{(model.transform.parent?.name ?? model.name)} draws one renderer a part, " +
                        $"which is slower: {unusable}.");
                flower.Parts = null;
                return flower;
            }
            flower.Parts = built.ToArray();
            flower.Bounds = bounds;
            return flower;
        }

        /// <summary>
        /// Every shared material has to be non-null with a shader that defines the copy keyword. A
        /// renderer with no materials passes.
        /// </summary>
        private static bool Takes(Renderer renderer)
        {
            foreach (var material in renderer.sharedMaterials)
                if (material == null || !material.shader.keywordSpace.FindKeyword(CopyKeyword).isValid)
                    return false;
            return true;
        }

        // A mesh's bounds moved by a transform.
        private static Bounds Moved(Bounds box, UnityEngine.Matrix4x4 matrix)
        {
            // Rotates and scales each extent axis and sums the absolute components. Extents
            // (1,0,0) turned 90° about y become (0,0,1). The result encloses the moved box.
            var center = matrix.MultiplyPoint3x4(box.center);
            var extents = box.extents;
            var x = matrix.MultiplyVector(new Vector3(extents.x, 0f, 0f));
            var y = matrix.MultiplyVector(new Vector3(0f, extents.y, 0f));
            var z = matrix.MultiplyVector(new Vector3(0f, 0f, extents.z));
            return new Bounds(center, 2f * new Vector3(
                Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z)));
        }

        // A part's identity: each renderer's shared mesh, shared materials, tint,
        // place in the model and property blocks, then the flower's bounds, the
        // part's shadow casting and whether it grows.
        private PartKey KeyOf(Flower flower, Part part)
        {
            // Rounds to thousandths, so 0.1234 and 0.1231 both mix as 123.
            void Vector(Vector4 v)
            {
                Mix(Mathf.RoundToInt(v.x * 1000f));
                Mix(Mathf.RoundToInt(v.y * 1000f));
                Mix(Mathf.RoundToInt(v.z * 1000f));
                Mix(Mathf.RoundToInt(v.w * 1000f));
            }
            // Mixes 0 for a missing renderer and 1 before a present one, so an absent part cannot
            // be confused with a present one. The matrix loop mixes rows 0 to 2, all four columns,
            // as raw bits. ArmOf and DataOf read the block loaded just above.
            void One(Renderer r, Color tint)
            {
                if (r == null) { Mix(0); return; }
                Mix(1);
                Mix(r.GetComponent<MeshFilter>().sharedMesh.GetInstanceID());
                r.GetSharedMaterials(keyMaterials);
                Mix(keyMaterials.Count);
                foreach (var material in keyMaterials) Mix(material.GetInstanceID());
                var tintBits = (Color32)tint;
                Mix(tintBits.r | tintBits.g << 8 | tintBits.b << 16 | tintBits.a << 24);
                var local = Under(flower.Model, r.transform);
                for (var c = 0; c < 12; c++) Mix(BitConverter.SingleToInt32Bits(local[c / 4, c % 4]));
                r.GetPropertyBlock(block);
                Vector(block.GetVector(SwayPadId));
                Vector(block.GetVector(SwayFlipId));
                Vector(block.GetVector(SwayCurveId));
                Vector(block.GetVector(SwayLocalId));
                Vector(ArmOf(flower));
                Vector(DataOf(flower));
            }
            // Both accumulators restart from fixed seeds, so equal inputs give equal keys.
            keyA = 14695981039346656037UL;
            keyB = 0x9E3779B97F4A7C15UL;
            One(part.Close, part.Tint);
            One(part.Play, part.Tint);
            One(part.Dot, part.DotTint);
            var box = flower.Bounds;
            for (var axis = 0; axis < 3; axis++)
            {
                Mix(BitConverter.SingleToInt32Bits(box.center[axis]));
                Mix(BitConverter.SingleToInt32Bits(box.extents[axis]));
            }
            // Different constants for shadows off and on, so the two cases mix in differently.
            Mix(part.Close.shadowCastingMode == ShadowCastingMode.Off ? 110 : 115);
            // Likewise for growing and not growing.
            Mix(part.Grows ? 103 : 112);
            return new PartKey(keyA, keyB);
        }

        /// <summary>
        /// Running hash state shared by KeyOf and Mix, which makes KeyOf not reentrant.
        /// </summary>
        private ulong keyA, keyB;
        private void Mix(int value)
        {
            // The value is reinterpreted as unsigned before mixing. The two lanes multiply by
            // different constants, and the second also folds its high bits down.
            keyA = (keyA ^ (uint)value) * 1099511628211UL;
            keyB = (keyB ^ (uint)value * 14029467366897019727UL) * 0x9E3779B97F4A7C15UL;
            keyB ^= keyB >> 31;
        }

        private Vector4 ArmOf(Flower flower)
        {
            // Reads _SwayArm from whatever block is loaded. A w that is zero, negative or NaN
            // gives zero. Otherwise the direction is brought into model space and scaled by w over
            // the model's x scale: w 0.5 at scale 2 gives 0.25 times the direction.
            var arm = block.GetVector(SwayArmId);
            if (!(arm.w > 0f)) return Vector4.zero;
            var local = flower.Model.InverseTransformDirection(
                new Vector3(arm.x, arm.y, arm.z)) *
                (arm.w / Mathf.Max(1e-6f, flower.Model.lossyScale.x));
            return new Vector4(local.x, local.y, local.z, 0f);
        }

        private Vector4 DataOf(Flower flower)
        {
            // Stores z relative to the flower's phase, so the same part at other phases hashes
            // alike. Flower.Phase has to be set first.
            var data = block.GetVector(SwayHostDataId);
            return new Vector4(data.z - flower.Phase, data.w, 0f, 0f);
        }

        /// <summary>
        /// Returns the species for the part's key, building and registering one on a miss. Material
        /// slots are laid out close, play, dot, card, and each Lod fills only its own range. LODs
        /// are, in order: close; play or close; play; card or coarsest play; then dots, far card,
        /// or empty. The shadow LOD is the coarsest play unless -flowerShadowMesh is "play".
        /// </summary>
        private VegetationSpecies SpeciesOf(Flower flower, Part part)
        {
            var key = KeyOf(flower, part);
            // A found entry that is null is rebuilt.
            if (this.species.TryGetValue(key, out var found) && found != null) return found;
            var closeMesh = part.Close.GetComponent<MeshFilter>().sharedMesh;
            var playMesh = part.Play != null ? part.Play.GetComponent<MeshFilter>().sharedMesh : null;
            var leafMesh = part.Dot != null ? part.Dot.GetComponent<MeshFilter>().sharedMesh : null;
            var closeMats = CanonicalOf(part.Close.sharedMaterials, CloseLook);
            var playMats = part.Play != null ? CanonicalOf(part.Play.sharedMaterials, PlayLook) : System.Array.Empty<Material>();
            var dotMats = System.Array.Empty<Material>();
            var dotSphere = Vector4.zero;
            if (part.Dot != null)
            {
                dotMats = CanonicalOf(part.Dot.sharedMaterials, DotLook);
                // The dot sphere is centred on the play mesh's bounds. Its radius is half the
                // largest side after scaling by the play renderer's scale within the model.
                var inPlay = Under(flower.Model, part.Play.transform);
                var bbox = playMesh.bounds;
                var size = bbox.size;
                var scale = new Vector3(
                    inPlay.GetColumn(0).magnitude,
                    inPlay.GetColumn(1).magnitude,
                    inPlay.GetColumn(2).magnitude);
                var split = Vector3.Scale(size, scale);
                var c = bbox.center;
                dotSphere = new Vector4(
                    c.x, c.y, c.z,
                    0.5f * Mathf.Max(split.x, Mathf.Max(split.y, split.z)));
            }
            var cardMats = part.Card != null ? CanonicalOf(new[] { part.Card }, PlayLook)
                : System.Array.Empty<Material>();
            // The card copy is shared through canonical, so this value is shared by every species
            // using that card.
            if (part.Card != null)
                cardMats[0].SetFloat(CardChanceKeepId,
                    creeperCards.Contains(part.Card) ? 1f : 0f);
            var total = closeMats.Length + playMats.Length + dotMats.Length + cardMats.Length;
            VegetationSpecies.Lod CloseLod() => Lod(closeMesh, 0, 0, closeMats.Length, total);
            VegetationSpecies.Lod PlayLod(bool coarse) =>
                playMesh != null
                    ? Lod(playMesh, coarse ? Coarsest(playMesh) : 0, closeMats.Length, playMats.Length, total)
                    : Lod(closeMesh, part.Grows ? 0 : -1, 0, closeMats.Length, total);
            var stage = new VegetationSpecies.Stage
            {
                materials = closeMats.Concat(playMats).Concat(dotMats).Concat(cardMats).ToArray(),
                bounds = flower.Bounds,
                sphereRadius = flower.Bounds.extents.magnitude,
                height = Mathf.Max(0.01f, flower.Bounds.max.y),
                crownRadius = Mathf.Max(flower.Bounds.extents.x, flower.Bounds.extents.z),
                windAllowance = WindReach,
            };
            stage.lods.Add(CloseLod());
            stage.lods.Add(playMesh != null ? PlayLod(false) : CloseLod());
            stage.lods.Add(PlayLod(false));
            stage.lods.Add(part.Card != null ? Lod(CardQuad, 0, total - cardMats.Length, cardMats.Length, total)
                : PlayLod(true));
            stage.shadowLod = playMesh != null ? PlayLod(ShadowMesh != "play") : CloseLod();
            stage.lods.Add(dotMats.Length > 0
                ? Lod(leafMesh, 0, closeMats.Length + playMats.Length, dotMats.Length, total)
                : FarLeaves && part.Card != null
                    ? Lod(CardQuad, 0, total - cardMats.Length, cardMats.Length, total)
                    : Lod(closeMesh, -1, 0, 0, total));
            var species = ScriptableObject.CreateInstance<VegetationSpecies>();
            species.hideFlags = HideFlags.HideAndDontSave;
            owned.Add(species);
            // The current species count is used as a number in the name, so names differ as
            // species are added.
            species.name = species.key = $"flower-part-{this.species.Count}-{closeMesh.name}";
            species.source = "flower-copies";
            // Cloned so that no species shares the switches array.
            species.switchSizes = (float[])switches.Clone();
            species.shadowLevels = part.Close.shadowCastingMode == ShadowCastingMode.Off
                ? 0 : shadowLevels;
            var variant = new VegetationSpecies.Variant();
            variant.stages ??= new List<VegetationSpecies.Stage>();
            variant.stages.Add(stage);
            species.variants.Add(variant);
            renderer.SetCopyLooks(species, LooksOf(flower, part, dotSphere));
            this.species[key] = species;
            return species;
        }

        // The species' copy materials for one look, one per source and look.
        private Material[] CanonicalOf(Material[] sources, int look)
        {
            // Each copy is cached per source and look. Its own tint and host branch/shape are set
            // to white and zero, so the per-look rows from LooksOf carry these values.
            return sources.Select(source =>
            {
                if (canonical.TryGetValue((source, look), out var hit) && hit != null) return hit;
                var material = new Material(source) { name = $"{source.name} copy {look}",
                                                     hideFlags = HideFlags.HideAndDontSave };
                owned.Add(material);
                material.EnableKeyword(CopyKeyword);
                material.SetFloat(CopyLookId, look);
                material.SetColor(BaseColorId, Color.white);
                material.SetColor(ColorId, Color.white);
                material.SetVector(SwayHostBranchId, Vector4.zero);
                material.SetVector(SwayHostShapeId, Vector4.zero);
                return canonical[(source, look)] = material;
            }).ToArray();
        }

        /// <summary>
        /// Builds 11 rows per look, 3 looks in all. Rows 0–2 hold the renderer's model-space
        /// matrix; then arm, data (with z swapped for the grows flag), pad, flip, curve, local,
        /// tint and dot sphere. Rows for a missing play or dot stay zero. The dot look uses the
        /// play renderer's transform.
        /// </summary>
        private Vector4[] LooksOf(Flower flower, Part part, Vector4 dotCentre)
        {
            const int rows = 11;
            var looks = new Vector4[LookCount * rows];
            void Look(int look, Renderer source, Color tint, Transform space, Vector4 dot)
            {
                source.GetPropertyBlock(block);
                var matrix = Under(flower.Model, space);
                var at = look * rows;
                looks[at] = matrix.GetRow(0);
                looks[at + 1] = matrix.GetRow(1);
                looks[at + 2] = matrix.GetRow(2);
                looks[at + 3] = ArmOf(flower);
                looks[at + 4] = DataOf(flower);
                looks[at + 4].z = part.Grows ? 1f : 0f;
                looks[at + 5] = block.GetVector(SwayPadId);
                looks[at + 6] = block.GetVector(SwayFlipId);
                looks[at + 7] = block.GetVector(SwayCurveId);
                looks[at + 8] = block.GetVector(SwayLocalId);
                // In a linear colour space the tint is converted to linear first.
                looks[at + 9] = QualitySettings.activeColorSpace == ColorSpace.Linear
                    ? (Vector4)tint.linear : tint;
                looks[at + 10] = dot;
            }
            Look(CloseLook, part.Close, part.Tint, part.Close.transform, Vector4.zero);
            if (part.Play != null)
                Look(PlayLook, part.Play, part.Tint, part.Play.transform, Vector4.zero);
            if (part.Dot != null)
                Look(DotLook, part.Dot, part.DotTint, part.Play.transform, dotCentre);
            return looks;
        }

        private static readonly int CardChanceKeepId = Shader.PropertyToID("_CardChanceKeep");

        /// <summary>
        /// Every material has to be non-null with a shader, and on the foliage shader or on a
        /// palette material with _ScanOwn set. A renderer with no materials passes.
        /// </summary>
        public static bool DrawsItsCard(Renderer play)
        {
            foreach (var material in play.sharedMaterials)
            {
                if (material == null || material.shader == null) return false;
                var name = material.shader.name;
                if (name != FoliageShader && !ScanOwn(material)) return false;
            }
            return true;
        }

        private static bool ScanOwn(Material material) =>
            material.shader.name == PaletteShader && material.HasFloat(ScanOwnId) &&
            material.GetFloat(ScanOwnId) > .5f;

        /// <summary>
        /// Built lazily on the first CardOf call and never rebuilt.
        /// </summary>
        private Dictionary<Mesh, Material> cardOf;

        private Material CardOf(Mesh mesh)
        {
            if (cardOf == null)
            {
                cardOf = new Dictionary<Mesh, Material>();
                creeperCards = new HashSet<Material>();
                ModelLibrary library = null;
                // A load that throws InvalidOperationException leaves both maps empty, and since
                // cardOf is no longer null they stay empty.
                try { library = ModelLibrary.Load(); }
                catch (InvalidOperationException) { }
                if (library != null)
                    foreach (var model in library.flowers)
                    {
                        if (model.cards == null) continue;
                        var trails = DecorLooks.LookOf(FlowerSpecies(model.id)).Trails;
                        foreach (var card in model.cards)
                        {
                            if (card.mesh == null || card.card == null) continue;
                            cardOf[card.mesh] = card.card;
                            // Cards of species whose look Trails are marked, and SpeciesOf later
                            // sets _CardChanceKeep to 1 on them.
                            if (trails) creeperCards.Add(card.card);
                        }
                    }
            }
            return mesh != null && cardOf.TryGetValue(mesh, out var found) ? found : null;
        }

        /// <summary>
        /// Cuts at the first '@': "daisy@b" gives "daisy". An id without one is returned unchanged,
        /// and null gives null.
        /// </summary>
        public static string FlowerSpecies(string id) =>
            id is null ? null : id.IndexOf('@') is var at && at >= 0 ? id[..at] : id;

        private static Mesh cardQuad;
        /// <summary>
        /// A shared quad with four vertices at the origin, UVs on the corners and two triangles.
        /// Its bounds are set to a unit box, because the vertices alone would give an empty box.
        /// </summary>
        private static Mesh CardQuad
        {
            get
            {
                if (cardQuad != null) return cardQuad;
                cardQuad = new Mesh { name = "flower-card", hideFlags = HideFlags.HideAndDontSave };
                cardQuad.SetVertices(new[] {
                    Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero });
                cardQuad.SetUVs(0, new[] {
                    new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
                cardQuad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
                cardQuad.bounds = new Bounds(Vector3.zero, Vector3.one);
                return cardQuad;
            }
        }

        private HashSet<Material> creeperCards;

        /// <summary>
        /// A mesh with a single LOD gives level 0.
        /// </summary>
        public static int Coarsest(Mesh mesh) => Mathf.Max(0, mesh.lodCount - 1);

        /// <summary>
        /// The arrays span all material slots, but only the slots from first to first+count are
        /// filled. Total 3, first 1, count 2 fills slots 1 and 2. A negative level returns all
        /// zeros with no triangles. With mesh LODs, the chosen range is offset from its submesh
        /// start.
        /// </summary>
        private static VegetationSpecies.Lod Lod(Mesh mesh, int level, int first, int count, int total)
        {
            var lod = new VegetationSpecies.Lod
            {
                mesh = mesh,
                indexStart = new int[total],
                indexCount = new int[total],
                baseVertex = new int[total],
            };
            if (level < 0) return lod;
            for (var s = 0; s < Mathf.Min(count, mesh.subMeshCount); s++)
            {
                var full = mesh.GetSubMesh(s);
                int start = full.indexStart, end = full.indexCount;
                if (mesh.lodCount > 1)
                {
                    var range = mesh.GetLod(s, level);
                    start = (int)(full.indexStart + range.indexStart);
                    end = (int)range.indexCount;
                }
                lod.indexStart[first + s] = start;
                lod.indexCount[first + s] = end;
                lod.baseVertex[first + s] = full.baseVertex;
                lod.triangles += end / 3;
            }
            return lod;
        }

        /// <summary>
        /// Handle −1 means the part has no instance.
        /// </summary>
        private sealed class Part
        {
            public Renderer Close;
            public Renderer Play;
            public Renderer Dot;
            public Material Card;
            public bool Grows;
            public VegetationSpecies Species;
            public Color Tint;
            public Color DotTint;
            public int Handle = -1;
        }

        /// <summary>
        /// Phase stays NaN until Show computes it. Tiers holds the original LODs only while the
        /// flower is refused.
        /// </summary>
        private sealed class Flower
        {
            public Transform Model;
            public Part[] Parts;
            public Bounds Bounds;
            public bool Shown;
            public bool Refused;
            public LOD[] Tiers;
            public float Phase = float.NaN;
        }

        /// <summary>
        /// Equal only when all four fields match.
        /// </summary>
        public readonly struct KindKey : IEquatable<KindKey>
        {
            public readonly int Prefab;
            public readonly int Palette;
            public readonly int Shown;
            public readonly bool Young;

            public KindKey(int prefab, int palette, bool young, int shown)
            {
                Prefab = prefab;
                Palette = palette;
                Young = young;
                Shown = shown;
            }

            public bool Equals(KindKey other) =>
                Prefab == other.Prefab && Palette == other.Palette &&
                Young == other.Young && Shown == other.Shown;

            public override bool Equals(object obj) => obj is KindKey other && Equals(other);

            public override int GetHashCode() => HashCode.Combine(Prefab, Palette, Young, Shown);
        }

        /// <summary>
        /// Drawn is the smaller of the mesh's submesh count and its material count; Under is the
        /// part's matrix in prefab space.
        /// </summary>
        public readonly struct KindPart
        {
            public readonly VegetationSpecies Species;
            public readonly bool Grows;
            public readonly Mesh Mesh;
            public readonly int Drawn;
            public readonly UnityEngine.Matrix4x4 Under;

            public KindPart(VegetationSpecies species, bool grows, Mesh mesh, int drawn,
                            UnityEngine.Matrix4x4 under)
            {
                Species = species;
                Grows = grows;
                Mesh = mesh;
                Drawn = drawn;
                Under = under;
            }
        }

        /// <summary>
        /// Record −1 means the kind is placed part by part.
        /// </summary>
        private sealed class Kind
        {
            public KindPart[] Parts;
            public bool Grows;
            public UnityEngine.Matrix4x4 Frame;
            public float PhaseOffset;
            public int Record = -1;
        }

        /// <summary>
        /// Holds one handle for a record, otherwise one per part in order.
        /// </summary>
        private sealed class KindFlower
        {
            public Kind Kind;
            public int[] Handles;
        }

        /// <summary>
        /// Equality compares both halves, while the hash uses only the first.
        /// </summary>
        private readonly struct PartKey : IEquatable<PartKey>
        {
            private readonly ulong first;
            private readonly ulong second;

            public PartKey(ulong first, ulong second)
            {
                this.first = first;
                this.second = second;
            }

            public bool Equals(PartKey other) => first == other.first && second == other.second;

            public override bool Equals(object obj) => obj is PartKey other && Equals(other);

            public override int GetHashCode() => (int)(first ^ first >> 32);
        }
    }
}
