/*
 * Lazily creates one pooled prop per slot, maps a motion id to up to two slots, and each frame
 * shows and poses those props from a hand frame while hiding the rest. The rig also reports the
 * visible props and their smallest ground clearance. The feature toggles and the studio-light mode
 * are cached on the rig. Setting them pushes the value to props that already exist, and
 * GetOrCreate copies it onto props made later. Planting has a second path: AcquirePlantingProps
 * shows the trowel and pot without posing them, the caller poses them, and then
 * SyncPlantingClearance records their clearance. Dispose releases every pooled prop.
 */
using System;
using UnityEngine;

namespace Torlavex.Character
{
    /// <summary>
    /// Owns the prop set for the character lab: scythe, trowel, seedling pot, seed bowl, and harvest basket.
    /// The scythe is posed between both palms; the other four are each held by a single hand.
    /// Each motion selects its held props (and the pairing) and which slots sit out.
    /// </summary>
    public sealed class CharacterLabPropRig : IDisposable
    {
        private readonly Transform parent;
        private readonly int layer;
        /// <summary>
        /// Indexed by the integer value of CharacterPropSlot, like SlotSpecs. A slot stays null
        /// until GetOrCreate succeeds for it.
        /// </summary>
        private readonly CharacterToolProp[] pooled = new CharacterToolProp[5];
        /// <summary>
        /// These defaults are cached so that props created later start with the current setting.
        /// </summary>
        private bool enhancedGripAndPendulumEnabled = true;
        private bool contactPolishEnabled = true;
        private bool workCradleAndClearanceEnabled = true;

        /// <summary>Whether the prop Renderers use the studio motion-lighting rig.</summary>
        private bool studioLight = true;

        /// <summary>
        /// SlotSpecs is read by the same index as pooled, so entry order must match the
        /// CharacterPropSlot values. Here only ResourcePath, InstanceName and Mode are read.
        /// Single-hand slots pass the whole spec to UpdateSingleHandPose, while the scythe pose
        /// call takes no spec.
        /// </summary>
        private static readonly CharacterPropSpec[] SlotSpecs =
        {
            new CharacterPropSpec(
                CharacterPropSlot.Scythe,
                "Characters/Cast/Props/raze-scythe",
                "CharacterLabRazeScythe",
                CharacterPropAttachMode.TwoHandScythe,
                Vector3.zero,
                Vector3.zero,
                -0.78f,
                0.055f,
                1f),
            new CharacterPropSpec(
                CharacterPropSlot.Trowel,
                "Characters/Cast/Props/hand-trowel",
                "CharacterLabHandTrowel",
                CharacterPropAttachMode.RightHandTool,
                new Vector3(0f, 0f, 0.015f),
                new Vector3(0f, -0.014f, 0.255f),
                -0.020f,
                0.015f,
                1.05f),
            new CharacterPropSpec(
                CharacterPropSlot.SeedlingPot,
                "Characters/Cast/Props/seedling-pot",
                "CharacterLabSeedlingPot",
                CharacterPropAttachMode.LeftHandUpright,
                new Vector3(0.010f, -0.005f, 0.025f),
                Vector3.zero,
                -0.035f,
                0.015f,
                1f),
            new CharacterPropSpec(
                CharacterPropSlot.SeedBowl,
                "Characters/Cast/Props/seed-bowl",
                "CharacterLabSeedBowl",
                CharacterPropAttachMode.LeftHandUpright,
                new Vector3(0f, 0.008f, 0.035f),
                Vector3.zero,
                0.000f,
                0.020f,
                1f),
            new CharacterPropSpec(
                CharacterPropSlot.HarvestBasket,
                "Characters/Cast/Props/harvest-basket",
                "CharacterLabHarvestBasket",
                CharacterPropAttachMode.LeftHandBasket,
                new Vector3(-0.020f, -0.010f, 0.025f),
                Vector3.zero,
                -0.245f,
                0.030f,
                1f),
        };

        /// <summary>
        /// Null until a raze motion or GetProp-driven code has caused the scythe to be created, and
        /// null again after Dispose.
        /// </summary>
        public CharacterToolProp ScytheProp => pooled[(int)CharacterPropSlot.Scythe];

