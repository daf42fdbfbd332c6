/*
 * Lays tyre tracks on a site. It reads track entries from the site's override JSON, works out the
 * path a vehicle's rear axle takes from a drawn lead path to a prop, offsets that path into four
 * wheel paths and builds one ribbon mesh for them. RearPath follows the lead points, joins the
 * last lead heading to the prop's heading with Dubins, then drives a final straight to where the
 * rear axle ends up. WheelTracks turns the rear poses into four point lists of equal length.
 * BuildMesh lays these on the ground with a fade keyed to distance along the rear path, and Build
 * chooses the height source and attaches the mesh under a parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Torlavex.World.Buildings;
using UnityEngine;
namespace Torlavex.World
{
	public static class SiteTracks
	{
		/// <summary>One set of tyre tracks: the lead path in the site frame (x, z), the prop it ends at, and the vehicle's
		/// dimensions in metres.</summary>
		public sealed class Track
		{
			public string Id;
			public string Prop;
			/// <summary>
			/// Points in the site frame, read from [x, z] pairs; Load requires at least two.
			/// </summary>
			public List<Vector2> Lead;
			public float TurnRadius, FinalStraight, Wheelbase, RearAxle, Gauge;
			public float TyreWidth, FadeMeters;
		}

		/// <summary>A point and the heading the vehicle faces there, in radians, in the site frame.</summary>
		public struct Pose
		{
			public Vector2 Position;
			public float Heading;
			/// <summary>
			/// A heading of 0 faces +x, and a quarter turn faces +z.
			/// </summary>
			public Vector2 Forward => new Vector2(Mathf.Cos(Heading), Mathf.Sin(Heading));
		}

		public static List<Track> Load(string siteId)
		{
			var tracks = new List<Track>();
			string path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
			if (string.IsNullOrEmpty(siteId) || !File.Exists(path))
				return tracks;
			// A file with no tyreTracks block yields an empty list rather than an error.
			foreach (JToken entry in SiteOverrides.Read(path)["tyreTracks"] ?? new JArray())
			{
				var lead = new List<Vector2>();
				foreach (JToken node in (JArray)entry["lead"] ?? new JArray())
					lead.Add(new Vector2((float)node[0], (float)node[1]));
				if (lead.Count < 2)
					throw new InvalidDataException(path + ": tyre track " + entry["id"] + " needs a \"lead\" of at least 2 points.");
				tracks.Add(new Track
				{
					Id = (string)entry["id"],
					Prop = (string)entry["prop"],
					Lead = lead,
					TurnRadius = (float?)entry["turnRadiusMeters"] ?? 4.5f,
					FinalStraight = (float?)entry["finalStraightMeters"] ?? 1f,
					Wheelbase = (float?)entry["wheelbaseMeters"] ?? 1.829f,
					RearAxle = (float?)entry["rearAxleMeters"] ?? 0.823f,
					Gauge = (float?)entry["gaugeMeters"] ?? 1.24f,
					TyreWidth = (float?)entry["tyreWidthMeters"] ?? 0.21f,
					FadeMeters = (float?)entry["fadeMeters"] ?? 12f,
				});
			}
			return tracks;
		}

		/// <summary>The poses the rear axle passes through: along the lead path, then a turning path to the start of the final
		/// straight, then the straight to where the prop's rear axle sits.</summary>
		public static List<Pose> RearPath(Track track, SiteProp prop)
		{
			// A pose at the same spot as the one before it is skipped.
			var poses = new List<Pose>();
			// Points within 0.1 mm of the last one are dropped, so each join between segments and
			// the turn contributes a single point.
			void add(Vector2 p, float heading)
			{
				if (poses.Count > 0 && Vector2.Distance(poses[poses.Count - 1].Position, p) < 1e-4f)
					return;
				poses.Add(new Pose { Position = p, Heading = heading });
			}
			void addSegment(Vector2 a, Vector2 b)
			{
				float heading = Mathf.Atan2(b.y - a.y, b.x - a.x);
				// A 1 m segment gives 5 steps and 6 points at 0.2 m spacing; the first point
				// usually repeats the previous end, and add drops it.
				int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / Step));
				for (int s = 0; s <= steps; s++)
					add(Vector2.Lerp(a, b, s / (float)steps), heading);
			}
			for (int i = 0; i + 1 < track.Lead.Count; i++)
				addSegment(track.Lead[i], track.Lead[i + 1]);
			Vector2 end = track.Lead[track.Lead.Count - 1];
			// The turn starts facing along the last lead segment.
			float t0 = Mathf.Atan2(end.y - track.Lead[track.Lead.Count - 2].y, end.x - track.Lead[track.Lead.Count - 2].x);
			Vector2 forward = new Vector2(Mathf.Cos(prop.Heading), Mathf.Sin(prop.Heading));
			// With the default rear axle of 0.823 m and final straight of 1 m, the turn ends 1.823
			// m behind the prop position along its heading, and the straight covers the last 1 m
			// to the axle.
			Vector2 axle = prop.Position - forward * track.RearAxle;
			Vector2 turnStart = axle - forward * track.FinalStraight;
			foreach (Pose pose in Dubins(end, t0, turnStart, prop.Heading, track.TurnRadius))
				add(pose.Position, pose.Heading);
			addSegment(turnStart, axle);
			return poses;
		}

		/// <summary>The shortest arc, straight and arc path between two poses at a fixed turning radius, trying each turning
		/// direction at either end, sampled about every <see cref="Step"/> metres.</summary>
		public static List<Pose> Dubins(Vector2 p0, float t0, Vector2 p1, float t1, float r)
		{
			// Brings an angle into [0, 2π), so -π/2 becomes 3π/2; this keeps each arc's sweep
			// positive in its own turning direction.
			static float Wrap(float a)
			{
				a %= 2f * Mathf.PI;
				return a < 0 ? a + 2f * Mathf.PI : a;
			}
			// Point on a turning circle for heading psi: the centre plus r to one side of psi for
			// bz 1 and to the other for -1. At psi = t0 it gives back p0.
			Vector2 OnCircle(Vector2 by, int bz, float psi) => by + bz * r * new Vector2(Mathf.Sin(psi), -Mathf.Cos(psi));

			float best = float.MaxValue;
			int leadBy = 0, arriveBy = 0;
			float leadEnds = 0, straight = 0, leadOn = 0, arriveOn = 0;
			Vector2 leadCentre = default, arriveCentre = default;
			// c1 and c2 pick the turning side at each end: 1 puts the circle centre at heading +
			// 90 degrees (turning toward increasing heading), and -1 puts it on the other side.
			foreach (int c1 in new[] { 1, -1 })
				foreach (int c2 in new[] { 1, -1 })
				{
					Vector2 g0 = p0 + c1 * r * new Vector2(-Mathf.Sin(t0), Mathf.Cos(t0));
					Vector2 g1 = p1 + c2 * r * new Vector2(-Mathf.Sin(t1), Mathf.Cos(t1));
					Vector2 d = g1 - g0;
					float dist = d.magnitude;
					// Coincident circle centres leave no tangent direction, so that combination is
					// skipped.
					if (dist < 1e-5f)
						continue;
					// Sine of the tangent's offset from the centre line. It is 0 when both circles
					// turn the same way (outer tangent) and ±2r/dist for opposite turns, which has
					// no solution when the centres are closer than 2r.
					float cos = -r * (c2 - c1) / dist;
					if (Mathf.Abs(cos) > 1)
						continue;
					float th = Mathf.Atan2(d.y, d.x) + Mathf.Asin(cos);
					// Length of the straight: the centre-to-centre vector projected onto the
					// tangent direction th.
					float on = d.x * Mathf.Cos(th) + d.y * Mathf.Sin(th);
					// Arc sweeps in radians, each measured in its circle's turning direction; for
					// example, r 4.5 with both circles turning positive, t0 0 and th π/2 gives o =
					// π/2 and a first arc of about 7.07 m.
					float o = Wrap(c1 * (th - t0));
					float i = Wrap(c2 * (t1 - th));
					float travel = r * (o + i) + on;
					if (travel < best)
					{
						best = travel;
						leadBy = c1; arriveBy = c2;
						leadEnds = th; straight = on;
						leadOn = o; arriveOn = i;
						leadCentre = g0; arriveCentre = g1;
					}
				}
			// Reached only when all four combinations were skipped.
			if (best == float.MaxValue)
				throw new InvalidOperationException("Tyre tracks: no turning path between the poses.");

			var route = new List<Pose>();
			// The 7.07 m arc above takes ceil(7.07 / 0.2) = 36 steps; the first arc includes its
			// start pose, while the straight and second arc start from s = 1 so no point repeats.
			int steps = Mathf.Max(1, Mathf.CeilToInt(r * leadOn / Step));
			for (int s = 0; s <= steps; s++)
			{
				float psi = t0 + leadBy * leadOn * s / steps;
				route.Add(new Pose { Position = OnCircle(leadCentre, leadBy, psi), Heading = psi });
			}
			Vector2 from = route[route.Count - 1].Position;
			Vector2 unit = new Vector2(Mathf.Cos(leadEnds), Mathf.Sin(leadEnds));
			steps = Mathf.Max(1, Mathf.CeilToInt(straight / Step));
			for (int s = 1; s <= steps; s++)
				route.Add(new Pose { Position = from + unit * straight * s / steps, Heading = leadEnds });
			steps = Mathf.Max(1, Mathf.CeilToInt(r * arriveOn / Step));
			for (int s = 1; s <= steps; s++)
			{
				float psi = leadEnds + arriveBy * arriveOn * s / steps;
				route.Add(new Pose { Position = OnCircle(arriveCentre, arriveBy, psi), Heading = psi });
			}
			return route;
		}
		public const string MaterialResource = "Props/Tyre tracks";
		/// <summary>How far above the ground the tracks are laid, in metres.</summary>
		public const float Lift = 0.02f;
		/// <summary>
		/// Spacing in metres between sampled poses.
		/// </summary>
		public const float Step = 0.2f;

		/// <summary>The four wheels' paths: the rear pair at the poses, then the front pair a wheelbase ahead, each half the
		/// gauge to either side.</summary>
		public static List<Vector2>[] WheelTracks(Track track, List<Pose> rear)
		{
			var roads = new List<Vector2>[] { new List<Vector2>(), new List<Vector2>(), new List<Vector2>(), new List<Vector2>() };
			foreach (Pose pose in rear)
			{
				Vector2 forward = pose.Forward;
				// Half the gauge on the heading + 90 degree side; roads 0 and 2 get +across, and
				// roads 1 and 3 get -across.
				Vector2 across = new Vector2(-forward.y, forward.x) * (track.Gauge / 2f);
				Vector2 axleForward = pose.Position + forward * track.Wheelbase;
				// Every road gets one point per rear pose, so BuildMesh can index the rear-path
				// distances with each road's own index.
				roads[0].Add(pose.Position + across);
				roads[1].Add(pose.Position - across);
				roads[2].Add(axleForward + across);
				roads[3].Add(axleForward - across);
			}
			return roads;
		}

		/// <summary>The site's tyre tracks as one mesh: a ribbon a tyre wide under each wheel, faded in at the start and out over
		/// the last metres. U runs across each ribbon and V along it. Null when the site has none.</summary>
		public static Mesh BuildMesh(string siteId, List<SiteProp> props, Func<float, float, float> groundY)
		{
			var positions = new List<Vector3>();
			var uv = new List<Vector2>();
			var colors = new List<Color>();
			var indices = new List<int>();
			foreach (Track track in Load(siteId))
			{
				SiteProp prop = props.Find(p => p.Id == track.Prop)
					?? throw new InvalidDataException("Tyre track " + track.Id + " names prop " + track.Prop + ", which the site does not have.");
				List<Pose> rear = RearPath(track, prop);
				// Cumulative distance along the rear path, shared by all four wheels so that their
				// fades line up.
				float[] along = new float[rear.Count];
				for (int i = 1; i < rear.Count; i++)
					along[i] = along[i - 1] + Vector2.Distance(rear[i - 1].Position, rear[i].Position);
				float end = along[along.Length - 1];
				foreach (List<Vector2> road in WheelTracks(track, rear))
				{
					int start = positions.Count;
					float distance = 0;
					for (int i = 0; i < road.Count; i++)
					{
						if (i > 0)
							distance += Vector2.Distance(road[i - 1], road[i]);
						// A difference between the two neighbours gives the ribbon's direction;
						// the first and last points use their single neighbour instead.
						Vector2 direction = (road[Mathf.Min(i + 1, road.Count - 1)] - road[Mathf.Max(i - 1, 0)]).normalized;
						Vector2 across = new Vector2(-direction.y, direction.x);
						float remaining = end - along[i];
						// Alpha is 0.75 where the path ends at the prop and drops to 0 once a
						// point is FadeMeters or more back; it also rises from 0 over the first
						// 1.5 m. With FadeMeters 12, a point 6 m from the end and past the first
						// 1.5 m gets 0.75 × 0.5 = 0.375.
						float alpha = 0.75f * (1f - Mathf.SmoothStep(0f, 1f, remaining / track.FadeMeters))
							* Mathf.SmoothStep(0f, 1f, along[i] / 1.5f);
						for (int edge = 0; edge < 2; edge++)
						{
							// Edge 0 sits half a tyre width to one side of the wheel path and edge
							// 1 to the other. V is the distance along this wheel's own path, so
							// front and rear ribbons can differ in length.
							Vector2 offset = road[i] + across * (edge - 0.5f) * track.TyreWidth;
							positions.Add(SiteFrame.ToUnity(offset.x, groundY(offset.x, offset.y) + Lift, offset.y));
							uv.Add(new Vector2(edge, distance));
							colors.Add(new Color(1, 1, 1, alpha));
						}
					}
					for (int cell = 0; cell + 1 < road.Count; cell++)
					{
						// Each cell joins two consecutive vertex pairs into two triangles,
						// counting from this ribbon's first vertex at start.
						int a = start + cell * 2, b = a + 1, c = a + 2, d = a + 3;
						indices.AddRange(new[] { a, c, b, b, c, d });
					}
				}
			}
			if (indices.Count == 0)
				return null;
			var mesh = new Mesh { name = siteId + " tyre tracks" };
			// Past this count, 16-bit indices could not address every vertex.
			if (positions.Count > 65000)
				mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			mesh.SetVertices(positions);
			mesh.SetUVs(0, uv);
			mesh.SetColors(colors);
			mesh.SetTriangles(indices, 0);
			mesh.RecalculateNormals();
			mesh.RecalculateBounds();
			return mesh;
		}

		public static void Build(string siteId, List<SiteProp> props, Func<float, float, float> groundY, Transform parent)
		{
			// Sample the drawn ground surface where there is one, and the terrain elsewhere.
			TriangleSurface surface = DrawnGround.Surface;
			// SampleNear may return null away from the drawn surface, which sends that point to
			// groundY.
			Func<float, float, float> profile = surface == null ? groundY : (float x, float z) => surface.SampleNear(x, z) ?? groundY(x, z);
			Mesh mesh = BuildMesh(siteId, props, profile);
			if (mesh == null)
				return;
			var material = Resources.Load<Material>(MaterialResource);
			if (material == null)
			{
				Debug.LogError("Tyre tracks: the material Resources/" + MaterialResource + " is missing; run Torlavex ▸ Setup Project.");
				return;
			}
			TerrainBuilder.MeshObject("Tyre tracks", mesh, material, parent, false);
			Debug.Log("Tyre tracks: " + mesh.triangles.Length / 3 + " triangles.");
		}
	}

}
