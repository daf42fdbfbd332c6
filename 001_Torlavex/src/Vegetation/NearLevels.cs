/*
 * Near levels loaded by need (VegetationSpecies.NearByNeed): the renderer says each frame which
 * near levels (LOD0 in their own mesh file, Lod.nearKey) a cell near the camera wants and which
 * it still keeps. A wanted level starts loading through Prefetch and is put into its Lod once the
 * load has finished; a level neither wanted nor kept is let go, oldest first, once the loaded near
 * meshes pass the memory budget (scaled down by MemoryWatch under pressure). Update, once per
 * frame, does both and reports whether any level was put in or let go, so the layout is rebuilt.
 */
using System.Collections.Generic;
using System.Text;
using Torlavex.Packs;
using UnityEngine;

namespace Torlavex.Vegetation
{
    public static class NearLevels
    {
        /// <summary>Loaded near meshes this large may stay while nothing wants them.</summary>
        public const long BudgetBytes = 256L << 20;
        /// <summary>Share of the budget in force; 1 normally, less under memory pressure.</summary>
        public static float BudgetScale { get; set; } = 1f;

        /// <summary>Near loads finished since start.</summary>
        public static int Loads { get; private set; }
        /// <summary>Near loads under way.</summary>
        public static int Loading => loading.Count;
        /// <summary>Estimated bytes of the near meshes loaded here.</summary>
        public static long LoadedBytes
        {
            get
            {
                long sum = 0;
                foreach (var level in loaded.Keys) sum += BytesOf(level);
                return sum;
            }
        }

        /// <summary>Levels loading, with their resource path.</summary>
        static readonly Dictionary<VegetationSpecies.Lod, string> loading = new Dictionary<VegetationSpecies.Lod, string>();
        /// <summary>Levels loaded here, with the frame they were last wanted or kept.</summary>
        static readonly Dictionary<VegetationSpecies.Lod, int> loaded = new Dictionary<VegetationSpecies.Lod, int>();
        /// <summary>Levels wanted or kept this frame.</summary>
        static readonly HashSet<VegetationSpecies.Lod> held = new HashSet<VegetationSpecies.Lod>();

        static string PathOf(VegetationSpecies.Lod level) => VegetationSpecies.ResourceFolder + "/" + level.nearKey;

        /// <summary>A near level a cell wants now: loaded if it is not, and held.</summary>
        public static void Want(VegetationSpecies.Lod level)
        {
            if (level == null || string.IsNullOrEmpty(level.nearKey)) return;
            held.Add(level);
            if (level.mesh != null || loading.ContainsKey(level)) return;
            string path = PathOf(level);
            if (PackAssets.Downloads && !PackAssets.Has(path)) return;
            loading[level] = path;
            Prefetch.Start(path, typeof(Mesh));
        }

        /// <summary>A near level no cell wants but one still keeps: held if loaded, not loaded.</summary>
        public static void Keep(VegetationSpecies.Lod level)
        {
            if (level != null && level.mesh != null) held.Add(level);
        }

        /// <summary>Puts in the finished loads and lets go of unheld levels over the budget;
        /// true when a level was put in or let go.</summary>
        public static bool Update()
        {
            bool changed = false;
            int frame = Time.frameCount;
            List<VegetationSpecies.Lod> done = null;
            foreach (var (level, path) in loading)
            {
                if (!Prefetch.Finished(path)) continue;
                (done ??= new List<VegetationSpecies.Lod>()).Add(level);
            }
            if (done != null)
                foreach (var level in done)
                {
                    string path = loading[level];
                    loading.Remove(level);
                    level.mesh = Prefetch.Load<Mesh>(path);
                    if (level.mesh == null) continue;
                    loaded[level] = frame;
                    Loads++;
                    changed = true;
                }
            foreach (var level in held)
                if (loaded.ContainsKey(level)) loaded[level] = frame;
            long budget = (long)(BudgetBytes * BudgetScale);
            if (LoadedBytes > budget)
            {
                var idle = new List<KeyValuePair<VegetationSpecies.Lod, int>>();
                foreach (var entry in loaded)
                    if (!held.Contains(entry.Key)) idle.Add(entry);
                idle.Sort((a, b) => a.Value.CompareTo(b.Value));
                long bytes = LoadedBytes;
                foreach (var entry in idle)
                {
                    if (bytes <= budget) break;
                    bytes -= BytesOf(entry.Key);
                    LetGo(entry.Key);
                    changed = true;
                }
            }
            held.Clear();
            return changed;
        }

        /// <summary>Lets go of every loaded level nothing holds now.</summary>
        public static void LetGoIdle()
        {
            var idle = new List<VegetationSpecies.Lod>();
            foreach (var level in loaded.Keys)
                if (!held.Contains(level)) idle.Add(level);
            foreach (var level in idle) LetGo(level);
        }

        /// <summary>Drops every record of a species' levels, loading or loaded.</summary>
        public static void Forget(VegetationSpecies species)
        {
            if (species?.variants == null) return;
            foreach (var variant in species.variants)
                foreach (var stage in variant.stages)
                    foreach (var level in stage.lods)
                    {
                        if (level == null) continue;
                        loading.Remove(level);
                        loaded.Remove(level);
                        held.Remove(level);
                    }
        }

        /// <summary>One line for the memory report.</summary>
        public static string Summary()
        {
            var text = new StringBuilder("near levels by need: ");
            text.Append(loaded.Count).Append(" loaded (").Append((LoadedBytes >> 20).ToString())
                .Append(" MB of ").Append(((long)(BudgetBytes * BudgetScale)) >> 20).Append(" MB), ")
                .Append(loading.Count).Append(" loading, ").Append(Loads).Append(" loads");
            return text.ToString();
        }

        static void LetGo(VegetationSpecies.Lod level)
        {
            loaded.Remove(level);
            if (level.mesh != null) Object.Destroy(level.mesh);
            level.mesh = null;
        }

        /// <summary>A mesh's size estimated from its vertices (position, normal, tangent, colour,
        /// two uv sets) and its 32-bit indices.</summary>
        static long BytesOf(VegetationSpecies.Lod level)
        {
            var mesh = level.mesh;
            if (mesh == null) return 0;
            long indices = 0;
            if (level.indexCount != null) foreach (int count in level.indexCount) indices += count;
            return (long)mesh.vertexCount * 64 + indices * 4;
        }
    }
}
