/*
 * Scans a building mesh triangle by triangle and adds the ones that could be stood on to a
 * walk-surface collection. Each triangle must pass four tests in turn: its surface kind is not
 * foliage, it is flat enough, it is wide enough, and its centroid rises far enough above the
 * ground. Triangles that pass are converted to the site frame and added.
 */
using System;
using System.Collections.Generic;
using Torlavex.World.Buildings;
using UnityEngine;
namespace Torlavex.World
{
	/// <summary>
	/// Collects the tops of an assembled building that can be stood on: triangles other than foliage that are flat enough,
	/// broad enough and high enough above the ground. The mesh is in the Unity frame; each top is added to the walk surfaces
	/// in the site frame.
	/// </summary>
	public static class StandTops
	{
		/// <summary>The steepest a top may be, in degrees.</summary>
		public const float MaxSlopeDegrees = 40;

		/// <summary>The least height of a top's triangle across its longest side, in metres.</summary>
		public const float MinWidth = 0.25f;

		/// <summary>How far a top's centroid must be above the ground, in metres.</summary>
		public const float MinRise = 0.3f;

		/// <summary>The most recently baked walk surfaces.</summary>
		public static WalkSurfaces LastBaked { get; set; }

		/// <summary>Adds every qualifying top of <paramref name="mesh"/> to <paramref name="tops"/>, in the site frame. Returns how
		/// many tops were added.</summary>
		public static int Add(WalkSurfaces tops, BuildingMesh mesh, Func<float, float, float> ground)
		{
			// cos 40° ≈ 0.766, so a triangle passes when the vertical part of its normal is at
			// least that fraction of the normal's length, whichever way it is wound.
			float maxRise = Mathf.Cos(MaxSlopeDegrees * Mathf.Deg2Rad);
			IReadOnlyList<Vector3> positions = mesh.Positions;
			IReadOnlyList<int> indices = mesh.Indices;
			IReadOnlyList<Vector4> uv = mesh.Uv0;
			int count = 0;
			for (int i = 0; i + 2 < indices.Count; i += 3)
			{
				// The whole triangle takes its surface kind from its first vertex's uv z, rounded
				// to the nearest enum value.
				Surface kind = (Surface)Mathf.RoundToInt(uv[indices[i]].z);
				if (kind == Surface.Foliage || kind == Surface.PaleFoliage)
					continue;
				Vector3 P1 = positions[indices[i]], P2 = positions[indices[i + 1]], P3 = positions[indices[i + 2]];
				var normal = Vector3.Cross(P2 - P1, P3 - P1);
				float lengthN = normal.magnitude;
				// Degenerate triangles have a near-zero normal and are dropped.
				if (lengthN < 1e-6f || Mathf.Abs(normal.y) < maxRise * lengthN)
					continue;
				float longest = Mathf.Max((P2 - P1).magnitude, Mathf.Max((P3 - P2).magnitude, (P1 - P3).magnitude));
				// The cross product's length is twice the area, so dividing it by the longest side
				// gives the height across that side; legs of 1 and 1 give 1 / 1.414 ≈ 0.71 m,
				// which passes.
				if (lengthN / longest < MinWidth)
					continue;
				Vector3 centroid = (P1 + P2 + P3) / 3f;
				(float cx, float cz) = SiteFrame.FromUnity(centroid);
				// The ground is sampled in the site frame under the centroid.
				if (centroid.y - ground(cx, cz) < MinRise)
					continue;
				tops.AddTriangle(Browser(P1), Browser(P2), Browser(P3));
				count++;
			}
			return count;
		}

		/// <summary>Converts a Unity-frame point into the site frame, keeping its height.</summary>
		private static Vector3 Browser(Vector3 unity)
		{
			(float ux, float uz) = SiteFrame.FromUnity(unity);
			return new Vector3(ux, unity.y, uz);
		}
	}

}
