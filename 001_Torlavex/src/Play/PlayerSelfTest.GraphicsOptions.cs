/*
 * Opens the Esc menu's Graphics pull-out, checks what it contains and how it is laid out, then
 * drives every option and Restore defaults, reporting each finding through Check. The work runs in
 * three passes: structure checks on the laid-out panel, a loop that changes each changeable option
 * and reads it back through Get, and a restore pass that clicks the button and compares the
 * getters, lighting, wind and toggles against the defaults. Each pass yields frames or real-time
 * waits so layout and effects settle before worldBound or getters are read.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine.UIElements;
using DropdownField = UnityEngine.UIElements.DropdownField;
using Label = UnityEngine.UIElements.Label;

namespace Torlavex.Play {
	/// <summary>
	/// In-world gameplay verification.
	/// </summary>
	public sealed partial class PlayerSelfTest : MonoBehaviour {
		/// <summary>
		/// The Esc menu's Graphics options come out as a pull-out whose
		/// last row is Restore defaults. Read the menu's object model
		/// (panel.worldBound, which is laid out by the time the frame has
		/// been drawn) and fire real pointer events into the rows: the
		/// pull-out is the options only — no art-style choice, no
		/// photoreal switch, no footer — and Restore defaults is its last
		/// row, inside it. Then drive every option: each change shows up
		/// through its getter, and Restore defaults puts every effect back
		/// to the game's own preference — the time-of-day cycle and the
		/// wind included.
		/// </summary>
		IEnumerator GraphicsOptionsTest() {
			// Both flags are set and the interface refreshed before the wait, so the pull-out
			// exists and is laid out before its elements and bounds are read.
			bootstrap.Interface.DevPanelOpen = true;
			bootstrap.Interface.GraphicsPanelOpen = true;
			bootstrap.Interface.ForceRefresh();
			yield return new WaitForSecondsRealtime(CloseLookDown);
			var panel = bootstrap.Interface.GraphicsPanelElement;
			var scroll = bootstrap.Interface.GraphicsPanelScroll;
			var restore = bootstrap.Interface.GraphicsRestoreButton;

			// The pull-out: the options only, and every control present.
			var ids = GraphicsOptions.All.Select(o => o.Id).ToList();
			// SequenceEqual needs these ids in exactly this order, and the array's length also
			// sets the row count expected below.
			var expected = new[] { "taa", "wind-follows", "wind-level" };
			Check(ids.SequenceEqual(expected),
				"the Graphics options are temporal anti-aliasing and the wind, nothing else ("
				+ string.Join(", ", ids) + ")");
			// Headings are the pull-out-heading labels in tree order, so the expected list is
			// order-sensitive too.
			var headings = panel.Query<Label>(className: "pull-out-heading").ToList().Select(h => h.text).ToList();
			Check(headings.SequenceEqual(new[] { "Time of day", "Weather", "Anti-aliasing", "Wind" }),
				"its headings are Time of day, Weather, Anti-aliasing and Wind ("
				+ string.Join(", ", headings) + ")");
			Check(panel.Q<DropdownField>() is null && panel.Q("graphics-art-style") is null
				&& panel.Q("graphics-photoreal") is null,
				"the pull-out has no art style choice and no photoreal switch");
			var footer = panel.Q<Label>(className: "graphics-footer");
			Check(footer is null, "it has no footer line (r759; " + footer?.text + ")");
			var rows = panel.Query(className: "graphics-option").ToList().Count;
			Check(rows == expected.Length && panel.Q("graphics-ground-bounce") is null
				&& panel.Q("graphics-ssao") is null,
				$"it has one row per option, and no ground bounce or ambient occlusion switch ({rows})");

			// Restore defaults is scrolled into view and three frames pass so worldBound reflects
			// the scrolled layout.
			scroll.ScrollTo(restore);
			yield return Frames(3);
			// A missing button yields the default Rect here; the check below then fails through
			// restore != null.
			var reach = restore?.worldBound ?? default;
			// Siblings after the button; the row passes only if none follow, or only the test-maps
			// entry.
			var after = restore?.parent?.Children().Skip(restore.parent.IndexOf(restore) + 1).ToList();
			Check(restore != null && restore.GetFirstAncestorOfType<ScrollView>() == scroll && after != null
				&& (after.Count == 0 || (after.Count == 1 && after[0] == bootstrap.Interface.TestMapsEntryForTest))
				&& reach.width > SwayPopLimit && reach.height > 10 && panel.worldBound.Contains(reach.min)
				&& panel.worldBound.Contains(reach.max - Vector2.one) && Displayed(restore)
				&& !string.IsNullOrEmpty(restore.tooltip),
				$"Restore defaults is the pull-out's last row but Test maps…, visible and inside it, with a tooltip ({reach}, panel {panel.worldBound}, below it: {string.Join(", ", after?.Select(p => p.ToString()) ?? new string[0])})");
			// The scroll returns to the top so each option row is scrolled to from a known start.
			scroll.scrollOffset = Vector2.zero;
			yield return Frames(2);

			var changed = new List<string>();
			foreach (var option in GraphicsOptions.All) {
				var row = panel.Q($"graphics-{option.Id}");
				if (row is null) {
					Check(false, $"{option.Id}: the pull-out has its row");
					continue;
				}
				// A null tooltip becomes empty so Length and Contains are safe; only the first
				// space-separated word of Argument must appear in it.
				var hover = row.tooltip ?? "";
				var namesArgument = option.Argument is null
					|| hover.Contains(option.Argument.Split(' ')[0]);
				Check(hover.Length > 40 && namesArgument,
					option.Id + ": the hover text says what it is"
					+ (option.Argument is null ? "" : $" and names {option.Argument}"));

				scroll.ScrollTo(row);
				yield return Frames(2);
				var label = row.Q<Label>(className: "dev-label");
				Check(label is not null && label.text.StartsWith(option.Label)
					&& label.worldBound.xMax <= panel.worldBound.xMax + 1 && label.worldBound.width > 0,
					$"{option.Id}: its label \"{label?.text}\" fits inside the pull-out ({label?.worldBound.xMax:0} ≤ {panel.worldBound.xMax:0})");
				// The note is the element right after the row in its parent, kept only if it is a
				// Label; disabled rows explain themselves there.
				var note = row.parent.Children().SkipWhile(p => p != row).Skip(1).FirstOrDefault() as Label;
				// Restart-only and unavailable options are only checked as disabled and skipped,
				// so they are never changed and never added to changed.
				if (option.Applies == GraphicsOption.Effect.Restart) {
					Check(!row.enabledSelf && label is not null && label.text.EndsWith("(restart)")
						&& note is not null && note.text.Length > 0 && Displayed(note),
						option.Id + ": a restart-only option is marked \"(restart)\", cannot change, and says so");
					continue;
				}
				var unavailable = option.WhyUnavailable;
				if (unavailable is not null) {
					Check(!row.enabledSelf && note is not null && note.text.Contains(unavailable) && Displayed(note),
						option.Id + ": off here, and the row says why (" + unavailable + ")");
					continue;
				}
				var before = option.Get();
				float wanted;
				if (option.Type == GraphicsOption.Kind.Toggle) {
					// Get is read as on above 0.5, so the switch is flipped by a real pointer
					// click.
					wanted = before > 0.5f ? 0f : 1f;
					Check(InterfaceClick.Click(row.Q<Toggle>(), EventModifiers.None, 1) != null,
						option.Id + ": the pointer reaches its switch");
				}
				else {
					var slider = row.Q<Slider>();
					// The slider goes to the end farther from its current value, rounded to a
					// multiple of Step: with Min 0, Max 10, Step 3 and before 2, Max is chosen and
					// wanted becomes round(3.33) × 3 = 9.
					wanted = option.Step > 0
						? Mathf.Round((before > (option.Min + option.Max) / 2 ? option.Min : option.Max) / option.Step) * option.Step
						: before > (option.Min + option.Max) / 2 ? option.Min : option.Max;
					slider.value = wanted;
				}
				yield return Frames(3);
				var unit = option.Applies == GraphicsOption.Effect.NextSite ? " (stored for the next site load)" : " at once";
				var after2 = option.Get();
				// The tolerance is half a step, never below 0.01; a step of 0.25 allows 0.125.
				Check(Mathf.Abs(after2 - wanted) <= Mathf.Max(0.01f, option.Step / 2),
					$"{option.Id}: a change shows{unit} ({before} → {after2}, wanted {wanted})");
				changed.Add(option.Id);
			}
			scroll.scrollOffset = Vector2.zero;
			yield return Snapshot("graphics-options-changed");
			Debug.Log($"SelfTest: changed {changed.Count} graphics options: {string.Join(", ", changed)}.");
			// Moving the hour away from noon makes the later time-of-day check prove that Restore
			// defaults reset it.
			bootstrap.Interface.SetTimeOfDayForTest(18.5f);   // Restore defaults must bring back 12:00 — the cycle and all
			// The option changes must have pinned the wind, so the later Pinned == null check
			// shows Restore defaults released it.
			Check(SiteWind.Pinned != null, $"the wind no longer follows the weather after the changes (pinned at {SiteWind.Pinned})");
			scroll.ScrollTo(restore);
			yield return Frames(3);
			var clicked = InterfaceClick.Click(restore, EventModifiers.None, 1) != null;
			Check(clicked, "the pointer reaches Restore defaults");
			yield return Frames(3);
			// Every switch without a WhyUnavailable reason must read off after the restore.
			var leftOn = GraphicsOptions.All.Where(o => o.Type == GraphicsOption.Kind.Toggle && o.WhyUnavailable is null && o.Get() > 0.5f).Select(o => o.Id).ToList();
			Check(leftOn.Count == 0, $"Restore defaults returns every switch to the game's default ({GraphicsOptions.All.Count(o => o.WhyUnavailable is null)} switches; wrong: {string.Join(", ", leftOn)})");
			// With no lighting object this check passes; otherwise both the hour and whether time
			// advances must match the defaults.
			Check(bootstrap.Lighting == null || (Mathf.Abs(bootstrap.Lighting.hour - FootstepsWalkSeconds) < 0.05f && bootstrap.Lighting.advanceTime == SiteLighting.CycleByDefault), $"Restore defaults sets the time of day to 12:00, the cycle {(SiteLighting.CycleByDefault ? "running" : "frozen")} ({bootstrap.Lighting?.hour:0.0} h)");
			Check(SiteWind.Pinned == null, "and the wind follows the weather again");
			bootstrap.Interface.ForceRefresh();
			yield return new WaitForSecondsRealtime(SwayCalmLevel);
			// Each available option's toggle is looked up by id; options without one are skipped,
			// and the rest must show the same on/off state as their getter.
			var shown = GraphicsOptions.All.Where(o => o.WhyUnavailable is null).Select(o => (Options: o, Toggle: panel.Q($"graphics-{o.Id}-toggle") as Toggle))
				.Where(row => row.Toggle is not null).Where(row => (row.Options.Get() > 0.5f) != row.Toggle.value)
				.Select(row => row.Options.Id + ": " + row.Toggle.value).ToList();
			Check(shown.Count == 0, "the switches show the restored values (" + string.Join(", ", shown) + ")");
			yield return Snapshot("graphics-options-restored");
			// Only the Graphics pull-out is closed; DevPanelOpen stays as set at the start.
			bootstrap.Interface.GraphicsPanelOpen = false;
			yield return Frames(3);
		}
	}
}
