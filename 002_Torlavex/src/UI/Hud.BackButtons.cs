/*
 * Builds and drives part of the overlay: a welcome dialog for the backyard tutorial, a version
 * notice that can be held back and resumed, round close and back buttons sized for touch or
 * desktop, Back handling that closes one surface at a time, and weather and month pickers.
 * TickUpdateNotice is the notice's only automatic path: it hides a visible notice when a hold
 * begins, stores its text in updateNoticeResume, and shows it again when nothing holds it.
 * BuildUpdateNotice must run first, because the tick and the test hook both return early while
 * updateNotice is null. The weather builders fill skyCells, monthCells and weatherSections, which
 * RefreshWeatherChoices later walks to set highlights.
 */
using System;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Tutorials;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Builds the welcome dialog and opens it at planet scope. The instance is kept in
        /// welcomeDialog only while it is open, because OnClose sets the field back to null.
        /// </summary>
        private void OpenWelcome()
        {
            TutorialInfo start = TutorialCatalog.Find("backyard");
            VisualElement box = Box(null, "help-dialog", "glass", "welcome-dialog");
            // The chained assignment gives the close lambdas a local to capture and also stores
            // the dialog in the field.
            Dialog dialog = welcomeDialog = new Dialog
            {
                Box = box,
                Backdrop = "backdrop-help",
                OnClose = () => welcomeDialog = null,
            };
            ScrollView column = DialogBody(box);
            VisualElement artFrame = Box(column, "welcome-art");
            // The picture is optional: when the texture does not load, the frame stays in the
            // layout with no background.
            Texture2D art = Resources.Load<Texture2D>("UI/Tutorials/backyard");
            if (art != null) artFrame.style.backgroundImage = art;
            Text(column, "WELCOME", "dialog-eyebrow", "w8");
            Text(column, "New here? Start with the backyard tutorial.",
                "dialog-title", "w7", "welcome-title");
            Text(column, "Aunty, your neighbor, shows you how to clear weeds, "
                + "plant native seeds and collect new ones. Your seeds go to your "
                + "Hawaiʻi seed bank.", "dialog-text", "welcome-text");
            VisualElement row = Box(box, "settings-row", "welcome-never-row");
            // The switch starts from the saved TutorialWelcome.Never value, so the dialog reflects
            // an earlier choice.
            Toggle never = AsSwitch(new Toggle { value = TutorialWelcome.Never, name = "welcome-never" });
            never.AddToClassList("settings-check");
            row.Add(never);
            Label prompt = Text(row, "Don't show this again", "settings-label");
            prompt.AddToClassList("pickable");
            // Clicking the label flips the switch's value. That raises the value-changed callback
            // below, so the label and the switch save through the same path.
            prompt.RegisterCallback<ClickEvent>(_ => never.value = !never.value);
            // Every change, from either the switch or its label, is written through
            // TutorialWelcome.SetNever straight away, before the dialog closes.
            never.RegisterValueChangedCallback(change => TutorialWelcome.SetNever(change.newValue));
            VisualElement actions = Box(box, "clear-dialog-actions", "welcome-actions");
            Button later = Btn(actions, "Not now", () => CloseDialog(dialog),
                "clear-dialog-button", "welcome-later");
            Button begin = Btn(actions, "Start the tutorial", () => StartTutorial(start),
                "clear-dialog-button", "tutorial-start", "tutorial-travel", "welcome-start");
            begin.tooltip = Tips.TutorialStart(start.Title);
            later.tooltip = "Not now: ask again next time";
            // The start button is set as the dialog's Focus target, so it is the default control
            // rather than "Not now".
            dialog.Focus = begin;
            OpenDialog(dialog, SurfaceScope.Planet);
        }

        /// <summary>
        /// True while the update notice is shown. Tests read this instead
        /// of poking display styles.
        /// </summary>
        public bool UpdateNoticeVisible => updateNotice != null
            && updateNotice.style.display == DisplayStyle.Flex;

        /// <summary>The text of that line, or "" when it is not shown.</summary>
        public string UpdateNoticeText => !UpdateNoticeVisible ? ""
            : updateNoticeText.text;

        /// <summary>Why the notice is held back right now, or null.</summary>
        public string UpdateNoticeHold
        {
            // Turns the current hold into a readable reason for the log lines in TickUpdateNotice,
            // or null when nothing holds the notice. The Tutorial case only arises while
            // controller.Tutorial is non-null.
            get
            {
                switch (UpdateNoticeHoldNow)
                {
                    case NoticeHold.FirstLaunch:
                        return "the first launch of " + UpdateCheck.LaunchedBuild + " on this device";
                    case NoticeHold.SiteLoading:
                        return "the site's world has not come yet";
                    case NoticeHold.Tutorial:
                        return "the tutorial " + controller.Tutorial?.Id + " is on";
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// The checks run in order, so a first launch holds the notice everywhere. Outside site
        /// mode, nothing else can hold it. In site mode, a missing world means the site is still
        /// loading. A tutorial holds the notice until it is won and no win is pending; for example,
        /// Won true with winPending true still holds.
        /// </summary>
        private NoticeHold UpdateNoticeHoldNow
        {
            get
            {
                if (UpdateCheck.FirstLaunch)
                    return NoticeHold.FirstLaunch;
                if (!SiteMode)
                    return NoticeHold.None;
                if (controller.World == null)
                    return NoticeHold.SiteLoading;
                Tutorial tutorial = controller.Tutorial;
                return tutorial != null && (!tutorial.Won || winPending)
                    ? NoticeHold.Tutorial : NoticeHold.None;
            }
        }

        /// <summary>
        /// True while mass actions are waiting or jobs are running. TickUpdateNotice waits for this
        /// to turn false before it shows a message, but it does not hide a notice that is already
        /// showing.
        /// </summary>
        private bool MassActionActive => Torlavex.Play.MassActions.Waiting > 0
            || controller.Jobs.Running.Count > 0;
        /// <summary>
        /// Builds the notice hidden, then starts the update check once the notice exists to receive
        /// its result.
        /// </summary>
        private void BuildUpdateNotice()
        {
            updateNotice = Box(overlayLayer, "update-notice", "glass");
            updateNotice.name = "update-notice";
            IStyle style = updateNotice.style;
            style.position = Position.Absolute;
            // Setting left to 50% and translating by -50% of the notice's own width centres it
            // horizontally at any width up to the 600 maximum.
            style.left = Length.Percent(50f);
            style.translate = new Translate(Length.Percent(-50f), 0f);
            style.maxWidth = 600f;
            style.paddingTop = style.paddingBottom = 12f;
            style.paddingLeft = style.paddingRight = 16f;
            style.borderBottomLeftRadius = style.borderBottomRightRadius
                = style.borderTopLeftRadius = style.borderTopRightRadius = 14f;
            style.borderLeftWidth = 4f;
            style.borderLeftColor = (Color)new Color32(144, 209, 107, 255);
            // The notice starts hidden. Only TickUpdateNotice or the test hook ever sets it to
            // Flex.
            style.display = DisplayStyle.None;
            updateNoticeText = Text(updateNotice, "", "update-notice-text", "w6");
            updateNoticeText.style.fontSize = 15f;
            updateNoticeText.style.whiteSpace = WhiteSpace.Normal;
            VisualElement actions = Box(updateNotice, "update-notice-actions");
            actions.style.flexDirection = FlexDirection.Row;
            actions.style.marginTop = 10f;
            Button open = Btn(actions, "Open download page", () =>
            {
                Application.OpenURL(UpdateCheck.PageUrl);
                HideUpdateNotice();
            }, "settings-credits");
            open.name = "update-notice-open";
            // The open button is kept in a field because its visibility changes per message: it is
            // shown for update messages and hidden for server notices and test text.
            updateNoticeOpen = open;
            Button notNow = Btn(actions, "Not now", HideUpdateNotice, "settings-credits");
            notNow.name = "update-notice-dismiss";
            foreach (Button button in new[] { open, notNow })
            {
                button.style.marginTop = 0f;
                button.style.marginRight = 10f;
            }
            UpdateCheck.Begin();
        }

        /// <summary>
        /// Besides hiding the notice, this drops any stored message and the test flag, so a
        /// dismissed notice is not brought back by the next tick.
        /// </summary>
        public void HideUpdateNotice()
        {
            if (updateNotice != null) updateNotice.style.display = DisplayStyle.None;
            updateNoticeResume = null;
            updateNoticeForTest = false;
        }

        /// <summary>
        /// Shows the given text without the open button. A null text hides the notice instead. The
        /// test flag stops TickUpdateNotice from hiding this text when a hold starts.
        /// </summary>
        public void ShowUpdateNoticeForTest(string text)
        {
            if (updateNotice == null) return;
            if (text == null)
            {
                HideUpdateNotice();
                return;
            }
            updateNoticeText.text = text;
            updateNoticeOpen.style.display = DisplayStyle.None;
            updateNotice.style.display = DisplayStyle.Flex;
            updateNotice.BringToFront();
            updateNoticeForTest = true;
        }

        /// <summary>
        /// Runs each tick. A visible notice that meets a new hold is hidden, and its text and
        /// open-button state are stored. A hidden notice is shown from the stored text first, then
        /// UpdateCheck.Pending, then ServerVersionNotice.Pending. Showing only happens when nothing
        /// holds it, no dialog is open and no mass action is running.
        /// </summary>
        private void TickUpdateNotice()
        {
            if (updateNotice == null) return;
            NoticeHold hold = UpdateNoticeHoldNow;
            if (UpdateNoticeVisible)
            {
                // Test text is never hidden for a hold, and with no hold a visible notice is left
                // alone.
                if (updateNoticeForTest || hold == NoticeHold.None) return;
                updateNoticeResume = updateNoticeText.text;
                // Records whether the open button was showing, so the resumed message returns with
                // the same buttons.
                updateNoticeResumeOpen = updateNoticeOpen.style.display == DisplayStyle.Flex;
                updateNotice.style.display = DisplayStyle.None;
                updateNoticeHoldLogged = hold;
                Debug.Log("Update check: hiding \"" + updateNoticeResume + "\" while " + UpdateNoticeHold + ".");
                return;
            }

            // The flags record which source supplied the message, so that only that source is
            // marked shown below.
            string message;
            bool fromUpdate = false;
            bool fromServer = false;
            if (updateNoticeResume != null)
                message = updateNoticeResume;
            else if (UpdateCheck.Pending is string update)
            {
                message = update;
                fromUpdate = true;
            }
            else if (ServerVersionNotice.Pending is string server)
            {
                message = server;
                fromServer = true;
            }
            else return;

            if (hold != NoticeHold.None)
            {
                // While held, the reason is logged only when it changes, not on every tick. For
                // example, going from SiteLoading to Tutorial logs twice in total.
                if (hold != updateNoticeHoldLogged)
                    Debug.Log("Update check: holding \"" + message + "\": " + UpdateNoticeHold + ".");
                updateNoticeHoldLogged = hold;
                return;
            }
            updateNoticeHoldLogged = NoticeHold.None;
            // The hold marker is cleared before this check, so a wait caused by a dialog or a mass
            // action is not logged.
            if (DialogOpen || MassActionActive) return;

            updateNoticeText.text = message;
            // A resumed message keeps its stored button state. A fresh update message gets the
            // open button, and a server notice does not.
            bool showOpen = updateNoticeResume != null ? updateNoticeResumeOpen : fromUpdate;
            updateNoticeOpen.style.display = showOpen ? DisplayStyle.Flex : DisplayStyle.None;
            updateNotice.style.display = DisplayStyle.Flex;
            updateNotice.BringToFront();
            updateNoticeResume = null;
            // Showing an update message also marks the server notice as shown, along with the
            // update itself.
            if (fromUpdate)
            {
                UpdateCheck.MarkShown();
                ServerVersionNotice.MarkShown();
            }
            if (fromServer) ServerVersionNotice.MarkShown();
            Debug.Log("Update check: showing \"" + message + "\".");
        }

        /// <summary>
        /// On touch, the disc is the target divided by 1.2272727 and rounded, while the target
        /// itself is kept; for example, a target of 54 gives a disc of 44. Off touch, the disc is
        /// always 24 and the target is CloseXTouchDesktop.
        /// </summary>
        public static (float disc, float touch) CloseXSize(bool touch, float touchTarget) =>
            touch ? (Mathf.Round(touchTarget / 1.2272727f), touchTarget)
                : (CloseXDiscDesktop, CloseXTouchDesktop);
        private (float disc, float touch) CloseXSizeNow => CloseXSize(touchActive, SizeRules.Now.Touch);
        /// <summary>
        /// Resizes a back disc and scales its icon by the disc's diameter, reduced in proportion
        /// when the touch area exceeds 44. Example: diameter 44 with touch 54 gives an icon of
        /// BackGlyphShare × 44 × 44 / 54, about BackGlyphShare × 35.9.
        /// </summary>
        private static void ResizeBackDisc(RoundButton disc, float diameter, float touch)
        {
            disc.Resize(diameter, touch);
            if (disc.Q(null, "round-icon") is { } icon) disc.ResizeIcon(icon,
                BackGlyphShare * disc.Diameter * 44f / Mathf.Max(disc.Touch, 44f));
        }

        /// <summary>
        /// The small close bubble on a menu page, panel or dialog: a round
        /// button with a drawn X. It carries the close class, so
        /// SizeCloseXs finds it again when the layout changes.
        /// </summary>
        private RoundButton CloseX(VisualElement parent, string name,
            Action close, params string[] classes)
        {
            // The round sheet is joined before the button is built, so its styles resolve.
            UseRoundSheet();
            (float disc, float touch) sizes = CloseXSizeNow;
            float disc = sizes.disc;
            float touch = sizes.touch;
            RoundButton x = new RoundButton(name, disc, () =>
            {
                Feedback.Raise(Feedback.Kind.Selection);
                close();
            }, touch) { tooltip = "Close" };
            // SizeCloseXs finds close buttons by this class, so every close button must carry it
            // to follow layout changes.
            x.AddToClassList(WayXClass);
            UiClicks.Soft(x);
            foreach (string cls in classes) x.AddToClassList(cls);
            x.SetIcon(RoomIcon(VectorIcon.Close(14f)), CloseXGlyph(x));
            // With a null parent the button is returned unattached. InsetCloseX then has no parent
            // row and leaves the margins unset.
            parent?.Add(x);
            InsetCloseX(x);
            return x;
        }

        /// <summary>
        /// The round X on a picture: clears the button's text and adds a
        /// drawn cross.
        /// </summary>
        private static void CancelCross(Button button, float across)
        {
            // The text is cleared so only the drawn cross shows. The stroke token depends on
            // Frame5.
            button.text = "";
            button.AddToClassList("cancel-cross");
            VectorIcon x = VectorIcon.Close(across);
            x.StrokeToken = Frame5 ? "disc-ink" : "text";
            x.AddToClassList("cancel-cross-mark");
            button.Add(x);
        }
        /// <summary>
        /// Icon size for a close X, using the same scaling as the back disc. With a touch area of
        /// 44 or less, the icon is just CloseXGlyphShare × Diameter.
        /// </summary>
        private static float CloseXGlyph(RoundButton x) => CloseXGlyphShare
            * x.Diameter * 44f / Mathf.Max(x.Touch, 44f);
        /// <summary>
        /// Re-sizes every close X under root to the current sizes and re-insets it. It does nothing
        /// before root exists.
        /// </summary>
        private void SizeCloseXs()
        {
            if (root == null) return;
            (float disc, float touch) = CloseXSizeNow;
            root.Query<RoundButton>(null, WayXClass).ForEach(x =>
            {
                x.Resize(disc, touch);
                if (x.Q(null, "round-icon") is { } icon) x.ResizeIcon(icon, CloseXGlyph(x));
                InsetCloseX(x);
            });
        }
        /// <summary>
        /// Only applies inside a dialog header row, where negative top and right margins of half
        /// the gap between touch area and disc let the larger hit area overhang the corner. For
        /// example, touch 54 and disc 44 give margins of -5.
        /// </summary>
        private void InsetCloseX(RoundButton x)
        {
            if (x.parent?.ClassListContains(DialogHeaderRow) != true) return;
            float by = -(x.Touch - x.Diameter) / 2f;
            x.style.marginTop = by;
            x.style.marginRight = by;
        }

        /// <summary>
        /// An explicit across wins. Otherwise touch uses the tablet or phone Frame5Layout button
        /// size, and desktop uses 48. The touch target is always 44 and the icon 20. Only touch
        /// adds the corner class.
        /// </summary>
        private RoundButton BackDisc(string name, Action back, string tooltip = "Back", float? across = null)
        {
            UseRoundSheet();
            float dp = across ?? (touchActive ? (tabletActive
                ? Frame5Layout.Tablet : Frame5Layout.Phone).Button : BackDiscDesktop);
            RoundButton disc = new RoundButton(name, dp, () =>
            {
                Feedback.Raise(Feedback.Kind.Selection);
                back();
            }, 44f) { tooltip = tooltip };
            disc.AddToClassList(WayBackClass);
            UiClicks.Soft(disc);
            disc.AddToClassList("fr5-page-back");
            if (touchActive) disc.AddToClassList(CornerClass);
            disc.SetIcon(RoomIcon(BackArrow(BackGlyph)), BackGlyph);
            return disc;
        }

        /// <summary>
        /// Where a panel's back control falls: the placed Back corner on
        /// touch, else the top right of the page.
        /// </summary>
        private Rect BackPlaceRect(float pageWidth, float discSize)
        {
            if (touchActive && fr5Places != null
                && fr5Places.TryGetValue("Back", out Rect place)) return place;
            float gap = touchActive ? Mathf.Max(16f, phSafe.Top + 6f) : DesktopBackInset;
            float edge = touchActive ? Mathf.Max(16f, phContent.Right + 6f) : DesktopBackInset;
            return new Rect(pageWidth - edge - discSize, gap, discSize, discSize);
        }
        /// <summary>
        /// Applies the same rule as BackPlaceRect through styles: anchored by right and top, with
        /// left set to Auto so the right offset decides the position. The two methods must stay in
        /// step.
        /// </summary>
        private void PlaceBack(RoundButton disc)
        {
            disc.style.position = Position.Absolute;
            if (touchActive && fr5Places != null
                && fr5Places.TryGetValue("Back", out Rect place))
            {
                Place(disc, place);
                return;
            }
            disc.style.left = StyleKeyword.Auto;
            disc.style.top = touchActive ? Mathf.Max(16f, phSafe.Top + 6f) : DesktopBackInset;
            disc.style.right = touchActive ? Mathf.Max(16f, phContent.Right + 6f) : DesktopBackInset;
        }

        /// <summary>
        /// The round controls resolve their styles from the round sheet,
        /// so it joins the root once.
        /// </summary>
        private void UseRoundSheet()
        {
            // The sheet is loaded once and cached in roundStyles, and added only when absent, so
            // repeated calls never add it twice. A missing root or resource adds nothing.
            if (root == null) return;
            roundStyles ??= Resources.Load<StyleSheet>("UI/Round");
            if (roundStyles != null && !root.styleSheets.Contains(roundStyles))
                root.styleSheets.Add(roundStyles);
        }
        /// <summary>
        /// Name of the surface the last Back call closed. Both Back methods reset it first, so it
        /// is null when nothing closed.
        /// </summary>
        public string LastClosedWayOut { get; private set; }

        /// <summary>Closes the innermost open way-out surface; true when one was closed.</summary>
        public bool CloseTopWayOut()
        {
            // Closes exactly one surface, in a fixed order of priority. Nothing closes while the
            // interface is hidden.
            LastClosedWayOut = null;
            if (uiHidden) return false;
            if (HoldMenuShown) { LastClosedWayOut = "hold-menu"; CloseHoldMenu(); }
            else if (decorColourPage != null || decorColourStrip != null)
            { LastClosedWayOut = "decor-colour"; CloseColourPage(); }
            else if (decorWallHeightStrip != null) { LastClosedWayOut = "decor-wall-height"; CloseDecorWallHeightStrip(); }
            else if (pages.Count > 0)
            {
                // The last page in the list is the innermost. Its Return callback runs after the
                // page is closed.
                TouchPage page = pages[pages.Count - 1];
                LastClosedWayOut = string.IsNullOrEmpty(page.Name) ? "page" : "page:" + page.Name;
                ClosePage(page);
                page.Return?.Invoke();
            }
            else if (GraphicsPanelShown) { LastClosedWayOut = "graphics-panel"; SetGraphicsPanel(false); }
            else if (CapturePanelShown) { LastClosedWayOut = "capture-panel"; SetCapturePanel(false); }
            else if (NewMissionShown) { LastClosedWayOut = "new-mission"; CloseNewMission(); }
            else if (PouchListShown) { LastClosedWayOut = "pouch-list"; TogglePouchList(); return true; }
            else if (GestureIntroActive) { LastClosedWayOut = "gesture-intro"; SkipGestureIntro(); return true; }
            else return false;
            // The pouch-list and gesture-intro branches return before this line, so they raise no
            // selection feedback.
            Feedback.Raise(Feedback.Kind.Selection);
            return true;
        }

        /// <summary>
        /// Closes the topmost interface surface for Back, in the Escape
        /// order: dropdown, hidden interface, context, then way out.
        /// Returns the closed surface's name, or null.
        /// </summary>
        public string CloseTopInterfaceSurfaceForBack()
        {
            // Tries surfaces in Escape order and stops at the first one it closes, returning its
            // name.
            LastClosedWayOut = null;

            // An open dropdown popup anywhere in the panel's visual tree is removed before
            // anything else.
            if (root?.panel?.visualTree.Q(null, "unity-base-dropdown") is { } dropdown)
            {
                dropdown.RemoveFromHierarchy();
                Feedback.Raise(Feedback.Kind.Selection);
                return LastClosedWayOut = "dropdown";
            }

            ShortcutContext? context = InterfaceShortcutContext();
            // A hidden interface is revealed first, except in the capture context, where Back
            // cancels the capture region instead.
            if (context != ShortcutContext.Capture && uiHidden)
            {
                SetInterfaceHidden(false);
                return LastClosedWayOut = "hidden-interface";
            }

            if (context != null)
            {
                switch (context.Value)
                {
                    case ShortcutContext.Capture:
                        CancelRegion();
                        return LastClosedWayOut = "capture";
                    case ShortcutContext.TimelapseOverlay:
                        TimelapseListBack();
                        return LastClosedWayOut = "timelapse";
                    case ShortcutContext.DevMenu:
                        CloseDevMenus();
                        return LastClosedWayOut = "dev-menu";
                    case ShortcutContext.FilterMenu:
                        CloseFilterMenu();
                        return LastClosedWayOut = "filter-menu";
                    case ShortcutContext.SeedBankHistory:
                        CloseAccessionHistory();
                        return LastClosedWayOut = "seed-bank-history";
                    case ShortcutContext.Dialog:
                        // A teach card takes Back before the top dialog does.
                        if (HandleTeachBack()) return LastClosedWayOut = "teach-card";
                        Dialog surface = dialogs.Count > 0 ? dialogs[dialogs.Count - 1] : null;
                        // Names the dialog by its surface id, then by its box name, then simply
                        // "dialog"; for example, a box named "welcome-dialog" gives
                        // "dialog:welcome-dialog".
                        string surfaceName = !string.IsNullOrEmpty(surface?.Surface?.Id)
                            ? "dialog:" + surface.Surface.Id
                            : !string.IsNullOrEmpty(surface?.Box?.name)
                                ? "dialog:" + surface.Box.name
                                : "dialog";
                        // BlockEscape is read before CloseTopDialog runs, and when set the
                        // returned name gets " (blocked)".
                        bool blocked = surface?.BlockEscape == true;
                        CloseTopDialog();
                        return LastClosedWayOut = blocked
                            ? surfaceName + " (blocked)"
                            : surfaceName;
                }
            }

            // When no context surface was closed, this falls back to the way-out surfaces.
            return CloseTopWayOut() ? LastClosedWayOut ?? "way-out" : null;
        }

        /// <summary>Boolean façade for callers that only need whether Back did something.</summary>
        public bool CloseTopInterfaceForBack() => CloseTopInterfaceSurfaceForBack() != null;

        /// <summary>
        /// Builds a sky row and a month row and registers their cells and note for
        /// RefreshWeatherChoices. The prefix sets element names, and "frame" adds a Weather label
        /// and frame label classes.
        /// </summary>
        private VisualElement BuildWeatherRows(VisualElement parent, string prefix,
            string rowClass, params string[] cellClasses)
        {
            VisualElement section = Box(parent, "weather-section");
            VisualElement rows = Box(section, "weather-rows");
            VisualElement row = Box(rows, rowClass, "weather-row");
            row.name = prefix + "-weather";
            bool frame = prefix == "frame";
            if (frame) Text(row, "Weather", "fr-graphics-label", "w6");
            VisualElement cells = Box(row, "weather-cells");
            foreach ((SiteSeasons.SkyChoice choice, string word, string tip) in SkyChoices)
            {
                Button cell = Btn(cells, word, () => ChooseSky(choice), cellClasses);
                cell.name = prefix + "-weather-" + word.ToLowerInvariant();
                cell.tooltip = tip;
                skyCells.Add((cell, choice));
            }

            VisualElement monthRow = Box(rows, rowClass, "weather-row", "weather-months");
            monthRow.name = prefix + "-month";
            Text(monthRow, "Month", frame ? "fr-graphics-label" : "dev-label",
                frame ? "w6" : "weather-month-label");
            VisualElement monthCells = Box(monthRow, "weather-month-cells");
            // The World cell carries a null month, which ChooseMonth passes on as the choice.
            AddMonthCell(monthCells, prefix, "World", null, "The world's month",
                "weather-month-world", cellClasses);
            VisualElement sequence = Box(monthCells, "weather-cells", "weather-month-grid");
            // Each month cell shows the first three letters of MonthWords[month - 1], so every
            // entry needs at least three characters. Month 1 reads from MonthWords[0].
            for (int month = 1; month <= 12; month++)
                AddMonthCell(sequence, prefix,
                    Torlavex.Play.Calendar.MonthWords[month - 1].Substring(0, 3),
                    month, "This month's sun, stars and weather · this computer only",
                    "weather-month-cell", cellClasses);

            // The note starts hidden. RefreshWeatherChoices swaps it with the rows when seasons
            // are not live.
            Label note = Text(section, "No weather here.",
                "graphics-note", "weather-note", "hidden");
            weatherSections.Add((rows, note));
            return section;
        }

        private void AddMonthCell(VisualElement parent, string prefix, string word,
            int? month, string tip, string cellClass, string[] cellClasses)
        {
            // The cell is named from the lower-cased word, for example prefix "frame" with word
            // "World" gives "frame-month-world". It is recorded with its month for highlighting.
            Button cell = Btn(parent, word, () => ChooseMonth(month), cellClasses);
            cell.AddToClassList(cellClass);
            cell.name = prefix + "-month-" + word.ToLowerInvariant();
            cell.tooltip = tip;
            monthCells.Add((cell, month));
        }

        /// <summary>
        /// Haptic feedback only on touch. With no Seasons the choice is dropped, but the highlights
        /// are still refreshed and dirty is set.
        /// </summary>
        private void ChooseSky(SiteSeasons.SkyChoice choice)
        {
            if (touchActive) Feedback.Raise(Feedback.Kind.ToolChanged);
            bootstrap.Seasons?.ChooseWeather(choice);
            RefreshWeatherChoices();
            dirty = true;
        }

        private void ChooseMonth(int? month)
        {
            if (touchActive) Feedback.Raise(Feedback.Kind.ToolChanged);
            bootstrap.Seasons?.ChooseMonth(month);
            RefreshWeatherChoices();
            dirty = true;
        }

        /// <summary>
        /// Shows the rows only while seasons are live, and the note otherwise. A cell is "on" when
        /// its value equals the current choice; a null MonthChoice matches the World cell, since
        /// two null int? values compare equal.
        /// </summary>
        private void RefreshWeatherChoices()
        {
            SiteSeasons seasons = bootstrap?.Seasons;
            bool siteDay = seasons != null && seasons.Live;
            foreach ((VisualElement rows, Label note) in weatherSections)
            {
                Show(rows, siteDay);
                Show(note, !siteDay);
            }

            foreach ((Button cell, SiteSeasons.SkyChoice choice) in skyCells)
                cell.EnableInClassList("on", siteDay && seasons.WeatherChoice == choice);
            foreach ((Button cell, int? month) in monthCells)
                cell.EnableInClassList("on", siteDay && seasons.MonthChoice == month);
        }
    }
}
