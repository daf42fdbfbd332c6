/*
 * Drives the orchard and Soldera tutorial coaching inside the HUD. Each refresh reads the world JSON,
 * the site's plan zones and the active tutorial to work out progress flags (fertilizer readiness,
 * grass regrowth), the counter line, the goal rows and which teach card and control to highlight.
 * Goal rows live in a list owned by the caller that is grown, trimmed and relabelled to match the
 * zone entries, and tapping a row marks its zone. Step acknowledgements go to the server through
 * the controller once per step and are retried if refused. A capture preview builds its own
 * orchard tutorial, swaps it into the toast and coach, and ClearOrchardCapturePreview restores the
 * saved coach state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.World;

namespace Torlavex.UI
{
    // Hud (partial): orchard and Soldera tutorial coaching — zone goal rows, teach card targets, step
    // acknowledgements, the orchard capture preview and the fence lesson helpers.
    public sealed partial class Hud
    {
        // Whether the first orchard zone is ready for fertilizer: it is growing, there is enough compost for a
        // hex, and none of its hexes is fertilized yet.
        bool OrchardFertilizeLongan(JObject world, SiteData site, SiteData.TutorialData board, IReadOnlyDictionary<string, long> values)
        {
            var zone = TutorialGuide.OrchardFirstZone(board, site);
            // False when there is no first zone or value table, when GameplayConfig.God holds for
            // this world, or when the tutorial counts no growing plants for the zone; a missing
            // entry counts as none.
            if (zone == null || values == null || GameplayConfig.God(world) ||
                !tutorial.Growing.TryGetValue(zone.id, out var growing) || growing <= 0)
                return false;
            // Item2 of CompostNow, read at the server clock, must reach the per-hex fertilizer
            // cost from values; less compost than one hex needs means not ready.
            if (Materials.CompostNow(world, controller.ServerNowMs, values).Item2 < values["fertilizer.perHexTenths"])
                return false;
            // Only a fertilized field holding JSON boolean true counts. A missing hex, a missing
            // field or a non-boolean value all leave the hex unfertilized, and a single true hex
            // makes the result false.
            return !zone.hexes.Any(hex =>
                WorldCells.Hex(world, hex)?["fertilized"] is JValue fertilized &&
                fertilized.Type == JTokenType.Boolean && (bool)fertilized);
        }

        // Watch the first zone while clearing: once a hex seen bare grows wild cover again (or the grass step
        // has waited long enough), the grass has come back.
        void OrchardWatchGrass(JObject world, SiteData site, SiteData.TutorialData board, string step)
        {
            // Outside the clear and grass steps the watch resets. Bare hexes are forgotten, the
            // timer is cleared, and grass counts as back only if the tutorial is already past the
            // grass step. Example: with grass at index 3 of StepIds, Step must exceed 4. If grass
            // is absent, IndexOf gives -1, so any Step above 0 passes.
            if (step != "clear" && step != "grass")
            {
                orchardBareSeen.Clear();
                orchardGrassBack = tutorial.Step > Array.IndexOf(tutorial.StepIds, "grass") + 1;
                orchardGrassSince = float.NaN;
                return;
            }
            // The grass step's timer starts on its first frame, with NaN meaning not started.
            // After OrchardGrassWaitSeconds of unscaled time, grass counts as back whatever the
            // hexes show.
            if (step == "grass" && float.IsNaN(orchardGrassSince)) orchardGrassSince = Time.unscaledTime;
            if (step == "grass" && Time.unscaledTime - orchardGrassSince >= OrchardGrassWaitSeconds) orchardGrassBack = true;
            // The hex scan runs at most every half second of unscaled time and stops once the flag
            // is set, until a step change resets it.
            if (orchardGrassBack || Time.unscaledTime < orchardGrassCheckAt) return;
            orchardGrassCheckAt = Time.unscaledTime + 0.5f;
            var zone = TutorialGuide.OrchardFirstZone(board, site);
            // With no first zone there is nothing to watch, so the step is let through.
            if (zone == null)
            {
                orchardGrassBack = true;
                return;
            }
            // A hex must first be seen with no wild cover during this watch and later seen with
            // some; hexes covered on every scan never count. Hexes missing from the site's cell
            // table are skipped.
            foreach (var hex in zone.hexes)
            {
                if (!site.CellsByIndex.TryGetValue(hex, out var cell)) continue;
                if (!GroundCoverSlots.WildCover(cell, WorldCells.Hex(world, hex)).Any())
                {
                    orchardBareSeen.Add(hex);
                }
                else if (orchardBareSeen.Contains(hex))
                {
                    orchardGrassBack = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Picks the orchard teach card: none during goats, and none while grass is still waiting.
        /// During fence, the goats card shows if the goats have eaten and that card has not been
        /// said yet. Otherwise the step's own id is used when GameText has a card for it on the
        /// current input mode.
        /// </summary>
        string OrchardTeachId
        {
            get
            {
                var step = tutorial.StepId;
                switch (step)
                {
                    case "goats":
                        return null;
                    case "fence":
                        if (tutorial.Eaten && !Torlavex.Tutorials.TutorialProgress.Said(tutorial.Id, TeachKey("goats")))
                            return "goats";
                        break;
                    case "grass":
                        if (orchardSituation.GrassWaiting) return null;
                        break;
                }
                // Fence falls through to here once the goats card has been said, so the fence card
                // itself then shows if one exists.
                return GameText.TeachCard(tutorial.Id, step, touchActive).HasValue ? step : null;
            }
        }

        // The counter line and goal count for the current orchard step, or null when the step has none.
        (string, string)? OrchardCounter()
        {
            var site = bootstrap.Site;
            SiteData.PlanZone zone;
            // Only plant and next have a zone counter, each for its own zone. Rest counts done
            // zones out of all zones, and every other step yields null.
            switch (tutorial.StepId)
            {
                case "plant":
                    zone = TutorialGuide.OrchardFirstZone(tutorial.Site, site);
                    break;
                case "next":
                    zone = TutorialGuide.OrchardSecondZone(tutorial.Site, site);
                    break;
                default:
                    zone = null;
                    break;
            }
            if (zone != null)
            {
                // A zone without need counts as needing one plant, and growing defaults to zero
                // when the tutorial has no entry for the zone. Example: need 5 with 2 growing
                // gives the counter and goal count for 2 of 5.
                var need = zone.need ?? 1;
                var growing = tutorial.Growing.TryGetValue(zone.id, out var count) ? count : 0;
                return (GameText.OrchardZoneCounter(TutorialGuide.OrchardZonePhrase(zone, false), growing, need),
                    GameText.OrchardGoalCount(growing, need));
            }
            // Rest needs at least one zone in the situation, so an empty plan shows no counter.
            if (tutorial.StepId == "rest" && orchardSituation.TotalZones > 0)
            {
                return (GameText.OrchardZonesCounter(orchardSituation.DoneZones, orchardSituation.TotalZones),
                    GameText.OrchardFoldedCount(orchardSituation.DoneZones, orchardSituation.TotalZones));
            }
            return null;
        }

        // Whether the selection holds a hex with wild cover or a standing tree, i.e. acting on it razes.
        bool OrchardSelectionRazes()
        {
            var world = controller.World;
            var site = bootstrap.Site;
            // Without a world nothing can be inspected, so nothing razes. Selected hexes missing
            // from the site's cells are ignored.
            if (world == null) return false;
            return controller.Selection.Any(hex =>
                site.CellsByIndex.TryGetValue(hex, out var cell) &&
                (GroundCoverSlots.WildCover(cell, WorldCells.Hex(world, hex)).Any() ||
                 TutorialGuide.OrchardTreeStands(world, site, hex)));
        }

        /// <summary>
        /// Builds one goal entry per zone. With plan zones, entries follow plan order, need
        /// defaults to one, and done comes from the tutorial's zone counts. Otherwise entries are
        /// built from the zone counts in ordinal id order, each needing one, with kind riparian
        /// when the id contains that word. No tutorial yields an empty list.
        /// </summary>
        static List<(string Id, string Name, string Phrase, int Done, int Need)> OrchardZoneEntries(Tutorial active, SiteData site)
        {
            var entries = new List<(string Id, string Name, string Phrase, int Done, int Need)>();
            if (active == null) return entries;
            // Only the First plan zone list is read.
            var zones = site?.planZones?.First;
            if (zones != null && zones.Count > 0)
            {
                foreach (var zone in zones)
                {
                    var need = zone.need ?? 1;
                    var done = active.Zones != null && active.Zones.TryGetValue(zone.id, out var count) ? count : 0;
                    entries.Add((zone.id, TutorialGuide.OrchardZoneDisplayName(zone), TutorialGuide.OrchardZonePhrase(zone, true), done, need));
                }
                return entries;
            }
            var counts = active.Zones;
            if (counts != null && counts.Count > 0)
            {
                foreach (var id in counts.Keys.OrderBy(k => k, StringComparer.Ordinal))
                {
                    var zone = new SiteData.PlanZone { id = id, kind = id.Contains("riparian") ? "riparian" : "" };
                    entries.Add((id, TutorialGuide.OrchardZoneDisplayName(zone), TutorialGuide.OrchardZonePhrase(zone, true), counts[id], 1));
                }
            }
            return entries;
        }

        /// <summary>
        /// Keeps rows in step with the zone entries. Extra rows are removed from the end, missing
        /// ones are created and appended, then every row is relabelled by index. Rows are reused
        /// across calls, so a row's zone id always comes from the latest entries.
        /// </summary>
        void SyncOrchardGoalRows(VisualElement container, List<GoalRow> rows, bool phone)
        {
            var entries = OrchardZoneEntries(tutorial, bootstrap.Site);
            while (rows.Count > entries.Count)
            {
                rows[rows.Count - 1].Element.RemoveFromHierarchy();
                rows.RemoveAt(rows.Count - 1);
            }
            while (rows.Count < entries.Count)
            {
                VisualElement element;
                // idx is captured by the callbacks below. They read rows[idx] at press time, so a
                // tap follows whatever zone that row holds now.
                var idx = rows.Count;
                // On phone the row is a plain box handling raw pointer events, so a drag that
                // scrolls the list is not taken as a tap.
                if (phone)
                {
                    element = Box(container, new[] { "goal-row", "fr-goal-row", "pickable" });
                    element.RegisterCallback<PointerDownEvent>(e =>
                    {
                        // A press records which row was pressed and the scroll offset at that
                        // moment. Stopping propagation during trickle-down keeps parents from
                        // acting on the press.
                        orchardGoalPressed = element;
                        orchardGoalPressedAt = container is ScrollView scroll ? scroll.scrollOffset : Vector2.zero;
                        e.StopPropagation();
                    }, TrickleDown.TrickleDown);
                    element.RegisterCallback<PointerUpEvent>(e =>
                    {
                        e.StopPropagation();
                        if (orchardGoalPressed != element) return;
                        orchardGoalPressed = null;
                        // The tap is dropped if the scroll view moved more than one unit since the
                        // press or the pointer was released outside the row. Only a release on the
                        // same row that was pressed gets this far.
                        if ((container is ScrollView scroll && Vector2.Distance(scroll.scrollOffset, orchardGoalPressedAt) > 1f) ||
                            !element.worldBound.Contains(e.position))
                            return;
                        if (idx < rows.Count) MarkOrchardZone(rows[idx].ZoneId);
                        UiClicks.Pressed(element);
                    }, TrickleDown.TrickleDown);
                    // A cancelled pointer clears the pressed row, so a later release cannot mark
                    // it.
                    element.RegisterCallback<PointerCancelEvent>(_ =>
                    {
                        if (orchardGoalPressed == element) orchardGoalPressed = null;
                    }, TrickleDown.NoTrickleDown);
                    // Clicks are swallowed so the click that follows pointer up does not reach
                    // parents as a second action.
                    element.RegisterCallback<ClickEvent>(e => e.StopPropagation(), TrickleDown.TrickleDown);
                }
                else
                {
                    // Elsewhere a plain button marks the zone on click.
                    element = Btn(container, "", () => MarkOrchardZone(rows[idx].ZoneId), new[] { "goal-row" });
                }
                element.tooltip = "Mark this zone's hexes · select again to clear";
                // Names set here use the index; the loop below renames each row by zone id. On
                // phone, row text may be shrunk to FrameRadius when Frame5 is set.
                var row = new GoalRow(TutorialGuide.YardGoal.Hexes, element, phone ? $"frame-goal-orchard-{idx}" : $"goal-orchard-{idx}");
                if (phone && Frame5) TextFit.Shrink(row.Words, FrameRadius);
                rows.Add(row);
            }
            for (var i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                // A won tutorial shows every zone as complete and no zone as marked.
                var done = tutorial.Won ? entry.Need : entry.Done;
                rows[i].ZoneId = entry.Id;
                rows[i].Element.name = (phone ? "frame-goal-orchard-" : "goal-orchard-") + entry.Id;
                rows[i].SetOrchard(entry.Name, done, entry.Need, !tutorial.Won && markedOrchardZone == entry.Id);
                Show(rows[i].Element, true);
            }
        }

        void HideOrchardGoalRows(List<GoalRow> rows)
        {
            foreach (var row in rows) Show(row.Element, false);
        }

        /// <summary>
        /// Adds at most one highlight target for the orchard teach step. Fence highlights the fence
        /// verb only at Press, and shoo highlights the shoo control only with a goat selected.
        /// Unfence highlights the delete verb at Hold or Delete, and compost always highlights the
        /// shown bin.
        /// </summary>
        void OrchardTeachTargets(List<VisualElement> targets)
        {
            VisualElement target = null;
            switch (teachStep)
            {
                case "fence":
                    if (orchardSituation.Fence == GameText.FencePart.Press) target = VerbTarget(Verb.Fence);
                    break;
                case "shoo":
                    if (orchardSituation.GoatSelected) target = SolderaShooTarget;
                    break;
                case "unfence":
                    var unfence = orchardSituation.Unfence;
                    if (unfence == GameText.SolderaUnfence.Hold || unfence == GameText.SolderaUnfence.Delete) target = VerbTarget(Verb.Delete);
                    break;
                case "compost":
                    target = ShownCompostBin;
                    break;
            }
            if (target != null) targets.Add(target);
        }

        // Tell the server the player has read the orchard step's card, once per step.
        void SendOrchardAckIfDue(string stepId, int step)
        {
            // Only an orchard tutorial can be acknowledged, and only for a step it accepts whose
            // card is the one being taught.
            if (tutorial == null || !tutorial.IsOrchard || !tutorial.AcceptsAck(step) || teachStep != stepId) return;
            // orchardAckSentStep stops a resend on every refresh. A refused submit resets it to
            // -1, so the next refresh tries again.
            if (orchardAckSentStep == step) return;
            orchardAckSentStep = step;
            var (ok, _, error) = controller.Submit(new JObject { ["type"] = "tutorial.ack", ["step"] = step }, null, true);
            if (!ok)
            {
                orchardAckSentStep = -1;
                Debug.Log($"Tutorial: orchard step {step} acknowledgement refused ({error}).");
            }
        }

        // Stage a made-up orchard tutorial at the given step for screenshots: either its big card, or the
        // coach with the longan plant tool on the longan zone.
        public void EnterOrchardCapturePreview(bool openBigCard, string stepId = "rest")
        {
            // Preview steps are one-based: index 0 in OrchardSteps becomes step 1, and an unknown
            // id gives 0 and is rejected.
            var step = Array.IndexOf(Tutorial.OrchardSteps, stepId) + 1;
            if (step <= 0) throw new ArgumentException("EnterOrchardCapturePreview: no orchard step " + stepId, nameof(stepId));
            var site = bootstrap.Site;
            var zones = site?.planZones?.First;
            var area = new List<string>();
            var startPatch = new List<string>();
            var zoneCounts = new JObject();
            var growing = new JObject();
            // With plan zones, every zone's hexes join the area and three named zones count as
            // done and growing at their need. The longan middle zone shows four growing, and its
            // first hex becomes the start patch. Without zones, the first site cell forms the area
            // and fixed zone counts are used.
            if (zones != null && zones.Count > 0)
            {
                foreach (var zone in zones)
                {
                    area.AddRange(zone.hexes);
                    var need = zone.need ?? 1;
                    zoneCounts[zone.id] = zone.id == "west-timber-lower" || zone.id == "west-longan-middle" || zone.id == "west-riparian-upper" ? need : 0;
                    growing[zone.id] = zone.id == "west-longan-middle" ? 4
                        : zone.id == "west-timber-lower" || zone.id == "west-riparian-upper" ? need : 0;
                    if (zone.id == "west-longan-middle" && zone.hexes.Count > 0 && startPatch.Count == 0) startPatch.Add(zone.hexes[0]);
                }
            }
            else
            {
                if (site?.cells != null && site.cells.Count > 0) area.Add(site.cells[0].index);
                zoneCounts["west-timber-lower"] = 1;
                zoneCounts["west-mangosteen"] = 0;
                zoneCounts["west-longan-middle"] = 1;
                zoneCounts["west-riparian-upper"] = 1;
                zoneCounts["west-riparian-lower"] = 0;
                zoneCounts["west-ulu-track-strip"] = 0;
                zoneCounts["west-ulu-broad"] = 0;
            }
            // The preview site reuses the real plan zones but carries its own tutorial board. A
            // missing site id falls back to a fixed one.
            var previewSite = new SiteData
            {
                siteId = site?.siteId ?? "hoohui",
                planZones = site?.planZones,
                tutorial = new SiteData.TutorialData
                {
                    id = "orchard",
                    area = area,
                    startPatch = startPatch,
                    nextZone = "west-riparian-upper",
                    standIns = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["artocarpus-altilis"] = "mangifera-indica",
                        ["garcinia-mangostana"] = "plumeria-rubra",
                        ["swietenia-macrophylla"] = "acacia-koa",
                    },
                },
            };
            // The training JSON describes a saved tutorial at the requested step, with the goats
            // already eaten and home. Won is set only for the won step.
            var training = new JObject
            {
                ["version"] = 1,
                ["tutorial"] = "orchard",
                ["step"] = step,
                ["area"] = "first",
                ["refills"] = 0,
                ["eaten"] = true,
                ["topUps"] = 1,
                ["goatsHome"] = true,
                ["zones"] = zoneCounts,
                ["growing"] = growing,
            };
            if (stepId == "won") training["won"] = true;

            // The coach's seen step is saved only on the first preview, so repeated previews still
            // restore the value from before any preview.
            if (!orchardPreviewSavedStepSeen.HasValue) orchardPreviewSavedStepSeen = coachStepSeen;
            orchardPreviewTutorial = Tutorial.Of(previewSite, new JObject { ["training"] = training });
            // The toast reads the preview tutorial instead of the live one until
            // ClearOrchardCapturePreview.
            Toast.OrchardTutorialOverride = orchardPreviewTutorial;
            // Without the big card, the longan plant tool is set on the first hex of the longan
            // middle zone, or of the first zone, and the zone hint is anchored near mid-screen. A
            // layout not yet measured falls back to 1280 by 720, giving an anchor at 576, 331.2.
            if (!openBigCard && zones != null && zones.Count > 0)
            {
                var zone = zones.FirstOrDefault(z => z.id == "west-longan-middle") ?? zones[0];
                if (zone.hexes.Count > 0 && site.CellsByIndex.TryGetValue(zone.hexes[0], out var cell))
                {
                    controller.SetPlantToolForCapture("dimocarpus-longan", cell);
                    Toast.ZoneHintCellForTest = cell;
                    var width = root.layout.width > 100f ? root.layout.width : 1280f;
                    var height = root.layout.height > 100f ? root.layout.height : 720f;
                    Toast.ZoneHintAnchorForTest = new Vector2(width * 0.45f, height * 0.46f);
                }
            }
            // The coach is unhidden and refreshed at once, so the preview is laid out before any
            // card is opened or closed.
            coachHidden = false;
            RefreshNowForTest();
            // The won step opens the win dialog unless one is already up and marks the win as
            // shown. Other big-card steps open the teach card if none is open. Otherwise any
            // pending or open teach card is cleared, so only the coach shows.
            if (openBigCard && stepId == "won")
            {
                winPending = false;
                winShown = true;
                if (!dialogs.Exists(d => d.Box.ClassListContains("tutorial-win-dialog"))) OpenTutorialWin();
            }
            else if (openBigCard)
            {
                if (teachDialog == null) OpenTeach(stepId, false, true);
            }
            else
            {
                teachPending = null;
                teachHeldBy = null;
                if (teachDialog != null) CloseDialog(teachDialog);
            }
        }

        // The lesson's win: its title and words, the score counting up when the server sent one,
        // Stay here and Leave. Closing it in the lesson opens the field (WinLayout.OnClosed).
        void OpenTutorialWin()
        {
            if (tutorial == null) return;
            var (title, words) = tutorial.IsOrchard ? (GameText.OrchardWinTitle, GameText.OrchardWinBody)
                : !tutorial.IsSoldera ? (GameText.TeachWinTitle, GameText.TeachWinBody)
                : GameText.TeachCard("soldera", "won", touchActive) ?? ("", GameText.TutorialLine("soldera", "won", false));
            var box = Box(null, "help-dialog", "glass", "tutorial-win-dialog", "win-window");
            box.name = "win-dialog";
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-win" };
            var win = new WinLayout { Box = box, Owner = this, Shown = dialog };
            dialog.OnClose = win.OnClosed;
            dialog.Tick = win.Tick;
            DialogHeader(box, win.Close, null, title);
            win.Body = DialogBody(box);
            win.Words = Box(box, "win-words");
            win.Paragraph = Text(win.Body.contentContainer, words, "dialog-text", "win-paragraph");
            if (tutorial.Score is { } score)
            {
                var panel = Box(win.Body.contentContainer, "score-panel", "win-glass");
                panel.name = "score-panel";
                win.Tally = NewScoreTally(panel, score, tutorial.Id);
            }
            win.Bank = Text(win.Body.contentContainer, GameText.TutorialSeedBank, "dialog-text", "win-bank");
            var actions = Box(box, "clear-dialog-actions");
            var stay = Btn(actions, "Stay here", win.Close, "clear-dialog-button", "tutorial-stay");
            stay.tooltip = tutorial.IsSoldera ? Tips.SolderaStay : tutorial.IsOrchard ? Tips.OrchardStay : Tips.TutorialStay;
            dialog.Focus = stay;
            Btn(actions, "Leave tutorial", win.Leave, "clear-dialog-button", "tutorial-next", "tutorial-travel");
            box.RegisterCallback<GeometryChangedEvent>(win.OnGeometry);
            win.Body.RegisterCallback<GeometryChangedEvent>(win.OnBodyGeometry);
            OpenDialog(dialog, SurfaceScope.Tutorial);
        }

        /// <summary>
        /// Undoes EnterOrchardCapturePreview by restoring the saved coach step and dropping the
        /// toast overrides; it does nothing when no preview is active. The plant tool set for
        /// capture is not reset here.
        /// </summary>
        void ClearOrchardCapturePreview()
        {
            if (orchardPreviewTutorial == null) return;
            orchardPreviewTutorial = null;
            if (orchardPreviewSavedStepSeen.HasValue)
            {
                coachStepSeen = orchardPreviewSavedStepSeen.Value;
                orchardPreviewSavedStepSeen = null;
            }
            if (Toast != null)
            {
                Toast.OrchardTutorialOverride = null;
                Toast.ZoneHintAnchorForTest = null;
                Toast.ZoneHintCellForTest = null;
            }
        }

        /// <summary>
        /// Read-only views of private Soldera state for tests; a NaN solderaGuideHeldAt means the guide
        /// is not held.
        /// </summary>
        public string SolderaFencePulseForTest => FencePulseForTest;
        public float SolderaMealViewAtForTest => solderaMealAt;
        public bool SolderaGuideHeldForTest => !float.IsNaN(solderaGuideHeldAt);
        public bool HoldCoachLineForTest { get; set; }
        public GameText.SolderaSituation SolderaSituationForTest => solderaSituation;
        public bool SolderaPatchesShownForTest => solderaPatchesShown;

        // The fence lesson for one goal patch; the patch rings are worked out once per board.
        void SolderaFenceLesson(JObject world, SiteData site, SiteData.TutorialData board, int patch, int paidLines, ref List<string> marks)
        {
            // Rings are cached against the board reference. A new board recomputes one ring per
            // goal patch, and a board without patches gives an empty cache.
            if (solderaFenceRingsBoard != board)
            {
                solderaFenceRings = new List<string>[board.goal.patches?.Length ?? 0];
                for (var i = 0; i < solderaFenceRings.Length; i++)
                    solderaFenceRings[i] = TutorialGuide.SolderaFenceRing(board, i, site);
                solderaFenceRingsBoard = board;
            }
            // A patch beyond the cache gets a null ring. The lesson is also told a goat is in the
            // way while the guide hold time is set.
            var ring = patch < solderaFenceRings.Length ? solderaFenceRings[patch] : null;
            solderaSituation.Fence = FenceLesson(world, ring, TutorialGuide.SolderaGoalPatch(board, patch), paidLines,
                solderaSituation.GoatInside || !float.IsNaN(solderaGuideHeldAt), ref marks);
        }

        /// <summary>
        /// A goat inside turns fence and wood into the shoo lesson. Restore teaches unfencing only
        /// once both the economy and plants-safe flags are set.
        /// </summary>
        string SolderaTeachId
        {
            get
            {
                switch (tutorial.StepId)
                {
                    case "fence":
                        return solderaSituation.GoatInside ? "shoo" : "fence";
                    case "wood":
                        return solderaSituation.GoatInside ? "shoo" : null;
                    case "restore":
                        return solderaSituation.Economy && solderaSituation.PlantsSafe ? "unfence" : null;
                    default:
                        return null;
                }
            }
        }

        // What holds Soldera's teach card back, or null when nothing does.
        string SolderaTeachHeldBy(string id)
        {
            // When both apply, the meal hold is reported ahead of a selected animal.
            if (id == "fence" && !float.IsNaN(solderaGuideHeldAt)) return "the goats' meal";
            if ((id == "fence" || id == "unfence") && controller.SelectedAnimal != null) return "a selected animal";
            return null;
        }

        /// <summary>
        /// Same targeting as the orchard version, without the compost step.
        /// </summary>
        void SolderaTeachTargets(List<VisualElement> targets)
        {
            VisualElement target = null;
            switch (teachStep)
            {
                case "fence":
                    if (solderaSituation.Fence == GameText.FencePart.Press) target = VerbTarget(Verb.Fence);
                    break;
                case "shoo":
                    if (solderaSituation.GoatSelected) target = SolderaShooTarget;
                    break;
                case "unfence":
                    var unfence = solderaSituation.Unfence;
                    if (unfence == GameText.SolderaUnfence.Hold || unfence == GameText.SolderaUnfence.Delete) target = VerbTarget(Verb.Delete);
                    break;
            }
            if (target != null) targets.Add(target);
        }

        /// <summary>
        /// With touch input the shoo target is the frame's animal shoo control; otherwise it is the
        /// shoo verb button.
        /// </summary>
        VisualElement SolderaShooTarget
        {
            get
            {
                if (!touchActive) return VerbButton(Verb.Shoo);
                return frAnimalShoo;
            }
        }

        // The fence posts the player set, leaving out the site's own.
        static List<string> PlayerFencePosts(JObject world)
        {
            // Posts listed in preExistingFencePosts are left out by ordinal match. A missing list
            // leaves nothing out, missing fencePosts gives an empty list, and duplicates are kept.
            var siteOwn = new HashSet<string>(
                (world["preExistingFencePosts"] as JArray)?.Select(post => (string)post) ?? Enumerable.Empty<string>(),
                StringComparer.Ordinal);
            return (world["fencePosts"] as JArray)?
                .Select(post => (string)post)
                .Where(post => !siteOwn.Contains(post))
                .ToList() ?? new List<string>();
        }

        // The hexes where the fenced-in goats stand.
        static List<string> GoatsFencedHexes(JObject world, SiteData site, SiteData.TutorialData board)
        {
            // Goat ids reported as fenced are matched against the world's goats list. Several
            // goats on one hex give that hex once, in goats-list order.
            var ids = new HashSet<string>(TutorialGuide.GoatsFenced(world, site, board), StringComparer.Ordinal);
            if (ids.Count == 0) return new List<string>();
            return ((JArray)world["goats"]).OfType<JObject>()
                .Where(goat => ids.Contains((string)goat["id"]))
                .Select(goat => (string)goat["currentIndex"])
                .Distinct()
                .ToList();
        }
    }
}
