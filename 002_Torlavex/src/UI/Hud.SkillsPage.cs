/*
 * Tracks one skill tree source's level, experience and free points and paints them into the menu
 * entry, the corner cell and a modal skill page. Binding a source through SkillSource subscribes
 * SkillsChanged to its Changed event and records its starting level. Each later change compares
 * the new level with that record to choose between the tutorial aside and a level-up toast, then
 * repaints. The page is built once, on the first OpenSkills, as a surface and dialog repainted
 * through RefreshSkills, and SkillsClosed clears what belongs to a single visit. Static and
 * instance sizing helpers turn the size set and the touch, phone and tablet flags into side width,
 * portrait size and corner reserve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using Torlavex.UI.TechTree;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem.UI;
using UnityEngine.EventSystems;

namespace Torlavex.UI {
    public sealed partial class Hud : MonoBehaviour, IFieldProjector {
        public ISkillTreeSource SkillSource {
            get {
                // Reading with nothing bound installs a ProgressionSkillSource through the setter,
                // so subscription and level recording work the same way as an explicit assignment.
                if (skillSource == null) SkillSource = new ProgressionSkillSource();
                return skillSource;
            }
            set {
                if (skillSource != null) skillSource.Changed -= SkillsChanged;
                // The outgoing source is disposed only when it is a different object, so assigning
                // the bound source again re-subscribes it without disposing it.
                if (skillSource is IDisposable d && !ReferenceEquals(skillSource, value)) d.Dispose();
                skillSource = value;
                // Nulling skSignature goes with every change that must repaint the page, as the
                // palette and picture handlers also do.
                skSignature = null;
                // Level-up detection is this SOURCE's story. The last remembered
                // level describes the OUTGOING source, so a new source begins the
                // count where it actually is.
                if (skillSource != null) skillSource.Changed += SkillsChanged;
                skLastLevel = RecordLevel(skillSource);
                // This paint never celebrates: skLastLevel was just recorded from this same
                // source, so the new level cannot exceed it.
                SkillsChanged();
            }
        }

        /// <summary>
        /// Unlike assigning null, this disposes without checking identity and neither records a
        /// level nor repaints; the next read of SkillSource builds a fresh progression source.
        /// </summary>
        void UnbindSkillSource() {
            if (skillSource == null) return;
            skillSource.Changed -= SkillsChanged;
            (skillSource as IDisposable)?.Dispose();
            skillSource = null;
        }

        // The Resources skill tree as a local source. Absent or invalid data yields
        // an explicit empty source carrying the reason.
        public static LocalSkillTreeSource LocalSkillSource() {
            // The asset is loaded on every call. Only a FormatException from parsing is turned
            // into an empty source with a reason; any other exception propagates to the caller.
            var asset = Resources.Load<TextAsset>("Gameplay/skill-tree-default");
            if (asset == null) return new LocalSkillTreeSource(null,
                "the build has no default skill tree");
            try {
                return new LocalSkillTreeSource(SkillTreeDefinition.Parse(asset.text));
            } catch (FormatException x) {
                return new LocalSkillTreeSource(null, x.Message);
            }
        }

        // The remembered level, read off the source as it stands. No source is -1;
        // a progression source outside a Play session is remembered as zero.
        static int RecordLevel(ISkillTreeSource source) =>
            source == null ? -1
            : !(source is ProgressionSkillSource) || ProgressionState.Current != null
                ? source.Progress?.Level ?? -1
                : 0;

        /// <summary>
        /// Runs on every Changed event of the bound source and once on each bind.
        /// </summary>
        void SkillsChanged() {
            var source = skillSource;
            if (source == null) return;
            var remote = source;
            var progress = remote.Progress;
            if (progress != null) {
                // Pending skills the source now owns are reported and dropped; the rest stay
                // pending and keep painting as owned through ShownProgress.
                foreach (string id in skPending) if (progress.Owned.Contains(id)) NoteSkillLearned(id);
                skPending.RemoveWhere(progress.Owned.Contains);
                // A previous level of 0 or -1 never celebrates, so the first reading in a session
                // stays quiet. Last 3, now 4 celebrates; a jump from 3 to 5 celebrates once, at
                // level 5.
                bool grew = skLastLevel > 0 && progress.Level > skLastLevel;
                // The celebration belongs to skills that are real here: an enabled
                // source, or a player inside the skills tutorial.
                if (grew && (remote.Enabled || SkillsTutorialPerson)) {
                    // Either the tutorial aside starts, or the level-up notice shows.
                    bool aside = TutorialSkills.AsideStarts(TutorialNow != null, remote.Enabled,
                        skLastLevel, progress.Level, progress.Owned, SkillsAsideMemory.Ended(SkillsAsidePlayer));
                    // When coachHidden is set, an aside that would start gives way to the toast.
                    // The toast counts free points only if the page can open, and shows 0
                    // otherwise.
                    if (aside && !coachHidden) StartSkillsAside(progress.Level);
                    else Toast?.ShowInfo(SkillRules.LevelUpToast(progress.Level, SkillsPageOpens(source) ? progress.PointsFree : 0));
                    // The fraction is how far into the new level the player already is, 0 when the
                    // source has no tree.
                    LandLevelUp(progress.Level, remote.Tree == null ? 0f
                        : SkillRules.LevelFraction(remote.Tree, progress));
                    // The ring animates only while the page is open and the ring is on screen.
                    if (SkillsOpen && skRingShown) skRing?.LevelUp(progress.Level,
                        remote.Tree == null ? 0f : SkillRules.LevelFraction(remote.Tree, progress));
                    // The sound plays only on touch layouts.
                    if (touchActive) Tones.Ding();
                    // Both entries pulse; the class is removed 900 ms later so it can be added
                    // again on the next level-up. Entries not built yet are skipped.
                    foreach (var entry in new[] { landSkills, frSkills })
                        if (entry != null) {
                            entry.AddToClassList("skills-pulse");
                            entry.schedule.Execute(() => entry.RemoveFromClassList("skills-pulse")).StartingIn(900);
                        }
                }
                // Recorded after the celebration, so the next change is measured against this
                // level.
                skLastLevel = RecordLevel(remote);
                // The aside ends the moment a tutorial skill is owned.
                if (SkillsAsideActive && progress.Owned.Any(Progression.TutorialNode))
                    EndSkillsAside("a skill learned");
            }
            // The entries repaint even when the source has no progress; the page repaints only
            // while open.
            RefreshSkillsEntries();
            if (SkillsOpen) RefreshSkills();
        }

        void BuildSkillsCell(VisualElement tools) {
            // A press raises tool feedback and toggles the player's page, never the Dev tree.
            frSkills = Btn(tools, "", () => { Feedback.Raise(Feedback.Kind.ToolChanged); ToggleSkills(false); },
                "fr-cell", "fr-paper", "fr-skills");
            frSkills.name = "frame-skills";
            var words = Box(frSkills, "fr-skills-words");
            Text(words, "Skills", "fr-label", "fr-paper-label", "w5");
            skCellLevel = Text(words, "Level 1", "fr-skills-level", "w6");
            // The free points as a count beside a leaf, not a button.
            skCellPoints = Box(frSkills, "fr-skills-points", "hidden");
            // Ignoring picks on the points and their count lets taps fall through to the cell's
            // button.
            skCellPoints.pickingMode = PickingMode.Ignore;
            skCellPoints.Add(LeafIcon(11f));
            skCellCount = Text(skCellPoints, "", "fr-skills-count", "w7", "tabular");
            skCellCount.pickingMode = PickingMode.Ignore;
            // The fill sits inside an xp track; RefreshSkillsEntries sets its width as a
            // percentage.
            skCellXp = Box(Box(frSkills, "fr-skills-xp"), "fr-skills-xp-fill");
        }

        // Paints the single Skills entry in the main menu and the HUD cell.
        void RefreshSkillsEntries() {
            // DogCount is cached in skDogCount, so only a change in it repaints the open page.
            int dogs = DogCount();
            if (dogs != skDogCount) {
                skDogCount = dogs;
                if (SkillsOpen) RefreshSkills();
            }
            // Uses the getter, so painting binds a progression source if none is bound.
            var source = SkillSource;
            var progress = source.Progress;
            var tree = source.Tree;
            float xp = tree == null ? 0f : SkillRules.LevelFraction(tree, progress);
            bool openable = SkillsPageOpens(source);
            bool tutorialPresence = openable || SkillsTutorialPerson;
            // Example: a tutorial player whose page cannot open yet, at level 2 with 3 free
            // points, gets a visible badge at level 2 with no points mark, because that mark needs
            // an openable page.
            var badge = new SkillsBadge(tutorialPresence && progress != null,
                progress != null ? progress.Level : 0,
                openable && progress != null && progress.PointsFree > 0);
            // Listeners hear only real changes, because the badge is compared by value with the
            // last one.
            if (!badge.Equals(SkillsBadgeNow)) {
                SkillsBadgeNow = badge;
                SkillsBadgeChanged?.Invoke(badge);
            }
            RefreshLandPlayer(tutorialPresence, openable, tree, progress, xp);
            // The menu is painted before this return, so it works even before the corner cell is
            // built.
            if (frSkills == null) return;
            // The round Frame 5 cell turns off when it leads nowhere.
            if (Frame5) frSkills.EnableInClassList("fr5-disc-off", !tutorialPresence);
            if (Frame5) RefreshFrame5Person(tutorialPresence, openable, progress, xp);
            else Show(frSkills, openable && skCellRoom);
            skCellLevel.text = $"Level {progress.Level}";
            skCellCount.text = $"{progress.PointsFree}";
            Show(skCellPoints, progress.PointsFree > 0);
            // An xp of 0.25 fills 25% of the track.
            skCellXp.style.width = Length.Percent(xp * 100f);
        }

        bool SkillsTutorialPerson => TutorialNow != null && ProgressionState.Current != null;

        /// <summary>
        /// With no progress the tutorial rule is asked about level 0.
        /// </summary>
        bool SkillsPageOpens(ISkillTreeSource source) =>
            TutorialSkills.PageOpens(source.Enabled, TutorialNow != null, source.Progress?.Level ?? 0);

        /// <summary>
        /// The Dev tree never counts as the tutorial page.
        /// </summary>
        bool SkillsTutorialPage => !skDev && TutorialNow != null;

        /// <summary>
        /// Outside Dev, coming-later and unearned nodes are dark; the tutorial rule is always
        /// consulted, and in Dev it is the only rule, with the tutorial flag off.
        /// </summary>
        bool SkillDark(SkillTreeDefinition tree, SkillNode node) =>
            !skDev && (node != null && node.ComingLater || SkillUnearned(node))
            || TutorialSkills.Dark(tree, node, SkillsTutorialPage);

        // A skill that is earned through play stays dark until the source owns it.
        bool SkillUnearned(SkillNode node) {
            // Only nodes that Progression.EarnedBy names are held back; a null node is never dark
            // for this reason.
            if (node == null || Progression.EarnedBy(node.Id) == null) return false;
            var source = SkillSource;
            if (source == null) return true;
            // A source without progress counts as not owning the node, so it stays dark.
            return source.Progress?.Owned.Contains(node.Id) != true;
        }

        void PressFrame5Skills() {
            // In a tutorial with the page not on offer, the press is ignored before any feedback
            // is raised.
            if (TutorialNow != null && !SkillsPageOpens(SkillSource)) return;
            Feedback.Raise(Feedback.Kind.ToolChanged);
            // A disc marked off explains itself with a toast instead of opening the page.
            if (frSkills.ClassListContains("fr5-disc-off")) {
                Toast.Show("Skills: not part of this world", 4f, null);
                return;
            }
            ToggleSkills(false);
        }

        void OpenSkillsForCapture() {
            // Captures open the page through the same path a player's press takes: the Frame 5
            // disc, or the cell only when it is displayed.
            if (frSkills == null) return;
            if (Frame5) {
                PressFrame5Skills();
                return;
            }
            if (Displayed(frSkills)) ToggleSkills(false);
        }

        public void ToggleSkills(bool dev) {
            // In a Play tutorial the page opens only when skills are on offer.
            if (!dev && TutorialNow != null && !SkillsOpen && !SkillsPageOpens(SkillSource)) return;
            // The same frame reaching here twice is one gesture: only the first runs.
            if (skToggleFrame == Time.frameCount) return;
            skToggleFrame = Time.frameCount;
            // Pressing for the mode already open closes the page; pressing for the other mode
            // switches trees without closing.
            if (SkillsOpen && skDev == dev) { CloseDialog(skDialog); return; }
            OpenSkills(dev);
        }

        public void OpenSkills(bool dev) {
            // The surface is made once and kept; its Close callback closes the dialog only while
            // it is open.
            skSurface ??= new Surface { Id = "skills-page", Kind = SurfaceKind.Page,
                Scope = SurfaceScope.Site, Attach = SurfaceAttach.Screen,
                Layer = SurfaceLayer.Dialog, Modality = SurfaceModality.Modal, Owner = this,
                Close = () => { if (SkillsOpen) CloseDialog(skDialog); } };
            // Surfaces may refuse the page, and then nothing opens. An already open page skips
            // this, so a mode switch asks for no second surface.
            if (!SkillsOpen && !Surfaces.Open(skSurface)) return;
            // Built after the surface exists, because the dialog keeps a reference to skSurface.
            if (skDialog == null) BuildSkillsPage();
            skSurface.Element = skBox;
            // Flipping between the Dev tree and my skills is a fresh look at a
            // different tree: drop the old status line and the undo history.
            if (skDev != dev) {
                skMessage = null;
                skUndoStack.Clear();
                skStatusLine = null;
            }
            skDev = dev;
            // The remembered branch, if none is chosen yet.
            if (skBranch == null && DevicePrefs.HasKey(SkillsBranchKey))
                skBranch = DevicePrefs.GetString(SkillsBranchKey, "");
            // A Play tutorial opens where it teaches: the first planting corner.
            if (!dev && TutorialNow != null) {
                var sourceTree = SkillSource.Tree;
                // With the aside running, the page jumps to the planting corner and selects it.
                // Otherwise it moves to that branch only when no branch is chosen or the chosen
                // one is dark.
                if (sourceTree != null && sourceTree.ById.TryGetValue("planting-quick-1", out var corner)) {
                    if (SkillsAsideActive) {
                        SkillsAsidePageOpened();
                        skBranch = corner.Branch;
                        skSelected = corner.Id;
                    } else if (skBranch == null || TutorialSkills.BranchDark(sourceTree, skBranch, true))
                        skBranch = corner.Branch;
                }
            }
            // Already on screen? Opening again would reset the scroll; refreshing is
            // still the point, since the dev flag may just have changed the tree.
            if (!SkillsOpen)
                OpenDialog(skDialog, Here);
            // Forces a full repaint, since the tree or the dev flag may differ from the last
            // paint.
            skSignature = null;
            RefreshSkills();
        }

        void SkillsClosed() {
            // Runs as the dialog's OnClose: the surface is released first, then the aside ends if
            // it was waiting on the page.
            Surfaces.Closed(skSurface);
            ToolGlowSkillsClosed();
            if (skillsAside == SkillsAsideState.Page) EndSkillsAside("the page closed");
            SkillHoldCancel(); // a hold cannot outlive the page it was holding on
            skSelected = null;
            skScrolledFor = null;
            skScrolledTo = null; // the remembered place follows the page in and out
            skMessage = null;
            skUndoStack.Clear();
            skStatusLine = null;
            skRing?.RemoveFromHierarchy();
            skRing = null;
            skRingShown = false;
            // Without touch, focus goes back to the menu entry that opened the page.
            if (!touchActive && landSkills != null && Displayed(landSkills)) ReturnFocus(landSkills);
        }

        void SetSkillsBranch(string id) {
            // A null or unchanged branch keeps the current selection; a real change clears
            // selection and message and is remembered on the device.
            if (id == null || id == skBranch) return;
            skBranch = id;
            skSelected = null;
            skMessage = null;
            DevicePrefs.SetString(SkillsBranchKey, id);
        }

        // The skill-tree page, built once and repainted (RefreshSkills) whenever the
        // source changes. It hangs on the same open/close as every other dialog.
        void BuildSkillsPage() {
            // The stylesheet is loaded once and cached; without it the page is built unstyled.
            skStyles ??= Resources.Load<StyleSheet>("UI/Skills");
            skBox = Box(null, "tt-page");
            if (skStyles != null) skBox.styleSheets.Add(skStyles);
            skDialog = new Dialog { Box = skBox, Backdrop = "backdrop-help", Refresh = RefreshSkills,
                Tick = SkillsTick, OnClose = SkillsClosed, Surface = skSurface };
            // The flag keeps these handlers from being subscribed more than once; they are never
            // removed.
            if (!skPaletteHooked) { skPaletteHooked = true;
                // Only the page on top of the dialog stack repaints.
                UiPalette.Changed += () => {
                    skSignature = null;
                    if (dialogs.Count > 0 && dialogs[dialogs.Count - 1] == skDialog) RefreshSkills();
                };
                // A new account picture recomposes the page's portrait.
                PlayerPicture.Changed += () => {
                    skSignature = null;
                    if (dialogs.Count > 0 && dialogs[dialogs.Count - 1] == skDialog) RefreshSkills();
                };
            }
            // Left: level, portrait and points, the Dev corner, then the branch list.
            skSide = Box(skBox, "tt-side");
            skSide.name = "skills-side";
            skProfile = Box(skSide, "tt-profile");
            skProfile.name = "skills-profile";
            skPortrait = Box(skProfile, "tt-portrait"); // the picture fills; CSS centres the level
            skLevelText = Text(skPortrait, "Level 1", "tt-level-text", "w7");
            skLevelText.name = "skills-level";
            skXpText = Text(skProfile, "", "tt-xp-text");
            skXpText.name = "skills-xp";
            // BuildTallies returns the value labels and hands back the tallies' container through
            // the out parameter.
            skTallyValues = BuildTallies(skProfile, "skills-tallies", "tt-tallies", out skTallies);
            // Points free: the leaf beside its count.
            skPoints = Box(skProfile, "tt-points");
            skPoints.name = "skills-points";
            skPoints.Add(LeafIcon(20f));
            skPointsText = Text(skPoints, "", "tt-points-text", "w7");
            skPointsText.name = "skills-points-text";
            // Switches between the account picture and the generated one.
            skPicture = Btn(skProfile, "", () => {
                Feedback.Raise(Feedback.Kind.ToolChanged);
                PlayerPicture.UseAccount = !PlayerPicture.UseAccount;
            }, "tt-tool", "tt-picture");
            skPicture.name = "skills-picture";
            // Once the button's width is known the picture is fitted to it.
            skPicture.RegisterCallback<GeometryChangedEvent>(_ => HoldPictureWidth());

            // The Dev-only corner for editing the tree.
            skDevTools = Box(skSide, "tt-dev-tools");
            skEyebrow = Text(skDevTools, "DEV", "tt-eyebrow", "w8");
            skTitle = Text(skDevTools, "Dev tree", "tt-title", "w7");
            skTitle.name = "skills-title";
            // Dependencies are enforced until the Dev toggle is switched off.
            skEnforce = new Toggle("Enforce dependencies") { value = true };
            skEnforce.AddToClassList("tt-enforce");
            skEnforce.RegisterValueChangedCallback(e => SetEnforce(e.newValue));
            skDevTools.Add(skEnforce);
            var devButtons = Box(skDevTools, "tt-dev-row");
            skAllOn = Btn(devButtons, "All on", () => DevSetAll(true), "tt-tool");
            skAllOff = Btn(devButtons, "All off", () => DevSetAll(false), "tt-tool");
            skUndo = Btn(devButtons, "Undo", DevUndo, "tt-tool", "tt-undo");
            skUseMine = Btn(skDevTools, "Back to my own skills", UseMyTree, "tt-tool");
            skConfigName = Text(skDevTools, "", "tt-config");
            Box(skSide, "tt-rule");
            // The branch list scrolls vertically with its own scrollers hidden;
            // .tt-more paints the scroll cue instead.
            skSelectorScroll = new ScrollView(ScrollViewMode.Vertical) {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                // One finger slides the list.
                touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped,
            };
            skSelectorScroll.AddToClassList("tt-branches");
            skSide.Add(skSelectorScroll);
            skSelector = Box(skSelectorScroll.contentContainer, "tt-selector");
            skMore = Box(skSide, "tt-more");
            skMore.name = "skills-more";
            skMore.pickingMode = PickingMode.Ignore;
            // DrawBranchesMore paints the cue, and UpdateBranchesMore keeps it in step.
            skMore.generateVisualContent += DrawBranchesMore;
            // The cue follows the scroll position and any change of size.
            skSelectorScroll.verticalScroller.valueChanged += _ => UpdateBranchesMore();
            skSelectorScroll.RegisterCallback<GeometryChangedEvent>(_ => UpdateBranchesMore());
            skSelector.RegisterCallback<GeometryChangedEvent>(_ => UpdateBranchesMore());

            // Right: the banner, the status line, then the tree and the node's facts.
            skMain = Box(skBox, "tt-main");
            // The Dev-only notice across the top of the page.
            skBanner = Box(skMain, "tt-banner", "hidden");
            skBannerText = Text(skBanner, "", "tt-banner-text");
            skBannerButton = Btn(skBanner, "Back to my own skills", UseMyTree, "tt-tool", "hidden");
            skStatus = Box(skMain, "tt-status", "hidden");
            skStatusText = Text(skStatus, "", "tt-status-text");
            skTreeArea = Box(skMain, "tt-tree-area");
            skTreeArea.name = "skills-tree-area";
            skTreeScroll = new ScrollView(ScrollViewMode.VerticalAndHorizontal) {
                horizontalScrollerVisibility = ScrollerVisibility.Auto,
                verticalScrollerVisibility = ScrollerVisibility.Auto,
                // One finger scrolls, and a drag passes through a node to the canvas.
                touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped,
                mouseWheelScrollSize = PhotoWordsProbeSize,
            };
            skTreeScroll.AddToClassList("tt-tree");
            skTreeArea.Add(skTreeScroll);
            // The canvas holds the nodes and the wires; the scroll view's content container gives
            // it both scroll axes.
            skCanvas = Box(skTreeScroll.contentContainer, "tt-canvas", "pickable");
            // The wires, drawn behind the nodes; pickingMode Ignore lets every click
            // reach the nodes laid above them.
            skLines = new VisualElement { pickingMode = PickingMode.Ignore };
            skLines.AddToClassList("tt-lines");
            skLines.generateVisualContent += DrawSkillLines;
            skCanvas.Add(skLines);
            // The node's own facts, inside the tree area.
            skInfo = Box(skTreeArea, "tt-info");
            skInfo.name = "skills-info";
            skDetails = new ScrollView(ScrollViewMode.Vertical) {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped,
            };
            skDetails.AddToClassList("tt-details");
            skInfo.Add(skDetails);
            skDetailsBody = Box(skDetails.contentContainer, "tt-details-body");
            skInfoButton = Box(skInfo, "tt-info-button");

            // Labels used only to measure text widths.
            skMeasure = MeasureLabel("tt-text");
            skMeasureName = MeasureLabel("tt-name");
            // A resize of the page or the tree repaints it.
            skBox.RegisterCallback<GeometryChangedEvent>(_ => {
                if (SkillsOpen) RefreshSkills();
            });
            skTreeScroll.RegisterCallback<GeometryChangedEvent>(_ => {
                if (SkillsOpen) RefreshSkills();
            });
        }

        SkillProgress ShownProgress(SkillTreeDefinition tree, SkillProgress p) {
            // A capture with a fake dog owner shows the dog skill as owned.
            if (dgCaptureFake && tree != null && tree.ById.ContainsKey("animals-dog-owner")
                    && !p.Owned.Contains("animals-dog-owner")) {
                // Cloned so the source's own progress is never changed by what the page shows.
                p = p.Clone();
                p.Owned.Add("animals-dog-owner");
            }
            // Pending skills paint as owned, their cost taken off the free points.
            if (skPending.Count == 0 || tree == null) return p;
            // Example: 3 free points and a pending node costing 2 show 1 free with the node owned.
            // Ids already owned or missing from the tree cost nothing, because Add or the lookup
            // fails.
            var shown = p.Clone();
            foreach (string id in skPending)
                if (tree.ById.TryGetValue(id, out var node) && shown.Owned.Add(id))
                    shown.PointsFree -= node.Cost;
            return shown;
        }

        /// <summary>
        /// The Dev set is a copy of DevNodes when present; otherwise the owned set from SkillRules.
        /// </summary>
        HashSet<string> DevSet(SkillTreeDefinition tree, SkillProgress p) =>
            p.DevNodes != null ? new HashSet<string>(p.DevNodes) : SkillRules.OwnSet(tree, p);

        // The page's proportions on a tablet.
        static SkillsSizes SkillsTabletSizes(float wide, float plate, float boxHeight) => new(
            84f + 2f * plate,
            120f * wide, 156f * wide,
            9f, 15f, 4f,
            12.5f, 7f, 16f * wide,
            30f, 344f * wide, boxHeight,
            TeachLeastTouch * wide, 300f * wide,
            32f, plate);

        /// <summary>
        /// Phone wins over tablet when both flags are set.
        /// </summary>
        SkillsSizes SizesFor(bool phone, bool tablet) => !phone
            ? tablet ? SkTabletSizes : SkDesktopSizes
            : SkPhoneSizes;

        /// <summary>
        /// Falls back to 1 until the page is attached to a panel.
        /// </summary>
        float PixelsPerPoint => skBox?.panel?.scaledPixelsPerPoint ?? 1f;

        // The side column's width: what the columns, padding and scrollbar leave,
        // clamped to the size set's range and floored to whole points.
        static float SkillsSideWidth(SkillsSizes sizes, float usableWidth, int columns,
            float pad, float bar) {
            // Example: 3 columns with TileMax 100 and Gap 10, pad 16 and bar 8 take 370; a usable
            // width of 600 leaves 230, which is clamped to SideMin..SideMax and floored.
            float owned = columns * (sizes.TileMax + sizes.Gap) + 2 * pad + bar;
            return Mathf.Floor(Mathf.Clamp(
                usableWidth - owned, sizes.SideMin, sizes.SideMax));
        }

        /// <summary>
        /// TurnDisc is asked with the flag inverted: true on tablet or desktop, false on phone.
        /// </summary>
        static float SkillsLargeIcon(bool phone) => Frame5Layout.TurnDisc(!phone);

        // How tall the profile portrait is: a third of the usable height less a gap,
        // clamped and rounded to whole pixels so the circle never draws as an ellipse.
        float SkillsPortraitSize(float usableHeight, bool phone)
        {
            // Without touch, a usable height of 600 gives 200 - 66 = 134, which clamps to 84.
            if (!touchActive) return Mathf.Round(Mathf.Clamp(
                usableHeight / 3f - 66f, 68f, 84f));
            float large = SkillsLargeIcon(phone);
            // On touch the range is 0.9 to 1.25 times the large disc for this device.
            return Mathf.Round(Mathf.Clamp(
                usableHeight / 3f - 66f, 0.9f * large, 1.25f * large));
        }

        // How far the area's right edge reaches into the corner's Back disc.
        float SkillsCornerReserve(float pageWidth, float areaRight) {
            // On touch, the Back disc's recorded left edge is used when Frame 5 has placed it;
            // otherwise it is estimated as page width less a 16 margin and the disc width.
            float left = touchActive && fr5Places != null && fr5Places.TryGetValue("Back", out var back)
                ? back.xMin
                : pageWidth - 16f - SkillsBackDisc;
            // The reserve is the overlap with an 8 gap, never negative: page 1000 without touch
            // puts the disc at 936, so an area ending at 940 gives up 12.
            return Mathf.Max(0f, areaRight - (left - 8f));
        }

        // The disc's width: smaller on touch layouts, 48 otherwise.
        float SkillsBackDisc => touchActive
            ? (tabletActive ? Frame5Layout.Tablet : Frame5Layout.Phone).Button
            : 48f;

        // The skill to select in the current branch.
        string DefaultSkill(SkillTreeDefinition tree, SkillProgress p) {
            // In Dev, nodes sort by level first; otherwise coming-later nodes go to the end. Level
            // and then column break ties.
            var branch = tree.InBranch(skBranch)
                .OrderBy(n => skDev ? n.Y : n.ComingLater ? 1 : 0)
                .ThenBy(n => n.Y).ThenBy(n => n.X).ToList();
            // An empty branch selects nothing.
            if (branch.Count == 0) return null;

            // A Play tutorial's page opens on the skill its aside teaches.
            if (SkillsTutorialPage
                && branch.Any(n => n.Id == "planting-quick-1") && SkillsAsideActive)
                return "planting-quick-1";

            // 1. Something you can act on: a skill in reach, first with points to
            //    spend, then one short of points.
            var available = new[] { SkillState.CanUnlock, SkillState.ShortOfPoints };
            // With no progress nothing matches, and the branch's
            // first node is chosen.
            if (SkillsTutorialPage)
                foreach (var want in available) {
                    var hit = branch.FirstOrDefault(n => p != null && SkillRules.State(tree, p, n) == want);
                    if (hit != null) return hit.Id;
                }
            if (!skDev)
                foreach (var want in available) {
                    var hit = branch.FirstOrDefault(n => p != null && SkillRules.State(tree, p, n) == want);
                    if (hit != null) return hit.Id;
                }
            // 2. Otherwise the branch's first node.
            return SkillLayout.FirstOf(branch).Id;
        }
    }
}
