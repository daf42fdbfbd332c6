/*
 * Keeps a small set of rigged tree models and hands them to the closest qualifying plants. Create
 * builds the first slot, counts its triangles and sets the slot limit. Update drops bindings for
 * removed or replaced plants and periodically reselects the nearest eligible trees with enter/exit
 * hysteresis. It then reuses or creates slots for those trees and advances every bound rig on one
 * shared clock. Release detaches a plant's rig and parks the model, inactive, under the pool's own
 * node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Torlavex.Grass;
using Torlavex.World;

namespace Torlavex.Live
{
    /// <summary>
    /// Animates nearby renderable trees with a bounded model pool.
    /// </summary>
    public sealed class PlantWindPool
    {
        private readonly ModelLibrary models;
        private readonly JObject rigData;
        private readonly Transform home;
        private readonly int limit;
        /// <summary>
        /// Shared time passed to every rig, so all trees read one wind clock.
        /// </summary>
        private float elapsed;

        private sealed class Slot
        {
            public GameObject model;
            public PlantRig rig;
            public PlantVisual plant;
        }

        /// <summary>Backend species identifier whose model has a validated rigging companion.</summary>
        public const string Species = "eucalyptus-deglupta";
        /// <summary>Practical scene budget.</summary>
        public const int MaxRigs = 6, TriangleBudget = 470000;
        public const float EnterMeters = 60, ExitMeters = 72;
        private const float SelectionSeconds = 0.1f, CameraMoveSquared = 0.25f;
        private readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// The infinite start values force a selection on the first Update.
        /// </summary>
        private float selectionElapsed = float.PositiveInfinity;
        private Vector3 lastCamera = Vector3.positiveInfinity;

        /// <summary>Triangles per rigged eucalyptus.</summary>
        public readonly int Triangles;
        public int ActiveRigs => slots.Count(slot => slot.plant != null);

        private PlantWindPool(ModelLibrary models, JObject rigData, Transform parent, Slot first, int triangles)
        {
            this.models = models;
            this.rigData = rigData;
            Triangles = triangles;
            // Caps the number of rigged trees: 100000 triangles gives min(6, 4) = 4, while a model
            // above 470000 triangles gives 0, so no tree is selected.
            limit = Mathf.Min(MaxRigs, TriangleBudget / triangles);
            home = new GameObject("Plant wind rigs").transform;
            home.SetParent(parent, false);
            first.model.transform.SetParent(home, false);
            slots.Add(first);
        }

        public static PlantWindPool Create(ModelLibrary models, Transform parent)
        {
            if (models.eucalyptusWind == null || string.IsNullOrEmpty(models.eucalyptusRig))
            {
                Debug.LogWarning("The model library has no rigged eucalyptus, so eucalyptus will not sway. Export a surroundings site, then run Torlavex ▸ Setup Project.");
                return null;
            }
            Slot first = null;
            try
            {
                var data = JObject.Parse(models.eucalyptusRig);
                first = NewSlot(models, data, parent);
                int triangles = 0;
                // Sums index count / 3 over every submesh of every skinned renderer in the model.
                foreach (var renderer in first.model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    for (uint i = 0; i < renderer.sharedMesh.subMeshCount; i++) triangles += (int)(renderer.sharedMesh.GetIndexCount((int)i) / 3);
                if (triangles <= 0) throw new InvalidOperationException("The rigged eucalyptus has no skinned triangles.");
                return new PlantWindPool(models, data, parent, first, triangles);
            }
            catch (Exception error)
            {
                // Destroys the first model when a check fails after it was created.
                if (first?.model != null) UnityEngine.Object.Destroy(first.model);
                Debug.LogError("Eucalyptus wind is off: " + error.Message);
                return null;
            }
        }

        private static Slot NewSlot(ModelLibrary models, JObject data, Transform parent)
        {
            var model = models.Instantiate(models.eucalyptusWind, parent);
            model.name = "eucalyptus wind rig";
            // Slots start inactive with shadows off and stay parked until a plant takes them.
            model.SetActive(false);
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            return new Slot { model = model, rig = new PlantRig(data, model.transform) };
        }

        /// <summary>Frees any rig attached to the plant.</summary>
        public void Release(PlantVisual plant)
        {
            foreach (var slot in slots)
                if (slot.plant == plant) Release(slot);
        }

        private void Release(Slot slot)
        {
            if (slot.plant == null) return;
            slot.plant.SetWindModel(null);
            slot.plant = null;
            // A destroyed model still has its plant binding cleared; only a live one is
            // deactivated and reparented under home.
            if (slot.model == null) return;
            slot.model.SetActive(false);
            slot.model.transform.SetParent(home, false);
        }

        public void Update(IReadOnlyDictionary<string, PlantVisual> plants, Vector3 camera, float delta)
        {
            elapsed += delta;
            selectionElapsed += delta;
            // Destroyed models are dropped first, so the loops below never touch them.
            slots.RemoveAll(slot => slot.model == null);
            foreach (var slot in slots)
                if (slot.plant != null && (!plants.TryGetValue(slot.plant.Id, out var current) || current != slot.plant)) Release(slot);
            // Reselects at most every 0.1 s, or sooner once the camera moves more than 0.5 m.
            if (selectionElapsed >= SelectionSeconds || (camera - lastCamera).sqrMagnitude > CameraMoveSquared)
            {
                selectionElapsed = 0;
                lastCamera = camera;
                var active = new HashSet<PlantVisual>(slots.Where(slot => slot.plant != null).Select(slot => slot.plant));
                var candidates = new List<(PlantVisual plant, float distance)>();
                foreach (var plant in plants.Values)
                    if (plant.Species == Species && plant.Root != null && plant.Root.activeInHierarchy)
                    {
                        float distance = Vector3.Distance(plant.Root.transform.position, camera);
                        // Hysteresis: a tree that already has a rig keeps it until 72 m, while a
                        // new tree needs to be under 60 m, so trees near the edge do not flip on
                        // every selection.
                        if (distance < (active.Contains(plant) ? ExitMeters : EnterMeters)) candidates.Add((plant, distance));
                    }
                // The nearest candidates, up to limit, are selected; ties keep dictionary order
                // because OrderBy is stable.
                var selected = new HashSet<PlantVisual>(candidates.OrderBy(c => c.distance).Take(limit).Select(c => c.plant));
                foreach (var slot in slots)
                    if (slot.plant != null && !selected.Contains(slot.plant)) Release(slot);
                foreach (var plant in selected)
                {
                    if (slots.Any(s => s.plant == plant)) continue;
                    // A new slot is created only when every existing slot is bound.
                    var slot = slots.FirstOrDefault(item => item.plant == null) ?? NewSlot(models, rigData, home);
                    if (!slots.Contains(slot)) slots.Add(slot);
                    slot.plant = plant;
                    slot.rig.SetTree(plant.Id);
                    plant.SetWindModel(slot.model);
                }
            }
            foreach (var slot in slots)
                if (slot.plant != null) slot.rig.Update(slot.plant.Pose, elapsed, WindField.Effective);
        }
    }
}
