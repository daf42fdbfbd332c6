/*
 * Builds the parts of a highlight beam once and shares them: one cone mesh, one band texture, and
 * one material per colour. Create hands out inactive markers whose child renders that mesh with
 * the colour's material. Create and FlatMaterial fill the same colour-keyed cache. Shimmer walks
 * that cache every frame to scroll the band texture, so every cached material drifts in step.
 * IsBeam recognises a beam by the Shimmer component that each marker carries.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Torlavex.Live
{
    /// <summary>
    /// A highlighted animal's column of light: an unlit cone in the animal's colour, brightest at the ground
    /// and fading towards the sky. The only thing that moves in it is a slow drift of bands along the beam.
    /// </summary>
    public static class AnimalHighlight
    {
        /// <summary>
        /// The colours also key the material cache, so every beam asked for in an equal colour
        /// reuses one material.
        /// </summary>
        public static readonly Color Goat = new Color(1f, 0.85f, 0.15f);
        public static readonly Color Bridge = new Color(1f, 0.12f, 0.08f);
        public static readonly Color Chicken = Color.white;

        public static bool Shown;
        /// <summary>The name of a marker's light child.</summary>
        public const string BeamName = "Beam";

        /// <summary>
        /// The mesh spans y from 0 to Height, and its V coordinate is Height * v / 5, so the bands
        /// repeat every 5 units: 12 times over 60.
        /// </summary>
        public const float Height = 60f;

        /// <summary>
        /// Shimmer scrolls every value in this cache, including materials that FlatMaterial handed
        /// to non-beam callers.
        /// </summary>
        private static readonly Dictionary<Color, Material> materials = new Dictionary<Color, Material>();
        private static Mesh beam;
        private static Texture2D bands;

        /// <summary>
        /// An empty, inactive marker in the scene, carrying the light as its one child. Callers position the
        /// marker and enable it.
        /// </summary>
        public static GameObject Create(Transform parent, Material ghostTemplate, Color color, string name)
        {
            if (beam == null) beam = Beam();
            // A cached material that has been destroyed compares equal to null, so it is rebuilt
            // under the same colour instead of being handed out.
            if (!materials.TryGetValue(color, out var material) || material == null)
                materials[color] = material = Flat(ghostTemplate, color);

            var marker = new GameObject(name);
            // Passing false keeps the local transform, so the marker sits at the parent's origin
            // until the caller places it.
            marker.transform.SetParent(parent, false);
            var light = new GameObject(BeamName);
            light.transform.SetParent(marker.transform, false);
            light.AddComponent<MeshFilter>().sharedMesh = beam;
            Configure(light.AddComponent<MeshRenderer>(), material);
            // The drift is one clock, not one per beam.
            marker.AddComponent<Shimmer>();
            // The marker is returned inactive, and its Shimmer only runs its LateUpdate while some
            // marker is active.
            marker.SetActive(false);
            return marker;
        }

        /// <summary>A beam, for anything that passes other geometry through itself.</summary>
        public static bool IsBeam(Renderer renderer) => renderer != null && renderer.GetComponentInParent<Shimmer>(true) != null;

        private static void Configure(MeshRenderer renderer, Material material)
        {
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>The beam's own material, shared with anything else that wants it.</summary>
        public static Material FlatMaterial(Material template, Color color)
        {
            // The template only matters the first time a colour is asked for; later calls with a
            // different template get the cached material.
            if (!materials.TryGetValue(color, out var material) || material == null)
                materials[color] = material = Flat(template, color);
            return material;
        }

        private static Material Flat(Material template, Color color)
        {
            // Copies the template so its other settings carry over, then overrides its colour and
            // blend properties. All colours share the one band texture.
            var material = new Material(template) { name = "Animal highlight" };
            material.SetColor("_BaseColor", color);
            material.SetFloat("_Opacity", 1f);
            material.SetFloat("_Lit", 0f);
            material.SetFloat("_Cutoff", 0f);
            material.SetFloat("_Tint", 0f);
            if (bands == null) bands = Bands();
            material.SetTexture("_BaseMap", bands);
            // The scale stays at one and only the offset moves, so the V range the mesh sets alone
            // decides how often the bands repeat.
            material.SetTextureScale("_BaseMap", Vector2.one);
            return material;
        }

        /// <summary>
        /// The bands the shimmer scrolls along the beam.
        /// </summary>
        private static Texture2D Bands()
        {
            const int N = 64;
            var texture = new Texture2D(1, N, TextureFormat.RGBA32, false, false)
            {
                name = "Animal highlight bands",
                wrapMode = TextureWrapMode.Repeat,     // the shimmer scrolls it along V
                filterMode = FilterMode.Bilinear,
            };
            var pixels = new Color[N];
            for (int i = 0; i < N; i++)
            {
                // Bright in the middle and dimmer towards the edges.
                float off = Mathf.Abs((i / (float)N) - 0.5f) * 2f;
                // Example: at i = 32, off is 0 and the value is 1. At i = 40, off is 0.25, the
                // clamp gives 0.375, and the value is 0.7 + 0.3 * 0.140625 ≈ 0.742. From i = 45
                // up, and at i = 19 or below, off is at least 0.4, so the value stays at the floor
                // of 0.7.
                float value = 0.7f + 0.3f * Mathf.Pow(Mathf.Clamp01(1f - off * 2.5f), 2f);
                pixels[i] = new Color(value, value, value, 1f);
            }
            texture.SetPixels(pixels);
            // Discarding the CPU copy means the texture can no longer be read or rewritten after
            // this point.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return texture;
        }

        /// <summary>
        /// One cone for the light -- wide at the ground, narrower at the sky, graded by the vertex colour -- and
        /// a thinner, brighter one for its core.
        /// </summary>
        private static Mesh Beam()
        {
            const int sides = 16, slices = 48;          // rounder than a pyramid, and no finer to look at
            var vertices = new List<Vector3>();
            var colors = new List<Color>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();

            // Bottom and top are radii. Alpha falls as (1 - v)^power, so it reaches 0 at the top.
            // For the outer cone at mid-height that is 0.36 * 0.5^1.5 ≈ 0.127.
            void Cone(float bottom, float top, float brightness, float alpha, float power)
            {
                var first = vertices.Count;
                // Each cone gets 17 columns of 49 vertices, 833 in all. The first and last columns
                // share positions but carry U values of 0 and 1.
                for (int side = 0; side <= sides; side++)            // the seam doubled, for the band's U wrap
                {
                    float angle = side * Mathf.PI * 2f / sides;
                    var radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    for (int slice = 0; slice <= slices; slice++)
                    {
                        float v = slice / (float)slices;
                        vertices.Add(radial * Mathf.Lerp(bottom, top, v) + Vector3.up * (Height * v));
                        // Fades out towards the top.
                        colors.Add(new Color(brightness, brightness, brightness, alpha * Mathf.Pow(1f - v, power)));
                        normals.Add(radial);
                        uvs.Add(new Vector2(side / (float)sides, Height * v / 5f));
                    }
                }
                for (int side = 0; side < sides; side++)
                    for (int slice = 0; slice < slices; slice++)
                    {
                        // Vertices are stored column by column, slices + 1 to a column. So b is
                        // one slice above a, and c and d are the same two slices one side along.
                        int a = first + side * (slices + 1) + slice;
                        int b = a + 1, c = a + slices + 1, d = c + 1;
                        triangles.AddRange(new[] { a, b, c, c, b, d });
                    }
            }

            Cone(0.7f, 0.25f, 1f, 0.36f, 1.5f);   // the light: a broad gradient, faint along its rim...
            Cone(0.16f, 0.05f, 2.4f, 0.75f, 1.2f);  // ...and the bolt in its middle.

            var mesh = new Mesh { name = "Animal highlight beam" };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // The bounds are set by hand to a box 2 wide around the axis, covering the 0.7 base
            // radius and the full 60-unit height.
            mesh.bounds = new Bounds(new Vector3(0f, Height * 0.5f, 0f), new Vector3(2f, Height, 2f));
            return mesh;
        }

        /// <summary>
        /// One pulse for every beam, so all highlights move together.
        /// </summary>
        private sealed class Shimmer : MonoBehaviour
        {
            // Moves every beam material's offset once per frame, however many beams are shown.
            private void LateUpdate()
            {
                // Every marker has its own Shimmer. The shared frame stamp lets only the first one
                // each frame update the materials.
                if (animatedFrame == Time.frameCount) return;
                animatedFrame = Time.frameCount;
                // The offset runs from 0 down to -1 every 5 seconds. With one band repeat every 5
                // units, the bands climb the beam at about one unit per second.
                var offset = new Vector2(0f, -Mathf.Repeat(Time.time * 0.2f, 1f));
                foreach (var material in materials.Values)
                    if (material != null) material.SetTextureOffset("_BaseMap", offset);
            }
        }

        /// <summary>
        /// Starts at -1 so that frame 0 is not taken as already animated.
        /// </summary>
        private static int animatedFrame = -1;
    }
}
