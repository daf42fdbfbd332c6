/*
 * Reads the groundGrade section of a site's override and publishes it to shaders as global
 * properties. Apply is the entry point. It invalidates the ground clipmap, then reads the gain and
 * saturation, the reach, the continuous-land flag and the grass-canopy settings through the static
 * helpers and sets each global, writing zeros or neutral values for parts that are absent. The
 * helpers check as they read and throw InvalidDataException on malformed arrays or out-of-range
 * values. CanopyCoverageMap is the only value kept as state, set by Apply.
 */
using Torlavex.Ground;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.World
{
	/// <summary>
	/// A site's colour shift over its ground — an override's
	/// <c>groundGrade</c>, a gain and a saturation — together with the
	/// grass canopy settings the same section carries.
	/// </summary>
	public static class SiteGroundGrade
	{
		/// <summary>
		/// The grass canopy's colour and its height range in metres, from
		/// <c>groundGrade.grassCanopy</c> and <c>grassCanopyMeters</c>
		/// (default 30–110); zero when the canopy is absent.
		/// </summary>
		public static (Vector4 leafColour, Vector2 heightRangeMeters) GrassCanopy(JObject document, string path)
		{
			var value = document?["groundGrade"]?["grassCanopy"];
			// A missing section or key gives a zero colour and range, which Apply reads as no
			// canopy.
			if (value == null) return (Vector4.zero, Vector2.zero);
			if (value is not JArray rgb || rgb.Count != 3)
				throw new InvalidDataException(path + ": \"groundGrade\" \"grassCanopy\" needs [r, g, b].");
			// The range defaults to 30–110 m and must increase, and a grassCanopyMeters array of
			// any other length is ignored. The returned colour's w is 1, so a present canopy never
			// equals zero, even for [0, 0, 0].
			var range = new Vector2(30f, 110f);
			if (document["groundGrade"]["grassCanopyMeters"] is JArray given && given.Count == 2)
				range = new Vector2((float)given[0], (float)given[1]);
			if (range.y <= range.x)
				throw new InvalidDataException(path + ": \"grassCanopyMeters\" needs [none, full] with full beyond none.");
			return (new Vector4((float)rgb[0], (float)rgb[1], (float)rgb[2], 1f), range);
		}

		/// <summary>The tone <c>groundGrade.grassUnderBlades</c> names; zero when
		/// it is absent.</summary>
		public static Vector4 GrassUnder(JToken grade, string path)
		{
			var value = grade?["grassUnderBlades"];
			if (value == null) return Vector4.zero;
			// Every channel must be above 0, and w is fixed at 1, so a present tone always differs
			// from the zero that means absent.
			if (value is not JArray rgb || rgb.Count != 3 || rgb.Any(v => (float)v <= 0f))
				throw new InvalidDataException(path + ": \"groundGrade\" \"grassUnderBlades\" needs [r, g, b], each above 0.");
			return new Vector4((float)rgb[0], (float)rgb[1], (float)rgb[2], 1f);
		}

		/// <summary>Whether <c>groundGrade.grassCanopyOver</c> names the soil
		/// rather than the ground, which is the default.</summary>
		public static bool CanopyOverSoil(JToken grade, string path)
		{
			// A missing key reads as ground; any name other than ground or soil throws instead of
			// falling back.
			var name = (string)grade?["grassCanopyOver"] ?? "ground";
			if (name != "ground" && name != "soil")
				throw new InvalidDataException(path + ": \"grassCanopyOver\" is \"ground\" or \"soil\", not \"" + name + "\".");
			return name == "soil";
		}
		/// <summary>
		/// Property ids are looked up once when the class initialises, so Apply sets globals by id.
		/// </summary>
		static readonly int GradeId = Shader.PropertyToID("_TorlavexGroundGrade");
		static readonly int ReachId = Shader.PropertyToID("_TorlavexGroundGradeReach");
		static readonly int CanopyId = Shader.PropertyToID("_TorlavexGrassCanopy");
		static readonly int CanopyRangeId = Shader.PropertyToID("_TorlavexGrassCanopyRange");
		static readonly int CanopyTopId = Shader.PropertyToID("_TorlavexGrassCanopyTop");
		static readonly int CanopySoilOnlyId = Shader.PropertyToID("_TorlavexGrassCanopySoilOnly");
		static readonly int CanopyMaxId = Shader.PropertyToID("_TorlavexGrassCanopyMax");
		static readonly int DrawnDeficitId = Shader.PropertyToID("_TorlavexGrassDrawnDeficit");
		static readonly int UnderId = Shader.PropertyToID("_TorlavexGrassUnder");
		/// <summary><c>groundGrade.grassCanopyCoverageMap</c>, on by default.</summary>
		public static bool CanopyCoverageMap { get; private set; } = true;

		/// <summary>The override's gain and saturation, or zero when it has
		/// none.</summary>
		public static Vector4 Load(string siteId)
		{
			// An empty id or a missing file gives zero, which Apply treats as no grade.
			string path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
			if (string.IsNullOrEmpty(siteId) || !File.Exists(path)) return Vector4.zero;
			return FromJson(SiteOverrides.Read(path), path);
		}

		/// <summary>The same grade read from an already-parsed document.</summary>
		public static Vector4 FromJson(JObject document, string path)
		{
			if (document["groundGrade"] is not JObject grade) return Vector4.zero;
			// A section holding only canopy keys gives no grade; saturation without gain throws,
			// because gain is then missing.
			if (grade["gain"] == null && grade["saturation"] == null) return Vector4.zero;
			if (grade["gain"] is not JArray gain || gain.Count != 3)
				throw new InvalidDataException(path + ": \"groundGrade\" needs \"gain\" as [r, g, b].");
			// Saturation defaults to 1 and must be positive, so a real grade has w above 0 and
			// never equals Vector4.zero, which keeps that value free to mean no grade.
			float saturation = (float?)grade["saturation"] ?? 1f;
			if (saturation <= 0f)
				throw new InvalidDataException(path + ": the ground grade's saturation must be above 0.");
			return new Vector4((float)gain[0], (float)gain[1], (float)gain[2], saturation);
		}

		/// <summary>The grade's reach in metres (<c>groundGrade.reachMeters</c>, default 2500–6000).</summary>
		public static Vector2 Reach(JObject document)
		{
			// Only a two-element array replaces the 2500–6000 m default, and its values are not
			// ordered or range-checked.
			if (document?["groundGrade"]?["reachMeters"] is JArray reach && reach.Count == 2)
				return new Vector2((float)reach[0], (float)reach[1]);
			return new Vector2(2500f, 6000f);
		}

		/// <summary>The override's <c>groundGrade.continuousLand</c>; false when
		/// it is absent.</summary>
		public static bool Continuous(string siteId)
		{
			string path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
			if (string.IsNullOrEmpty(siteId) || !File.Exists(path)) return false;
			// A missing groundGrade or continuousLand key reads as false.
			return (bool?)SiteOverrides.Read(path)["groundGrade"]?["continuousLand"] ?? false;
		}

		/// <summary><c>groundGrade.grassCanopyDrawnDeficit</c>: [start, full, most, texture];
		/// zero when it is absent.</summary>
		public static Vector4 DrawnDeficit(JToken grade, string path)
		{
			var token = grade?["grassCanopyDrawnDeficit"];
			if (token == null) return Vector4.zero;
			if (token is not JArray d || d.Count != 4)
				throw new InvalidDataException(path + ": \"groundGrade\" \"grassCanopyDrawnDeficit\" needs [start, full, most, texture].");
			var v = new Vector4((float)d[0], (float)d[1], (float)d[2], (float)d[3]);
			// Example: [10, 40, 0.6, 0.3] passes, since full 40 is beyond start 10 and most and
			// texture lie in 0..1; [40, 10, 0.6, 0.3] throws. Because the first check is negated,
			// a NaN start or full fails too.
			if (!(v.y > v.x) || v.z < 0f || v.z > 1f || v.w < 0f || v.w > 1f)
				throw new InvalidDataException(path + ": \"grassCanopyDrawnDeficit\" needs full beyond start, and most and texture within 0–1.");
			return v;
		}

		public static void Apply(string siteId)
		{
			// Invalidation comes first and happens even when the site has no override file.
			using (PerfMarkers.Load("GradeClipmap").Auto()) GroundClipmap.Invalidate();
			var grade = Load(siteId);
			string path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
			// Reach is read only when a grade exists; with no grade, both reach values and the
			// continuous flag are 0.
			var range = grade == Vector4.zero ? Vector2.zero : Reach(SiteOverrides.Read(path));
			Shader.SetGlobalVector(GradeId, grade);
			// z carries continuousLand as 1 or 0 and is 1 only when a grade exists as well; w is
			// always 0.
			Shader.SetGlobalVector(ReachId, new Vector4(range.x, range.y,
				grade != Vector4.zero && Continuous(siteId) ? 1f : 0f, 0f));
			// With no file, the canopy reads as absent and the later lookups through grade2 fall
			// back to their defaults.
			var (leafColour, heightRange) = File.Exists(path)
				? GrassCanopy(SiteOverrides.Read(path), path)
				: (Vector4.zero, Vector2.zero);
			Shader.SetGlobalVector(CanopyId, leafColour);
			var grade2 = File.Exists(path) ? SiteOverrides.Read(path)["groundGrade"] : null;
			// x and y are the canopy's height range; z and w pass grassCanopyDensity and
			// grassCanopyUnderBlades through unchecked, as 0 when absent.
			Shader.SetGlobalVector(CanopyRangeId, new Vector4(heightRange.x, heightRange.y,
				(float?)grade2?["grassCanopyDensity"] ?? 0f, (float?)grade2?["grassCanopyUnderBlades"] ?? 0f));
			// With no canopy colour, top becomes 0 and the max share 1 whatever the file says;
			// otherwise each is clamped into 0..1.
			Shader.SetGlobalFloat(CanopyTopId,
				leafColour == Vector4.zero ? 0f : Mathf.Clamp01((float?)grade2?["grassCanopyTop"] ?? 0f));
			Shader.SetGlobalFloat(CanopyMaxId,
				leafColour == Vector4.zero ? 1f : Mathf.Clamp01((float?)grade2?["grassCanopyMaxShare"] ?? 1f));
			// GrassUnder and CanopyOverSoil run only when a canopy exists, so without one their
			// checks are skipped and a bad value does not throw.
			Shader.SetGlobalVector(UnderId,
				leafColour == Vector4.zero ? Vector4.zero : GrassUnder(grade2, path));
			Shader.SetGlobalFloat(CanopySoilOnlyId,
				leafColour != Vector4.zero && CanopyOverSoil(grade2, path) ? 1f : 0f);
			// DrawnDeficit is always read and checked, then cross-checked against the canopy.
			// These checks run after the globals above are set and before DrawnDeficitId and
			// CanopyCoverageMap are set.
			var drawnDeficit = DrawnDeficit(grade2, path);
			if (drawnDeficit != Vector4.zero && leafColour == Vector4.zero)
				throw new InvalidDataException(path + ": \"grassCanopyDrawnDeficit\" needs \"grassCanopy\": the ground fills the deficit with the canopy's colour.");
			// A missing grassCanopyUnderBlades compares as false, so only a positive value
			// conflicts.
			if (drawnDeficit != Vector4.zero && (float?)grade2?["grassCanopyUnderBlades"] > 0f)
				throw new InvalidDataException(path + ": \"grassCanopyDrawnDeficit\" replaces \"grassCanopyUnderBlades\" (the fill sets the share under the drawn clumps): remove one of them.");
			Shader.SetGlobalVector(DrawnDeficitId, drawnDeficit);
			// Defaults to true when the key or the whole section is missing.
			CanopyCoverageMap = (bool?)grade2?["grassCanopyCoverageMap"] ?? true;
			// Logs only when a grade is set, with values to at most two decimals, e.g. gain 0.9 1
			// 1.1, saturation 0.85.
			if (grade != Vector4.zero)
				Debug.Log($"Ground grade for {siteId}: " +
					$"gain {grade.x:0.##} {grade.y:0.##} {grade.z:0.##}, " +
					$"saturation {grade.w:0.##}.");
		}
	}
}
