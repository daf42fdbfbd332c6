/*
 * Builds ornament meshes in the plant's local space, with y along the trunk and +z pointing
 * outward where the knot or seam sits. A Builder gathers parallel vertex lists, and Fill writes
 * them into a Unity Mesh. A cloth ribbon is a ring, a box knot, two looped wrappers and two tails.
 * Only the tails carry a flutter weight in uv0, which grows toward their free ends. A lei is two
 * offset rows of star flowers. Cloth vertices carry alpha 1 and lei vertices alpha 0.
 */
using System.Collections.Generic;
using UnityEngine;
using Torlavex.Play;

namespace Torlavex.Live
{
	/// <summary>Dress a plant: a ribbon tied about the trunk or a lei draped over it.</summary>
	public static class RibbonMesh
	{
		// Metres. A cloth ribbon is a strip of fabric (~5cm wide, ~30cm tails); a lei
		// flower is a ~4cm bloom. Both scale, like a tree.
		public const float ClothWidth = 0.055f, LeiFlower = 0.045f, TailLength = 0.3f;

		public static Color ColorOf(string id) => Ribbons.ColorOf(id);

		/// <summary>The ribbon answers the tree's height but is not pinned to it, so a small plant
		/// still wears one of readable size.</summary>
		public static float ScaleFor(float height) => Mathf.Clamp(height / 6f, 0.35f, 1f);

		/// <summary><paramref name="seed"/> sets the flutter phase, so a row of ribbons stirs out
		/// of step instead of blowing as one flag.</summary>
		public static void Build(Mesh mesh, string style, string color, float trunkRadius,
			float scale, float seed)
		{
			var b = new Builder();
			// Vertex colours are stored in linear space.
			var c = ColorOf(color).linear;
			// Any style other than "lei", null included, gets the cloth ribbon.
			if (style == "lei") Lei(b, c, color, trunkRadius, scale);
			else Cloth(b, c, trunkRadius, scale, seed);
			b.Fill(mesh);
		}

		// ---------------- cloth -----------------

		/// <summary>A ring round the trunk, a wrapper either side, a knot, two tails. The ring
		/// stands proud of the surface so it cannot flicker into the bark when the camera moves.
		/// Flutter rides uv0: x is the weight, y a per-ribbon phase; only the tails carry it.</summary>
		static void Cloth(Builder b, Color color, float trunkRadius, float scale, float seed)
		{
			var tie = new Color(color.r, color.g, color.b, 1);
			float width = ClothWidth * scale;
			// At scale 1 the ring stands 5 mm off the bark. At the minimum scale of 0.35 it stands
			// 2.4 mm off.
			float radius = trunkRadius + 0.004f * scale + 0.001f;
			int ring = b.Positions.Count;
			const int segments = 28;
			// One extra column repeats the first column at 2π, so the strip closes on its own seam
			// vertices: 29 pairs make 28 quads. Theta 0 points along +z, where the knot covers the
			// seam.
			for (int i = 0; i <= segments; i++)
			{
				float theta = i * Mathf.PI * 2 / segments;
				var outward = new Vector3(Mathf.Sin(theta), 0, Mathf.Cos(theta));
				b.Add(outward * radius + Vector3.up * (width / 2), outward, tie);
				b.Add(outward * radius - Vector3.up * (width / 2), outward, tie);
			}
			for (int i = 0; i < segments; i++)
				b.Quad(ring + 2 * i, ring + 2 * i + 1, ring + 2 * i + 3, ring + 2 * i + 2);
			// the knot: over the join, standing just off the ring
			float depth = 0.012f * scale;
			{
				// The knot is centred half its depth beyond the ring, so its back face rests on
				// the ring surface.
				var on = new Vector3(0, 0, radius + depth / 2);
				Box(b, on, new Vector3(width * 0.42f, width * 0.62f, depth), tie);
			}
			// two wrappers, left and right of the knot, each a looped strip riding just proud of the tie
			{
				float thick = 0.075f * scale; // how far the loop stands out
				float along = width * 0.75f;  // loop width either side
				foreach (float gather in new[] { -1f, 1f })
				{
					int start = b.Positions.Count;
					const int slices = 16;
					for (int i = 0; i <= slices; i++)
					{
						float theta = i * Mathf.PI * 2 / slices;
						// Each wrapper is a closed loop traced once around theta. Drape pushes it
						// sideways from the knot by up to the full thick at theta π. The strip
						// spans 0.8 of the width in z.
						float drape = gather * (thick / 2) * (1 - Mathf.Cos(theta));
						float arch = along * 0.5f * Mathf.Sin(theta) + Mathf.Abs(drape) * 0.25f;
						var outward = new Vector3(gather * -Mathf.Cos(theta) * along, Mathf.Sin(theta) * thick / 2, 0);
						float ride = radius + depth / 2 + Mathf.Abs(drape) * 0.12f;
						b.Add(new Vector3(drape, arch, ride + gather * width * 0.4f), outward.normalized, tie);
						b.Add(new Vector3(drape, arch, ride - gather * width * 0.4f), outward.normalized, tie);
					}
					for (int i = 0; i < slices; i++)
						b.Quad(start + 2 * i, start + 2 * i + 2, start + 2 * i + 3, start + 2 * i + 1);
				}
			}
			float tail = TailLength * scale;
			// Two ends. Each starts at the knot and flows out and down, on its own phase.
			foreach (var (side, phase) in new[] { (-1f, seed), (1f, Mathf.Repeat(seed + 0.37f, 1f)) })
			{
				int start = b.Positions.Count;
				// At scale 1 the left tail hangs 0.30 m and the right tail 0.258 m.
				float this_ = tail * (side < 0 ? 1 : 0.86f); // they are never the same length
				for (int i = 0; i <= 8; i++)
				{
					// t is also the flutter weight: 0 at the knot and 1 at the free end, so the
					// tail stays attached while its end moves most.
					float t = i / 8f;
					var c = new Vector3(side * (width * 0.15f + t * this_ * 0.28f), -width * 0.25f - t * this_,
						radius + depth + t * this_ * 0.18f);
					var along = new Vector3(Mathf.Cos(side * 0.35f), side * 0.18f, 0).normalized * (width * 0.42f * (1 - 0.15f * t));
					var normal = Vector3.Cross(new Vector3(side * 0.28f, -1, 0.18f), along).normalized;
					// The normal is flipped to face outward along +z, whatever sign the cross
					// product gives.
					if (normal.z < 0) normal = -normal;
					// the free end is cut on a slant: its outer corner hangs lower
					float fork = i == 8 ? width * 0.35f : 0;
					b.Add(c - along + Vector3.down * (side < 0 ? fork : 0), normal, tie, t, phase);
					b.Add(c + along + Vector3.down * (side > 0 ? fork : 0), normal, tie, t, phase);
				}
				for (int i = 0; i < 8; i++)
					b.Quad(start + 2 * i, start + 2 * i + 2, start + 2 * i + 3, start + 2 * i + 1);
			}
		}

