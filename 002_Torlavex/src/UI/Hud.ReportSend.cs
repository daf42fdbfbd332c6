/*
 * Lists the phone top bar's parts by label for a test, using the same visibility checks as the
 * layout, and sends a player's screenshot or clip report. The send first reads all inputs on the
 * main thread, then packs the report on a worker thread, uploads it, and shows progress and the
 * result as toasts. Because the component may be destroyed during either await, each later step
 * checks `this != null` before touching its own state. If the session stops, the report stays in
 * the pending folder. The enums and the struct near the end hold state for other parts of this
 * partial class.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
	public sealed partial class Hud : MonoBehaviour, IFieldProjector
	{
		// Rests with a test: the exact parts of the phone top bar one tapping a
		// frame counter touches, read off the same rule that lays it out.
		public IEnumerable<(string Part, VisualElement Element)> Frame5ElementsForTest()
		{
			// The strip is yielded only when the top bar isn't touch-hidden, so the test never
			// expects a part the layout left out.
			if (!TouchHidden.TopBar) yield return ("strip", fr5Strip);
			yield return ("pill", fr5Pill);
			yield return ("Menu", frMenu);
			// If frMenu is null, the pair still appears, with a null element.
			yield return ("Menu icon", frMenu?.Q("frame-menu-icon"));
			yield return ("Person", frSkills);
			yield return ("Person ring", fr5PersonRing);
			yield return ("Person words", fr5PersonWords);
			yield return ("stock", fr5Stock);
			// Items are labelled by matching index in Frame5Layout.StockKinds, so StockKinds must
			// be at least as long as fr5StockItems or the indexing throws.
			for (int i = 0; i < fr5StockItems.Count; i++)
				yield return ("stock " + Frame5Layout.StockKinds[i], fr5StockItems[i].Item1);
			yield return ("wood switch", fr5WoodPill);
			yield return ("wood switch touch", fr5WoodSwitch);
			yield return ("compost switch", fr5CompostPill);
			yield return ("compost switch touch", fr5CompostSwitch);
			yield return ("stock handle", fr5StockHandleTab);
			yield return ("stock handle touch", fr5StockHandle);
			yield return ("Brush", frBrush);
			if (!TouchHidden.Compass) yield return ("compass", frCompass);
			// Caps at five slots: with seven cells, only "slot 1" to "slot 5" appear.
			for (int i = 0; i < frSlotCells.Count && i < 5; i++)
				yield return (string.Format("slot {0}", i + 1), frSlotCells[i].Root);
			yield return ("pouch strip", fr5PouchStrip);
			yield return ("Assign", fr5AssignPlate);
			if (fr5DecorationsWanted)
			{
				yield return ("Assign touch", fr5Assign);
				yield return ("Decorations", fr5Decorations?.Q("frame-decorations-tab"));
				yield return ("Decorations touch", fr5Decorations);
			}
			yield return ("mission box", fr5Tracker);
			yield return ("mission title", fr5TrackerBar);
			// The body counts only while its resolved display is Flex; a null element makes the
			// comparison false, so it is skipped.
			if (fr5TrackerWords?.resolvedStyle.display == DisplayStyle.Flex) yield return ("mission body", fr5TrackerWords);
			// The arrow needs both the top bar and the compost part to be shown.
			if (!TouchHidden.TopBar && !TouchHidden.Compost) yield return ("compost arrow", frResourceParts?.Bin);
			yield return ("Turn left", fr5TurnLeft);
			yield return ("Turn right", fr5TurnRight);
		}

		private async Task SendCaptureReport(PendingCapture capture, string note, bool withInterface)
		{
			bool clip = capture.Kind == "clip";
			WorldSession session = controller.Session;
			AuthorityClient client = session?.Client;
			var log = CaptureReports.Log();
			var metadata = CaptureReports.Finish(capture.Metadata, clip || withInterface, capture.Clip, log);
			string server = CaptureReports.Destination(client?.BaseUrl);
			string world = client?.WorldNamespace ?? "";
			string filesFolder = CaptureReports.FilesFolder;
			string pendingFolder = CaptureReports.PendingFolder;
			// Falls back to the component's destroy token when there is no session.
			CancellationToken stopping = session?.Stopping ?? destroyCancellationToken;
			var pixels = withInterface ? capture.WithInterface : capture.GameOnly;
			var area = capture.Area;
			// Both pixel buffers are cleared on the capture once one is chosen, so the capture no
			// longer keeps either.
			capture.WithInterface = capture.GameOnly = null;
			ReportSending = true;
			LastReportProblem = null;
			Toast?.Show(clip ? "Sending the clip…" : "Sending the screenshot…", 3f, null);
			try
			{
				int dropped = 0;
				// Packing runs on the thread pool; dropped is filled through ref and read after
				// the await.
				string package = await Task.Run(() => PackCaptureReport(
					capture, note, clip, log, metadata, server, world,
					filesFolder, pendingFolder, pixels, area, ref dropped));
				// A successful pack clears any earlier save-failure notice.
				FailureNotice.Clear(CaptureReportSaveNoticeKey);
				// Unity's equality makes `this` compare equal to null once destroyed, so state is
				// written only while the component lives.
				if (this != null) LastReportPackage = package;
				CaptureReports.ReportDroppedPending(dropped);
				FeedbackOutbox.SendResult result = await CaptureReports.SendAsync(server, client, package, stopping);
				// If the component was destroyed during the upload, nothing is shown.
				if (this == null) return;
				if (result.Sent)
				{
					LastReportId = result.Id;
					Toast?.Show(ServerSetting.IsLocal(server)
						? "Sent to the server on this computer: " + result.Id + "."
						: "Sent to the team: " + result.Id + ".", 5f, null);
				}
				else
				{
					string problem = clip
						? "The clip wasn't sent. " + result.Problem
						: "The screenshot wasn't sent. " + result.Problem;
					LastReportProblem = problem;
					Toast?.Show(problem, 8f, null);
				}
			}
			catch (OperationCanceledException)
			{
				// A stop is logged as a deferral rather than a failure, and the pending notice is
				// brought in line with the pending folder.
				Debug.Log("Capture report: the send stopped with the session; the report waits on this device and goes later.");
				FeedbackOutbox.SyncPendingNotice(pendingFolder, null);
			}
			catch (Exception e)
			{
				// A live component shows the notice; a destroyed one only records the problem.
				if (this != null)
					ReportProblem("The report couldn't be saved. Try again.", CaptureReportSaveNoticeKey, e.ToString());
				else
					RecordCaptureReportProblem("The report couldn't be saved. Try again.", CaptureReportSaveNoticeKey, e.ToString());
			}
			finally
			{
				if (this != null) ReportSending = false;
			}
		}

			private enum LockPass { None, Touch, Desktop }
		private enum TimelapseStage { None, Placing, Aiming }
		private enum BonusState { Waiting, Card, Leading, Done }
		private enum CapturePurpose { None, Screenshot, Recording }
		private enum WinSweep { Idle, Running, Over }
		private enum FieldOpeningPart { Idle, Descending, Birds, Gates, Waiting, Rising, Flipping, Holding, Returning }
		public enum FocusSide { None, Left, Right }
		public enum SheetSide { LeftOf, Above, Below, InBox, RightOf }
		private enum NoticeHold { None, FirstLaunch, SiteLoading, Tutorial }
		internal enum RestartWaitOutcome
		{
			Waiting,
			Fresh,
			Refused,
			TimedOut,
		}
		/// <summary>
		/// Records a child element's enabled flag, opacity, scale and transition settings as they
		/// were.
		/// </summary>
		private struct PhotoHiddenChild
		{
			public VisualElement Child;
			public bool EnabledWas;
			public StyleFloat OpacityWas;
			public StyleScale ScaleWas;
			public StyleList<StylePropertyName> TransitionPropertyWas;
			public StyleList<TimeValue> TransitionDurationWas;
		}
		private enum SkillsAsideState { None, Told, Page, Ended }
	}
}
