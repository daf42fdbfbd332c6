/*
 * Apply sets two global shader vectors from launch-argument tunables and zeroes both when the soft
 * sun is off. It also stores whether the effect is active. ReachCasters reads that stored flag, so
 * it only changes shadow cascades after an Apply that turned the effect on. For each valid cascade
 * it lengthens the depth range backward and scales the receivers' shadow transform to match.
 */
using System.Globalization;
using Torlavex;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Torlavex.World {
	// The sun as a disc rather than a point, for softer shadow edges: the shader gets the disc's
	// tangent and a search distance, and each shadow cascade's depth range is stretched backward
	// (ReachCasters) so that casters beyond it still count.
	public static class SunWidth {
		static bool active;
		static int loggedCount;

		/// <summary>
		/// A missing or unparsable value gives the fallback; invariant culture makes 0.5 parse the
		/// same in every locale.
		/// </summary>
		static float Number(string name, float fallback) {
			float value;
			if (!float.TryParse(LaunchArguments.Value(name), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
				return fallback;
			return value;
		}

		public static bool On(bool softSun) {
			return softSun && QualityTier.Photoreal && LaunchArguments.Value("-sunWidth") != "off";
		}

		// What the shader needs: the sun's tangent and the search distance (_TorlavexSunWidth),
		// and the fleck values with the ground added (_TorlavexSunFleck).
		public static void Apply(bool softSun, float ground) {
			active = On(softSun);
			Shader.SetGlobalVector(ValuesId,
				active ? new Vector4(Tangent, Search, 0, 0) : Vector4.zero);
			var fleck = FleckValues;
			// The ground value adds to the fleck w (25 by default), so ground 3 gives 28.
			fleck.w += ground;
			Shader.SetGlobalVector(FleckId, active && !FlecksOff ? fleck : Vector4.zero);
		}

		static readonly int ValuesId = Shader.PropertyToID("_TorlavexSunWidth");
		static readonly int FleckId = Shader.PropertyToID("_TorlavexSunFleck");
		static readonly float Tangent = Number("-sunWidthTan", 0.00465f);
		static readonly float Search = Number("-sunWidthSearch", 60f);
		// How far past a cascade's range it is carried (ReachCasters); -sunWidthDepth overrides it.
		static readonly float Depth = Number("-sunWidthDepth", 60f);
		static readonly Vector4 FleckValues = new Vector4(
			Number("-sunFleckCell", 0.2f), Number("-sunFleckShare", 1f), Number("-sunFleckGap", 0.09f), 25f);
		static readonly bool FlecksOff = LaunchArguments.Value("-sunFleck") == "off";

		public static void ReachCasters(ShadowSliceData[] slices, int count) {
			// The matrix arithmetic below is written for a reversed-Z depth buffer, so other
			// buffers are left as they are.
			if (!active || !SystemInfo.usesReversedZBuffer) return;
			float depth = Depth;
			for (int i = 0; i < count; i++) {
				ref var slice = ref slices[i];
				var projection = slice.projectionMatrix;
				if (projection.isIdentity || slice.resolution <= 0) continue;
				// For example, m22 = 0.02 gives a 100 m range.
				float range = 2f / Mathf.Abs(projection.m22);
				// Logs every cascade only when the cascade count differs from the previous call.
				if (loggedCount != count) {
					Debug.Log(string.Format(
						"Sun width: cascade {0} of {1}: {2:0.#} m across, depth range {3:0.#} m, texel {4:0.##} cm.",
						i, count, 2f / projection.m00, range,
						200f / projection.m00 / slice.resolution));
				}
				if (depth <= 0f) continue;
				// The depth range grows by depth metres: m22/m23 scaled by k = range / (range + depth),
				// and the receivers' shadow transform's Z row with them.
				float k = range / (range + depth);
				projection.m22 *= k;
				// With range 100 and depth 60, k = 0.625, so the range reads 160 m. The depth that
				// mapped to 1 still maps to 1, so only the far end moves out.
				projection.m23 = 1f - k * (1f - projection.m23);
				slice.projectionMatrix = projection;
				var crop = slice.shadowTransform;
				// The whole Z row is scaled by the same k, so receivers sample depths that match
				// the stretched caster map.
				crop.m20 *= k;
				crop.m21 *= k;
				crop.m22 *= k;
				crop.m23 *= k;
				slice.shadowTransform = crop;
			}
			loggedCount = count;
		}
	}
}
