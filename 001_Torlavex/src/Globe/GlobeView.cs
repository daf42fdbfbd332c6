/*
 * Create makes the globe object, and Build loads GlobeData, sets up the earth material and the
 * packed layer boxes, and builds the meshes. Each frame a caller hands a camera to Apply. Apply
 * turns the earth group by Orientation and parks the camera on the negative z axis. Unless Hidden,
 * it then updates the grid, the local site, the streamed imagery and the detail layers, in that
 * order. The earth material holds the shared state: layer and stream slots are written into it by
 * index. A failing detail texture is reported at most once per process.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Globe
{
	/// <summary>
	/// The globe itself: earth sphere, atmosphere, star field and the camera placement. Position lives
	/// in the <see cref="Orientation"/> quaternion (applied to the earth group); the camera sits
	/// <see cref="Distance"/> units from the centre, one unit being an Earth radius.
	/// </summary>
	public sealed class GlobeView : MonoBehaviour
	{
		/// The loaded globe data.
		public GlobeData Data { get; private set; }

		/// Viewport height in pixels used for the grid pitch; the camera's pixel height when unset.
		public Func<float> ViewportHeight;

		/// Off-centre projection shift applied in <see cref="Apply"/>.
		public Vector2 Shift;

		/// <summary>
		/// The earth group's rotation; ViewCenter inverts it to find the point facing the camera.
		/// </summary>
		public Quaternion Orientation = Quaternion.identity;
		/// <summary>
		/// Camera distance from the centre in Earth radii; 3.15 puts the camera 2.15 radii above
		/// the surface.
		/// </summary>
		public float Distance = 3.15f;

		Transform group;
		Material earthMaterial;
		Quaternion appliedRotation = Quaternion.identity;
		/// <summary>
		/// Apply compares these with the current rotation and distance to report activity; the NaN
		/// start fails Mathf.Approximately, so the first Apply always reports.
		/// </summary>
		float appliedDistance = float.NaN;

		/// Whether the per-frame material and streaming work is skipped.
		public bool Hidden
		{
			// The flag lives on the stream, which only Build creates, so Hidden can only be used
			// after Create.
			get => stream.Hidden;
			set => stream.Hidden = value;
		}

		public void SetVisible(bool visible)
		{
			gameObject.SetActive(visible);
		}

		/// Builds the globe under <paramref name="parent"/>; the stars use a copy of the ghost material.
		public static GlobeView Create(Transform parent, Material ghostTemplate)
		{
			var globe = new GameObject("Globe").AddComponent<GlobeView>();
			globe.transform.SetParent(parent, false);
			globe.Build(ghostTemplate);
			return globe;
		}

		const int MaxLayers = 18;

		/// <summary>
		/// Loads the globe data, sets up the earth material and the packed layer boxes, and builds the
		/// earth, atmosphere and star meshes.
		/// </summary>
		void Build(Material ghostTemplate)
		{
			Data = GlobeData.Load();
			stream = new(this);
			group = new GameObject("Earth group").transform;
			group.SetParent(transform, false);
			earthMaterial = new Material(Shader.Find("Torlavex/Globe")) { name = "Earth" };
			// Prefer the bundled copy of earth.jpg unless launched with -earthImage jpeg.
			var shipped = Data.earth.texture == "earth.jpg" &&
				LaunchArguments.Value("-earthImage") != "jpeg" ? Resources.Load<Texture2D>("Globe/earth") : null;
			// The loaded fallback repeats horizontally so the longitude seam wraps.
			earthMaterial.SetTexture("_BaseMap",
				shipped != null ? shipped : LoadTexture(System.IO.Path.Combine(Data.Directory, Data.earth.texture), TextureWrapMode.Repeat));
			earthMaterial.SetColor("_OceanColor", new Color32(22, 53, 76, 255));
			earthMaterial.SetColor("_IceColor", new Color32(200, 222, 227, 255));
			earthMaterial.SetFloat("_GridOpacity", 0.28f);
			// Broadest first in the packed loop (stable order, so a layer's atlas always pairs with
			// its own box): detail layers on top.
			var ordered = Data.layers.OrderBy(l => l.kind == "detail" ? 1 : 0).ToList();
			// Layers past MaxLayers are dropped; index i ties a layer to the shader's _Layer{i}
			// and to boxes, parameters, amounts, failed and loads at i.
			for (var i = 0; i < Math.Min(MaxLayers, ordered.Count); i++)
			{
				var layer = ordered[i];
				layers.Add((layer, null));
				var box = layer.bbox;
				// The span is wrapped into 0 to 360 so boxes that cross the antimeridian stay
				// positive: west 170 and east -170 give (-340 % 360 + 360) % 360 = 20. A zero span
				// counts as the whole world, 360.
				var span = ((box.east - box.west) % 360 + 360) % 360;
				boxes[i] = new((float)box.west, (float)box.south,
					(float)(span == 0 ? 360 : span), (float)(box.north - box.south));
			}

			MeshChild("Earth", Sphere(1, 512, 256, uv: true), earthMaterial);
			var atmosphere = new Material(Shader.Find("Torlavex/Atmosphere")) { name = "Atmosphere" };
			atmosphere.SetColor("_GlowColor", new Color32(107, 198, 210, 255));
			MeshChild("Atmosphere", Sphere(1.055f, 64, 48, uv: false), atmosphere);
			var stars = new GameObject("Stars");
			// Parented to the fixed root, not the earth group, so the field stays still.
			stars.transform.SetParent(transform, false);
			stars.AddComponent<MeshFilter>().sharedMesh = Stars();
			var starMaterial = new Material(ghostTemplate) { name = "Stars" };
			starMaterial.SetFloat("_Lit", 0);
			starMaterial.SetFloat("_Opacity", 0.9f);
			// Cutoff 0: the stars are sparse dots that a cutoff would clip.
			starMaterial.SetFloat("_Cutoff", 0);
			var renderer = stars.AddComponent<MeshRenderer>();
			renderer.sharedMaterial = starMaterial;
			renderer.shadowCastingMode = ShadowCastingMode.Off;
		}

		void MeshChild(string name, Mesh mesh, Material material)
		{
			var child = new GameObject(name);
			child.transform.SetParent(group, false);
			child.AddComponent<MeshFilter>().sharedMesh = mesh;
			var renderer = child.AddComponent<MeshRenderer>();
			renderer.sharedMaterial = material;
			renderer.shadowCastingMode = ShadowCastingMode.Off;
			renderer.receiveShadows = false;
		}

		/// <summary>
		/// Decodes a whole file synchronously with mipmaps; LoadImage replaces the 2×2 placeholder
		/// size, and its final true leaves the texture non-readable on the CPU. A decode failure
		/// throws InvalidDataException.
		/// </summary>
		static Texture2D LoadTexture(string path, TextureWrapMode wrap = TextureWrapMode.Clamp)
		{
			var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
				{ name = System.IO.Path.GetFileName(path), anisoLevel = 8 };
			if (!ImageConversion.LoadImage(texture, System.IO.File.ReadAllBytes(path), true))
			{
				Destroy(texture);
				throw new System.IO.InvalidDataException($"Cannot decode {path}.");
			}
			texture.wrapMode = wrap;
			texture.wrapModeV = TextureWrapMode.Clamp;
			return texture;
		}

		/// <summary>Latitude/longitude sphere with positions and normals.</summary>
		static Mesh Sphere(float radius, int widthSegments, int heightSegments, bool uv)
		{
			var vertices = new List<Vector3>();
			var normals = new List<Vector3>();
			var uvs = new List<Vector2>();
			// Builds a (widthSegments+1)×(heightSegments+1) grid from the north pole down; the
			// extra seam column lets the UVs run from 0 to 1 without wrapping.
			for (var y = 0; y <= heightSegments; y++)
				for (var x = 0; x <= widthSegments; x++)
				{
					var latitude = 90 - 180.0 * y / heightSegments;
					var longitude = -180 + 360.0 * x / widthSegments;
					var vertex = GlobeMath.ToUnity(GlobeMath.LatLonToSphere(latitude, longitude, radius));
					vertices.Add(vertex);
					normals.Add(vertex.normalized);
					uvs.Add(new((float)x / widthSegments, 1 - (float)y / heightSegments));
				}
			var triangles = new List<int>();
			for (var y = 0; y < heightSegments; y++)
				for (var x = 0; x < widthSegments; x++)
				{
					var start = y * (widthSegments + 1) + x;
					var next = start + widthSegments + 1;
					// The top row skips its upper triangle and the bottom row its lower one,
					// because those collapse onto a pole.
					if (y != 0) triangles.AddRange(new[] { start, start + 1, next });
					if (y != heightSegments - 1) triangles.AddRange(new[] { start + 1, next + 1, next });
				}
			// Outward-facing winding (checked on a mid-sphere triangle).
			var area = triangles.Count / 2 / 3 * 3;
			var a = vertices[triangles[area]];
			var b = vertices[triangles[area + 1]];
			var c = vertices[triangles[area + 2]];
			if (Vector3.Dot(Vector3.Cross(b - a, c - a), a) < 0)
				for (var i = 0; i < triangles.Count; i += 3)
					(triangles[i + 1], triangles[i + 2]) = (triangles[i + 2], triangles[i + 1]);
			// UInt32 indices are needed because the earth sphere has 513 × 257 = 131,841 vertices,
			// beyond the 16-bit range.
			var mesh = new Mesh
			{
				name = $"Sphere {radius}",
				indexFormat = IndexFormat.UInt32,
			};
			mesh.SetVertices(vertices);
			mesh.SetNormals(normals);
			if (uv) mesh.SetUVs(0, uvs);
			mesh.SetTriangles(triangles, 0);
			mesh.bounds = new(Vector3.zero, Vector3.one * radius * 2);
			// Outside the editor the CPU copy of this static geometry is released.
			if (!Application.isEditor) mesh.UploadMeshData(true);
			return mesh;
		}

		/// <summary>Deterministic pale dots in the void outside the atmosphere shell.</summary>
		static Mesh Stars()
		{
			// A fixed seed gives the same star field on every run.
			uint seed = 938271;
			float Random()
			{
				seed = (seed ^ (seed >> 15)) * (1 | seed);
				seed ^= seed + ((seed ^ (seed >> 7)) * (61 | seed));
				return (seed ^ (seed >> 14)) / 4294967296f;
			}
			var vertices = new List<Vector3>();
			var colors = new List<Color>();
			var triangles = new List<int>();
			var normals = new List<Vector3>();
			// Half-width of a star quad, so each star is a square with side 0.035 × tan 21°.
			var size = 0.035f * Mathf.Tan(21 * Mathf.Deg2Rad) / 2;
			for (var i = 0; i < 1400; i++)
			{
				// A radius of 8 to 26 keeps the stars well outside the 1.055 atmosphere shell and
				// inside the far clip of 50.
				var radius = 8 + Random() * 18;
				var longitude = Random() * Mathf.PI * 2;
				// Taking acos of a uniform value in -1..1 spreads the directions evenly over the
				// sphere instead of bunching them at the poles.
				var colat = Mathf.Acos(2 * Random() - 1);
				var center = GlobeMath.ToUnity(new Vector3(
					radius * Mathf.Sin(colat) * Mathf.Cos(longitude),
					radius * Mathf.Cos(colat),
					radius * Mathf.Sin(colat) * Mathf.Sin(longitude)));
				var color = HslLinear(0.48f + Random() * 0.14f, 0.25f, 0.56f + Random() * 0.35f);
				var start = vertices.Count;
				// Quads lie in the XY plane with normals toward -z, facing the camera, which Apply
				// always places on the negative z axis with identity rotation.
				foreach (var offset in new[] { new Vector3(-size, -size), new Vector3(size, -size),
					new Vector3(size, size), new Vector3(-size, size) })
				{
					vertices.Add(center + offset);
					colors.Add(color);
					normals.Add(Vector3.back);
				}
				triangles.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
			}
			var mesh = new Mesh { name = "Stars" };
			mesh.SetVertices(vertices);
			mesh.SetColors(colors);
			mesh.SetNormals(normals);
			mesh.SetTriangles(triangles, 0);
			return mesh;
		}

		/// <summary>HSL to linear RGB.</summary>
		static Color HslLinear(float h, float s, float l)
		{
			static float Hue(float p, float q, float t)
			{
				if (t < 0) t++;
				if (t > 1) t--;
				if (t < 1 / 6f) return p + (q - p) * 6 * t;
				if (t < 1 / 2f) return q;
				if (t < 2 / 3f) return p + (q - p) * 6 * (2 / 3f - t);
				return p;
			}
			// q and p bound each channel, and red, green and blue sample the hue ramp at h + 1/3,
			// h and h - 1/3; zero saturation gives q = p = l, a grey.
			var q = l <= 0.5f ? l * (1 + s) : l + s - l * s;
			var p = 2 * l - q;
			return new(Hue(p, q, h + 1 / 3f), Hue(p, q, h), Hue(p, q, h - 1 / 3f));
		}

		/// <summary>Latitude/longitude of the point at the view centre.</summary>
		public (double lat, double lon) ViewCenter()
		{
			// The camera looks along +z, so undoing the earth rotation on the forward axis gives
			// the globe direction at the centre of the screen.
			return GlobeMath.SphereToLatLon(Quaternion.Inverse(Orientation) * Vector3.forward);
		}

		/// <summary>Camera height above the surface in metres (1u is an Earth radius).</summary>
		public double Altitude => (Distance - 1) * 6_371_000d;

		/// True while the camera's projection carries the viewport shift.
		bool shifted;

		/// <summary>
		/// After <see cref="Apply"/>, restore the projection the shift replaced.
		/// </summary>
		public void ReleaseCamera(Camera camera)
		{
			if (!shifted) return;
			camera.ResetProjectionMatrix();
			shifted = false;
		}

		public void Apply(Camera camera, float delta)
		{
			var quaternion = GlobeMath.ToUnity(Orientation);
			// Activity is noted when the rotation moved more than 0.001 degrees or the distance
			// changed.
			if (Quaternion.Angle(quaternion, appliedRotation) > 0.001f || !Mathf.Approximately(Distance, appliedDistance))
				PowerBudget.NoteActivity();
			appliedRotation = quaternion;
			appliedDistance = Distance;
			group.localRotation = quaternion;
			// Look along the fixed axis at a fixed lens, so the projection is identical frame to frame.
			camera.transform.SetPositionAndRotation(new(0, 0, -Distance), Quaternion.identity);
			camera.fieldOfView = 42;
			// The near clip is 4% of the altitude in radii, e.g. Distance 1.5 gives 0.02, floored
			// at 1e-8 at the surface.
			camera.nearClipPlane = Mathf.Max(1e-8f, (Distance - 1) * 0.04f);
			camera.farClipPlane = 50;
			// Tilt the projection for the off-centre frame.
			if (Shift != Vector2.zero)
			{
				// Resetting first rebuilds the matrix from field of view and aspect, so the shift
				// does not stack on last frame's.
				camera.ResetProjectionMatrix();
				var projection = camera.projectionMatrix;
				// m02 and m12 skew the frustum, moving the image centre without moving the camera.
				projection.m02 = -Shift.x;
				projection.m12 = -Shift.y;
				camera.projectionMatrix = projection;
				shifted = true;
			}
			else
				ReleaseCamera(camera);

			var aspect = camera.aspect;
			var (lat, lon) = ViewCenter();
			var altitude = Altitude;
			// Grid pitch is fitted to the real capture viewport, not a resolution constant.
			var height = Mathf.Max(1, ViewportHeight != null ? ViewportHeight() : camera.pixelHeight);
			// Hidden: skip the per-frame material and streaming work.
			if (Hidden) return;
			earthMaterial.SetVector("_GridScale", GlobeMath.OceanGridScales(altitude, height));
			using (var selectionMark = PerfMarkers.Load("GlobeSelection").Auto())
			UpdateLocalSelection(lat, lon, altitude, aspect);

			var footprint = ViewportImagery.FootprintOf(Distance, aspect,
				Quaternion.Inverse(Orientation), lat, lon, height);
			using (var streamMark = PerfMarkers.Load("GlobeStream").Auto())
			UpdateStream(lat, lon, altitude, footprint, delta);

			// On-demand detail layers, read in the background at most MaxLoadsInFlight at a time.
			UpdateLayers(altitude, footprint, delta);
		}

		/// <param name="altitude">Camera height above the spherical Earth, metres.</param>
		void UpdateLayers(double altitude, ViewportImagery.Footprint footprint, float delta)
		{
			var inFlight = 0;
			foreach (var load in loads) if (load != null) inFlight += 1;
			for (var i = 0; i < layers.Count; i++)
			{
				var (layer, atlas) = layers[i];
				// Start a load once the activate threshold is crossed, budget permitting. A layer
				// that fails to read or decode once is disabled for the rest of the session, so
				// re-crossing the threshold does not retry it (failed[i]).
				if (atlas == null && !failed[i] && altitude < layer.startAltitude * 5)
				{
					// Loads begin at five times the layer's start altitude, e.g. startAltitude
					// 20,000 m starts reading below 100,000 m; an unfinished load is polled again
					// next frame.
					try
					{
						if (loads[i] == null && inFlight < MaxLoadsInFlight)
						{
							loads[i] = TextureLoad.Start(
								System.IO.Path.Combine(Data.Directory, layer.texture), false, true, false);
							inFlight += 1;
						}
						var load = loads[i];
						if (load != null && load.IsDone)
						{
							// The load has finished: take the texture and bind it to its slot.
							using var m = PerfMarkers.Load("GlobeLayerTake").Auto();
							// The slot is cleared, so next frame's in-flight count drops.
							atlas = loads[i].Take();
							loads[i] = null;
							atlas.anisoLevel = 8;
							atlas.wrapMode = TextureWrapMode.Clamp;
							layers[i] = (layer, atlas);
							earthMaterial.SetTexture($"_Layer{i}", atlas);
						}
					}
					catch (Exception error)
					{
						ReportDetailLoadFailure(layer.texture, error);
						failed[i] = true;
						loads[i] = null;
					}
				}
				// Regional-site content lights only on the globe showing its own site.
				var wanted = atlas != null && (layer.localSite == null || layer.localSite == localSite)
					? 1 - GlobeMath.Smoothstep((float)(layer.startAltitude * 0.4), (float)layer.startAltitude, (float)altitude)
					: 0;
				// wanted falls from 1 at 40% of startAltitude to 0 at startAltitude, e.g. full at
				// 8,000 m and none at 20,000 m for 20,000. The amount eases toward it by 1 -
				// e^(-10·delta), about 0.15 of the gap per frame at 60 fps.
				amounts[i] = Mathf.Lerp(amounts[i], wanted, 1 - Mathf.Exp(-10 * delta));
				// Layers that match the parent colour are weighted by how well their box fits the
				// wanted streaming frame; everything else paints as before.
				var match = layer.matchParentColor
					? ViewportImagery.FrameWeight(layer.bbox, stream?.Wanted?.footprint ?? footprint)
					: 1;
				// Per layer: faded amount, frame match, edge feather and water policy, matched in
				// the shader to boxes at the same index.
				parameters[i] = new(amounts[i], match, layer.edgeFeather, layer.waterPolicy);
			}
			earthMaterial.SetVectorArray(LayerBoxId, boxes);
			earthMaterial.SetVectorArray(LayerParamsId, parameters);
		}

		static readonly int LayerBoxId = Shader.PropertyToID("_LayerBox");
		static readonly int LayerParamsId = Shader.PropertyToID("_LayerParams");

		/// <summary>Stable key for the one persistent warning shown when globe terrain detail cannot load.</summary>
		public const string DetailFailureKey = "globe-detail";
		const int MaxListedFailedDetailTextures = 3;

		/// <summary>Loaded texture names already reported by this app process, case-sensitively (Ordinal).</summary>
		static readonly HashSet<string> failedDetailTextures = new(StringComparer.Ordinal);

		/// <summary>Loaded texture names in the order they first failed this process, for the truthful message.</summary>
		static readonly List<string> failedDetailOrder = new();

		/// <summary>
		/// Static fields can outlive a play session when domain reload is skipped, so the dedupe
		/// state is cleared at subsystem registration.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetOnLoad() => ResetDetailFailureTrackingForTest();

		/// <summary>
		/// Drops failure-dedupe state so unit tests can call <see cref="ReportDetailLoadFailure"/> repeatedly;
		/// runtime reloads also reset via <see cref="ResetOnLoad"/>.
		/// </summary>
		public static void ResetDetailFailureTrackingForTest()
		{
			failedDetailTextures.Clear();
			failedDetailOrder.Clear();
		}

		/// <summary>
		/// Repeated detail-texture load failures aggregate into one notice
		/// ("Globe terrain detail texture failed to load (layer omitted): <file>") instead of one
		/// warning per frame/layer. Each loaded texture name reports at most once for the rest of the app process.
		/// </summary>
		public static void ReportDetailLoadFailure(string textureName, Exception error)
		{
			// Blank names become "(unnamed)", and the trimmed name is the dedupe key, so "a.png"
			// and " a.png " report once.
			var name = string.IsNullOrWhiteSpace(textureName) ? "(unnamed)" : textureName.Trim();
			if (!failedDetailTextures.Add(name)) return;
			failedDetailOrder.Add(name);
			var errorText = !string.IsNullOrWhiteSpace(error?.Message) ? error.Message.Trim() : error?.GetType().Name ?? "unknown error";
			// Read before Report, so the console line depends on what FailureNotice held for the
			// key before this failure.
			var log = FailureNotice.WasLogged(DetailFailureKey);
			// The notice is reported under one key, with its message rebuilt from every name that
			// has failed so far.
			FailureNotice.Report(
				DetailFailureKey,
				FormatFailedDetailTextures(failedDetailOrder),
				errorText);
			if (log)
				Debug.LogError($"FailureNotice [{DetailFailureKey}]: Globe terrain detail texture failed to load (layer omitted): {name}. ({errorText})");
		}

		static string FormatFailedDetailTextures(List<string> failed)
		{
			if (failed.Count == 1)
				return $"Globe terrain detail texture failed to load (layer omitted): {failed[0]}.";
			var message = new StringBuilder("Globe terrain detail textures failed to load (layers omitted): ");
			// At most three names are listed, e.g. five failures a to e give "a, b, c (+2 more)."
			var shown = MaxListedFailedDetailTextures < failed.Count ? MaxListedFailedDetailTextures : failed.Count;
			for (var i = 0; i < shown; i++)
			{
				if (i > 0) message.Append(", ");
				message.Append(failed[i]);
			}
			var rest = failed.Count - shown;
			if (rest > 0) message.Append(" (+").Append(rest).Append(" more)");
			message.Append('.');
			return message.ToString();
		}

		/// <summary>Up to MaxLoadsInFlight planet overlays read at a time; budget-deferred ones wait their turn.</summary>
		const int MaxLoadsInFlight = 1;

		readonly List<(GlobeData.Layer layer, Texture2D texture)> layers = new();
		readonly Vector4[] boxes = new Vector4[MaxLayers];
		readonly Vector4[] parameters = new Vector4[MaxLayers];
		readonly float[] amounts = new float[MaxLayers];
		readonly bool[] failed = new bool[MaxLayers];

		/// <summary>Background reads of the activated layers (null when idle or already resident).</summary>
		readonly TextureLoad[] loads = new TextureLoad[MaxLayers];
		/// Whether a detail layer is still being read in the background.
		public bool Loading => loads.Any(load => load != null);

		// Which regional site's content this globe should show: of the sites whose region reaches the
		// view, the nearest one, ties broken by name so the match is deterministic.
		string localSite;

		void UpdateLocalSelection(double lat, double lon, double altitude, float aspect)
		{
			// Sites whose regional box covers the view centre, padded by the visible half-extent.
			var latitudeRadius = altitude * Math.Tan(21 * Math.PI / 180) / 111194.92664455873;
			// Longitude padding widens by aspect and by 1 / cos(latitude), with the cosine floored
			// at 0.01 so it stays finite near the poles.
			var longitudeRadius = latitudeRadius * aspect / Math.Max(0.01, Math.Cos(lat * Math.PI / 180));
			var direction = GlobeMath.LatLonToSphere(lat, lon);
			// Longitude is tried at -360, 0 and +360, so a view centre matches boxes written in
			// either wrapped range.
			bool Covers(GlobeData.Bbox box, double latPad, double lonPad) =>
				lat + latPad >= box.south && lat - latPad <= box.north &&
				new[] { -360, 0, 360 }.Any(shift => lon + shift + lonPad >= box.west && lon + shift - lonPad <= box.east);
			// Each detail layer needs a regional layer with the same localSite, or First throws.
			// inside uses the padded test, near the unpadded one, and axis is the chord from the
			// view direction to the detail box centre.
			List<(string site, bool inside, bool near, float axis)> candidates =
				(from detail in Data.layers where detail.kind == "detail"
				 let regional = Data.layers.First(l => l.localSite == detail.localSite && l.kind == "regional")
				 select (detail.localSite,
				         Covers(regional.bbox, latitudeRadius, longitudeRadius),
				         Covers(regional.bbox, 0, 0),
				         (GlobeMath.LatLonToSphere((detail.bbox.south + detail.bbox.north) / 2,
				                                   (detail.bbox.west + detail.bbox.east) / 2) - direction).magnitude))
				.Where(s => s.Item2).OrderByDescending(s => s.Item3).ThenBy(s => s.Item4)
				.ThenBy(s => s.Item1, StringComparer.Ordinal).ToList();
			// Candidates are already ordered near first, then by axis, then by ordinal name; an
			// empty list clears the choice.
			if (candidates.Count == 0) { localSite = null; return; }
			// A current site that is no longer a candidate yields a default tuple with a null
			// site, forcing a switch. Otherwise, with a best axis of 0.10, a current site at 0.11
			// stays and one at 0.12 is replaced.
			var current = candidates.FirstOrDefault(s => s.site == localSite);
			// Keep the current site while it is as close as the best candidate and its centre lies
			// within 15% of the best candidate's distance.
			localSite = current.site != null && (current.near || !candidates[0].near) && current.axis <= candidates[0].axis * 1.15
				? current.site : candidates[0].site;
		}

		/// <summary>Streaming imagery.</summary>
		ViewportImagery stream;
		float streamVisibility;
		readonly Vector4[] streamBoxes = new Vector4[2];
		readonly Vector4[] streamParams = new Vector4[2];

		void UpdateStream(double lat, double lon, double altitude, ViewportImagery.Footprint footprint, float delta)
		{
			stream.Update(lat, lon, altitude, footprint, Quaternion.Inverse(Orientation), delta);
			// Fade the streamed imagery in while the wanted tile is planned.
			var visible = stream.Wanted?.status == "planned" ? 1 : 0;
			// The fade eases at the same rate as the layer amounts, so it also fades out when
			// nothing is planned.
			streamVisibility = Mathf.Lerp(streamVisibility, visible, 1 - Mathf.Exp(-10 * delta));
			var atlases = new[] { stream.Current, stream.Incoming };
			for (var i = 0; i < 2; i++)
			{
				var atlas = atlases[i];
				// An empty slot binds the black texture, so it never keeps pointing at an earlier
				// frame's atlas.
				earthMaterial.SetTexture($"_Stream{i}", atlas != null && atlas.texture != null ? atlas.texture : Texture2D.blackTexture);
				if (atlas == null)
				{
					streamParams[i] = Vector4.zero;
					continue;
				}
				var box = atlas.plan.bbox;
				var southY = ViewportImagery.MercatorY(box.south);
				// Each box goes up as west, the Mercator Y of the south edge, the longitude width,
				// and the Mercator difference between the south and north edges.
				streamBoxes[i] = new((float)box.west, (float)southY,
					(float)(box.east - box.west), (float)(southY - ViewportImagery.MercatorY(box.north)));
				var match = ViewportImagery.FrameWeight(box, stream.Wanted?.footprint);
				var quality = ViewportImagery.QualityWeight(
					stream.Wanted?.footprint ?? footprint, atlas.plan.provider);
				// The slot's weight is the smallest of fade-in, frame fit and provider quality, so
				// any one of them can hide it.
				var alpha = Mathf.Min(streamVisibility, Mathf.Min(match, quality));
				// The incoming tile is weighted by the cross-fade blend.
				streamParams[i] = new(alpha * (i == 0 ? 1 : stream.Blend), 0, 0.015f, 0);
			}
			earthMaterial.SetVectorArray("_StreamBox", streamBoxes);
			earthMaterial.SetVectorArray("_StreamParams", streamParams);
		}

		public GlobeView() { }
	}
}
