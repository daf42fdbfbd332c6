/*
 * Stores a ground brightness factor as a byte on a base-2 log scale centred on 128 and parses the
 * -blockDetail launch strength. It writes the map, its bounds and its strength to a material, or
 * copies them between materials. Before the first scene loads, it sets the GroundDetail mipmap
 * limit group to drop the delivery profile's number of mip levels.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Torlavex.Ground
{
	/// <summary>The per-block ground detail map: its encoding, launch strength and material binding.</summary>
	public static class BlockDetail
	{
		public const string Group = "GroundDetail";
		public const string Role = "blockDetail";
		public const string BoundsKey = "blockDetailBounds";
		public const float Neutral = 128f;
		/// <summary>
		/// Neutral 128 means factor 1 and 63.5 steps double it, so bytes 0 to 255 span about 0.25
		/// to 4.
		/// </summary>
		public const float StepsPerStop = 63.5f;

		public static readonly int TextureId = Shader.PropertyToID("_BlockDetail");
		public static readonly int BoundsId = Shader.PropertyToID("_BlockDetailBounds");
		public static readonly int StrengthId = Shader.PropertyToID("_BlockDetailStrength");

		public static bool Drawn
		{
			get { return !Application.isMobilePlatform; }
		}

		public static int DefaultLimit
		{
			get { return DeliveryProfile.Int("textures.groundDetailMipDrop"); }
		}

		/// <summary>The brightness factor a stored value stands for.</summary>
		public static float Factor(float stored, float strength = 1f)
		{
			// Strength scales the exponent: stored 191.5 gives 2 at strength 1 and about 1.41 at
			// strength 0.5, and strength 0 always gives 1.
			return Mathf.Pow(2f, strength * (stored - Neutral) / StepsPerStop);
		}

		/// <summary>The stored value for a brightness factor.</summary>
		public static int Encode(float ratio)
		{
			// Inverse of Factor at strength 1: ratio 2 gives 191.5, rounded to 192; results beyond
			// the byte range are clamped.
			return Mathf.Clamp(Mathf.RoundToInt(Neutral + StepsPerStop * Mathf.Log(ratio, 2f)), 0, 255);
		}

		public static float Strength(string argument)
		{
			if (string.IsNullOrEmpty(argument)) return 1f;
			if (argument == "off") return 0f;
			if (argument == "on") return 1f;
			// Parsed with the invariant culture, so a dot is the decimal mark; anything not a
			// number or outside 0 to 2 throws.
			if (float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out float strength)
				&& strength >= 0f && strength <= 2f)
				return strength;
			throw new ArgumentException("-blockDetail " + argument + ": give off, on, or a strength from 0 to 2 (1 is the map as made).");
		}

		public static float StrengthOrDefault(string argument)
		{
			try
			{
				return Strength(argument);
			}
			catch (ArgumentException e)
			{
				Debug.LogError("Block detail: " + e.Message + " The map draws at strength 1.");
				return 1f;
			}
		}

		public static float LaunchStrength
		{
			get { return StrengthOrDefault(LaunchArguments.Value("-blockDetail")); }
		}

		public static void Bind(Material material, Texture texture, Vector4 bounds, float strength)
		{
			// All three properties are always written, so an off binding replaces any earlier map
			// with the linear grey texture, zero bounds and zero strength.
			bool on = texture != null && bounds.z > 0f && bounds.w > 0f && strength > 0f;
			material.SetTexture(TextureId, on ? texture : Texture2D.linearGrayTexture);
			material.SetVector(BoundsId, on ? bounds : Vector4.zero);
			material.SetFloat(StrengthId, on ? strength : 0f);
		}

		public static void Copy(Material from, Material to)
		{
			to.SetTexture(TextureId, from.GetTexture(TextureId));
			to.SetVector(BoundsId, from.GetVector(BoundsId));
			to.SetFloat(StrengthId, from.GetFloat(StrengthId));
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		private static void Apply()
		{
			// Without the group the warning is logged and the global limit applies.
			if (!TextureMipmapLimitGroups.HasGroup(Group))
			{
				Debug.LogWarning("Block detail: no mipmap limit group GroundDetail; the map follows the global limit.");
				return;
			}
			int limit = DefaultLimit;
			QualitySettings.SetTextureMipmapLimitSettings(Group, new TextureMipmapLimitSettings
			{
				limitBiasMode = TextureMipmapLimitBiasMode.OverrideGlobalLimit,
				limitBias = limit
			});
			Debug.Log(string.Format("Block detail: {0} drops {1} mip level(s).", Group, limit));
		}
	}
}
