/*
 * A split species' growth stages come in groups, each a separate asset (and pack) holding the
 * levels, materials and impostors of a run of stages: Groups lists them in order with the last
 * stage each covers, Key names a group's asset for a species, GroupOf finds the group a stage is
 * in, and LastStage says up to which stage the groups present let a species draw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Vegetation
{
    /// <summary>The drawing data of one stage group of a species, copied into its stages when it attaches.</summary>
    [PreferBinarySerialization]
    public sealed class VegetationStageGroup : ScriptableObject
    {
        /// <summary>Each group's name, which its pack id and asset key carry, and the last stage it covers; groups run in stage order.</summary>
        public static readonly (string Group, int Stage)[] Groups = { ("early", 1), ("middle", 3), ("late", 4) };

        /// <summary>The species key the group belongs to.</summary>
        public string species;
        public List<Entry> entries = new List<Entry>();

        /// <summary>One stage of one variant.</summary>
        [Serializable]
        public sealed class Entry
        {
            public int variant, stage;
            public List<VegetationSpecies.Lod> lods = new List<VegetationSpecies.Lod>();
            public VegetationSpecies.Lod shadowLod;
            public Material[] materials = Array.Empty<Material>();
            public Material mergedMaterial;
            public VegetationSpecies.Impostor impostor;
        }

        /// <summary>The asset key of a species' group, under the vegetation resource folder: "ohia@middle".</summary>
        public static string Key(string speciesKey, int group) => speciesKey + "@" + Groups[group].Group;

        /// <summary>The index of the group a stage falls in; stages past the last group count as the last.</summary>
        public static int GroupOf(int stage)
        {
            for (int g = 0; g < Groups.Length; g++)
                if (stage <= Groups[g].Stage) return g;
            return Groups.Length - 1;
        }

        /// <summary>The highest stage that groups 0..<paramref name="group"/> let a species of <paramref name="stageCount"/> stages draw.</summary>
        public static int LastStage(int group, int stageCount)
            => Math.Min(Groups[Math.Max(0, Math.Min(group, Groups.Length - 1))].Stage, stageCount - 1);
    }
}