		/// <summary>An axis-aligned box: a knot, nothing worth a fabric fold.</summary>
		static void Box(Builder b, Vector3 centre, Vector3 size, Color color)
		{
			var h = size / 2;
			foreach (var (normal, uright, upv) in new[] {
				(Vector3.forward, Vector3.right, Vector3.up), (Vector3.back, Vector3.left, Vector3.up),
				(Vector3.right, Vector3.back, Vector3.up), (Vector3.left, Vector3.forward, Vector3.up),
				(Vector3.up, Vector3.right, Vector3.back), (Vector3.down, Vector3.right, Vector3.forward) })
			{
				// Each face gets its own four vertices, so its normals are not shared with
				// neighbouring faces. Each face spans 90% of the box side.
				var c = centre + Vector3.Scale(normal, h);
				var du = Vector3.Scale(uright, h) * 0.9f;
				var dv = Vector3.Scale(upv, h) * 0.9f;
				// corner normals lean outward, so the small box shades as a rounded knot
				int i0 = b.Add(c - du - dv, normal * 0.6f - (uright + upv) * 0.4f, color);
				int i1 = b.Add(c + du - dv, normal * 0.6f + (uright - upv) * 0.4f, color);
				int i2 = b.Add(c + du + dv, normal * 0.6f + (uright + upv) * 0.4f, color);
				int i3 = b.Add(c - du + dv, normal * 0.6f - (uright - upv) * 0.4f, color);
				b.Quad(i0, i1, i2, i3);
			}
		}

		// ---------------- lei --------------------

