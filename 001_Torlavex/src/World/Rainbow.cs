/*
 * Builds at runtime a ring-shaped mesh on a 2500-metre sphere around its transform, coloured per
 * vertex, and draws it with an additive URP particle material. It stays hidden until Set receives
 * a positive value. Set aims the ring's axis at a given direction and writes the value into the
 * material colour. LateUpdate keeps the mesh centred on the main camera, so the band stays at a
 * fixed angle from the view.
 */
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>A rainbow: a band of vertex colours between 40.3° and 42.5° around the antisolar point, on a large additive mesh that follows the camera.</summary>
    public sealed class Rainbow : MonoBehaviour
    {
        const float Radius = 2500f, InnerDegrees = 40.3f, OuterDegrees = 42.5f;
        /// <summary>
        /// Around is the number of segments round the ring; Across is the number of vertex rows
        /// from the inner to the outer angle.
        /// </summary>
        const int Around = 180, Across = 9;
        Material material;
        MeshRenderer meshRenderer;
        /// <summary>
        /// Starting at -1 makes the first positive Set write a colour.
        /// </summary>
        float radiance = -1f;
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        public static Rainbow Create(Transform parent)
        {
            var obj = new GameObject("Rainbow");
            obj.transform.SetParent(parent, false);
            var rainbow = obj.AddComponent<Rainbow>();
            rainbow.Build();
            return rainbow;
        }

        static Color BandColor(float t)
        {
            // Smooth taper at both ends, so the band neither starts nor ends as a hard edge.
            var window = Mathf.SmoothStep(0, 1, t / 0.12f) * (1 - Mathf.SmoothStep(0, 1, (t - 0.88f) / 0.12f));
            // Red grows toward the outer edge and blue toward the inner edge. At t = 1 red is 1
            // and blue 0; at t = 0 blue is 1 and red 0; green peaks at t = 0.5.
            var red = Mathf.Clamp01(1.6f * t - 0.5f);
            var green = Mathf.Clamp01(1f - Mathf.Abs(2.6f * t - 1.3f));
            var blue = Mathf.Clamp01(1.1f - 1.8f * t);
            return new Color(red * window, green * window, blue * window, 1f);
        }

        void Build()
        {
            var vertices = new Vector3[(Around + 1) * Across];
            var colors = new Color[vertices.Length];
            // Around + 1 columns: the last repeats the first position at 2π, so the ring closes
            // with its own vertices.
            for (var i = 0; i <= Around; i++)
            {
                var azimuth = i * 2f * Mathf.PI / Around;
                for (var j = 0; j < Across; j++)
                {
                    var t = j / (float)(Across - 1);
                    var radius = Mathf.Lerp(InnerDegrees, OuterDegrees, t) * Mathf.Deg2Rad;
                    var index = i * Across + j;
                    // Each vertex sits at polar angle radius from +z, the mesh's forward axis, and
                    // at azimuth around it. For example, 40.3° puts it about 0.647 × 2500 ≈ 1617 m
                    // off the axis and 0.763 × 2500 ≈ 1907 m along it.
                    vertices[index] = new Vector3(Mathf.Sin(radius) * Mathf.Cos(azimuth), Mathf.Sin(radius) * Mathf.Sin(azimuth), Mathf.Cos(radius)) * Radius;
                    colors[index] = BandColor(t);
                }
            }
            // Each quad between neighbouring columns and rows becomes two triangles: 180 × 8 × 6 =
            // 8640 indices.
            var triangles = new int[Around * (Across - 1) * 6];
            var k = 0;
            for (var i = 0; i < Around; i++)
            for (var j = 0; j < Across - 1; j++)
            {
                var a = i * Across + j;
                // b is the same row in the next column.
                var b = a + Across;
                triangles[k++] = a;
                triangles[k++] = b;
                triangles[k++] = a + 1;
                triangles[k++] = a + 1;
                triangles[k++] = b;
                triangles[k++] = b + 1;
            }
            var mesh = new Mesh { name = "Rainbow", vertices = vertices, colors = colors, triangles = triangles };
            mesh.RecalculateBounds();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            meshRenderer = gameObject.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            meshRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            // Hidden from the start; only Set shows it.
            meshRenderer.enabled = false;
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null) Debug.LogError("Rainbow: the URP particle shader is not in this build (GraphicsSettings, Always Included Shaders).");
            // Without the shader, material stays null and Set returns at once, so the band never
            // shows.
            if (shader == null) return;
            // Transparent, additive, double-sided, no depth writes: a band of light adds to the sky instead of covering it.
            material = new Material(shader);
            material.SetFloat("_Surface", 1f);
            material.SetFloat("_Blend", 2f); // Additive
            material.SetOverrideTag("RenderType", "Transparent");
            material.renderQueue = 3000;
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            material.SetInt("_ZWrite", 0);
            // _Cull 0 draws both faces of the band.
            material.SetInt("_Cull", 0);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            meshRenderer.material = material;
        }

        /// <param name="antisolar">The direction the band is centred on.</param>
        public void Set(Vector3 antisolar, float value)
        {
            if (material == null) return;
            if (value <= 0f)
            {
                // A zero or negative value hides the mesh and resets radiance, so the next
                // positive value rewrites the colour.
                if (meshRenderer.enabled) meshRenderer.enabled = false;
                radiance = 0f;
                return;
            }
            if (!meshRenderer.enabled) meshRenderer.enabled = true;
            // LookRotation points the mesh's +z, the band's axis, along antisolar; a near-zero
            // direction keeps the last rotation.
            if (antisolar.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(antisolar);
            // Visibility and direction are updated on every call, the colour only when the value
            // changes.
            if (Mathf.Approximately(value, radiance)) return;
            radiance = value;
            material.SetColor(BaseColorId, new Color(value, value, value, 1f));
        }

        void LateUpdate()
        {
            var camera = Camera.main;
            // Centring on the camera keeps the band at the same angle around the antisolar
            // direction wherever the camera moves.
            if (camera != null) transform.position = camera.transform.position;
        }
    }
}
