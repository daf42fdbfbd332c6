/*
 * Keeps a static registry of stump seats keyed by trunk, and a list of plants waiting for each
 * trunk. Set reads a stump's frame and its baked surface entry, builds a Seat through Build,
 * registers it and hands it to the waiting plants. Wait and Unwait keep that list, and Forget
 * drops a stump's seat. Build samples the baked outline per world direction and band, and
 * Seat.Side later reads those samples, or the bark surface, to place a point and normal on the
 * stump's side.
 */
using System.Collections.Generic;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using VegetationSpecies = Torlavex.Vegetation.VegetationSpecies;

namespace Torlavex.Live {
	public static class StumpSeats {
		private const int Directions = 8;
		private const int Bands = 4;

		/// <summary>
		/// Holds at most one seat per trunk; a later Set for the same trunk replaces it, even from
		/// another stump.
		/// </summary>
		private static readonly Dictionary<string, Seat> ByTrunk = new Dictionary<string, Seat>();
		private static readonly Dictionary<string, List<PlantVisual>> Waiting = new Dictionary<string, List<PlantVisual>>();

		// The seat built on a trunk's stump, keyed by that trunk.
		public static bool Find(string trunk, out Seat seat) { seat = null; return trunk != null && ByTrunk.TryGetValue(trunk, out seat); }

		/// <summary>
		/// The same plant is listed only once however often it waits; a null trunk would throw from
		/// the dictionary.
		/// </summary>
		public static void Wait(string trunk, PlantVisual plant) {
			List<PlantVisual> list;
			if (!Waiting.TryGetValue(trunk, out list)) Waiting[trunk] = list = new List<PlantVisual>();
			if (!list.Contains(plant)) list.Add(plant);
		}

		// Builds the seat on a trunk's stump and hands it to every plant waiting for it.
		public static void Set(string trunk, PlantVisual stump) {
			int species, stage;
			Matrix4x4 laid;
			// A stump that cannot report its frame gets no seat, and any earlier seat for the
			// trunk stays.
			if (!stump.StumpFrame(out species, out stage, out laid)) return;

			var entry = StumpSurfaces.Get(stump.BakedSpecies.key, species, stage);
			var table = entry != null ? entry.table : null;
			if (table == null || table.Length == 0) return;
			// An unseated stump is dropped onto the drawn ground; the height difference from laid
			// becomes Shift below.
			Matrix4x4 matrix = stump.Seated ? laid : DrawnGround.Seat(laid, out _);

			var top = matrix.MultiplyPoint3x4(new Vector3(entry.seatX, 0f, entry.seatZ));
			top.y = matrix.m13 + stump.StumpHeight;
			// Remade only if the stump has truly moved, so a relight stays standing
			// exactly where it was cut and all the plants on it come with it.
			if (ByTrunk.TryGetValue(trunk, out var cur) && cur.stump == stump && cur.Top == top) return;

			// The bark variant is taken only when species and stage index into the baked variants;
			// otherwise the seat gets no bark surface.
			VegetationSpecies.Stage variant = stump.BakedSpecies.variants is { } v && species < v.Count && stage < v[species].stages.Count ? v[species].stages[stage] : null;
			var built = Build(entry, matrix, stump.StumpHeight, variant?.barkShell, variant?.barkMesh);
			built.Shift = matrix.m13 - laid.m13; // between the two columns' floors
			built.stump = stump;
			built.trunk = trunk;
			ByTrunk[trunk] = built;
			stump.OwnSeat = built;

			if (Waiting.TryGetValue(trunk, out var list)) {
				// Plants stay listed after taking the seat, so a rebuilt seat for this trunk
				// reaches them again; only those whose Root is null are dropped.
				foreach (var plant in list) plant.TakeSeat(built);
				list.RemoveAll(plant => plant.Root == null);
			}
		}

