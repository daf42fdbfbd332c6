/*
 * Drives a zoomed problem report end to end by queuing keyboard and mouse state, so each step acts
 * on the input of the frames before it. It holds V until the orbit camera finishes zooming, adds ⌘
 * and ⇧ while tracking the lowest zoom power, and adds P to open the report dialog. It then types
 * a note, presses Send and asks the server for the stored screenshot. A failed stage records a
 * check and ends the coroutine early. The structs and the enum are plain data holders with no
 * logic of their own here.
 */
using System.Collections;
using System.Collections.Generic;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
	public sealed partial class PlayerSelfTest : MonoBehaviour
	{
		private IEnumerator ZoomedScreenshotSteps(Hud hud, Net.AuthorityClient client, string layout)
		{
			var orbit = bootstrap.CameraController;
			float restFov = orbit.RestFieldOfView;

			// Parks the pointer at the screen centre and waits two frames before pressing V, so
			// the zoom starts from a known pointer position.
			InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f) });
			yield return Frames(2);
			// Each KeyboardState replaces the whole keyboard state, so this event holds only V and
			// releases every other key.
			InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.V));
			yield return WaitFor(() => orbit.ViewZoomActive && orbit.ViewZoomPower >= CameraControl.ViewZoom.DefaultPower - 1e-3f, 6f);
			yield return Frames(10);
			float zoomedFov = orbit.GetComponent<Camera>().fieldOfView;
			Check(orbit.ViewZoomPower > 4f, $"holding V zooms the view (power {orbit.ViewZoomPower:0.0}, field of view {zoomedFov:0.0}°, {restFov:0.0}° at rest)");

			// A changed id is the only sign that a new report was stored, so the old one is kept
			// to compare against.
			string before = hud.LastReportId;

			// while V stays down, ⌘ and ⇧ must keep the zoom; the last step adds P to open the send dialog
			float lowestPower = orbit.ViewZoomPower;
			var modifierSteps = new[]
			{
				new[] { Key.V, Key.LeftMeta },
				new[] { Key.V, Key.LeftMeta, Key.LeftShift },
				new[] { Key.V, Key.LeftMeta, Key.LeftShift, Key.P },
			};
			foreach (var keys in modifierSteps)
			{
				InputSystem.QueueStateEvent(keyboard, new KeyboardState(keys));
				// Each step is held for 0.12 s of real time while the lowest zoom power is sampled
				// every frame. The wait ends early once the HUD starts grabbing or opens the
				// dialog, so the P step does not linger.
				float until = Time.realtimeSinceStartup + 0.12f;
				while (Time.realtimeSinceStartup < until && !hud.ReportGrabbing && !hud.ReportDialogOpen)
				{
					yield return null;
					lowestPower = Mathf.Min(lowestPower, orbit.ViewZoomPower);
				}
			}
			Check(lowestPower > 4f, $"⌘ and ⇧ keep the zoom while V stays down (lowest power before P: {lowestPower:0.0})");

			// Drops ⌘, ⇧ and P but keeps V, then waits up to 10 s for the dialog.
			InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.V));
			yield return WaitFor(() => hud.ReportDialogOpen, 10f);
			Check(hud.ReportDialogOpen, "⌘⇧P with V held opens the send dialog");
			InputSystem.QueueStateEvent(keyboard, default(KeyboardState));   // let every key go with the dialog open
			if (!hud.ReportDialogOpen)
			{
				yield break;
			}
			yield return SaveReportWindow("report-" + layout + "-zoomed-dialog");

			string note = "Self-test zoomed screenshot (" + layout + ")";
			hud.ReportNoteField.value = note;
			yield return Press(Find(e => e is Button && e.ClassListContains("report-send")), "Send");
			yield return WaitFor(() => hud.LastReportId != before, OfflineStartSeconds);
			// Null when the id never changed within OfflineStartSeconds.
			string reportId = hud.LastReportId != before ? hud.LastReportId : null;
			Check(reportId != null, "the server keeps the zoomed screenshot (" + (reportId ?? hud.LastReportProblem ?? "no answer in 60 s") + ")");
			if (reportId == null)
			{
				yield break;
			}
			// The callback only checks that the downloaded PNG has bytes.
			yield return CheckServerReport(client, reportId, "screenshot", note, layout,
				(png, _) => { if (png.Length <= 0) { Check(false, "the zoomed screenshot is not empty"); } });
			yield return WaitFor(() => !hud.ReportDialogOpen, 6f);
		}

		private struct ShiftCase
		{
			public string name;
			public string species;
			public string plantId;
			public SiteData.Cell cell;
			public bool mapped;
			public List<string> canopies;
		}

		private struct ZoomMeasure
		{
			public int pixels;
			public Vector3 full;
			public Vector3 noHaze;
			public Vector3 noGrass;
			public Vector3 ground;
			public float detailNoHaze;
			public float detailNoGrass;
			public float outliers;
		}

		public enum ZoomSweepOutcome
		{
			Pass = 0,
			Known = 1,
			Grew = 2,
			New = 3,
		}
	}
}
