/*
 * What a plant's view asks of whatever draws its copies: the live VegetationRenderer, or the
 * Planting tool's GhostTrees previews. Copies are addressed by the integer handle Add returns; a
 * handle of -1 is no copy. A drawer that has no use for a call (a ghost has no growth look) takes
 * it as a no-op.
 */
using UnityEngine;

namespace Torlavex.Vegetation
{
    public interface IPlantInstances
    {
        int Add(VegetationSpecies species, int variant, int stage, Matrix4x4 matrix,
            float seed, float fade = 1f, bool outgoing = false, float morph = 0f, bool seat = true);
        void Set(int handle, VegetationSpecies species, int variant, int stage,
            Matrix4x4 matrix, float fade = 1f, bool outgoing = false, float morph = 0f, bool seat = true);
        void Remove(int handle);
        void SetShadowOnly(int handle, bool shadowOnly);
        void SetRemoved(int handle, bool removed);
        void TakeLevel(int handle, int from);
        void SetSelected(int handle, bool selected);
        bool CopyExtent(int handle, out Vector3 foot, out float height, out float radius);
        bool CopyWind(int handle, out CopyWindData wind);
        void SetLeafColor(int handle, VegetationSpecies species, string colorId);
        void SetReproColor(int handle, VegetationSpecies species, string formId);
        void SetShadeStress(int handle, ShadeStress stress);
        void SetGrowthLook(int handle, GrowthLook look);
        void SetLookOverride(int handle, bool on);
        void SetDeadLook(int handle, DeadLook look);
        void SetLogPose(int handle, Fallen.FallBindRig rig, Vector4[] pose, Vector3 foot, float reach);
    }
}
