/*
 * Keeps one hidden-or-shown GameObject and Mesh per plant id that has a ribbon in the world
 * document. Update does work only when the document reference changes, the selection version
 * changes, or a follow round is running or due. Sync diffs the ids to create, restyle or destroy
 * entries. Place reads the mount from the WorldView, rebuilds the mesh only when style or size
 * moved enough, then orients and shows the object. Initialize must run first, and Update returns
 * until it has.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Torlavex.Play;

namespace Torlavex.Live
{
	/// <summary>Decorations on trees, one object per plant id, kept in step with the world document.</summary>
	public sealed class RibbonView : MonoBehaviour
	{
		/// <summary>
		/// Plant ids are matched exactly, without culture rules.
		/// </summary>
		readonly Dictionary<string, Shown> shown = new Dictionary<string, Shown>(System.StringComparer.Ordinal);
		/// <summary>
		/// This set is reused by each Sync to collect ids that are no longer in the world.
		/// </summary>
		readonly HashSet<string> stale = new HashSet<string>(System.StringComparer.Ordinal);
		// Re-placed in a worklist spread over frames, so a large world cannot spike one frame.
		readonly List<string> round = new List<string>();
		int pickedSeen = -1;
		readonly Stopwatch watch = new Stopwatch();

		sealed class Shown
		{
			public GameObject Object;
			public Mesh Mesh;
			public Ribbons.Ribbon Wanted;        // from the world on every pass
			public Ribbons.Ribbon Ribbon;        // what the mesh was built for
			public float Radius, Scale;
			public bool Built;                   // the first placement always builds
			public MeshRenderer Renderer;
			public bool Picked;                  // the selection highlight, kept so a frame it has
			                                     // not changed can go by without touching the renderer
		}
		public int DrawnCount { get; private set; }

		/// <summary>World-pass diagnostics: counts document swaps that were synced.</summary>
		public int WorldPasses { get; private set; }

		/// <summary>Follow rounds started.</summary>
		public int FollowRounds { get; private set; }

		/// <summary>Frames that did work, and what the last one cost.</summary>
		public int BusyFrames { get; private set; }
		public double LastFrameMs { get; private set; }

		/// <summary>What a drawn ribbon covers, for review captures to frame rather than
		/// guess. False while it is not drawn.</summary>
		public bool DrawnBounds(string plantId, out Bounds bounds)
		{
			bounds = default;
			if (plantId == null || !shown.TryGetValue(plantId, out var item) || item.Object == null
			    || !item.Object.activeSelf) return false;
			// The renderer bounds are in world space and include the flutter headroom the mesh
			// adds.
			bounds = item.Object.GetComponent<MeshRenderer>().bounds;
			return true;
		}

		static Material Load()
		{
			return Resources.Load<Material>("Creatures/Ribbon")
				?? throw new System.InvalidOperationException(
					"Material Resources/Creatures/Ribbon.mat is missing. Run Torlavex ▸ Setup Project and rebuild the player.");
		}

		Material material;
		Material pickedMaterial;

		public void Initialize(WorldView worldView)
		{
			view = worldView;
			material = Load();
			// The highlight lives in a copy of the material, so only selected ribbons show it.
			// OnDestroy destroys the copy.
			pickedMaterial = new Material(material) { name = "Ribbon (picked)" };
			pickedMaterial.SetFloat("_Picked", 1);
		}

		WorldView view;
		JObject worldSeen; // the document is reference-stable between mutations, so this is the whole diff

		void Update()
		{
			if (view == null) return;
			var world = view.World;
			// A document swap is one pass; a round in progress keeps going; an idle view starts
			// a new follow round once the last one is due again.
			bool passed = !ReferenceEquals(world, worldSeen), more = roundAt < round.Count;
			// nextFollow starts at 0, so the first round begins once anything is shown. Later
			// rounds wait until the previous round has finished and FollowSeconds have passed
			// since it began.
			bool again = !more && shown.Count > 0 && Time.unscaledTime >= nextFollow;
			bool restyled = view.PickedVersion != pickedSeen;
			// With nothing shown there is nothing to restyle, so the version is only recorded.
			if (restyled && shown.Count == 0) { pickedSeen = view.PickedVersion; restyled = false; }
			if (!passed && !more && !again && !restyled) return;
			watch.Restart();
			if (passed) { worldSeen = world; Sync(world); WorldPasses++; }
			if (restyled)
			{
				// the selection changed: update the highlight on every ribbon now
				pickedSeen = view.PickedVersion;
				foreach (var (id, item) in shown) ShowPicked(id, item);
			}
			// A follow round re-places every ribbon, a few per frame, so they track moving trees.
			if (again) { round.Clear(); round.AddRange(shown.Keys); roundAt = 0; nextFollow = Time.unscaledTime + FollowSeconds; FollowRounds++; }
			// Example: 100 ribbons at 8 a frame take 13 frames to re-place.
			for (int i = 0; i < FollowPerFrame && roundAt < round.Count; i++)
			{
				var id = round[roundAt++];
				if (shown.TryGetValue(id, out var item)) Place(id, item);
			}
			// Only frames that did work are timed.
			LastFrameMs = watch.Elapsed.TotalMilliseconds;
			BusyFrames++;
		}

		void Sync(JObject world)
		{
			stale.Clear();
			foreach (var id in shown.Keys) stale.Add(id);

			foreach (var (id, ribbon) in Ribbons.All(world))
			{
				stale.Remove(id);
				if (!shown.TryGetValue(id, out var item)) shown[id] = item = Make(id);
				item.Wanted = ribbon;
				// A plant without a cell keeps its entry and mesh, hidden, until it has a cell
				// again or leaves the world.
				if (view.PlantCell(id) == null) { SetDrawn(item, false); continue; }
				// A ribbon is placed here only if it was never built, is hidden, or has changed.
				// Otherwise the follow rounds keep it in place.
				if (!item.Built || !item.Object.activeSelf || !item.Ribbon.Equals(ribbon)) Place(id, item);
			}
			foreach (var id in stale)
			{
				var item = shown[id];
				// The ribbon is hidden first so DrawnCount drops before the object goes.
				SetDrawn(item, false);
				// Meshes made with new Mesh are not freed with their object, so both are
				// destroyed.
				Destroy(item.Mesh);
				Destroy(item.Object);
				shown.Remove(id);
			}
		}

		/// <summary>Put the ornament at the mount the world view gives for this plant, or hide it
		/// when the plant has none.</summary>
		void Place(string id, Shown item)
		{
			if (view.PlantCell(id) == null || !view.RibbonMount(id, out var centre, out var normal,
				    out float radius, out float height))
			{
				SetDrawn(item, false);
				return;
			}
			var ribbon = item.Wanted;
			float scale = RibbonMesh.ScaleFor(height);
			// Rebuilt only when the answer changes: the gate ignores radius drift under 8%
			// and small changes of scale.
			if (!item.Built || !item.Ribbon.Equals(ribbon)
			    || Mathf.Abs(radius - item.Radius) > 0.08f * item.Radius + 0.002f || Mathf.Abs(scale - item.Scale) > 0.04f)
			{
				// The seed comes from the id, so the flutter phase stays the same across rebuilds.
				RibbonMesh.Build(item.Mesh, ribbon.Style, ribbon.Color, radius, scale, Seed(id));
				item.Ribbon = ribbon; item.Radius = radius; item.Scale = scale; item.Built = true;
			}
			var t = item.Object.transform;
			// The knot faces the outward direction the world view gives; without one, a turn
			// derived from the id, so the same plant always faces the same way.
			var outward = view.RibbonOutward(id);
			// Projecting onto the plane across the trunk makes the ornament face straight out. The
			// fallback turns forward by the id's seed times 360°.
			var radial = Vector3.ProjectOnPlane(outward.sqrMagnitude > 0.5f ? outward
				: Quaternion.Euler(0, Seed(id) * 360f, 0) * Vector3.forward, normal);
			t.SetPositionAndRotation(centre,
				Quaternion.LookRotation(radial.sqrMagnitude > 1e-6f ? radial : Vector3.forward, normal));
			// The highlight is set before the object is shown, so a ribbon never appears in the
			// wrong material.
			ShowPicked(id, item);
			SetDrawn(item, true);
		}

		void ShowPicked(string id, Shown item)
		{
			bool picked = view.PlantPicked(id);
			// Picked starts false, matching the plain material that Make assigns.
			if (picked == item.Picked) return;
			item.Picked = picked;
			// Selection swaps to a material with the highlight on, not vertex colour.
			item.Renderer.sharedMaterial = picked ? pickedMaterial : material;
		}

		/// <summary>Whether the drawn ribbon shows the selection highlight.</summary>
		public bool DrawnPicked(string plantId)
			=> plantId != null && shown.TryGetValue(plantId, out var item) && item.Picked;

		void SetDrawn(Shown item, bool drawn)
		{
			// DrawnCount moves only on a real toggle, so repeated calls never count twice.
			if (item.Object.activeSelf == drawn) return;
			item.Object.SetActive(drawn);
			DrawnCount += drawn ? 1 : -1;
		}

		Shown Make(string id)
		{
			var g = new GameObject("Ribbon " + id);
			g.transform.SetParent(transform, false);
			var mesh = new Mesh { name = "Ribbon " + id };
			g.AddComponent<MeshFilter>().sharedMesh = mesh;
			var r = g.AddComponent<MeshRenderer>();
			r.sharedMaterial = material;
			r.shadowCastingMode = ShadowCastingMode.On;
			r.receiveShadows = true;
			r.lightProbeUsage = LightProbeUsage.Off;
			r.reflectionProbeUsage = ReflectionProbeUsage.Off;
			g.SetActive(false); // drawn the same frame it is placed, never for a frame at the origin
			return new Shown { Object = g, Mesh = mesh, Renderer = r };
		}

		static float Seed(string id)
		{
			unchecked
			{
				// This is a 32-bit hash of the id whose low 16 bits scale into [0, 1). The same id
				// always gives the same value.
				uint h = 2166136261u;
				foreach (char c in id) h = (h ^ c) * 16777619u;
				return (h & 0xffff) / 65536f;
			}
		}

		void OnDestroy()
		{
			if (pickedMaterial != null) Destroy(pickedMaterial);
			// Meshes are not freed with their objects, so they are destroyed here.
			foreach (var item in shown.Values) if (item.Mesh != null) Destroy(item.Mesh);
			shown.Clear();
		}

		/// <summary>Seconds between follow rounds.</summary>
		public const float FollowSeconds = 1;
		/// <summary>
		/// This is how many ribbons one frame of a follow round re-places.
		/// </summary>
		public const int FollowPerFrame = 8;
		float nextFollow;

		int roundAt;
	}
}
