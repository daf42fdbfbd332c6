/*
 * Two coroutines run batch moon captures and report over Unity's quit status: 2 for a missing site
 * or bad arguments, 0 once finished. Each waits for the site bootstrap, lighting, camera
 * controller and a live calendar, hides all UI, stops time from advancing and disables the camera
 * controller so that only the capture moves the camera. MoonCapture pins the sky to explicit dates
 * and hours, renders the requested views through MoonShot and writes moon.csv. MoonMonthsCapture
 * sets each hour in every month of the calendar, logs moon, sun and weather to months.csv, and
 * saves a PNG only when the moon is up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using Torlavex;
using Torlavex.Live;
using Torlavex.World;

namespace Torlavex.Play
{
public sealed partial class WindowScreenshot : MonoBehaviour
{
	/// <summary>
	/// The spec is a comma-separated list of YYYY-MM-DD@HOUR entries, with pictures saved under
	/// folder/moon.
	/// </summary>
	private IEnumerator MoonCapture(string folder, string spec)
{
var output = Path.Combine(folder, "moon");
Directory.CreateDirectory(output);
var boot = GetComponent<SiteBootstrap>();
// Polls once per frame for at most 60 real seconds, so a slow-loading site still gets captured
// while a broken one still ends.
var waitUntil = Time.realtimeSinceStartup + 60f;
while ((boot == null || boot.Lighting == null || boot.CameraController == null || boot.Seasons == null || !boot.Seasons.Live) && Time.realtimeSinceStartup < waitUntil) yield return null;
Camera camera = Camera.main;
if (boot == null || boot.Lighting == null || boot.CameraController == null || camera == null || boot.Seasons == null || !boot.Seasons.Live)
{
Debug.LogError("Window capture: the moon needs a site with a camera and a live calendar.");
Application.Quit(2);
yield break;
}
int frames = 0;
var times = new List<(string, DateTime, float)>();
// Holds X,Y,Z,TX,TZ,PITCH when all six numbers parse; any bad number or a different count leaves
// it null, which later refuses the camera and toward views.
float[] place = null;
string setup = Argument("-windowMoonCamera");
if (setup != null)
{
	string[] values = setup.Split(',');
	place = new float[values.Length];
	for (int index = 0; index < values.Length; index++)
	{
		if (!float.TryParse(values[index].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out place[index]))
		{
			place = null;
			break;
		}
	}
	if (place == null || place.Length != 6) place = null;
}
// The default view list depends on whether -windowMoonCamera was given at all, not on whether it
// parsed.
string[] views = (Argument("-windowMoonViews") ?? (Argument("-windowMoonCamera") == null ? "moon,land" : "moon,land,camera,toward")).Split(',');
// Finds the first view name that is not allowed; camera and toward count as allowed only when
// place parsed.
string wrong = Array.Find(views, name => name != "moon" && name != "land" && !(place != null && (name == "camera" || name == "toward")));
string error = wrong == null ? null : "-windowMoonViews has '" + wrong + "'; use moon, land" + (place == null ? ", and camera or toward with -windowMoonCamera" : ", camera and toward") + ".";
string setupText = Argument("-windowMoonCamera");
// Each later check overwrites error, so only the last problem found is reported, and a bad spec
// entry outranks the flag errors.
if (setupText != null && place == null) error = "-windowMoonCamera is '" + setupText + "'; use X,Y,Z,TX,TZ,PITCH in metres and degrees.";
string framesText = Argument("-windowMoonCloudFrames");
// With no -windowMoonCloudFrames flag, frames stays 0 and no cloud frames are taken.
if (framesText != null && (!int.TryParse(framesText, out frames) || frames < 0)) error = "-windowMoonCloudFrames is '" + framesText + "'; use a count.";
foreach (string part in spec.Split(','))
{
	var bits = part.Trim().Split('@');
	if (bits.Length != 2 || !DateTime.TryParseExact(bits[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) || !float.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var hour)) error = "-windowMoon has '" + part + "'; use YYYY-MM-DD@HOUR.";
	else times.Add((bits[0], date, hour));
}
if (error != null)
{
	Debug.LogError("Window capture: " + error);
	Application.Quit(2);
	yield break;
}
SiteController.HideHover = true;
foreach (var document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None)) if (document.rootVisualElement != null) document.rootVisualElement.style.display = DisplayStyle.None;
var lighting = boot.Lighting;
lighting.advanceTime = false;
boot.CameraController.enabled = false;
var look = new Vector3(0f, boot.GroundY(0f, 0f), 0f);
var scene = new MoonScene { place = place, camera = camera, output = output };
var rows = new List<string> { "date,hour,elongation,illuminated,moonAzimuth,moonElevation,sunElevation,lightAzimuth,lightElevation,lightIntensity" };
foreach (var time in times)
{
	// The date becomes whole days since the Unix epoch as a double, while the hour is set
	// separately on the lighting.
	SiteLighting.CaptureDay = (time.Item2 - new DateTime(1970, 1, 1)).TotalDays;
	lighting.hour = time.Item3;
	lighting.Apply();
	yield return null;
	// Readings below are taken after a second Apply that follows one rendered frame.
	lighting.Apply();
	var moon = lighting.MoonInSky;
	var state = lighting.State;
	// moon is used as a unit direction: elevation is asin of y, with the clamp guarding rounding
	// past ±1, and azimuth is atan2(x,z) wrapped to 0–360, so x=-1, z=0 gives -90 and then 270.
	float elevation = Mathf.Asin(Mathf.Clamp(moon.y, -1f, 1f)) * Mathf.Rad2Deg;
	float azimuth = Mathf.Repeat(Mathf.Atan2(moon.x, moon.z) * Mathf.Rad2Deg, 360f);
	float elongation = Mathf.Acos(Mathf.Clamp(Vector3.Dot(moon, state.toSun), -1f, 1f)) * Mathf.Rad2Deg;
	// The lit fraction is (1 - cos elongation) / 2: 90° gives 0.5, 180° gives 1.
	float illuminated = (1f - Mathf.Cos(elongation * Mathf.Deg2Rad)) * 0.5f;
	var light = RenderSettings.sun;
	// With no sun light, the zero vector yields light azimuth 0, elevation 0 and intensity 0 in
	// the row.
	var direction = light == null ? Vector3.zero : -light.transform.forward;
	rows.Add(string.Format(CultureInfo.InvariantCulture, "{0},{1:0.00},{2:0.0},{3:0.000},{4:0.0},{5:0.0},{6:0.0},{7:0.0},{8:0.0},{9:0.000}", time.Item1, time.Item3, elongation, illuminated, azimuth, elevation, state.sunElevation, Mathf.Repeat(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 360f), Mathf.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg, light == null ? 0f : light.intensity));
	// An hour of 20.5 gives a label like DATE-h20.50.
	string label = time.Item1 + "-h" + time.Item3.ToString("00.00", CultureInfo.InvariantCulture);
	string[] saved = views;
	for (int index = 0; index < saved.Length; index++)
	{
		string view = saved[index];
		if (view.Trim() == "moon")
		{
			yield return scene.Shot(look + Vector3.up * 40f, moon, "moon-" + label, 60);
		}
		else if (view.Trim() == "land")
		{
			// Passes the moon's elevation less 13°, kept within 1 to 70, so a moon at 30° gives
			// 17.
			yield return scene.Shot(look + Vector3.up * 14f, Pitched(moon, Mathf.Clamp(elevation - 13f, 1f, 70f)), "land-" + label, 60);
		}
		else if (view.Trim() == "camera")
		{
			// Aims horizontally from X,Z toward TX,TZ and passes PITCH negated.
			yield return scene.Shot(new Vector3(place[0], place[1], place[2]), Pitched(new Vector3(place[3] - place[0], 0f, place[4] - place[2]), -place[5]), "camera-" + label, 60);
		}
		else if (view.Trim() == "toward")
		{
			// Same offset from the moon's elevation as the land view, but allowed down to -8° from
			// the camera position.
			yield return scene.Shot(new Vector3(place[0], place[1], place[2]), Pitched(moon, Mathf.Clamp(elevation - 13f, -8f, 70f)), "toward-" + label, 60);
		}
		else continue;
	}
	// Extra cloud frames repeat the high moon view every 4 real seconds, passing 8 instead of 60.
	for (int frame = 0; frame < frames; frame++)
	{
		yield return new WaitForSecondsRealtime(4f);
		yield return scene.Shot(look + Vector3.up * 40f, moon, "clouds-" + label + "-" + frame, 8);
	}
}
// The table is written only after every shot, so a run that stops earlier leaves no CSV.
File.WriteAllLines(Path.Combine(output, "moon.csv"), rows);
Debug.Log("Window capture: moon done.");
Application.Quit(0);
}

/// <summary>
/// The spec is comma-separated hours, each from 0 up to but not including 24, with results saved
/// under folder/moon-months.
/// </summary>
private IEnumerator MoonMonthsCapture(string folder, string spec)
{
var output = Path.Combine(folder, "moon-months");
Directory.CreateDirectory(output);
var boot = GetComponent<SiteBootstrap>();
var waitUntil = Time.realtimeSinceStartup + 60f;
while ((boot == null || boot.Lighting == null || boot.CameraController == null || boot.Seasons == null || !boot.Seasons.Live) && Time.realtimeSinceStartup < waitUntil) yield return null;
Camera camera = Camera.main;
if (boot == null || boot.Lighting == null || boot.CameraController == null || camera == null || boot.Seasons == null || !boot.Seasons.Live)
{
	Debug.LogError("Window capture: the moon's months need a site with a camera and a live calendar.");
	Application.Quit(2);
	yield break;
}
var hours = new List<float>();
foreach (string part in spec.Split(','))
{
	// The first bad entry stops the run, and 24 itself is rejected.
	if (!float.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float hour) || hour < 0f || hour >= 24f)
	{
		Debug.LogError("Window capture: -windowMoonMonths has '" + part + "'; use hours from 0 to 24, such as 20,23.5.");
		Application.Quit(2);
		yield break;
	}
	hours.Add(hour);
}
SiteController.HideHover = true;
foreach (var document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None)) if (document.rootVisualElement != null) document.rootVisualElement.style.display = DisplayStyle.None;
var lighting = boot.Lighting;
var seasons = boot.Seasons;
// Clears SiteLighting.CaptureDay, which MoonCapture sets to a fixed day.
SiteLighting.CaptureDay = null;
lighting.advanceTime = false;
boot.CameraController.enabled = false;
var look = new Vector3(0f, boot.GroundY(0f, 0f), 0f);
// Without a site centre, the row uses SiteLighting.LatitudeDegrees and a longitude of 0.
var location = seasons.Site == null ? null : seasons.Site.center;
var rows = new List<string> { "month,date,shownHour,calendarHour,skyDays,latitude,longitude,moonAzimuth,moonElevation,elongation,illuminated,sunElevation,cloudy,rain,cover" };
// Hours form the outer loop, so rows run hour by hour through months 1–12; two hours give 24 rows.
foreach (float hour in hours)
for (int month = 1; month <= 12; month++)
{
	lighting.SetHour(hour);
	seasons.ChooseMonth(month);
	// Four frames pass after setting the hour and month before anything is read.
	for (int step = 0; step < 4; step++) yield return null;
	var moon = lighting.MoonInSky;
	var state = lighting.State;
	float elevation = Mathf.Asin(Mathf.Clamp(moon.y, -1f, 1f)) * Mathf.Rad2Deg;
	float azimuth = Mathf.Repeat(Mathf.Atan2(moon.x, moon.z) * Mathf.Rad2Deg, 360f);
	float elongation = Mathf.Acos(Mathf.Clamp(Vector3.Dot(moon, state.toSun), -1f, 1f)) * Mathf.Rad2Deg;
	float illuminated = (1f - Mathf.Cos(elongation * Mathf.Deg2Rad)) * 0.5f;
	var date = seasons.Date;
	string day = string.Format("{0:0000}-{1:00}-{2:00}", date.Year, date.Month, date.Day);
	rows.Add(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2:0.00},{3:0.000},{4:0.00000},{5:0.0000},{6:0.0000},{7:0.00},{8:0.00},{9:0.00},{10:0.0000},{11:0.00},{12},{13},{14:0.00}",
	month, day, lighting.ShownHour, seasons.Hour, lighting.SkyDaysShown ?? double.NaN, location == null ? SiteLighting.LatitudeDegrees : location.lat, location == null ? 0d : location.lon, azimuth, elevation, elongation, illuminated, state.sunElevation, seasons.Today.Cloudy ? 1 : 0, seasons.Today.Rain ? 1 : 0, seasons.Cover01));
	// Below 1° of elevation the row is kept but no picture is taken.
	if (elevation < 1f) continue;
	const int steps = 40;
	// The camera pose is reapplied on each of 40 frames before the capture.
	for (int step = 0; step < steps; step++)
	{
		camera.transform.SetPositionAndRotation(look + Vector3.up * 40f, Quaternion.LookRotation(moon, Vector3.up));
		yield return null;
	}
	// After it is drawn.
	yield return new WaitForEndOfFrame();
	// The captured texture is destroyed once encoded.
	var shot = CanvasShot();
	string label = string.Format("m{0:00}-h{1}", month, hour.ToString("00.00", System.Globalization.CultureInfo.InvariantCulture));
	File.WriteAllBytes(Path.Combine(output, label + ".png"), shot.EncodeToPNG());
	Destroy(shot);
	Debug.Log("Window capture: moon-months/" + label + ".png");
}
seasons.ChooseMonth(null);
File.WriteAllLines(Path.Combine(output, "months.csv"), rows);
Debug.Log("Window capture: moon months done.");
Application.Quit(0);
}

}
}
