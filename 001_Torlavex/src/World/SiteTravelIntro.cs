/*
 * Reads a site's fly-in settings from its override JSON, checks them and turns them into camera
 * values. Load finds the file by site id and hands its travelIntro block to Parse. Parse requires
 * flight and view objects, reads an optional list of frame points and then rejects out-of-range
 * values. Fit and Target place the view target and frame points on the ground through a height
 * callback, and Fit passes them on to EyeLevel.Fit.
 */
using System;
using System.IO;
using Torlavex.CameraControl;
using UnityEngine;
using Newtonsoft.Json.Linq;
#nullable disable
namespace Torlavex.World
{
	/// <summary>A site's fly-in, read from the <c>travelIntro</c> block of its override: where the flight starts
	/// (<c>FlightLat</c>, <c>FlightLon</c>, <c>FlightMeters</c>) and the view it settles on (<c>TargetX</c>, <c>TargetZ</c>,
	/// <c>TargetLift</c>, <c>Distance</c>, <c>PitchDegrees</c>, <c>HeadingDegrees</c>).</summary>
	public sealed class SiteTravelIntro
	{
		public const double CoverStartFactor = 1.6;
		/// <summary>The farthest back the view is fitted out to, in metres.</summary>
		public const float MostDistance = 400;
		/// <summary>How far the view settles back from the target, in metres; at least 3.</summary>
		public float Distance;
		public float PitchDegrees;
		public float HeadingDegrees;
		public double FlightLat, FlightLon, FlightMeters;
		public float TargetX, TargetZ, TargetLift;
		/// <summary>Points the view should keep in frame, as (x, height above ground, z).</summary>
		public Vector3[] Frame = Array.Empty<Vector3>();
		/// <summary>
		/// A rectangle built from its min and max corners, passed to EyeLevel.Fit as the part of
		/// the view the frame points should fit in.
		/// </summary>
		public static readonly Rect FreeView = Rect.MinMaxRect(0.06f, 0.3f, 0.94f, 0.85f);

		/// <summary>
		/// Heading turns the opposite way to yaw: a heading of 90 degrees gives a yaw of -π/2.
		/// </summary>
		public float Yaw => -HeadingDegrees * Mathf.Deg2Rad;
		public float Pitch => PitchDegrees * Mathf.Deg2Rad;

		private static string FilePath(string siteId) => Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");

		/// <summary>The site's block, or null when the site has none.</summary>
		public static SiteTravelIntro Load(string siteId)
		{
			if (string.IsNullOrEmpty(siteId))
				return null;
			string path = FilePath(siteId);
			if (!File.Exists(path))
				return null;
			return Parse(SiteOverrides.Read(path)["travelIntro"], path);
		}

