/*
 * Builds and runs the seed bank dialog: a fixed heading with the title and back disc, above one
 * scrolling column holding the hero photo, a row of station buttons and a workspace that shows one
 * station's panel at a time. BuildSeedBank creates the elements once and hands RefreshSeedBank,
 * SeedBankTick and SeedBankClosed to the Dialog, which drives them while the dialog is open. Each
 * refresh reads the controller's session, world and seed bank JSON. It resets edited quantities
 * when the session or generation changes, then rebuilds the sorted species rows that feed the
 * storage and bench panels. Geometry callbacks keep the bands, back disc, title size and photo
 * crop fitted to the window. The accession history modal sits inside the same box and takes over
 * escape and focus while it is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
	public sealed partial class Hud : MonoBehaviour, IFieldProjector
	{
		// ---- The Seed Bank ----

		void BuildSeedBank()
		{
			// The styles load once, however often the dialog is rebuilt.
			sbStyles ??= Resources.Load<StyleSheet>("UI/SeedBank");
			// The dialog's root element; every later part is parented under it, and the accession
			// modal is added last so it sits above the scrolling column.
			sbBox = Box(null, "sb-dialog");
			// The room frame only when its page flag is on.
			if (Frame5Room) AddRoomFrame(sbBox);
			if (sbStyles != null) sbBox.styleSheets.Add(sbStyles);
			sbDialog = new Dialog { Box = sbBox, Backdrop = "backdrop-help", Refresh = RefreshSeedBank, Tick = SeedBankTick, OnClose = SeedBankClosed, Surface = seedBankSurface };

			// A heading above one scrolling column: the hero photo, the station row, the workspace.
			sbHeader = Box(sbBox, "sb-header");

			sbScroll = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden, verticalScrollerVisibility = ScrollerVisibility.Auto, touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped, mouseWheelScrollSize = 40 };
			sbScroll.AddToClassList("sb-scroll");
			sbBox.Add(sbScroll);

			var heading = Box(sbHeader, "sb-heading");
			sbTitle = Text(heading, "Seed Bank", "sb-title", "w6");

			sbHero = Box(sbScroll, "sb-hero");
			sbHeroPhoto = Box(sbHero, "sb-hero-photo");
			// The photo is cropped again whenever the hero's layout changes.
			sbHeroPhoto.style.backgroundImage = new StyleBackground(Image("seed-bank-lab.png"));
			// Layout sizes are not known when the hero is built, so the crop waits for the hero's
			// geometry to resolve and runs again on every resize.
			sbHero.RegisterCallback<GeometryChangedEvent>(_ => FitSeedBankPhoto());

			// One button per station; the storage button's label doubles as its count.
			sbStationRow = Box(sbScroll, "sb-stations");
			for (int station = 0; station < SbStations.Length; station++)
			{
				var name = SbStations[station];
				// The click handler captures name, which is declared inside the loop body and so
				// is a fresh variable per iteration; each button selects its own station.
				var button = Btn(sbStationRow, "", () => { sbStation = name; RefreshSeedBank(); }, "sb-station");
				if (station == 0) button.AddToClassList("sb-first");
				var label = TextFit.Shrink(Text(button, SbStationLabels[station], "sb-station-label", "w6"), FrameRadius);
				// The storage button's label is kept in sbStorageCount so later refreshes can
				// rewrite it with the stock count.
				if (name == "storage") sbStorageCount = label;
				sbStationButtons[station] = button;
			}

			sbWorkspace = Box(sbScroll, "sb-workspace");

			sbUnavailable = Text(sbWorkspace, "Seed controls are unavailable while the world reconnects.", "sb-paragraph", "hidden");
			sbStartStatus = Text(sbWorkspace, "", "sb-paragraph", "hidden");
			sbStartRetry = Btn(sbWorkspace, "Retry history", StartSeedBankHistory, "sb-inline-button", "hidden");

			BuildBench(sbWorkspace);
			BuildStorage(sbWorkspace);
			sbData = Box(sbWorkspace, "sb-data", "hidden");
			BuildGraphs(sbData);
			// The modal is built before the back disc so EnsureSeedBankBack can find it and slot
			// the back beneath it.
			BuildAccessionModal(sbBox);
			EnsureSeedBankBack();

			// Both the box and the root trigger rescaling, so window resizes that leave the box's
			// size unchanged still rescale the open dialog.
			sbBox.RegisterCallback<GeometryChangedEvent>(_ => { if (SeedBankOpen) ScaleSeedBank(); FitSeedBank(); });
			root.RegisterCallback<GeometryChangedEvent>(_ => { if (SeedBankOpen) ScaleSeedBank(); });
		}

		// The back disc, rebuilt only when the device kind (desktop, phone, tablet) changes.
		void EnsureSeedBankBack()
		{
			if (sbBox == null) return;
			// The device kind is 0 for desktop, 1 for a touch phone and 2 for a touch tablet.
			int kind = touchActive ? (tabletActive ? 2 : 1) : 0;
			// An existing back of the same kind is kept; only a kind change replaces it, which
			// keeps the focus target stable across refreshes.
			if (sbClose != null && sbBackKind == kind) return;
			sbClose?.RemoveFromHierarchy();
			sbClose = BackDisc("seed-bank-back", () => CloseDialog(sbDialog), "Back to the field");
			sbBackKind = kind;
			if (sbDialog != null) sbDialog.Focus = sbClose;
			// The modal lives inside the Box: the back goes beneath it when it already exists.
			int modalAt = sbAccessionLayer != null ? sbBox.IndexOf(sbAccessionLayer) : -1;
			// Inserting at the modal's index puts the back before the modal among the box's
			// children, so the open modal still covers it.
			if (modalAt >= 0) sbBox.Insert(modalAt, sbClose);
			else sbBox.Add(sbClose);
		}

		void PlaceSeedBankBack()
		{
			if (sbBox == null) return;
			EnsureSeedBankBack();
			if (sbClose != null) PlaceBack(sbClose);
		}

		// Fits every band to the window's width: side pads, the header's room beside the back,
		// the workspace's cap and the title's size.
		void FitSeedBank()
		{
			PlaceSeedBankBack();
			float width = SeedBankWindowWidth;
			// Before the first layout pass the width is NaN or zero, and every pad below would
			// come out wrong, so nothing is set.
			if (float.IsNaN(width) || width <= 0f) return;
			float side = SbSidePadding(width);
			// Every band shares the same side inset, so they form one centered column.
			foreach (var band in new[] { sbHero, sbStationRow, sbWorkspace })
			{
				band.style.paddingLeft = side;
				band.style.paddingRight = side;
			}

			var rect = BackPlaceRect(width, sbClose?.Touch ?? 48f);
			float clear = touchActive ? Mathf.Max(phContent.Right, tabletActive ? 42f : 0f) : 0f;
			float top = touchActive ? phSafe.Top : 0f;
			// The heading band leaves the back's own corner free.
			sbHeader.style.paddingLeft = side;
			// The right pad reserves everything from 12 px left of the back's rectangle to the
			// right edge. For example, width 800, clear 0 and rect.xMin 740 give 800 − 0 − 728 =
			// 72, unless the side pad is larger.
			sbHeader.style.paddingRight = Mathf.Max(side, width - clear - (rect.xMin - 12f));
			// On touch the heading is at least 44 px tall and reaches 6 px below the back,
			// measured from the safe-area top; on desktop it reaches 16 px below the back.
			sbHeader.style.minHeight = touchActive ? Mathf.Max(44f, rect.yMax - top + 6f) : rect.yMax + 16f;
			// The cap includes both side pads, so the workspace content itself never exceeds 1200
			// px.
			sbWorkspace.style.maxWidth = 1200f + 2f * side;
			sbTitle.style.fontSize = SeedBankTitleSize(width);
			ShowSeedBankTitle();

		}

		/// <summary>
		/// For example, a 900 px touch phone gets 27, while a 700 px one is raised to the floor of
		/// 24.
		/// </summary>
		float SeedBankTitleSize(float width)
		{
			// Touch screens scale the title with the width between a floor and a cap; desktop keeps 26.
			return touchActive ? Mathf.Clamp(width * 0.03f, TabletSizes ? 30 : 24, 34) : 26;
		}

		// background-size: cover, with the crop from SeedBankPhotoCrop.
		void FitSeedBankPhoto()
		{
			var bounds = sbHero.layout;
			var photo = Image("seed-bank-lab.png");
			// An unloaded photo or an unmeasured or empty hero leaves the previous background
			// settings in place.
			if (photo == null || float.IsNaN(bounds.width) || bounds.width <= 0f || bounds.height <= 0f) return;
			var (imageW, imageH, x, y) = SeedBankPhotoCrop(bounds.width, bounds.height, photo.width / (float)photo.height);
			sbHeroPhoto.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(new Length(imageW), new Length(imageH)));
			// Two length offsets from the top-left corner.
			sbHeroPhoto.style.backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Left, new Length(-x)));
			sbHeroPhoto.style.backgroundPositionY = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Top, new Length(-y)));
		}

		// A reason the photograph has not landed as cropped, or null.
		public string SeedBankPhotoFault()
		{
			if (sbHero == null) return "the page is not built";
			// A hidden hero has no layout to check, so it counts as no fault.
			if (sbHero.resolvedStyle.display == DisplayStyle.None) return null;
			var photo = Image("seed-bank-lab.png");
			if (photo == null) return "no photo";
			var bounds = sbHero.layout;
			var (imageW, imageH, x, y) = SeedBankPhotoCrop(bounds.width, bounds.height, photo.width / (float)photo.height);
			var resolved = sbHeroPhoto.resolvedStyle;
			float painted = resolved.backgroundSize.x.value, height = resolved.backgroundSize.y.value;
			float offsetX = -resolved.backgroundPositionX.offset.value, offsetY = -resolved.backgroundPositionY.offset.value;
			// Drawn size and position must each match the computed crop within 1 px; a mismatch
			// returns both sets of figures as text.
			bool right = Mathf.Abs(painted - imageW) < 1f && Mathf.Abs(height - imageH) < 1f
				&& Mathf.Abs(offsetX - x) < 1f && Mathf.Abs(offsetY - y) < 1f;
			return right ? null : $"drawn {painted:0} x {height:0} at {offsetX:0}, {offsetY:0}; crop {imageW:0} x {imageH:0} at {x:0}, {y:0}";
		}

		public static (float ImageW, float ImageH, float X, float Y) SeedBankPhotoCrop(float bandWidth, float bandHeight, float aspect)
		{
			// background-size: cover, whichever dimension it must exceed.
			float imageH = Mathf.Max(bandWidth / aspect, bandHeight);
			float imageW = imageH * aspect;
			// The share of the photograph's height the band shows; a short band shows a lower strip.
			float shown = bandHeight / imageH;
			// The shown strip is centred near 43% of the photo height, with its top at most 23%
			// down, and it never runs past the bottom. Continuing the example, shown = 0.45 gives
			// cropTop = min(0.205, 0.23) = 0.205, about 137 px.
			float cropTop = Mathf.Clamp(Mathf.Min(0.43f - shown / 2f, 0.23f), 0f, 1f - shown);
			// A very short band (under a fifth of the image height) centres its strip near 34%
			// instead.
			if (shown < 0.2f) cropTop = Mathf.Clamp(0.34f - shown / 2f, 0f, 1f - shown);
			// The horizontal offset places about 66% of the image width at 72% of the band width,
			// clamped to the image. In the example it would be −60, so it clamps to 0.
			float cropLeft = Mathf.Clamp(0.66f * imageW - 0.72f * bandWidth, 0f, imageW - bandWidth);
			return (imageW, imageH, cropLeft, cropTop * imageH);
		}

		static SbQuantity Quantity(VisualElement parent)
		{
			var quantity = new SbQuantity { Field = new IntegerField() };
			quantity.Field.AddToClassList("sb-number");
			// An edit keeps its own figure across the refreshes other players' changes push in.
			quantity.Field.RegisterValueChangedCallback(_ => quantity.Edited = true);
			parent.Add(quantity.Field);
			return quantity;
		}

		void UpdateQuantity(SbQuantity quantity, int count, bool all)
		{
			quantity.Max = count;
			// A user's figure is kept unless it now exceeds the stock. Otherwise the field takes
			// the whole count when all is true, or else 1, or 0 when empty. For example, an edited
			// 8 with 5 in stock resets to 5 or 1.
			if (!quantity.Edited || quantity.Field.value > count)
				quantity.Field.SetValueWithoutNotify(all ? count : Math.Min(1, count));
			// An empty stock disables the field even when seed controls are enabled.
			quantity.Field.SetEnabled(SeedControlsEnabled && count > 0);
		}

		void RefreshSeedBank()
		{
			if (sbBox == null) return;

			ScaleSeedBank();
			FitSeedBankLayout();
			PlaceSeedBankBack();
			var session = controller.Session;
			// With no session the generation is −1, so a later session with any generation counts
			// as new.
			long gen = session?.Generation ?? -1;
			if (!sbSessionSeen || session != sbSession || gen != sbGeneration)
			{
				// A new session or generation: the quantities start from their defaults again,
				// and finished batches settle before new work is tracked.
				sbSessionSeen = true;
				sbSession = session;
				sbGeneration = gen;
				foreach (var bullet in sbBenchRows.Values) bullet.Amount.Edited = false;
				// Completions are finished before sbJobsEnded is cleared, so batches that ended
				// under the old session are settled first.
				FinishCompletions();
				sbJobsEnded.Clear();
				sbBenchSeen = false;
				foreach (var storageRow in sbStorageRows.Values) storageRow.Amount.Edited = false;
			}

			var world = controller.World;
			var bank = controller.SeedBank;
			bool ready = SeedControlsEnabled;
			Show(sbUnavailable, !ready);
			Show(sbBench, sbStation == "prepare");
			Show(sbStorage, sbStation == "storage");
			Show(sbData, sbStation == "data");
			SetGraphsActive(sbStation == "data");
			for (int i = 0; i < SbStations.Length; i++)
				sbStationButtons[i].EnableInClassList("sb-pressed", SbStations[i] == sbStation);

			// A missing world or a bank whose version is not 2 disables every workspace button and
			// number field, except buttons on the data station, and stops the refresh.
			if (world == null || (int?)bank?["version"] != 2)
			{
				sbWorkspace.Query<Button>().ForEach(button => { if (!sbData.Contains(button)) button.SetEnabled(false); });
				sbWorkspace.Query<IntegerField>().ForEach(field => field.SetEnabled(false));
				return;
			}

			var pouch = SbPouch(bank);
			// A sort index of −1, meaning nothing is selected, falls back to the first sort.
			var sort = SbSorts[Math.Max(0, sbSort.index)].Item1;
			var rows = SbBankRows(world, bank, sort);
			RefreshStorage(bank, pouch, rows, ready);
			// The bank's own regional id wins; the site's region is used only when the bank has
			// none.
			sbRegionName = Regions.Name((string)bank?["regional"]?["regionId"] ?? controller.Site?.Region);
			ShowSeedBankTitle();
			RefreshBench(bank, rows, ready);
		}

		/// <summary>The seed bank's title with its region's name, wrapped onto two lines when the
		/// single line would not fit beside the back.</summary>
		void ShowSeedBankTitle()
		{
			if (sbTitle == null || sbHeader == null) return;
			bool wrap = false;
			float width = SeedBankWindowWidth;
			if (!string.IsNullOrEmpty(sbRegionName) && !float.IsNaN(width) && width > 0f)
			{
				var heading = sbTitle.parent;
				if (heading != null)
				{
					// The band FitSeedBank already measured: what the heading's siblings leave
					// after the side pads, the back and the heading's own margins.
					float side = SbSidePadding(width);
					float clear = touchActive ? Mathf.Max(phContent.Left, tabletActive ? 42f : 0f) : 0f;
					var rect = BackPlaceRect(width, sbClose?.Touch ?? 48f);
					// The budget is the space left of the back's 12 px gap after the left inset,
					// the heading's siblings with their margins, and the heading's own margins.
					float budget = rect.xMin - 12f - (clear + side) - sbHeader.Children().Where(c => c != heading).Sum(c => c.layout.width + c.resolvedStyle.marginLeft + c.resolvedStyle.marginRight)
						- heading.resolvedStyle.marginLeft - heading.resolvedStyle.marginRight;
					float font = SeedBankTitleSize(width);
					// Title widths are measured at the current resolved size, so this ratio
					// rescales them to the target font.
					float scale = sbTitle.resolvedStyle.fontSize > 0f ? font / sbTitle.resolvedStyle.fontSize : 1f;
					// The single line survives only while it fits the band.
					wrap = (MeasureSbTitle(GameText.SeedBankTitle(sbRegionName, false), scale) + 1f) > budget;
					// A wrapped title whose longest line still overflows settles to a smaller size.
					float longest = wrap ? Mathf.Max(MeasureSbTitle("Seed Bank", scale), MeasureSbTitle(sbRegionName, scale)) : 0f;
					if (wrap && longest > budget - 1f)
						font = Mathf.Max(18f, LeadingForSpace(budget, font, longest));
					sbTitle.style.fontSize = font;
				}
			}

			string title = GameText.SeedBankTitle(sbRegionName, wrap);
			if (sbTitle.text != title) sbTitle.text = title;
		}

		public string SeedBankTitleForTest => sbTitle?.text;

		/// <summary>
		/// Which station the seed bank shows, for tests.
		/// </summary>
		public string SeedBankTabForTest => sbStation;

		static List<JObject> SbPouch(JObject bank) =>
			(bank?["pouch"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();

		static IEnumerable<JObject> SbAccessions(JObject bank) =>
			(bank?["accessions"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();

		int SbTotal(JToken slot) =>
			(int)SiteRules.Fresh((JObject)slot, BenchNow(), SiteRules.FreshHalfLife(controller.World)) + ((int?)slot?["dry"] ?? 0);

		static string SortName(string name) => SbNameMarks.Replace(name ?? "", "");

		static int SbCompare(string a, string b) =>
			CultureInfo.InvariantCulture.CompareInfo.Compare(a, b, CompareOptions.None);

		List<SbBankRow> SbBankRows(JObject world, JObject bank, string sort)
		{
			// Fresh seed per species: the legacy counts plus every carried stock's fresh share.
			var fresh = new Dictionary<string, int>();
			// Legacy counts seed the totals, and a non-integer or null value counts as 0. Stocks
			// without a species are skipped.
			if (bank["legacyFresh"] is JObject legacy)
				foreach (var pair in legacy)
					fresh[pair.Key] = (int?)pair.Value ?? 0;
			long at = BenchNow();
			long halfLife = SiteRules.FreshHalfLife(world);
			foreach (JObject stock in SiteRules.CarriedStocks(bank))
			{
				var species = (string)stock["species"];
				if (species != null)
					fresh[species] = fresh.GetValueOrDefault(species) + (int)SiteRules.Fresh(stock, at, halfLife);
			}

			var now = BenchNow();
			var pouchOrder = new Dictionary<string, int>();
			var pouch = SbPouch(bank).Where(slot => (string)slot["species"] != null).ToList();
			// When a species appears twice in the pouch, its later slot's index wins.
			for (int i = 0; i < pouch.Count; i++)
				pouchOrder[(string)pouch[i]["species"]] = i;

			var planted = new HashSet<string>();
			var cells = WorldCells.Of(world);
			if (cells != null)
			{
				foreach (var plant in controller.Ecology.Index(cells).Plants)
					if (plant.Species != null) planted.Add(plant.Species);
			}

			// Every catalog species gets a row, even one with no stock, so the row list tracks the
			// catalog rather than the bank.
			var rows = controller.Catalog.Species.Select(entry => BankRow(entry, fresh, bank, now)).ToList();
			rows.Sort((x, y) => CompareBankRows(x, y, sort, pouchOrder, planted));
			return rows;
		}

		static (string Label, double Progress) ProcessingProgress(JObject job, double now)
		{
			double cleaning = (double?)job["cleaningStartedAt"] ?? 0d;
			double drying = (double?)job["dryingStartedAt"] ?? 0d;
			double completed = (double?)job["completedAt"] ?? 0d;
			switch (SeedBench.Stage(job, (long)Math.Floor(now)))
			{
				case "waiting":
					return ("Waiting to clean", 0d);
				case "cleaning":
					// Math.Max(1, …) keeps the division finite when the stage timestamps are equal
					// or missing. Cleaning from 100 to 160, at now = 130, gives 0.5.
					return ("Cleaning", (now - cleaning) / Math.Max(1d, drying - cleaning));
				case "drying":
					return ("Drying", (now - drying) / Math.Max(1d, completed - drying));
				default:
					return ("Done", 1d);
			}
		}

		void SendSeed(JObject intent)
		{
			// While controls are disabled, the intent is dropped without notice.
			if (SeedControlsEnabled) controller.Submit(intent, null, false);
		}

		void SeedBankTick()
		{
			BenchTick();
			if (AccessionHistoryOpen) RefreshAccessionHistory();
			// The graphs refresh every five seconds while their station is shown.
			if (sbGraphActive && Time.unscaledTime >= sbNextGraphRefresh)
			{
				// The next slot is booked before the loading check, so a refresh still in flight
				// skips that slot instead of retrying every frame.
				sbNextGraphRefresh = Time.unscaledTime + 5f;
				if (!sbGraphLoading) RefreshGraphs();
			}
			if (sbGraphActive) BrushTick();
		}

		// The accession history: a modal layer inside the dialog box, closed by a click on its backdrop.
		void BuildAccessionModal(VisualElement parent)
		{
			sbAccessionLayer = Box(parent, "sb-modal-layer", "seed-bank-accessions", "hidden");
			sbAccessionLayer.name = "seed-bank-accessions";
			// Only a press on the layer itself closes the modal; presses inside the modal have a
			// different target.
			sbAccessionLayer.RegisterCallback<PointerDownEvent>(evt => { if (evt.target == sbAccessionLayer) CloseAccessionHistory(); });
			var modal = Box(sbAccessionLayer, "sb-modal");
			var head = Box(modal, "sb-modal-head");
			var titles = Box(head, "sb-modal-titles");
			Text(titles, "Accession history", "sb-modal-title", "w7");
			sbAccessionCount = Text(titles, "", "sb-modal-note");
			sbAccessionClose = Btn(head, "Close", CloseAccessionHistory, "sb-modal-close");
			sbAccessionClose.name = "seed-bank-accessions-close";
			sbAccessionList = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden, verticalScrollerVisibility = ScrollerVisibility.Auto, touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped, mouseWheelScrollSize = 40 };
			sbAccessionList.AddToClassList("sb-accession-list");
			modal.Add(sbAccessionList);
		}

		bool AccessionHistoryOpen => sbAccessionLayer != null && !sbAccessionLayer.ClassListContains("hidden");

		void OpenAccessionHistory()
		{
			sbAccessionKey = null;
			RefreshAccessionHistory();
			Show(sbAccessionLayer, true);
			// Bringing the layer to the front keeps it above every other child of the box.
			sbAccessionLayer.BringToFront();
			sbAccessionList.scrollOffset = Vector2.zero;
			// Escape is blocked on the dialog while the modal is open, and unblocked on close.
			sbDialog.BlockEscape = true;
			UiFonts.Apply(sbAccessionLayer);
			// Focus moves in a scheduled call rather than at once, after the layer has just been
			// shown.
			sbAccessionLayer.schedule.Execute(() => sbAccessionClose.Focus());
		}

		void CloseAccessionHistory()
		{
			// A repeated close does nothing, so escape and focus are not reset twice.
			if (!AccessionHistoryOpen) return;
			Show(sbAccessionLayer, false);
			sbDialog.BlockEscape = false;
			// Focus returns to the back disc, the dialog's own focus target.
			sbBox.schedule.Execute(() => sbClose.Focus());
		}
	}
}