		/// <summary>Flowers round the trunk in two rows, the second offset by half a step so it reads
		/// as beads on a string rather than a ring. Normals point outward from the trunk axis.</summary>
		static void Lei(Builder b, Color color, string id, float trunkRadius, float scale)
		{
			// Alpha 0 marks lei vertices, on petals and hearts alike.
			var petal = new Color(color.r, color.g, color.b, 0);
			// A lei whose colour id is "yellow" gets a different heart colour from every other
			// lei.
			var heart = (id == "yellow" ? (Color)new Color32(232, 122, 30, 255) : (Color)new Color32(245, 211, 90, 255))
				.linear;
			heart.a = 0;
			// The added 6 mm keeps flowers readable at small scales.
			float flower = LeiFlower * scale + 0.006f;
			// Chord spacing so adjacent flowers do not overlap into a smudge; the count is capped
			// to keep the vertex budget bounded.
			float chord = flower * 1.2f;
			float radius = trunkRadius + flower * 0.45f + 0.002f;
			// Example: trunk radius 0.15 at scale 1 gives flower 0.051, radius 0.175 and chord
			// 0.061, so 18 flowers a row and 36 in all. At 11 vertices per flower, the cap of 48
			// keeps a lei under 1,100 vertices.
			int count = Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * 2 * radius / chord), 7, 48);
			for (int row = 0; row < 2; row++)
				for (int i = 0; i < count; i++)
				{
					float theta = (i + row * 0.5f) * Mathf.PI * 2 / count;
					var outward = new Vector3(Mathf.Sin(theta), 0, Mathf.Cos(theta));
					// The rows sit 0.36 flower sizes above and below the mount.
					var c = outward * radius + Vector3.up * ((row == 0 ? 0.5f : -0.5f) * flower * 0.72f);
					Flower(b, c, outward, flower, petal, heart, theta * 3.7f + row);
				}
		}

		/// <summary>A star flower: a fan of petals around a heart, facing along its normal,
		/// blending into the heart colour toward the centre.</summary>
		static void Flower(Builder b, Vector3 centre, Vector3 facing, float size,
			Color petal, Color heart, float turn)
		{
			// tangents from the outward normal: up and a cross, so the disc has size in every direction
			var up = Vector3.up;
			// Facing is horizontal here, so its cross product with up is never zero.
			var across = Vector3.Cross(up, facing).normalized;
			// the heart sits slightly forward of the petals
			var bias = facing * (size * 0.18f);
			int centreVertex = b.Add(centre + bias, facing, heart);
			// Ten rim points at π/5 steps go once around the circle. Even points are tips at half
			// the size, and odd points are notches at 0.22 of it.
			const int petals = 10; // five petals: tips and notches alternate
			var rim = new int[petals];
			for (int i = 0; i < petals; i++)
			{
				// turn gives each flower its own rotation, so neighbours differ
				float theta = turn + i * Mathf.PI / 5;
				float reach = i % 2 == 0 ? size * 0.5f : size * 0.22f;
				var spread = (across * Mathf.Cos(theta) + up * Mathf.Sin(theta)) * reach;
				// the petal tips lie back toward the trunk, so the flower reads as cupped
				rim[i] = b.Add(centre + spread - facing * (i % 2 == 0 ? size * 0.12f : 0), (facing + spread.normalized * 0.45f), petal);
			}
			// The petals form a triangle fan from the heart, and the last triangle wraps back to
			// rim point 0.
			for (int i = 0; i < petals; i++)
			{
				b.Triangles.Add(centreVertex); b.Triangles.Add(rim[i]); b.Triangles.Add(rim[(i + 1) % petals]);
			}
		}

		/// <summary>
		/// Add keeps every list the same length, so one returned index addresses position, normal,
		/// colour and flutter alike.
		/// </summary>
		sealed class Builder
		{
			public readonly List<Vector3> Positions = new List<Vector3>(), Normals = new List<Vector3>();
			public readonly List<Color> Colors = new List<Color>();
			/// <summary>Per-vertex flutter inputs in uv0: x weight (0 rigid), y phase.</summary>
			public readonly List<Vector2> Flutter = new List<Vector2>();
			public readonly List<int> Triangles = new List<int>();
			public int Add(Vector3 position, Vector3 normal, Color color, float weight = 0, float phase = 0)
			{
				Positions.Add(position);
				Normals.Add(normal.normalized);
				Colors.Add(color);
				Flutter.Add(new Vector2(weight, phase));
				return Positions.Count - 1;
			}

			/// <summary>
			/// The two triangles share the a–c diagonal. The corner order sets the winding, and so
			/// which side faces the camera.
			/// </summary>
			public void Quad(int a, int b, int c, int d)
			{
				Triangles.Add(a); Triangles.Add(b); Triangles.Add(c);
				Triangles.Add(a); Triangles.Add(c); Triangles.Add(d);
			}

			public void Fill(Mesh mesh)
			{
				// The mesh is cleared first so old triangles never index past the new vertex
				// lists.
				mesh.Clear();
				mesh.SetVertices(Positions);
				mesh.SetNormals(Normals);
				mesh.SetColors(Colors);
				mesh.SetUVs(0, Flutter);
				mesh.SetTriangles(Triangles, 0);
				mesh.RecalculateBounds();
				// Flutter is a shader displacement the CPU bounds never see: without headroom the
				// camera culls a visibly fluttering ribbon at its own rest bounds.
				var bounds = mesh.bounds;
				// Expand grows the full size, so each side gains 6 cm.
				bounds.Expand(0.12f);
				mesh.bounds = bounds;
			}
		}
	}
}