		/// <summary>Parses a <c>travelIntro</c> block; null when there is none.</summary>
		public static SiteTravelIntro Parse(JToken entry, string path)
		{
			// Accepts only JSON integers and floats; strings, booleans, nulls and missing keys all
			// throw, naming the key.
			Func<JToken, string, double> number = (value, what) =>
				value is JValue v && (v.Type == JTokenType.Integer || v.Type == JTokenType.Float)
					? (double)v : throw new InvalidDataException(path + ": travelIntro." + what + " needs a number.");
			if (entry == null)
				return null;
			// A travelIntro that is present but not an object is an error, unlike one that is
			// absent.
			var block = entry as JObject ?? throw new InvalidDataException(path + ": travelIntro must be an object.");
			var flight = block["flight"] as JObject ?? throw new InvalidDataException(path + ": travelIntro needs \"flight\" (lat, lon, heightMeters).");
			var view = block["view"] as JObject ?? throw new InvalidDataException(path + ": travelIntro needs \"view\" (x, z, distanceMeters, pitchDegrees, headingDegrees).");
			var intro = new SiteTravelIntro
			{
				FlightLat = number(flight["lat"], "flight.lat"),
				FlightLon = number(flight["lon"], "flight.lon"),
				FlightMeters = number(flight["heightMeters"], "flight.heightMeters"),
				TargetX = (float)number(view["x"], "view.x"),
				TargetZ = (float)number(view["z"], "view.z"),
				TargetLift = view["liftMeters"] == null ? 0f : (float)number(view["liftMeters"], "view.liftMeters"),
				Distance = (float)number(view["distanceMeters"], "view.distanceMeters"),
				PitchDegrees = (float)number(view["pitchDegrees"], "view.pitchDegrees"),
				HeadingDegrees = (float)number(view["headingDegrees"], "view.headingDegrees"),
			};
			if (block["frame"] is JToken frame)
			{
				// Stored as (x, height, z).
				var points = new System.Collections.Generic.List<Vector3>();
				// The JSON lists each point as [x, z, height], so index 2 becomes the Vector3's y
				// and index 1 its z.
				foreach (JToken node in frame as JArray ?? throw new InvalidDataException(path + ": travelIntro.frame must be a list of [x, z, height]."))
				{
					var point = node as JArray;
					if (point == null || point.Count != 3)
						throw new InvalidDataException(path + ": each travelIntro.frame point is [x, z, height].");
					points.Add(new Vector3(
						(float)number(point[0], "frame x"),
						(float)number(point[2], "frame height"),
						(float)number(point[1], "frame z")));
				}
				intro.Frame = points.ToArray();
			}
			// Range checks run only after the whole block has parsed.
			if (Math.Abs(intro.FlightLat) > 90 || Math.Abs(intro.FlightLon) > 180)
				throw new InvalidDataException(path + ": travelIntro.flight is not a latitude and longitude.");
			// The comparison is negated so that NaN fails as well.
			if (!(intro.FlightMeters >= 1000))
				throw new InvalidDataException(path + ": travelIntro.flight.heightMeters must be at least 1,000 m: the flight stays general.");
			// The negated comparison also rejects NaN here.
			if (!(intro.Distance >= 3f))
				throw new InvalidDataException(path + ": travelIntro.view.distanceMeters must be at least 3 m.");
			float floor = CameraControl.EyeLevel.LookUpFloor(intro.Distance);
			// The lower limit depends on the distance through LookUpFloor; the upper limit is 1.32
			// radians, about 75.6 degrees.
			if (intro.Pitch < floor || intro.Pitch > 1.32f)
				throw new InvalidDataException(path + System.FormattableString.Invariant(
					$": travelIntro.view.pitchDegrees must be within the site camera's pitch limits at {intro.Distance} m ({floor * Mathf.Rad2Deg:F1} to {1.32f * Mathf.Rad2Deg:F1}).") );
			return intro;
		}

		/// <summary>The distance the view backs off to from its target so that the frame points fit the free part of the view,
		/// between <see cref="Distance"/> and <see cref="MostDistance"/>.</summary>
		public float Fit(Func<float, float, float> groundY, float verticalFovDegrees, float aspect)
		{
			// The frame points, raised above the ground they stand on.
			var frame = new Vector3[Frame.Length];
			for (int i = 0; i < Frame.Length; i++)
				frame[i] = SiteFrame.ToUnity(Frame[i].x, groundY(Frame[i].x, Frame[i].z) + Frame[i].y, Frame[i].z);
			return CameraControl.EyeLevel.Fit(Target(groundY), Pitch, Yaw, frame, FreeView, verticalFovDegrees, aspect, groundY, Distance, MostDistance);
		}

		/// <summary>
		/// The view target stands TargetLift above the ground at (TargetX, TargetZ), converted to
		/// the Unity frame.
		/// </summary>
		public Vector3 Target(Func<float, float, float> groundY) =>
			SiteFrame.ToUnity(TargetX, groundY(TargetX, TargetZ) + TargetLift, TargetZ);
	}

}
