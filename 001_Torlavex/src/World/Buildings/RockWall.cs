/*
 * Builds one stone wall into a BuildingMesh. Wall turns the spec's line into a flat Path, wraps a
 * WallSurface loop around it, and has StonePacking fill that loop's (arc length, height) space
 * with stones. Each stone is then mapped onto the surface in 3D. Grass tufts, capstones and the
 * mortar body follow in that order. One System.Random is threaded through every step, so the same
 * seed gives the same wall only while the order of draws stays fixed. Each piece sets the mesh's
 * GroundY, TopY, Seed and Use state just before emitting geometry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.World.Buildings {
	/// <summary>
	/// The dry stone enclosure: stones packed over a mortar body along a line, with an optional course
	/// of capstones over its rounded top and grass at its foot.
	/// </summary>
	public static class RockWall {
		/// <summary>
		/// Wall reads Line, Ground and Top without null checks once the line is valid. Behind may
		/// be null, and then the back face also runs down to Ground.
		/// </summary>
		public sealed class Spec {
			/// <summary>Centreline with Y ignored.</summary>
			public List<Vector3> Line;
			/// <summary>Which side is outside, roughly.</summary>
			public Vector3 Outward;
			/// <summary>Ground height by run.</summary>
			public Func<float, float> Ground;
			/// <summary>The top edge of the wall at this point - usually <see cref="Ground"/> plus its height.</summary>
			public Func<float, float> Top;
			/// <summary>
			/// Level of the ground on the *other* side of the wall. When set, the wall is built narrower and
			/// its back face runs down to this level instead of to <see cref="Ground"/>.
			/// </summary>
			public Func<float, float> Behind;
			/// <summary>
			/// Full width of the wall; the surface radius is half of it. A stepped wall uses
			/// Thickness × CapWidth, but never less than 0.36.
			/// </summary>
			public float Thickness = 0.4f;
			/// <summary>
			/// Needs at least one colour, since Pick indexes it at random and MortarFor divides by
			/// its length.
			/// </summary>
			public Color[] Palette = DarkBasalt;
			/// <summary>
			/// Masked to a non-negative int to seed System.Random; Body also derives the mortar
			/// seed from Seed % 991.
			/// </summary>
			public uint Seed;
			/// <summary>Offset of the wall from its line, along the line's normal.</summary>
			public float Shift;
			/// <summary>
			/// Passed to StonePacking as the stone size; it also scales capstone widths and how far
			/// tufts sit out from the face.
			/// </summary>
			public float RockSize = 0.25f;
			/// <summary>Whether tufts of grass are scattered along the foot of the wall.</summary>
			public bool Grass = true;
			/// <summary>Whether the wall is finished with a row of rounded stones over its top.</summary>
			public bool Capstones = true;
		}
		/// <summary>
		/// A ready-made palette for Spec.Palette; each stone draws one entry and scales its
		/// brightness.
		/// </summary>
		public static readonly Color[] RedBrown = {
			new Color(0.56f, 0.34f, 0.2f), new Color(0.48f, 0.28f, 0.16f), new Color(0.62f, 0.4f, 0.25f),
			new Color(0.4f, 0.26f, 0.18f), new Color(0.52f, 0.42f, 0.34f),
		};
		public static readonly Color[] DarkBasalt = {
			new Color(0.42f, 0.36f, 0.3f), new Color(0.48f, 0.4f, 0.33f), new Color(0.38f, 0.34f, 0.3f),
			new Color(0.52f, 0.42f, 0.33f),
		};
		/// <summary>How far the wall's body reaches below the ground.</summary>
		public const float Bury = 0.15f;
		/// <summary>The mortar gap between stones.</summary>
		public const float Joint = 0.008f;
		/// <summary>
		/// The capstones' half-width as a fraction of the wall's radius; also how much narrower a wall with
		/// ground behind it is built.
		/// </summary>
		public const float CapWidth = 0.85f;

		/// <summary>
		/// The mortar's colour, built out of the wall's own stones rather than chosen to be a mortar. A
		/// colour that doesn't belong reads as paint around every stone.
		/// </summary>
		public static Color MortarFor(Color[] palette) {
			// Averages the palette channel by channel, so the mortar follows whatever palette the
			// wall uses.
			float r = 0, g = 0, b = 0;
			foreach (Color c in palette) { r += c.r; g += c.g; b += c.b; }
			Color mean = new Color(r / palette.Length, g / palette.Length, b / palette.Length);
			// The joint is darker than the rock it separates - but it stays the same family, or the wall
			// loses its outlines.
			float l = 0.3f * mean.r + 0.59f * mean.g + 0.11f * mean.b;
			// Pulls the mean 35% toward a warm grey of the same brightness, darkens it by 0.9,
			// then goes halfway back to the mean. For a mean of 0.5 grey this gives about (0.471,
			// 0.466, 0.459).
			Color dark = Color.Lerp(Color.Lerp(mean, new Color(l * 0.95f, l * 0.88f, l * 0.8f), 0.35f) * 0.9f, mean, 0.5f);
			// Darkens once more, e.g. to about (0.424, 0.419, 0.413). Rebuilding from three
			// channels resets alpha to 1, which the Color multiply on the line above had scaled
			// down.
			return new Color(dark.r * 0.9f, dark.g * 0.9f, dark.b * 0.9f);
		}
		/// <summary>
		/// Builds the wall along the spec's line: stones packed over its faces, grass at its foot,
		/// capstones along its top and the mortar body beneath. Returns the number of stones placed.
		/// </summary>
		public static int Wall(BuildingMesh m, Spec w) {
			// With no line, or fewer than two distinct points, or a length of 0.1 or less, nothing
			// is emitted.
			if (w.Line == null) return 0;
			Path path = new Path(w.Line, w.Outward, w.Shift);
			if (!path.Valid) return 0;

			// A wall with ground behind it is only the cap of something thicker: narrower, with its back
			// face running down to that level.
			bool stepped = w.Behind != null;
			// For example, Thickness 0.4 stepped gives max(0.36, 0.34) = 0.36.
			float thickness = stepped ? Mathf.Max(0.36f, w.Thickness * CapWidth) : w.Thickness;
			// Casting the uint can give a negative int; clearing the sign bit keeps the seed
			// non-negative.
			System.Random r = new System.Random((int)w.Seed & int.MaxValue);
			// The crest sits 0.02 below Top. The back face follows Behind when set, and Ground
			// otherwise.
			WallSurface surface = new WallSurface(path, thickness,
				u => w.Top(u) - 0.02f, w.Ground, stepped ? w.Behind : w.Ground);
			int n = 0;
			// The height the capstones take off the top of the packed stones.
			float capped = w.Capstones ? Mathf.Max(0, surface.Radius * (Mathf.PI / 2f - Mathf.Acos(Mathf.Min(0.98f, CapWidth * CapWidth))) - 0.05f) : 0f;
			// Stones are packed along the whole loop, so x in packing space is arc length round
			// both faces and ends.
			float span = surface.Perimeter;
			foreach (StonePacking.Stone s in StonePacking.Pack(span,
				u => surface.Ground(u) - 0.04f, u => surface.Top(u) - 0.01f - capped, w.RockSize, Joint, r)) {
				// Arguments are evaluated left to right, so the colour draws come from r before
				// Stone makes its own draws. Only stones that keep a visible face are counted.
				if (Stone(m, s, (a, b, h) => { var (at, normal) = surface.At(a, b); return at + normal * h; },
					a => surface.Ground(a) - 0.03f, Pick(w.Palette, r) * R(r, .82f, 1.14f), r)) n++;
			}
			if (w.Grass) {
				// The first tuft falls 0.2–1.2 along the run, and later ones every 0.8–2.4.
				float f = R(r, 0.2f, 1.2f);
				while (f < path.Length) {
					// A positive depth sits outside the front face, and the tuft stands at ground
					// height there.
					Tuft(m, path.Point(f, w.RockSize * R(r, 0.25f, 0.5f), w.Ground(f)), r);
					f += R(r, 0.8f, 2.4f);
				}
			}
			// Capstones come after the packed stones; Body comes last and puts m.Seed back as it
			// found it.
			if (w.Capstones) n += Capstones(m, w, path, surface.Radius, r);
			Body(m, w, surface);
			return n;
		}

		/// <summary>
		/// A course of rounded stones along the wall's top, following the rounded crest a little past both
		/// ends of the path.
		/// </summary>
		private static int Capstones(BuildingMesh m, Spec w, Path path, float radius, System.Random r) {
			// Clamping the run makes positions past either end take the end's crest height.
			float crest(float u) { return w.Top(Mathf.Clamp(u, 0, path.Length)) - 0.02f; }
			// A point on the rounded crest at run u and offset x across the path, with its normal; past the
			// ends of the path the crest rounds off.
			(Vector3, Vector3) wallOuter(float u, float x) {
				float along = Mathf.Clamp(u, 0, path.Length);
				float past = u - along;
				Vector3 tangent = path.Along(along), normal = path.Normal(along);
				// Depth −radius is the wall's centre axis; past extends straight along the end
				// tangent.
				Vector3 point = path.Point(along, -radius + x, 0f) + tangent * past;
				float up = Mathf.Sqrt(Mathf.Max(0, radius * radius - x * x - past * past));
				point.y = crest(u) - radius + up;
				// The normal is the sphere's direction (x, past, up) put back into world axes.
				return (point, (normal * x + tangent * past + Vector3.up * up).normalized);
			}
			Vector3 wallPoint(float u, float x, float lift) {
				var (point, normal) = wallOuter(u, x);
				return point + normal * lift;
			}

			int n = 0;
			// Half-width across the crest that a capstone may use.
			float stoneSpan = radius * CapWidth;
			// The run reaches a little past both ends of the path.
			float beyond = -radius * 0.45f;
			float end = path.Length + radius * 0.45f;
			// Stops once less than 0.05 of run remains.
			for (float c = beyond; c < end - 0.05f; ) {
				float width = Mathf.Min(w.RockSize * R(r, 0.55f, 1.35f), end - c);
				// A short remainder goes to the last stone rather than being left as a sliver.
				if (end - c - width < w.RockSize * 0.4f) width = end - c;
				// The stone's centre drifts at most 5% of stoneSpan off the axis.
				Vector2 center = new Vector2(c + width / 2, R(r, -.05f, .05f) * stoneSpan);
				// Eight angles, slightly jittered, on a wobbly superellipse outline.
				float[] phi = new float[8], radii = new float[8];
				// k1 and k2 phase the wobble, trim scales the cross extent, and power 3.5–5.5
				// makes the outline boxy.
				float k1 = R(r, 0, 6.3f), k2 = R(r, 0, 6.3f), trim = R(r, 0.94f, 1.02f), power = R(r, 3.5f, 5.5f);
				for (int k = 0; k < 8; k++) {
					float a = 2 * Mathf.PI * k / 8 + R(r, -.1f, .1f);
					float co = Mathf.Cos(a), s = Mathf.Sin(a);
					float hx = width / 2 + .04f, vy = stoneSpan * trim;
					// Superellipse radius in direction a. At a = 0 it equals hx; with hx = vy =
					// 0.2 and power 4, at 45° it is about 0.238 against a box corner of 0.283.
					float bound = 1 / Mathf.Pow(Mathf.Pow(Mathf.Abs(co) / hx, power) + Mathf.Pow(Mathf.Abs(s) / vy, power), 1 / power);
					bound *= 1 + .06f * Mathf.Sin(2 * a + k1) + .04f * Mathf.Sin(3 * a + k2);
					// Still has to stay inside the stone's own box and the wall's width.
					if (Mathf.Abs(co) > 1e-3f) bound = Mathf.Min(bound, hx / Mathf.Abs(co));
					// On the side the centre is offset toward, only stoneSpan − |center.y| of room
					// is left, so the outline stays within the crest.
					if (Mathf.Abs(s) > 1e-3f) bound = Mathf.Min(bound, (stoneSpan - Mathf.Abs(center.y) * Mathf.Sign(s) * Mathf.Sign(center.y)) / Mathf.Abs(s));
					phi[k] = a;
					// The floor keeps every radius positive.
					radii[k] = Mathf.Max(.01f, bound);
				}
				float h = R(r, .032f, .056f);
				Vector2 center2 = center + new Vector2(R(r, -.08f, .08f) * width / 2, R(r, -.08f, .08f) * stoneSpan);
				// Points 0–7 form the bottom ring, 8–15 the upper ring, and 16 the top point.
				Vector3[] points = new Vector3[17], normals = new Vector3[17];
				for (int k = 0; k < 8; k++) {
					Vector2 dir = new Vector2(Mathf.Cos(phi[k]), Mathf.Sin(phi[k]));
					// The upper ring is the bottom ring pulled 18% toward the offset top centre.
					Vector2 bottom = center + dir * radii[k], top = center2 + (bottom - center2) * .82f;
					// The bottom sits 0.008 into the crest, and the upper ring rises to 82% of the
					// stone's height.
					points[k] = wallPoint(bottom.x, bottom.y, -.008f);
					points[8 + k] = wallPoint(top.x, top.y, h * .82f);
					// The surface normal at the point, blended with the outline's direction.
					var (capBottom, capBottomNormal) = wallOuter(bottom.x, bottom.y);
					var (_, capTopNormal) = wallOuter(top.x, top.y);
					// The outline direction in world axes, with dir.x along the path and dir.y
					// across it.
					Vector3 toAxis = path.Along(Mathf.Clamp(bottom.x, 0, path.Length)) * dir.x + path.Normal(Mathf.Clamp(bottom.x, 0, path.Length)) * dir.y;
					normals[k] = (capBottomNormal * .25f + toAxis).normalized;
					// Upper normals lean more toward the crest's normal than bottom ones, which
					// stay mostly sideways.
					normals[8 + k] = (capTopNormal * .65f + toAxis * .75f).normalized;
				}
				// The top point, over the offset centre.
				int ring = 8 + 8;
				points[ring] = wallPoint(center2.x, center2.y, h);
				normals[ring] = wallOuter(center2.x, center2.y).Item2;

				// Triangles - winding flipped to whatever faces outward.
				List<int> faces = new List<int>(24 * 3);
				// Whatever order the outline runs in, the winding is flipped to agree with the
				// summed corner normals.
				void Triangle(int u, int v, int t) {
					Vector3 want = normals[u] + normals[v] + normals[t];
					if (Vector3.Dot(Vector3.Cross(points[v] - points[u], points[t] - points[u]), want) < 0) {
						(v, t) = (t, v);
					}
					faces.Add(u); faces.Add(v); faces.Add(t);
				}
				// Two triangles per side band and one per top fan give 24 triangles, matching the
				// list capacity.
				for (int k = 0; k < 8; k++) {
					int next = (k + 1) % 8;
					Triangle(k, next, 8 + next);
					Triangle(k, 8 + next, 8 + k);
					Triangle(8 + k, 8 + next, ring);
				}

				float low = float.MaxValue, high = float.MinValue;
				foreach (Vector3 p in points) { low = Mathf.Min(low, p.y); high = Mathf.Max(high, p.y); }
				// Bedded down to the ground where the ground lies below the stone.
				m.GroundY = Mathf.Min(w.Ground(Mathf.Clamp(center.x, 0, path.Length)), low);
				m.TopY = high;
				m.Use(Pick(w.Palette, r) * R(r, 0.82f, 1.1f), Surface.Basalt, .35f);
				m.Seed = (float)r.NextDouble(); m.Smooth(points, normals, faces, null);
				n++;
				c += width;
			}
			return n;
		}
		/// <summary>
		/// Uniform draw in [lo, hi), since NextDouble never reaches 1.
		/// </summary>
		private static float R(System.Random r, float lo, float hi) { return lo + (float)r.NextDouble() * (hi - lo); }
		private static Color Pick(Color[] palette, System.Random r) { return palette[r.Next(palette.Length)]; }
		/// <summary>
		/// One stone on the wall's surface: a ring of points around its outline fanned to a raised centre,
		/// leaving out faces that lie wholly below <paramref name="hiddenBelow"/>. Returns whether any face
		/// was kept.
		/// </summary>
		private static bool Stone(BuildingMesh m, StonePacking.Stone stone, Func<float, float, float, Vector3> map, Func<float, float> hiddenBelow, Color paint, System.Random r) {
			// Angles and Radii are indexed in step, and their mean gives the stone's typical
			// radius.
			int n = stone.Angles.Length;
			float stoneR = 0;
			foreach (float rr in stone.Radii) stoneR += rr;
			stoneR /= n;
			// How far the centre stands off the wall: a little, plus more for a bigger stone, capped.
			float body = R(r, 0.012f, 0.024f);
			// For example, stoneR 0.05 gives a lean of at most 0.016, while stones with a radius
			// of 0.1 or more reach 0.032.
			float lean = Mathf.Min(0.32f * stoneR, 0.032f) * R(r, 0.75f, 1);
			float bv = Mathf.Min(body + lean, 0.056f);
			// The raised centre drifts up to 10% of the mean radius off the packed centre.
			Vector2 center = stone.Center + new Vector2(R(r, -.1f, .1f), R(r, -.1f, .1f)) * stoneR;
			Vector3 bottomPoint = map(center.x, center.y, 0), topPoint = map(center.x, center.y, bv);
			// With Wall's map, this is the surface normal at the stone's centre.
			Vector3 axis = (topPoint - bottomPoint).normalized;

			Vector3[] ring = new Vector3[n + 1], normals = new Vector3[n + 1];
			bool[] buried = new bool[n + 1];
			int centerIdx = n;
			for (int i = 0; i < n; i++) {
				// The outline is taken 12% past the packed radius and set 0.01 into the surface.
				Vector2 o = stone.Center + new Vector2(Mathf.Cos(stone.Angles[i]), Mathf.Sin(stone.Angles[i])) * stone.Radii[i] * 1.12f;
				ring[i] = map(o.x, o.y, -.01f);
				// A corner counts as buried when it lies below hiddenBelow at its own arc
				// position.
				buried[i] = ring[i].y < hiddenBelow(o.x);
				// Normal = partly along the stone's axis, partly outward from it.
				Vector3 across = ring[i] - bottomPoint; across -= axis * Vector3.Dot(across, axis);
				Vector3 radial = across.sqrMagnitude > 1e-10f ? across.normalized : Vector3.zero;
				// Blends roughly 30° of tilt toward the axis into the outward radial direction.
				normals[i] = (axis * .5f + radial * .87f).normalized;
			}
			ring[centerIdx] = topPoint;
			normals[centerIdx] = axis;
			buried[centerIdx] = ring[centerIdx].y < hiddenBelow(center.x);
			// One fan triangle per outline corner.
			int s = n;

			List<int> faces = new List<int>(3 * s);
			for (int i = 0; i < n; i++) {
				int a = i, b = (i + 1) % n;
				// winding flipped to whatever faces outward
				Vector3 want = axis;
				// The winding is flipped when needed so every face agrees with the stone's axis.
				if (Vector3.Dot(Vector3.Cross(ring[b] - ring[a], ring[centerIdx] - ring[a]), want) < 0) { (a, b) = (b, a); }
				faces.Add(a); faces.Add(b); faces.Add(centerIdx);
			}
			// A face is kept unless all three of its corners are buried.
			bool[] keep = new bool[s];
			bool any = false;
			for (int t = 0; t < s; t++) {
				keep[t] = !buried[faces[3 * t]] || !buried[faces[3 * t + 1]] || !buried[faces[3 * t + 2]];
				any |= keep[t];
			}
			// A fully buried stone emits nothing, so it takes no Seed draw and later draws shift.
			if (!any) return false;

			float low = float.MaxValue, high = float.MinValue;
			foreach (Vector3 p in ring) { low = Mathf.Min(low, p.y); high = Mathf.Max(high, p.y); }
			// hiddenBelow plus 0.03 is Wall's ground height again, so the stone is bedded there
			// unless it sits lower.
			m.GroundY = Mathf.Min(hiddenBelow(stone.Center.x) + .03f, low);
			m.TopY = Mathf.Max(m.GroundY, high);
			m.Use(paint, Surface.Basalt, .35f);
			// The keep array tells Smooth which triangles to keep, by face index.
			m.Seed = (float)r.NextDouble(); m.Smooth(ring, normals, faces, f => keep[f]);
			return true;
		}
		/// <summary>
		/// The wall's mortar body: a column of points every 0.4 along the surface, from below the ground up
		/// the side and over the rounded crest, each joined to the next by faces.
		/// </summary>
		private static void Body(BuildingMesh m, Spec w, WallSurface surface) {
			// Ground edge first, then up the side and round the crest.
			List<Vector3> Column(float along) {
				// The foot is Bury below the ground. The straight side starts at the shoulder, or
				// 0.02 above the foot where the ground stands higher.
				float ground = surface.Ground(along) - Bury, lip = Mathf.Max(surface.Shoulder(along), ground + 0.02f);
				// Arc length of the quarter circle over the crest.
				float rise = surface.Radius * Mathf.PI / 2;
				List<Vector3> p = new List<Vector3>() { surface.At(along, ground).Item1 };
				// Each column has six points: the foot, then five steps of a quarter of the arc
				// from lip to the axis line.
				for (int k = 0; k <= 4; k++) p.Add(surface.At(along, lip + rise * k / 4).Item1);
				return p;
			}
			Color mortar = MortarFor(w.Palette);
			float seed = m.Seed;
			m.Seed = (w.Seed % 991) / 991f;
			m.Use(mortar, Surface.Mortar, .3f);
			List<float> cuts = new List<float>();
			// Cuts every 0.4 plus the perimeter itself, e.g. 0, 0.4, 0.8, 1.0 for a perimeter of
			// 1.0.
			for (float t = 0; t < surface.Perimeter; t += 0.4f) cuts.Add(t);
			cuts.Add(surface.Perimeter);

			List<Vector3> outer = Column(cuts[0]);
			for (int i = 1; i < cuts.Count; i++) {
				List<Vector3> inner = Column(cuts[i]);
				// Adding Bury back makes GroundY the real ground level of the lower column.
				m.GroundY = Mathf.Min(outer[0].y, inner[0].y) + Bury;
				m.TopY = Mathf.Max(outer[outer.Count - 1].y, inner[inner.Count - 1].y);
				for (int k = 0; k + 1 < inner.Count; k++) {
					// The normal is sampled at mid-arc between the cuts. The foot band samples 0.1
					// below the shoulder, and band k samples the middle of its quarter-arc step.
					Vector3 normal = surface.At((cuts[i - 1] + cuts[i]) / 2, k == 0
						? surface.Shoulder(cuts[i]) - 0.1f
						: surface.Shoulder(cuts[i]) + surface.Radius * Mathf.PI / 2 * (k - 0.5f) / 4).Item2;
					List<Vector3> quad = new List<Vector3>() { outer[k], inner[k], inner[k + 1], outer[k + 1] };
					// Where the crest closes up the last two corners meet, so the face is a triangle.
					if (Vector3.Distance(quad[2], quad[3]) < 0.0001f) quad.RemoveAt(3);
					m.Face(quad, normal, inner[k] - outer[k], null);
				}
				// Each column is shared with the next strip.
				outer = inner;
			}
			m.Seed = seed;
		}

		private static void Tuft(BuildingMesh m, Vector3 root, System.Random r) {
			// One of a few greens per tuft.
			Color[] greens = {
				new Color(.66f, .58f, .4f), new Color(.56f, .55f, .34f),
				new Color(.48f, .55f, .3f),
			};
			// Each tuft picks one of three colours.
			m.Use(greens[r.Next(greens.Length)], Surface.Paint, 0f);
			float height = R(r, 0.25f, 0.55f);
			m.GroundY = root.y;
			m.TopY = root.y + height;
			// Six blades, each a thin two-sided triangle leaning out from the root.
			for (int i = 0; i < 6; i++) {
				// Each blade leans out 0.08–0.22 in a random direction. Its tip reaches 60–100% of
				// the tuft height and its base is 0.03 wide.
				float angle = R(r, 0, 2 * Mathf.PI);
				Vector3 reach = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * R(r, 0.08f, 0.22f);
				Vector3 side = new Vector3(-Mathf.Sin(angle), 0, Mathf.Cos(angle)) * 0.015f;
				Vector3 tip = root + Vector3.up * height * R(r, 0.6f, 1f) + reach;
				Vector3 left = root - side, right = root + side;
				Vector3 normal = Vector3.Cross(right - left, tip - left).normalized;
				m.Triangle(left, right, tip, normal, right - left);
				// The same blade again with reversed winding and normal, so it shows from both
				// sides.
				m.Triangle(right, left, tip, -normal, left - right);
			}
		}

		/// <summary>The wall's line flattened to the ground plane, with per-segment normals and mitred corners.</summary>
		private sealed class Path {
			/// <summary>
			/// Cumulative run length at each kept point.
			/// </summary>
			private readonly float[] at;
			/// <summary>
			/// Per-point offset direction; faces offset along it stay parallel to each segment.
			/// </summary>
			private readonly Vector3[] miter;
			private readonly Vector3[] normals;
			public readonly float Length;
			private readonly float shift;
			private readonly List<Vector3> points = new List<Vector3>();

			public Path(List<Vector3> line, Vector3 outwardHint, float shift = 0f) {
				this.shift = shift;
				foreach (Vector3 p in line) {
					Vector3 flat = new Vector3(p.x, 0, p.z);
					// Repeated points would give a segment with no direction.
					if (points.Count != 0 && (flat - points[points.Count - 1]).sqrMagnitude <= 0.0001f) continue;
					points.Add(flat);
				}
				at = new float[points.Count];
				for (int i = 1; i < points.Count; i++) at[i] = at[i - 1] + Vector3.Distance(points[i - 1], points[i]);
				Length = points.Count <= 1 ? 0f : at[at.Length - 1];
				// Always at least one entry, even for a one-point line.
				normals = new Vector3[Math.Max(1, points.Count - 1)];
				miter = new Vector3[points.Count];
				// Fewer than two points leaves normals and mitres at zero, and Valid is false.
				if (points.Count < 2) return;
				// The whole line uses one side sign, taken from the first segment. A line along +x
				// gets up × dir = (0, 0, −1), which flips if the hint points toward +z.
				float side = Vector3.Dot(Vector3.Cross(Vector3.up, (points[1] - points[0]).normalized), outwardHint) >= 0 ? 1f : -1f;
				for (int i = 0; i + 1 < points.Count; i++) normals[i] = Vector3.Cross(Vector3.up, (points[i + 1] - points[i]).normalized) * side;
				for (int i = 0; i < points.Count; i++) {
					if (i == 0 || i == points.Count - 1) {
						miter[i] = normals[Math.Min(i, normals.Length - 1)];
					} else {
						Vector3 bisector = (normals[i - 1] + normals[i]).normalized;
						// Mitre length is 1/cos of the half turn: about 1.414 at a 90° corner, and
						// capped at 2 once the dot product drops below 0.5.
						miter[i] = bisector / Mathf.Max(0.5f, Vector3.Dot(bisector, normals[i]));
					}
				}
			}
			public bool Valid { get { return points.Count >= 2 && Length > 0.1f; } }

			/// <summary>
			/// Linear scan, clamped to [0, Length], returning the segment and the fraction along
			/// it. For at = [0, 2, 5] and u = 3 it gives segment 1 at t = 1/3.
			/// </summary>
			private (int, float) Locate(float u) {
				u = Mathf.Clamp(u, 0, Length);
				int i = 0;
				while (i + 2 < points.Count && at[i + 1] < u) i++;
				float segment = at[i + 1] - at[i];
				return (i, segment > 1e-5f ? (u - at[i]) / segment : 0f);
			}
			/// <summary>The point at run <paramref name="u"/>, pushed <paramref name="depth"/> out along the mitre, at height <paramref name="y"/>.</summary>
			public Vector3 Point(float u, float depth, float y) {
				var (i, t) = Locate(u);
				// Shift is added to every depth, so the whole wall moves off its line.
				Vector3 p = Vector3.Lerp(points[i], points[i + 1], t) + Vector3.Lerp(miter[i], miter[i + 1], t) * (depth + shift);
				p.y = y;
				return p;
			}
			public Vector3 Along(float u) {
				int i = Locate(u).Item1;
				return (points[i + 1] - points[i]).normalized;
			}
			/// <summary>
			/// The segment's own normal, not the mitre.
			/// </summary>
			public Vector3 Normal(float u) {
				return normals[Locate(u).Item1];
			}
		}

		/// <summary>
		/// The wall's outside surface, walked as one loop: rounded end, front face, rounded end, back face
		/// and back to the start. Positions on it are measured by arc length and height.
		/// </summary>
		private sealed class WallSurface {
			/// <summary>
			/// Parallel lists with one entry per sample: the flat point, outward normal, direction
			/// to the crest axis, arc length, run along the path, and side (0 front, 1 back).
			/// </summary>
			private readonly List<Vector3> points;
			private readonly List<Vector3> outward;
			private readonly List<Vector3> toAxis;
			private readonly List<float> arc;
			private readonly List<float> run;
			private readonly List<float> side;
			private readonly Func<float, float> crest;
			private readonly Func<float, float> frontGround;
			private readonly Func<float, float> backGround;
			public readonly float Radius;
			public readonly float Perimeter;

			public WallSurface(Path path, float thickness, Func<float, float> crest, Func<float, float> frontGround, Func<float, float> backGround) {
				points = new List<Vector3>();
				outward = new List<Vector3>();
				toAxis = new List<Vector3>();
				arc = new List<float>();
				run = new List<float>();
				side = new List<float>();
				this.crest = crest;
				this.frontGround = frontGround;
				this.backGround = backGround;
				Radius = thickness / 2;

				void Add(Vector3 point, Vector3 normal, Vector3 axis, float at, float sideValue) {
					point.y = 0;
					// Y is flattened, so arc counts horizontal distance only.
					if (points.Count > 0) arc.Add(arc[arc.Count - 1] + Vector3.Distance(points[points.Count - 1], point));
					else arc.Add(0f);
					points.Add(point);
					outward.Add(normal);
					toAxis.Add(axis);
					run.Add(at);
					side.Add(sideValue);
				}
				// Half-circle steps round an end, from one face's side to the other's.
				void Cap(float at, float sign, int from, int to) {
					Vector3 centre = path.Point(at, -Radius, 0f);
					centre.y = 0;
					Vector3 normal = path.Normal(at), along = path.Along(at) * sign;
					int step = to >= from ? 1 : -1;
					for (int k = from; k != to + step; k += step) {
						float angle = Mathf.PI * k / 12f;
						Vector3 dir = normal * Mathf.Cos(angle) + along * Mathf.Sin(angle);
						Add(centre + dir * Radius, dir, -dir, at, k / 12f);
					}
				}

				float length = path.Length;
				// At most 0.05 between samples, with at least two; a length of 1 gives 20 steps.
				int steps = Mathf.Max(2, Mathf.CeilToInt(length / 0.05f));
				// The loop starts at the tip of the start end and turns to the front. It then runs
				// along the front, round the far end, back along the back face (depth −2R), and
				// finishes at the start tip.
				Cap(0f, -1f, 6, 0);
				for (int i = 0; i <= steps; i++) {
					float t = length * i / steps;
					Add(path.Point(t, 0f, 0f), path.Normal(t), -path.Normal(t), t, 0f);
				}
				Cap(length, 1f, 0, 12);
				for (int i = steps; i >= 0; i--) {
					float t = length * i / steps;
					Add(path.Point(t, -2f * Radius, 0f), -path.Normal(t), path.Normal(t), t, 1f);
				}
				Cap(0f, -1f, 12, 6);
				// Where caps meet faces, consecutive samples repeat a point, which gives
				// zero-length arc steps.
				Perimeter = arc[arc.Count - 1];
			}

			/// <summary>
			/// Binary search for the last sample with arc ≤ a, always leaving i + 1 valid. Values
			/// beyond either end land on the first or last step.
			/// </summary>
			private int Locate(float a) {
				int lo = 0, hi = arc.Count - 1;
				while (hi - lo > 1) {
					int mid = (lo + hi) / 2;
					if (arc[mid] <= a) lo = mid;
					else hi = mid;
				}
				return lo;
			}
			private float Fraction(int i, float a) {
				// Zero-length steps return 0 instead of dividing by zero.
				return arc[i + 1] > arc[i] ? Mathf.Clamp01((a - arc[i]) / (arc[i + 1] - arc[i])) : 0f;
			}
			/// <summary>Ground height under arc length <paramref name="a"/>, blended between the front and back ground round the ends.</summary>
			public float Ground(float a) {
				int i = Locate(a);
				float t = Fraction(i, a);
				float along = Mathf.Lerp(run[i], run[i + 1], t);
				float back = Mathf.Lerp(side[i], side[i + 1], t);
				// At an end's tip side is 0.5, so the ground there is the average of front and
				// back.
				return Mathf.Lerp(frontGround(along), backGround(along), back);
			}
			/// <summary>Height where the straight side turns into the rounded crest.</summary>
			public float Shoulder(float a) {
				int i = Locate(a);
				return crest(Mathf.Lerp(run[i], run[i + 1], Fraction(i, a))) - Radius;
			}
			public float Top(float a) {
				// Arc height of the crest's peak; the quarter circle adds Radius × π/2 above the
				// shoulder.
				return Shoulder(a) + Radius * Mathf.PI / 2;
			}
			/// <summary>
			/// The point at arc length <paramref name="a"/> and height <paramref name="y"/> (measured along the
			/// surface above the shoulder), with its outward normal.
			/// </summary>
			public (Vector3, Vector3) At(float a, float y) {
				int i = Locate(a);
				float t = Fraction(i, a);
				Vector3 p = Vector3.Lerp(points[i], points[i + 1], t);
				Vector3 normal = Vector3.Lerp(outward[i], outward[i + 1], t).normalized;
				Vector3 inward = Vector3.Lerp(toAxis[i], toAxis[i + 1], t).normalized;
				float shoulder = crest(Mathf.Lerp(run[i], run[i + 1], t)) - Radius;
				// Below the shoulder, height is plain vertical height.
				if (y <= shoulder) {
					p.y = y;
					return (p, normal);
				}
				// Above the shoulder, y is arc length. With R = 0.2 and y = shoulder + 0.314 the
				// angle is π/2, so the point moves 0.2 inward and rises to shoulder + 0.2, which
				// is the crest. Greater y stays there.
				float angle = Mathf.Min((y - shoulder) / Radius, Mathf.PI / 2);
				Vector3 q = p + inward * (Radius * (1 - Mathf.Cos(angle)));
				q.y = shoulder + Radius * Mathf.Sin(angle);
				return (q, (normal * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle)).normalized);
			}
		}
	}
}
