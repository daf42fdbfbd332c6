/*
 * Reads neighbouring-house rectangles from a site's override JSON and cleans the site ground
 * photo. Each house is blended toward the mean of the darker 70% of a ground ring around it, then
 * the image gets two box-blur passes sized to the hex radius, and a mip chain is built by 2x2
 * averaging. Load does all of this on the calling thread. LoadOverFrames waits on a TextureLoad,
 * runs Process and Levels on a worker task and uploads the prepared levels. Bounds are minimum x,
 * minimum z, width and depth in metres, with pixel row 0 at the maximum-z edge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.World;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Torlavex.Ground
{
	/// <summary>The ground photo around the site: neighbouring houses painted out and the hex mosaic smoothed.</summary>
	public static class ContextGround
	{
		public static List<Footprint> LoadFootprints(string siteId)
		{
			List<Footprint> none = new List<Footprint>();
			string path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
			// An empty site id or a missing override file gives an empty list, not an error.
			if (string.IsNullOrEmpty(siteId) || !File.Exists(path)) return none;
			return ParseFootprints(SiteOverrides.Read(path));
		}

		public static List<Footprint> ParseFootprints(JObject document)
		{
			List<Footprint> footprints = new List<Footprint>();
			// No neighborHouses array means no houses; a missing heading, length or width defaults
			// to 0 degrees, 11 m or 8 m, and the heading is stored in radians.
			foreach (JToken house in document["neighborHouses"] ?? new JArray())
			{
				footprints.Add(new Footprint
				{
					Center = new Vector2((float)house["x"], (float)house["z"]),
					Heading = ((float?)house["headingDegrees"] ?? 0f) * Mathf.Deg2Rad,
					Length = (float?)house["lengthMeters"] ?? 11f,
					Width = (float?)house["widthMeters"] ?? 8f
				});
			}
			return footprints;
		}

		public static Texture2D Load(string path, Vector4 bounds, float hexRadius, IReadOnlyList<Footprint> houses)
		{
			Stopwatch watch = Stopwatch.StartNew();
			// LoadImage replaces the 2x2 size, and keeping the texture readable lets GetPixels32
			// read the decoded pixels.
			Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = Path.GetFileName(path) };
			if (!texture.LoadImage(File.ReadAllBytes(path), false))
			{
				UnityEngine.Object.Destroy(texture);
				throw new InvalidDataException("Cannot decode texture " + path + ".");
			}
			Color32[] pixels = texture.GetPixels32();
			float metersPerPixel = bounds.z / texture.width;
			Process(pixels, texture.width, texture.height, bounds, hexRadius, houses);
			texture.SetPixels32(pixels);
			// Builds mip levels from the processed pixels and drops the CPU copy, so the pixels
			// can't be read back afterwards.
			texture.Apply(true, true);
			texture.wrapMode = TextureWrapMode.Clamp;
			texture.anisoLevel = 8;
			texture.filterMode = FilterMode.Trilinear;
			// The hex size is logged in pixels: a 3 m hex radius at 0.25 m per pixel prints 12.0
			// px.
			Debug.Log(string.Format("Context ground: {0} houses filled, hex mosaic smoothed ({1:F1} px hexes) ", houses.Count, hexRadius / metersPerPixel)
				+ string.Format("in {0:F0} ms.", watch.Elapsed.TotalMilliseconds));
			return texture;
		}

		/// <summary>Loads the photo as Load does, with the pixel work off the main thread.</summary>
		public static IEnumerator LoadOverFrames(TextureLoad load, string path, Vector4 bounds, float hexRadius, IReadOnlyList<Footprint> houses, Action<Texture2D> done)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!load.IsDone) yield return null;
			Texture2D loaded = load.Take();
			int width = loaded.width;
			int height = loaded.height;
			Color32[] pixels = loaded.GetPixels32();
			// Size and pixels are read first; only the array reaches the worker, and the decoded
			// texture is destroyed before the work starts.
			UnityEngine.Object.Destroy(loaded);
			Task<List<Color32[]>> work = Workers.Run(() =>
			{
				Process(pixels, width, height, bounds, hexRadius, houses);
				return Levels(pixels, width, height);
			});
			while (!work.IsCompleted) yield return null;
			// A worker failure is rethrown in the coroutine, and done is never called.
			if (work.Exception != null) throw work.Exception.GetBaseException();
			Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true, false) { name = Path.GetFileName(path) };
			List<Color32[]> levels = work.Result;
			// Levels runs down to 1x1 like the texture's own chain; both counts bound the loop.
			for (int level = 0; level < texture.mipmapCount && level < levels.Count; level++)
				texture.SetPixels32(levels[level], level);
			// No mip regeneration here, so the averaged levels just set are kept; the CPU copy is
			// released.
			texture.Apply(false, true);
			texture.wrapMode = TextureWrapMode.Clamp;
			texture.anisoLevel = 8;
			texture.filterMode = FilterMode.Trilinear;
			float metersPerPixel = bounds.z / width;
			Debug.Log(string.Format("Context ground: {0} houses filled, hex mosaic smoothed ({1:F1} px hexes) ", houses.Count, hexRadius / metersPerPixel)
				+ string.Format("in {0:F0} ms over frames.", watch.Elapsed.TotalMilliseconds));
			done(texture);
		}

		/// <summary>The number of pixels in a full mip chain for this size.</summary>
		public static int ChainLength(int width, int height)
		{
			// Sums each level down to 1x1: 4x2 gives 8 + 2 + 1 = 11 pixels.
			int total = 0;
			while (true)
			{
				total += width * height;
				if (width == 1 && height == 1) return total;
				width = Mathf.Max(1, width / 2);
				height = Mathf.Max(1, height / 2);
			}
		}

		/// <summary>Fills the smaller levels of a chain from its first one; returns where each level starts.</summary>
		public static List<int> LevelsInto(Color32[] chain, int width, int height)
		{
			// chain must hold at least ChainLength pixels with level 0 at the front; each level is
			// written right after the one before it.
			List<int> starts = new List<int> { 0 };
			int start = 0;
			while (width > 1 || height > 1)
			{
				int halfWidth = Mathf.Max(1, width / 2);
				int halfHeight = Mathf.Max(1, height / 2);
				int next = start + width * height;
				for (int y = 0; y < halfHeight; y++)
				{
					// Indexes are clamped, so a side of one pixel reuses it: a 1x4 level averages
					// each pixel with itself, and an odd last row or column is not sampled.
					int y0 = Mathf.Min(height - 1, y * 2);
					int y1 = Mathf.Min(height - 1, y * 2 + 1);
					for (int x = 0; x < halfWidth; x++)
					{
						int x0 = Mathf.Min(width - 1, x * 2);
						int x1 = Mathf.Min(width - 1, x * 2 + 1);
						chain[next + y * halfWidth + x] = Average(
							chain[start + y0 * width + x0], chain[start + y0 * width + x1],
							chain[start + y1 * width + x0], chain[start + y1 * width + x1]);
					}
				}
				starts.Add(next);
				start = next;
				width = halfWidth;
				height = halfHeight;
			}
			return starts;
		}

		/// <summary>The full mip chain of an image, one array per level.</summary>
		public static List<Color32[]> Levels(Color32[] pixels, int width, int height)
		{
			// Level 0 is the given array itself, not a copy.
			List<Color32[]> levels = new List<Color32[]> { pixels };
			while (width > 1 || height > 1)
			{
				int halfWidth = Mathf.Max(1, width / 2);
				int halfHeight = Mathf.Max(1, height / 2);
				Color32[] above = levels[levels.Count - 1];
				Color32[] level = new Color32[halfWidth * halfHeight];
				for (int y = 0; y < halfHeight; y++)
				{
					int y0 = Mathf.Min(height - 1, y * 2);
					int y1 = Mathf.Min(height - 1, y * 2 + 1);
					for (int x = 0; x < halfWidth; x++)
					{
						int x0 = Mathf.Min(width - 1, x * 2);
						int x1 = Mathf.Min(width - 1, x * 2 + 1);
						level[y * halfWidth + x] = Average(
							above[y0 * width + x0], above[y0 * width + x1],
							above[y1 * width + x0], above[y1 * width + x1]);
					}
				}
				levels.Add(level);
				width = halfWidth;
				height = halfHeight;
			}
			return levels;
		}

		private static Color32 Average(Color32 a, Color32 b, Color32 c, Color32 d)
		{
			// The +2 rounds to nearest: 1, 1, 2 and 2 average 1.5 and give 2.
			return new Color32(
				(byte)((a.r + b.r + c.r + d.r + 2) / 4),
				(byte)((a.g + b.g + c.g + d.g + 2) / 4),
				(byte)((a.b + b.b + c.b + d.b + 2) / 4),
				(byte)((a.a + b.a + c.a + d.a + 2) / 4));
		}

		public static void Process(Color32[] pixels, int width, int height, Vector4 bounds, float hexRadius, IReadOnlyList<Footprint> houses)
		{
			float metersPerPixel = bounds.z / width;
			// A 2 m hex radius gives a 4.2 m fully painted band around the rectangle that fades
			// out by 6.6 m.
			float margin = hexRadius * 1.6f + 1f;
			float soft = hexRadius * 1.2f;
			FillHouses(pixels, width, height, bounds, houses, margin, soft);
			// Blur radius is 0.8 of the hex radius in pixels, at least 1: 2 m at 0.25 m per pixel
			// gives 6, a 13-pixel window; two box passes give a triangular weighting.
			int radius = Mathf.Max(1, Mathf.RoundToInt(hexRadius / metersPerPixel * 0.8f));
			Color32[] temp = new Color32[pixels.Length];
			BoxBlur(pixels, temp, width, height, radius);
			BoxBlur(pixels, temp, width, height, radius);
		}

		private static Vector2 World(Vector4 bounds, int width, int height, int i, int j)
		{
			return new Vector2(bounds.x + (i + 0.5f) / width * bounds.z, bounds.y + (1f - (j + 0.5f) / height) * bounds.w);
		}

		/// <summary>Paints each house out with the darker part of the ground in a ring around it.</summary>
		private static void FillHouses(Color32[] pixels, int width, int height, Vector4 bounds, IReadOnlyList<Footprint> houses, float margin, float soft)
		{
			if (houses == null || houses.Count == 0) return;
			List<Footprint> near = new List<Footprint>();

			int Column(float x) { return Mathf.FloorToInt((x - bounds.x) / bounds.z * width); }
			int Row(float z) { return Mathf.FloorToInt((1f - (z - bounds.y) / bounds.w) * height); }
			bool NearAnyHouse(Vector2 point, float within)
			{
				foreach (Footprint other in near)
					if (other.Distance(point) < within) return true;
				return false;
			}

			foreach (Footprint house in houses)
			{
				// Reach bounds the box holding the house, its fade and the 6 m sampling ring
				// beyond it.
				float reach = house.Reach + margin + soft + 6f;
				near.Clear();
				// near keeps every house whose painted zone could touch this box, the house itself
				// included.
				foreach (Footprint other in houses)
					if ((other.Center - house.Center).magnitude < reach + other.Reach + margin + soft)
						near.Add(other);

				int colMin = Mathf.Max(0, Column(house.Center.x - reach));
				int colMax = Mathf.Min(width - 1, Column(house.Center.x + reach));
				// Rows grow toward smaller z, so the higher z edge gives the first row.
				int rowMin = Mathf.Max(0, Row(house.Center.y + reach));
				int rowMax = Mathf.Min(height - 1, Row(house.Center.y - reach));
				if (colMin > colMax || rowMin > rowMax) continue;

				List<Color32> ring = new List<Color32>();
				for (int j = rowMin; j <= rowMax; j++)
				{
					for (int i = colMin; i <= colMax; i++)
					{
						Vector2 point = World(bounds, width, height, i, j);
						float distance = house.Distance(point);
						// Ring pixels lie 0 to 6 m beyond the fade and outside every nearby
						// house's painted zone, so houses don't tint the fill colour. Houses
						// earlier in the list have already been painted when a later one samples
						// its ring.
						if (distance < margin + soft || distance > margin + soft + 6f || NearAnyHouse(point, margin + soft)) continue;
						ring.Add(pixels[j * width + i]);
					}
				}
				if (ring.Count == 0) continue;

				ring.Sort((a, b) => Luma(a).CompareTo(Luma(b)));
				// Takes the darkest 70% by luma, at least one: 50 ring pixels average the 35
				// darkest.
				int taken = Mathf.Max(1, ring.Count * 7 / 10);
				float r = 0f, g = 0f, bl = 0f;
				for (int k = 0; k < taken; k++)
				{
					r += ring[k].r;
					g += ring[k].g;
					bl += ring[k].b;
				}
				Color fill = new Color(r / taken, g / taken, bl / taken);

				for (int j = rowMin; j <= rowMax; j++)
				{
					for (int i = colMin; i <= colMax; i++)
					{
						float distance = house.Distance(World(bounds, width, height, i, j));
						if (distance >= margin + soft) continue;
						// Weight is 1 up to margin, including inside the house where distance is
						// negative, and eases to 0 at margin + soft; alpha is kept.
						float weight = 1f - Mathf.SmoothStep(0f, 1f, (distance - margin) / soft);
						int index = j * width + i;
						Color32 old = pixels[index];
						pixels[index] = new Color32(
							(byte)Mathf.RoundToInt(Mathf.Lerp(old.r, fill.r, weight)),
							(byte)Mathf.RoundToInt(Mathf.Lerp(old.g, fill.g, weight)),
							(byte)Mathf.RoundToInt(Mathf.Lerp(old.b, fill.b, weight)),
							old.a);
					}
				}
			}
		}

		private static void BoxBlur(Color32[] pixels, Color32[] temp, int width, int height, int radius)
		{
			// Rows go into temp, then columns come back into pixels, so the result ends in the
			// input array and temp is only scratch.
			Workers.For(0, height, j => Line(pixels, temp, j * width, 1, width, radius), -1);
			Workers.For(0, width, i => Line(temp, pixels, i, width, height, radius), -1);
		}

		/// <summary>A running box average along one row or column, edges clamped, alpha kept.</summary>
		private static void Line(Color32[] source, Color32[] target, int start, int stride, int count, int radius)
		{
			// Indexes are clamped to the line, so edge pixels repeat past the ends.
			Color32 At(int index) { return source[start + Mathf.Clamp(index, 0, count - 1) * stride]; }

			int r = 0, g = 0, b = 0;
			int span = 2 * radius + 1;
			// Primes the window for position 0. Each step then adds the pixel entering on the
			// right and removes the one leaving on the left; with radius 1 the span is 3, and the
			// integer division truncates.
			for (int k = -radius; k <= radius; k++)
			{
				Color32 c = At(k);
				r += c.r;
				g += c.g;
				b += c.b;
			}
			for (int k = 0; k < count; k++)
			{
				byte alpha = source[start + k * stride].a;
				target[start + k * stride] = new Color32((byte)(r / span), (byte)(g / span), (byte)(b / span), alpha);
				Color32 entering = At(k + radius + 1);
				Color32 leaving = At(k - radius);
				r += entering.r - leaving.r;
				g += entering.g - leaving.g;
				b += entering.b - leaving.b;
			}
		}

		internal static float Luma(Color32 c)
		{
			// Weights of the usual Rec. 601 luma, used here to order ring pixels from dark to
			// light.
			return 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;
		}

		/// <summary>A house as a rectangle on the ground, in metres.</summary>
		public struct Footprint
		{
			public Vector2 Center;
			public float Heading;
			public float Length;
			public float Width;

			/// <summary>Signed distance from the rectangle; negative inside.</summary>
			public float Distance(Vector2 p)
			{
				Vector2 offset = p - Center;
				Vector2 axis = new Vector2(Mathf.Cos(Heading), Mathf.Sin(Heading));
				// along and across are how far p lies beyond the half-length on the heading axis
				// and beyond the half-width on its perpendicular. For an 11 by 8 house at heading
				// 0, a point 10 m ahead gives 4.5, and the point (7.5, 7) lies off a corner,
				// giving the square root of 13, about 3.61.
				float along = Mathf.Abs(Vector2.Dot(offset, axis)) - Length / 2f;
				float across = Mathf.Abs(offset.x * -axis.y + offset.y * axis.x) - Width / 2f;
				if (along > 0f && across > 0f) return Mathf.Sqrt(along * along + across * across);
				return Mathf.Max(along, across);
			}

			public float Reach
			{
				// Half the diagonal, the radius of a circle around the rectangle: 11 by 8 gives
				// about 6.80 m.
				get { return 0.5f * Mathf.Sqrt(Length * Length + Width * Width); }
			}
		}
	}
}
