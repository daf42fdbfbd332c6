/*
 * Seed storage actions turn the player's choices into JSON intents, sent through SendSeed or
 * Submit, and then give local feedback: a sound, short gain or loss marks on chips and a gloss
 * sweep across the overflow. On touch, the pouch manage page is a Dialog whose Refresh closure
 * rebuilds its rows and packet cells from the current view model each time it runs. The closure
 * shares the selected slot, the sort choice and the held cell list with the buttons it creates.
 * Those buttons only change that closure state and set the HUD's dirty flag. BuildSelect builds
 * the toolbar's verb grid, the action options column and the overlay layer's pointer labels, chips
 * and filter menu, and wires controller callbacks to them. Several read-only properties expose
 * this state to the test suite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.World;
using Newtonsoft.Json.Linq;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        // ---- seed stations: storage pages ----
        private void WithdrawSelected()
        {
            // With seed controls off, or with no storage items chosen, nothing is sent, marked or
            // refreshed, so an empty withdrawal never reaches the server.
            if (!SeedControlsEnabled)
            {
                return;
            }
            var items = StorageItems();
            if (items.Count == 0)
            {
                return;
            }
            // sound first, then the marks on the rows and the batch total.
            SeedBankSounds.Withdraw();
            Feedback.Raise(Feedback.Kind.ActionSent);
            // The intent carries the same item objects that the loop below reads for species and
            // quantity.
            SendSeed(new JObject
            {
                ["type"] = "seed.withdraw",
                ["items"] = new JArray(items)
            });
            // Maps species to the mark text shown on its row; a species without a storage row gets
            // neither a mark nor an entry, and a repeated species keeps the last text.
            var marks = new Dictionary<string, string>();
            foreach (var item in items)
            {
                var species = (string)item["species"];
                if (sbStorageRows.TryGetValue(species, out var row))
                {
                    // A withdrawal shows on the row as a loss: a minus sign and taken=true, which
                    // turns on the sb-delta-take class; a quantity of 12 shows "−" followed by
                    // SbCount(12).
                    Mark(row.Delta, marks[species] = "−" + SbCount((int)item["quantity"]), true, SbWithdrawMarkMs);
                }
            }
            // The batch total counts every item, including those without a row; items of 3 and 5
            // give "+" + SbCount(8), shown untaken on the manage chip.
            var batch = "+" + SbCount(items.Sum(item => (int)item["quantity"]));
            Mark(sbManageDelta, batch, false, SbWithdrawMarkMs);
            // Kept only so StorageMarksForTest can read back what was shown.
            sbWithdrawMarks = (marks, batch);
            Shine();
            // Every row's edit flag is cleared, not just the withdrawn ones, before
            // RefreshSeedBank redraws the page.
            foreach (var row in sbStorageRows.Values)
            {
                row.Amount.Edited = false;
            }
            RefreshSeedBank();
        }

        // Discarding asks first; withdrawals never do.
        private void DiscardStored(SbStorageRow row)
        {
            // The typed amount is clamped to the row's Max, so a field reading 40 with a Max of 25
            // discards 25; zero or less does nothing.
            var quantity = Math.Min(row.Amount.Field.value, row.Amount.Max);
            if (!SeedControlsEnabled || quantity <= 0)
            {
                return;
            }
            // The intent is built before asking, so the callback sends exactly the quantity named
            // in the question even if the field changes while the prompt is open.
            var intent = new JObject
            {
                ["type"] = "seed.discard",
                ["source"] = "storage",
                ["species"] = row.Species,
                ["quantity"] = quantity
            };
            // One seed reads "seed", any other count "seeds"; the send, the flag reset and the
            // refresh happen only inside the confirm callback.
            AskDiscard($"Discarding {SbCount(quantity)} {controller.Catalog.Name(row.Species)} {(quantity == 1 ? "seed" : "seeds")} – are you sure?",
                () =>
                {
                    SendSeed(intent);
                    row.Amount.Edited = false;
                    RefreshSeedBank();
                });
        }

        // full-catalog balance checks use stocks that may legitimately be zero.
        private void DepositDry(IEnumerable<(string species, int stock)> stocks)
        {
            // Zero stocks are dropped before sending: [(a, 3), (b, 0)] deposits only 3 of a.
            var items = stocks.Where(s => s.stock > 0)
                .Select(s => new JObject { ["species"] = s.species, ["quantity"] = s.stock })
                .ToList();
            if (!SeedControlsEnabled || items.Count == 0)
            {
                return;
            }
            // Unlike a withdrawal, a deposit plays no sound and leaves no marks.
            Feedback.Raise(Feedback.Kind.ActionSent);
            SendSeed(new JObject { ["type"] = "seed.deposit", ["items"] = new JArray(items) });
        }

        // a gain rises on the chip while the storage page is up.
        private void Rise(Label chip, int by)
        {
            // Gains are marked only on the storage page and only when positive, for 1.6 s.
            if (sbStation == "storage" && by > 0)
            {
                Mark(chip, "+" + SbCount(by), false, 1600);
            }
        }

        /// <summary>
        /// Shows text on a chip for ms milliseconds; taken picks the loss style. The pending hide
        /// is kept in the chip's userData.
        /// </summary>
        private static void Mark(Label chip, string text, bool taken, long ms)
        {
            chip.text = text;
            chip.EnableInClassList("sb-delta-take", taken);
            Show(chip, true);
            // one mark at a time: a newer change restarts the stay instead of
            // being hidden early by the older timer
            (chip.userData as IVisualElementScheduledItem)?.Pause();
            chip.userData = chip.schedule.Execute(() =>
            {
                Show(chip, false);
            }).StartingIn(ms);
        }

        // A soft gloss crosses the overflow twice - sweeps are counted for the suite.
        private void Shine()
        {
            // A new shine stops any sweep still running and starts over; sbShines counts every
            // call, restarts included.
            sbShineRun?.Pause();
            sbShines++;
            // Unscaled time keeps the sweep's pace independent of Time.timeScale.
            var start = Time.unscaledTime;
            sbShineRun = sbShine.schedule.Execute(() =>
            {
                var t = Time.unscaledTime - start;
                const float settle = 0.95f, end = 1.6f;
                var travel = PortraitWideShare;
                // x is the sweep's progress. It runs from 0 to 1 over the first travel seconds,
                // then stays at -1 (hidden) until 0.95 s, then restarts from 0 until 1.6 s. With a
                // travel of 0.65, t = 0.325 gives x = 0.5.
                var x = t < travel ? t / travel
                    : t >= settle && t < end ? (t - settle) / travel : -1f;
                // Sin(πx) fades the gloss in and out: opacity 0 at either edge and 1 halfway
                // across.
                sbShine.style.opacity = x < 0f ? 0f : Mathf.Sin(x * Mathf.PI);
                if (x >= 0f)
                {
                    // The left edge moves from -50% to 115% of the container, so it starts and
                    // ends off the overflow; x = 0.5 puts it at 32.5%.
                    sbShine.style.left = Length.Percent(Mathf.Lerp(-50f, 115f, x));
                }
                // The tick runs every 16 ms and pauses itself once the second sweep's window has
                // ended.
                if (t >= end)
                {
                    sbShineRun.Pause();
                }
            }).Every(16);
        }

        // one soft pale stroke, generated once: bright through the middle,
        // transparent at both ends - a flat fill would touch the rim.
        private static Texture2D ShineTexture()
        {
            // The texture is static and shared; it is built only on the first call.
            if (sbShineTexture != null)
            {
                return sbShineTexture;
            }
            // A 64×1 strip; clamp avoids wrapping at the ends, and HideAndDontSave keeps it out of
            // the hierarchy and out of saved scenes.
            sbShineTexture = new Texture2D(64, 1, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            for (var x = 0; x < 64; x++)
            {
                // Sampling at pixel centres keeps u above zero. Pixel 0 gets u ≈ 0.025 and alpha ≈
                // 0.0003; the middle pixels get u ≈ 1 and alpha ≈ 0.5, on a faintly warm white.
                var u = Mathf.Sin(Mathf.PI * (x + 0.5f) / 64f);
                sbShineTexture.SetPixel(x, 0, new UnityEngine.Color(1f, 1f, 0.94f, 0.5f * u * u));
            }
            // Apply uploads the pixels set above to the GPU.
            sbShineTexture.Apply();
            return sbShineTexture;
        }

        // The tools row is an overlay over the storage page: it follows its
        // placeholder and sticks to the top once the page scrolls past it.
        private void StickStorageTools()
        {
            // Does nothing until the tools row, the scroll view and a placeholder attached to a
            // panel all exist.
            if (sbStorageTools == null || sbStorageToolsPlace.panel == null || sbScroll == null)
            {
                return;
            }
            // The placeholder's layout gives the overlay its left, width and base top.
            var place = sbStorageToolsPlace.layout;
            // the placeholder's top within the scrolled content
            var top = sbScroll.contentContainer.WorldToLocal(
                sbStorageToolsPlace.worldBound.position).y;
            // The distance scrolled past the placeholder: with its top at 200 and an offset of
            // 260, the row moves down 60 and gets sb-stuck; at an offset of 150 it stays in place.
            var over = Mathf.Max(0f, sbScroll.scrollOffset.y - top);
            sbStorageTools.style.left = place.x;
            sbStorageTools.style.width = place.width;
            sbStorageTools.style.top = place.y + over;
            sbStorageTools.EnableInClassList("sb-stuck", over > 0f);
        }

        // ---- seed inventory (desktop blocking choice; touch manage page) ----
        // On touch a deck-wide page opens with rows, sorting, Clear, Deposit all
        // and the packet strip for moving; on desktop the seed inventory opens
        // instead.
        private void OpenManagePouch(string slotId)
        {
            // Without touch, the desktop seed inventory opens instead and no dialog is built here.
            if (!touchActive)
            {
                OpenSeedInventory(slotId);
                return;
            }
            // The dialog root gets the seed bank stylesheet when it is loaded.
            var dialogRoot = Box(null, "sb-manage");
            dialogRoot.name = "seed-bank-manage";
            if (sbStyles != null)
            {
                dialogRoot.styleSheets.Add(sbStyles);
            }
            var dialog = new Dialog
            {
                Box = dialogRoot,
                Backdrop = "backdrop-help",
                CloseOutside = true
            };
            // The selection falls back from the given slot to the first empty packet, then to the
            // first packet, and stays null for an empty pouch. SeedBankManage holds the dialog's
            // state and its handlers.
            var pouch = (current ?? ViewModel()).Pouch;
            var manage = new SeedBankManage
            {
                hud = this, dialog = dialog, box = dialogRoot, held = new List<VisualElement>(),
                selected = slotId ?? pouch.FirstOrDefault(p => p.Species == null)?.SlotId
                    ?? pouch.FirstOrDefault()?.SlotId,
            };
            var head = Box(dialogRoot, "sb-manage-head");
            var sort = Btn(head, "", manage.CycleSort, "fr5-list-button");
            sort.name = "seed-bank-manage-sort";
            var sortChip = Box(sort, "fr5-list-chip");
            manage.sortWords = Text(sortChip, "", "fr5-list-button-word", "w6");
            var sortIcon = VectorIcon.Chevron(12f, false);
            sortIcon.StrokeToken = "text";
            sortIcon.AddToClassList("fr5-list-sort-mark");
            sortChip.Add(sortIcon);
            // Clear empties the chosen packet.
            manage.clear = Btn(head, "", manage.ClearSelected, "fr5-list-button");
            manage.clear.name = "seed-bank-manage-clear";
            Text(Box(manage.clear, "fr5-list-chip"), "Clear", "fr5-list-button-word", "w6");
            Box(head, "fr5-list-header-space");
            CloseX(head, "seed-bank-manage-close", manage.Close, "sb-manage-x");

            var pocket = Box(dialogRoot, "sb-manage-pouch");
            manage.packets = Box(pocket, "sb-slots", "sb-manage-slots");
            Box(pocket, "sb-manage-space");
            manage.depositAll = Btn(pocket, "Deposit all", manage.DepositAll, "sb-manage-deposit", "w6");
            manage.depositAll.name = "seed-bank-deposit-all";
            manage.rows = Scroll(dialogRoot, "sb-manage-rows");

            // Each refresh rebuilds only when the dialog's key changed; closing drops the hold
            // actions of the rows.
            dialog.Refresh = manage.Refresh;
            dialog.OnClose = manage.ReleaseHeld;
            // The first refresh runs before opening, so the dialog appears already filled.
            dialog.Refresh();
            OpenDialog(dialog, SurfaceScope.Site);
        }

        /// <summary>
        /// Before any withdrawal the marks come back as an empty map and the batch text as null;
        /// the int is the shine count.
        /// </summary>
        public (IReadOnlyDictionary<string, string>, string, int) StorageMarksForTest
        {
            get
            {
                return (sbWithdrawMarks.Item1 ?? new Dictionary<string, string>(), sbWithdrawMarks.Item2, sbShines);
            }
        }

        /// <summary>
        /// Visible storage rows in list order: species, count text, amount, then whether minus,
        /// plus, max and bin are enabled.
        /// </summary>
        public IReadOnlyList<(string, string, int, bool, bool, bool, bool)> SeedBankStorageForTest
        {
            get
            {
                return sbStorageRows.Values
                    .Where(r => !r.Row.ClassListContains("hidden"))
                    .OrderBy(r => sbStorageList.IndexOf(r.Row))
                    .Select(r => (r.Species, r.Count.text, r.Amount.Field.value,
                        r.Minus.enabledSelf, r.Plus.enabledSelf, r.Max.enabledSelf, r.Bin.enabledSelf))
                    .ToList();
            }
        }

        /// <summary>
        /// Returns null when the verb has no button, otherwise the first ActionIcon inside it.
        /// </summary>
        public ActionIcon VerbIcon(Verb verb)
        {
            var button = VerbButton(verb);
            if (button == null)
            {
                return null;
            }
            return button.Q<ActionIcon>();
        }

        public ActionIcon NewActionIcon(string icon)
        {
            return new ActionIcon(icon);
        }

        /// <summary>
        /// Buttons held by the tutorial are left untouched. Opening sets visibility to the Null
        /// keyword, so the stylesheet decides again. Each style write happens only on a real
        /// change.
        /// </summary>
        private void ShowAddHexes(VisualElement button, bool open)
        {
            if (lockedByTutorial.ContainsKey(button))
            {
                return;
            }
            var visibility = open ? (StyleEnum<Visibility>)StyleKeyword.Null : Visibility.Hidden;
            if (button.style.visibility != visibility)
            {
                button.style.visibility = visibility;
            }
            if (button.enabledSelf != open)
            {
                button.SetEnabled(open);
            }
        }

        private ActionIcon AddVerbIcon(VisualElement button, string icon)
        {
            var actionIcon = NewActionIcon(icon);
            button.Add(actionIcon);
            return actionIcon;
        }

        // ---- toolbar: verb grid, action options and pointer overlays ----
        private void BuildSelect()
        {
            // The grid is placed directly after the compass's holder in the toolbar, with one
            // verb-row per GridRows entry.
            var compassHolder = compass.parent;
            actionGrid = new VisualElement();
            actionGrid.AddToClassList("action-grid");
            toolbar.Insert(toolbar.IndexOf(compassHolder) + 1, actionGrid);
            foreach (var gridRow in GridRows)
            {
                var verbRow = Box(actionGrid, "verb-row");
                foreach (var (id, icon, label) in gridRow)
                {
                    Button button;
                    // Deselect is wired straight to the controller and keeps its fixed Esc key
                    // label.
                    if (id == "Deselect")
                    {
                        button = deselectButton = Btn(verbRow, "", controller.Deselect, "verb", "verb-deselect");
                        AddVerbIcon(button, icon);
                        Text(button, label, "verb-label");
                        Text(button, "Esc", "verb-key", "mono");
                        button.tooltip = "Deselect (Esc): clear selection, end brush";
                    }
                    else
                    {
                        // An id that doesn't name a Verb gets a button whose click does nothing, a
                        // gray icon and "Del" as its key; only parsed verbs are registered or
                        // decorated.
                        var parsed = Enum.TryParse(id, out Verb verb);
                        button = Btn(verbRow, "", () =>
                        {
                            if (parsed)
                            {
                                VerbClicked(verb, -1);
                            }
                        }, "verb");
                        if (parsed && verb == Verb.Fence)
                        {
                            button.name = "verb-fence";
                        }
                        AddVerbIcon(button, icon);
                        Text(button, label, "verb-label");
                        Text(button, parsed ? SiteController.VerbKey(verb, -1) : "Del", "verb-key", "mono");
                        if (!parsed)
                        {
                            // a grid entry without a verb yet stays greyed out
                            button.AddToClassList("verb-disabled");
                            button.Q<ActionIcon>().Gray = true;
                            button.tooltip = "Delete fences (Del): not available yet";
                        }
                        else
                        {
                            PointWhileHovered(button, verb, -1);
                            // Grid buttons are registered with tier -1, the same tier passed to
                            // VerbClicked and VerbKey; a verb that appears twice keeps the later
                            // button.
                            verbButtons[(verb, -1)] = button;
                            if (verb == Verb.Collect || verb == Verb.Raze)
                            {
                                // Only Collect and Raze get a filter gear; only Collect shows a
                                // count.
                                AddFilterGear(button, verb);
                            }
                            if (verb == Verb.Fence)
                            {
                                AddDeskLineMark(button);
                            }
                            if (verb == Verb.Collect)
                            {
                                collectCount = Text(button, "", "verb-count", "tabular");
                            }
                            if (Array.IndexOf(EffectVerbs, verb) >= 0)
                            {
                                deskEffects[verb] = BuildEffectLine(button, verb, 10f);
                            }
                            if (verb == Verb.Brush)
                            {
                                BuildBrushSizes(button);
                            }
                        }
                    }
                }
            }

            actionOptions = new VisualElement();
            actionOptions.AddToClassList("action-options");
            // The options column goes right after the grid, so the toolbar order is compass
            // holder, grid, options.
            toolbar.Insert(toolbar.IndexOf(actionGrid) + 1, actionOptions);
            var titleRow = Box(actionOptions, "action-title-row");
            actionTitle = new Marquee(new[] { "action-title-text", "w7" });
            actionTitle.AddToClassList("action-title");
            titleRow.Add(actionTitle);
            BuildDebugStrip(titleRow, toolbar);
            plantPager = Box(titleRow, "plant-pager");
            pagePrevious = Btn(plantPager, "◀", () =>
            {
                StepPlantPage(-1);
            }, "plant-page");
            pageNext = Btn(plantPager, "▶", () =>
            {
                StepPlantPage(1);
            }, "plant-page");
            plantList = Box(actionOptions, "plant-list", "hidden");
            // the page size follows the list's height, one plant per 15 px
            plantList.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // Before layout the height is NaN and the old size stays. At 100 px, floor(100.5 /
                // 15) gives 6 rows; never fewer than 1. A change sets dirty.
                var perPage = float.IsNaN(plantList.layout.height)
                    ? plantRowsPerPage
                    : Mathf.Max(1, Mathf.FloorToInt((plantList.layout.height + 0.5f) / 15f));
                if (perPage != plantRowsPerPage)
                {
                    plantRowsPerPage = perPage;
                    dirty = true;
                }
            });
            optionsLines = Box(actionOptions, "options-lines");
            actionLine = Text(optionsLines, "", "action-line");
            actionMarquee = new Marquee(new[] { "action-line", "action-line-one" });
            actionMarquee.AddToClassList("pickable");
            optionsLines.Add(actionMarquee);
            // The controller pages plants and opens field menus through these HUD methods.
            controller.PlantPageStep = step => StepPlantPage(step);
            controller.HexMenu = OpenFieldMenu;
            contextRow = Box(optionsLines, "context-row");
            focusRow = Box(contextRow, "focus-row", "hidden");
            modeRow = Box(contextRow, "mode-row", "hidden");
            deskRibbon = BuildRibbonStrip(contextRow, false);
            razeHolder = Box(actionOptions, "action-raze", "hidden");
            BuildFollowPortrait();

            selectBox = Box(overlayLayer, "select-box", "hidden");
            // Ignore keeps the selection box from catching pointer events over the field.
            selectBox.pickingMode = PickingMode.Ignore;
            pointerLabel = Box(overlayLayer, "pointer-label", "hidden");
            pointerLabelText = Text(pointerLabel, "", "pointer-label-text");
            pointerHint = Box(overlayLayer, "pointer-hint", "hidden");
            Text(pointerHint, "", "pointer-hint-text");
            pointerHint.RegisterCallback<ClickEvent>(_ =>
            {
                controller.DismissHint();
            });
            followChip = Box(overlayLayer, "follow-chip", "glass", "hidden");
            followLabel = Text(followChip, "", "follow-label", "w7");
            Btn(followChip, "Stop Follow", controller.StopFollow, "follow-stop").tooltip = "Stop following (Esc)";
            BuildRestChip();
            menuBackdrop = Box(overlayLayer, "menu-backdrop", "pickable", "hidden");
            // The press only records that it landed on the backdrop, and is stopped there.
            menuBackdrop.RegisterCallback<PointerDownEvent>(e =>
            {
                menuBackdropPressed = true;
                e.StopPropagation();
            });
            menuBackdrop.RegisterCallback<PointerUpEvent>(e =>
            {
                // The filter menu closes on release only after a press has set
                // menuBackdropPressed.
                if (!menuBackdropPressed)
                {
                    return;
                }
                CloseFilterMenu();
                e.StopPropagation();
            });
            filterMenu = Box(overlayLayer, "filter-menu", "glass", "hidden");
            InheritSizing(filterMenu, "tray", new Vector2(0f, 1f));
            // After any size change the menu is pulled back inside its surface.
            filterMenu.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                KeepSurfaceInside(filterSurface);
            });
            // Records where the raze confirmation lives; null if there is none.
            razeHome = razeConfirm?.parent;
            pointerLabel.pickingMode = PickingMode.Ignore;
            pointerLabelText.pickingMode = PickingMode.Ignore;
            // Handlers are added with +=, so each run of this method subscribes once more.
            controller.ShortcutSheetToggled += ToggleShortcutSheet;
            BindReportShortcuts();
            controller.SkillsToggled += () =>
            {
                ToggleSkills(false);
            };
        }

        // A small gear on the verb opens its filter menu; a right click on the
        // verb itself does the same.
        private void AddFilterGear(Button button, Verb verb, bool round = false)
        {
            // The round variant uses RoundPick, so a gear can be a round pick target; all gears
            // share the same classes and handlers.
            VisualElement gear = round ? new RoundPick() : new VisualElement();
            foreach (var cls in new[] { "verb-gear", "pickable", "on-parent" })
            {
                gear.AddToClassList(cls);
            }
            button.Add(gear);
            gear.name = verb.ToString().ToLowerInvariant() + "-filter-gear";
            var icon = VectorIcon.Gear(12f);
            // Inside fr-cell buttons the gear draws with the text stroke.
            if (button.ClassListContains("fr-cell"))
            {
                icon.StrokeToken = "text";
            }
            gear.Add(icon);
            gear.tooltip = verb == Verb.Raze
                ? "Raze filter (right click on “Raze”)"
                : "Collect filter (right click on “Collect”)";
            // Trickle-down handlers stop press, release and click at the gear, so a gear press
            // opens the filter menu without also clicking the verb.
            gear.RegisterCallback<PointerDownEvent>(e =>
            {
                OpenFilterMenu(verb, button);
                e.StopPropagation();
            }, TrickleDown.TrickleDown);
            gear.RegisterCallback<PointerUpEvent>(e =>
            {
                e.StopPropagation();
            }, TrickleDown.TrickleDown);
            gear.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
            }, TrickleDown.TrickleDown);
            // Button 1, the right button, on the verb itself opens the same menu and stops the
            // press; other buttons pass through.
            button.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button == 1)
                {
                    OpenFilterMenu(verb, button);
                    e.StopPropagation();
                }
            }, TrickleDown.TrickleDown);
        }

        public VisualElement DeskLineMarkForTest
        {
            get
            {
                return deskLineMark;
            }
        }

        // The fence verb carries a hidden line mark that starts a fence line.
        private void AddDeskLineMark(Button button)
        {
            var mark = new VisualElement
            {
                name = "fence-line-mark-desk",
                tooltip = "Fence line (Shift+F): start a fence at the selected hex"
            };
            foreach (var cls in new[] { "desk-line-mark", "pickable", "on-parent" })
            {
                mark.AddToClassList(cls);
            }
            var icon = VectorIcon.LineMark(12f);
            icon.pickingMode = PickingMode.Ignore;
            mark.Add(icon);
            // Only a left press starts a fence line, with feedback only when one started. Every
            // event is stopped so the fence verb underneath never fires.
            mark.RegisterCallback<PointerDownEvent>(e =>
            {
                e.StopPropagation();
                if (e.button == 0 && StartFenceLineByTouch())
                {
                    Feedback.Raise(Feedback.Kind.ToolChanged);
                }
            }, TrickleDown.TrickleDown);
            mark.RegisterCallback<PointerUpEvent>(e =>
            {
                e.StopPropagation();
            }, TrickleDown.TrickleDown);
            mark.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
            }, TrickleDown.TrickleDown);
            button.Add(mark);
            deskLineMark = mark;
            // The mark starts hidden; DeskLineMarkForTest exposes it.
            Show(mark, false);
        }

        public bool FilterMenuOpen
        {
            get
            {
                // Open means built and without the hidden class.
                return filterMenu != null && !filterMenu.ClassListContains("hidden");
            }
        }

        public Verb? FilterMenuVerb
        {
            get
            {
                // Null while the menu is closed or when filterMenuFor doesn't parse as a Verb.
                if (!FilterMenuOpen || !Enum.TryParse(filterMenuFor, out Verb verb))
                {
                    return null;
                }
                return verb;
            }
        }
    }
}
