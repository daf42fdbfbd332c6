/*
 * Builds the saved-world recovery list, the missions and carried-seed dialogs, one floating
 * tooltip and the keyboard focus rules for the Hud. ShowSavedWorlds awaits the server's list,
 * groups it by owner, and gives each owner a Reopen button that calls the recovery service and
 * then the caller's callback. The dialogs are built once and redrawn through their Refresh
 * delegate. The seed dialog skips a redraw while a key built from its snapshot is unchanged.
 * Tooltips compares times across calls, so it is polled; it shares tooltipTarget, tooltipAt and
 * pinnedTooltip with PinTooltip. The focus callbacks and ReleasePointerFocus share the tabbing and
 * lastInputKeyboard flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>Write the list of saved worlds for the recovery dialog; after a failed reopen it shows the attempt's diagnostics.</summary>
        private async void ShowSavedWorlds(VisualElement list, SavedWorldRecovery recovery, Action reopened)
        {
            // This placeholder stays up while the list is awaited and is removed by the Clear
            // below.
            Text(list, "Looking for saved worlds…", "dialog-text");
            JArray worlds;
            // The request takes CancellationToken.None, so it is never cancelled; a screen closed
            // meanwhile is caught by the panel check after the await instead.
            try { worlds = await recovery.List(System.Threading.CancellationToken.None); }
            catch (Exception error) { worlds = null; Debug.LogWarning("Saved worlds: the list failed: " + error.Message); }
            if (list.panel == null) return;     // the player closed the screen; no rows, no test number
            list.Clear();
            // A failed list was turned into null above, so it reads -1 here while an empty one
            // reads 0; both show the same message below.
            SavedWorldsListed = worlds?.Count ?? -1;
            if (worlds == null || worlds.Count == 0)
            {
                Text(list, "The server didn't list any saved worlds. Press “Copy details” and send them to the team.", "dialog-text", "w7");
                return;
            }
            // Worlds are grouped by owner, in the order the server lists them; worlds without an owner can't be read.
            var owners = new List<string>();
            // owners keeps each owner in the order of its first world, so the dictionary's order
            // is never relied on; worlds owned A, B, A give owners [A, B] and two worlds under A.
            var byOwner = new Dictionary<string, List<JToken>>();
            var unreadable = new List<string>();
            foreach (JToken world in worlds)
            {
                string owner = (string)world["owner"];
                // A world with a missing or empty owner is named by its file, or by "a file" when
                // that is missing too, and is left out of the groups.
                if (string.IsNullOrEmpty(owner)) { unreadable.Add((string)world["file"] ?? "a file"); continue; }
                if (!byOwner.TryGetValue(owner, out List<JToken> of)) { byOwner[owner] = of = new List<JToken>(); owners.Add(owner); }
                of.Add(world);
            }
            SavedWorldPlayers = owners.Count;
            if (owners.Count > 1) Text(list, $"They belong to {owners.Count} players. Each player's worlds are together below.", "dialog-text");
            // Rich text is off so file names are shown exactly as listed.
            if (unreadable.Count > 0)
                Text(list, (unreadable.Count == 1 ? "One saved world" : $"{unreadable.Count} saved worlds") + " can't be read (" + string.Join(", ", unreadable)
                    + "). Keep the world folder as it is, and send “Copy details” to the team.", "problem-note").enableRichText = false;
            foreach (string owner in owners)
            {
                var row = Box(list, "saved-world");
                // Players are numbered from 1 by their place in owners, so the first owner listed
                // is always "Player 1".
                if (owners.Count > 1) Text(row, $"Player {owners.IndexOf(owner) + 1}", "dialog-text");
                foreach (JToken world in byOwner[owner])
                {
                    // savedAt is read as Unix milliseconds, truncated to long and shown in local
                    // time; a missing value shows "unknown".
                    double? saved = (double?)world["savedAt"];
                    string when = saved.HasValue
                        ? System.DateTimeOffset.FromUnixTimeMilliseconds((long)saved.Value).LocalDateTime.ToString("d MMMM yyyy, HH:mm")
                        : "unknown";
                    // A missing plant count shows as 0. N0 groups digits by the current culture,
                    // so 1200 can show as "1,200 plants", while exactly 1 gives "1 plant".
                    int plants = (int?)world["plants"] ?? 0;
                    Text(row, $"{recovery.SiteName((string)world["site"])}: {plants:N0} {(plants == 1 ? "plant" : "plants")} planted, last saved {when}", "dialog-text");
                }
                // An owner can have several worlds in one namespace, so each namespace is listed
                // once.
                var theirWorlds = string.Join(", ", byOwner[owner].Select(world => (string)world["namespace"]).Distinct());
                Text(row, "Owner " + owner + ", worlds " + theirWorlds, "problem-note").enableRichText = false;
                // The button is declared before Btn so that the press handler can refer to it.
                Button button = null;
                button = Btn(row, "Reopen", async () =>
                {
                    // The button stays disabled while the reopen is awaited and after a success;
                    // only a failure enables it again.
                    button.SetEnabled(false);
                    try
                    {
                        await recovery.Reopen(owner, System.Threading.CancellationToken.None);
                        Debug.Log("Saved worlds: reopened the worlds of owner " + owner + " (the player pressed Reopen).");
                        // The owner is recorded before the callback runs, so it is set even if the
                        // callback throws.
                        SavedWorldReopened = owner;
                        reopened();
                    }
                    catch (Exception error)
                    {
                        Debug.LogError("Saved worlds: reopening owner " + owner + " failed: " + error.Message);
                        // Each failed attempt adds another note to the row; earlier notes are
                        // never removed.
                        Text(row, "Reopening failed: " + error.Message, "problem-note").enableRichText = false;
                        button.SetEnabled(true);
                    }
                }, "dialog-button", "primary-button");
                // The name includes the owner, so each owner's button can be found by name.
                button.name = "reopen-world-" + owner;
            }
            UiFonts.Apply(list);
        }

        /// <summary>The list of worlds: scrolling when it shares the dialog, and growing with the worlds where it has its own.</summary>
        private static VisualElement SavedWorldsList(VisualElement box, bool scrolls = true)
        {
            // A ScrollView scrolls inside the dialog, while a plain element grows with its rows;
            // the two get different classes.
            var list = scrolls
                ? new ScrollView(ScrollViewMode.Vertical) { name = "saved-worlds" }
                : new VisualElement { name = "saved-worlds" };
            list.AddToClassList(scrolls ? "saved-worlds" : "saved-worlds-inline");
            box.Add(list);
            return list;
        }

        /// <summary>The BDD reads these to check, by what is on screen, that the worlds were listed, shown, and returned.</summary>
        public int SavedWorldPlayers { get; private set; }
        /// <summary>
        /// Holds the owner of the last successful reopen, and stays null until one succeeds.
        /// </summary>
        public string SavedWorldReopened { get; private set; }

        public string ProblemDetails { get; private set; }

        public int ProblemsShown { get; private set; }

        /// <summary>Tests read the outcome of pressing "Copy details".</summary>
        public bool ProblemCopied { get; private set; }

        public string ProblemLink { get; private set; }

        public bool ProblemLinkIsMain { get; private set; }

        /// <summary>Where the player log goes on this platform; on mobile the dialog points at the device's console instead.</summary>
        public static string LogPath => string.IsNullOrEmpty(Application.consoleLogPath)
            ? (Application.isMobilePlatform
                ? "the device log (Xcode's console on iOS, adb logcat on Android)"
                : "~/Library/Logs/Cylenex/Cylenex/Player.log")
            : Application.consoleLogPath;

        /// <summary>Opens the log folder and hands `done` the message that tells the player what their press did.</summary>
        public static void OpenLogFolder(Action<string> done)
        {
            // Whatever message LogFolder.Open returns is passed on; a null done means the folder
            // is still opened but nobody is told.
            done?.Invoke(LogFolder.Open(LogPath, Application.platform));
        }

        /// <summary>Gives focus back to a dialog's opener, but only while the player is moving focus with the keyboard.</summary>
        private void ReturnFocus(Focusable opener)
        {
            // The opener is refocused only while tabbing is on; it is set by Tab and cleared by
            // pointer presses.
            if (!tabbing) return;
            // The focus is deferred to the element's scheduler and happens only if the opener is
            // still displayed by then.
            if (opener is VisualElement element) element.schedule.Execute(() => { if (Displayed(element)) opener.Focus(); });
        }

        private void OpenMissions()
        {
            // On touch screens the mission list is a full page.
            if (touchActive) { OpenMissionsPage(); return; }
            VisualElement box = Box(null, "missions-dialog");
            // Closing sends focus back to whatever opened the missions.
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-light", OnClose = () => ReturnFocus(missionsOpener), Parent = "mission" };
            dialog.Focus = DialogHeader(box, dialog, null, "Missions");
            var list = DialogBody(box);
            dialog.Refresh = () =>
            {
                list.Clear();
                // Every mission is listed, and only the one at the controller's current step gets
                // the "current" class.
                int step = controller.MissionStep();
                for (int n = 0; n < GameText.Missions.Length; n++)
                {
                    var row = Box(list, "mission-step");
                    row.EnableInClassList("current", n == step);
                    (string name, string body) = GameText.Mission(n, controller.World, true);
                    Text(row, name, "mission-step-title", "w7");
                    Text(row, body, "mission-step-detail");
                }
                UiFonts.Apply(list);
            };
            // Refresh runs once before opening, so the dialog opens already filled.
            dialog.Refresh();
            OpenDialog(dialog, SurfaceScope.Site);
        }

        private void OpenSeedInventory(string slotId)
        {
            if (touchActive) { OpenPouchPage(slotId, false); return; }
            var box = Box(null, "inventory-dialog");
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-inventory", Parent = SeedBankOpen ? SbParent : "tray" };
            // With no slot given, the first pouch slot is selected; an empty pouch leaves it null.
            string selectedSlot = slotId ?? ViewModel().Pouch.FirstOrDefault()?.SlotId;
            var close = DialogHeader(box, dialog, null, "Seeds you carry");
            close.AddToClassList("inventory-close");
            close.tooltip = "Close";
            dialog.Focus = close;
            // Whether the bank was open is read once, when the dialog opens, so the deposit
            // buttons stay for the dialog's whole life.
            bool fromBank = SeedBankOpen;   // Deposit buttons only while the bank is open
            if (fromBank && sbStyles != null) box.styleSheets.Add(sbStyles);
            if (touchActive)
            {
                Btn(box, "Open the Seed Bank", () => { CloseDialog(dialog); OpenSeedBank(); }, "inventory-button", "ph-inventory-bank");
            }
            var slots = Box(box, "inventory-slots");
            slots.EnableInClassList("inventory-slots-flow", touchActive);
            var rows = new ScrollView(ScrollViewMode.Vertical);
            rows.AddToClassList("inventory-rows");
            Button depositAll = null;
            if (fromBank)
            {
                var actions = Box(box, "inventory-deposit-all");
                // On press, Deposit all reads the latest snapshot and sends each carried species
                // with its dry count.
                depositAll = Btn(actions, "Deposit all", () => DepositDry((current ?? ViewModel()).Carried.Select(c => (c.Species, c.Dry))),
                    "inventory-button", "w6");
                depositAll.name = "seed-bank-deposit-all";
            }
            rows.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            rows.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            box.Add(rows);
            // A null key forces the first Refresh to draw.
            string key = null;
            dialog.Refresh = () =>
            {
                var snapshot = current ?? ViewModel();
                bool available = snapshot.BankAvailable;
                // The key joins the selected slot, the pouch key and every carried crop's counts,
                // for example "s1|K|oak:Oak:5:3:2". Any change to one of them forces a redraw.
                string inventoryKey = selectedSlot + "|" + snapshot.PouchKey + "|" +
                    string.Join(";", snapshot.Carried.Select(c => $"{c.Species}:{c.Name}:{c.Seeds}:{c.Fresh}:{c.Dry}"));
                // The snapshot is unchanged since the last draw, so the rows are left as they are.
                if (inventoryKey == key) return;
                key = inventoryKey;
                slots.Clear();
                VisualElement row = null;
                foreach (PouchSlotView slot in snapshot.Pouch)
                {
                    string slotId = slot.SlotId;
                    // Off touch, a new row starts at every slot index divisible by five: slots 0–4
                    // share the first row and slot 5 starts the second.
                    if (touchActive) row = slots; else if (slot.Index % 5 == 0) row = Box(slots, "inventory-slot-row");
                    // Picking a card selects its slot and clears the key, so the Refresh it calls
                    // redraws even though the snapshot hasn't changed.
                    var card = Btn(row, "", () => { selectedSlot = slotId; key = null; dialog.Refresh(); }, "pouch-card");
                    card.EnableInClassList("selected-slot", slotId == selectedSlot);
                    MarkSeedOut(card, slot.Species, slot.SlotSeeds);
                    card.SetEnabled(available);
                    var portrait = Box(card, "pouch-portrait");
                    if (slot.Species != null) portrait.style.backgroundImage = PouchPicture(slot.Species);
                    TextFit.Shrink(Text(card, slot.Species is null ? "Empty" : slot.Name, "pouch-name"), FrameRadius);
                    if (slot.Species != null) { CornerDot(card, slot.Species); card.tooltip = slot.Name + StatusNote(slot.Species); }
                    Text(card, slot.SlotSeeds.ToString(CultureInfo.InvariantCulture), "seed-quantity");
                    Text(card, "⇧" + PouchKeyLabel(slot.Index), "seed-shortcut");
                }
                rows.Clear();
                if (snapshot.Carried.Count == 0) Text(rows, "No seeds.", "inventory-text");
                // Deposit all is enabled only while the bank is available and at least one crop
                // has dry seeds.
                depositAll?.SetEnabled(available && snapshot.Carried.Any(c => c.Dry > 0));
                // This is the species held by the selected slot, or null if it is empty or no slot
                // matches.
                string assignedSpecies = snapshot.Pouch.FirstOrDefault(p => p.SlotId == selectedSlot)?.Species;
                foreach (var crop in snapshot.Carried)
                {
                    var cropRow = Box(rows, "inventory-row");
                    Box(cropRow, "inventory-portrait").style.backgroundImage = PouchPicture(crop.Species);
                    var text = Box(cropRow, "inventory-row-text");
                    RowName(text, crop.Name, crop.Species, "inventory-name");
                    // The total is fresh plus dry; 3 fresh and 2 dry show "5 seeds · 3 fresh · 2
                    // dry".
                    int count = crop.Fresh + crop.Dry;
                    Text(text, $"{count} {(count == 1 ? "seed" : "seeds")} · {crop.Fresh} fresh · {crop.Dry} dry", "inventory-counts");
                    if (crop.Unnamed) Text(text, GameText.TutorialNameHint, "inventory-counts");
                    bool assigned = assignedSpecies == crop.Species;
                    // The lambdas below use these per-row copies, so each button keeps the species
                    // and slot it was drawn with even after the selection changes.
                    string species = crop.Species; string assignedSlot = selectedSlot;
                    var assignment = (VisualElement)Btn(cropRow, assigned ? "Unassign" : "Assign pouch", () =>
                    {
                        // The same button unassigns when this crop fills the selected slot and
                        // assigns it otherwise.
                        if (assigned) controller.ClearPouch(assignedSlot); else controller.AssignPouch(assignedSlot, species);
                    }, "inventory-button");
                    assignment.EnableInClassList("inventory-unassign", assigned);
                    assignment.tooltip = assigned ? Tips.Unassign(crop.Name) : Tips.AssignPouch(crop.Name);
                    assignment.SetEnabled(available);
                    if (fromBank)
                    {
                        // The dry count is fixed when the row is drawn; a changed count changes
                        // the key, which redraws the row.
                        int dryCount = crop.Dry;
                        var deposit = (VisualElement)Btn(cropRow, "Deposit", () => DepositDry(new[] { (species, dryCount) }), "inventory-button");
                        deposit.name = "seed-bank-deposit-" + species;
                        deposit.SetEnabled(available && dryCount > 0);
                    }
                    PlantInfoButton(cropRow, crop.Species, crop.Name);
                }
                SetPicking(box);
                // The box's own picking mode is set to Position after SetPicking has run on it.
                box.pickingMode = PickingMode.Position;
                UiFonts.Apply(box);
            };
            dialog.Refresh();
            OpenDialog(dialog, SurfaceScope.Site);
        }

        /// <summary>
        /// The one floating tip, drawn inside the top layer so a modal dialog cannot cover it and
        /// ignoring picking so it never steals hover from what it labels (which would hide the tip).
        /// </summary>
        private void BuildTooltip()
        {
            // A single label serves every tip; it is attached above the dialogs.
            tooltipLabel = (Label)AboveDialogs(Text(root, "", "tooltip"));
            tooltipLabel.pickingMode = PickingMode.Ignore;
            tooltipLabel.style.position = Position.Absolute;
            tooltipLabel.style.backgroundColor = (Color)new Color32(0xF7, 0xF7, 0xF7, 0xFF);
            tooltipLabel.style.color = (Color)new Color32(0x22, 0x22, 0x22, 0xFF);
            tooltipLabel.style.fontSize = 12f;
            tooltipLabel.style.paddingLeft = tooltipLabel.style.paddingRight = 6f;
            tooltipLabel.style.paddingTop = tooltipLabel.style.paddingBottom = 3f;
            tooltipLabel.style.borderTopWidth = tooltipLabel.style.borderRightWidth
                = tooltipLabel.style.borderBottomWidth = tooltipLabel.style.borderLeftWidth = 1f;
            var border = (Color)new Color32(0x9A, 0x9A, 0x9A, 0xFF);
            tooltipLabel.style.borderTopColor = tooltipLabel.style.borderRightColor
                = tooltipLabel.style.borderBottomColor = tooltipLabel.style.borderLeftColor = border;
            tooltipLabel.style.maxWidth = 360f;
            tooltipLabel.style.whiteSpace = WhiteSpace.Normal;
            // Laid out only after its text is, so the size it is placed with is its real one.
            tooltipLabel.RegisterCallback<GeometryChangedEvent>(_ => PlaceTooltip());
            // The tip starts hidden until ShowTooltip or PinTooltip shows it.
            Show(tooltipLabel, false);
        }

        /// <summary>Shows the tip with the given text beside <paramref name="from"/>.</summary>
        private void ShowTooltip(string text, Rect from)
        {
            // The text is set before the tip is placed. Once the new text is laid out, the
            // geometry callback places it again at its real size.
            tooltipLabel.text = text;
            tooltipFrom = from;
            PlaceTooltip();
            tooltipLabel.BringToFront();
            Show(tooltipLabel, true);
        }

        /// <summary>Places the tip beside <c>tooltipFrom</c>, kept inside the root, in its parent's local space.</summary>
        private void PlaceTooltip()
        {
            if (tooltipLabel?.parent == null || root == null) return;
            const float margin = 8f;
            // The tip is drawn scaled by tooltipScale, so its size on screen is its layout size times that.
            Vector2 size = tooltipLabel.layout.size * tooltipScale;
            // The tip must fit the root's area inset by 8 on every side; PopUpAt chooses a spot
            // beside tooltipFrom from the tip's scaled size.
            Vector2 at = SurfaceLayout.PopUpAt(size, SurfaceLayout.Area(root.worldBound, margin, margin, margin, margin), tooltipFrom);
            // style.left and top are in the parent's space, so the point in world space is
            // converted first.
            Vector2 local = tooltipLabel.parent.WorldToLocal(at);
            tooltipLabel.style.left = local.x;
            tooltipLabel.style.top = local.y;
        }

        /// <summary>The scale a tip needs to be as legible as the element it belonged to:
        /// its size in the panel over its size in the parent's space, one on touch (which already
        /// uses readable sizes) and never below one.</summary>
        private void SetTooltipScale(VisualElement target)
        {
            float width = target.layout.width;
            // With a layout width of 100 and an on-screen width of 150 the scale is 1.5; with 80
            // on screen it stays 1. A missing or zero width also gives 1.
            float scale = touchActive || float.IsNaN(width) || width <= 0 ? 1f : Mathf.Max(1f, target.worldBound.width / width);
            // A change under 0.01 keeps the current scale and styles.
            if (Mathf.Abs(scale - tooltipScale) < 0.01f) return;
            tooltipScale = scale;
            // Scaling from the top-left corner keeps that corner where PlaceTooltip put it.
            tooltipLabel.style.transformOrigin = new TransformOrigin(0, 0, 0);
            tooltipLabel.style.scale = new Scale(new Vector3(scale, scale, 1));
            // Wrap the text so the scaled tip still fits the root's width.
            tooltipLabel.style.maxWidth = Mathf.Min(360f, (root.layout.width - margin2()) / scale);

            // With a root 800 wide, a scale of 2 leaves maxWidth at 360, while a scale of 3 lowers
            // it to (800 − 16) / 3 ≈ 261.
            static float margin2() => 16f;  // one margin, twice over
        }

        /// <summary>Shows the tip of <paramref name="element"/> and keeps it open; null, or an element
        /// without a tip, hides it.</summary>
        public void PinTooltip(VisualElement element)
        {
            // A null element also clears the pin, so the hover tips take over again.
            pinnedTooltip = element;
            if (element == null || string.IsNullOrEmpty(element.tooltip))
            {
                Show(tooltipLabel, false);
                return;
            }
            Rect b = element.worldBound;
            SetTooltipScale(element);
            // The tip is placed against the element's bounds widened by 4 above and below.
            ShowTooltip(element.tooltip, Rect.MinMaxRect(b.xMin, b.yMin - 4f, b.xMax, b.yMax + 4f));
        }

        private void Tooltips()
        {
            // Touch-only devices have no hover, so no hover tips.
            if (FieldHooks.TouchOnly) return;
            // A pinned tip stays open whatever the pointer does meanwhile.
            if (pinnedTooltip != null)
            {
                // A pinned tip follows any change to its element's tooltip text.
                if (tooltipLabel.text != pinnedTooltip.tooltip) tooltipLabel.text = pinnedTooltip.tooltip;
                return;
            }
            IPanel panel = root.panel;
            Mouse mouse = MouseInput.Current;
            if (panel == null || mouse == null) return;
            Vector2 screen = mouse.position.ReadValue();
            // The input system counts y from the bottom of the screen and the panel from the top,
            // so y is flipped before conversion.
            Vector2 pointer = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
            VisualElement hit = null;
            // The tip comes from the nearest ancestor of the picked element, the element included,
            // that has a tooltip.
            for (VisualElement walk = PickAny(root, pointer); walk != null; walk = walk.parent)
                if (!string.IsNullOrEmpty(walk.tooltip)) { hit = walk; break; }
            // A rebuild replaces the element under a still pointer; the matching tip is still for it, so keep it.
            if (hit != tooltipTarget && hit != null && tooltipTarget != null && hit.tooltip == tooltipTarget.tooltip) tooltipTarget = hit;
            // A new target, or none, hides the tip and restarts the delay from now.
            if (hit != tooltipTarget)
            {
                tooltipTarget = hit;
                tooltipAt = Time.unscaledTime + TendPulseSeconds;
                Show(tooltipLabel, false);
            }
            else if (hit != null && !tooltipLabel.ClassListContains("hidden") && tooltipLabel.text != hit.tooltip)
            {
                // Keep the open tip's text in step with its element.
                tooltipLabel.text = hit.tooltip;
            }
            // A tip shows only once the delay has passed, and only while it is hidden, so each
            // target shows it once.
            if (hit == null || Time.unscaledTime < tooltipAt || !tooltipLabel.ClassListContains("hidden")) return;
            SetTooltipScale(hit);
            // The tip is placed 12 to the right of the pointer, against a span from 8 above it to
            // 20 below.
            ShowTooltip(hit.tooltip, Rect.MinMaxRect(pointer.x + 12, pointer.y - 8, pointer.x + 12, pointer.y + 20));
        }

        private void BuildFocusRing()
        {
            // Drawn inside the top layer like dialogs, so it always sits over whatever it ringed.
            focusRing = AboveDialogs(Box(root, "focus-ring", "hidden"));
            focusRing.pickingMode = PickingMode.Ignore;
            focusRing.style.position = Position.Absolute;
            // Both callbacks trickle down, so the flags are set before the target's own handlers
            // run.
            root.RegisterCallback<FocusInEvent>(_ => { lastInputKeyboard = ReadInputModality(); focusRingOn = lastInputKeyboard; }, TrickleDown.TrickleDown);
            // Any pointer press hides the ring and ends tabbing.
            root.RegisterCallback<PointerDownEvent>(_ => { lastInputKeyboard = false; focusRingOn = false; tabbing = false; }, TrickleDown.TrickleDown);
        }

        private void ReleasePointerFocus()
        {
            // The Tab check runs second, so a Tab pressed in the same frame as a click leaves
            // tabbing on.
            if (PointerPressedThisFrame()) tabbing = false;
            if (KeyInput.Pressed(Key.Tab)) tabbing = true;
            if (tabbing || DialogOpen || timelapseRemoveOpen || PointerHeld()) return;
            // After a pointer use, a focused button loses focus, unless a dialog or timelapse
            // removal is open or a pointer is still held.
            if (root.panel?.focusController?.focusedElement is Button button) button.Blur();
        }

        private static bool PointerPressedThisFrame()
        {
            Mouse mouse = MouseInput.Current;
            // Only the left and right mouse buttons count; on a touchscreen any touch counts.
            if (mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame)) return true;
            Touchscreen touch = Touchscreen.current;
            if (touch != null) foreach (var event_ in touch.touches) if (event_.press.wasPressedThisFrame) return true;
            return false;
        }

        private static bool PointerHeld()
        {
            Mouse mouse = MouseInput.Current;
            if (mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed)) return true;
            Touchscreen touch = Touchscreen.current;
            if (touch != null) foreach (var event_ in touch.touches) if (event_.press.isPressed) return true;
            return false;
        }

        private bool ReadInputModality()
        {
            Mouse mouse = MouseInput.Current;
            // A mouse press in the same frame outranks a key, and with neither the last known
            // modality stands.
            if (mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame)) return false;
            if (KeyInput.AnyPressed()) return true;
            return lastInputKeyboard;
        }
    }
}