        /// <summary>Visible lab props after the last <see cref="UpdateForMotion"/> (0–2).</summary>
        public int VisiblePropCount { get; private set; }

        /// <summary>First visible prop from the last update (right / tool hand slot).</summary>
        public CharacterToolProp PrimaryVisibleProp { get; private set; }

        /// <summary>Second visible prop (left / work-cradle slot) when present.</summary>
        public CharacterToolProp SecondaryVisibleProp { get; private set; }

        /// <summary>Minimum observation clearance among visible lab props this frame (m).</summary>
        public float MinVisibleClearanceMeters { get; private set; }

        /// <summary>Enhanced grip and pendulum on/off for every lab prop; switching off resets the pendulums.</summary>
        public bool EnhancedGripAndPendulumEnabled
        {
            get => enhancedGripAndPendulumEnabled;
            set
            {
                // The cached value is stored first so that slots still null inherit it when they
                // are created.
                enhancedGripAndPendulumEnabled = value;
                for (int i = 0; i < pooled.Length; i++)
                {
                    if (pooled[i] == null)
                        continue;
                    pooled[i].EnhancedGripAndPendulumEnabled = value;
                    // Pendulums are reset on every false assignment, even when the setting was
                    // already off.
                    if (!value)
                        pooled[i].ResetPendulum();
                }
            }
        }

        /// <summary>Contact polish across lab props (default on).</summary>
        public bool ContactPolishEnabled
        {
            get => contactPolishEnabled;
            set
            {
                // Same pattern as the grip toggle: existing props are updated now and null slots
                // pick up the cached value later.
                contactPolishEnabled = value;
                for (int i = 0; i < pooled.Length; i++)
                {
                    if (pooled[i] != null)
                        pooled[i].ContactPolishEnabled = value;
                }
            }
        }

        /// <summary>Lab toggle for the work cradle and clearance across lab props.</summary>
        public bool WorkCradleAndClearanceEnabled
        {
            get => workCradleAndClearanceEnabled;
            set
            {
                workCradleAndClearanceEnabled = value;
                for (int i = 0; i < pooled.Length; i++)
                {
                    if (pooled[i] != null)
                        pooled[i].WorkCradleAndClearanceEnabled = value;
                }
            }
        }

        /// <summary>
        /// Nothing is loaded here. If parent is null, GetOrCreate never creates a prop and every
        /// motion ends with no visible props.
        /// </summary>
        public CharacterLabPropRig(Transform parent, int layer)
        {
            this.parent = parent;
            this.layer = layer;
        }

        /// <summary>
        /// Returns null for a slot not yet created. It does not create the prop.
        /// </summary>
        public CharacterToolProp GetProp(CharacterPropSlot slot) => pooled[(int)slot];

        public void ResetPendulums()
        {
            for (int i = 0; i < pooled.Length; i++)
                pooled[i]?.ResetPendulum();
        }

