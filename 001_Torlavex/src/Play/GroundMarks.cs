/*
 * Makes the materials and hidden renderer children for the glowing marks drawn on the ground, and
 * sets their brightness. NewMaterial loads and caches the glow shader, and IsGlow compares against
 * that cached shader. SetDisplayScale and Scaled therefore write linear values to glow materials
 * and gamma values to any other shader. Layer gives an inactive, unshadowed child to fill with a
 * mesh, and NormalOf and InwardOf prepare the geometry for it.
 */
using Newtonsoft.Json;
using Torlavex.Globe;
using Torlavex.Live;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
	/// <summary>
	/// The glow the marks on the ground share.
	/// </summary>
	/// <remarks>
	/// The selection, the hovered square, the line being dragged and the endpoints along it are drawn with
	/// one shader, Resources/Outline/HexGlow. This class makes their materials and layers and sets their
	/// brightness.
	/// </remarks>
	public static class GroundMarks
	{
		/// <summary>The glow's shader, as a resource path.</summary>
		public const string ShaderResource = "Outline/HexGlow";

		public static bool PreviousColoursForTest;

		/// <summary>What the marks' brightness is scaled by.</summary>
		[Tune]
		public static float MarkGain = 0.554f;

		/// <summary>A marked spot or square.</summary>
		public static readonly Color Glow = FollowOutline.Green;

		/// <summary>The glow's shader, loaded the first time a material is made.</summary>
		static Shader shader;
		/// <summary>
		/// Makes the missing-shader error appear once per run, however many materials are asked
		/// for.
		/// </summary>
		static bool reported;

		[Tune]
		public static Color SelectedShown = new Color32(0x7C, 0xE8, 0x5A, 0xFF);

		/// <summary>The share of the glow left at night, given to the shader as _Night.</summary>
		public const float MarkNight = 0.8f;

		/// <summary>A colour as it will be seen on the marks. The tone mapping is undone the way the glow
		/// draws it, and the result is linear and opaque.</summary>
		public static Color Shown(Color srgb)
		{
			var shown = ToneMapping.Untonemapped(srgb, 0.34f).linear;
			// Alpha is forced to 1, whatever alpha the input colour had.
			return new Color(shown.r, shown.g, shown.b, 1f);
		}

		/// <summary>A material that draws the glow. It is null where the shader is missing or not
		/// supported, and that is reported once.</summary>
		public static Material NewMaterial(string name)
		{
			// The load is tried again on every call while the shader is still missing.
			if (shader == null) shader = Resources.Load<Shader>(ShaderResource);
			if (shader == null || !shader.isSupported)
			{
				if (!reported) Debug.LogError($"Ground marks: the shader Resources/{ShaderResource} is missing or not supported on this GPU; the selection and the other marks on the ground do not show.");
				reported = true;
				return null;
			}
			return new Material(shader) { name = name };
		}

		/// <summary>Sets a mark's brightness for the display's scale.</summary>
		public static void SetDisplayScale(Material material, float displayScale, float brightness = 1f)
		{
			// The glow's shader takes the value linear; any other shader takes it in gamma.
			var gain = displayScale * MarkGain * brightness;
			// For example, at display scale 2 and brightness 1 the gain is 2 × 0.554 = 1.108. A
			// glow takes it as is, while at the default 0.554 another shader gets about 0.77 in
			// gamma.
			if (IsGlow(material)) material.SetVector("_BaseColor", new Vector4(gain, gain, gain, 1));
			else
			{
				var value = Mathf.LinearToGammaSpace(gain);
				material.SetColor("_BaseColor", new Color(value, value, value, 1));
			}
		}

		/// <summary>
		/// False for every material until the shader has loaded, so before any NewMaterial call all
		/// materials take the gamma path.
		/// </summary>
		public static bool IsGlow(Material material) => shader != null && material.shader == shader;

		/// <summary>A material at the default scale, with the night share set on a glow.</summary>
		public static Material Scaled(Material material)
		{
			// Only a glow gets _Night; any other material then gets the default gain of MarkGain
			// in gamma.
			if (IsGlow(material)) material.SetFloat("_Night", MarkNight);
			SetDisplayScale(material, 1);
			return material;
		}

		/// <summary>A copy of a ghost's material that draws it plain: white, untinted, opaque, unlit and not
		/// cut out.</summary>
		public static Material Fallback(Material ghost, string name)
		{
			// A new material is made, so the ghost's own material is left unchanged.
			var material = new Material(ghost) { name = name };
			material.SetColor("_BaseColor", Color.white);
			material.SetFloat("_Tint", 0f);
			material.SetFloat("_Opacity", 1f);
			material.SetFloat("_Lit", 0f);
			material.SetFloat("_Cutoff", 0f);
			return material;
		}

		/// <summary>One mark: a hidden child that draws with the material, without shadows, probes or motion
		/// vectors.</summary>
		public static MeshFilter Layer(Transform parent, string name, Material material)
		{
			var child = new GameObject(name);
			child.transform.SetParent(parent, false);
			var renderer = child.AddComponent<MeshRenderer>();
			renderer.sharedMaterial = material;
			renderer.shadowCastingMode = ShadowCastingMode.Off;
			renderer.receiveShadows = false;
			renderer.lightProbeUsage = LightProbeUsage.Off;
			renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
			renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
			// The child starts inactive; the caller shows it once its mesh is set.
			child.SetActive(false);
			return child.AddComponent<MeshFilter>();
		}

		/// <summary>The upward normal of a quad from its two diagonals. It is up where the quad is
		/// degenerate or close to vertical.</summary>
		public static Vector3 NormalOf(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
		{
			var normal = Vector3.Cross(b - a, d - c);
			if (normal.y < 0f) normal = -normal;
			// Checked on the raw cross product: a length of 1e-4 or less counts as degenerate. For
			// example, a = (0,0,0), b = (1,0,1), c = (1,0,0) and d = (0,0,1) give (0,−2,0), which
			// is flipped and normalized to (0,1,0).
			if (!(normal.sqrMagnitude > 1e-08f) || !(normal.y > 0.001f)) return Vector3.up;
			return normal.normalized;
		}

		/// <summary>A normal given in the browser's frame, with y flipped.</summary>
		public static Vector2 InwardOf(Vector2 browserNormal) => new Vector2(browserNormal.x, -browserNormal.y);

		/// <summary>How far the glow reaches inward and outward of a mark's edge.</summary>
		public const float GlowInward = 0.6f, GlowOutward = 0.15f;
	}
}
