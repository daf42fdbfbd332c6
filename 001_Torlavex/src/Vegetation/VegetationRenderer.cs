using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Torlavex.Vegetation
{
    public sealed partial class VegetationRenderer : MonoBehaviour, IPlantInstances
    {
        /// <summary>
        /// The kind a plant of these parts is, or -1 when the parts cannot draw together:
        /// one of them is missing or not known, or they differ in bounds, levels or level
        /// switches. The parts one kind holds are bounded (<see cref="MaxKindParts"/>).
        /// </summary>
        public int KindFor(IReadOnlyList<VegetationSpecies> parts)
        {
            // Null, empty or oversized lists are refused before any key is built, so they never
            // reach the cache.
            if (parts == null || parts.Count == 0 || parts.Count > MaxKindParts)
            {
                return -1;
            }
            // The key is the parts' instance IDs in order, joined by commas, so [A,B] and [B,A]
            // make two different kinds. A null part adds 0 so the key can still be formed, but it
            // is refused below before anything is cached.
            var key = new StringBuilder();
            foreach (var part in parts)
            {
                key.Append(part != null ? part.GetInstanceID() : 0).Append(',');
            }
            var id = key.ToString();
            // The same ordered parts always return the index made the first time. Refused lists
            // are not cached, so they are checked again on every call.
            if (kindPrototypes.TryGetValue(id, out var existing))
            {
                return existing.index;
            }
            var member = new Prototype[parts.Count];
            for (var m = 0; m < member.Length; m++)
            {
                // Every part must already have an entry in copyLooks. Each part then stands for
                // its variant 0, stage 0 prototype.
                if (parts[m] == null || !copyLooks.ContainsKey(parts[m]))
                {
                    return -1;
                }
                member[m] = PrototypeFor(parts[m], 0, 0);
            }
            // The kind takes its sphere, levels, mesh levels and switches from the first part
            // alone, so every other part must match it exactly, or the whole list is refused.
            var first = member[0];
            foreach (var p in member)
            {
                if (!p.sphere.Equals(first.sphere) || p.levels != first.levels ||
                    p.meshLevels != first.meshLevels ||
                    !p.switches.SequenceEqual(first.switches))
                {
                    return -1;
                }
            }
            // The new kind's index is the list position it is about to take. Its switch arrays are
            // cloned, so later edits to the first part's arrays leave the kind's copies unchanged.
            var kind = new Prototype
            {
                parts = member,
                species = first.species,
                stage = first.stage,
                index = prototypeList.Count,
                levels = first.levels,
                meshLevels = first.meshLevels,
                sphere = first.sphere,
                switches = (float[])first.switches.Clone(),
                distanceSwitches = (float[])first.distanceSwitches.Clone(),
                drawers = Array.Empty<Prototype>(),
            };
            prototypeList.Add(kind);
            kindPrototypes[id] = kind;
            // The prototype list has grown, so layoutDirty is set.
            layoutDirty = true;
            return kind.index;
        }

        /// <summary>
        /// A new copy of a kind KindFor made, laid at the matrix. -1 when the kind is not
        /// one KindFor made, or no copy is free.
        /// </summary>
        public int AddKind(int kind, Matrix4x4 matrix, float seed)
        {
            // Only prototypes made by KindFor carry parts. A species prototype, or any index out
            // of range, is refused.
            if (kind < 0 || kind >= prototypeList.Count || prototypeList[kind].parts == null)
            {
                return -1;
            }
            // NewCopy returns -1 once the table is full; in that case no kind is set and -1 is
            // returned.
            var handle = NewCopy(seed);
            if (handle >= 0)
            {
                SetKind(handle, kind, matrix);
            }
            return handle;
        }

        /// <summary>
        /// Stands the copy on a kind, laid at the matrix.
        /// </summary>
        public void SetKind(int handle, int kind, Matrix4x4 matrix)
        {
            // Out-of-range handles and kinds are ignored without a message.
            if (handle < 0 || handle >= instanceCount || kind < 0 || kind >= prototypeList.Count)
            {
                return;
            }
            var prototype = prototypeList[kind];
            if (prototype.parts == null)
            {
                return;
            }
            standing.Remove(handle);
            ref var state = ref instances[handle];
            // Counts move only when the owner changes: the old prototype loses one and the new one
            // gains one.
            var was = owner[handle];
            if (was != prototype)
            {
                if (was != null)
                {
                    Count(was, -1);
                }
                Count(prototype, 1);
                owner[handle] = prototype;
            }
            // A copy of the struct taken before any edit, so Same can tell whether anything
            // changed.
            var asked = state;
            state.prototype = (uint)prototype.index;
            state.row0 = matrix.GetRow(0);
            state.row1 = matrix.GetRow(1);
            state.row2 = matrix.GetRow(2);
            // Fade goes back to full, and every flag bit outside KeptFlags is cleared: the
            // outgoing bit, height and morph that SetCopy writes. The matrix is used as given and
            // is never seated on the ground.
            state.fade = 1f;
            state.flags &= KeptFlags;
            // Grow runs for the kind itself, for each part, and for each part's drawers. Drawers
            // are passed the part, not the kind, as their second argument.
            Grow(prototype, prototype, matrix);
            foreach (var part in prototype.parts)
            {
                Grow(part, part, matrix);
                foreach (var drawer in part.drawnBy)
                {
                    Grow(drawer, part, matrix);
                }
            }
            Place(handle, prototype, matrix);
            if (!Same(in asked, in state))
            {
                MarkDirty(handle);
            }
        }

        /// <summary>
        /// When the copy's stress started and its rate per second.
        /// </summary>
        public void SetGrowthLine(int handle, float sproutedAt, float perSecond)
        {
            // The values are stored raw, without the epoch rebasing SetShadeStress applies, and
            // nothing is passed on to a swap partner.
            if (handle < 0 || handle >= instanceCount)
            {
                return;
            }
            ref var state = ref instances[handle];
            // float.Equals treats NaN as equal to NaN, so repeating a NaN line does not mark the
            // copy again.
            if (state.stressZeroAt.Equals(sproutedAt) && state.stressRate.Equals(perSecond))
            {
                return;
            }
            state.stressZeroAt = sproutedAt;
            state.stressRate = perSecond;
            MarkDirty(handle);
        }

        private int NewCopy(float seed)
        {
            // The table is full only when no freed slot is left and instanceCount has reached
            // Ceiling. The error is logged once while reportedFull stays set.
            if (freeSlots.Count == 0 && instanceCount >= Ceiling)
            {
                if (!reportedFull)
                {
                    Debug.LogError(
                        $"The vegetation renderer holds its limit of {Ceiling} plant " +
                        "copies; further plants are not drawn.");
                }
                reportedFull = true;
                return -1;
            }
            // Freed handles are reused last-in first-out before the table grows.
            var handle = freeSlots.Count > 0 ? freeSlots.Pop() : instanceCount++;
            // Storage doubles, and dirtyMark and cellOf are resized to the new length so the three
            // arrays stay parallel. Example: length 1024 with handle 1024 gives 2048. `owner` is
            // padded with nulls up to the handle.
            if (handle >= instances.Length)
            {
                Array.Resize(ref instances, instances.Length * 2);
                Array.Resize(ref dirtyMark, instances.Length);
                Array.Resize(ref cellOf, instances.Length);
            }
            while (owner.Count <= handle)
            {
                owner.Add(null);
            }
            // A fresh copy has prototype uint.MaxValue, meaning no prototype yet, the given seed,
            // and every other field zero. The handle is also queued in `resets`.
            instances[handle] = new Instance { prototype = uint.MaxValue, seed = seed };
            resets.Add((uint)handle);
            return handle;
        }

        /// <summary>
        /// Adds a plant copy with its seed and returns its handle; -1 without a species or when
        /// the table is full.
        /// </summary>
        public int Add(VegetationSpecies species, int variant, int stage, Matrix4x4 matrix,
            float seed, float fade = 1f, bool outgoing = false, float morph = 0f, bool seat = true)
        {
            if (species == null)
            {
                return -1;
            }
            var handle = NewCopy(seed);
            if (handle >= 0)
            {
                SetCopy(handle, species, variant, stage, matrix, fade, outgoing, morph, seat);
            }
            return handle;
        }

        /// <summary>
        /// A plant's species, placement and fade. A species that cannot draw yet draws as
        /// its stand-in until it can.
        /// </summary>
        public void Set(int handle, VegetationSpecies species, int variant, int stage,
            Matrix4x4 matrix, float fade = 1f, bool outgoing = false, float morph = 0f,
            bool seat = true)
        {
            // Public entry point. The swap code also calls back into it to re-set a partner.
            SetCopy(handle, species, variant, stage, matrix, fade, outgoing, morph, seat);
        }

        private void SetCopy(int handle, VegetationSpecies species, int variant, int stage,
            Matrix4x4 matrix, float fade, bool outgoing, float morph, bool seat)
        {
            if (handle < 0 || handle >= instanceCount)
            {
                return;
            }
            // `given` keeps the unseated matrix, because `matrix` is replaced by the ground-seated
            // one further down and a swap partner must receive the unseated one.
            var given = matrix;
            // A species that cannot draw yet draws as its stand-in; the asked plant is
            // kept so it can be set again when it arrives.
            var drawn = species;
            if (species != null && !Drawable(species, variant, stage))
            {
                var substitute = StandInOf(species);
                if (substitute != null)
                {
                    standing[handle] = new Asked
                    {
                        species = species, variant = variant, stage = stage,
                        matrix = matrix, fade = fade, outgoing = outgoing,
                        morph = morph, seat = seat,
                    };
                    drawn = substitute;
                }
                else
                {
                    standing.Remove(handle);
                }
            }
            else
            {
                standing.Remove(handle);
            }
            var prototype = PrototypeFor(drawn, variant, stage);
            var was = owner[handle];
            // The asked plant arriving while a stand-in still draws: the stand-in
            // cross-fades into it.
            if (was != null && was != prototype && IsStandIn(was.species) &&
                !IsStandIn(drawn) && !partners.Contains(handle))
            {
                if (fade >= 0.5f && !outgoing && !swaps.ContainsKey(handle))
                {
                    BeginSwap(handle, was, given, seat);
                }
            }
            else if (swaps.ContainsKey(handle))
            {
                // An existing swap ends when the copy turns outgoing or its fade drops below 0.5.
                // This is the same 0.5 threshold that lets a swap begin.
                if (outgoing || fade < 0.5f)
                {
                    EndSwap(handle);
                }
            }
            ref var state = ref instances[handle];
            // When the owner changes and the copy has a pose, bindingsDirty is also set.
            if (owner[handle] != prototype)
            {
                if (owner[handle] != null)
                {
                    Count(owner[handle], -1);
                }
                Count(prototype, 1);
                owner[handle] = prototype;
                if (poses.ContainsKey(handle))
                {
                    bindingsDirty = true;
                }
            }
            var asked = state;
            state.prototype = (uint)prototype.index;
            // Seated on the drawn ground, which also gives the height bits.
            var height = 0;
            if (seat)
            {
                matrix = DrawnGround.Seat(matrix, out height);
            }
            state.row0 = matrix.GetRow(0);
            state.row1 = matrix.GetRow(1);
            state.row2 = matrix.GetRow(2);
            state.fade = Mathf.Clamp01(fade);
            // Flag layout: the KeptFlags bits are kept, bit 0 is outgoing, bits 4–15 hold height
            // (shifted by 4 and masked with 65520, so only height's low 12 bits survive), and bits
            // 16–31 hold morph scaled to 0–65535. Example: morph 0.5 rounds to 32768, giving
            // 0x80000000; height 5 gives 80.
            state.flags = (state.flags & KeptFlags) | (outgoing ? 1u : 0) |
                ((uint)Mathf.RoundToInt(Mathf.Clamp01(morph) * 65535f) << 16) |
                ((uint)(height << 4 & 65520));
            // Grow is given the seated matrix here, unlike SetKind, and runs only on this
            // prototype and its drawers.
            Grow(prototype, prototype, matrix);
            foreach (var drawer in prototype.drawnBy)
            {
                Grow(drawer, prototype, matrix);
            }
            Place(handle, prototype, matrix);
            // While a swap runs, the incoming copy's drawn fade is capped by the swap's progress.
            // Example: fade 1 with progress 0.3 draws at 0.3.
            var swapping = swaps.TryGetValue(handle, out var swap);
            if (swapping)
            {
                swap.fade = state.fade;
                state.fade = Mathf.Min(state.fade, swap.progress);
            }
            // The comparison comes after the cap, so a capped fade that has not changed does not
            // mark the copy.
            if (!Same(in asked, in state))
            {
                MarkDirty(handle);
            }
            // The partner is re-set through Set with its owner's species, variant and stage, fade
            // equal to the swap's progress, outgoing true and morph 0.
            if (swapping && swap.partner >= 0)
            {
                var plant = owner[swap.partner];
                if (plant != null)
                {
                    // The partner follows to the matrix it was given, fading out as the
                    // swap progresses.
                    Set(swap.partner, plant.species, plant.variant, plant.stageIndex,
                        given, swap.progress, true, 0f, seat);
                }
            }
        }

        // Field for field.
        private static bool Same(in Instance a, in Instance b)
        {
            // An exact field-by-field comparison. Floats and vectors use Equals, so the slightest
            // change marks the copy dirty, while NaN matches NaN.
            return a.prototype == b.prototype && a.flags == b.flags &&
                a.palette == b.palette && a.look == b.look && a.dead == b.dead &&
                a.fade.Equals(b.fade) && a.seed.Equals(b.seed) &&
                a.stressZeroAt.Equals(b.stressZeroAt) && a.stressRate.Equals(b.stressRate) &&
                a.row0.Equals(b.row0) && a.row1.Equals(b.row1) && a.row2.Equals(b.row2);
        }

        /// <summary>
        /// Files the copy in the cell its centre falls in, and widens that cell's bounds
        /// and radii by the copy's reach.
        /// </summary>
        private void Place(int handle, Prototype prototype, Matrix4x4 matrix)
        {
            // A scaled matrix grows the sphere by its longest column.
            var centre = matrix.MultiplyPoint3x4(prototype.sphere);
            // The longest column's length is the matrix's largest axis scale. Example: scale
            // (1,2,1) with a sphere radius of 3 gives a spread of 6.
            var largest = Mathf.Max(
                matrix.GetColumn(0).magnitude,
                Mathf.Max(matrix.GetColumn(1).magnitude, matrix.GetColumn(2).magnitude));
            var spread = prototype.sphere.w * largest;
            // Dead copies are filed under separate entries. Their level radius is scaled by
            // LevelScale, which is 1 for standing copies and for posed logs.
            var log = instances[handle].dead != 0;
            var levelRadius = spread * LevelScale(handle);
            // The cell comes from the floor of the centre's x and z divided by CellMeters; height
            // plays no part. A centre just below zero falls into cell -1.
            var cell = EntryAt(
                Mathf.FloorToInt(centre.x / CellMeters),
                Mathf.FloorToInt(centre.z / CellMeters), prototype, log);
            // The copy moves only when its entry changes: Unplace takes one off the old chain and
            // Join adds one to the new chain.
            if (cellOf[handle] != cell)
            {
                Unplace(handle);
                cellOf[handle] = cell;
                Join(cell, 1);
            }
            // The copy's bounds are a cube of half-side `spread` around the sphere's centre.
            var keep = centre - Vector3.one * spread;
            var reach = centre + Vector3.one * spread;
            // A posed log also covers a cube of the pose's reach around the matrix origin, so the
            // fallen trunk stays inside its cell's bounds.
            if (log && poses.TryGetValue(handle, out var appliedLog) && PosedLog(handle))
            {
                var at = matrix.MultiplyPoint3x4(Vector3.zero);
                keep = Vector3.Min(keep, at - Vector3.one * appliedLog.reach);
                reach = Vector3.Max(reach, at + Vector3.one * appliedLog.reach);
            }
            Widen(cell, keep, reach, levelRadius);
        }

        /// <summary>
        /// The cell's entry for the plant's kind, and for a kind of several parts the
        /// entries of each part in the same cell. Dead copies keep entries of their own.
        /// </summary>
        private CellEntry EntryAt(int x, int z, Prototype prototype, bool dead)
        {
            // `dead` is part of the key, so one cell and kind can hold both a standing entry and a
            // dead entry.
            var key = (x, z, prototype.index, dead);
            if (cells.TryGetValue(key, out var cell))
            {
                return cell;
            }
            cells[key] = cell = new CellEntry { prototype = prototype, dead = dead };
            cellList.Add(cell);
            // Each part gets its entry in the same cell with the same dead flag, reusing an entry
            // already there. The recursion stops at prototypes without parts.
            if (prototype.parts != null)
            {
                cell.parts = new CellEntry[prototype.parts.Length];
                for (var m = 0; m < cell.parts.Length; m++)
                {
                    cell.parts[m] = EntryAt(x, z, prototype.parts[m], dead);
                }
            }
            return cell;
        }

        /// <summary>
        /// The count up and down its chain: the kind's own entry and its parts'.
        /// </summary>
        private void Join(CellEntry entry, int change)
        {
            entry.count += change;
            // The entry is marked only when it turns occupied (0→1 on an increment) or empty (1→0
            // on a decrement). Example: 1→2 marks nothing. The same change then runs down every
            // part's entry.
            if (entry.count == (change > 0 ? 1 : 0))
            {
                MarkEntry(entry);
            }
            if (entry.parts != null)
            {
                foreach (var part in entry.parts)
                {
                    Join(part, change);
                }
            }
        }

        /// <summary>
        /// Every entry in the chain folds in the copy's bounds and level radius.
        /// </summary>
        private void Widen(CellEntry entry, Vector3 low, Vector3 high, float levelRadius)
        {
            // Bounds and radii only ever grow here, and the entry is marked only if something
            // actually widened.
            var min = Vector3.Min(entry.min, low);
            var max = Vector3.Max(entry.max, high);
            var smallest = Mathf.Min(entry.minRadius, levelRadius);
            var biggest = Mathf.Max(entry.maxRadius, levelRadius);
            if (!min.Equals(entry.min) || !max.Equals(entry.max) ||
                !smallest.Equals(entry.minRadius) || !biggest.Equals(entry.maxRadius))
            {
                entry.min = min;
                entry.max = max;
                entry.minRadius = smallest;
                entry.maxRadius = biggest;
                MarkEntry(entry);
            }
            // Recursion continues even when this entry did not change, since a part's entry may be
            // smaller because it is also filled by the part's own copies.
            if (entry.parts != null)
            {
                foreach (var part in entry.parts)
                {
                    Widen(part, low, high, levelRadius);
                }
            }
        }

        private void Unplace(int handle)
        {
            var cell = cellOf[handle];
            // cellOf is null for a copy that was never placed.
            if (cell == null)
            {
                return;
            }
            Join(cell, -1);
            cellOf[handle] = null;
        }

        private void MarkEntry(CellEntry entry)
        {
            // The dirty flag keeps an entry from being listed twice in dirtyEntries.
            if (entry.dirty)
            {
                return;
            }
            entry.dirty = true;
            dirtyEntries.Add(entry);
        }

        /// <summary>
        /// The copy's fade and whether it is outgoing, alone; a swap the copy is part of
        /// ends.
        /// </summary>
        public void SetFade(int handle, float fade, bool outgoing)
        {
            // The swap ends first, so the new fade is not capped by a swap's progress.
            if (swaps.ContainsKey(handle))
            {
                EndSwap(handle);
            }
            SetFadeOnly(handle, fade, outgoing);
        }

        private void SetFadeOnly(int handle, float fade, bool outgoing)
        {
            if (handle < 0 || handle >= instanceCount)
            {
                return;
            }
            ref var state = ref instances[handle];
            var before = state;
            state.fade = Mathf.Clamp01(fade);
            // Only bit 0 (outgoing) changes; all other flags are kept.
            state.flags = (state.flags & ~1u) | (outgoing ? 1u : 0);
            if (!Same(in before, in state))
            {
                MarkDirty(handle);
            }
        }

        /// <summary>
        /// Whether a drawn copy is drawn as its shadow alone.
        /// </summary>
        public void SetShadowOnly(int handle, bool shadowOnly)
        {
            // Bit 2 of the copy's flags, passed on to a swap partner by SetFlag.
            SetFlag(handle, 2u, shadowOnly);
        }

        /// <summary>
        /// Whether a drawn copy is removed at this moment.
        /// </summary>
        public void SetRemoved(int handle, bool removed)
        {
            // Bit 4 of the copy's flags.
            SetFlag(handle, 4u, removed);
        }

        /// <summary>
        /// The copy takes over the level another copy is drawn at.
        /// </summary>
        public void TakeLevel(int handle, int from)
        {
            // Queues the pair as (from, handle). The handles are not checked against instanceCount
            // here.
            if (handle >= 0 && from >= 0 && handle != from)
            {
                levelHeirs.Add(new Vector2Int(from, handle));
            }
        }

        /// <summary>
        /// The level a copy is drawn at and the level it comes from, or null when the copy
        /// is out of view or unknown.
        /// </summary>
        public (int low, int from)? CopyLevel(int handle)
        {
            // The whole state buffer is read back from the GPU on every call. Bit 31 set means the
            // copy is drawn, bits 0–3 are its level, and bits 4–7 are the level it comes from.
            // Example: 0x80000023 gives (3, 2).
            if (stateBuffer == null || handle < 0 || handle >= stateBuffer.count)
            {
                return null;
            }
            var states = new uint[stateBuffer.count];
            stateBuffer.GetData(states);
            var ours = states[handle];
            return (ours & 0x80000000u) != 0 ? ((int)(ours & 15), (int)(ours >> 4) & 15) : null;
        }

        /// <summary>
        /// Whether a copy is selected by the viewer.
        /// </summary>
        public void SetSelected(int handle, bool selected)
        {
            SetFlag(handle, 8u, selected);
        }

        /// <summary>
        /// The copy's leaves in one of the species' colours; any other id, and ids a
        /// species carries none of, draw its own leaves (0).
        /// </summary>
        public void SetLeafColor(int handle, VegetationSpecies species, string colorId)
        {
            if (handle < 0 || handle >= instanceCount)
            {
                return;
            }
            // 0 means the species' own leaves, and PaletteIndex returns 0 for every refused case.
            var palette = PaletteIndex(species, colorId);
            ref var state = ref instances[handle];
            if (state.palette == palette)
            {
                return;
            }
            state.palette = palette;
            MarkDirty(handle);
        }

        /// <summary>
        /// The index into the palette buffer for a colour of a species. A species' palettes
        /// are added the first time one of its colours is asked for.
        /// </summary>
        private ushort PaletteIndex(VegetationSpecies species, string colorId)
        {
            // An empty id, a null species, or a species without palettes all give 0 without a
            // message.
            var palettes = species != null ? species.leafPalettes : null;
            if (string.IsNullOrEmpty(colorId) || palettes == null || palettes.Length == 0)
            {
                return 0;
            }
            var index = Array.FindIndex(palettes, p => p.id == colorId);
            if (index < 0)
            {
                // An unknown id is warned about once per species and id pair, then draws colour 0.
                if (reportedColors.Add(species.key + "/" + colorId))
                {
                    Debug.LogWarning(
                        $"Vegetation: {species.key} has no leaf colour \"{colorId}\"; its " +
                        "copies draw the species' own colour. Update the app.");
                }
                return 0;
            }
            // Each palette holds 7 values, so Count / 7 is the number of the next palette. The
            // first request for any colour of a species appends all of its palettes. Example: with
            // 14 values already stored, start is 2, and colour index 1 gives 3.
            if (!paletteBase.TryGetValue(species, out var start))
            {
                start = paletteValues.Count / 7;
                paletteBase[species] = start;
                foreach (var palette in palettes)
                {
                    paletteValues.AddRange(palette.Values());
                }
                palettesDirty = true;
            }
            // An index past the ushort range falls back to 0, and this is logged once per species
            // and colour.
            if (start + index > ushort.MaxValue)
            {
                if (reportedColors.Add(species.key + "/" + colorId + "/full"))
                {
                    Debug.LogError(
                        $"Vegetation: the leaf palette buffer is full ({ushort.MaxValue} " +
                        $"palettes); {species.key} \"{colorId}\" draws the species' own colour.");
                }
                return 0;
            }
            return (ushort)(start + index);
        }

        /// <summary>
        /// The copy's reproductive parts in a colour form of the species
        /// (<see cref="ColorForm"/>); the species' own colours are form 0 and ids a species
        /// carries none of draw them too.
        /// </summary>
        public void SetReproColor(int handle, VegetationSpecies species, string formId)
        {
            if (handle < 0 || handle >= instanceCount)
            {
                return;
            }
            var palette = FormIndex(species, formId);
            ref var state = ref instances[handle];
            if (state.palette == palette)
            {
                return;
            }
            state.palette = palette;
            MarkDirty(handle);
        }

        /// <summary>
        /// The index into the palette buffer for a colour form of a species: form 0 is the
        /// species' own colours, 0 in the buffer.
        /// </summary>
        private ushort FormIndex(VegetationSpecies species, string formId)
        {
            var forms = species != null ? species.colorForms : null;
            if (string.IsNullOrEmpty(formId) || forms == null || forms.Length == 0)
            {
                return 0;
            }
            var index = Array.FindIndex(forms, f => f.id == formId);
            // An unknown form is warned about once per species and form, then draws form 0.
            if (index < 0)
            {
                if (reportedColors.Add(species.key + "/" + formId))
                {
                    Debug.LogWarning(
                        $"Vegetation: {species.key} has no colour form \"{formId}\"; its " +
                        "copies draw the species' own colours. Update the app.");
                }
                return 0;
            }
            // Form 0 is the species' own colours and never appends anything to the buffer.
            if (index == 0)
            {
                return 0;
            }
            if (!formBase.TryGetValue(species, out var start))
            {
                // The range is checked before anything is appended. All forms, including form 0,
                // are then appended, so form i sits at start + i. Example: start 10 with three
                // forms puts form 2 at 12.
                start = paletteValues.Count / 7;
                if (start + forms.Length - 1 > ushort.MaxValue)
                {
                    if (reportedColors.Add(species.key + "/forms/full"))
                    {
                        Debug.LogError(
                            $"Vegetation: the leaf palette buffer is full ({ushort.MaxValue} " +
                            $"palettes); {species.key}'s colour forms draw the species' own colours.");
                    }
                    return 0;
                }
                formBase[species] = start;
                foreach (var form in forms)
                {
                    paletteValues.AddRange(form.Values());
                }
                palettesDirty = true;
            }
            return (ushort)(start + index);
        }

        private void UploadPalettes()
        {
            // The buffer is rebuilt when palettes were added or no buffer exists yet. It is sized
            // to the value count with a 16-byte stride.
            if (!palettesDirty && paletteBuffer != null)
            {
                return;
            }
            Replace(ref paletteBuffer, paletteValues.Count, 16, "Vegetation leaf palettes");
            paletteBuffer.SetData(paletteValues);
            palettesDirty = false;
        }

        private void SetFlag(int handle, uint flag, bool on)
        {
            if (handle < 0 || handle >= instanceCount)
            {
                return;
            }
            ref var state = ref instances[handle];
            // When the flag already has the asked value, the method returns before touching the
            // partner. This is what ends the mutual recursion between swap partners.
            var flags = on ? state.flags | flag : state.flags & ~flag;
            if (flags == state.flags)
            {
                return;
            }
            state.flags = flags;
            MarkDirty(handle);
            // A swap pair shares its flags.
            if (swaps.TryGetValue(handle, out var swap) && swap.partner >= 0)
            {
                SetFlag(swap.partner, flag, on);
            }
        }

        /// <summary>The wall clock in milliseconds a shade line reads (SetShadeStress).</summary>
        public Func<double> Clock { get; set; }

        /// <summary>
        /// The clock reading, in whole milliseconds, that counts as zero: fixed at the first
        /// valid reading of the clock, or of the given time when the clock has none.
        /// </summary>
        private double ClockEpoch(double ms)
        {
            // The epoch is taken from the clock if it gives a finite reading, otherwise from the
            // given time. If both are invalid it stays NaN and the next call tries again. Example:
            // a reading of 1234.7 fixes the epoch at 1234.
            if (double.IsNaN(clockEpochMs))
            {
                double t;
                if (Clock?.Invoke() is { } now && !double.IsNaN(t = now) && !double.IsInfinity(t))
                {
                    clockEpochMs = Math.Floor(t);
                }
            }
            if (double.IsNaN(clockEpochMs) && !double.IsNaN(ms) && !double.IsInfinity(ms))
            {
                clockEpochMs = Math.Floor(ms);
            }
            return clockEpochMs;
        }

        /// <summary>The shade line's clock in seconds (0 before Clock is set).</summary>
        private float ClockSeconds()
        {
            if (Clock == null)
            {
                return 0;
            }
            // Seconds since the epoch. On the first call the epoch comes from this same reading,
            // so the result is under a second. Example: 1234.7 ms gives 0.0007 s.
            var ms = (double)Clock();
            var epoch = ClockEpoch(ms);
            return double.IsNaN(epoch) ? 0 : (float)((ms - epoch) / 1000);
        }

        /// <summary>
        /// A copy's shade line: when its stress began and its rate per second. Swap
        /// partners share one line.
        /// </summary>
        public void SetShadeStress(int handle, ShadeStress stress)
        {
            if (handle < 0 || handle >= instanceCount)
            {
                return;
            }
            ref var state = ref instances[handle];
            // The zero is rebased over the clock's epoch, so it stays within what a float's
            // seconds hold.
            var zeroAt = 0f;
            // A None stress stores zero for both the start and the rate.
            var perSecond = 0f;
            if (!stress.IsNone)
            {
                // Example: a ZeroAtMs of epoch + 5000 gives a zeroAt of 5, and a PerMs of 0.002
                // gives a rate of 2 per second.
                double epoch = ClockEpoch(stress.ZeroAtMs);
                zeroAt = (float)((stress.ZeroAtMs - epoch) / 1000);
                perSecond = (float)(stress.PerMs * 1000);
            }
            // Equal values return early, before the partner is called, which ends the recursion
            // between the two halves of a swap.
            if (state.stressZeroAt.Equals(zeroAt) && state.stressRate.Equals(perSecond))
            {
                return;
            }
            state.stressZeroAt = zeroAt;
            state.stressRate = perSecond;
            MarkDirty(handle);
            if (swaps.TryGetValue(handle, out var swap) && swap.partner >= 0)
            {
                SetShadeStress(swap.partner, stress);
            }
        }

        /// <summary>
        /// A copy's growth look; a copy whose look is overridden keeps the override bit.
        /// </summary>
        public void SetGrowthLook(int handle, GrowthLook look)
        {
            if (handle < 0 || handle >= instanceCount)
            {
                return;
            }
            ref var state = ref instances[handle];
            // Bit 15 is forced on for handles in lookOverridden, so setting a new look never
            // clears an override.
            var bits = (ushort)(look.Bits | (lookOverridden.Contains(handle) ? 0x8000 : 0));
            if (state.look == bits)
            {
                return;
            }
            state.look = bits;
            MarkDirty(handle);
            if (swaps.TryGetValue(handle, out var swap) && swap.partner >= 0)
            {
                // A pair is one plant: one look on both halves.
                SetGrowthLook(swap.partner, look);
            }
        }

        /// <summary>
        /// The look overridden copies draw instead of their own
        /// (<see cref="SetLookOverride"/>).
        /// </summary>
        public static Vector4 LookOverride { get; set; }

        /// <summary>
        /// Makes a copy draw <see cref="LookOverride"/> instead of its own growth look.
        /// </summary>
        public void SetLookOverride(int handle, bool on)
        {
            if (handle < 0 || handle >= instanceCount)
            {
                return;
            }
            // HashSet Add and Remove return false when the set already holds the asked state. The
            // early return that follows also ends the recursion with the partner.
            if (on ? !lookOverridden.Add(handle) : !lookOverridden.Remove(handle))
            {
                return;
            }
            ref var state = ref instances[handle];
            state.look = (ushort)(on ? state.look | 0x8000 : state.look & ~0x8000);
            MarkDirty(handle);
            if (swaps.TryGetValue(handle, out var swap) && swap.partner >= 0)
            {
                // A pair is one plant: the same look on both halves.
                SetLookOverride(swap.partner, on);
            }
        }

        /// <summary>The channel values a growth look carries.</summary>
        public static Vector4 GrowthLookValues(GrowthLook look)
        {
            // Grass is measured in sixths of full and clamped, so 6 or more eighths count as full;
            // the fertilizer value is not clamped. Example with the default tune: grass 3 and
            // fertilizer 3 give (0.2125, 0.35, 0.35, 0.12).
            var grass = Mathf.Clamp01(look.GrassEighths / 6f);
            var fertilizer = look.FertilizerThirds / 3f;
            var tune = GrowthLookTune;
            return new Vector4(
                tune.x * grass * (1 - 0.5f * fertilizer),
                grass * tune.y,
                fertilizer * tune.z,
                fertilizer * tune.w);
        }

        /// <summary>
        /// The look every copy draws when set from the launch options:
        /// <c>-growthLookAll slowing,fertilized</c>, or <c>-growthLook off</c>.
        /// </summary>
        public static Vector4 GrowthShown { get; set; }

        /// <summary>
        /// The default droop, pale, saturation and gloss of the growth look.
        /// </summary>
        private static Vector4 DefaultGrowthLook
        {
            get
            {
                return new Vector4(0.85f, 0.7f, 0.35f, 0.12f);
            }
        }

        private static Vector4 ReadGrowthShown()
        {
            // A valid -growthLookAll gives x = 1, with y as the grass's slowing and z as
            // fertilized, and -growthLook is then never read. Example: 6,0 gives (1,6,0,0). An
            // invalid value is logged and the code falls through to -growthLook.
            var look = LaunchArguments.Value("-growthLookAll");
            if (look != null)
            {
                var parts = look.Split(',');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out var slowing) && slowing >= 0 && slowing <= 7 &&
                    (parts[1] == "0" || parts[1] == "1"))
                {
                    return new Vector4(1, slowing, parts[1] == "1" ? 1 : 0, 0);
                }
                Debug.LogError(
                    $"-growthLookAll {look}: give the grass's slowing in eighths (0-{7}) " +
                    "and fertilized (0 or 1), as 6,0. Drawing each copy's own look.");
            }
            var mode = LaunchArguments.Value("-growthLook");
            if (mode == "off")
            {
                // x = 2 marks the look as switched off. A zero vector means each copy draws its
                // own look.
                return new Vector4(2, 0, 0, 0);
            }
            if (mode != null)
            {
                Debug.LogError($"-growthLook {mode}: give off. Drawing each copy's own look.");
            }
            return Vector4.zero;
        }

        private static Vector4 ReadGrowthLookTune()
        {
            var value = LaunchArguments.Value("-growthLookTune");
            if (value == null)
            {
                return DefaultGrowthLook;
            }
            var parts = value.Split(',');
            var read = new float[4];
            // All four values must parse and lie within 0–1; the first failure logs and returns
            // the whole default. The parts count is checked on every pass of the loop.
            for (var i = 0; i < 4; i++)
            {
                if (parts.Length != 4 || !float.TryParse(parts[i], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out read[i]) ||
                    read[i] < 0 || read[i] > 1)
                {
                    Debug.LogError(
                        $"-growthLookTune {value}: give droop,pale,saturation,gloss, each " +
                        $"0-1; the default is {DefaultGrowthLook.x},{DefaultGrowthLook.y}," +
                        $"{DefaultGrowthLook.z},{DefaultGrowthLook.w}. Using the default.");
                    return DefaultGrowthLook;
                }
            }
            return new Vector4(read[0], read[1], read[2], read[3]);
        }

        /// <summary>
        /// The default dead tree look, in the shader's order.
        /// </summary>
        private static Vector4[] DefaultDeadTreeLook
        {
            get
            {
                // The eight dead-tree values in the order the launch option uses, as two vectors:
                // yellow, brown, drop and dropDepth, then limbsGone, woodCap, barkDetail and
                // smoothness.
                return new[]
                {
                    new Vector4(1f / 3, 2f / 3, 0, 2),
                    new Vector4(0.85f, 0.31f, 0.12f, 0.5f),
                };
            }
        }

        /// <summary>
        /// <c>-deadTreeLook</c>: eight comma-separated numbers, yellow, brown, drop,
        /// dropDepth, limbsGone, woodCap, barkDetail and smoothness, each within its range
        /// and yellow below brown; otherwise the default.
        /// </summary>
        private static Vector4[] ReadDeadTreeLook()
        {
            var look = LaunchArguments.Value("-deadTreeLook");
            if (look == null)
            {
                return DefaultDeadTreeLook;
            }
            var parts = look.Split(',');
            var read = new float[8];
            // The low and high arrays give each position's inclusive range, in the same order as
            // the values.
            var low = new float[] { 0.01f, 0.02f, 0, 0.25f, 0.66f, 0.05f, 0.01f, 0 };
            var high = new float[] { 0.99f, 1f, 0.99f, 8f, 1f, 1f, 1f, 2f };
            var valid = parts.Length == 8;
            // The loop stops at the first value that fails to parse or falls out of range.
            for (var i = 0; valid && i < 8; i++)
            {
                valid = float.TryParse(parts[i], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out read[i]) &&
                        read[i] >= low[i] && read[i] <= high[i];
            }
            // Yellow must lie strictly below brown; equal values are refused too.
            if (!valid || read[1] <= read[0])
            {
                var d = DefaultDeadTreeLook;
                Debug.LogError(
                    $"-deadTreeLook {look}: give yellow,brown,drop,dropDepth,limbsGone," +
                    "woodCap,barkDetail,smoothness, with yellow (0.01-0.99) below brown " +
                    "(up to 1), drop 0-0.99, dropDepth 0.25-8, limbsGone 0.66-1, woodCap " +
                    "0.05-1, barkDetail 0.01-1, smoothness 0-2. The default is " +
                    string.Join(",", new[]
                    {
                        d[0].x, d[0].y, d[0].z, d[0].w,
                        d[1].x, d[1].y, d[1].z, d[1].w,
                    }.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture))) + ". Using the default.");
                return d;
            }
            return new[]
            {
                new Vector4(read[0], read[1], read[2], read[3]),
                new Vector4(read[4], read[5], read[6], read[7]),
            };
        }

        /// <summary>How many copies carry a dead look.</summary>
        public int DeadCount => deadLooks.Count;

        /// <summary>
        /// A copy's dead look; none stands the copy up again. Swap partners share it.
        /// </summary>
        public void SetDeadLook(int handle, DeadLook look)
        {
            if (handle < 0 || handle >= instanceCount)
            {
                return;
            }
            if (look.IsNone)
            {
                // Standing again: the standing tree's look.
                if (instances[handle].dead == 0)
                {
                    return;
                }
                FreeDead(handle);
                MarkDirty(handle);
                PlaceAgain(handle);
            }
            else
            {
                ref var state = ref instances[handle];
                var had = deadLooks.TryGetValue(handle, out var before);
                // A dead copy whose stored look is unchanged returns early. This also ends the
                // recursion between swap partners.
                if (state.dead != 0 && had && before.Equals(look))
                {
                    return;
                }
                deadLooks[handle] = look;
                // A new level scale, or a new phase of a posed copy, places it again.
                var restart = state.dead == 0 || !had ||
                              !before.LevelScale.Equals(look.LevelScale) ||
                              poses.ContainsKey(handle) && !before.Phase.Equals(look.Phase);
                if (state.dead == 0)
                {
                    // A nonzero `dead` is the copy's slot in deadData, and 0 is read everywhere as
                    // standing. Freed slots are reused before the list grows.
                    if (freeDead.Count > 0)
                    {
                        state.dead = freeDead.Pop();
                    }
                    else
                    {
                        state.dead = (uint)deadData.Count;
                        deadData.Add(new DeadData());
                    }
                    MarkDirty(handle);
                    SetDeadOwner(state.dead, (uint)handle);
                }
                WriteDead(handle);
                if (restart)
                {
                    PlaceAgain(handle);
                }
                // Log-phase copies get the test pose while a test pose species is set.
                if (look.Phase == DeadPhase.Log && FallSkinning.TestPoseSpecies != null)
                {
                    ApplyTestPose(handle);
                }
            }
            if (swaps.TryGetValue(handle, out var swap) && swap.partner >= 0)
            {
                SetDeadLook(swap.partner, look);
            }
        }

        // A freed copy draws standing again, its dead state discarded.
        private void FreeDead(int handle)
        {
            ref var state = ref instances[handle];
            // The look record is removed even when the copy holds no slot. A held slot loses its
            // owner (uint.MaxValue) and is pushed back for reuse.
            deadLooks.Remove(handle);
            if (state.dead == 0)
            {
                return;
            }
            SetDeadOwner(state.dead, uint.MaxValue);
            freeDead.Push(state.dead);
            state.dead = 0;
        }

        /// <summary>
        /// The level scale of a dead look; 1 where it is not positive and finite.
        /// </summary>
        private static float LevelScaleOf(DeadLook look)
        {
            // Zero, negative, NaN or infinite scales all fall back to 1.
            return look.LevelScale > 0 && float.IsFinite(look.LevelScale) ? look.LevelScale : 1f;
        }

        /// <summary>The level scale a copy draws at (LevelScaleOf); 1 when it is not dead or is a posed log.</summary>
        private float LevelScale(int handle)
        {
            // Posed logs draw at scale 1 whatever their look says.
            return instances[handle].dead != 0 && deadLooks.TryGetValue(handle, out var look) &&
                   !PosedLog(handle)
                ? LevelScaleOf(look)
                : 1f;
        }

        /// <summary>
        /// The levels a plant draws: a dead one no more than its mesh levels, and at
        /// least one.
        /// </summary>
        private static int DrawnLevels(Prototype p, bool dead)
        {
            // Example: levels 4 with mesh levels 2 gives 2 for a dead plant. Mesh levels of 0
            // still give 1. Standing plants draw all their levels.
            return dead ? Mathf.Max(1, Mathf.Min(p.levels, p.meshLevels)) : p.levels;
        }
    }
}
