/*
 * Builds, places and refreshes the side pull-out panels, runs the list of preset camera shots, and
 * drives two developer dialogs: the research-history reset and the datafiles list. Desktop
 * pull-outs form a chain. PlacePullOut starts from the rectangle PullOutAnchor returns, then steps
 * right past every panel opened earlier in openPullOuts, leaving 10pt between each. With touch
 * active it hands placement to PlaceTouchMenu. The reset dialog collects a scope and awaits
 * ResetDeveloperData, which shares the datafileBusy flag with the session. The datafiles dialog
 * fills its card list the first time it refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TextAnchor = UnityEngine.TextAnchor;
using UnityEngine;
using UnityEngine.UIElements;
namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, Play.IFieldProjector
    {
        /// <summary>
        /// Reading asks PullOutOpen about the reset panel. Setting goes through ShowListPullOut
        /// with the reset toggle and a callback that refreshes the list into resetResult.
        /// </summary>
        public bool ResetPanelOpen { get => PullOutOpen(resetPanel); set => ShowListPullOut(resetPanel, resetToggle, "Reset", value, () => RefreshListPullOut(resetPanel, resetResult)); }

        /// <summary>
        /// When the site has no shot set, the toggle is hidden and no panel is built. shotsPanel
        /// then stays null, and the ShotsPanelOpen setter depends on that to ignore requests.
        /// </summary>
        void BuildShotsPanel()
        {
            siteShots = CameraControl.SiteShots.Load(bootstrap.Site?.siteId);
            Show(shotsToggle, siteShots != null);
            if (siteShots == null)
                return;
            shotsToggle.text = $"▶ {siteShots.title}";
            var panel = ListPullOut(siteShots.title, "shots-panel", () => ShotsPanelOpen = false, out shotsPanel, out shotsScroll);
            PullOutHeading(panel, "Video shots");
            foreach (var shot in siteShots.shots)
            {
                var chosen = shot;
                var button = Btn(panel, shot.label ?? "", () => ShowShot(chosen), "dev-button", "shot-button");
                // Each button is paired with its shot so RefreshShotsPanel can mark the one that
                // equals the camera's Current.
                shotButtons.Add((button, chosen));
            }
            PullOutHeading(panel, "Camera");
            Btn(panel, "Back to the game camera", LeaveShot, "dev-button", "shot-leave").tooltip = "Normal camera (Esc)";
            AddFreezeGrowth(panel);
            // The caption goes on the outer pull-out, not on the list content that ListPullOut
            // returned.
            shotsResult = Text(shotsPanel, "", "sounds-last", "pull-out-result");
        }

        /// <summary>
        /// The camera is fetched again on every use and can be null, so each caller checks it or
        /// uses ?. on it.
        /// </summary>
        CameraControl.IShotView ShotCamera => bootstrap.ShotView();

        public void ShowShot(CameraControl.SiteShots.Shot shot)
        {
            var camera = ShotCamera;
            if (camera == null)
                return;
            camera.PointerBlocked = PointerOverInterface;
            // Removing the handler before adding it keeps exactly one ShotChanged subscription,
            // however often ShowShot runs. Without this, each new shot would add one more panel
            // refresh per change.
            camera.Changed -= ShotChanged;
            camera.Changed += ShotChanged;
            camera.Show(shot, bootstrap.GroundY);
        }

        void LeaveShot() { ShotCamera?.Leave(); }

        /// <summary>
        /// Camera changes redraw the panel only while it is open. A closed panel is refreshed when
        /// ShowListPullOut opens it, because RefreshShotsPanel is its callback.
        /// </summary>
        void ShotChanged() { if (ShotsPanelOpen) RefreshShotsPanel(); }

        void RefreshShotsPanel()
        {
            var current = ShotCamera?.Current;
            foreach (var (button, shot) in shotButtons)
                button.EnableInClassList("selected", shot == current);
            // The caption is written only once it exists. As an example, videoSeconds 125.7 gives
            // minutes floor(2.095) = 2 and seconds floor(5.7) = 5, shown as "Video 2:05". A
            // horizontalFovDegrees of 62.4 shows as "62° wide".
            if (shotsResult != null)
                shotsResult.text = current == null
                    ? "Pick a shot. Esc or a camera key returns."
                    : $"Video {Mathf.FloorToInt(current.videoSeconds / 60)}:{Mathf.FloorToInt(current.videoSeconds % 60):00} · {current.horizontalFovDegrees:0}° wide · Esc returns";
            // The panel is placed again with its height capped, since the caption may change its
            // size.
            PlacePullOut(shotsPanel, true);
        }

        /// <summary>
        /// The setter returns at once when no shots panel exists, so siteShots.title is never read
        /// while siteShots is null.
        /// </summary>
        public bool ShotsPanelOpen { get => PullOutOpen(shotsPanel); set { if (shotsPanel == null) return; ShowListPullOut(shotsPanel, shotsToggle, siteShots.title, value, RefreshShotsPanel); } }

        /// <summary>
        /// Panels are matched by reference. goatsPanel is named "animals", and null or any other
        /// panel gives "other".
        /// </summary>
        string PullOutName(VisualElement panel)
        {
            if (panel == graphicsPanel) return "graphics";
            if (panel == interfacePanel) return "interface";
            if (panel == goatsPanel) return "animals";
            if (panel == soundsPanel) return "sounds";
            if (panel == musicPanel) return "music";
            if (panel == resetPanel) return "reset";
            if (panel == shotsPanel) return "shots";
            if (panel == playerPanel) return "player";
            if (panel == gameplayPanel) return "gameplay";
            if (panel == plantsPanel) return "plants";
            return "other";
        }

        /// <summary>
        /// Uses the same names as PullOutName, in reverse. An unknown name returns a pair of nulls.
        /// </summary>
        public (VisualElement panel, ScrollView scroll) PullOutForTest(string name)
        {
            return name switch
            {
                "interface" => (interfacePanel, interfaceScroll), "reset" => (resetPanel, resetScroll),
                "graphics" => (graphicsPanel, graphicsScroll), "animals" => (goatsPanel, animalsScroll),
                "sounds" => (soundsPanel, soundsScroll),
                "music" => (musicPanel, musicScroll), "shots" => (shotsPanel, shotsScroll),
                "player" => (playerPanel, playerScroll), "gameplay" => (gameplayPanel, gameplayScroll),
                "plants" => (plantsPanel, plantsScroll), _ => (null, null)
            };
        }

        /// Every open pull-out at their natural widths, each 10pt from the last.
        bool PullOutsFit()
        {
            // Always false on touch or with no anchor. As an example, anchor xMax 300 with open
            // panels 320 and 280 wide reaches 300+10+320+10+280 = 920, so they fit when the root's
            // right edge is at least 928.
            if (touchActive || PullOutAnchor() is not Rect anchor) return false;
            float right = anchor.xMax;
            foreach (var panel in openPullOuts) right += 10f + PullOutWidth(panel);
            return right + 8f <= root.worldBound.xMax;
        }

        /// The Dev panel's box while it is shown; while it is hidden, a zero-width
        /// mark 10pt left of its place.
        Rect? PullOutAnchor()
        {
            bool hidden = devPanel.ClassListContains("hidden");
            if (!hidden && devPanel.worldBound.width > 0f)
            {
                // The width drawn while visible is remembered, so a later anchor that is not
                // hidden but not yet laid out still gets that width.
                devPanelDrawnWidth = devPanel.worldBound.width;
                return devPanel.worldBound;
            }
            // While the Dev panel is hidden, FitDevPanel runs at most once per frame, guarded by
            // devPanelPlaceFrame.
            if (hidden && devPanelPlaceFrame != Time.frameCount)
            {
                devPanelPlaceFrame = Time.frameCount;
                FitDevPanel();
            }
            // Without a stored place there is no anchor, and callers fall back to their own
            // defaults.
            if (devPanelPlace is not Vector2 place) return null;
            // devPanelPlace is in hud-local space and is turned into world space here.
            Vector2 screen = hud.LocalToWorld(place);
            // When hidden, xMax is 10pt left of the place, so PlacePullOut's xMax + 10 puts the
            // first pull-out exactly where the Dev panel's left edge would be.
            return new Rect(hidden ? screen.x - 10f : screen.x, screen.y, hidden ? 0f : devPanelDrawnWidth, 1f);
        }

        void PlacePullOut(VisualElement panel, bool limitHeight)
        {
            // Touch widths in points: sounds 470, animals 380, music TeachWidestTouch, and 300 for
            // every other panel.
            if (touchActive) { PlaceTouchMenu(panel, PullOutToggle(panel), panel == soundsPanel ? 470f : panel == goatsPanel ? 380f : panel == musicPanel ? TeachWidestTouch : 300f); return; }
            if (PullOutAnchor() is not Rect anchor)
            {
                // With no anchor, the inline position (and the height cap, if asked for) is
                // cleared, so the stylesheet decides.
                panel.style.left = panel.style.top = StyleKeyword.Null;
                if (limitHeight) panel.style.maxHeight = StyleKeyword.Null;
                return;
            }
            var root = this.root.worldBound;
            var surface = SurfaceArea();
            // The scale is floored at 0.01 because the widths and heights below are divided by it.
            float menuScale = Mathf.Max(0.01f, MenuScale(panel));
            // Panels opened earlier sit to the left, so order in openPullOuts sets the stacking.
            // As an example, anchor xMax 300 and a first open panel 320 wide put the second at
            // 310+320+10 = 640.
            float left = anchor.xMax + 10f;
            foreach (var open in openPullOuts)
            {
                if (open == panel) break;
                left += PullOutWidth(open) + 10f;
            }
            // Cap the panel at the shared playfield.
            SetIfChanged(panel.style.maxWidth, v => panel.style.maxWidth = v, surface.width / menuScale - PixelInOwnUnits);
            // top is relative to the root, which is what style.top expects.
            float top = anchor.y - root.y;
            if (limitHeight)
            {
                // The bottom limit is 12pt above the root's bottom, raised to the y that
                // DevPanelRoom gives when there is one. If that leaves less than 160pt below top,
                // the room is ignored.
                float top2 = root.height - 12f;
                if (DevPanelRoom() is { } room)
                    top2 = Mathf.Min(top2, hud.LocalToWorld(new Vector2(0f, room.Item3)).y - root.y);
                if (top2 - top < 160f) top2 = root.height - 12f;
                // top is pulled up, but never above 8pt, so at least 160pt stay available. As an
                // example, root height 800 and top 700 give a bottom limit of 788 and top =
                // min(700, max(8, 628)) = 628. The cap is then 160pt at scale 1.
                top = Mathf.Min(top, Mathf.Max(8f, top2 - 160f));
                // The cap is divided by the menu scale because maxHeight is in the panel's own
                // units.
                SetIfChanged(panel.style.maxHeight, v => panel.style.maxHeight = v, (top2 - top) / menuScale);
            }
            // A pull-out shares the playfield: into the stage when its box still
            // fits beside the surface, and against its edge when it must cross.
            float width = Mathf.Min(PullOutWidth(panel), surface.width);
            var box = SurfaceLayout.Inside(new Rect(left, root.y + top, width, 1f), surface);
            // The fitted box's world x is turned back into a root-relative left.
            SetIfChanged(panel.style.left, v => panel.style.left = v, box.xMin - root.x);
            SetIfChanged(panel.style.top, v => panel.style.top = v, top);
        }

        /// The button a pull-out opens from, wherever it sits.
        Button PullOutToggle(VisualElement panel)
        {
            // Returns null for a panel without a toggle. PlaceTouchMenu then anchors it at the top
            // of the safe area.
            if (panel == soundsPanel) return soundsToggle;
            if (panel == musicPanel) return musicToggle;
            if (panel == goatsPanel) return animalsToggle;
            if (panel == graphicsPanel) return graphicsToggle;
            if (panel == interfacePanel) return interfaceToggle;
            if (panel == resetPanel) return resetToggle;
            if (panel == shotsPanel) return shotsToggle;
            if (panel == playerPanel) return playerToggle;
            if (panel == gameplayPanel) return gameplayToggle;
            if (panel == plantsPanel) return plantsToggle;
            return null;
        }

        /// Places a pull-out so its whole height is on screen.
        void PlaceTouchMenu(VisualElement menu, VisualElement anchor, float naturalWidth)
        {
            var root = this.root.worldBound;
            // Does nothing for a detached menu or before the root has been laid out.
            if (menu?.parent == null || root.width <= 0f) return;
            var container = menu.parent.worldBound;
            // The safe area is the root shrunk by the phSafe insets and a further 8pt on every
            // side.
            var safe = Rect.MinMaxRect(root.xMin + phSafe.Left + 8f, root.yMin + phSafe.Top + 8f,
                root.xMax - phSafe.Right - 8f, root.yMax - phSafe.Bottom - 8f);
            float scale = Mathf.Max(0.01f, MenuScale(menu));
            // Width is worked out in screen points, capped at the safe width, and divided by the
            // scale again when written.
            float width = Mathf.Min(naturalWidth * scale, safe.width);
            // A missing or collapsed button becomes a zero-height bar at the safe top. That counts
            // as the top half, so the menu opens downward from there.
            var button = anchor != null && anchor.worldBound.width > 0 ? anchor.worldBound : new Rect(safe.xMin, safe.yMin, safe.width, 0);
            float buttonTop = Mathf.Clamp(button.yMin, safe.yMin, safe.yMax), buttonBottom = Mathf.Clamp(button.yMax, safe.yMin, safe.yMax);
            bool topHalf = button.center.y < safe.center.y;
            // In the top half the room runs from 4pt below the button to the safe bottom.
            // Otherwise it runs from the safe top to 4pt above the button. As an example, safe y
            // 20–780 and a button at 700–740 lie in the bottom half, giving 700-4-20 = 676.
            float above = topHalf ? safe.yMax - (buttonBottom + 4f) : buttonTop - 4f - safe.yMin;
            // The menu's right edge stays inside the safe area. A menu wider than that area starts
            // at its left edge.
            float left = Mathf.Clamp(button.xMin, safe.xMin, Mathf.Max(safe.xMin, safe.xMax - width));
            menu.style.right = StyleKeyword.Auto;
            // With less than 200pt of room beside its button, a menu is a sheet
            // over the whole safe height.
            bool sheetByBottom = above < 200f;
            if (sheetByBottom)
            {
                menu.style.bottom = StyleKeyword.Auto;
                // A sheet's top is the safe top and its height the whole safe height, both
                // relative to the menu's parent.
                SetIfChanged(menu, left - container.xMin, safe.yMin - container.yMin, width / scale, safe.height / scale);
                return;
            }
            if (topHalf)
            {
                menu.style.bottom = StyleKeyword.Auto;
                // In the top half the menu hangs 4pt below its button, its height capped at the
                // room below.
                SetIfChanged(menu, left - container.xMin, buttonBottom + 4f - container.yMin, width / scale, above / scale);
                return;
            }
            // In the bottom half top is released and bottom is measured from the container's
            // bottom to 4pt above the button, so the menu grows upward.
            if (menu.style.top.keyword != StyleKeyword.Auto) menu.style.top = StyleKeyword.Auto;
            float bottom2 = container.yMax - (buttonTop - 4f);
            // bottom is written only when it is not yet a plain length or differs by more than
            // half a point.
            if (menu.style.bottom.keyword != StyleKeyword.Undefined || Mathf.Abs(menu.style.bottom.value.value - bottom2) > 0.5f) menu.style.bottom = bottom2;
            // NaN tells SetIfChanged to leave top alone, so it stays auto.
            SetIfChanged(menu, left - container.xMin, float.NaN, width / scale, above / scale);
        }

        /// Only a placement that changed is written, since every write costs the
        /// UI a layout pass.
        static void SetIfChanged(VisualElement menu, float left, float top, float width, float maxHeight)
        {
            bool Same(StyleLength style, float value)
            {
                // A value counts as unchanged only as a plain length within half a point. A
                // keyword such as auto always counts as changed.
                return style.keyword == StyleKeyword.Undefined && Mathf.Abs(style.value.value - value) < 0.5f;
            }
            if (!Same(menu.style.left, left)) menu.style.left = left;
            // NaN leaves the top to the bottom edge.
            if (!float.IsNaN(top) && !Same(menu.style.top, top)) menu.style.top = top;
            if (!Same(menu.style.width, width)) menu.style.width = width;
            // Only a changed height cap is written and logged. The laid-out height in the log can
            // lag one layout pass behind.
            if (Same(menu.style.maxHeight, maxHeight)) return;
            menu.style.maxHeight = maxHeight;
            Debug.Log($"Touch menu {string.Join(" ", menu.GetClasses())}: left {left:0}, top {(float.IsNaN(top) ? "auto" : top.ToString("0"))}, bottom {menu.style.bottom.value.value:0}, width {width:0}, at most {maxHeight:0} pt high (laid out {menu.layout.height:0}).");
        }
        public (Rect sounds, Rect animals) PullOutBoundsForTest => (soundsPanel.worldBound, goatsPanel.worldBound);
        public List<Rect> OpenPullOutBoundsForTest => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(openPullOuts, panel => panel.worldBound));
        public void OpenPhoneDeveloperForTest() => OpenDevPage();
        /// <summary>
        /// With no freeze toggle this reports false, false and null texts.
        /// </summary>
        public (bool value, bool active, string note, string tooltip, Toggle toggle) FreezeForTest => (freezeAnimals?.value ?? false, freezeAnimals?.parent.enabledInHierarchy ?? false, freezeNote?.text, freezeAnimals?.parent.tooltip, freezeAnimals);
        public (string meals, string starve, string herd, string status, string note) GoatsTextsForTest => (goatsMealsValue?.text, goatsStarveValue?.text, goatsHerd?.text, goatsStatus?.text, goatsNote?.text);

        (Net.WorldSession session, long generation, string projectId, string regionId) ResetIdentity()
        {
            // With no session the generation is -1. The region id is read from the "id" key of the
            // regional seed bank.
            return (
                controller.Session,
                controller.Session?.Generation ?? -1,
                bootstrap.Site.ProjectId,
                (string)controller.SeedBank?["regional"]?["id"]);
        }

        /// <summary>
        /// A null target lets the player pick the scope in the dialog. Any other target fixes it.
        /// </summary>
        void OpenDataReset(string target, Button opener)
        {
            var box = Box(null, "help-dialog", "glass", "dev-data-reset-dialog");
            // Closing returns focus to the button that opened the dialog, if there was one.
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-help", OnClose = () => opener?.Focus(), Parent = "dev" };
            var identity = ResetIdentity();
            // busy is shared by refresh and reset, so the confirm button shows progress and stays
            // disabled while a request runs.
            bool busy = false;
            var title = Text(box, "", "dialog-title", "w7");
            var body = DialogBody(box);
            // The site's name is shown when set, otherwise its id, otherwise "Unknown".
            string siteName = string.IsNullOrEmpty(bootstrap.Site.name) ? (bootstrap.Site.siteId ?? "Unknown") : bootstrap.Site.name;
            string regionName = (string)controller.SeedBank?["regional"]?["regionId"] ?? "current region";
            Text(body, $"Current project: {siteName}. Regional bank: {regionName}.", "dialog-text", "clear-dialog-text");
            DropdownField scope = null;
            if (target == null)
            {
                var scopeHeader = Box(body, "reset-scope");
                Text(scopeHeader, "Graph history scope", "dialog-text");
                // Index 0 is a prompt, so nothing is ready until a real scope is chosen.
                scope = new DropdownField(new List<string> { "Choose a scope…", "Current project only", "Regional bank only" }, 0);
                scope.AddToClassList("reset-scope-select");
                scopeHeader.Add(scope);
            }
            var description = Text(body, "", "dialog-text", "clear-dialog-text");
            var warning = Text(body, "", "dialog-text", "clear-dialog-text");
            var status = Text(body, "", "dialog-text", "clear-dialog-text");
            var actions = Box(box, "clear-dialog-actions");
            var cancel = Btn(actions, RazeCancelLabel, () => CloseDialog(dialog), "clear-dialog-button");
            dialog.Focus = cancel;
            // The confirm button gets its click handler only after reset is declared below.
            var confirm = Btn(actions, "", null, "clear-dialog-button", "clear-dialog-confirm");
            scope?.RegisterValueChangedCallback(_ => refresh());

            void refresh()
            {
                // ready needs a fixed target or a dropdown index of 1 or more. current is true
                // only for the project scope. Any other fixed target gets the regional texts.
                bool ready = target != null || scope.index >= 1;
                bool current = target == "project" || scope?.index == 1;
                title.text = "Reset persistent research data";
                string scopeText = target == "project" || scope?.index == 1 ? "current project" : "regional seed bank";
                description.text = $"Create a backup, then clear the selected explored-region graph history for {scopeText}. Deeds, biome amounts, seeds, and world structures remain.";
                warning.text = current ? "Your deposited seeds remain in the backup, not in the live bank; mark this project finished afterwards if you need to stop its automatic classification." : "A player may have disposable seeds extracted. After the confirmed reset, their next sync refreshes the cleaner bank.";
                status.text = ready ? (current ? $"{siteName}" : $"{regionName}") : "Select the exact reset scope.";
                confirm.text = busy ? "Resetting…" : "Reset graph history";
                confirm.SetEnabled(ready && !busy);
            }
            dialog.Refresh = () => refresh();
            refresh();

            async void reset()
            {
                // Every element in the box is disabled while the request runs, and the cancel
                // button's focusable flag is saved so it can be restored.
                busy = true; refresh(); var previous = cancel.focusable; foreach (var field in box.Query<VisualElement>().ToList()) field.SetEnabled(false);
                // Dropdown index 1 sends "project", anything else sends "region". The dialog
                // closes and notifies only after success. A failure enables everything again and
                // shows the error's message in status.
                try { await ResetDeveloperData(target ?? (scope.index == 1 ? "project" : "region")); CloseDialog(dialog); controller.ShowInActionBox("Persistent research data was reset."); }
                catch (Exception error) { busy = false; refresh(); foreach (var field in box.Query<VisualElement>().ToList()) field.SetEnabled(true); cancel.focusable = previous; status.text = error.Message; }
            }
            confirm.clicked += reset;
            OpenDialog(dialog, Here);
        }
        async Task<string> ResetDeveloperData(string target)
        {
            // Needs a session and no datafile operation in progress. The busy flag is set on both
            // the Hud and the session.
            var session = controller.Session ?? throw new InvalidOperationException("Not connected.");
            if (datafileBusy) throw new InvalidOperationException("Wait for the current project operation.");
            datafileBusy = session.DatafileBusy = true;
            try
            {
                // Rebase first, so the revision pair proves that the backup and reset
                // one exact world snapshot.
                if (!await session.DrainAsync(TimeSpan.FromSeconds(30))) throw new InvalidOperationException("Could not synchronize. No reset was sent.");
                var snapshot = await session.RefreshAsync();
                // A missing generation is sent as 0. One requestId is made per reset and reused by
                // every retry, so repeated posts carry the same id with the snapshot's expected
                // revisions.
                var request = new JObject { ["target"] = target, ["requestId"] = Guid.NewGuid().ToString(), ["generation"] = snapshot["generation"] ?? 0, ["expectedEditRevision"] = snapshot["editRevision"], ["expectedRegionalRevision"] = snapshot["world"]?["seedBank"]?["regional"]?["revision"] };
                JObject response = null;
                // Up to three attempts, retried only on status 0, 429 or 500 and above. Other
                // failures pass straight up, and a third retryable failure becomes the
                // "confirmation was lost" error.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try { response = await session.Client.RequestAsync("POST", "debug/reset", request, session.Stopping); break; }
                    catch (Net.AuthorityException lost) when (lost.Status == 0 || lost.Status >= 500 || lost.Status == 429)
                    { if (attempt == 2) throw new InvalidOperationException("Reset confirmation was lost. Check saved data before trying again. " + lost.Message); }
                }
                // The response is handed to the session before it is checked.
                session.Receive(response);
                // The reply must echo the same target and carry a non-empty backupId, which is
                // returned.
                if ((string)response?["target"] != target || string.IsNullOrEmpty((string)response?["backupId"])) throw new InvalidOperationException("The reset response is incomplete. Check the server before trying again.");
                return (string)response["backupId"];
            }
            finally { datafileBusy = session.DatafileBusy = false; dirty = true; }
        }
        void OpenDatafiles()
        {
            CloseDevMenus();
            var box = Box(null, "help-dialog", "glass", "datafiles-dialog");
            // The dialog is kept in datafilesDialog until closed. Closing clears it and focuses
            // the Dev button.
            var dialog = datafilesDialog = new Dialog { Box = box, Backdrop = "backdrop-help", OnClose = () => { datafilesDialog = null; devToggle?.Focus(); }, Parent = "dev" };
            dialog.Focus = DialogHeader(box, dialog, "DEVELOPER TOOL", "Datafiles");
            Text(box, "A datafile holds this project's whole world. Save one to keep or share a test world, and load it here or in the browser game. " +
                      "These are not player save slots.", "dialog-text");
            var folder = Box(box, "datafiles-folder");
            Text(folder, Presentation.DatafileLibrary.Folder, "datafiles-path", "mono");
            // Mobile platforms get a hint about the Files app instead of a folder button.
            if (!Application.isMobilePlatform) Btn(folder, "Show folder", ShowDatafilesFolder, "dialog-button", "datafiles-show");
            else Text(folder, "Open the Files app to share these files.", "dialog-text");
            Text(box, "Save", "help-section-title", "w7");
            var save = Box(box, "datafiles-save");
            // The default name is built from the site's name and the current local time.
            datafileName = new TextField { value = Presentation.DatafileLibrary.DefaultName(bootstrap.Site.name, DateTimeOffset.Now) };
            datafileName.AddToClassList("datafiles-name");
            save.Add(datafileName);
            datafileSave = Btn(save, "Save", () => _ = SaveDatafile(datafileName.value), "dialog-button", "datafiles-save-button");
            var load = Box(box, "datafiles-load-header");
            Text(load, "Load", "help-section-title", "w7", "ph-grow");
            datafileLoad = Btn(load, "Load", LoadSelectedDatafile, "dialog-button", "datafiles-load-button");
            datafileDelete = Btn(load, "Delete…", DeleteSelectedDatafile, "dialog-button", "datafiles-delete-button");
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("datafiles-list");
            box.Add(scroll);
            datafilesList = scroll.contentContainer;
            // datafileStatus is one element kept across openings. It is cleared and added to each
            // new dialog box.
            datafileStatus.text = "";
            box.Add(datafileStatus);
            int shown = -1;
            // The buttons follow the session, a running operation and the selection, and the
            // cards mark the selected file.
            void refreshDatafiles()
            {
                bool idle = !datafileBusy && controller.Session != null;
                var selected = SelectedEntry();
                datafileSave.SetEnabled(idle);
                datafileLoad.SetEnabled(idle && selected != null && selected.Problem == null);
                datafileDelete.SetEnabled(!datafileBusy && selected != null);
                foreach (var card in datafilesList.Children())
                    card.EnableInClassList("selected", card.userData is string path && path == selectedDatafile);
            }
            dialog.Refresh = () =>
            {
                // shown is set before FillDatafiles, because FillDatafiles calls this same Refresh
                // at its end. That nested call then runs only refreshDatafiles, so the list is
                // filled once, not forever.
                if (shown < 0) { shown = 0; FillDatafiles(); }
                refreshDatafiles();
            };
            dialog.Refresh();
            OpenDialog(dialog, SurfaceScope.App);
        }

        void FillDatafiles()
        {
            // Does nothing until the datafiles dialog has built the list.
            if (datafilesList == null) return;
            datafilesList.Clear();
            // An unreadable folder gives an empty list plus the error text.
            try { datafileEntries = Presentation.DatafileLibrary.List(Presentation.DatafileLibrary.Folder, ProjectForCells); }
            catch (Exception error) { datafileEntries = new List<Presentation.DatafileEntry>(); Text(datafilesList, "The datafiles folder cannot be read: " + error.Message, "dialog-text"); }
            // The selection is kept while its path is still listed. Otherwise it moves to the
            // first readable entry, or null when there is none.
            if (datafileEntries.Select(e => e.Path).All(p => p != selectedDatafile))
                selectedDatafile = datafileEntries.FirstOrDefault(e => e.Problem == null)?.Path;
            if (datafileEntries.Count == 0)
                Text(datafilesList, "No datafiles yet. Save one above, or copy a .torlavex-world.json.gz or .torlavex-world.json file into the folder.", "dialog-text");
            foreach (var entry in datafileEntries)
            {
                var chosen = entry;
                // Each card stores its path in userData. Unreadable entries get their own class.
                var card = Btn(datafilesList, "", () => PressDatafileCard(chosen), "datafile-card");
                card.userData = entry.Path;
                card.EnableInClassList("selected", entry.Path == selectedDatafile);
                card.EnableInClassList("datafile-unreadable", entry.Problem != null);
                Text(card, entry.Name, "datafile-name", "w7");
                Text(card, entry.Summary(), "datafile-detail");
            }
            if (datafilesDialog != null)
            {
                // New cards get picking and fonts applied again across the whole dialog box.
                SetPicking(datafilesDialog.Box);
                datafilesDialog.Box.pickingMode = PickingMode.Position;
                UiFonts.Apply(datafilesDialog.Box);
            }
            datafilesDialog?.Refresh?.Invoke();
        }

        /// <summary>
        /// Null when nothing is selected or the selected path is no longer listed.
        /// </summary>
        Presentation.DatafileEntry SelectedEntry() => datafileEntries.FirstOrDefault(e => e.Path == selectedDatafile);

        /// <summary>The load and delete buttons act on the selected card, asking first.</summary>
        void LoadSelectedDatafile() { if (SelectedEntry() is { } entry) ConfirmLoad(entry); }

        void DeleteSelectedDatafile() { if (SelectedEntry() is { } entry) ConfirmDelete(entry); }

        /// <summary>The project a datafile's cells belong to: this site's when any of them is
        /// one of its cells, else unknown.</summary>
        string ProjectForCells(IEnumerable<string> cells) =>
            cells != null && cells.Any(bootstrap.Site.CellsByIndex.ContainsKey) ? bootstrap.Site.name ?? bootstrap.Site.ProjectId : null;
    }
}
