/*
 * Collects the trunk circles of every loaded hex and lays them out as a cell grid in compute
 * buffers, together with a per-entry litter value, for the grass shaders. Set stores a copy of
 * each hex's trunks, marks the grid dirty and widens the changed area. Upload is called from Bind
 * and at startup. It first finishes any worker build, then, if the grid is dirty, rebuilds inline
 * or hands a snapshot to a worker. Build counts each trunk into every cell its extent covers and
 * fills the cell slices. Apply, on the main thread, publishes the arrays, grows the buffers, sets
 * the shader globals and raises Changed with the area that changed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Ground
{
	// Every trunk of every loaded hex, on the ground: the grass passes test only the circles
	// in the cell of the blade they are drawing.
	//
	// Held per hex, and rebuilt only when a hex's trunks change rather than every frame.
	public static class TrunkGrid
	{
		// Cell edge in world units.
		const float Cell = 8;

		// A circle's reach past its radius, so a blade standing at its edge still finds it.
		const float Reach = 1.2f;

		/// <summary>
		/// Multiplies a trunk's crown scale, its w, when Extent compares the crown against the
		/// bark.
		/// </summary>
		public const float CrownReach = 1.15f;

		/// <summary>
		/// Both dictionaries always hold the same hexes, because Set and Clear change them
		/// together, so Upload can index litterByHex by any hex key in byHex.
		/// </summary>
		static readonly Dictionary<string, Vector4[]> byHex = new Dictionary<string, Vector4[]>();
		static readonly Dictionary<string, Litter[]> litterByHex = new Dictionary<string, Litter[]>();
		static Vector4 grid = new Vector4(0, 0, Cell, 0);
		static int rows;
		// Packed entries in the live buffers.
		static int cellEntries;
		/// <summary>
		/// Starts true so the first Upload always builds.
		/// </summary>
		static bool dirty = true;

		// The live buffers and the arrays they were filled from, kept to be reused by the next rebuild.
		static ComputeBuffer cells, circles, litters;
		static Vector4[] list = new Vector4[0];
		static Vector4[] data = new Vector4[1];
		static Litter[] litterList = new Litter[0];
		static Litter[] litterData = new Litter[1];
		static uint[] ranges = new uint[0];
		static uint[] filled = new uint[0];
		static readonly List<(Vector4[] trunks, Litter[] litter)> inlineHexes = new List<(Vector4[], Litter[])>();
		static readonly Built inlineBuilt = new Built();
		public static int Rebuilds {get; private set;}

		/// <summary>
		/// Returns copies of only the occupied prefix, so callers cannot change the arrays the next
		/// rebuild reuses.
		/// </summary>
		public static (Vector4 grid, uint[] ranges, Vector4[] list) Layout() {var l = new Vector4[cellEntries]; Array.Copy(data, l, cellEntries); return (grid, (uint[])ranges.Clone(), l);}
		public static Litter[] LitterLayout() {var l = new Litter[cellEntries]; Array.Copy(litterData, l, cellEntries); return l;}

		// A hex's trunk circles, as (x, y, radius, crown scale), with one litter per trunk or none.
		// A hex with no trunks holds none rather than an empty entry.
		public static void Set(string hex, IReadOnlyList<Vector4> trunks, IReadOnlyList<Litter> litter = null)
		{
			// The old arrays are read before anything is replaced, so Touch can mark the area the
			// old trunks covered.
			byHex.TryGetValue(hex, out var old);
			litterByHex.TryGetValue(hex, out var oldLitter);
			if (trunks == null || trunks.Count == 0) {
				// The hex's old trunks leave the grid, and their area changes.
				litterByHex.Remove(hex);
				// Only a hex that was actually held marks the grid dirty.
				if (byHex.Remove(hex)) {dirty = true; Touch(old);}
				return;
			}
			// Mismatched litter is rejected before any state changes.
			if (litter != null && litter.Count != trunks.Count) throw new ArgumentException($"TrunkGrid.Set: {litter.Count} litters for {trunks.Count} trunks in hex {hex}; give one per trunk, or none.");
			// Same trunks and litter as already held: nothing to rebuild.
			if (Same(old, trunks) && SameLitter(oldLitter, litter, trunks.Count)) return;
			var cell = new Vector4[trunks.Count];
			var litters = new Litter[trunks.Count];
			// The trunks are copied, so later changes to the caller's list do not reach the grid.
			// Missing litter becomes default values.
			for (int i = 0; i < cell.Length; i++) {var t = trunks[i]; cell[i] = t; litters[i] = litter != null ? litter[i] : default;}
			byHex[hex] = cell;
			litterByHex[hex] = litters;
			dirty = true;
			// Both the old trunks' area and the new ones' changed.
			Touch(old); Touch(cell);
		}

		static bool Same(Vector4[] known, IReadOnlyList<Vector4> trunks)
		{
			if (known == null || known.Length != trunks.Count) return false;
			for (int i = 0; i < known.Length; i++) if (known[i] != trunks[i]) return false;
			return true;
		}

		static bool SameLitter(Litter[] known, IReadOnlyList<Litter> litter, int count)
		{
			if (known == null || known.Length != count) return false;
			// A null litter list compares as all defaults, which matches what Set stores for it.
			for (int i = 0; i < count; i++) if (!known[i].Equals(litter != null ? litter[i] : default)) return false;
			return true;
		}

		// Forgets every hex's trunks; the next Upload rebuilds and reports everything changed.
		public static void Clear() {byHex.Clear(); litterByHex.Clear(); dirty = true; touchedAll = true; building = null;}

		// Raised after a rebuild with the changed area in world coordinates, or null when
		// everything changed.
		public static event Action<Rect?> Changed;

		static void Touch(Vector4[] trunks)
		{
			if (trunks == null) return;
			// Trunks are stored with y, and the grid uses -y, so the rectangle's y axis is the
			// grid's z. Each trunk's extent square is merged into the running union.
			foreach (var c in trunks) {float e = Extent(c); var area = Rect.MinMaxRect(c.x - e, -c.y - e, c.x + e, -c.y + e); touched = touched is Rect t ? Rect.MinMaxRect(Mathf.Min(t.xMin, area.xMin), Mathf.Min(t.yMin, area.yMin), Mathf.Max(t.xMax, area.xMax), Mathf.Max(t.yMax, area.yMax)) : area;}
		}

		// The area changed since the last rebuild, or everything.
		static Rect? touched;
		static bool touchedAll;

		// When it returns true, rebuilds after the first run on a worker thread.
		public static Func<bool> Spread;
		// True while a trunk rebuild runs off the main thread.
		public static bool Pending => building != null;
		public static void Upload()
		{
			// Past quitting the buffers are released; nothing more is built.
			if (GpuAllocation.Quitting) return;
			if (building != null) {
				// The worker result is checked once per call; nothing rebuilds while it runs.
				if (!building.IsCompleted) return; // settles next frame
				var done = building; building = null;
				// A worker failure is rethrown here on the main thread.
				if (done.Exception != null) throw done.Exception.GetBaseException();
				// After applying, the code falls through, so trunks set during the worker build
				// start the next rebuild.
				using var t = PerfMarkers.TrunkUpload.Auto(); Apply(done.Result);
			}
			// A null cells buffer forces a build even when nothing is dirty.
			if (!dirty && cells != null) return;
			dirty = false;
			// The area the changed trunks disturbed, consumed by this rebuild.
			var area = touched; var all = touchedAll;
			// The changed area is taken now, so trunks set after this point are counted in the
			// next rebuild.
			touched = null; touchedAll = false;
			// The first build always runs inline, so the buffers exist before anything binds them.
			if (cells != null && Spread?.Invoke() == true && Workers.Available) {StartBuild(area, all); return;}
			using var m = PerfMarkers.TrunkUpload.Auto();
			// The inline path reuses its own list and arrays; the worker gets fresh ones.
			inlineHexes.Clear();
			foreach (var (hex, trunks) in byHex) inlineHexes.Add((trunks, litterByHex[hex]));
			// The live arrays are handed in, so Build grows or clears them in place and Apply
			// stores them back.
			inlineBuilt.list = list; inlineBuilt.data = data; inlineBuilt.ranges = ranges; inlineBuilt.filled = filled;
			inlineBuilt.litterList = litterList; inlineBuilt.litterData = litterData;
			inlineBuilt.touched = area; inlineBuilt.touchedAll = all;
			Apply(Build(inlineHexes, inlineBuilt));
		}

		// Captures the trunks now rather than reading the shared dictionary from the worker
		// while it builds — no locks, and the snapshot is what the build means.
		static void StartBuild(Rect? area, bool all)
		{
			var hexes = new List<(Vector4[] trunks, Litter[] litter)>(byHex.Count);
			// Set always swaps in new arrays rather than editing old ones, so holding the current
			// array references is enough for the snapshot.
			foreach (var (hex, trunks) in byHex) hexes.Add((trunks, litterByHex[hex]));
			// The fresh arrays start empty or at one element, so Build grows them to fit.
			building = Workers.Run(() => Build(hexes, new Built {list = new Vector4[0], data = new Vector4[1], litterList = new Litter[0], litterData = new Litter[1],
				ranges = new uint[0], filled = new uint[0], touched = area, touchedAll = all}));
		}
		static Task<Built> building;

		// Mutates only what it was handed: Apply publishes, so the worker's run touches none
		// of the live state.
		static Built Build(List<(Vector4[] trunks, Litter[] litter)> hexes, Built into)
		{
			int count = 0;
			// The total trunk count sizes the flat list.
			foreach (var (trunks, _) in hexes) count += trunks.Length;
			// Growth keeps capacity between calls.
			var list = into.list;
			// Powers of two leave spare room, so small changes reuse the same array.
			if (list.Length < count) list = new Vector4[Mathf.NextPowerOfTwo(count)];
			var litterList = into.litterList;
			if (litterList.Length < count) litterList = new Litter[Mathf.NextPowerOfTwo(count)];
			count = 0;
			foreach (var (trunks, litter) in hexes)
				for (int i = 0; i < trunks.Length; i++) {var t = trunks[i]; litterList[count] = litter[i]; list[count++] = new Vector4(t.x, -t.y, t.z, t.w);}
			// The grid covers every trunk's reach, bark or crown.
			float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
			// Example: a trunk at (0, 0) with radius 0.3 and crown 2 has an extent of max(1.5,
			// 2.3) = 2.3. That gives minX -2.3, maxX 2.3 and columns ceil(4.6/8)+1 = 2.
			for (int i = 0; i < count; i++) {
				var t = list[i]; float e = Extent(t);
				minX = Mathf.Min(minX, t.x - e); maxX = Mathf.Max(maxX, t.x + e);
				minZ = Mathf.Min(minZ, t.y - e); maxZ = Mathf.Max(maxZ, t.y + e);
			}
			// No trunks still yields a grid of at least one cell.
			if (count == 0) {minX = minZ = 0; maxX = maxZ = Cell;}
			int columns = Mathf.CeilToInt((maxX - minX) / Cell) + 1;
			int rows = Mathf.CeilToInt((maxZ - minZ) / Cell) + 1;
			var cellCount = columns * rows;
			// Reused while the cell count is unchanged; cleared when reused, or this call's
			// counts would add to the last one's.
			var ranges = into.ranges;
			if (ranges.Length != cellCount * 2) ranges = new uint[cellCount * 2];
			else Array.Clear(ranges, 0, ranges.Length);
			int entryCount = 0;
			for (int t = 0; t < count; t++) {
				Span(list[t], minX, minZ, columns, out int lox, out int hix, out int loz, out int hiz);
				// Odd slots of ranges hold each cell's entry count; a trunk is counted once per
				// cell it covers.
				for (int gz = loz; gz <= hiz; gz++) for (int gx = lox; gx <= hix; gx++) {ranges[(gz * columns + gx) * 2 + 1]++; entryCount++;}
			}
			// Prefix sums, then each cell's slice of the entries' array.
			uint start = 0;
			// Even slots receive the exclusive prefix sum, which is each cell's start in data.
			for (int c = 0; c < cellCount; c++) {ranges[c * 2] = start; start += ranges[c * 2 + 1];}
			var data = into.data;
			var litterData = into.litterData;
			var filled = into.filled;
			if (data.Length < Math.Max(1, entryCount)) data = new Vector4[Mathf.NextPowerOfTwo(Math.Max(1, entryCount))];
			if (litterData.Length < Math.Max(1, entryCount)) litterData = new Litter[Mathf.NextPowerOfTwo(Math.Max(1, entryCount))];
			if (filled.Length < cellCount) filled = new uint[Mathf.NextPowerOfTwo(cellCount)];
			// filled serves as a per-cell write cursor and must start at zero for every cell used.
			Array.Clear(filled, 0, cellCount);
			for (int t = 0; t < count; t++) {
				Span(list[t], minX, minZ, columns, out int lox, out int hix, out int loz, out int hiz);
				for (int gz = loz; gz <= hiz; gz++) for (int gx = lox; gx <= hix; gx++) {
					int c = gz * columns + gx;
					// In the example trunk, only cell (0, 0) is covered, so its single entry lands
					// at start 0.
					uint at = ranges[c * 2] + filled[c]++;
					data[at] = list[t];
					litterData[at] = litterList[t];
				}
			}
			// With no entries, the single element that gets uploaded is zeroed.
			if (entryCount == 0) {data[0] = Vector4.zero; litterData[0] = default;}
			// Every array is handed back, grown or not, so Apply and the next build keep the
			// larger capacity.
			into.list = list; into.data = data; into.ranges = ranges; into.filled = filled; into.litterList = litterList; into.litterData = litterData; into.entries = entryCount;
			into.count = count; into.columns = columns; into.rows = rows; into.minX = minX; into.minZ = minZ;
			return into;

			// The cells a trunk's reach covers, clamped to the grid.
			void Span(Vector4 trunk, float originX, float originZ, int width, out int x0, out int x1, out int z0, out int z1)
			{
				// Inside Span, rows is the build's own local value, not the published static.
				float reach = Extent(trunk);
				x0 = Mathf.Max(0, Mathf.FloorToInt((trunk.x - reach - originX) / Cell));
				x1 = Mathf.Min(width - 1, Mathf.FloorToInt((trunk.x + reach - originX) / Cell));
				z0 = Mathf.Max(0, Mathf.FloorToInt((trunk.y - reach - originZ) / Cell));
				// Clamping keeps the indexes inside the grid even when rounding pushes a reach
				// past the bounds.
				z1 = Mathf.Min(rows - 1, Mathf.FloorToInt((trunk.y + reach - originZ) / Cell));
			}
		}

		// Main thread: publishes a build, growing the buffers when they are too small.
		static void Apply(Built built)
		{
			var previousGrid = grid;
			var previousRows = rows;
			list = built.list; data = built.data; ranges = built.ranges; filled = built.filled;
			litterList = built.litterList; litterData = built.litterData;
			rows = built.rows;
			int cellCount = built.columns * built.rows;
			int entries = built.entries;
			// Buffers only grow. A smaller grid reuses the larger buffer and uploads just its
			// prefix.
			if (cells == null || cells.count < cellCount) {cells?.Release(); cells = new ComputeBuffer(Mathf.Max(1, cellCount), sizeof(uint) * 2) {name = "Trunk grid cells"};}
			if (circles == null || circles.count < Math.Max(1, entries)) {circles?.Release(); circles = new ComputeBuffer(Mathf.NextPowerOfTwo(Math.Max(1, entries)), sizeof(float) * 4) {name = "Trunk circles"};}
			// Lockstep with the circles: an entry's litter is read at the entry's own position.
			if (litters == null || litters.count < circles.count) {litters?.Release(); litters = new ComputeBuffer(circles.count, sizeof(uint) * 2) {name = "Trunk litter"};}
			// ranges is exactly two uints per cell, so it fills the start of the cell buffer.
			cells.SetData(ranges);
			cellEntries = entries;
			Rebuilds++;
			// Only the occupied prefix is uploaded.
			circles.SetData(data, 0, 0, Math.Max(1, entries));
			litters.SetData(litterData, 0, 0, Math.Max(1, entries));
			// The column count is reported as 0 when there are no trunks.
			grid = new Vector4(built.minX, built.minZ, Cell, built.count > 0 ? built.columns : 0);
			Shader.SetGlobalBuffer(CellsId, cells); Shader.SetGlobalBuffer(CirclesId, circles); Shader.SetGlobalBuffer(LitterId, litters);
			Shader.SetGlobalVector(GridId, grid); Shader.SetGlobalFloat(RowsId, rows);
			var area = built.touched; var all = built.touchedAll;
			if (Changed == null) return;
			// A resized grid changes everything; a same-grid rebuild passes its union.
			if (all || previousGrid != grid || previousRows != rows) {Changed(null); return;}
			if (area is Rect a) {
				// The union widened to the grid's own cell corners.
				float x0 = grid.x + Mathf.Floor((a.xMin - grid.x) / Cell) * Cell, z0 = grid.y + Mathf.Floor((a.yMin - grid.y) / Cell) * Cell;
				float x1 = grid.x + (Mathf.Floor((a.xMax - grid.x) / Cell) + 1) * Cell, z1 = grid.y + (Mathf.Floor((a.yMax - grid.y) / Cell) + 1) * Cell;
				Changed(Rect.MinMaxRect(x0, z0, x1, z1));
			}
		}

		// How far a trunk reaches: its bark or its crown, whichever is wider.
		static float Extent(Vector4 c) {return Mathf.Max(c.z + Reach, c.w * CrownReach);}

		/// <summary>
		/// Two uints match the litter buffer's stride of sizeof(uint)*2.
		/// </summary>
		public struct Litter : IEquatable<Litter>
		{
			public uint leaf, accent;
			public bool Equals(Litter other) {return leaf == other.leaf && accent == other.accent;}
			public override bool Equals(object obj) {return obj is Litter other && Equals(other);}
			/// <summary>
			/// Combines both fields so litters that differ in either field usually hash
			/// differently.
			/// </summary>
			public override int GetHashCode() {return (int)leaf * 31 + (int)accent;}
		}

		// A rebuild's arrays and grid shape, filled on the main thread or a worker.
		sealed class Built
		{
			public Vector4[] list, data;
			public Litter[] litterList, litterData;
			public uint[] ranges, filled;
			public int entries;
			public int count, columns, rows;
			public float minX, minZ;
			public Rect? touched;
			public bool touchedAll;
		}

		// Brings the grid up to date and binds it to a compute kernel.
		public static void Bind(CommandBuffer commands, ComputeShader shader, int kernel)
		{
			// Upload may apply a finished worker build or rebuild inline before the buffers are
			// bound, and it may also start a worker build that lands on a later call.
			Upload();
			commands.SetComputeBufferParam(shader, kernel, CellsId, cells);
			commands.SetComputeBufferParam(shader, kernel, CirclesId, circles);
			commands.SetComputeVectorParam(shader, GridId, grid);
			commands.SetComputeFloatParam(shader, RowsId, rows);
		}

		static readonly int CellsId = Shader.PropertyToID("_TrunkGridCells"), CirclesId = Shader.PropertyToID("_TrunkCircles"), GridId = Shader.PropertyToID("_TrunkGrid"), RowsId = Shader.PropertyToID("_TrunkGridRows");
		static readonly int LitterId = Shader.PropertyToID("_TrunkLitter");

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void BindAtStart()
		{
			// Builds and binds the grid before any trunk is set; a world with no trunks still binds.
			dirty = true;
			// cells is still null here, so this first build always runs inline.
			Upload();
			// Releases the buffers when the player quits.
			GpuAllocation.ReleaseOnQuit(() =>
			{ cells?.Release(); circles?.Release(); litters?.Release();
			  // The fields are nulled so later Release calls do nothing.
			  cells = null; circles = null; litters = null; });
		}
	}
}
