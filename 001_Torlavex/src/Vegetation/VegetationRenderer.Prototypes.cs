using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Torlavex.Packs;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Vegetation
{
    public sealed partial class VegetationRenderer : MonoBehaviour, IPlantInstances
    {
        /// <summary>Adds every species an active renderer draws a copy with, or waits to draw, to the set.</summary>
        public static void AddSpeciesInUse(ISet<VegetationSpecies> into)
        {
            foreach (var renderer in active)
            {
                foreach (var prototype in renderer.owner)
                    if (prototype?.species != null) into.Add(prototype.species);
                foreach (var asked in renderer.standing.Values)
                    if (asked.species != null) into.Add(asked.species);
            }
        }

        const int SkyRays = 64;

        /// <summary>
        /// The share of the sky over <paramref name="eye"/> that the copies' bounding spheres hide,
        /// 0..1, from <see cref="SkyRays"/> cosine-weighted directions over the upper hemisphere.
        /// When the crowns' summed caps cannot hide <paramref name="least"/> of the sky, that sum
        /// is returned without casting the rays.
        /// </summary>
        public float SkyCover(Vector3 eye, float least)
        {
            var crowns = new List<Vector4>();
            var reach = 0f;
            for (var handle = 0; handle < instanceCount; handle++)
            {
                var copyOf = owner[handle];
                if (copyOf == null) continue;
                var instance = instances[handle];
                var matrix = Matrix4x4.identity;
                matrix.SetRow(0, instance.row0);
                matrix.SetRow(1, instance.row1);
                matrix.SetRow(2, instance.row2);
                var centre = matrix.MultiplyPoint3x4(copyOf.sphere);
                var radius = copyOf.sphere.w * Mathf.Max(matrix.GetColumn(0).magnitude,
                    Mathf.Max(matrix.GetColumn(1).magnitude, matrix.GetColumn(2).magnitude));
                var to = centre - eye;
                if (to.y + radius <= 0f) continue;
                // The cap a sphere covers, as a share of the hemisphere: 1 - cos of its half angle.
                reach += 1f - Mathf.Sqrt(Mathf.Max(0f, 1f - radius * radius / Mathf.Max(to.sqrMagnitude, 1e-6f)));
                crowns.Add(new Vector4(to.x, to.y, to.z, radius));
            }
            if (reach < least) return reach;
            var hidden = 0;
            for (var i = 0; i < SkyRays; i++)
            {
                // A golden-angle spiral, denser toward the zenith.
                var u = (i + 0.5f) / SkyRays;
                var r = Mathf.Sqrt(u);
                var angle = i * 2.3999632f;
                var direction = new Vector3(r * Mathf.Cos(angle), Mathf.Sqrt(1f - u), r * Mathf.Sin(angle));
                foreach (var c in crowns)
                {
                    var to = new Vector3(c.x, c.y, c.z);
                    var along = Vector3.Dot(to, direction);
                    var inside = to.sqrMagnitude <= c.w * c.w;
                    if (inside || (along > 0f && to.sqrMagnitude - along * along <= c.w * c.w))
                    {
                        hidden++;
                        break;
                    }
                }
            }
            return hidden / (float)SkyRays;
        }

        /// <summary>
        /// Lists, for every active renderer and in handle order, the level the GPU picked for each
        /// copy with a dead look, beside the switches and projected size that led to it.
        /// </summary>
        public static List<string> DeadCopyLevels(Vector3 eye, float verticalFieldOfView)
        {
            var result = new List<string>();
            // One over the tangent of half the field of view; a 60 degree view gives 1 / 0.577 =
            // 1.732, so radius × perUnit / distance is the radius as a share of half the view
            // height.
            var perUnit = 1 / Mathf.Tan(verticalFieldOfView * 0.5f * Mathf.Deg2Rad);
            foreach (var renderer in active)
            {
                // Renderers that have nothing uploaded yet, or no dead looks, add no lines.
                if (renderer.stateBuffer == null || renderer.deadLooks.Count == 0) continue;
                var levels = new uint[renderer.stateBuffer.count];
                // A synchronous read back from the GPU, so this report stalls the frame it runs
                // in.
                renderer.stateBuffer.GetData(levels);
                foreach (var pair in renderer.deadLooks.OrderBy(pair => pair.Key))
                {
                    var handle = pair.Key;
                    // A handle past the read-back length is skipped rather than indexing out of
                    // range.
                    if (handle >= levels.Length) continue;
                    var copyOf = renderer.owner[handle];
                    // A null owner marks a freed slot, as Remove leaves it.
                    if (copyOf == null) continue;
                    var instance = renderer.instances[handle];
                    // Only three rows are stored per instance; the identity supplies the fourth
                    // row (0, 0, 0, 1).
                    var matrix = Matrix4x4.identity;
                    matrix.SetRow(0, instance.row0);
                    matrix.SetRow(1, instance.row1);
                    matrix.SetRow(2, instance.row2);
                    var centre = matrix.MultiplyPoint3x4(copyOf.sphere);
                    // The largest column length is used, so under uneven scaling the sphere still
                    // covers the widest axis.
                    var scale = Mathf.Max(matrix.GetColumn(0).magnitude, Mathf.Max(matrix.GetColumn(1).magnitude,
                        matrix.GetColumn(2).magnitude));
                    // The distance is held at 0.001 or more, so an eye at the centre does not
                    // divide by zero.
                    var pixels = copyOf.sphere.w * scale * perUnit / Mathf.Max(Vector3.Distance(centre, eye), 0.001f);
                    var levelCount = DrawnLevels(copyOf, true);
                    // With n levels there are n − 1 switches; Max keeps a zero-level prototype
                    // from handing Range a negative count, which would throw.
                    var switches = string.Join("/",
                        Enumerable.Range(0, Mathf.Max(0, levelCount - 1)).Select(index =>
                            SwitchAt(copyOf, index).ToString("0.000", CultureInfo.InvariantCulture)));
                    // The level is the low four bits of the copy's state word.
                    result.Add($"{SpeciesGroup(copyOf.species)} stage {copyOf.stageIndex} {pair.Value.Phase}" +
                        $"{(renderer.PosedLog(handle) ? " posed" : "")}: level {levels[handle] & 0xFu} of " +
                        $"{levelCount} mesh levels (switches {switches}), size {pixels.ToString("0.000", CultureInfo.InvariantCulture)} x level scale " +
                        $"{renderer.LevelScale(handle).ToString("0.00", CultureInfo.InvariantCulture)}, {Vector3.Distance(centre, eye):0} m");
                }
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the matrix from the stored rows and places the copy again under the same
        /// prototype; freed slots are skipped.
        /// </summary>
        void PlaceAgain(int handle)
        {
            var copyOf = owner[handle];
            if (copyOf == null) return;
            ref var instance = ref instances[handle];
            var matrix = Matrix4x4.identity;
            matrix.SetRow(0, instance.row0);
            matrix.SetRow(1, instance.row1);
            matrix.SetRow(2, instance.row2);
            Place(handle, copyOf, matrix);
        }

        /// <summary>
        /// Uploads only when the dead data changed or no buffer exists yet, so the first call
        /// always uploads; the dirty flag is cleared last, after the owners are uploaded too.
        /// </summary>
        void UploadDead()
        {
            if (!deadDirty && deadBuffer != null) return;
            // The stride comes from Marshal's size of DeadData, matching what SetData copies per
            // element.
            Replace(ref deadBuffer, deadData.Count, Marshal.SizeOf<DeadData>(), "Vegetation dead trees");
            deadBuffer.SetData(deadData);
            UploadDeadOwners();
            deadDirty = false;
        }

        /// <summary>
        /// The four parts are sag, yellow, brown and share, in the order the error message names
        /// them.
        /// </summary>
        static Vector4 DefaultStressLook => new Vector4(TestPoseGap, 1.5f, 0.85f, 0.9f);

        /// <summary>
        /// All or nothing: "0.5,2,2,0.5" gives (0.5, 2, 2, 0.5), while "0.5,5,2,0.5" fails the
        /// yellow bound of 4 and the whole default is used.
        /// </summary>
        static Vector4 ReadStressLook()
        {
            var text = LaunchArguments.Value("-shadeStressLook");
            if (text == null) return DefaultStressLook;
            var parts = text.Split(',');
            var values = new float[4];
            // A misspelt read logs the shape rather than taking only some of its numbers.
            var bounds = new[] { 0.9f, 4f, 4f, 1f };
            // The count check sits inside the loop, so a wrong count fails at i = 0 before
            // parts[i] can be indexed.
            for (var i = 0; i < 4; i++)
                if (parts.Length != 4 || !float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture,
                        out values[i]) || values[i] < 0 || values[i] > bounds[i])
                {
                    Debug.LogError($"-shadeStressLook {text}: give sag (0-0.9),yellow (0-4),brown (0-4),share (0-1); " +
                        $"the default is {DefaultStressLook.x},{DefaultStressLook.y},{DefaultStressLook.z},{DefaultStressLook.w}. Using the default.");
                    return DefaultStressLook;
                }
            return new Vector4(values[0], values[1], values[2], values[3]);
        }

        /// <summary>
        /// Takes "near,far" only when both parse and far &gt; near &gt;= 0; "2,1" or a single
        /// number falls back to the tier's default with no log.
        /// </summary>
        static Vector2 ReadLeafDetailReach()
        {
            var parts = LaunchArguments.Value("-leafDetailReach")?.Split(',');
            if (parts != null && parts.Length == 2 &&
                float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var near) &&
                float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var far) &&
                far > near && near >= 0) return new Vector2(near, far);
            // The mobile tier has its own fallback reach.
            return QualityTier.Mobile ? new Vector2(1f, 1.6f) : DesktopLeafDetailReach;
        }

        /// <summary>
        /// Returns (far, 1 / (far − near)); the default 1.5,4 gives (4, 0.4). Requiring far &gt;
        /// near keeps the reciprocal finite, and bad input keeps the default silently.
        /// </summary>
        static Vector4 ReadSsaoReach()
        {
            var parts = LaunchArguments.Value("-leafSsaoReach")?.Split(',');
            var reach = new Vector2(1.5f, 4f);
            if (parts != null && parts.Length == 2 &&
                float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var near) &&
                float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var far) &&
                far > near && near >= 0) reach = new Vector2(near, far);
            return new Vector4(reach.y, 1 / (reach.y - reach.x), 0, 0);
        }

        /// <summary>
        /// True only while MotionTest.x is zero and y or w is positive.
        /// </summary>
        static bool MotionByLevel => MotionTest.x == 0 && (MotionTest.y > 0 || MotionTest.w > 0);

        // -leafVeinPale=a,b: two values, 1 and 0.6 where left out or unreadable.
        static Vector4 ReadVeinPale()
        {
            var text = LaunchArguments.Value("-leafVeinPale");
            // An empty or absent option leaves no parts, so both values fall back.
            var parts = string.IsNullOrEmpty(text) ? new string[0] : text.Split(',');
            // Each value falls back on its own: "0.8" gives (0.8, 0.6), parts after the second are
            // ignored, and no range is checked.
            float Part(int i, float fallback) => i < parts.Length &&
                float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
            return new Vector4(Part(0, 1f), Part(1, 0.6f), 0, 0);
        }

        /// <summary>
        /// Null when the option is absent or doesn't parse.
        /// </summary>
        static float? Number(string name) =>
            float.TryParse(LaunchArguments.Value(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : (float?)null;

        // -shadeStressAll=<fraction> holds every copy at one stress; -shadeStress=<fraction> holds the shaded ones,
        // and -shadeStress=off turns the stress off. A fraction runs from 0 to 1.
        static Vector4 ReadStressShown()
        {
            // -1 is the sentinel for text that doesn't parse or lies outside 0 to 1.
            float Fraction(string text) =>
                float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) &&
                f >= 0 && f <= 1 ? f : -1;
            var all = LaunchArguments.Value("-shadeStressAll");
            var shaded = LaunchArguments.Value("-shadeStress");
            // -shadeStressAll wins when both options are given; an invalid one logs and falls
            // through to -shadeStress.
            if (all != null)
            {
                var hold = Fraction(all);
                // The x component carries the mode: 2 for all held, 1 for the shaded ones held, 3
                // for off and 0 for none; "-shadeStress=0.4" gives (1, 0.4, 0, 0).
                if (hold >= 0) return new Vector4(2, hold, 0, 0);
                Debug.LogError($"-shadeStressAll {all}: give a stress from 0 to 1. Drawing each copy's own stress.");
            }
            if (shaded == "off") return new Vector4(3, 0, 0, 0);
            if (shaded != null)
            {
                var value = Fraction(shaded);
                if (value >= 0) return new Vector4(1, value, 0, 0);
                Debug.LogError($"-shadeStress {shaded}: give off or a stress from 0 to 1. Drawing each copy's own stress.");
            }
            return Vector4.zero;
        }

        // -vegDebug=<terms>: albedo, atlas or veins picks a view, and each term of DebugTerms is left out of the
        // shading.
        static Vector4 ReadDebugLook()
        {
            var text = LaunchArguments.Value("-vegDebug");
            if (string.IsNullOrEmpty(text)) return Vector4.zero;
            float view = 0;
            var left = 0;
            // Unknown terms are logged and skipped, and the remaining terms still apply.
            foreach (var term in text.Split(','))
            {
                // A term at index k of DebugTerms sets bit k, so the terms at indexes 0 and 2 give
                // 5.
                var bit = Array.IndexOf(DebugTerms, term);
                // Albedo only raises the view to 1, so it never lowers atlas or veins; atlas and
                // veins overwrite, so "veins,atlas" ends on 2.
                if (term == "albedo") view = Mathf.Max(view, 1);
                else if (term == "atlas") view = 2;
                else if (term == "veins") view = 3;
                else if (bit >= 0) left |= 1 << bit;
                else Debug.LogError($"-vegDebug {text}: no term \"{term}\". Give albedo or atlas and any of " +
                    $"{string.Join(", ", DebugTerms)}, joined by commas.");
            }
            Debug.Log($"-vegDebug {text}: show {view}, terms left out {left}.");
            return new Vector4(view, left, 0, 0);
        }

        /// <summary>
        /// Read once and cached in standInShade; an override must lie in (0, 2], otherwise
        /// StandInShade is used. Materials cached by StandInMaterial keep the value they were made
        /// with.
        /// </summary>
        static float StandInShadeNow => standInShade ??=
            float.TryParse(LaunchArguments.Value("-standInShade"), NumberStyles.Float, CultureInfo.InvariantCulture,
                out var overridden) && overridden > 0 && overridden <= 2
                ? overridden
                : StandInShade;

        // On the mobile tier the near-leaf detail draws only where LeafDetailMobile allows it.
        static bool NearDetailOnTier => !QualityTier.Mobile || LeafDetailMobile;

        /// <summary>
        /// A leaf-detail property at 0.5 or above counts as on.
        /// </summary>
        static bool LeafDetailDraw(Material material) =>
            NearDetailOnTier && material != null && material.HasProperty(LeafDetailOnId) &&
            material.GetFloat(LeafDetailOnId) >= 0.5f;

        // A cached copy of the material with the near-leaf detail keyword on, where the material asks for it.
        static Material NearDetailMaterial(Material source)
        {
            // Returns the source unchanged when the tier or the material doesn't want the detail,
            // so callers can always use the result.
            if (source == null || !NearDetailOnTier ||
                !source.HasProperty("_LeafDetailOn") || source.GetFloat("_LeafDetailOn") < 0.5f) return source;
            // Unity's null check treats a destroyed cached variant as missing, so it is rebuilt.
            if (nearDetailMaterials.TryGetValue(source, out var variant) && variant != null) return variant;
            // The copy takes the source's properties; only the copy gets the keyword. Entries are
            // keyed by source and never removed here.
            variant = new Material(source) { name = source.name + " (near-leaf detail)" };
            variant.EnableKeyword("_LEAF_DETAIL");
            nearDetailMaterials[source] = variant;
            return variant;
        }

        // A cached copy of the material with its colours darkened by the stand-in shade in linear space.
        public static Material StandInMaterial(Material source)
        {
            if (source == null) return null;
            // Cached per source; as with the near-detail variants, a destroyed copy is rebuilt.
            if (standInMaterials.TryGetValue(source, out var existing) && existing != null) return existing;
            var shaded = new Material(source) { name = source.name + " (stand-in)" };
            foreach (var colour in new[] { "_BaseColor", "_LeafColor", "_BackColor" })
                if (shaded.HasProperty(colour))
                {
                    var source2 = shaded.GetColor(colour);
                    // Scaling happens in linear space: with shade 0.5, a gamma 0.5 channel becomes
                    // linear 0.214, then 0.107, then gamma about 0.36. A shade above 1 brightens
                    // instead.
                    var linear = source2.linear;
                    var darkened = new Color(linear.r * StandInShadeNow, linear.g * StandInShadeNow,
                        linear.b * StandInShadeNow).gamma;
                    // Alpha is kept from the source colour.
                    shaded.SetColor(colour, new Color(darkened.r, darkened.g, darkened.b, source2.a));
                }
            return standInMaterials[source] = shaded;
        }

        public int StandingCount => standing.Count;
        public int SwapCount => swaps.Count;

        // The species behind the stand-ins carry the "preview-" key prefix.
        public static bool IsStandIn(VegetationSpecies species) =>
            species != null && species.key != null && species.key.StartsWith("preview-", StringComparison.Ordinal);

        // Whether a variant and stage draws: it has its stage, and the stage has a mesh or an impostor card.
        public static bool Drawable(VegetationSpecies species, int variant, int stage)
        {
            // Variant and stage are clamped, so variant 5 of three checks variant 2 rather than
            // failing.
            if (species == null || species.variants.Count == 0) return false;
            var list = species.variants[Mathf.Clamp(variant, 0, species.variants.Count - 1)].stages;
            if (list.Count == 0) return false;
            var vegetationStage = list[Mathf.Clamp(stage, 0, list.Count - 1)];
            return vegetationStage.lods.Count > 0 || vegetationStage.impostor?.material != null;
        }

        // A downloaded preview stands in for a species only when downloads are on and its variant and stage
        // counts match, so the swap keeps its pose.
        public static VegetationSpecies StandInOf(VegetationSpecies species)
        {
            if (species == null || IsStandIn(species) || !PackAssets.Downloads) return null;
            // Null results are cached too, so a species without a match is looked up once.
            if (standInOf.TryGetValue(species, out var cached)) return cached;
            // "plant-oak" yields "oak"; six is the length of "plant-".
            var id = species.key != null && species.key.StartsWith("plant-", StringComparison.Ordinal) ? species.key.Substring(6) : null;
            var preview = id != null ? StandIns.PreviewOf(id) : null;
            // A preview whose variant or stage count differs is dropped, and that null is cached.
            if (preview != null && (preview.variants.Count != species.variants.Count ||
                preview.StageCount != species.StageCount)) preview = null;
            return standInOf[species] = preview;
        }

        // A swap adds an incoming partner beside the outgoing plant, sharing its pose, flags, stress, palette and look.
        void BeginSwap(int handle, Prototype from, Matrix4x4 matrix, bool seat)
        {
            var partner = Add(from.species, from.variant, from.stageIndex, matrix, instances[handle].seed, 0, true, 0, seat);
            // When Add fails, no swap is recorded and the plant is left as it was.
            if (partner < 0) return;
            partners.Add(partner);
            swaps[handle] = new Swap { partner = partner, start = standClock };
            // These three flags are only copied when set on the plant; none is cleared on the
            // partner.
            foreach (var flag in new uint[] { 4u, 8u, 2u })
                if ((instances[handle].flags & flag) != 0) SetFlag(partner, flag, true);
            instances[partner].stressZeroAt = instances[handle].stressZeroAt;
            instances[partner].stressRate = instances[handle].stressRate;
            instances[partner].palette = instances[handle].palette;
            instances[partner].look = instances[handle].look;
            // The partner keeps a look override so it stays marked as overridden like its plant.
            if (lookOverridden.Contains(handle)) lookOverridden.Add(partner);
            // Marked dirty after its fields are copied, so the upload carries all of them.
            MarkDirty(partner);
            SharePose(handle, partner);
            if (deadLooks.TryGetValue(handle, out var look)) SetDeadLook(partner, look);
        }

        // Ends a handover: its partner, if any, is removed.
        void EndSwap(int handle)
        {
            // A fade-in entry (partner −1) is only dropped from the map. The partner leaves the
            // partner set before Remove runs, and Remove's own EndSwap then finds no entry under
            // that handle.
            if (!swaps.Remove(handle, out var swap) || swap.partner < 0) return;
            partners.Remove(swap.partner);
            Remove(swap.partner);
        }

        // Fades an existing plant in from nothing, back up to its own fade.
        public void FadeIn(int handle)
        {
            // Invalid handles, free slots and handles already in a swap are ignored, so a second
            // call doesn't restart the fade.
            if (handle < 0 || handle >= instanceCount || owner[handle] == null || swaps.ContainsKey(handle)) return;
            // The current fade is saved as the level to return to before the plant drops to 0.
            swaps[handle] = new Swap { partner = -1, start = standClock, fade = instances[handle].fade };
            SetFadeOnly(handle, 0, false);
        }

        // Advances every handover, then brings standing requests up to date when the stages have changed.
        void UpdateStandIns()
        {
            // One clock shared by every swap and fade-in, advanced once per call.
            standClock += FadeDelta;
            if (swaps.Count > 0)
            {
                // The keys are copied first because EndSwap removes entries during the loop.
                swapHandles.Clear(); swapHandles.AddRange(swaps.Keys);
                foreach (var handle in swapHandles)
                {
                    var swap = swaps[handle];
                    // Progress is linear in time: halfway through StandInFadeSeconds it is 0.5.
                    swap.progress = Mathf.Clamp01((standClock - swap.start) / StandInFadeSeconds);
                    if (swap.progress >= 1)
                    {
                        // The partner is removed and the plant restored to its saved fade.
                        EndSwap(handle);
                        SetFadeOnly(handle, swap.fade, false);
                        continue;
                    }
                    // The plant follows progress but never exceeds its saved fade: for a saved 0.8
                    // it reads 0.5 at half, 0.8 at 0.9 and 0.8 at the end.
                    SetFadeOnly(handle, Mathf.Min(swap.fade, swap.progress), false);
                    if (swap.partner >= 0) SetFadeOnly(swap.partner, swap.progress, true);
                }
            }
            // Runs on every call, swaps or not.
            if (StumpMaterials.Refresh()) NearLevelsChanged();
            // Standing requests are re-applied only when the stage revision has moved since the
            // last pass.
            if (standing.Count == 0 || VegetationSpecies.StageRevision == standRevision) return;
            standRevision = VegetationSpecies.StageRevision;
            // A snapshot, because Set rewrites the map it would otherwise be iterated by.
            standingCopy.Clear(); standingCopy.AddRange(standing);
            // Records that still don't draw are skipped and kept for a later revision.
            foreach (var (handle, record) in standingCopy)
                if (Drawable(record.species, record.variant, record.stage))
                    Set(handle, record.species, record.variant, record.stage, record.matrix, record.fade,
                        record.outgoing, record.morph, record.seat);
        }

        /// <summary>
        /// Tears a slot down: request, override, swap, pose and dead look go first, while the owner
        /// is still set, so Count can use it before it is nulled. Removing a free or invalid handle
        /// does nothing.
        /// </summary>
        public void Remove(int handle)
        {
            if (handle < 0 || handle >= instanceCount || owner[handle] == null) return;
            standing.Remove(handle);
            lookOverridden.Remove(handle);
            EndSwap(handle);
            ForgetPose(handle);
            FreeDead(handle);
            Count(owner[handle], -1);
            owner[handle] = null;
            Unplace(handle);
            // A prototype of uint.MaxValue marks the slot empty in the uploaded data, and
            // MarkDirty sends that change up; the slot is then reused from freeSlots.
            instances[handle] = new Instance { prototype = uint.MaxValue };
            freeSlots.Push(handle);
            MarkDirty(handle);
        }

        void MarkDirty(int handle)
        {
            // The mark keeps a handle from being listed twice, however often it changes.
            if (dirtyMark[handle]) return;
            dirtyMark[handle] = true;
            dirtyHandles.Add(handle);
        }

        // A parted copy counts each of its parts instead of its own routes.
        void Count(Prototype copyOf, int change)
        {
            // The parted copy's own count still changes before its parts are counted.
            copyOf.count += change;
            if (copyOf.parts != null)
            {
                foreach (var child in copyOf.parts) Count(child, change);
                return;
            }
            // Once the layout is dirty, per-slot tallies are no longer kept; a copy without routes
            // always marks the layout dirty.
            if (!layoutDirty && copyOf.routes != null)
            {
                // A change that stays inside a slot's reservation leaves the layout as it is.
                foreach (var slot in copyOf.routes)
                {
                    slotRouted[slot] += change;
                    // A slot with capacity 64 holding 64 goes dirty on the 65th; removals never
                    // mark it dirty.
                    if (slotRouted[slot] > slotCapacity[slot]) layoutDirty = true;
                }
                return;
            }
            layoutDirty = true;
        }

        /// <summary>
        /// Widens the prototype's box by a cube of the copy's scaled radius around its placed
        /// centre, and tracks the smallest and largest radius placed.
        /// </summary>
        static void Grow(Prototype prototype, Prototype copyOf, Matrix4x4 matrix)
        {
            var centre = matrix.MultiplyPoint3x4(copyOf.sphere);
            var scale = Mathf.Max(matrix.GetColumn(0).magnitude, Mathf.Max(matrix.GetColumn(1).magnitude, matrix.GetColumn(2).magnitude));
            var radius = copyOf.sphere.w * scale;
            prototype.boundsMin = Vector3.Min(prototype.boundsMin, centre - Vector3.one * radius);
            prototype.boundsMax = Vector3.Max(prototype.boundsMax, centre + Vector3.one * radius);
            prototype.minRadius = Mathf.Min(prototype.minRadius, radius);
            prototype.maxRadius = Mathf.Max(prototype.maxRadius, radius);
        }

        /// <summary>
        /// Variant and stage are clamped before the lookup, so out-of-range indexes share the
        /// clamped prototype; a null species throws.
        /// </summary>
        Prototype PrototypeFor(VegetationSpecies species, int variant, int stage)
        {
            if (species == null) throw new ArgumentNullException(nameof(species));
            variant = Mathf.Clamp(variant, 0, species.variants.Count - 1);
            stage = Mathf.Clamp(stage, 0, species.variants[variant].stages.Count - 1);
            if (prototypes.TryGetValue((species, variant, stage), out var cached)) return cached;
            var stages = species.variants[variant].stages;
            var vegetationStage = stages[stage];
            // The stage overrides run before the prototype is built, and only when it isn't cached
            // yet.
            CanopyAboveOverride(species, vegetationStage);
            ImpostorRowOverride(species, stage, vegetationStage);
            var nextStage = NextStage(species, stage);

            var (sphere, switches) = LevelSizes(species, variant, stage);
            var prototype = new Prototype
            {
                species = species,
                stage = vegetationStage,
                index = prototypeList.Count,
                variant = variant,
                stageIndex = stage,
                meshLevels = vegetationStage.lods.Count,
                sphere = sphere,
                nextHeight = stages[nextStage].height,
                nearPath = vegetationStage.lods.Count > 1 && vegetationStage.lods[0] is { nearKey: { Length: > 0 } key }
                    ? "Vegetation/" + key : null,
            };
            // One more level for the impostor card when it has a material.
            prototype.levels = prototype.meshLevels + (vegetationStage.impostor?.material != null ? 1 : 0);
            prototype.shadowLevels = IsStandIn(species) ? prototype.levels : Mathf.Clamp(species.shadowLevels, 0, prototype.levels);
            prototype.switches = switches;
            if (prototype.switches.Length > 1 && prototype.meshLevels > 1)
                prototype.switches[0] = Mathf.Max(Mathf.Min(prototype.switches[0], NearSwitch), prototype.switches[1] * 1.5f);

            // Every switch scales by the species's own scales where the quality tier has a full set for it, and by
            // the tier's detail scale otherwise.
            var speciesScales = QualityTier.SpeciesSwitchScales(SwitchSpecies(species));
            // Species scales apply only when there is one per switch; a mismatched set falls back
            // to the tier scale.
            if (speciesScales != null && speciesScales.Length != prototype.switches.Length) speciesScales = null;
            for (var i = 0; i < prototype.switches.Length; i++)
                prototype.switches[i] *= speciesScales != null ? speciesScales[i] : QualityTier.DetailSwitchScale;
            // A separate array holding the switches as scaled here; later writes to one don't
            // reach the other.
            prototype.distanceSwitches = (float[])prototype.switches.Clone();
            ApplyLevelRule(prototype);

            // Registered before the variant-0 lookup below; that lookup never branches again, so
            // the recursion is one level deep.
            prototypes[(species, variant, stage)] = prototype;
            prototypeList.Add(prototype);

            if (variant > 0)
            {
                // A variant shares the first variant's draws only where both have the same level counts.
                var first = PrototypeFor(species, 0, stage);
                if (first.levels == prototype.levels && first.meshLevels == prototype.meshLevels)
                {
                    // The sharevariants diagnostic shares every level; otherwise only the baked impostor is shared.
                    if (Diagnostics == "sharevariants")
                    {
                        prototype.share = first;
                        prototype.shareFrom = 0;
                    }
                    else if (prototype.levels > prototype.meshLevels && ImpostorArrays.For(species, stage) != null)
                    {
                        prototype.share = first;
                        prototype.shareFrom = prototype.meshLevels;
                    }
                }
            }
            // Only variant 0 holds the impostor array; other variants reach it through share.
            if (variant == 0 && prototype.levels > prototype.meshLevels)
                prototype.impostorArray = ImpostorArrays.For(species, stage);

            // Levels plus one entries, the last standing for the shadow draw. With 3 levels, 2
            // mesh levels and shareFrom 2 the drawers are [self, self, first, self]; the
            // sharevariants diagnostic gives first in every entry.
            prototype.drawers = new Prototype[prototype.levels + 1];
            for (var level = 0; level < prototype.levels; level++)
                prototype.drawers[level] = prototype.share != null && level >= prototype.shareFrom ? prototype.share : prototype;
            prototype.drawers[prototype.levels] = prototype.share != null && prototype.shareFrom == 0 ? prototype.share : prototype;
            if (copyLooks.ContainsKey(species)) ShareDraws(prototype);
            // The distinct other prototypes that draw for this one.
            prototype.drawnBy = prototype.drawers.Where(drawer => drawer != prototype).Distinct().ToArray();
            layoutDirty = true;
            return prototype;
        }

        public void SetCopyLooks(VegetationSpecies species, Vector4[] looks)
        {
            // Null species or looks are ignored.
            if (species == null || looks == null) return;
            // Prototypes made before this call keep their own draws.
            if (prototypes.Keys.Any(key => key.Item1 == species))
                Debug.LogError($"[Vegetation] SetCopyLooks: {species.key} already has copies; its draws stay its own.");
            // The looks are stored even when the error is logged, so only prototypes made
            // afterwards share draws.
            copyLooks[species] = looks;
            layoutDirty = true;
        }

        // Where two prototypes share one draw key, the first one made draws for both.
        void ShareDraws(Prototype prototype)
        {
            // The index equal to levels is the shadow draw; impostor levels have no lod and are
            // skipped.
            for (var level = 0; level <= prototype.levels; level++)
            {
                var isImpostor = level == prototype.levels;
                if (isImpostor && prototype.shadowLevels == 0) continue;
                var lod = isImpostor
                    ? ShadowLod(prototype)
                    : level < prototype.meshLevels ? prototype.stage.lods[level] : null;
                if (lod?.mesh == null) continue;
                var key = DrawKey(prototype, isImpostor ? "shadow" : level.ToString(CultureInfo.InvariantCulture), lod);
                // The first prototype to claim a key becomes its head; later ones point that level
                // at it. Heads are never cleared here.
                if (drawHeads.TryGetValue(key, out var head)) prototype.drawers[level] = head;
                else drawHeads[key] = prototype;
            }
        }

        // The key names the level, the mesh and every drawn submesh with its material; submeshes with no indices
        // or no material are left out.
        static string DrawKey(Prototype prototype, string level, VegetationSpecies.Lod lod)
        {
            var draws = new System.Text.StringBuilder();
            // Levels and mesh levels are part of the key, so prototypes with different level
            // counts never share. A key reads like "0/3/2|1234|5678:0:300:0;".
            draws.Append(level).Append('/').Append(prototype.levels).Append('/').Append(prototype.meshLevels)
                .Append('|').Append(lod.mesh.GetInstanceID()).Append('|');
            for (var sub = 0; sub < lod.indexCount.Length; sub++)
            {
                if (lod.indexCount[sub] == 0) continue;
                // A submesh past the material array counts as having no material.
                var material = sub < prototype.stage.materials.Length ? prototype.stage.materials[sub] : null;
                if (material == null) continue;
                draws.Append(material.GetInstanceID()).Append(':').Append(lod.indexStart[sub]).Append(':')
                    .Append(lod.indexCount[sub]).Append(':').Append(lod.baseVertex[sub]).Append(';');
            }
            return draws.ToString();
        }

        static VegetationSpecies.Lod ShadowLod(Prototype prototype)
        {
            // The stage's own shadow mesh wins when it has a mesh and index counts; otherwise the
            // species's shadow level is clamped into the mesh levels.
            var chosen = prototype.stage.shadowLod is { mesh: { }, indexCount: { Length: > 0 } } sized
                ? sized
                : prototype.stage.lods[Mathf.Clamp(prototype.species.shadowMeshLod, 0, prototype.meshLevels - 1)];
            // A non-negative override picks a mesh level instead, when that level has a mesh.
            if (ShadowMeshOverride >= 0)
            {
                var replacement = prototype.stage.lods[Mathf.Clamp(ShadowMeshOverride, 0, prototype.meshLevels - 1)];
                if (replacement != null && replacement.mesh is { }) chosen = replacement;
            }
            return chosen;
        }
    }
}
