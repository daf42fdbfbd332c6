/*
 * Turns an override's groundCover section into painted areas and answers which cover lies under a
 * point. Load parses and checks the JSON, throwing InvalidDataException on an unknown cover name
 * or a ring of fewer than three points. ClassAt classifies one point, and Rasterize writes the
 * same classification into a byte grid of cover codes. Both give the same priority: hedge beds,
 * then the last area containing the point, then the extent's default. The lawn colour, stripe and
 * blade fields are settings read alongside and kept as given.
 */
using System;
using System.Collections.Generic;
using Torlavex.World.Buildings;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.World
{
	/// <summary>
	/// The flat painting of where the lawn, the fill banks and the planted
	/// beds are — an override's <c>groundCover</c>, in world coordinates.
	/// </summary>
	/// <remarks>
	/// Areas fill in order and the last one covering a point wins, so a band is
	/// listed after the surround it sits in. A hedge bed carries the hedge as a
	/// polyline instead of a polygon; anywhere that polyline comes within the
	/// bed's margin plus half the hedge's own width takes the hedge's bed, so
	/// the strip sits against the hedge.
	/// </remarks>
	public sealed class SiteGroundCover
	{
		/// <summary>The four cover kinds. Code 0 is reserved for "unpainted".</summary>
		public static readonly string[] Classes = { Lawn, Bank, Bed, Planted };

		/// <summary>
		/// These strings are the JSON cover names, and their order in Classes fixes their codes:
		/// lawn 1, bank 2, bed 3, planted 4.
		/// </summary>
		public const string Lawn = "lawn";
		public const string Bank = "bank";
		public const string Bed = "bed";
		public const string Planted = "planted";

		/// <summary>Set once the override's <c>groundCover</c> has loaded.</summary>
		public string Default;
		/// <summary>
		/// The outer ring of the painting; a point inside it but in no area or hedge bed takes
		/// Default, and Load requires at least three points.
		/// </summary>
		public List<Vector2> Extent;
		/// <summary>
		/// Kept in file order; later entries win both in ClassAt, which scans backwards and stops
		/// at the first hit, and in Rasterize, which fills forwards and overwrites.
		/// </summary>
		public readonly List<(string id, string kind, List<Vector2> ring)> Areas = new List<(string, string, List<Vector2>)>();

		/// <summary>
		/// Null when the override has no hedgeBeds section, which turns hedge beds off in both
		/// ClassAt and Rasterize.
		/// </summary>
		public string HedgeBedCover;
		/// <summary>
		/// Extra reach in metres beyond half a hedge's width; Load falls back to 0.4 when
		/// marginMeters is absent.
		/// </summary>
		public float HedgeBedMargin;

		/// <summary>
		/// The lawn's colour, authored as sRGB like every <c>"colorSrgb"</c> in
		/// a site override; the albedo scale applies on top of it.
		/// </summary>
		public Color LawnSrgb = new Color(0.5058824f, 160f / 255f, 85f / 255f); // 129,160,85
		/// <summary>
		/// Multiplies the lawn colour; Load sets it back to 1 when the lawn section omits
		/// albedoScale.
		/// </summary>
		public float LawnAlbedoScale = 1f;
		public float StripeHeadingDegrees;
		/// <summary>
		/// These defaults, 1.7 m and 0.05, are the same values Load falls back to, so a lawn
		/// section without these keys leaves them unchanged.
		/// </summary>
		public float StripeWidth = 1.7f;
		public float StripeContrast = 0.05f;
		/// <summary>
		/// How much the lawn stripes break up into patches, from 0 to 1.
		/// </summary>
		public float PatchVariation;
		/// <summary>
		/// The lawn blades' height range in metres.
		/// </summary>
		public Vector2 BladeHeight = new Vector2(0.05f, 0.08f);
		/// <summary>
		/// A bit per cover code whose cover draws grass blades.
		/// </summary>
		public int BladeClasses;

		/// <summary>
		/// Whether the given cover draws grass blades.
		/// </summary>
		public bool DrawsBlades(string cover) => cover != null && (BladeClasses & (1 << Code(cover))) != 0;

		/// <summary>
		/// The cover's code: its place in <see cref="Classes"/> plus one, or 0
		/// for no cover or an unknown one.
		/// </summary>
		public static int Code(string cover) => cover != null ? Array.IndexOf(Classes, cover) + 1 : 0;

		/// <summary>
		/// Whether the painted cover clears the wild ground under it. Off by default.
		/// </summary>
		public bool ClearsWildGround;

		/// <summary>
		/// Read from softGridInk in Load; false when the key is absent.
		/// </summary>
		public bool SoftGridInk;

		/// <summary>
		/// The polygons the cleared wild ground keys on: the extent ring, then
		/// the areas' rings — hedge beds are not polygons. Empty when
		/// <c>ClearsWildGround</c> is off.
		/// </summary>
		public List<List<Vector2>> ClearedPolygons()
		{
			var polygons = new List<List<Vector2>>();
			if (!ClearsWildGround) return polygons;
			// The extent goes first and the areas follow in file order; hedge beds add nothing to
			// this list.
			polygons.Add(Extent);
			foreach (var (_, _, ring) in Areas) polygons.Add(ring);
			return polygons;
		}

		/// <summary>
		/// The class of one point: a hedge bed by proximity to a hedge, the last
		/// area containing it, or <see cref="Default"/> inside the extent;
		/// null outside the painting altogether.
		/// </summary>
		public string ClassAt(Vector2 p, IReadOnlyList<SiteHedge> hedges = null)
		{
			// Hedge beds are checked first and return at once, so they outrank every area and the
			// extent, matching Rasterize, which paints them last.
			if (HedgeBedCover != null && hedges != null)
			{
				foreach (var hedge in hedges)
					for (int i = 0; i + 1 < hedge.Points.Count; i++)
					{
						// Distance from p to the segment.
						var a = hedge.Points[i];
						var d = hedge.Points[i + 1] - a;
						// t is p's projection onto the segment as a fraction of its length,
						// clamped to 0..1 so the nearest point stays on the segment. The 1e-6
						// floor stops a zero-length segment from dividing by zero; t is then 0 and
						// the distance is to the single point. Example: a = (0,0), b = (4,0), p =
						// (2,1) gives t = 0.5, nearest (2,0), distance 1.
						float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / Mathf.Max(1e-6f, d.sqrMagnitude));
						// With a 1 m hedge and the default 0.4 margin, points within 0.9 m of the
						// polyline take the hedge bed.
						if (Vector2.Distance(p, a + d * t) <= hedge.Width / 2f + HedgeBedMargin)
							return HedgeBedCover;
					}
			}
			// Scanning backwards returns the last area containing p, the same area that
			// Rasterize's forward fills leave on top.
			for (int i = Areas.Count - 1; i >= 0; i--)
				if (Inside(Areas[i].ring, p)) return Areas[i].kind;
			// An area lying outside the extent is still returned above; only a point in no area
			// falls back to the extent test.
			return Inside(Extent, p) ? Default : null;
		}

		/// <summary>
		/// Paints the codes into a row-major <c>[z][x]</c> buffer of the
		/// grid (0 = outside the painting). Extent first, areas over
		/// it, hedge beds last — the same priority <see cref="ClassAt"/> reads.
		/// </summary>
		public void Rasterize(byte[] codes, int width, int height, float minX, float minZ, float step,
			IReadOnlyList<SiteHedge> hedges)
		{
			// Fill never writes cells outside a ring, so the buffer must start at 0 for untouched
			// cells to read as outside the painting.
			Fill(codes, width, height, minX, minZ, step, Extent, (byte)Code(Default));
			// Each later area overwrites earlier ones and the extent where they overlap.
			foreach (var (_, kind, ring) in Areas)
				Fill(codes, width, height, minX, minZ, step, ring, (byte)Code(kind));
			if (HedgeBedCover == null || hedges == null) return;
			byte bedCode = (byte)Code(HedgeBedCover);
			foreach (var hedge in hedges)
			{
				// bed2 is the bed's reach from the hedge's centre line: half the width plus the
				// margin.
				float bed2 = hedge.Width / 2f + HedgeBedMargin;
				for (int i = 0; i + 1 < hedge.Points.Count; i++)
				{
					var a = hedge.Points[i];
					var d = hedge.Points[i + 1] - a;
					// The segment's bounding box is grown by bed2, floored and ceiled outward into
					// cell indices and clamped to the grid, so only nearby cells get the distance
					// test. Example: minX = 0, step = 0.5, a segment spanning x from 2 to 4 and
					// bed2 = 0.9 give x0 = floor(2.2) = 2 and x1 = ceil(9.8) = 10. When the box
					// lies off the grid, the upper index ends below the lower one and the loops do
					// nothing.
					int x0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.x, a.x + d.x) - bed2 - minX) / step));
					int x1 = Mathf.Min(width - 1, Mathf.CeilToInt((Mathf.Max(a.x, a.x + d.x) + bed2 - minX) / step));
					int z0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.y, a.y + d.y) - bed2 - minZ) / step));
					int z1 = Mathf.Min(height - 1, Mathf.CeilToInt((Mathf.Max(a.y, a.y + d.y) + bed2 - minZ) / step));
					for (int iz = z0; iz <= z1; iz++)
						for (int ix = x0; ix <= x1; ix++)
						{
							// Each cell is tested at its centre, the same sample point Fill uses,
							// so a cell becomes bed when its centre is within bed2 of the segment.
							var p = new Vector2(minX + (ix + 0.5f) * step, minZ + (iz + 0.5f) * step);
							float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / Mathf.Max(1e-6f, d.sqrMagnitude));
							if (Vector2.Distance(p, a + d * t) <= bed2) codes[iz * width + ix] = bedCode;
						}
				}
			}
		}

		/// <summary>
		/// Even–odd scanline fill: for each grid row it finds where the ring's edges cross the
		/// row's centre line, sorts those x values, and paints the cells whose centres lie between
		/// each pair of crossings.
		/// </summary>
		static void Fill(byte[] codes, int width, int height, float minX, float minZ, float step,
			List<Vector2> ring, byte code)
		{
			var crossings = new List<float>();
			for (int iz = 0; iz < height; iz++)
			{
				float z = minZ + (iz + 0.5f) * step;
				crossings.Clear();
				for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
				{
					var a = ring[i];
					var b = ring[j];
					// Comparing with strict > at both ends counts a vertex lying exactly on the
					// row once and skips horizontal edges, so the division below never has a zero
					// denominator.
					if ((a.y > z) != (b.y > z))
						crossings.Add(a.x + (z - a.y) * (b.x - a.x) / (b.y - a.y));
				}
				crossings.Sort();
				// Cell columns between the crossings (cell centres, even–odd).
				for (int k = 0; k + 1 < crossings.Count; k += 2)
				{
					// Subtracting 0.5 moves a crossing into cell-centre units, and ceil and floor
					// keep only cells whose centres fall inside the span. Example: minX = 0, step
					// = 1, crossings at 2.3 and 5.7 give x0 = ceil(1.8) = 2 and x1 = floor(5.2) =
					// 5, which are the cells centred at 2.5 to 5.5.
					int x0 = Mathf.Max(0, Mathf.CeilToInt((crossings[k] - minX) / step - 0.5f));
					int x1 = Mathf.Min(width - 1, Mathf.FloorToInt((crossings[k + 1] - minX) / step - 0.5f));
					for (int ix = x0; ix <= x1; ix++) codes[iz * width + ix] = code;
				}
			}
		}

		/// <summary>
		/// Even–odd ray cast toward +x: each edge that straddles p's y and crosses to the right of
		/// p flips the result, so an odd count means inside. It uses the same straddle test as
		/// Fill, which keeps the division defined.
		/// </summary>
		static bool Inside(List<Vector2> ring, Vector2 p)
		{
			bool inside = false;
			for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
			{
				var a = ring[i];
				var b = ring[j];
				if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
					inside = !inside;
			}
			return inside;
		}

		/// <summary>
		/// Reads the override's <c>groundCover</c>, or null when the file has
		/// none.
		/// </summary>
		/// <remarks>
		/// <paramref name="site"/> is only needed for a <c>lanaiSemicircle</c>
		/// area: its ring is derived from the house's lanai, not typed.
		/// </remarks>
		public static SiteGroundCover Load(string siteId, SiteData site = null)
		{
			// An empty id, a missing file or a file without a groundCover object returns null
			// instead of throwing.
			string path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
			if (string.IsNullOrEmpty(siteId) || !File.Exists(path)) return null;
			var json = SiteOverrides.Read(path);
			if (json["groundCover"] is not JObject gc) return null;
			// klass accepts only the four class names, for which Code is above 0, and returns the
			// name unchanged; anything else, null included, throws with the list of valid names.
			string klass(string value, string what)
			{
				if (Code(value) <= 0)
					throw new InvalidDataException(path + ": groundCover " + what + " is '" + value +
						"'; use one of " + string.Join(", ", Classes) + ".");
				return value;
			}
			// polygon reads a JSON array of two-number points; a missing array reads as empty and
			// so fails the three-point minimum.
			List<Vector2> polygon(JToken points, string what)
			{
				var ring = new List<Vector2>();
				foreach (var point in points ?? new JArray())
					ring.Add(new Vector2((float)point[0], (float)point[1]));
				if (ring.Count < 3)
					throw new InvalidDataException(path + ": groundCover " + what + " needs a polygon of at least 3 points.");
				return ring;
			}
			// default and extent are required: if either is missing, klass or polygon throws.
			var cover = new SiteGroundCover
			{
				Default = klass((string)gc["default"], "default"),
				Extent = polygon(gc["extent"], "extent"),
			};
			cover.ClearsWildGround = (bool?)gc["clearsWildGround"] ?? false;
			cover.SoftGridInk = (bool?)gc["softGridInk"] ?? false;
			// In grassBlades only lawn is accepted under classes; a different but valid cover name
			// still throws.
			if (gc["grassBlades"] is JObject blades)
			{
				foreach (var name in blades["classes"] ?? new JArray())
				{
					if (klass((string)name, "grassBlades classes") != Lawn)
						throw new InvalidDataException(path + ": groundCover grassBlades classes names '" + name +
							"'; only " + Lawn + " draws blades.");
					// Lawn's code is 1, so this sets the bit with value 2, the bit DrawsBlades
					// tests; naming lawn twice sets the same bit.
					cover.BladeClasses |= 1 << Code(Lawn);
				}
				// Only a two-element array replaces the 0.05–0.08 default, and the check below
				// runs either way.
				if (blades["heightMeters"] is JArray range && range.Count == 2)
					cover.BladeHeight = new Vector2((float)range[0], (float)range[1]);
				// The checks are written as negations so that a NaN bound also fails.
				if (!(cover.BladeHeight.x > 0f) || !(cover.BladeHeight.y >= cover.BladeHeight.x))
					throw new InvalidDataException(path + ": groundCover grassBlades heightMeters is " +
						cover.BladeHeight + "; give [min, max] with 0 < min <= max.");
			}
			foreach (var a in gc["areas"] ?? new JArray())
			{
				// An area with a shape object takes its ring from the lanai; otherwise it must
				// give a polygon.
				var shape = a["shape"] as JObject;
				List<Vector2> ring;
				if (shape != null)
				{
					// Derived from another object, so only when the site is given.
					if (site != null)
					{
						string designId = (string)shape["lanaiSemicircle"];
						// A null from LanaiFront throws, naming the area and the design; otherwise
						// the result becomes a semicircle ring with the given number of segments,
						// 24 when unset.
						var (front, sideLeft, sideRight) = BuildingDesigns.LanaiFront(site, designId)
							?? throw new InvalidDataException(path + ": groundCover area " + a["id"] +
								" takes its shape from the lanai of " + designId +
								", which the site data does not have.");
						cover.Areas.Add(((string)a["id"],
							klass((string)a["cover"], "area " + a["id"]),
							SitePad.LanaiSemicircle((front, sideLeft, sideRight), (int?)shape["segments"] ?? 24)));
					}
				}
				else
				{
				ring = polygon(a["polygon"], "area " + a["id"]);
					// The painting's edge, rounded where its section asks.
					var edge = SiteSoftEdges.Of(siteId, (string)a["id"]);
					// Only a positive corner radius replaces the ring; otherwise the typed polygon
					// is kept.
					if (edge is { } rounded && rounded.CornerRadius > 0f)
						ring = SiteSoftEdges.Round(ring, rounded.CornerRadius, 12f);
					cover.Areas.Add(((string)a["id"], klass((string)a["cover"], "area " + a["id"]), ring));
				}
			}
			if (gc["hedgeBeds"] is JObject bed)
			{
				// Setting HedgeBedCover is what turns hedge beds on, and the name must still be
				// one of the four classes.
				cover.HedgeBedCover = klass((string)bed["cover"], "hedgeBeds");
				cover.HedgeBedMargin = (float?)bed["marginMeters"] ?? 0.4f;
			}
			if (gc[Lawn] is JObject lawn)
			{
				// colorSrgb is read as 0–255 channels and divided down, so [129, 160, 85]
				// reproduces the default colour; only the first three entries are read.
				if (lawn["colorSrgb"] is JArray rgb)
					cover.LawnSrgb = new Color((float)rgb[0] / 255f, (float)rgb[1] / 255f, (float)rgb[2] / 255f);
				cover.LawnAlbedoScale = (float?)lawn["albedoScale"] ?? 1f;
				cover.StripeHeadingDegrees = (float?)lawn["stripeHeadingDegrees"] ?? 0f;
				cover.StripeWidth = (float?)lawn["stripeWidthMeters"] ?? 1.7f;
				cover.StripeContrast = (float?)lawn["stripeContrast"] ?? 0.05f;
				// patchVariation is clamped into 0..1; the stripe values are taken as given.
				cover.PatchVariation = Mathf.Clamp01((float?)lawn["patchVariation"] ?? 0f);
			}
			return cover;
		}
	}
}
