/*
 * Builds and drives parts of the heads-up display: the ribbon strip that ties, names, colours,
 * styles and unties a ribbon on the chosen tree, the round sheet shown over the phone layout, the
 * night look, score tallies, and the seed bank window's scaling, opening and closing. The ribbon
 * strip is built once per layout by BuildRibbonStrip and then brought in line with the
 * controller's ribbon target by RefreshRibbonStrip. Edits go through controller calls, and each
 * one sets dirty. ShowRoundSheet and HideRoundSheet share the list of hidden phone children, so
 * each Show must be undone by one Hide. ScaleSeedBank caches the holder size and scale so it only
 * restyles the window when one of them changes.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.World;
using Torlavex.Play;

#nullable enable

namespace Torlavex.UI
{
	public sealed partial class Hud : MonoBehaviour, IFieldProjector
	{
		/// <summary>Whether every shown button of the ribbon strip, and its name
		/// field, lies inside the strip's holder; otherwise says which does not.</summary>
		public bool RibbonStripFits(out string? outside)
		{
			outside = null;
			var strip = ShownRibbonStrip;
			bool Shown(VisualElement element)
			{
				// An element counts as hidden if it, or any ancestor up to but not including the
				// strip's holder, carries the "hidden" class. strip is dereferenced here only
				// after the null check below has passed.
				for (var e = element; e != null && e != strip!.Root.parent; e = e.parent)
					if (e.ClassListContains("hidden")) return false;
				return true;
			}
			if (strip == null || strip.Root.parent == null)
			{
				outside = "no strip";
				return false;
			}
			var bounds = strip.Root.parent.worldBound;
			// All buttons under the strip, plus the name field, which is not a Button, are checked
			// against the holder's world bounds.
			foreach (var e in strip.Root.Query<Button>().ToList().Cast<VisualElement>().Append(strip.Name))
			{
				if (!Shown(e)) continue;
				var f = e.worldBound;
				// Half a pixel of slack on each edge absorbs rounding; e.g. a button ending at
				// 100.4 inside a holder ending at 100 still fits.
				if (f.xMin < bounds.xMin - 0.5f || f.xMax > bounds.xMax + 0.5f
					|| f.yMin < bounds.yMin - 0.5f || f.yMax > bounds.yMax + 0.5f)
				{
					outside = $"{e.name} {f} outside {bounds}";
					return false;
				}
			}
			return true;
		}

		public void CloseHoldMenuForTest() => CloseHoldMenu();

		public void RightClickPlantRowForTest(int slot)
		{
			var element = PlantRowElement(slot);
			if (element == null) return;
			// The plant id is the third item of the slot's tuple; an empty slot opens no menu.
			var plantId = plantRowSlots[slot].Item3;
			if (plantId == null) return;
			OpenPlantRowMenu(plantId, element.worldBound.center);
		}

		/// <summary>The strip that ties a ribbon on the chosen tree and, once tied,
		/// names it, colours it and picks its style (and unties it on touch).</summary>
		private RibbonStrip BuildRibbonStrip(VisualElement parent, bool touch)
		{
			var strip = new RibbonStrip
			{
				Root = Box(parent, "ribbon-strip", touch ? "fr-ribbon-strip" : "desk-ribbon-strip", "hidden"),
			};
			strip.Root.name = touch ? "frame-ribbon-strip" : "ribbon-strip";

			// The tie button only acts once RefreshRibbonStrip has set strip.Plant; before that
			// TieFromStrip returns at once.
			strip.Tie = Btn(strip.Root, "", () => TieFromStrip(strip), "ribbon-tie", touch ? "w6" : "w5");
			strip.Tie.name = "ribbon-tie";
			strip.Tie.Add(new RibbonGlyph(touch ? 18 : 13)
			{
				Color = Ribbons.ColorOf(Ribbons.Colors[0]),
				Outline = true,
			});
			Text(strip.Tie, "Tie a ribbon", "ribbon-tie-label");
			strip.Tie.tooltip = "Tie a ribbon on this tree; a name and a colour are optional";

			strip.Controls = Box(strip.Root, "ribbon-controls", "hidden");
			// On touch the name, the colours and the styles each get their own row; on desktop all
			// of them sit directly in the controls box.
			var nameRow = touch ? Box(strip.Controls, "ribbon-row") : strip.Controls;
			// isDelayed makes the value change fire only on Enter or on focus loss, not on each
			// keystroke.
			strip.Name = new TextField { maxLength = 32, isDelayed = true };
			strip.Name.textEdition.placeholder = "Name it";
			strip.Name.textEdition.hidePlaceholderOnFocus = true;
			strip.Name.AddToClassList("ribbon-name");
			strip.Name.name = "ribbon-name";
			strip.Name.tooltip = "A name for this tree, if wanted (Enter keeps it)";
			// Both the focus-out and the value-change path commit; the NameShown check in
			// CommitRibbonName stops the second one from sending the same name again.
			strip.Name.RegisterCallback<FocusOutEvent>(_ => CommitRibbonName(strip));
			strip.Name.RegisterValueChangedCallback(_ =>
			{
				CommitRibbonName(strip);
				// After Enter the field gives up focus, so RefreshRibbonStrip no longer treats it
				// as being edited and may overwrite it.
				if (strip.Name.panel?.focusController?.focusedElement == strip.Name)
					strip.Name.Blur();
			});

			var colorRow = touch ? Box(strip.Controls, "ribbon-row") : strip.Controls;
			foreach (var id in Ribbons.Colors)
			{
				var swatch = Btn(colorRow, "", () =>
				{
					// Only the colour argument is given; style and name are passed as null.
					if (strip.Plant != null)
						controller.ChangeRibbon(strip.Cell, strip.Plant, id, null, null);
					dirty = true;
				}, "ribbon-swatch");
				swatch.name = "ribbon-color-" + id;
				swatch.style.backgroundColor = Ribbons.ColorOf(id);
				swatch.tooltip = Tips.RibbonColor(id);
				strip.Swatches.Add((id, swatch));
			}

			var styleRow = touch ? Box(strip.Controls, "ribbon-row", "ribbon-style-row") : strip.Controls;
			strip.Cloth = Btn(styleRow, "Ribbon", () =>
			{
				if (strip.Plant != null)
					controller.ChangeRibbon(strip.Cell, strip.Plant, null, "ribbon", null);
				dirty = true;
			}, "ribbon-style", "w5");
			strip.Cloth.name = "ribbon-style-ribbon";
			strip.Cloth.tooltip = "A cloth ribbon with a bow";
			strip.Lei = Btn(styleRow, "Lei", () =>
			{
				if (strip.Plant != null)
					controller.ChangeRibbon(strip.Cell, strip.Plant, null, "lei", null);
				dirty = true;
			}, "ribbon-style", "w5");
			strip.Lei.name = "ribbon-style-lei";
			strip.Lei.tooltip = "A lei of flowers";

			// On desktop the name field goes first, ahead of the swatches and style buttons
			// already added to the same box; on touch it is appended to its own row.
			nameRow.Insert(nameRow == strip.Controls ? 0 : nameRow.childCount, strip.Name);

			// Only the touch strip has an untie button.
			if (touch)
			{
				strip.Untie = Btn(styleRow, "Untie", () =>
				{
					if (strip.Plant != null)
						controller.UntieRibbon(strip.Cell, strip.Plant);
					dirty = true;
				}, "ribbon-untie", "w5");
				strip.Untie.name = "ribbon-untie";
				strip.Untie.tooltip = "Take the ribbon off this tree";
			}
			UiFonts.Apply(strip.Root);
			return strip;
		}

		private void TieFromStrip(RibbonStrip strip)
		{
			if (strip.Plant == null) return;
			Feedback.Raise(Feedback.Kind.ActionSent);
			controller.TieRibbon(strip.Cell, strip.Plant);
			dirty = true;
		}

		/// <summary>The text with emoji struck out: the emoji blocks, tag
		/// characters, variation selectors, the zero-width joiner and the keycap
		/// mark.</summary>
		public static string WithoutEmoji(string? text)
		{
			// Null becomes "", and an empty string is returned as it is.
			if (string.IsNullOrEmpty(text)) return text ?? "";
			var sb = new StringBuilder(text!.Length);
			for (int i = 0; i < text.Length; i++)
			{
				int c = text[i];
				// A high surrogate followed by a low one is read as one code point above 0xFFFF; a
				// lone surrogate is tested as its own UTF-16 value and is kept, since no range
				// matches it.
				bool pair = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]);
				if (pair) c = char.ConvertToUtf32(text[i], text[i + 1]);
				bool emoji = c is >= 0x1F000 and <= 0x1FAFF
					or >= 0xE0000 and <= 0xE007F
					or >= 0xFE00 and <= 0xFE0F
					or 0x200D or 0x20E3;
				// Kept characters are copied in their original UTF-16 form, two chars for a pair.
				if (!emoji) sb.Append(text, i, pair ? 2 : 1);
				// Skips the low surrogate that was just consumed with its pair.
				if (pair) i++;
			}
			return sb.ToString();
		}

		private void CommitRibbonName(RibbonStrip strip)
		{
			if (strip.Plant == null || strip.Cell == null) return;
			// The field's text is preferred over its committed value, so text still being typed is
			// included.
			string typed = strip.Name.text ?? strip.Name.value ?? "";
			string name = WithoutEmoji(typed);
			// A name that was nothing but emoji does not clear the kept one.
			if (Ribbons.CleanName(name) == null && Ribbons.CleanName(typed) != null) return;
			// An unchanged cleaned name sends nothing, which also absorbs the duplicate commit
			// from focus-out plus value change.
			if (Ribbons.CleanName(name) == strip.NameShown) return;
			controller.ChangeRibbon(strip.Cell, strip.Plant, null, null, name);
			// NameShown holds the cleaned name, the same form RefreshRibbonStrip compares with the
			// stored ribbon name.
			strip.NameShown = Ribbons.CleanName(name);
			dirty = true;
		}

		/// <summary>Shows the strip for the controller's ribbon target, if allowed;
		/// false when there is nothing to show.</summary>
		private bool RefreshRibbonStrip(RibbonStrip? strip, bool allowed)
		{
			if (strip == null) return false;
			// When not allowed, the strip is treated as having no target and is hidden.
			var target = allowed ? controller.RibbonTarget : null;
			bool editing = strip.Name.panel?.focusController?.focusedElement == strip.Name;
			// A name still being typed when the target moves to another plant, or away, is
			// committed to the old plant before strip.Plant changes.
			if (editing && target?.Item2 != strip.Plant)
			{
				CommitRibbonName(strip);
				strip.Name.Blur();
				editing = false;
			}
			if (!target.HasValue)
			{
				Show(strip.Root, false);
				strip.Plant = null;
				strip.Cell = null;
				return false;
			}
			var (cell, plantId) = target.Value;
			var ribbon = controller.RibbonOf(plantId);
			// Worked out before strip.Plant is overwritten, so a switch of tree forces the name
			// field to reload.
			bool newPlant = strip.Plant != plantId;
			strip.Cell = cell;
			strip.Plant = plantId;
			Show(strip.Root, true);
			// Without a ribbon only the tie button shows; with one only the controls show.
			Show(strip.Tie, !ribbon.HasValue);
			Show(strip.Controls, ribbon.HasValue);
			if (!ribbon.HasValue)
			{
				// Cleared so that once a ribbon is tied, its name differs from NameShown and is
				// loaded into the field.
				strip.NameShown = null;
				return true;
			}
			var r = ribbon.Value;
			foreach (var (id, swatch) in strip.Swatches)
				swatch.EnableInClassList("ribbon-picked", id == r.Color);
			strip.Cloth.EnableInClassList("ribbon-picked", r.Style == "ribbon");
			strip.Lei.EnableInClassList("ribbon-picked", r.Style == "lei");
			// The field is not overwritten while the player types in it; SetValueWithoutNotify
			// fires no value change, so loading never triggers a commit.
			if (!editing && (newPlant || strip.NameShown != r.Name || strip.Name.value != (r.Name ?? "")))
			{
				strip.Name.SetValueWithoutNotify(r.Name ?? "");
				strip.NameShown = r.Name;
			}
			return true;
		}

		/// <summary>The tie or untie entry for a plant's menu, or null when no
		/// ribbon may go on it.</summary>
		private (string, string, Action)? RibbonChoice(SiteData.Cell cell, string plantId, Action? after = null)
		{
			// Null when the controller does not allow a ribbon here, so the menu shows neither
			// entry.
			if (!controller.CanTieRibbon(cell, plantId)) return null;
			if (controller.RibbonOf(plantId).HasValue)
				return ("Untie ribbon", "untie-ribbon", () =>
				{
					controller.UntieRibbon(cell, plantId);
					after?.Invoke();
					dirty = true;
				});
			return ("Tie a ribbon", "tie-ribbon", () =>
			{
				// The tree is selected on its own first, so the strip appears for it as the ribbon
				// is tied.
				ShowRibbonedTree(cell, plantId);
				controller.TieRibbon(cell, plantId);
				after?.Invoke();
				dirty = true;
			});
		}

		/// <summary>Selects the cell and the plant alone, so the strip shows for it.</summary>
		private void ShowRibbonedTree(SiteData.Cell cell, string plantId)
		{
			// Selection is replaced only when it is not already exactly this cell, and the plant
			// is picked only when it is not already the sole pick, which avoids needless
			// re-selection.
			if (controller.Selection.Count != 1 || controller.SelectedCell != cell)
				controller.ApplySelection(new[] { cell.index }, SiteController.SelectOp.Replace, true);
			if (controller.PlantSelection.Count != 1 || !controller.PlantSelection.Contains(plantId))
				controller.PickPlant(plantId, PlantPick.Only, null);
		}

		private static void SetRibbonMark(RibbonGlyph? mark, string? color)
		{
			if (mark == null) return;
			// A null colour hides the mark; otherwise it shows in that ribbon colour.
			Show(mark, color != null);
			if (color != null) mark.Color = Ribbons.ColorOf(color);
		}

		public int RoundSheetClicksForTest { get; private set; }
		/// <summary>The icon of the verb the sheet dims.</summary>
		public string RoundSheetDimIconForTest => SheetVerbs[4].Item1;
		public RoundButton? RoundSheetLockedForTest => roundSheetLocked;

		/// <summary>Shows the round sheet over the phone layout: everything else on
		/// the phone is hidden and remembered, then the top row of five buttons, the
		/// ringed and the state rows of the sheet verbs, and the coin.</summary>
		public void ShowRoundSheet()
		{
			// Any earlier sheet is closed first, which also restores what it hid, so repeated
			// calls do not stack sheets or lose hidden children.
			HideRoundSheet();
			if (phoneRoot == null) ApplyLayout();

			// Everything else on the phone is hidden for the sheet and remembered.
			foreach (var child in phoneRoot!.Children())
				if (child.resolvedStyle.display != DisplayStyle.None)
				{
					child.style.display = DisplayStyle.None;
					roundSheetHidden.Add(child);
				}
			roundSheet = Box(phoneRoot, "interface-layer", "round-sheet");
			roundSheet.name = "round-sheet";
			// The full-screen layer lets pointer events through, so only its buttons catch them.
			roundSheet.pickingMode = PickingMode.Ignore;

			bool t = InterfaceLayout.Tablet;
			float d = t ? 48f : 44f; // disc size
			float pitch = t ? 54f : 50f;
			var insets = InterfaceLayout.SafeInsets(InterfaceLayout.Scale());
			// A simulated screen size, when set, takes the place of the measured layout.
			float w = InterfaceLayout.Simulated is { } s ? s.Width : phoneRoot!.layout.width;
			float hh = InterfaceLayout.Simulated is { } sp ? sp.Height : phoneRoot!.layout.height;
			const float margin = 8f;

			// E.g. no inset gives max(0, 8) + 8 = 16; a 20 inset gives 28.
			float left = Mathf.Max(insets.Left, margin) + 8f;
			// The top row sits at least 56 down on a tablet and 28 on a phone, or 8 below the top
			// inset if that is lower.
			float topY = Mathf.Max(insets.Top + 8f, t ? 56f : 28f);
			var top = Row("round-sheet-top", d, pitch, 0, left, topY);

			top.AddButton("round-sheet-globe", VectorIcon.Globe(24f));
			top.AddButton("round-sheet-seedbank", VectorIcon.Seed(24f));
			top.AddButton("round-sheet-skills", VectorIcon.Sparkle(24f));
			top.AddButton("round-sheet-missions", VectorIcon.Flag(24f));
			top.AddButton("round-sheet-tool-on", VectorIcon.Fence(24f));

			// The last top button is on.
			var toolButtons = top.Buttons;
			toolButtons[toolButtons.Count - 1].SetOn(true);

			// The verb rows sit right-aligned above the bottom inset, the states
			// over the ringed row.
			float ringedWidth = pitch * (SheetVerbs.Length - 1) + d;
			// Right-aligns the row: the screen width, less the right inset or margin, less 8, less
			// the row width.
			float ringedX = w - Mathf.Max(insets.Right, margin) - 8f - ringedWidth;
			float ringedTop = hh - insets.Bottom - SolderaApproachMeters - d;

			var ringed = Row("round-sheet-ringed", d, pitch, 4, ringedX, ringedTop);
			// The states row sits one disc, SolderaApproachMeters and 8 more above the ringed row.
			var states = Row("round-sheet-states", d, pitch, 2, ringedX,
				ringedTop - d - SolderaApproachMeters - 8f);

			int index = 0;
			foreach (var (icon, verb, cls) in SheetVerbs)
			{
				var cell = ringed.AddButton(new RoundButton($"round-sheet-ringed-{icon}", d,
					() => RoundSheetClicksForTest++, 44f));
				cell.AddToClassList(cls);
				cell.AddToClassList("round-verb-ringed");
				cell.SetIcon(NewActionIcon(icon), CloseXTouchDesktop);
				cell.Word = verb;

				var state = states.AddButton(new RoundButton($"round-sheet-state-{icon}", d,
					() => RoundSheetClicksForTest++, 44f));
				state.AddToClassList(cls);
				state.AddToClassList("round-verb-ringed");
				// The state row shows one variant per position: pressed at index 1, on at 2,
				// locked at 3 and dim at 4.
				if (index == 1) state.AddToClassList("round-sheet-pressed");
				if (index == 2) state.SetOn(true);
				if (index == 4) state.AddToClassList("round-sheet-dim");
				state.SetIcon(NewActionIcon(icon), CloseXTouchDesktop);
				state.Word = verb;
				if (index == 3)
				{
					// The locked button is disabled and kept in roundSheetLocked, which
					// HideRoundSheet clears.
					state.AddToClassList(TutorialLockedClass);
					state.SetEnabled(false);
					states.Skip(state, skip: true);
					roundSheetLocked = state;
				}
				index++;
			}

			var coin = new RoundButton("round-sheet-coin", CloseXTouchDesktop, () => RoundSheetClicksForTest++, 44f);
			coin.style.position = Position.Absolute;
			// Places the coin just right of the fifth top disc; e.g. on a phone with no inset: 16
			// + 50 × 4 + 44 + 2 = 262.
			coin.style.left = left + pitch * 4f + d + 2f;
			// Centres the coin's touch area on the top row's discs.
			coin.style.top = topY + (d - coin.Touch) / 2f;
			var coinIcon = VectorIcon.Chevron(16f);
			coinIcon.StrokeToken = "disc-ink";
			coin.SetIcon(coinIcon, 16f);
			roundSheet.Add(coin);
		}

		/// <summary>A disc row on the sheet at (x, y), kept for the tests.</summary>
		PlantRow Row(string name, float d, float pitch, int firstGap, float x, float y)
		{
			// Each row is placed absolutely on the sheet and also kept in RoundSheetRowsForTest,
			// which HideRoundSheet empties.
			var row = new PlantRow(name, d, pitch, firstGap)
			{
				style = { left = x, top = y },
			};
			roundSheet!.Add(row);
			RoundSheetRowsForTest.Add(row);
			return row;
		}

		/// <summary>Closes the sheet and shows again what it hid.</summary>
		public void HideRoundSheet()
		{
			if (roundSheet == null) return;
			roundSheetLocked = null;
			roundSheet.RemoveFromHierarchy();
			roundSheet = null;
			RoundSheetRowsForTest.Clear();
			foreach (var child in roundSheetHidden)
				child.style.display = StyleKeyword.Null;
			roundSheetHidden.Clear();
		}

		public bool SandstoneNight => sandstoneNight;

		private void TickSandstone()
		{
			if (root == null) return;

			var lighting = bootstrap?.Lighting;
			// PhotoHour wins over hour when set; with no lighting it is day.
			bool night = lighting != null
				&& Sandstone.IsNight(lighting.PhotoHour ?? lighting.hour);
			// The class is touched only when night changes, not on each tick.
			if (night == sandstoneNight) return;

			sandstoneNight = night;
			root.EnableInClassList("sandstone-night", night);
		}

		/// <summary>A score tally with the tier points of the rating (and of "S"),
		/// and the better rating kept for this tutorial, if any.</summary>
		private static ScoreTally NewScoreTally(VisualElement parent, TutorialScore score, string? tutorialId)
		{
			// points pairs the tier points of this rating with those of "S"; e.g. with A = 300 and
			// S = 500 it is (300, 500), and without an "S" entry it is (300, 300).
			var tierPoints = ProgressionState.Config?.TierPoints;
			(long, long)? points = null;
			if (tierPoints != null && tierPoints.TryGetValue(score.Rating, out long earned))
				points = (earned, tierPoints.TryGetValue("S", out long best) ? best : earned);

			string? bestRating = null;
			var internships = ProgressionState.Current?.Internships;
			// A kept rating is shown only when it is above this score's rating.
			if (internships != null && tutorialId != null
				&& internships.TryGetValue(tutorialId, out var kept)
				&& TutorialScore.Above(kept, score.Rating))
				bestRating = kept;
			// With nothing better kept, ScoreBestStaysShown still shows "S" as the best.
			if (bestRating == null && ScoreBestStaysShown) bestRating = "S";
			return new ScoreTally(parent, score, points, bestRating);
		}

		/// <summary>Puts the given number of text lines between the label and
		/// the element below it.</summary>
		private static void LineBefore(Label above, VisualElement below, float lines = 1f)
		{
			// One line is the measured height of "A" in the label's own font.
			float lineHeight = above.MeasureTextSize("A", 0f, VisualElement.MeasureMode.Undefined,
				0f, VisualElement.MeasureMode.Undefined).y;
			// NaN or under 1 means the text is not measured yet, so the margin is left as it is.
			if (float.IsNaN(lineHeight) || lineHeight < 1f) return;
			// The element's own top margin is subtracted so the total gap is the wanted lines;
			// e.g. a 20 line with 6 margin below gives 14, never under 0.
			float gap = Mathf.Max(0f, lineHeight * lines - below.resolvedStyle.marginTop);
			// Assigns only when Differs reports a change, so the style is not rewritten on each
			// call.
			if (Differs(above.style.marginBottom, gap))
				above.style.marginBottom = gap;
		}

		/// <summary>
		/// Takes the top three bytes as red, green and blue, fully opaque; e.g. 0x336699 gives
		/// (0x33, 0x66, 0x99, 255).
		/// </summary>
		private static Color32 Rgb(int hex) =>
			new Color32((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, 255);

		/// <summary>The width the window shows at this scale: the holder's
		/// width divided by it.</summary>
		private float SeedBankWindowWidth => !touchActive && sbHolderWidth > 0 ?
			sbHolderWidth / Mathf.Max(1f, sbScale) : sbBox!.layout.width;

		private void ScaleSeedBank()
		{
			if (sbBox == null) return;
			sbBox.EnableInClassList("sb-desktop", !touchActive);
			// A box without a parent is sized against root instead.
			var holder = sbBox.parent ?? root!;
			float w = holder.layout.width, h = holder.layout.height;
			if (float.IsNaN(w) || w <= 0 || float.IsNaN(h) || h <= 0)
			{
				// A holder not yet laid out falls back to root's size.
				w = root!.layout.width; h = root!.layout.height;
			}
			if (float.IsNaN(w) || w <= 0 || float.IsNaN(h) || h <= 0) return; // holder not laid out yet
			bool unchanged = Mathf.Approximately(w, sbHolderWidth) && Mathf.Approximately(h, sbHolderHeight);

			float scale = touchActive ? 1f : DesktopPageScale;
			// With neither scale nor holder size changed, only the dropdown sizing is reapplied
			// and the window styles stay as they are.
			if (Mathf.Approximately(scale, sbScale) && unchanged)
			{
				if (SeedBankOpen) DropdownMenus.SeedBankSize(root!, sbScale);
				return;
			}
			sbScale = scale;
			sbHolderWidth = w;
			sbHolderHeight = h;

			// At scale 1 the stylesheet sizes the window; otherwise the unscaled
			// layout is sized to the holder and scaled as a unit from the top-left.
			if (Mathf.Approximately(scale, 1f))
			{
				sbBox.style.width = StyleKeyword.Null; // the stylesheet's own
				sbBox.style.height = StyleKeyword.Null;
				sbBox.style.right = StyleKeyword.Null;
				sbBox.style.bottom = StyleKeyword.Null;
				sbBox.style.scale = StyleKeyword.Null;
				sbBox.style.transformOrigin = StyleKeyword.Null;
			}
			else
			{
				// The box is laid out at the holder size divided by scale and then scaled back up
				// from its top-left; e.g. 1600 at 1.25 is laid out 1280 wide and shown 1600 wide.
				sbBox.style.right = new StyleLength(StyleKeyword.Auto);
				sbBox.style.bottom = new StyleLength(StyleKeyword.Auto);
				sbBox.style.width = new StyleLength(w / scale);
				sbBox.style.height = new StyleLength(h / scale);
				sbBox.style.transformOrigin = new TransformOrigin(new Length(0), new Length(0), 0);
				sbBox.style.scale = new Scale(new Vector3(scale, scale, 1));
			}
			if (SeedBankOpen) DropdownMenus.SeedBankSize(root!, sbScale);
			// Growing the window must grow the text too.
			FitSeedBank();
		}

		/// <summary>Whether the seed-bank controls are usable: the bank is
		/// available and the session's data file is not busy.</summary>
		private bool SeedControlsEnabled =>
			controller.BankAvailable && controller.Session is { DatafileBusy: false };

		private void OpenSeedBank()
		{
			// Opening is refused when the surface will not open, unless the bank is already open.
			if (!SeedBankOpen && !Surfaces.Open(seedBankSurface)) return;
			// The dialog is built lazily on the first open and reused after that.
			if (sbDialog == null) BuildSeedBank();

			// A fresh open lands on storage when the pouch is empty, else on prepare.
			if (!SeedBankOpen)
				sbStation = SbPouch(controller.SeedBank).Sum(SbTotal) == 0 ? "storage" : "prepare";
			seedBankSurface.Element = sbDialog!.Box;
			FitPhoneSeedBank(); // the right size for this device, before it shows
			if (!SeedBankOpen)
				OpenDialog(sbDialog, SurfaceScope.Site);
			ScaleSeedBank();
			RefreshSeedBank();
			StartSeedBankHistory();
		}

		private void SeedBankClosed()
		{
			Surfaces.Closed(seedBankSurface);
			// Undoes the scale given to the dropdown sizing while the bank was open.
			DropdownMenus.SeedBankSize(root!, 1f);
			sbStartRequest++; // void anything answering for the closed window
			SetGraphsActive(false);
			FinishCompletions();
			sbJobsEnded.Clear();
			sbBenchSeen = false;
			// Every storage row's Stored is reset to -1.
			foreach (var row in sbStorageRows.Values) row.Stored = -1;
			if (AccessionHistoryOpen)
			{
				Show(sbAccessionLayer, false);
				// Escape is released so the next open does not start blocked by the history layer.
				sbDialog!.BlockEscape = false;
			}
			// Focus goes back to the dock's seed bank button when it is displayed.
			if (Displayed(dockSeedBank)) ReturnFocus(dockSeedBank!);
		}

		/// <summary>
		/// Open means the dialog exists and is in the list of open dialogs.
		/// </summary>
		private bool SeedBankOpen => sbDialog != null && dialogs.Contains(sbDialog);

		/// <summary>The page's side padding for its width: wider on touch.</summary>
		private float SbSidePadding(float pageWidth) => touchActive
			? Mathf.Clamp(pageWidth * 0.04f, 12f, 64f)
			: Mathf.Clamp(pageWidth * FocusSeenMargin, 24f, 32f);

		public float SeedBankScaleForTest => sbScale;

		/// <summary>True while the scaled holder width still fits the bench at its
		/// least width between the page's side paddings.</summary>
		public bool SeedBankBenchFitsAtOneForTest =>
			sbHolderWidth / Mathf.Max(1f, sbScale) is var w &&
				w >= 2f * SbSidePadding(w) + SbBenchLeastWidth;
		/// <summary>The seed bank's scroll view.</summary>
		public ScrollView SeedBankScroll => sbScroll!;

	}
}
