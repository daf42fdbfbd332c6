/*
 * Runs the job side of the HUD: the per-item queue with stop buttons, one progress chip per job
 * verb, the raze confirmation, and bars, notes and XP floats pinned over points on the field. Each
 * list refresh builds a key from ids or verbs and stores it in the container's userData. It
 * rebuilds rows only when that key changes, and otherwise patches labels, classes and widths in
 * place. BindJobs subscribes to controller events once; pouch refusals record start times in
 * shaking, which UpdatePouchShakes animates and prunes. UpdateJobBars projects world points
 * through WindowPoint, reuses pooled elements, and then hands the same camera and panel on to
 * UpdateHexNotes and then UpdateXpFloats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>The HUD: a UI Toolkit document drawn from view models through Uitk helpers.</summary>
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Shows the queue only in site mode with at least one entry, then keeps one row per queued
        /// job in queue order.
        /// </summary>
        void RefreshJobList(SiteViewModel view, bool shown)
        {
            if (jobQueue == null) return;
            Show(jobQueue, shown && view.Queue.Count > 0 && SiteMode);
            if (!shown || view.Queue.Count == 0) return;
            // The key is the ordered id list; for example, ids 4 and 7 give "4;7". A reorder,
            // addition or removal changes it and forces a rebuild, while progress alone does not.
            var key = string.Join(";", view.Queue.Select(job => job.Id));
            if (jobQueueRows.userData as string != key) {
                jobQueueRows.userData = key;
                jobQueueRows.Clear();
                foreach (var job in view.Queue) {
                    // Copied into a per-iteration local so each stop button cancels its own job.
                    var id = job.Id;
                    var row = Box(jobQueueRows, "job-queue-row");
                    // Left empty here; the loop below fills it on every call.
                    Text(row, "", "job-queue-label");
                    var stop = Btn(row, "Stop", () => controller.CancelJob(id), "fence-mode", "job-queue-stop");
                    // The id in the name lets a given row's stop button be found by name.
                    stop.name = "job-queue-stop-" + id;
                    stop.tooltip = "Stop this action · later ones move up";
                }
                SetPicking(jobQueue); UiFonts.Apply(jobQueue);
            }
            // Both counts bound the loop, so a row list shorter than the queue is never overrun.
            var children = jobQueueRows.Children().ToList();
            for (var i = 0; i < view.Queue.Count && i < children.Count; i++) {
                var text = JobQueueText(view.Queue[i]);
                var labelText = children[i].Q<Label>(className: "job-queue-label");
                // Text is assigned only when it differs, so unchanged rows are not touched.
                if (labelText.text != text) labelText.text = text;
                children[i].EnableInClassList("waiting", view.Queue[i].Waiting);
                // Records each id and the text shown for it.
                JobQueueShown.Add((view.Queue[i].Id, text));
            }
            // Stop-all appears only when at least two jobs are queued.
            Show(jobQueueStopAll, view.Queue.Count >= 2);
        }

        void BindJobs()
        {
            // jobsBound keeps the handlers from being added twice. Without a controller nothing is
            // marked, so a later call can still bind.
            if (jobsBound || controller == null) return;
            jobsBound = true;
            controller.Jobs.ItemStarted += PlayJobSound;
            controller.Jobs.ItemCompleted += ShowJobXp;
            // Any completed item marks the HUD dirty so the next refresh redraws it.
            controller.Jobs.ItemCompleted += (_, _) => dirty = true;
            controller.PouchRefused += ShakePouch;
        }

        /// <summary>Every shake that <see cref="ShakePouch"/> has fired.</summary>
        public int PouchShakes { get; private set; }

        /// <summary>The pouch card and the slot of the refused species shake.</summary>
        void ShakePouch(string species)
        {
            // Without a pouch array under seedBank in the world JSON, nothing shakes.
            if (!(controller?.World?["seedBank"]?["pouch"] is JArray pouch)) return;
            for (var i = 0; i < pouch.Count; i++) {
                // Only the first slot holding the refused species shakes; the return below stops
                // the search.
                if ((string)pouch[i]?["species"] != species) continue;
                // Each list is bounds-checked on its own. A repeat refusal overwrites the start
                // time, which restarts the tremor.
                if (i < pouchCards.Count) shaking[pouchCards[i].Item1] = Time.unscaledTime;
                if (i < frSlotCells.Count) shaking[frSlotCells[i].Root] = Time.unscaledTime;
                // Counted even when neither list has an element at this index.
                PouchShakes++;
                LastShakenSlot = i;
                return;
            }
        }

        /// <summary>A short horizontal tremor that fades out.</summary>
        void UpdatePouchShakes()
        {
            // Nothing to animate while no shake is recorded.
            if (shaking.Count == 0) return;
            List<VisualElement> expired = null;
            foreach (var (element, started) in shaking) {
                var age = Time.unscaledTime - started;
                // A finished or detached element has its translate cleared. It is removed after
                // the loop, because removing from the dictionary while enumerating it would throw.
                if (age >= 0.35f || element.panel == null) {
                    element.style.translate = StyleKeyword.Null;
                    (expired ??= new List<VisualElement>()).Add(element);
                    continue;
                }
                // Nine cycles a second with a 5 px amplitude that falls linearly to zero at 0.35
                // s; for example, at age 0.175 s this gives 5 × sin(3.15π) × 0.5 ≈ −1.1 px.
                var offset = 5f * Mathf.Sin(age * Mathf.PI * 2f * 9f) * (1f - age / 0.35f);
                element.style.translate = new Translate(offset, 0);
            }
            if (expired != null) foreach (var element in expired) shaking.Remove(element);
        }

        /// <summary>
        /// For example, "Plant", 3 of 10, with 2 running gives "Plant 3/10 · 2 jobs · Stop". With
        /// one running the jobs part is left out.
        /// </summary>
        static string JobChipText(JobVerbView job) =>
            job.Label + " " + job.Done + "/" + job.Total +
            (job.Running > 1 ? " · " + job.Running + " jobs" : "") + " · Stop";

        /// <summary>
        /// Called on each dock refresh, so BindJobs retries until a controller exists.
        /// </summary>
        void RefreshJobs(SiteViewModel view)
        {
            BindJobs();
            RefreshJobQueue(view);
            var raze = view.RazeConfirmation;
            Show(razeConfirm, raze != null);
            if (raze != null) {
                razeConfirmTitle.text = raze.Title;
                var simple = controller.RazeAsksSimply;
                // logged is true when the desk effects already hold a Raze line with words; the
                // gain text is then not repeated.
                var logged = deskEffects.TryGetValue(Verb.Raze, out var razeLine) && razeLine.Words != null;
                // Simple mode shows RazedText. Otherwise Line is shown, with GainText appended
                // after ". " unless it is logged or null.
                razeConfirmRazed.Text = simple ? raze.RazedText
                    : (logged || raze.GainText == null ? raze.Line : raze.Line + ". " + raze.GainText);
                // The razed text is hidden only in simple mode when the raze can apply.
                Show(razeConfirmRazed, !simple || !raze.CanApply);
                Show(razeConfirmInfo, !simple);
                Show(razeEverything, !simple);
                razeOk.SetEnabled(raze.CanApply);
                // Every key label is set first, so the tree-first branch below can override two of
                // them.
                foreach (var (key, id) in razeKeys) {
                    key.text = controller.ShortcutHint(id) ?? "";
                }
                // Without a pending raze, Everything stays second.
                var razeFirst = controller.PendingRaze?.TreeFirst ?? false;
                // With a tree first, Everything leads and takes the Yes shortcut.
                RazeChoiceFirst(razeEverything, razeOk, razeFirst, "raze-first");
                razeOk.tooltip = razeFirst ? RazeYesLabel : "Yes, Raze (R, Enter)";
                razeEverything.tooltip = razeFirst
                    ? "Everything (R, Enter, V): clear plants, grass, fertilizer, mapped plants, posts"
                    : "Everything (V): clear plants, grass, fertilizer, mapped plants, posts · buildings stay";
                // The Yes shortcut hint moves onto Everything's key, and Yes shows none.
                if (razeFirst) {
                    razeEverythingKey.text = controller.ShortcutHint("raze-yes") ?? "";
                    razeOkKey.text = "";
                }
                // A back-key hint is used only in simple mode without touch. When present, it
                // replaces the cancel label and the separate key label is hidden.
                var backKey = simple && !InterfaceLayout.Touch ? controller.ShortcutHint("raze-cancel") : null;
                razeCancelText.text = string.IsNullOrEmpty(backKey) ? RazeCancelLabel : backKey;
                Show(razeCancelKey, string.IsNullOrEmpty(backKey));
            }
        }

        /// <summary>Puts Everything before or after Yes, and marks it when it comes first.</summary>
        static void RazeChoiceFirst(VisualElement everything, VisualElement yes, bool first, string lit)
        {
            // Acts only when both buttons share a parent, so the class is left unchanged
            // otherwise.
            if (everything?.parent == null || yes?.parent != everything.parent) return;
            var leading = everything.parent.IndexOf(everything) < everything.parent.IndexOf(yes);
            // PlaceBehind moves Everything just before Yes in child order, and PlaceInFront just
            // after.
            if (first && !leading) everything.PlaceBehind(yes);
            else if (!first && leading) everything.PlaceInFront(yes);
            everything.EnableInClassList(lit, first);
        }

        /// <summary>The job verb a toolbar verb runs as; every fence verb runs as Fence.</summary>
        static JobVerb? JobVerbOf(Verb verb) => verb switch {
            Verb.Plant => JobVerb.Plant,
            Verb.Fertilize => JobVerb.Fertilize,
            Verb.Raze => JobVerb.Raze,
            Verb.FenceAround or Verb.FenceLine or Verb.Fence => JobVerb.Fence,
            Verb.Collect => JobVerb.Collect,
            Verb.Delete => JobVerb.Delete,
            _ => null
        };

        /// <summary>
        /// The count label is created on demand and removed when nothing runs.
        /// </summary>
        static void LightButton(VisualElement button, int running)
        {
            button.EnableInClassList("job-lit", running > 0);
            var label = button.Q<Label>(className: "job-count");
            if (running <= 0) { label?.RemoveFromHierarchy(); return; }
            if (label == null) {
                label = new Label { pickingMode = PickingMode.Ignore };
                label.AddToClassList("job-count");
                button.Add(label);
            }
            // Invariant culture keeps the digits the same in every locale.
            var text = running.ToString(CultureInfo.InvariantCulture);
            if (label.text != text) label.text = text;
        }

        /// <summary>
        /// One chip per job verb. The key is the ordered verb list, for example "Plant;Raze", so
        /// only a change in verbs rebuilds.
        /// </summary>
        void RefreshJobChips(VisualElement strip, SiteViewModel view, string chipClass)
        {
            if (strip == null) return;
            Show(strip, view.Jobs.Count > 0);
            var key = string.Join(";", view.Jobs.Select(job => $"{job.Verb}"));
            if (strip.userData as string != key) {
                strip.userData = key;
                strip.Clear();
                foreach (var job in view.Jobs) {
                    // A per-iteration local, so each chip cancels its own verb.
                    var verb = job.Verb;
                    // The chip is the off switch.
                    var chip = Btn(strip, "", () => controller.CancelJobs(verb), chipClass, "job-lit");
                    chip.name = "job-" + ActionJobs.VerbName(verb);
                    chip.AddToClassList(ActionPalette.ClassOf(verb));
                    chip.tooltip = "Stop: cancel remaining items";
                    Text(chip, "", "job-chip-label");
                    var track = Box(chip, "job-chip-track");
                    Box(track, "job-chip-fill");
                }
                SetPicking(strip); UiFonts.Apply(strip);
            }
            var children = strip.Children().ToList();
            for (var i = 0; i < view.Jobs.Count && i < children.Count; i++) {
                var job = view.Jobs[i];
                var labelText = children[i].Q<Label>(className: "job-chip-label");
                var text = JobChipText(job);
                if (labelText.text != text) labelText.text = text;
                // For example, 3 done of 12 gives a 25% fill. A zero total gives 0 rather than
                // dividing by zero.
                children[i].Q(className: "job-chip-fill").style.width = Length.Percent(job.Total > 0 ? 100f * job.Done / job.Total : 0f);
            }
        }

        #region Job progress bars
        void UpdateJobBars()
        {
            // Cleared before any early exit, so it lists only the bars drawn in this call.
            JobBarsShown.Clear();
            // While the hex detail covers the field, no bars are drawn.
            var camera = HexDetailCoversField ? null : controller?.FieldCamera;
            var panel = root?.panel;
            activeBars.Clear();
            // When any condition fails, bars is the just-cleared list, so every pooled bar ends up
            // hidden.
            var bars = controller != null && SiteMode && camera != null && panel != null && !JobBarsOff
                ? controller.Jobs.ActiveBars(controller.ServerNowMs, activeBars) : activeBars;
            var shown = 0;
            foreach (var bar in bars) {
                // Line verbs pin their bar at 1.8 above the ground; the others use JobBarLift.
                var lift = ActionJobs.LineVerb(bar.Handle.Verb) ? 1.8f : JobBarLift;
                var world = WindowPoint(bar.X, bar.Z, lift);
                // Points behind the camera are skipped and take no pooled element.
                if (world is not Vector2 position) continue;
                // y is flipped against Screen.height and scaled by CaptureScale before it is
                // turned into panel coordinates.
                var screen = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(position.x, Screen.height - position.y) * ActionToast.CaptureScale);
                // The pool grows by one element only when every existing one is already in use.
                if (shown == jobBars.Count) {
                    var track = new VisualElement { pickingMode = PickingMode.Ignore };
                    track.AddToClassList("job-bar");
                    var fill = new VisualElement { pickingMode = PickingMode.Ignore };
                    fill.AddToClassList("job-bar-fill");
                    track.Add(fill);
                    jobBarLayer.Add(track);
                    jobBars.Add((track, fill));
                }
                var (element, bar2) = jobBars[shown++];
                element.style.display = DisplayStyle.Flex;
                // The bar is shifted left by CloseXTouchDesktop and 3 up from the projected point.
                element.style.left = screen.x - CloseXTouchDesktop; element.style.top = screen.y - 3f;
                bar2.style.width = Length.Percent(100f * (float)bar.Fraction);
                // Only the class of this bar's verb stays on, so a reused element loses its
                // previous verb's colour.
                foreach (var verbClass in ActionPalette.VerbClasses)
                    element.EnableInClassList(verbClass, verbClass == ActionPalette.ClassOf(bar.Handle.Verb));
                JobBarsShown.Add((bar.Handle.Id, bar.Item, (float)bar.Fraction, screen));
            }
            // Pooled bars left over from earlier calls are hidden, not removed.
            for (var i = shown; i < jobBars.Count; i++) jobBars[i].Item1.style.display = DisplayStyle.None;
            UpdateHexNotes(camera, panel);
        }

        /// <summary>A world point in window coordinates — the spot a bar or a note is pinned to. Null without a camera or behind it.</summary>
        public Vector2? WindowPoint(double x, double z, float lift)
        {
            var camera = controller?.FieldCamera;
            if (camera == null) return null;
            var wx = (float)x; var wz = (float)z;
            // The height is the ground height at (x, z) plus lift.
            var world = SiteFrame.ToUnity(wx, bootstrap.GroundY(wx, wz) + lift, wz);
            var point = camera.WorldToScreenPoint(world);
            // A depth of 0.1 or less means the point is behind or too close to the camera, so no
            // position is given.
            if (point.z <= 0.1f) return null;
            return FixedCanvas.ToWindow(new Vector2(point.x, point.y));
        }

        /// <summary>Every live note, in its labels. A note is its own label, drawn above the spot, fading out with age.</summary>
        void UpdateHexNotes(IFieldCamera camera, IPanel panel)
        {
            HexNotesShown.Clear();
            // A null list hides every label in the loop after it.
            var notes = controller != null && SiteMode && camera != null && panel != null ? controller.HexNotes : null;
            var shown = 0;
            if (notes != null) foreach (var note in notes) {
                var screen = WindowPoint(note.X, note.Z, JobBarLift);
                if (screen is not Vector2 at) continue;
                var panelAt = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(at.x, Screen.height - at.y) * ActionToast.CaptureScale);
                if (shown == hexNoteLabels.Count) {
                    var label = new Label { pickingMode = PickingMode.Ignore };
                    label.AddToClassList("hex-note");
                    jobBarLayer.Add(label); UiFonts.Apply(label);
                    hexNoteLabels.Add(label);
                }
                var hexNote = hexNoteLabels[shown++];
                if (hexNote.text != note.Text) hexNote.text = note.Text;
                hexNote.style.display = DisplayStyle.Flex;
                // Before layout the width is NaN or zero, so it is estimated at 6.5 px per
                // character; for example, 10 characters give 65, which centres the label 32.5 left
                // of the point.
                var width = float.IsNaN(hexNote.resolvedStyle.width) || hexNote.resolvedStyle.width <= 0f ? note.Text.Length * 6.5f : hexNote.resolvedStyle.width;
                hexNote.style.left = panelAt.x - width / 2f; hexNote.style.top = panelAt.y - 22f;
                var age = Time.unscaledTime - note.At;
                // Opacity stays 1 for 3 seconds, then fades to 0 at 4; for example, 3.5 seconds
                // gives 0.5.
                hexNote.style.opacity = Mathf.Clamp01(4f - age);
                HexNotesShown.Add((note.Text, panelAt));
            }
            for (var i = shown; i < hexNoteLabels.Count; i++) hexNoteLabels[i].style.display = DisplayStyle.None;
            // Floats are placed with the same camera and panel, so they vanish under the same
            // conditions.
            UpdateXpFloats(camera, panel);
        }

        /// <summary>The XP key of the gesture a job verb stands for, or null when it earns none.</summary>
        public static string XpKind(JobVerb verb) => verb switch {
            JobVerb.Plant => "plant", JobVerb.Collect => "collect", JobVerb.Raze => "raze",
            JobVerb.Fertilize => "fertilize", JobVerb.Fence => "fenceBuild", JobVerb.Mend => "fenceMend", _ => null
        };

        /// <summary>
        /// actions multiplies the per-kind amount; zero or fewer actions add nothing.
        /// </summary>
        void ShowItemXp(JobVerb verb, double x, double z, int actions = 1)
        {
            if (actions <= 0 || ProgressionState.Current == null || controller?.World == null) return;
            var kind = XpKind(verb);
            if (kind == null) return;
            var values = GameplayConfig.WorldValues(controller.World);
            // For example, "xp.plant" set to 5 with 3 actions floats "+15 XP". A missing or
            // non-positive amount floats nothing.
            if (values == null || !values.TryGetValue("xp." + kind, out var amount) || amount <= 0) return;
            var total = amount * actions;
            // The prediction is made only while completion is not yet confirmed.
            if (!controller.Jobs.CompletingConfirmed) XpPrediction.Predict(total);
            // At most eight floats are kept here; the oldest is dropped first.
            if (xpFloats.Count == 8) xpFloats.RemoveAt(0);
            xpFloats.Add((x, z, string.Format("+{0} XP", total), Time.unscaledTime, false));
        }

        void WatchGrowthXp()
        {
            var world = SiteMode ? controller?.World : null;
            var site = controller?.Site;
            // Outside site mode or without a site, the tracker is reset so no growth is replayed
            // later.
            if (world == null || site == null) { growthXp.Reset(); return; }
            // A new site resets tracking and clears the timer, so it is checked at once.
            if (site != growthXpSite) { growthXp.Reset(); growthXpSite = site; growthXpLookAt = 0f; }
            // Checks are throttled to one per GrowthXpLookSeconds.
            if (Time.unscaledTime < growthXpLookAt) return;
            growthXpLookAt = Time.unscaledTime + GrowthXpLookSeconds;
            // Created once; it reads growthXpSite when called, so it follows site changes.
            growthXpStatusOf ??= species => SoilValue.StatusOf(controller.Catalog, species, growthXpSite.Region);
            GrowthXpPlants.Look(world, growthXpStatusOf, (long)bootstrap.ServerNow, growthXpPlants);
            var grown = growthXp.Look(growthXpPlants);
            // The buffer is reused on each check and emptied after the tracker has read it.
            growthXpPlants.Clear();
            for (var i = 0; i < grown.Count; i++) ShowGrowthXp(site, world, grown[i].Item1, grown[i].Item2, grown[i].Item3);
        }

        /// <summary>The XP a growth stage earned, floated over the plant that grew — the same float a gesture earns.</summary>
        void ShowGrowthXp(SiteData site, JObject world, string hex, GrowthXpPlants.Plant plant, string kind)
        {
            // The plant's hex must name a site cell; the float sits at the cell plus the plant's
            // offset.
            if (ProgressionState.Current == null || !site.CellsByIndex.TryGetValue(hex, out var covered)) return;
            var values = GameplayConfig.WorldValues(world);
            if (values == null || !values.TryGetValue("xp." + kind, out var amount) || amount <= 0) return;
            if (xpFloats.Count == MaxXpFloats) xpFloats.RemoveAt(0);
            // A kind of "grow5" marks the float gold.
            xpFloats.Add((covered.x + plant.X, covered.z + plant.Z, string.Format("+{0} XP", amount), Time.unscaledTime, kind == "grow5"));
        }

        /// <summary>A float's width estimated from its text, for when it has not been laid out yet.</summary>
        public static float EstimateXpFloatWidth(string text, bool gold) => Mathf.Ceil((text?.Length ?? 0) * (gold ? 15f : 12f) + 6f);

        /// <summary>An estimate like the width: a float's real height is for laying out, never for knowing up front.</summary>
        public static float EstimateXpFloatHeight(bool gold) => gold ? XpFloatRise : 26f;

        /// <summary>An XP float above its point, kept inside the view and below the ceiling — or no float at all when the point is outside the view.</summary>
        public static bool TryPlaceXpFloat(Vector2 point, float width, float height, float rise, float ceiling, float viewWidth, float viewHeight, out Rect box)
        {
            // An empty view or a point outside it gives no float.
            if (viewWidth <= 0f || viewHeight <= 0f || point.x < 0f || point.x > viewWidth || point.y < 0f || point.y > viewHeight) {
                box = default;
                return false;
            }
            // For example, view width 800, float width 100 and point x 20 give −30, which is
            // clamped to 0.
            var left = Mathf.Clamp(point.x - width / 2f, 0f, Mathf.Max(0f, viewWidth - width));
            // Negative infinity means no ceiling; otherwise a negative ceiling counts as 0.
            var below = float.IsNegativeInfinity(ceiling) ? 0f : Mathf.Max(0f, ceiling);
            var floor = Mathf.Max(0f, viewHeight - height);
            // The top aims 30 + rise above the point and is bounded by the floor; for example, y
            // 50, rise 20, ceiling 40, view height 600 and height 26 give 0, which is clamped up
            // to 40.
            var top = Mathf.Clamp(point.y - 30f - rise, Mathf.Min(below, floor), floor);
            box = new Rect(left, top, width, height);
            return true;
        }
        #endregion
    }
}
