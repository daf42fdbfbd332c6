using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Ground
{
	// The rocks the grass avoids, held as a grid of cells over the ground: every cell lists
	// the circles its reach touches, largest first, as a run of entries with its start and
	// length.  Build uploads the whole field; Update rewrites the circles of rocks that
	// changed without touching the cells.
	//
	// Empty is a shared field with nothing in it, bound as the globals at startup.
	sealed class GrassRocks : IDisposable
	{
		// Cell edge in world units.
		const float Cell = 4f;

		// A live rock's edge the grass avoids: clear of the stone, then a fleck of margin.
		const float EdgeReach = 0.5f;
		/// <summary>
		/// Added to the radius and EdgeReach only when choosing cells, so a rock is listed in a
		/// band of cells wider than the circle it writes.
		/// </summary>
		const float MoveReach = 0.7f;

		public static GrassRocks Empty
		{
			get
			{
				// Dispose nulls cells, so a disposed Empty is rebuilt here rather than handed out
				// with released buffers.
				if (empty != null && empty.cells != null) return empty;
				// A single circle with nothing over it and a single cell holding no entries.
				empty = new GrassRocks {cells = new ComputeBuffer(1, sizeof(uint) * 2), circles = new ComputeBuffer(1, sizeof(float) * 4)};
				// Two zero uints give the single cell a start of 0 and a length of 0.
				empty.cells.SetData(new uint[2]);
				empty.circles.SetData(new Vector4[1]);
				return empty;
			}
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void BindEmptyAtStart()
		{
			Empty.BindGlobals();
			// Empty is never released by Dispose elsewhere; it is freed only at quit.
			GpuAllocation.ReleaseOnQuit(() => {empty?.Dispose();});
		}

		/// <summary>
		/// Prepare fills data and pendingRanges, and Upload consumes them, so the two always run in
		/// this order.
		/// </summary>
		public void Build(RockField field) {Prepare(field); Upload();}

		// The grid's origin, cell edge and column count, as the shader reads them.
		Vector4 grid = new Vector4(0, 0, Cell, 0);

		/// <summary>
		/// Example: one rock at X 10 with radius 1 gets a reach of 2.2, so low is 7.8, high is 12.2
		/// and cols is ceil(4.4/4)+1 = 3. Its span is cells floor(0/4)=0 through floor(4.4/4)=1.
		/// </summary>
		public void Prepare(RockField field)
		{
			var low = float.MaxValue; float lowerZ = float.MaxValue;
			var high = float.MinValue; float upperZ = float.MinValue;
			int measured = field.Count;
			for (int i = 0; i < measured; i++) {
				var ic = field.Rock(i);
				float reach = ic.Radius + EdgeReach + MoveReach;
				low = Mathf.Min(low, ic.X - reach); high = Mathf.Max(high, ic.X + reach);
				// Z is negated here and in Write, so the grid's second axis runs opposite to the
				// rock's Z.
				lowerZ = Mathf.Min(lowerZ, -ic.Z - reach); upperZ = Mathf.Max(upperZ, -ic.Z + reach);
			}
			// With no rocks, one cell's worth of bounds still gives a valid grid of at least one
			// cell.
			if (measured == 0) {low = lowerZ = 0; high = upperZ = Cell;}
			int cols = Mathf.CeilToInt((high - low) / Cell) + 1;
			rows = Mathf.CeilToInt((upperZ - lowerZ) / Cell) + 1;
			var rad = new float[measured];
			var span = new (int lo,int hi,int zLo,int zHi)[measured];
			for (int i = 0; i < measured; i++) {
				var ic = field.Rock(i); rad[i] = ic.Radius;
				float x = ic.X, z = -ic.Z, reach = ic.Radius + EdgeReach + MoveReach;
				span[i] = (Mathf.Max(0, Mathf.FloorToInt((x - reach - low) / Cell)), Mathf.Min(cols - 1, Mathf.FloorToInt((x + reach - low) / Cell)), Mathf.Max(0, Mathf.FloorToInt((z - reach - lowerZ) / Cell)), Mathf.Min(rows - 1, Mathf.FloorToInt((z + reach - lowerZ) / Cell)));
			}
			// count[k+1] counts cell k, so after the prefix sum count[k] is where cell k's entries
			// start and count[k+1] is where they end.
			var count = new int[cols * rows + 1];
			foreach (var s in span) for (int gz = s.zLo; gz <= s.zHi; gz++) for (int gx = s.lo; gx <= s.hi; gx++) count[gz * cols + gx + 1]++;
			for (int k = 1; k < count.Length; k++) count[k] += count[k - 1];
			// cursor is a copy, so count keeps the starts for the ranges built below.
			var bucketed = new int[count[count.Length - 1]]; var cursor = (int[])count.Clone();
			for (int i = 0; i < measured; i++) {var sp = span[i]; for (int gz = sp.zLo; gz <= sp.zHi; gz++) for (int gx = sp.lo; gx <= sp.hi; gx++) bucketed[cursor[gz * cols + gx]++] = i;}
			var rangePairs = new uint[cols * rows * 2];
			// Largest first within each cell, ties by index.
			var size = Comparer<int>.Create((a, b) => {int c = rad[b].CompareTo(rad[a]); return c == 0 ? a.CompareTo(b) : c;});
			for (int k = 0; k < cols * rows; k++) {
				rangePairs[k * 2] = (uint)count[k];
				int n = count[k + 1] - count[k];
				rangePairs[k * 2 + 1] = (uint)n;
				// Sorting each cell's slice in place keeps the slices contiguous. The comparer
				// reads radii by rock index, which makes the order stable for equal radii.
				if (n > 1) Array.Sort(bucketed, count[k], n, size);
			}
			var circles = bucketed; data = new Vector4[Math.Max(1, circles.Length)];
			// Where each rock's entries start, and which entry each of them fills.
			entryStart = new int[measured + 1];
			// Counts how many cells list each rock, then prefix-sums the counts, so rock i owns
			// entries entryStart[i] up to entryStart[i+1].
			foreach (int global in circles) entryStart[global + 1]++;
			for (int i = 0; i < measured; i++) entryStart[i + 1] += entryStart[i];
			entries = new int[circles.Length]; var entryFill = (int[])entryStart.Clone();
			// entries maps each of a rock's slots to the position in the circle array that holds
			// its copy.
			for (int k = 0; k < circles.Length; k++) entries[entryFill[circles[k]]++] = k;
			for (int i = 0; i < measured; i++) Write(field, i);
			pendingRanges = rangePairs; pendingColumns = cols;
			// The column count is reported as 0 when there are no rocks.
			grid = new Vector4(low, lowerZ, Cell, measured > 0 ? cols : 0);
		}

		// Where each rock's entries start, and which circle fills each entry — kept to change
		// one rock's circles without the whole table.
		int[] entryStart, entries;

		public void Upload()
		{
			// The old buffers are released before being replaced, because cell and circle counts
			// can change with each Prepare.
			cells?.Release(); circles?.Release();
			// At least one cell even when no rock exists.
			cells = new ComputeBuffer(Math.Max(1, pendingColumns * rows), sizeof(uint) * 2) {name = "Grass rock cells"};
			circles = new ComputeBuffer(data.Length, sizeof(float) * 4) {name = "Grass rock circles"};
			cells.SetData(pendingRanges);
			circles.SetData(data);
			// The ranges are dropped once uploaded, so every Upload needs a fresh Prepare.
			pendingRanges = null;
		}

		void Write(RockField field, int i)
		{
			var it = field.Rock(i); var home = field.Position(i);
			// Uses field.Position rather than the rock's own X and Z, so a moved rock's circle
			// follows it while its cells stay those chosen at Prepare. A hidden rock writes a
			// radius and top of 0 in every copy.
			var pos = field.Shown(i) ? new Vector4(home.x, -home.y, it.Radius, it.Top) : new Vector4(home.x, -home.y, 0, 0);
			for (int e = entryStart[i]; e < entryStart[i + 1]; e++) data[entries[e]] = pos;
		}

		public void Update(RockField field, List<int> changed) {Write(field, changed); UploadCircles();}

		public void Write(RockField field, List<int> changed)
		{
			// Before the first Prepare there is nothing to patch.
			if (data == null) return;
			foreach (int i in changed) Write(field, i);
		}

		/// <summary>
		/// Only the circle buffer is re-sent; the cell ranges are unchanged by Write.
		/// </summary>
		public void UploadCircles() {if (data != null) circles.SetData(data);}

		public void Bind(CommandBuffer commands, ComputeShader shader, int kernel)
		{
			commands.SetComputeBufferParam(shader, kernel, CellsId, cells);
			commands.SetComputeBufferParam(shader, kernel, CirclesId, circles);
			commands.SetComputeVectorParam(shader, GridId, grid);
			commands.SetComputeFloatParam(shader, RowsId, rows);
			// Sends a zero seed when no RockRenderer is active.
			commands.SetComputeVectorParam(shader, "_GroundSeed", RockRenderer.Active != null ? RockRenderer.GroundSeedVector : Vector4.zero);
		}

		public void BindGlobals()
		{
			Shader.SetGlobalBuffer(CellsId, cells); Shader.SetGlobalBuffer(CirclesId, circles); Shader.SetGlobalVector(GridId, grid); Shader.SetGlobalFloat(RowsId, rows);
		}

		static readonly int CellsId = Shader.PropertyToID("_RockGridCells"), CirclesId = Shader.PropertyToID("_RockGridCircles"), GridId = Shader.PropertyToID("_RockGrid"), RowsId = Shader.PropertyToID("_RockGridRows");

		ComputeBuffer cells, circles; int rows;
		Vector4[] data;
		static GrassRocks empty;

		// The cell ranges awaiting upload.
		uint[] pendingRanges;
		int pendingColumns;

		public void Dispose()
		{
			// empty is not cleared here; the Empty getter notices the null cells and rebuilds.
			cells?.Release(); circles?.Release();
			cells = null; circles = null;
		}
	}
}
