/*
 * The exposed wood around a raised plant's foot: roots that leave the collar, which stands
 * StumpClearance + raise above the ground, and bend out and down into the ground around it. A
 * tree gets a few thick buttress roots, a palm a dense skirt of thin ones. The mesh lives on a
 * child of the plant's root and is rebuilt when the raise, the growth, the stump or the nurse log
 * under the foot change.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live
{
    public sealed class TrunkRoots : MonoBehaviour
    {
        public enum Form { Tree, Palm, Other }

        /// <summary>The root form of a plant form name.</summary>
        public static Form FormOf(string form) => form switch
        {
            "tree" => Form.Tree,
            "palm" => Form.Palm,
            _ => Form.Other,
        };

        const int Sides = 6, Rings = 6;

        PlantVisual plant;
        Form form;
        string stump, log;
        Mesh mesh;
        (float raise, float pose, string stump, string log)? built;

        public static TrunkRoots Attach(PlantVisual plant, string form, string underFoot)
        {
            var holder = new GameObject("roots " + plant.Id);
            holder.transform.SetParent(plant.Root.transform, false);
            var roots = holder.AddComponent<TrunkRoots>();
            roots.plant = plant;
            roots.form = FormOf(form);
            roots.stump = underFoot;
            roots.mesh = new Mesh { name = "Trunk roots " + plant.Id };
            holder.AddComponent<MeshFilter>().sharedMesh = roots.mesh;
            holder.AddComponent<MeshRenderer>().sharedMaterial = BarkOf(plant);
            return roots;
        }

        public void SetStump(string underFoot) => stump = underFoot;

        public void SetLog(string nurseLog) => log = nurseLog;

        /// <summary>The plant was placed or seated again: the roots are rebuilt on the next frame.</summary>
        public void Moved() => built = null;

        void LateUpdate()
        {
            var state = (plant.FootRaise, Mathf.Round(plant.PoseNow * 20f) / 20f, stump, log);
            if (built == state) return;
            built = state;
            Build();
        }

        void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
        }

        static Material BarkOf(PlantVisual plant)
        {
            var species = plant.BakedSpecies;
            if (species != null && plant.Variant >= 0 && plant.Variant < species.variants.Count)
                foreach (var stage in species.variants[plant.Variant].stages)
                    if (stage.materials.Length > 0 && stage.materials[0] != null) return stage.materials[0];
            return Resources.Load<Material>("Fallen/StumpWood");
        }

        void Build()
        {
            mesh.Clear();
            var species = plant.BakedSpecies;
            if (species == null || plant.Variant < 0 || plant.Variant >= species.variants.Count
                || species.variants[plant.Variant].stages.Count == 0) return;
            var stage = Mathf.Clamp(Mathf.FloorToInt(plant.PoseNow), 0, species.variants[plant.Variant].stages.Count - 1);
            var radius = plant.FootStemAtStage(stage) * plant.WidthAt(plant.PoseNow);
            // From the collar down past the ground, so no gap shows on a slope.
            var drop = PlantVisual.StumpClearance + plant.FootRaise + 0.05f;
            if (radius <= 0f || drop <= 0f) return;
            var (count, spread, thick) = form switch
            {
                Form.Tree => (6, radius + 1.2f * drop, 0.35f * radius),
                Form.Palm => (14, radius + 0.5f * drop, 0.1f * radius),
                _ => (4, radius + 0.8f * drop, 0.2f * radius),
            };
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            var random = new System.Random(DecorRoots.Seed(plant.Id));
            for (var root = 0; root < count; root++)
            {
                var angle = plant.RootPhase + (root + 0.4f * (float)random.NextDouble()) * 2f * Mathf.PI / count;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var side = Vector3.Cross(Vector3.up, outward);
                var reach = spread * (0.8f + 0.4f * (float)random.NextDouble());
                var start = positions.Count;
                for (var ring = 0; ring < Rings; ring++)
                {
                    // A quarter ellipse from the collar out to the ground.
                    var t = ring / (Rings - 1f);
                    var a = t * 0.5f * Mathf.PI;
                    var centre = outward * (0.8f * radius + (reach - 0.8f * radius) * Mathf.Sin(a)) + Vector3.down * (drop * (1f - Mathf.Cos(a)));
                    var tangent = (outward * Mathf.Cos(a) * (reach - 0.8f * radius) + Vector3.down * drop * Mathf.Sin(a)).normalized;
                    var up = Vector3.Cross(tangent, side).normalized;
                    var r = thick * Mathf.Lerp(1f, 0.25f, t);
                    for (var s = 0; s < Sides; s++)
                    {
                        var turn = 2f * Mathf.PI * s / Sides;
                        var n = side * Mathf.Cos(turn) + up * Mathf.Sin(turn);
                        positions.Add(centre + n * r);
                        normals.Add(n);
                    }
                }
                for (var ring = 0; ring + 1 < Rings; ring++)
                    for (var s = 0; s < Sides; s++)
                    {
                        int a = start + ring * Sides + s, b = start + ring * Sides + (s + 1) % Sides;
                        triangles.AddRange(new[] { a, a + Sides, b, b, a + Sides, b + Sides });
                    }
            }
            mesh.SetVertices(positions);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
        }
    }
}
