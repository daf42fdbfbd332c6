/*
 * Builds and drives the field overlay's modal questions, its registered surfaces, its running
 * totals and the per-cell tend view. Each question builds a parentless glass box with buttons
 * whose handlers either submit to the controller or call back to the caller, then hands it to
 * OpenDialog with a scope; every close goes through CloseDialog. RegisterSurfaces tells the shared
 * Surfaces registry about each menu, bar, notice and page this overlay owns, with Wanted
 * predicates and SetShown callbacks that PlaceSurfaces later feeds from Surfaces.Shows. The tend
 * view hooks into FieldHooks only when that flag is set, builds a marker layer and a desktop tool
 * row, and caches a cell's targets keyed by world, cell and whole second of step time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.World;
using static Torlavex.Play.GameText;

namespace Torlavex.UI
{
    public sealed partial class Hud
    {
        // ---- starting map --------------------------------------------------------------

        void OpenStartMapDialog(IReadOnlyList<SiteData.StartMap> maps)
        {
            // Built with a null parent, so nothing here puts it in the tree; the Dialog record
            // carries it to OpenDialog.
            var box = Box(null, "help-dialog", "glass", "start-map-dialog");
            Text(box, "Choose a starting map", "dialog-title", "w7");
            var body = DialogBody(box);
            Text(body, "Choose a map. You can change it until your first edit.", "dialog-text", "clear-dialog-text");
            // OnClose clears startMapDialog, so the field never points at a closed dialog,
            // whichever button closed it.
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-help", OnClose = () => startMapDialog = null };
            startMapDialog = dialog;
            var list = Box(body, "start-map-list");
            Button first = null;
            // One row per map, in the given order; with an empty list the dialog shows only its
            // text and "Not now", and Focus stays null.
            foreach (var map in maps)
            {
                // Each pick handler captures its own id, so every button submits its own map.
                var id = map.id;
                var row = Box(list, "start-map-row");
                var pick = Btn(row, map.label, () =>
                {
                    // The submit comes before the close, and a failed submit still closes the
                    // dialog; the failure reaches the player through ReportProblem instead.
                    ChooseStartMap(id);
                    CloseDialog(dialog);
                }, "clear-dialog-button", "clear-dialog-confirm", "start-map-" + id);
                pick.tooltip = Tips.StartMap(map.label);
                // The first map's button receives the initial focus.
                if (first == null) first = pick;
                // N0 groups digits with the current culture's separator, so a treeCount of 12345
                // appends " 12,345 trees planted at their stages." in such a culture; zero or
                // below appends nothing.
                var trees = map.treeCount > 0
                    ? string.Format(" {0:N0} trees planted at their stages.", map.treeCount)
                    : "";
                Text(row, map.description + trees, "dialog-text", "start-map-description");
            }
            Btn(Box(box, "clear-dialog-actions"), "Not now", () => CloseDialog(dialog),
                "clear-dialog-button", "start-map-later");
            dialog.Focus = first;
            OpenDialog(dialog, SurfaceScope.Site);
        }

        public void ChooseStartMap(string id)
        {
            // Sends a JSON command of type "start-map.choose" carrying the map id; only the
            // success flag and the error are used, and the middle result is discarded.
            var (ok, _, error) = controller.Submit(new JObject { ["type"] = "start-map.choose", ["map"] = id }, null, true);
            // Only a failure produces anything visible here; success relies on the controller's
            // own update.
            if (!ok) controller.ReportProblem(GameText.Problem(error));
        }

        // ---- start over ------------------------------------------------------------------

        public VisualElement StartOverDialogForTest => StartOverOpen ? startOverDialog.Box : null;

        /// <summary>
        /// Open needs both a built start-over dialog and its presence on the dialog stack; the
        /// shown code never clears startOverDialog on close, so the Contains check is what tells
        /// open from closed.
        /// </summary>
        public bool StartOverOpen => startOverDialog != null && dialogs.Contains(startOverDialog);

        /// <summary>
        /// run receives the request id of the previous attempt from this dialog (null on the first)
        /// and returns the outcome; done is called only on a Done outcome. The return value is
        /// whatever OpenDialog reports.
        /// </summary>
        public bool AskStartOver(string worldName, Func<string, CancellationToken, Task<StartOverResult>> run,
            Action<StartOverResult> done, SurfaceScope scope)
        {
            // Only one reset question exists at a time: an open one, world or tutorial, is closed
            // before the new one takes the shared field.
            if (StartOverOpen) CloseDialog(startOverDialog);
            var box = Box(null, "confirm-dialog", "glass", "start-over-dialog");
            box.name = "start-over-dialog";
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-help" };
            startOverDialog = dialog;
            Text(box, "Reset " + worldName + "?", "dialog-title", "w7");
            var body = DialogBody(box);
            Text(body, "Your world there goes back to the start.", "dialog-text");
            // The answer label stays hidden until a non-Done result arrives; rich text is off so
            // result text shows literally.
            var answer = Text(body, "", "dialog-text", "w7", "start-over-answer");
            answer.name = "start-over-answer";
            answer.enableRichText = false;
            Show(answer, false);
            var actions = Box(box, "dialog-actions");
            var close = Btn(actions, RazeCancelLabel, () => CloseDialog(dialog),
                "dialog-button", "primary-button", "start-over-cancel");
            close.name = "start-over-cancel";
            // go is declared before it is assigned so the click handler can refer to its own
            // button.
            Button go = null;
            // Carried across retries: each result's RequestId is stored and passed to the next run
            // call from this same dialog.
            string requestId = null;
            go = Btn(actions, "Reset", async () =>
            {
                // While the request runs, both buttons are disabled and BlockEscape is set, so the
                // dialog cannot be dismissed from inside it; any earlier answer is hidden.
                go.SetEnabled(false);
                go.text = "Resetting…";
                close.SetEnabled(false);
                dialog.BlockEscape = true;
                Show(answer, false);
                StartOverResult result;
                try
                {
                    // CancellationToken.None means nothing here ever cancels the request.
                    result = await run(requestId, CancellationToken.None);
                }
                catch (Exception e)
                {
                    // An exception becomes an error result with status 0 and the exception's
                    // message, so the code below always has a result to work with.
                    result = StartOverResult.FromError(requestId, 0, null, e.Message);
                }
                // Cancel comes back before the outcome is examined; Reset stays disabled until a
                // non-Done outcome re-enables it below.
                dialog.BlockEscape = false;
                close.SetEnabled(true);
                requestId = result.RequestId;
                // The latest result is exposed even when it arrives after the dialog has gone.
                StartOverAnswer = result;
                // The dialog may have left the stack during the await by another path, for example
                // a new AskStartOver closing it.
                var stillOpen = dialogs.Contains(dialog);
                // On Done the dialog closes if still open, and done runs either way.
                if (result.Outcome == StartOverResult.Kind.Done)
                {
                    if (stillOpen) CloseDialog(dialog);
                    done?.Invoke(result);
                    return;
                }
                // A non-Done outcome with no dialog left to show it in is only logged.
                if (!stillOpen)
                {
                    Debug.LogWarning($"Start over {worldName}: {result.Status} {result.Error}, after its question closed.");
                    return;
                }
                answer.text = result.PlayerText();
                Show(answer, true);
                // NothingSaved and Off are final: Reset is hidden and disabled and Cancel becomes
                // Close. Any other outcome, such as Failed, restores Reset so a retry can be sent
                // with the same request id.
                var settled = result.Outcome == StartOverResult.Kind.NothingSaved
                    || result.Outcome == StartOverResult.Kind.Off;
                go.text = "Reset";
                go.SetEnabled(!settled);
                Show(go, !settled);
                if (settled) close.text = "Close";
            }, "dialog-button", "danger", "start-over-confirm");
            // Focus starts on the cancel button, not on the destructive Reset.
            dialog.Focus = close;
            // Cleared on open so a stale answer from an earlier question is not read as this
            // one's.
            StartOverAnswer = null;
            return OpenDialog(dialog, scope);
        }

        /// <summary>
        /// Uses the same dialog slot and element names as the world reset, so StartOverOpen and the
        /// test lookups cover both. No request runs: Reset closes the question and then calls
        /// reset.
        /// </summary>
        public bool AskTutorialReset(string tutorialName, Action reset, SurfaceScope scope)
        {
            if (StartOverOpen) CloseDialog(startOverDialog);
            var box = Box(null, "confirm-dialog", "glass", "start-over-dialog", "tutorial-reset-dialog");
            box.name = "start-over-dialog";
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-help" };
            startOverDialog = dialog;
            Text(box, "Reset " + tutorialName + "?", "dialog-title", "w7");
            Text(DialogBody(box), "The tutorial starts again from its first step, with its starting seeds.", "dialog-text");
            var actions = Box(box, "dialog-actions");
            var cancel = Btn(actions, RazeCancelLabel, () => CloseDialog(dialog),
                "dialog-button", "primary-button", "start-over-cancel");
            cancel.name = "start-over-cancel";
            dialog.Focus = cancel;
            Btn(actions, "Reset", () =>
            {
                // Closing first means reset runs with the question already gone from the stack.
                CloseDialog(dialog);
                reset();
            }, "dialog-button", "danger", "start-over-confirm");
            StartOverAnswer = null;
            return OpenDialog(dialog, scope);
        }

        // Opens the question with its longest answer showing, so the layout can be checked.
        public void OpenStartOverForTest(string worldName)
        {
            // A failed result with a null request id and status 0 carries the message whose text
            // is measured below.
            var failed = StartOverResult.FromError(null, 0, null, "the surfaces check");
            // The stub run returns that result at once and done is null; nothing runs until Reset
            // is pressed. If OpenDialog declines, the answer is not filled in.
            if (!AskStartOver(worldName, (id, token) => Task.FromResult(failed), null, SurfaceScope.Planet)) return;
            // Compares a failure with a message, a status-500 failure and a NothingSaved outcome;
            // OrderByDescending is stable, so on equal lengths the first listed wins.
            var lines = new[]
            {
                failed,
                new StartOverResult { Outcome = StartOverResult.Kind.Failed, Status = 500 },
                new StartOverResult { Outcome = StartOverResult.Kind.NothingSaved },
            }.Select(result => result.PlayerText());
            // Found by the element name that AskStartOver set.
            var answer = startOverDialog.Box.Q<Label>("start-over-answer");
            answer.text = lines.OrderByDescending(line => line.Length).First();
            Show(answer, true);
        }

        /// <summary>
        /// Null from the moment a question opens until its first answer arrives.
        /// </summary>
        public StartOverResult StartOverAnswer { get; private set; }

        // ---- surfaces ----------------------------------------------------------------------

        string DialogCover => $"dialogs {GetInstanceID()}";

        /// <summary>
        /// Both cover keys carry GetInstanceID, so each overlay instance sets and clears only its
        /// own covers; UnregisterSurfaces lifts both.
        /// </summary>
        string PageCover => $"pages {GetInstanceID()}";

        /// <summary>
        /// Every surface is registered with Owner = this, which is how PlaceSurfaces picks out this
        /// overlay's surfaces and how UnregisterSurfaces removes them all at once.
        /// </summary>
        void RegisterSurfaces()
        {
            filterSurface = Surfaces.Register(new Surface
            {
                Id = "filter-menu", Kind = SurfaceKind.Menu, Scope = SurfaceScope.Field,
                Attach = SurfaceAttach.Anchor, Layer = SurfaceLayer.Overlay, Modality = SurfaceModality.LightDismiss,
                Element = filterMenu, Owner = this, Close = CloseFilterMenu,
            });
            holdMenuSurface = Surfaces.Register(new Surface
            {
                Id = "hold-menu", Kind = SurfaceKind.Menu, Scope = SurfaceScope.Field,
                Attach = SurfaceAttach.Edge, Layer = SurfaceLayer.Frame, Modality = SurfaceModality.LightDismiss,
                Element = frHoldMenu, Owner = this,
                Close = () =>
                {
                    // The guard lets the registry request a close when no hold menu currently
                    // exists.
                    if (frHoldMenu != null) CloseHoldMenu();
                },
            });
            // Registered only when the strip was built; its Wanted also keeps it off while touch
            // input is active.
            if (debugStrip != null)
            {
                debugStripSurface = Surfaces.Register(new Surface
                {
                    Id = "debug-strip", Kind = SurfaceKind.Bar, Scope = SurfaceScope.Field,
                    Attach = SurfaceAttach.Anchor, Layer = SurfaceLayer.Overlay, Standing = true,
                    Element = debugStrip, Owner = this, Wanted = () => debugStripWanted && !touchActive,
                    SetShown = shown =>
                    {
                        Show(debugStrip, shown);
                        // The strip is re-placed each time it is shown, after it becomes visible.
                        if (shown) PlaceDebugStrip();
                    },
                });
            }
            // Its Close acts only while SeedBankOpen, so a close request while the seed bank is
            // shut does nothing.
            seedBankSurface = new Surface
            {
                Id = SbParent, Kind = SurfaceKind.Page, Scope = SurfaceScope.Site,
                Attach = SurfaceAttach.Screen, Layer = SurfaceLayer.Dialog, Modality = SurfaceModality.Modal,
                Owner = this,
                Close = () =>
                {
                    if (SeedBankOpen) CloseDialog(sbDialog);
                },
            };
            // Site and planet pages share one surface shape, differing only in id and scope, and
            // both close through CloseAllPages.
            sitePagesSurface = RegisterPages("site-pages", SurfaceScope.Site);
            planetPagesSurface = RegisterPages("planet-pages", SurfaceScope.Planet);
            RegisterBandSurfaces();
            RegisterDevSurfaces();
            RegisterGraphicsMapSurface();
            RegisterGestureIntroSurface();
        }

        Surface RegisterPages(string id, SurfaceScope scope)
        {
            return Surfaces.Register(new Surface
            {
                Id = id, Kind = SurfaceKind.Page, Scope = scope,
                Attach = SurfaceAttach.Screen, Layer = SurfaceLayer.Frame, Modality = SurfaceModality.Modal,
                Owner = this, Close = CloseAllPages,
            });
        }

        /// <summary>
        /// The topmost dialog always wins, even when its Surface is null, which yields null with
        /// pages open; pages count only on touch, as "page:" plus the last page's name.
        /// </summary>
        string FrontPlace()
        {
            if (dialogs.Count > 0) return dialogs[dialogs.Count - 1].Surface?.Id;
            if (touchActive && pages.Count > 0) return PagePlace(pages[pages.Count - 1]);
            return null;
        }

        static string PagePlace(TouchPage page)
        {
            return "page:" + page.Name;
        }

        /// <summary>
        /// Reverses FrontPlace: dialogs are matched by surface id, then pages by their "page:"
        /// name; the first match wins and null means none.
        /// </summary>
        VisualElement PlaceHost(string place)
        {
            foreach (var dialog in dialogs)
                if (dialog.Surface?.Id == place) return dialog.Box;
            foreach (var page in pages)
                if (PagePlace(page) == place) return page.Root;
            return null;
        }

        /// <summary>
        /// A negative problemSeen means not yet synced, so the first call adopts the current
        /// sequence without toasting an old problem. Example: problemSeen -1 and sequence 7 give 7
        /// and no toast; a later view at 8 with a Problem in site mode toasts for 3 s on touch or 4
        /// s on desktop. A problem raised outside SiteMode is still marked seen and never shown
        /// later.
        /// </summary>
        void RefreshProblem(SiteViewModel view)
        {
            if (problemSeen < 0) problemSeen = view.ProblemSequence;
            if (view.ProblemSequence > problemSeen && view.Problem != null && SiteMode)
            {
                Toast.Show(view.Problem, touchActive ? 3f : 4f, controller.LastProblemPlace);
                Feedback.Raise(Feedback.Kind.Rejected);
            }
            problemSeen = view.ProblemSequence;
        }

        void RegisterBandSurfaces()
        {
            toastSurface = Surfaces.Register(new Surface
            {
                Id = "action-toast", Kind = SurfaceKind.Toast, Scope = SurfaceScope.Field,
                Attach = SurfaceAttach.Float, Layer = SurfaceLayer.Overlay,
                Element = Toast.Element, Owner = this, Close = Toast.Hide,
            });
            // The toast is handed its own registered surface.
            Toast.Surface = toastSurface;
            failureNoticeSurface = Surfaces.Register(new Surface
            {
                Id = "failure-notice", Kind = SurfaceKind.Notice, Scope = SurfaceScope.Field,
                Attach = SurfaceAttach.Float, Layer = SurfaceLayer.Overlay, Standing = true,
                Element = failureNotice, Owner = this, Wanted = () => failureNoticeWanted,
                SetShown = shown => Show(failureNotice, shown),
            });
            // Element is read when each Surface is created, so the badge and chip are built before
            // the registrations that use them.
            BuildGrowthFrozenBadge();
            RegisterClipChip();
            growthBadgeSurface = Surfaces.Register(new Surface
            {
                Id = "growth-frozen-badge", Kind = SurfaceKind.Notice, Scope = SurfaceScope.Field,
                Attach = SurfaceAttach.Float, Layer = SurfaceLayer.Overlay, Standing = true,
                Element = growthFrozenBadge, Owner = this, Wanted = () => GrowthFrozen,
                SetShown = shown => Show(growthFrozenBadge, shown),
            });
            followSurface = Surfaces.Register(new Surface
            {
                Id = "follow-chip", Kind = SurfaceKind.Notice, Scope = SurfaceScope.Field,
                Attach = SurfaceAttach.Float, Layer = SurfaceLayer.Overlay, Standing = true,
                Element = followChip, Owner = this, Wanted = () => followWanted,
                SetShown = shown => Show(followChip, shown),
            });
            restSurface = RegisterRestChip();
            // Built only when absent, so repeated registration reuses the existing notice.
            if (sbProjectNotice == null) BuildProjectNotice();
            projectNoticeSurface = Surfaces.Register(new Surface
            {
                Id = "sb-notice", Kind = SurfaceKind.Notice, Scope = SurfaceScope.Field,
                Attach = SurfaceAttach.Float, Layer = SurfaceLayer.Overlay, Standing = true,
                Element = sbProjectNotice, Owner = this, Wanted = () => sbProjectNoticeWanted,
                SetShown = shown => Show(sbProjectNotice, shown),
            });
        }

        /// <summary>
        /// Lifts both covers and the tutorial state before dropping every surface this overlay
        /// owns.
        /// </summary>
        void UnregisterSurfaces()
        {
            Surfaces.Cover(DialogCover, false);
            Surfaces.Cover(PageCover, false);
            Surfaces.SetTutorial(false);
            Surfaces.Unregister(this);
        }

        /// <summary>
        /// Standing surfaces get SetShown on every pass with the registry's verdict. A shown
        /// non-standing surface is first offered to PlaceEdgeSheet; only if that declines and the
        /// surface is anchored does its own Place run, with KeepSurfaceInside as the default.
        /// </summary>
        void PlaceSurfaces()
        {
            foreach (var surface in Surfaces.Registered)
            {
                if (!ReferenceEquals(surface.Owner, this)) continue;
                if (surface.Standing) surface.SetShown?.Invoke(Surfaces.Shows(surface));
                if (!surface.Standing && Surfaces.Shows(surface) && !PlaceEdgeSheet(surface)
                    && surface.Attach == SurfaceAttach.Anchor)
                {
                    if (surface.Place != null) surface.Place();
                    else KeepSurfaceInside(surface);
                }
            }
            // Edge fills are placed only on touch.
            if (touchActive) PlaceEdgeFills();
        }

        void KeepSurfaceInside(Surface surface)
        {
            // Does nothing before the element or the root exists.
            if (surface?.Element == null || root == null) return;
            SurfaceLayout.KeepInside(surface.Element, SurfaceArea());
        }

        Rect SurfaceArea()
        {
            // Desktop keeps an 8-unit margin on every side; touch adds 4 to each safe-area inset,
            // so a top inset of 44 gives a top margin of 48.
            if (!touchActive) return SurfaceLayout.Area(root.worldBound, 8f, 8f, 8f, 8f);
            return SurfaceLayout.Area(root.worldBound, phSafe.Left + 4f, phSafe.Top + 4f,
                phSafe.Right + 4f, phSafe.Bottom + 4f);
        }

        // ---- tallies -----------------------------------------------------------------------

        Label[] BuildTallies(VisualElement parent, string name, string rowClass, out VisualElement row)
        {
            // One tally per TallyKinds entry, each starting at "0"; the returned labels are
            // indexed like TallyKinds, which SetTallies relies on.
            row = Box(parent, "tallies", rowClass);
            row.name = name;
            row.tooltip = "Totals across all projects";
            var values = new Label[TallyKinds.Length];
            for (int i = 0; i < TallyKinds.Length; i++)
            {
                var tally = Box(row, "tally");
                values[i] = Text(tally, "0", "tally-value", "w7", "tabular");
                Text(tally, TallyKinds[i].Item2, "tally-label");
            }
            return values;
        }

        static void SetTallies(Label[] values, ProgressionRecord record)
        {
            // A null array means the tallies were never built.
            if (values == null) return;
            for (int i = 0; i < values.Length; i++)
            {
                var text = TallyText(record, TallyKinds[i].Item1);
                // Only a changed value is written back.
                if (values[i].text != text) values[i].text = text;
            }
        }

        static string TallyText(ProgressionRecord record, string kind)
        {
            // A missing record or tally counts as 0; "#,##0" groups thousands in LandCulture, so
            // zero shows as "0".
            return (record?.Tally(kind) ?? 0L).ToString("#,##0", LandCulture);
        }

        /// <summary>
        /// Each entry reads as the shown value followed by its tally label.
        /// </summary>
        public IReadOnlyList<string> LandTalliesForTest =>
            landTallyValues?.Select((v, i) => v.text + " " + TallyKinds[i].Item2).ToList();

        /// <summary>
        /// Shown only when the resolved display is Flex and the row has no "hidden" class.
        /// </summary>
        public bool LandTalliesShownForTest =>
            landTallies != null && landTallies.resolvedStyle.display == DisplayStyle.Flex
            && !landTallies.ClassListContains("hidden");

        public IReadOnlyList<string> SkillsTalliesForTest =>
            skTallyValues?.Select((v, i) => v.text + " " + TallyKinds[i].Item2).ToList();

        // ---- the "Tend" hex detail ---------------------------------------------------

        public bool TendOpen => tendHex != null;

        /// <summary>
        /// Null while the tend view is closed.
        /// </summary>
        public string TendHex => tendHex;

        public IReadOnlyList<TendTargets.Target> TendTargetsForTest
        {
            get
            {
                if (tendHex != null) return TendTargetsOf(tendHex);
                return Array.Empty<TendTargets.Target>();
            }
        }

        public VisualElement TendMarkerForTest(JobVerb verb, string key)
        {
            // A marker whose button carries the "hidden" class counts as absent.
            if (!tendMarkerFor.TryGetValue((verb, key), out var marker) || marker.Button.ClassListContains("hidden"))
                return null;
            return marker.Button;
        }

        public Button TendButtonForTest => tendButton;

        public bool TendToolsShown => tendTools != null && !tendTools.ClassListContains("hidden");

        public string TendHintText
        {
            get
            {
                if (tendHint == null || tendHint.ClassListContains("hidden")) return null;
                return tendHint.text;
            }
        }

        /// <summary>
        /// Does nothing unless FieldHooks.TendView is set; the lambdas read tendHex when called,
        /// not when wired.
        /// </summary>
        void WireTendView()
        {
            if (!FieldHooks.TendView) return;
            FieldHooks.HexDetailOpen = () => TendOpen;
            FieldHooks.ShowHexDetail = ShowTend;
            FieldHooks.HexDetailOffered = TendOffered;
            FieldHooks.HexDetailName = "Tend";
            // Weedable only while the view is open and at least one target uses the Weed verb.
            HexDetailWeedable = () => TendOpen && TendTargetsOf(tendHex).Any(t => t.Verb == JobVerb.Weed);
            HexDetailPulseWeeds = () => PulseTend(JobVerb.Weed);
        }

        void BuildTendView()
        {
            // Needs both the flag and an overlay layer; otherwise no markers, hint or desktop
            // tools exist.
            if (!FieldHooks.TendView || overlayLayer == null) return;

            // In the overlay layer, under the rest of it: the marks read as the field's
            // own objects, not as controls. The layer stays transparent to input.
            tendMarkers = new VisualElement { name = "tend-markers", pickingMode = PickingMode.Ignore };
            tendMarkers.AddToClassList("tend-markers");
            tendMarkers.AddToClassList("interface-layer");
            overlayLayer.Insert(0, tendMarkers);
            tendHint = new Label("") { name = "tend-hint", pickingMode = PickingMode.Ignore };
            tendHint.AddToClassList("tend-hint");
            tendHint.AddToClassList("w6");
            UiFonts.Apply(tendHint);
            var hintFill = UiPalette.Color("disc-ink");
            // The hint uses disc-ink at 0.9 alpha as its fill and disc-fill as its text colour.
            tendHint.style.backgroundColor = new StyleColor(new Color(hintFill.r, hintFill.g, hintFill.b, 0.9f));
            tendHint.style.color = UiPalette.Color("disc-fill");
            tendMarkers.Add(tendHint);
            // The hint starts hidden, and its shown state is set separately from the markers'
            // surface.
            Show(tendHint, false);
            tendMarkersSurface = Surfaces.Register(new Surface
            {
                Id = "tend-markers", Kind = SurfaceKind.Notice, Scope = SurfaceScope.Field,
                Attach = SurfaceAttach.Float, Layer = SurfaceLayer.Overlay, Standing = true,
                Element = tendMarkers, Owner = this, Wanted = () => TendOpen,
                SetShown = shown =>
                {
                    Show(tendMarkers, shown);
                },
            });

            // The desktop's pick: the context row and its tool row.
            if (!InterfaceLayout.StartedOnTouch) BuildTendDesktop();
        }

        /// <summary>
        /// Without a context row neither the Tend button nor the tool row is built, so
        /// TendToolsShown stays false.
        /// </summary>
        void BuildTendDesktop()
        {
            if (contextRow == null) return;
            tendButton = Btn(contextRow, "Tend", () =>
            {
                Feedback.Raise(Feedback.Kind.Selection);
                // The button toggles: it closes an open view and otherwise tries to open one.
                ShowTend(!TendOpen);
            }, "mode-button", "tend-button");
            tendButton.name = "tend-button";
            tendButton.tooltip = "Tend (T): weed this hex";
            // Hidden when built; nothing here reveals it.
            Show(tendButton, false);

            // The tool row shows while the view is open. Each tool shows its own range
            // the moment it is picked (PulseTend), so this is only a picker; the word
            // beside the mark says what the tool does.
            tendTools = new VisualElement { name = "tend-tools" };
            tendTools.AddToClassList("tend-tools");
            tendTools.AddToClassList("glass");
            var toolRow = new VisualElement { name = "tend-tools-row" };
            toolRow.AddToClassList("tend-tools-row");
            tendTools.Add(toolRow);
            tendToolButtons = new VisualElement { name = "tend-tool-buttons" };
            tendToolButtons.AddToClassList("tend-tool-buttons");
            toolRow.Add(tendToolButtons);
            // One button per verb in TendVerbs, recorded in tendToolFor under that verb.
            foreach (var verb in TendVerbs)
            {
                var v = verb; // captured by the click handler
                var pick = Btn(tendToolButtons, "", () =>
                {
                    Feedback.Raise(Feedback.Kind.Selection);
                    PulseTend(v);
                    // The hint takes the verb's failure text, which is null for every verb but
                    // Weed.
                    ShowTendHint(TendWords(v).failure, null);
                }, "mode-button", "tend-tool");
                pick.name = "tend-tool-" + v.ToString().ToLowerInvariant();
                var mark = TendMark(v);
                // The mark is sized SolderaApproachMeters in both directions.
                mark.style.width = SolderaApproachMeters;
                mark.style.height = SolderaApproachMeters;
                mark.style.marginRight = 5;
                pick.Add(mark);
                pick.Add(new Label(TendWords(v).name) { pickingMode = PickingMode.Ignore });
                pick.tooltip = TendWords(v).failure;
                tendToolFor[v] = pick;
            }
            // Appended after the markers, which were inserted at index 0, so the tool row sits
            // above them.
            overlayLayer.Add(tendTools);
            tendToolsSurface = Surfaces.Register(new Surface
            {
                Id = "tend-tools", Kind = SurfaceKind.Bar, Scope = SurfaceScope.Field,
                Attach = SurfaceAttach.Float, Layer = SurfaceLayer.Overlay, Standing = true,
                Element = tendTools, Owner = this, Wanted = () => tendToolsWanted,
                SetShown = shown =>
                {
                    Show(tendTools, shown);
                },
            });
            // Hidden until the registry shows it through tendToolsWanted.
            Show(tendTools, false);
        }

        /// <summary>
        /// Only Weed has words; any other verb gets its enum name with a null hint and failure, so
        /// its tooltip is null as well.
        /// </summary>
        static (string name, string hint, string failure) TendWords(JobVerb verb)
        {
            if (verb == JobVerb.Weed)
                return ("Weed", WeedHintText, "Click a tuft to pull it");
            return (verb.ToString(), null, null);
        }

        /// <summary>
        /// Every verb gets a WeedIcon, whatever it is.
        /// </summary>
        static VisualElement TendMark(JobVerb verb)
        {
            return new WeedIcon();
        }

        // Starts one tend-job on the open hex: weed clears the chosen tuft only.
        JobHandle SendTend(TendTargets.Target target)
        {
            // Returns null with no open cell, or for any verb but Weed, since only Weed carries
            // the target's key as its Slot.
            if (tendHex == null) return null;
            var options = target.Verb == JobVerb.Weed
                ? new JobOptions { Slot = target.Key }
                : null;
            if (options == null) return null;
            // The open cell is the job's only cell; feedback reports Send when a handle comes back
            // and Error otherwise.
            var handle = controller.StartJob(target.Verb, new[] { tendHex }, options, false);
            Feedback.Raise(handle != null ? Feedback.Kind.ActionSent : Feedback.Kind.Rejected);
            return handle;
        }

        bool TendOffered(string hex)
        {
            // Offered only when at least one target exists for the cell.
            return hex != null && TendTargetsOf(hex).Count > 0;
        }

        /// <summary>
        /// Returns a fresh empty list when there is no world, no cell id, no site, or the cell is
        /// not in CellsByIndex. Otherwise the cached list is shared between callers and recomputed
        /// only when the world, the cell or the whole second changes.
        /// </summary>
        List<TendTargets.Target> TendTargetsOf(string hex)
        {
            var world = controller?.World;
            SiteData.Cell checkedCell = default;
            if (world == null || hex == null || controller.Site?.CellsByIndex.TryGetValue(hex, out checkedCell) != true)
                return new List<TendTargets.Target>();
            // Integer division: a step time of 12345 ms gives second 12, so every call before
            // 13000 ms reuses the same list.
            long second = WorldAnchors.StepTime(world) / 1000;
            if (!ReferenceEquals(world, tendTargetsWorld) || hex != tendTargetsHex || second != tendTargetsSecond)
            {
                // The targets are computed from the full millisecond step time, even though the
                // cache is keyed by whole seconds.
                tendTargets = TendTargets.For(controller.Site, world, checkedCell, controller.Catalog,
                    WorldAnchors.StepTime(world));
                tendTargetsWorld = world;
                tendTargetsHex = hex;
                tendTargetsSecond = second;
            }
            return tendTargets;
        }

        void ShowTend(bool open)
        {
            if (!open) { CloseTend(); return; }

            // Opens only with exactly one cell selected; otherwise nothing changes, and an already
            // open view stays open.
            if (controller.Selection.Count != 1) return;

            OpenTendOn(controller.Selection.First());
        }
    }
}
