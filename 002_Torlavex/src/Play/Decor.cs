/*
 * Holds fixed limits, ranges and millisecond timings for decor, a check for a JSON flag, and two
 * views of one shared catalog; both views call Load on every access before returning their static
 * collection.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Play {
	public static partial class Decor {
		public const int RecordLimit = 1024;
		public const int TreeLimit = 3;
		public const int TrunkCm = 30;
		public const int BloomSoil = 3;
		public const int SuperSoil = 4;
		public const int SownCm = 10;
		/// <summary>
		/// Values ending in Ms are milliseconds, so 180000 here is 180 seconds.
		/// </summary>
		public const long WiltMs = 180000L;
		public const int LightColors = 10;
		public const int LightSquares = 12;
		public const int TiltMin = -30;
		public const int TiltMax = 90;
		public const string CameraItem = "timelapse-camera";
		public const int CameraLimit = 5;
		public const int PitchMin = -80;
		public const int PitchMax = 85;
		public const int FovMin = 10;
		public const int FovMax = 90;
		public const int HourMin = 0;
		public const int HourMax = 23;
		public const int MaxUpCm = 3000;
		public const int OrchidHighestCm = 244;
		private const int MaxCorners = 16;
		private const int MaxLegs = 8;
		private const int MaxHeightCm = 1000;
		public const int AllHeightsCm = 100000;
		public const int MaxSpots = 16;
		public const int WallOrchidCm = 15;
		public const int MaxLiftCm = 60;
		public const int LiftStepCm = 1;
		public const int MaxDeepestCm = 30;
		public const int MaxHighestCm = 120;
		public const int VariantLimit = 16;
		private const long MaxOffsetCm = 100000;
		private const long MaxSafe = 9007199254740991L;                                  // JS's Number.MAX_SAFE_INTEGER
		public const int MaxPalettes = 64;
		public const int MaxPaletteWeight = 1000;
		public const long GrowMonthMs = 25000L;
		/// <summary>
		/// At 25000 ms per month, 240 months comes to 6,000,000 ms, which is 100 minutes.
		/// </summary>
		public const int MaxBloomMonths = 240;
		public const long LifeYearMs = 300000L;
		/// <summary>
		/// At 300000 ms per year, 200 years comes to 60,000,000 ms.
		/// </summary>
		public const int MaxLifeYears = 200;
		public const long WiltEndMs = 50000L;
		public const long FadeMs = 30000L;
		/// <summary>
		/// Same value as MaxSafe, 2^53 − 1, the largest integer a double can hold exactly.
		/// </summary>
		public const long Never = 9007199254740991L;
		public const long StageMs = 65000L;
		public const int MaxStageCap = 4;

		/// <summary>
		/// Entries keyed by id; order holds the same catalog as a sequence, and both are read
		/// through the properties below after Load.
		/// </summary>
		static Dictionary<string, Entry> catalog;
		static List<Entry> order;

		/// <summary>
		/// -50 to 49 covers 100 integers, one more below zero than above; the up pair likewise
		/// covers 10.
		/// </summary>
		public const int YawFineLowest = -50;
		public const int YawFineHighest = 49;
		public const int UpFineLowest = -5;
		public const int UpFineHighest = 4;
		public const int SpinHighest = 3599;
		public const int OrchidOutHighestMm = 30000;
		public const string CameraUnlockKey = "timelapse.unlocked";
		public const long FelledHostOrchidPercent = 50L;
		public const long RegrowMs = 120000L;
		public const long StarterStock = 5L;
		public const long MaxStock = 1000000000L;
		private const long SineScale = 10000000L;
		private const long MaxFloorCm = 10000000L;
		private const long TopCellCm = 20L;
		private const int MaxStack = 64;
		public const long StumpOrchidHighestPercent = 95L;
		public const long WallNearMm = 4000L;

		/// <summary>
		/// True only for a real JSON boolean true; a null item, a missing key, the string "true" or
		/// the number 1 all give false without throwing.
		/// </summary>
		public static bool Sown(JToken item) => item?["sown"]?.Type == JTokenType.Boolean && (bool)item["sown"];
		public static IReadOnlyDictionary<string, Entry> Catalog { get { Load(); return catalog; } }
		public static IReadOnlyList<Entry> Entries { get { Load(); return order; } }

		/// <summary>
		/// Reads the catalogue once from Resources/Decor/looks.json. A missing or invalid file
		/// leaves it empty (items then draw as grey boxes), and later calls do not try again.
		/// </summary>
		static void Load() {
			if (catalog != null) return;
			catalog = new Dictionary<string, Entry>(StringComparer.Ordinal);
			order = new List<Entry>();
			var file = Resources.Load<TextAsset>("Decor/looks");
			if (file == null) {
				Debug.LogError("Decor: Resources/Decor/looks.json is missing; the decor catalogue is empty.");
				return;
			}
			try { (catalog, order) = Read(JObject.Parse(file.text)); }
			catch (Exception e) when (e is FormatException || e is JsonException) {
				Debug.LogError("Decor: the decor catalogue in Resources/Decor/looks.json is invalid: " + e.Message);
			}
		}

	}
}