        /// <summary>
        /// Matching ignores case. Single-prop motions leave slotB at -1, so "Squat_Plant" yields
        /// Trowel and SeedlingPot, while "raze" yields Scythe and -1. Null, empty or unknown ids
        /// return false with both slots at -1.
        /// </summary>
        public static bool TryGetMotionSlots(string motionId, out int slotA, out int slotB)
        {
            slotA = -1;
            slotB = -1;
            if (string.IsNullOrEmpty(motionId))
                return false;
            if (string.Equals(motionId, "raze", StringComparison.OrdinalIgnoreCase))
            {
                slotA = (int)CharacterPropSlot.Scythe;
                return true;
            }
            if (string.Equals(motionId, "plant_tree", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(motionId, "squat_plant", StringComparison.OrdinalIgnoreCase))
            {
                slotA = (int)CharacterPropSlot.Trowel;
                slotB = (int)CharacterPropSlot.SeedlingPot;
                return true;
            }
            if (string.Equals(motionId, "fertilize", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(motionId, "toss_seeds", StringComparison.OrdinalIgnoreCase))
            {
                slotA = (int)CharacterPropSlot.SeedBowl;
                return true;
            }
            if (string.Equals(motionId, "harvest_pick", StringComparison.OrdinalIgnoreCase))
            {
                slotA = (int)CharacterPropSlot.HarvestBasket;
                return true;
            }

            return false;
        }

        /// <summary>Switch every created prop's Renderers between the studio motion-lighting rig (true) and their shared authored materials (false); a mode flip, not a per-frame write.</summary>
        internal void SetStudioLight(bool enabled)
        {
            // The early return makes repeated calls with the same value free. Props created later
            // get the mode in GetOrCreate.
            if (studioLight == enabled)
                return;
            studioLight = enabled;
            foreach (CharacterToolProp prop in pooled)
                prop?.SetStudioLight(enabled);
        }

        private CharacterToolProp GetOrCreate(int slotIdx)
        {
            // Null is returned for an out-of-range index, a missing parent, or a failed load. A
            // failed load stores null, so the next call tries to load again.
            if (slotIdx < 0 || slotIdx >= pooled.Length)
                return null;
            var existing = pooled[slotIdx];
            if (existing != null)
                return existing;
            if (parent == null)
                return null;

            var spec = SlotSpecs[slotIdx];
            var created = CharacterToolProp.CreateFromResource(
                spec.ResourcePath,
                spec.InstanceName,
                parent,
                layer);
            if (created != null)
            {
                // Only the off state is pushed. While studio light is on, a new prop keeps
                // whatever lighting CreateFromResource gave it.
                if (!studioLight)
                    created.SetStudioLight(false);
                created.EnhancedGripAndPendulumEnabled = enhancedGripAndPendulumEnabled;
                created.ContactPolishEnabled = contactPolishEnabled;
                created.WorkCradleAndClearanceEnabled = workCradleAndClearanceEnabled;
            }

            pooled[slotIdx] = created;
            return created;
        }

        /// <summary>
        /// Props are only hidden, not destroyed, so the next motion reuses them. The reported
        /// counts and clearance go back to their empty values.
        /// </summary>
        public void HideAll()
        {
            for (int i = 0; i < pooled.Length; i++)
                pooled[i]?.SetVisible(false);
            VisiblePropCount = 0;
            PrimaryVisibleProp = null;
            SecondaryVisibleProp = null;
            MinVisibleClearanceMeters = 0f;
        }

        public bool AcquirePlantingProps(out CharacterToolProp trowel, out CharacterToolProp pot)
        {
            // All slots except trowel and pot are hidden before creation, so a scythe or basket
            // left over from another motion does not linger.
            for (int i = 0; i < pooled.Length; i++)
            {
                if (i == (int)CharacterPropSlot.Trowel || i == (int)CharacterPropSlot.SeedlingPot)
                    continue;
                pooled[i]?.SetVisible(false);
            }

            trowel = GetOrCreate((int)CharacterPropSlot.Trowel);
            pot = GetOrCreate((int)CharacterPropSlot.SeedlingPot);
            // If either prop fails to load, HideAll also hides the one that did load, so planting
            // shows both props or none. MinVisibleClearanceMeters is not touched here.
            if (trowel == null || pot == null)
            {
                HideAll();
                return false;
            }

            trowel.SetVisible(true);
            pot.SetVisible(true);
            PrimaryVisibleProp = trowel;
            SecondaryVisibleProp = pot;
            VisiblePropCount = 2;
            return true;
        }

        /// <summary>
        /// If either prop is null, the previous clearance value is kept. Call it after the caller
        /// has posed both props so that LastClearanceMeters is current.
        /// </summary>
        public void SyncPlantingClearance(CharacterToolProp trowel, CharacterToolProp pot)
        {
            if (trowel != null && pot != null)
                MinVisibleClearanceMeters = Mathf.Min(trowel.LastClearanceMeters, pot.LastClearanceMeters);
        }

        public void UpdateForMotion(
            string motionId,
            in CharacterHandFrame hand,
            Func<float, float, float> groundHeight)
        {
            // An unmapped motion hides everything and zeroes the reported state.
            if (!TryGetMotionSlots(motionId, out int slotA, out int slotB))
            {
                HideAll();
                return;
            }

            // Unselected slots are hidden before the selected ones are created, so a motion change
            // never shows props from two motions at once.
            for (int i = 0; i < pooled.Length; i++)
            {
                if (i == slotA || i == slotB)
                    continue;
                pooled[i]?.SetVisible(false);
            }

            VisiblePropCount = 0;
            PrimaryVisibleProp = null;
            SecondaryVisibleProp = null;
            // MaxValue acts as a sentinel, and it is replaced by 0 at the end when nothing became
            // visible.
            float minClearance = float.MaxValue;

            if (slotA >= 0)
            {
                var prop = GetOrCreate(slotA);
                // If the prop fails to load, the slot is skipped. When slotA fails and slotB
                // succeeds, PrimaryVisibleProp stays null and the count is 1.
                if (prop != null)
                {
                    prop.SetVisible(true);
                    UpdateSlotPose(slotA, prop, in hand, groundHeight);
                    PrimaryVisibleProp = prop;
                    VisiblePropCount++;
                    // Clearance is read right after posing, so it reflects this frame's pose.
                    minClearance = Mathf.Min(minClearance, prop.LastClearanceMeters);
                }
            }

            if (slotB >= 0)
            {
                var prop = GetOrCreate(slotB);
                if (prop != null)
                {
                    prop.SetVisible(true);
                    UpdateSlotPose(slotB, prop, in hand, groundHeight);
                    SecondaryVisibleProp = prop;
                    VisiblePropCount++;
                    minClearance = Mathf.Min(minClearance, prop.LastClearanceMeters);
                }
            }

            // Pot avoidance runs only for the trowel-plus-pot pairing, and only after both are
            // posed, so the trowel is pushed against the pot's current position. The clearance
            // minimum was already taken before this adjustment.
            if ((contactPolishEnabled || workCradleAndClearanceEnabled) &&
                slotA == (int)CharacterPropSlot.Trowel &&
                slotB == (int)CharacterPropSlot.SeedlingPot &&
                PrimaryVisibleProp != null &&
                SecondaryVisibleProp != null)
            {
                // The rig scale is clamped before scaling the avoidance sizes. For example, a
                // RigHeightScale of 1.3 becomes 1.14, which gives 0.07296, -0.0456 and 0.1083.
                float rigScale = Mathf.Clamp(hand.RigHeightScale, 0.86f, 1.14f);
                PrimaryVisibleProp.AvoidPotCylinder(
                    SecondaryVisibleProp.Root.transform.position,
                    0.064f * rigScale,
                    -0.040f * rigScale,
                    0.095f * rigScale,
                    hand.CharacterRight,
                    rigScale);
            }

            MinVisibleClearanceMeters = VisiblePropCount > 0 ? minClearance : 0f;
        }

        private static void UpdateSlotPose(
            int slotIdx,
            CharacterToolProp prop,
            in CharacterHandFrame hand,
            Func<float, float, float> groundHeight)
        {
            var spec = SlotSpecs[slotIdx];
            // The scythe is posed from both palms and the character axes. Every other mode goes
            // through the single-hand pose with its spec offsets.
            if (spec.Mode == CharacterPropAttachMode.TwoHandScythe)
            {
                prop.UpdateTwoHandScythePose(
                    hand.RightPalm,
                    hand.LeftPalm,
                    hand.CharacterForward,
                    hand.CharacterRight,
                    groundHeight);
                return;
            }

            prop.UpdateSingleHandPose(in spec, in hand, groundHeight);
        }

        public void Dispose()
        {
            // Slots are nulled after disposal, so a later UpdateForMotion reloads fresh props from
            // the kept parent and layer. MinVisibleClearanceMeters is left as it was.
            for (int i = 0; i < pooled.Length; i++)
            {
                pooled[i]?.Dispose();
                pooled[i] = null;
            }

            VisiblePropCount = 0;
            PrimaryVisibleProp = null;
            SecondaryVisibleProp = null;
        }
    }
}
