/*
 * Drives a fixed tour of the in-game interface as coroutines, opening one panel or chart view at a
 * time and saving a named image after each change. GraphicsMenuCapture waits for the site to come
 * up, then takes either a phone pass or a desktop pass, and quits the application with 0 when done
 * or 2 when no interface appears. The desktop pass also measures where the Restore defaults button
 * lands and logs pull-out bounds. Graphs steps through each history tab, view and time range, then
 * logs the brush window and how long chart updates took.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
	public sealed partial class WindowScreenshot : MonoBehaviour
	{
		IEnumerator GraphicsMenuCapture(string folder)
		{
			string output = Path.Combine(folder, "graphics");
			Directory.CreateDirectory(output);
			var site = GetComponent<SiteBootstrap>();
			// Real time since startup is unaffected by time scale, so the 60-second limit holds
			// even if the game is paused or slowed.
			float give_up_at = Time.realtimeSinceStartup + 60f;
			while ((site?.Interface == null || site.View?.World == null) && Time.realtimeSinceStartup < give_up_at)
				yield return null;
			// Only the interface is checked after the wait, so the capture goes on when the
			// interface exists even if the world never appeared before the limit.
			if (site?.Interface == null)
			{
				Debug.LogError("Window capture: no site interface for the Dev panel.");
				Application.Quit(2);
				yield break;
			}
			var hud = site.Interface;
			// Afternoon sun — the report's starting frame.
			if (site.Lighting != null)
			{
				// Fixing the hour at 13 and stopping the clock gives every later capture the same
				// lighting; Apply pushes the change out before the first frame is saved.
				site.Lighting.hour = 13f;
				site.Lighting.advanceTime = false;
				site.Lighting.Apply();
			}
			if (InterfaceLayout.Touch)
			{
				// The touch layout gets its own pass and quits at its end, so the desktop steps
				// below never run on touch.
				hud.OpenPhoneDeveloperForTest();
				yield return Capture("phone-developer");
				(string Name, System.Action<bool> Open)[] phone_pull_outs =
				{
					("graphics", on => hud.GraphicsPanelOpen = on),
					("interface", on => hud.InterfacePanelOpen = on),
					("animals", on => hud.AnimalsPanelOpen = on),
					("reset", on => hud.ResetPanelOpen = on),
					("player", on => hud.PlayerPanelOpen = on),
					("gameplay", on => hud.GameplayPanelOpen = on),
				};
				foreach (var (name, open) in phone_pull_outs)
				{
					open(true);
					yield return Capture("phone-" + name);
					// Item1 of the pull-out lookup is the holder element whose screen bounds are
					// logged next to the whole interface.
					var holder = hud.PullOutForTest(name).Item1;
					Debug.Log($"Window capture: phone {name} pull-out {holder.worldBound}, "
						+ $"interface {hud.InterfaceRoot.worldBound}.");
					open(false);
				}
				Application.Quit(0);
				yield break;
			}
			// The desktop Dev panel report.
			hud.DevPanelOpen = true;
			yield return Capture("dev-panel");
			yield return Hover(hud.DevPanelScroll.Q<Button>(className: "interface-toggle"), 60);
			yield return Capture("dev-panel-tooltip");
			hud.GraphicsPanelOpen = true;
			yield return Capture("graphics-open");
			hud.SoundsPanelOpen = true;
			yield return Capture("graphics-with-sounds");
			hud.SoundsPanelOpen = false;
			yield return Hover(hud.GraphicsPanelElement.Query<Label>()
				.Where(l => l.text.StartsWith("Temporal anti-aliasing")).First(), 60);
			yield return Capture("graphics-tooltip");
			var checks = new StringBuilder();
			Button restore = hud.GraphicsRestoreButton;
			hud.GraphicsPanelScroll.ScrollTo(restore);
			// Layout runs after the scroll request, so waiting four frames lets worldBound report
			// the button's scrolled position before it is measured.
			for (int i = 0; i < 4; i++) yield return null;
			Rect pull_out = hud.GraphicsPanelElement.worldBound;
			Rect restore_bounds = restore == null ? default(Rect) : restore.worldBound;
			// Rect.Contains treats max as exclusive, so one unit is taken off the corner: with the
			// pull-out spanning x 100 to 400, a button ending at x 400 is tested at 399 and
			// passes.
			Check(restore != null && restore_bounds.width > 40f && restore_bounds.height > 10f
				&& pull_out.Contains(restore_bounds.min) && pull_out.Contains(restore_bounds.max - Vector2.one),
				$"Restore defaults shows inside the pull-out at {Screen.width} × {Screen.height} ({restore_bounds}, pull-out {pull_out})");
			File.WriteAllText(Path.Combine(output, "window-checks.txt"), checks.ToString());
			yield return Hover(hud.GraphicsRestoreButton, 60);
			yield return Capture("graphics-restore-tooltip");
			yield return Hover(hud.GraphicsPanelElement.Q<Label>(className: "sounds-title"), 10);
			hud.GraphicsPanelOpen = false;
			(string Name, System.Action<bool> Open)[] subjects =
			{
				("interface", on => hud.InterfacePanelOpen = on),
				("animals", on => hud.AnimalsPanelOpen = on),
				("reset", on => hud.ResetPanelOpen = on),
				("player", on => hud.PlayerPanelOpen = on),
				("gameplay", on => hud.GameplayPanelOpen = on),
			};
			// Each group is opened alone, captured and closed again, so every image shows one
			// pull-out only.
			foreach (var (name, open) in subjects)
			{
				open(true);
				yield return Capture(name + "-open");
				open(false);
			}
			hud.ResetPanelOpen = true;
			yield return Hover(hud.PullOutForTest("reset").Item1.Q<Button>(className: "reset-map"), 60);
			yield return Capture("reset-tooltip");
			yield return Hover(hud.PullOutForTest("reset").Item1.Q<Label>(className: "sounds-title"), 10);
			hud.ResetPanelOpen = false;
			// Five groups are opened at once on purpose; the log below reports how many of them
			// stay open afterward.
			hud.GraphicsPanelOpen = true;
			hud.InterfacePanelOpen = true;
			hud.AnimalsPanelOpen = true;
			hud.SoundsPanelOpen = true;
			hud.ResetPanelOpen = true;
			yield return Capture("all-open");
			Debug.Log($"Window capture: every group opened, {hud.OpenPullOutBoundsForTest.Count} stay open: "
				+ $"{string.Join(", ", hud.OpenPullOutBoundsForTest)}.");
			hud.DevPanelOpen = false;
			hud.DevPanelOpen = true;
			hud.GraphicsPanelOpen = true;
			// The scale makes the screen span 420 panel units in height (about 2.57 on a
			// 1080-pixel screen), which gives the Graphics pull-out a short window to fit into.
			hud.Panel.scale = Screen.height / 420f;
			yield return Capture("graphics-short");
			Rect short_bounds = hud.GraphicsPanelElement.worldBound;
			Debug.Log($"Window capture: short window: Graphics pull-out {short_bounds}, interface {hud.InterfaceRoot.worldBound}.");
			Application.Quit(0);

			// Lets the interface lay out and the frame render, then saves the window as name.png.
			IEnumerator Capture(string name)
			{
				hud.ForceRefresh();
				for (int i = 0; i < 3; i++) yield return null;
				yield return new WaitForEndOfFrame();
				File.WriteAllBytes(Path.Combine(output, name + ".png"), CanvasShot().EncodeToPNG());
			}

			// Rests the mouse on the element's middle for the given frames, so its tooltip can show;
			// a missing element is logged and only the frames pass.
			IEnumerator Hover(VisualElement element, int frames)
			{
				if (element == null) Debug.LogWarning("Window capture: nothing to hover.");
				else if (UnityEngine.InputSystem.Mouse.current is { } mouse)
				{
					var layoutCenter = element.worldBound.center * FixedCanvas.LayoutScale(hud.Panel);
					var at = FixedCanvas.ToWindow(new Vector2(layoutCenter.x, FixedCanvas.Height - layoutCenter.y));
					UnityEngine.InputSystem.InputSystem.QueueStateEvent(mouse, new UnityEngine.InputSystem.LowLevel.MouseState { position = at });
				}
				for (int i = 0; i < frames; i++) yield return null;
			}

			// Keeps each measured check, with its outcome, for window-checks.txt and the log.
			void Check(bool ok, string what)
			{
				checks.AppendLine((ok ? "PASS " : "FAIL ") + what);
				if (ok) Debug.Log("Window capture: " + what);
				else Debug.LogError("Window capture: FAILED: " + what);
			}
		}

		/// <summary>
		/// Reuses the folder and hud it is given, leaves the application running, and only writes a
		/// log line when it finishes.
		/// </summary>
		IEnumerator Graphs(string folder, Torlavex.UI.Hud hud)
		{
			hud.OpenGraphs("overview");
			yield return Settle();
			yield return Frame("overview");
			// Each name becomes an element name with the graph-tab- prefix, and every tab gets its
			// own frame.
			foreach (string tab in new[]
				{"trees", "grasses", "flowers", "soil", "seeds", "animals", "coverage", "nativeSpecies", "collected"})
			{
				yield return openGraphTab("graph-tab-" + tab);
				yield return Frame(tab);
			}
			// Species and total views are reached by opening their tab first and then the view
			// button, always in that order.
			yield return openGraphTab("graph-tab-grasses");
			yield return openGraphTab("graph-view-grasses-species");
			yield return Frame("grasses-species");
			yield return openGraphTab("graph-tab-flowers");
			yield return openGraphTab("graph-view-flowers-species");
			yield return Frame("flowers-species");
			yield return openGraphTab("graph-view-flowers-total");
			yield return Frame("flowers-total");
			yield return openGraphTab("graph-tab-trees");
			yield return openGraphTab("graph-view-trees-total");
			yield return openGraphTab("graph-range-week");
			yield return Frame("trees-total-week");
			yield return openGraphTab("graph-tab-overview");
			yield return openGraphTab("graph-range-day");
			// A fixed cursor fraction makes the readout appear at the same spot every run, and six
			// frames pass before the capture.
			hud.GraphChartForTest.SetCursorFraction(0.62f);
			for (int i = 0; i < 6; i++) yield return null;
			yield return Frame("overview-day-readout");
			hud.GraphChartForTest.SetCursorFraction(null);
			var brush = hud.GraphBrushForTest;
			// Without a brush, the whole time-range section is skipped and only the final log line
			// runs.
			if (brush != null)
			{
				yield return openGraphTab("graph-tab-trees");
				yield return openGraphTab("graph-view-trees-total");
				yield return openGraphTab("graph-range-all");
				yield return Frame("range-all");
				var track = brush.Track;
				var costs = new List<double>();
				string[] parts = (Argument("-windowRange") ?? "0.25,0.35").Split(',');
				double width = brush.FullTo - brush.FullFrom;
				var drag = new BrushDrag { track = track, costs = costs, parts = parts, graphs = new GraphShots { hud = hud, folder = folder, brush = brush } };
				// Both handles are placed as fractions of the full span: with a span of 0 to 1000
				// and fractions of 0.25 and 0.35, the window becomes 250 to 350.
				yield return drag.Drag(brush.FullFrom, brush.FullFrom + width * RangePart(0, 0.25));
				yield return drag.Drag(brush.FullTo, brush.FullFrom + width * RangePart(1, 0.35));
				yield return Frame("range-zoom");
				// After sorting, index Count / 2 is the median (index 2 of five values) and the
				// last entry is the slowest.
				costs.Sort();
				Debug.Log($"Window capture: time-range window {brush.StartText} – {brush.EndText}, "
					+ $"{hud.GraphViewForTest?.ResolutionMs / 60000:0.#}-minute buckets; "
					+ $"a drag move updated the charts in {costs[costs.Count / 2]:0.00} ms (median of {costs.Count}), "
					+ $"worst {costs[costs.Count - 1]:0.00} ms");
				hud.GraphChartForTest.SetCursorFraction(0.55f);
				for (int i = 0; i < 6; i++) yield return null;
				yield return Frame("range-zoom-readout");
				hud.GraphChartForTest.SetCursorFraction(null);
				yield return openGraphTab("graph-tab-overview");
				yield return Frame("range-overview");
			}
			Debug.Log("Window capture: graphs done.");

			// Ten frames for the charts to redraw after a change.
			IEnumerator Settle()
			{
				for (int i = 0; i < 10; i++) yield return null;
			}

			// Saves the window as graph-name.png in the folder once the charts have settled.
			IEnumerator Frame(string name)
			{
				yield return Settle();
				yield return new WaitForEndOfFrame();
				File.WriteAllBytes(Path.Combine(folder, "graph-" + name + ".png"), CanvasShot().EncodeToPNG());
			}

			// Clicks the graphs element with that name (a tab, a view or a range button) and lets the
			// charts settle; a missing one is logged.
			IEnumerator openGraphTab(string name)
			{
				var element = hud.InterfaceRoot.Q<VisualElement>(name);
				if (element == null || InterfaceClick.Click(element) == null)
					Debug.LogWarning("Window capture: the graphs have no " + name + " to click.");
				yield return Settle();
			}

			// The -windowRange part at that index as a fraction, or the fallback when absent or unreadable.
			double RangePart(int index, double fallback)
			{
				string[] given = (Argument("-windowRange") ?? "").Split(',');
				return given.Length > index && double.TryParse(given[index], System.Globalization.NumberStyles.Float,
					System.Globalization.CultureInfo.InvariantCulture, out double value) ? value : fallback;
			}
		}
	}
}
