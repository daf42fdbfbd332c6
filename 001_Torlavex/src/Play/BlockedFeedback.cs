/*
 * Draws red hex marks on the ground to show where the player is blocked, using five mesh layers
 * driven from Update. The hover mark and the route-blocker mark are rebuilt only when the cell
 * they point at changes. The nearby scan checks a capped ring of cells a few at a time and swaps
 * in its result only once the whole ring is checked. The flash and the outline fade out by
 * unscaled time, and controller events start them. Attach must create the component, because only
 * Attach sets its fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.World;
using UnityEngine;
using Cell = Torlavex.World.SiteData.Cell;

namespace Torlavex.Play {
/// <summary>Shows where an action is blocked. Hovering a material cell paints the exact
/// hex, and a rejected press wobbles it so the player can see what is in the way.</summary>
public sealed class BlockedFeedback : MonoBehaviour {
	// The hover mark is the material colour at low alpha, the edge at high alpha.
	static readonly Color Red = new Color32(0xff, 0x41, 0x38, 0xff);
	/// <summary>
	/// FlashSeconds also scales the nearby radius and the base of the flash opacity, so changing it
	/// changes those too.
	/// </summary>
	const float HoverAlpha = 0.38f, NearbyAlpha = 0.24f, NearbyEdgeAlpha = 0.7f, FlashSeconds = 0.6f;
	/// <summary>How long a cell is outlined after it is skipped (see FlashOutlines).
	/// Long enough to be noticed, short enough that painting a path over old outlines does
	/// not have to clear them explicitly.</summary>
	public const float OutlineSeconds = 0.5f;
	/// <summary>Bounded per-frame reason scans. Distance ordering keeps the result
	/// growing outward, while a new place or camera key may refine over several frames
	/// without blocking one frame by scanning the full world.</summary>
	const int ChecksPerFrame = 60;
	/// <summary>
	/// With ChecksPerFrame at 60, a full set of 400 candidates takes 7 frames to scan.
	/// </summary>
	const int MaxNearby = 400;

	/// <summary>
	/// All layers share this one builder, and SetMesh clears it before each build.
	/// </summary>
	private readonly MarkMesh markMesh = new MarkMesh();
	SiteBootstrap bootstrap;
	SiteController controller;
	Material material, flashMaterial, outlineMaterial;
	MeshFilter hover, nearby, flash, outline, routeBlocker;
	/// <summary>
	/// Set to Point in Attach, so hex corners follow the ground height.
	/// </summary>
	Func<Vector2, Vector3> onGround;
	/// <summary>
	/// Each key is the state its layer last drew, and null means nothing is shown. pendingKey is
	/// the state the running nearby scan belongs to.
	/// </summary>
	string hoverKey, nearbyKey, pendingKey, routeBlockerKey;
	/// <summary>
	/// candidates, found and cursor are the state of one nearby scan, and a new pendingKey resets
	/// them together.
	/// </summary>
	readonly List<Cell> candidates = new List<Cell>();
	readonly List<string> found = new List<string>();
	int cursor;
	/// <summary>
	/// Starting far in the past means the first Update sees both ages past their limits, so nothing
	/// is drawn.
	/// </summary>
	float flashStart = -10, outlineStart = -10;
	Vector3 flashRight;
	/// <summary>
	/// Skips that arrive within OutlineSeconds of each other add to this list rather than replacing
	/// it.
	/// </summary>
	readonly List<Cell> outlined = new List<Cell>();

	/// <summary>Cells currently carrying the outline, and how many times a flash has
	/// happened since Attach.</summary>
	public IReadOnlyList<Cell> Outlined => outlined;
	public int OutlineFlashes { get; private set; }
	/// <summary>
	/// A copy of found from the last completed scan, so NearbyBlocked never exposes a partial scan.
	/// </summary>
	readonly List<string> shown = new List<string>();

	/// <summary>
	/// Builds the object under the world root and wires every field. The flash and outline layers
	/// get their own material copies because each animates _Opacity separately. Hover, nearby and
	/// route blocker share the base material.
	/// </summary>
	public static BlockedFeedback Attach(SiteBootstrap bootstrap, SiteController controller) {
		var go = new GameObject("Blocked feedback");
		go.transform.SetParent(bootstrap.WorldRoot, false);
		var feedback = go.AddComponent<BlockedFeedback>();
		feedback.bootstrap = bootstrap;
		feedback.controller = controller;
		feedback.onGround = feedback.Point;
		feedback.material = GroundMarks.NewMaterial("Blocked hex") ?? GroundMarks.Fallback(bootstrap.ghostMaterial, "Blocked hex");
		feedback.flashMaterial = new Material(feedback.material) { name = "Blocked flash" };
		feedback.outlineMaterial = new Material(feedback.material) { name = "Skipped outline" };
		feedback.hover = feedback.Layer("Blocked hover", feedback.material);
		feedback.nearby = feedback.Layer("Blocked nearby", feedback.material);
		feedback.flash = feedback.Layer("Blocked flash", feedback.flashMaterial);
		feedback.outline = feedback.Layer("Skipped outline", feedback.outlineMaterial);
		feedback.routeBlocker = feedback.Layer("Route blocker", feedback.material);
		// OnDestroy removes both of these handlers.
		controller.ActionBlocked += feedback.Flash;
		controller.OutlineFlash += feedback.FlashOutlines;
		return feedback;
	}

	MeshFilter Layer(string name, Material layerMaterial) => GroundMarks.Layer(transform, name, layerMaterial);

	/// <summary>
	/// Unsubscribes so the controller no longer calls a destroyed component, then frees the meshes
	/// and materials this component created.
	/// </summary>
	void OnDestroy() {
		if (controller != null) {
			controller.ActionBlocked -= Flash;
			controller.OutlineFlash -= FlashOutlines;
		}
		foreach (var layer in new[] { hover, nearby, flash, outline, routeBlocker })
			if (layer != null && layer.sharedMesh != null) Destroy(layer.sharedMesh);
		foreach (var m in new[] { material, flashMaterial, outlineMaterial })
			if (m != null) Destroy(m);
	}

	/// <summary>Which cell, if any, the last route probe refusal pointed at.</summary>
	public Cell RouteBlockerShown { get; private set; }

	void Update() {
		using var probe = PerfMarkers.Blocked.Auto();
		if (controller == null || !controller.SiteActive) return;
		UpdateHover();
		UpdateRouteBlocker();
		UpdateNearby();
		UpdateFlash();
		UpdateOutlines();
	}

	/// <summary>Outlines skipped cells. Repainting resets the clock, so a cell skipped
	/// again after the outline has faded shows a fresh outline.</summary>
	void FlashOutlines(IReadOnlyList<Cell> cells) {
		if (cells == null || cells.Count == 0) return;
		// Example: skips at 0.0s and 0.3s build one list. A skip at 0.9s clears the list first,
		// because 0.9 is more than 0.5 after the last outline.
		if (Time.unscaledTime - outlineStart > OutlineSeconds) outlined.Clear();
		foreach (var c in cells)
			if (c != null && !outlined.Contains(c)) outlined.Add(c);
		// Fill alpha 0 draws edges only.
		SetMesh(outline, outlined, FillAlpha: 0f, EdgeAlpha: 1f, EdgeWidth: 0.35f);
		// Back to full, since UpdateOutlines fades it down from here.
		outlineMaterial.SetFloat("_Opacity", 1f);
		outlineStart = Time.unscaledTime;
		OutlineFlashes++;
	}

	void UpdateOutlines() {
		float age = Time.unscaledTime - outlineStart;
		// On expiry the layer is hidden and the list cleared once.
		if (age > OutlineSeconds) {
			// Once, when it expires, rather than every frame forever.
			if (outline.gameObject.activeSelf) { outline.gameObject.SetActive(false); outlined.Clear(); }
			return;
		}
		if (outline.sharedMesh == null) return;
		// A linear fade: at age 0.25s the opacity is 0.5.
		outlineMaterial.SetFloat("_Opacity", 1f - age / OutlineSeconds);
	}

	/// <summary>The route probe's refused step, painted on its own layer.</summary>
	void UpdateRouteBlocker() {
		// The controller is asked for a blocker only while a path is active.
		Cell cell = controller.PathActive ? controller.PathPreviewBlocker() : null;
		string key = cell?.index;
		// Comparing keys avoids rebuilding the mesh every frame.
		if (key == routeBlockerKey) return;
		routeBlockerKey = key;
		RouteBlockerShown = cell;
		SetMesh(routeBlocker, cell == null ? null : new[] { cell }, HoverAlpha, EdgeAlpha: 1f, EdgeWidth: 0.3f);
	}

	void UpdateHover() {
		// The material under the pointer, and only while a block is hovered.
		Cell cell = (controller.HoverBlock == null ? null : controller.HoveredCell);
		string key = cell?.index;
		if (key == hoverKey) return;
		hoverKey = key;
		// Fill only, with no edge, unlike the route blocker.
		SetMesh(hover, cell == null ? null : new[] { cell }, HoverAlpha, 0f, 0f);
	}

	/// <summary>
	/// Nearby marks show only on the touch layout while move is not held, and only for Walk, Block,
	/// or Fence in Ease mode.
	/// </summary>
	bool NearbyWanted() => controller.TouchLayout && !controller.MoveHeld &&
		(controller.Tool is Tool.Inspect or Tool.Plant || (controller.Tool == Tool.Fence && controller.FenceMode == FenceMode.Connect));

	/// <summary>Whether a block reason means the cell is really filled: `area-locked`
	/// cells do not count.</summary>
	public static bool Filled(string reason) => reason != null && reason != "area-locked";

	void UpdateNearby() {
		if (!NearbyWanted()) {
			// The layer is cleared only once on leaving; after that nearbyKey stays null.
			if (nearbyKey != null) {
				nearbyKey = pendingKey = null;
				shown.Clear();
				SetMesh(nearby, null, 0f, 0f, 0f);
			}
			return;
		}
		// The bounded cross shows why nearby cells are blocked, around the camera target.
		// A new place or tool shows nothing new until the scan completes.
		var camera = bootstrap.CameraController;
		(float x, float z) = SiteFrame.FromUnity(camera.Target);
		// Capped, so a zoomed-out camera does not widen the cross without bound.
		float radius = Mathf.Clamp(camera.Distance * FlashSeconds, 25, 80);
		// Quantised, so small camera motion does not restart the search.
		string key = $"{controller.BlockKey()}|{Mathf.RoundToInt(x / 12)}|{Mathf.RoundToInt(z / 12)}|{Mathf.RoundToInt(radius / 10)}";
		// The key mixes the controller's block key with a rounded target and radius. A target x of
		// 17 rounds to 1 and 19 to 2, so crossing x 18 restarts the scan.
		if (key != pendingKey) {
			pendingKey = key;
			candidates.Clear();
			found.Clear();
			cursor = 0;
			// All cells inside, nearest first.
			candidates.AddRange(bootstrap.Site.cells
				.Select(c => (c, d2: (c.x - x) * (c.x - x) + (c.z - z) * (c.z - z)))
				.Where(p => p.d2 <= radius * radius)
				.OrderBy(p => p.d2)
				.Take(MaxNearby)
				.Select(p => p.c));
		}
		// The scan is done and its layer is already built.
		if (cursor >= candidates.Count && nearbyKey == key) return;
		// At most ChecksPerFrame BlockReason calls per frame.
		int end = Mathf.Min(candidates.Count, cursor + ChecksPerFrame);
		while (cursor < end) {
			// Null and area-locked reasons are not counted.
			if (Filled(controller.BlockReason(candidates[cursor]))) found.Add(candidates[cursor].index);
			cursor++;
		}
		// Keep the previous layer until the scan is complete.
		if (cursor < candidates.Count) return;
		// Set only here, once a scan completes, which is what NearbySettled tests.
		nearbyKey = key;
		shown.Clear();
		shown.AddRange(found);
		SetMesh(nearby, found.Select(id => bootstrap.Site.CellsByIndex[id]).ToList(), NearbyAlpha, NearbyEdgeAlpha, 0.18f);
	}

	/// <summary>
	/// Handles ActionBlocked and replaces any flash still running, so only one cell flashes at a
	/// time.
	/// </summary>
	void Flash(Cell cell, string reason) {
		SetMesh(flash, new[] { cell }, 0.55f, 1f, 0.25f);
		flashStart = Time.unscaledTime;
		// Wobble sideways along the camera's right, easing out.
		var right = bootstrap.CameraController != null ? bootstrap.CameraController.transform.right : Vector3.right;
		// Flattened to the ground plane so the wobble stays horizontal.
		flashRight = new Vector3(right.x, 0, right.z).normalized;
	}

	void UpdateFlash() {
		float age = Time.unscaledTime - flashStart;
		if (age > FlashSeconds) {
			// Hidden once when the flash ends, not on every later frame.
			if (flash.gameObject.activeSelf) flash.gameObject.SetActive(false);
			return;
		}
		float ease = 1 - age / FlashSeconds;
		// Shakes seven times a second with an amplitude of 0.35 that shrinks linearly. At 0.3s
		// ease is 0.5.
		flash.transform.localPosition = flashRight * (0.35f * Mathf.Sin(age * Mathf.PI * 2 * 7) * ease);
		// At age 0 the opacity is 1 × (0.6 + 0.4) = 1. At 0.3s it is about 0.5 × (0.6 + 0.4 ×
		// 0.81) ≈ 0.46.
		flashMaterial.SetFloat("_Opacity", ease * (FlashSeconds + 0.4f * Mathf.Abs(Mathf.Cos(age * Mathf.PI * 2 * 3))));
	}

	/// <summary>
	/// Replaces a layer's mesh, destroying the old one first so no mesh is leaked. A null or empty
	/// list leaves the layer hidden with no mesh.
	/// </summary>
	void SetMesh(MeshFilter layer, IReadOnlyList<Cell> cells, float FillAlpha, float EdgeAlpha, float EdgeWidth) {
		// Destroy the mesh that is actually there, not the one `mesh` would create or
		// adopt: for a layer that never got a mesh, `filter.mesh` assigns a brand-new
		// one just so it can be destroyed.
		if (layer.sharedMesh != null) Destroy(layer.sharedMesh);
		layer.sharedMesh = null;
		layer.gameObject.SetActive(cells != null && cells.Count > 0);
		if (cells == null || cells.Count <= 0) return;
		markMesh.Clear();
		// Fill and edge differ only in alpha.
		var fill = new Color(Red.r, Red.g, Red.b, FillAlpha);
		var edge = new Color(Red.r, Red.g, Red.b, EdgeAlpha);
		foreach (var c in cells) markMesh.Hex(c, onGround, fill, edge, EdgeWidth);
		layer.sharedMesh = markMesh.Finish(layer.name);
	}

	/// <summary>
	/// The Vector2 holds site x and z, and the ground height at that point becomes the height.
	/// </summary>
	Vector3 Point(Vector2 p) => SiteFrame.ToUnity(p.x, bootstrap.GroundY(p.x, p.y), p.y);

	/// <summary>True while the hover mark is shown.</summary>
	public bool HoverShown => hover != null && hover.gameObject.activeSelf;
	/// <summary>Indices of the nearby cells found blocked by the last completed scan.</summary>
	public IReadOnlyCollection<string> NearbyBlocked => shown;

	/// <summary>The nearest cells considered by the current scan.</summary>
	public IReadOnlyList<Cell> NearbyChecked => candidates;

	/// <summary>True once the cross has been checked at this place, zoom and tool, so
	/// it is complete and not still filling in.</summary>
	public bool NearbySettled => nearbyKey != null && nearbyKey == pendingKey;
}}