		// One stump's whole seat from a baked surface `entry` laid where
		// `matrix` puts it. `height` is its height above the seed. The outer
		// outline comes from the rim where its entry keeps one.
		// `shell` and `mesh`, when given, carry the wood's own surface.
		public static Seat Build(StumpSurfaces.Entry entry, Matrix4x4 matrix, float height, BarkShell shell = null, BarkMesh mesh = null) {
			var table = entry.table;
			// An empty rim counts as none, so Outer falls back to the table's curves.
			var rim = entry.rim != null && entry.rim.Length > 0 ? entry.rim : null;
			var top = matrix.MultiplyPoint3x4(new Vector3(entry.seatX, 0f, entry.seatZ));
			top.y = matrix.m13 + height;
			// Radii and reaches are scaled by the x scale alone.
			var scale = matrix.lossyScale.x;
			var seat = new Seat { Top = top, Radius = entry.seatRadius * scale, Height = height };

			var along = matrix.MultiplyVector(Vector3.right);
			// crop is the yaw of the local x axis in world XZ; it turns world directions into
			// local table directions.
			var crop = Mathf.Atan2(along.z, along.x);
			const int rows = 10;
			for (var i = 0; i < Directions; i++) {
				// Example: crop = π/4 and i = 0 give (0 − π/4)/2π = −0.125, wrapped to 0.875,
				// times 8 is spot 7, so world direction 0 reads local direction 7 with share 0.
				// The double modulo keeps negative turns in [0, 1).
				float spot = ((2f * Mathf.PI * i / Directions - crop) / (2f * Mathf.PI) % 1f + 1f) % 1f * Directions;
				int low = (int)spot % Directions, high = (low + 1) % Directions;
				float share = spot - Mathf.Floor(spot);
				seat.Reach[i] = new Vector4(Curve(0), Curve(1), Curve(2), Curve(3));
				seat.Outer[i] = new Vector4(Outer(0), Outer(1), Outer(2), Outer(3));
				seat.Most = Mathf.Max(seat.Most, Mathf.Max(Mathf.Max(seat.Outer[i].x, seat.Outer[i].y), Mathf.Max(seat.Outer[i].z, seat.Outer[i].w)));
				continue;

				// Each band holds rows floats in table: the middle's x and z, then one reach per
				// local direction from offset 2.
				float Curve(int band) => Mathf.Lerp(table[band * rows + 2 + low], table[band * rows + 2 + high], share) * scale;
				// The rim holds Directions values per band.
				float Outer(int band) => rim != null ? Mathf.Lerp(rim[band * Directions + low], rim[band * Directions + high], share) * scale : Curve(band);
			}

			for (var b = 0; b < Bands; b++) {
				seat.MiddleX[b] = Middle(b).x;
				seat.MiddleZ[b] = Middle(b).z;
			}

			// MiddleMost is how far the farthest band middle lies from the seat point, in world
			// units.
			for (var b = 0; b < Bands; b++) seat.MiddleMost = Mathf.Max(seat.MiddleMost, Middle(b).magnitude);

			// Each band's middle, relative to the seat point, in world directions.
			Vector3 Middle(int h) => matrix.MultiplyVector(new Vector3(table[h * rows] - entry.seatX, 0f, table[h * rows + 1] - entry.seatZ));

			// Where the stump kept its wood, the wood's surface is used, stretched
			// up the grain so that the cut sits at `height`.
			if (shell != null && shell.Usable) {
				var basis = matrix;
				if (entry.cut > 0f && matrix.lossyScale.y > 0f) {
					// Example: height 0.9, cut 0.5 and y scale 1 give by = 1.8, so the local cut
					// lands 0.9 up; a zero cut or y scale leaves the matrix unstretched.
					var by = height / (entry.cut * matrix.lossyScale.y);
					basis.m01 *= by; basis.m11 *= by; basis.m21 *= by;
				}
				seat.Bark = new BarkSurface(shell, mesh, basis);
			}

			return seat;
		}

		public static void Forget(PlantVisual stump) {
			var made = stump.OwnSeat;
			// Removes the entry only while it is still this stump's seat, so a seat a newer stump
			// built for the trunk survives; OwnSeat stays set.
			if (made != null && ByTrunk.TryGetValue(made.trunk, out var cur) && cur == made) ByTrunk.Remove(made.trunk);
		}

		public static void Unwait(string trunk, PlantVisual plant) {
			if (trunk != null && Waiting.TryGetValue(trunk, out var list)) list.Remove(plant);
		}

		// A stump's seat: its top, and its outline in four bands at eight directions.
		public sealed class Seat {
			public readonly Vector4[] Reach = new Vector4[Directions];
			public readonly Vector4[] Outer = new Vector4[Directions];
			public Vector3 Top;
			/// <summary>
			/// Zero when the stump was already seated.
			/// </summary>
			public float Shift;
			public float Radius, Height;
			public Vector4 MiddleX, MiddleZ;
			public float Most, MiddleMost;
			public BarkSurface Bark;

			// The top without the shift between the two columns' floors.
			public Vector3 ExactTop => Top - Vector3.up * Shift;

			internal PlantVisual stump;
			internal string trunk;

			// Anywhere on the lateral, by the height up the grain; falling back to the
			// curves' own stretch where there is no wood to carry the column down it.
			public void Side(float yaw, float share, out Vector3 point, out Vector3 normal) {
				// share runs from 0 at the base to 1 at the cut, so the bark is asked at share ×
				// Height up the grain.
				if (Bark.Ok && Bark.Spot(yaw, share * Height, out point, out normal)) return;

				var heights = StumpSurfaces.Heights;
				// Heights fall band by band; the loop stops at the second last so band + 1 stays
				// valid.
				var band = 0; while (band < heights.Length - 2 && share < heights[band + 1]) band++;
				var t = Mathf.Clamp01((heights[band] - share) / (heights[band] - heights[band + 1]));

				// yaw 0 gives angle 90°, at = 2, so directions 2 and 3 are read with f = 0.
				var angle = (90f - yaw) * Mathf.Deg2Rad;
				float at = Mathf.Repeat(angle / (2f * Mathf.PI), 1f) * Directions;
				int a = (int)at % Directions, b = (a + 1) % Directions;
				var f = at - Mathf.Floor(at);
				var reach = Mathf.Lerp(Mathf.Lerp(Outer[a][band], Outer[b][band], f), Mathf.Lerp(Outer[a][band + 1], Outer[b][band + 1], f), t);

				var on = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
				// share 1 puts the point at Top's height, share 0 one Height below it.
				point = new Vector3(Top.x + Mathf.Lerp(MiddleX[band], MiddleX[band + 1], t) + on.x * reach, Top.y - Height * (1f - share), Top.z + Mathf.Lerp(MiddleZ[band], MiddleZ[band + 1], t) + on.z * reach);

				var rise = Height * (heights[band] - heights[band + 1]);
				// The normal tilts up by how much wider the lower band is over their vertical gap;
				// bands closer than 1e-3 give a flat outward normal.
				normal = (on + Vector3.up * (rise > 1e-3f ? (Mathf.Lerp(Outer[a][band + 1], Outer[b][band + 1], f) - Mathf.Lerp(Outer[a][band], Outer[b][band], f)) / rise : 0f)).normalized;
			}
		}
	}
}
